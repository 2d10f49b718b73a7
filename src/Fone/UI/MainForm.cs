/*
 * Runs the main softphone window. It has a header with status and menu, three pages (dial pad,
 * contacts, call history), a volume footer, an optional team panel on the right, and a tray icon
 * that keeps the app running when the user closes the window. The constructor builds every control
 * and subscribes to the SIP engine, panel sync, chat service, contact book and call history.
 * OnLoadOnce starts those services once, whether the window is shown or launched hidden with
 * /tray. SIP events feed OnCallsChanged, OnIncomingCall and OnCallEnded, which rebuild the call
 * list, history, buttons and tray icon. One AppSettings object is changed by most handlers and
 * then saved and applied through SaveSettings and ApplyLiveSettings, while session lock, sleep and
 * a minute timer switch Do Not Disturb automatically.
 */
using System.Text.Json;
using System.Windows.Forms.Layout;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using IxleRix.Fone.Audio;
using IxleRix.Fone.Core;
using IxleRix.Fone.Sip;
using IxleRix.Fone.Online;
using IxleRix.Tray.UI;

namespace IxleRix.Fone.UI;

/// <summary>
/// Single application window. It creates the audio, SIP, panel, chat and domain objects and
/// disposes them itself in OnFormClosing, so nothing else should dispose them.
/// </summary>
sealed class MainForm : Form
{
    /// <summary>
    /// Not readonly because OpenSettings replaces it with the dialog's result object. Handlers must
    /// read the field each time rather than keep a reference to an older instance.
    /// </summary>
    AppSettings settings;
    readonly SipEngine sip;
    readonly DomainHost domain;
    readonly ContactBook contacts = new();
    readonly CallHistory history = new();
    readonly AudioEngine audio = new();
    readonly PanelSync panel = new();
    readonly TeamPanel team;
    readonly ChatService chat;
    readonly FlatButton chatBtn;
    /// <summary>
    /// Null while no chat window is open. The window's FormClosed handler sets it back to null so
    /// OpenChat can create a new one.
    /// </summary>
    InternalChatForm? chatForm;
    /// <summary>
    /// One-shot action run when the user clicks the next tray balloon. Each chat or team balloon
    /// overwrites it, and the click handler clears it before invoking, so a later balloon with no
    /// action does nothing.
    /// </summary>
    Action? balloonAction;
    /// <summary>
    /// Previous team poll, keyed by member id, holding normalised states. Null means there is no
    /// baseline yet, so the first poll after login, or after the team list went away, raises no
    /// balloon.
    /// </summary>
    Dictionary<int, string>? lastTeamStates;
    /// <summary>
    /// Text painted inside the rounded badge next to the title. When it is empty, UpdateTitle hides
    /// the badge.
    /// </summary>
    string ramalText = "";

    // ---- top bar ----
    readonly Label statusLabel;
    readonly Panel statusDot, ramalBadge;
    readonly Label titleLabel;
    readonly FlatButton voicemailBtn, menuBtn;
    readonly ContextMenuStrip mainMenu = new();

    // ---- row 1: dial ----
    readonly FlatButton navDial, navContacts, navHistory;
    readonly Panel pageDial, pageContacts, pageHistory;
    readonly TableLayoutPanel dialLayout;
    readonly CallList callList;
    readonly TableLayoutPanel callTools;
    readonly FlatButton btnHold, btnMute, btnTransfer, btnConf, btnRecord, btnAdd;
    readonly TextBox numberBox;
    readonly FlatButton btnCall, btnHangup, btnQuickDnd, btnQuickAa;
    /// <summary>
    /// Only NewCallMode turns this on, and only while the selected call is connected. A successful
    /// Dial, Escape with an empty box, or the last call ending clears it.
    /// </summary>
    bool dialMode;   // next call opens a new call leg

    // ---- audio volume footer ----
    readonly FlatButton micBtn, spkBtn;
    readonly TrackBar micVol, spkVol;
    readonly LevelBar micLevel, spkLevel;
    /// <summary>
    /// The audio engine's level events write these and the 100 ms fast timer reads and decays them.
    /// Each event keeps the largest level seen since the last tick.
    /// </summary>
    volatile float micPeak, spkPeak;

    // ---- row 2: contacts ----
    readonly TextBox contactSearch;
    readonly FlatButton btnPeople, btnDepartments;
    readonly TableLayoutPanel contactSearchRow;
    /// <summary>
    /// When true the contacts page lists department entries instead of people. FillContacts forces
    /// it false when no departments exist, and AddContact clears it.
    /// </summary>
    bool showDepartments;
    readonly ListView contactList;

    // ---- row 3: history ----
    readonly ListView historyList;
    readonly ComboBox historyFilter;
    /// <summary>
    /// Counts missed calls since the history page was last opened. It drives the history tab badge
    /// and resets in ShowPage(2).
    /// </summary>
    int missedUnseen;

    readonly NotifyIcon tray;
    readonly Icon iconOnline, iconOffline, iconError, iconCall;
    readonly string[] startArgs;
    bool reallyExit;
    /// <summary>
    /// Ensures the hide-to-tray hint balloon appears only on the first user close in each run.
    /// </summary>
    bool trayHintShown;
    /// <summary>
    /// pendingRestart defers a SIP restart requested during calls until OnCallsChanged sees the
    /// call list empty. sessionAway records that a session disconnect stopped SIP, so only a later
    /// reconnect restarts it.
    /// </summary>
    bool pendingRestart, sessionAway;
    bool downloadingUpdate, updateBalloon, updateFormOpen;
    ToolStripMenuItem? updateItem;
    /// <summary>
    /// Number from a link or second instance that arrived before registration.
    /// OnRegistrationChanged dials it once the state becomes Online or Local.
    /// </summary>
    string? pendingDial;
    /// <summary>
    /// tick counts fast-timer ticks so call timers repaint on every tenth one. lastCallCount lets
    /// OnCallsChanged kick the panel only when the number of calls actually changes.
    /// </summary>
    int tick, lastCallCount;
    /// <summary>
    /// Guards OnLoadOnce, which is reached both from SetVisibleCore (when started with /tray) and
    /// from OnShown.
    /// </summary>
    bool loaded;

    /// <summary>
    /// Windows session-change message and its WParam codes. They arrive after
    /// WTSRegisterSessionNotification in OnHandleCreated, limited to this session by
    /// NOTIFY_FOR_THIS_SESSION.
    /// </summary>
    const int WM_WTSSESSION_CHANGE = 0x02B1;
    const int WTS_CONSOLE_CONNECT = 1, WTS_CONSOLE_DISCONNECT = 2, WTS_REMOTE_CONNECT = 3, WTS_REMOTE_DISCONNECT = 4;
    const int WTS_SESSION_LOCK = 7, WTS_SESSION_UNLOCK = 8;
    const int NOTIFY_FOR_THIS_SESSION = 0;

    [StructLayout(LayoutKind.Sequential)]
    struct LastInputInfo
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

    /// <summary>
    /// Win32 call that flashes a window's caption and taskbar button once. Passing invert true
    /// toggles its look.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool FlashWindow(IntPtr hwnd, bool invert);

    /// <summary>
    /// Refreshes the level meters every 100 ms and repaints call timers every tenth tick, roughly
    /// once a second.
    /// </summary>
    readonly System.Windows.Forms.Timer fastTimer = new() { Interval = 100 };
    /// <summary>
    /// Open incoming-call flyouts, keyed by call id. The count sets how far up the next flyout is
    /// stacked.
    /// </summary>
    readonly Dictionary<int, IncomingCallForm> incomingForms = new();
    /// <summary>
    /// One message window per peer, matched case-insensitively. The window's FormClosed handler
    /// removes its entry.
    /// </summary>
    readonly Dictionary<string, MessageForm> messageForms =
        new(StringComparer.OrdinalIgnoreCase);
    readonly System.Windows.Forms.Timer updateTimer = new();
    readonly System.Windows.Forms.Timer installTimer = new() { Interval = 30000 };
    DateTime lastCallActivity = DateTime.Now;
    string promptedUpdate = "";
    readonly Queue<PanelNotice> _noticeQueue = new();
    readonly HashSet<int> _noticeSeen = new();
    /// <summary>
    /// Time of the last automatic schedule DND. CheckSchedule compares its date with today so
    /// schedule DND switches on at most once per day; MinValue means it has not fired or was reset
    /// when the work period started.
    /// </summary>
    DateTime lastScheduleDnd = DateTime.MinValue;
    readonly ToolTip noticeTip = new() { IsBalloon = false, ToolTipTitle = "" };
    readonly ToolTip topTips = new();

    public MainForm(string[] args)
    {
        startArgs = args;
        domain = new DomainHost(this);
        // Settings load before any control is built, so slider positions, toggle states and the
        // saved window position all come from disk.
        settings = Storage.Load<AppSettings>("settings.json");
        // An empty codec list gets a default preference order, so the engine always has codecs to
        // offer.
        if (settings.Codecs.Count == 0)
            settings.Codecs = new() { "G722", "PCMA", "PCMU" };
        // Volumes above 100 are capped. The trackbars below also clamp both volumes to 0..100,
        // because TrackBar.Value throws outside its Minimum..Maximum range.
        if (settings.MicVolume > 100) settings.MicVolume = 100;

        // ---- window ----
        SuspendLayout();
        // DPI autoscaling from a 96 DPI design base. Pixel numbers in this constructor are
        // logical, and sizes set later at runtime go through LogicalToDeviceUnits to match.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "RalvimexSip Domain";
        Font = Theme.Normal;
        BackColor = Theme.Background;
        ClientSize = new Size(340, 650);
        MinimumSize = new Size(330, 560);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        // Manual positioning, because PlaceWindow at the end of the constructor sets Location from
        // the saved coordinates.
        StartPosition = FormStartPosition.Manual;
        // KeyPreview lets the form's OnKeyPress see digits typed while another control has focus,
        // so the keyboard can dial from anywhere on the dial page.
        KeyPreview = true;

        // Four icons made once and reused. UpdateTrayIcon compares them by reference so it never
        // reassigns the same icon.
        iconOnline = Theme.MakeAppIcon(Theme.Green, 32);
        iconOffline = Theme.MakeAppIcon(Color.FromArgb(130, 138, 150), 32);
        iconError = Theme.MakeAppIcon(Theme.Red, 32);
        iconCall = Theme.MakeAppIcon(Theme.Accent, 32);
        Icon = iconOffline;

        // ---- top header ----
        Panel header = new() { Dock = DockStyle.Top, Height = 56, BackColor = Theme.Header };
        titleLabel = Ui.Label("RalvimexSip Domain", Theme.Title, Theme.HeaderText);
        titleLabel.Location = new Point(14, 7);
        ramalBadge = new Panel { BackColor = Theme.Header, Visible = false };
        // Draws a pill shape: two half-circle arcs whose diameter equals the badge height, joined
        // by CloseFigure. A 20-pixel-high badge gets 10-pixel rounded ends, with ramalText centred
        // in white.
        ramalBadge.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var rect = new Rectangle(0, 0, ramalBadge.Width - 1, ramalBadge.Height - 1);
            int r = rect.Height;
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(rect.X, rect.Y, r, r, 90, 180);
            path.AddArc(rect.Right - r, rect.Y, r, r, 270, 180);
            path.CloseFigure();
            using var fill = new SolidBrush(Theme.Accent);
            g.FillPath(fill, path);
            TextRenderer.DrawText(g, ramalText, Theme.Bold, rect, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        };

        statusDot = new Panel { Bounds = new Rectangle(16, 36, 9, 9), BackColor = Color.Transparent };
        statusDot.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The dot colour comes from StatusColor, so the status dot must be invalidated
            // whenever DND or the registration state changes.
            using var b = new SolidBrush(StatusColor());
            e.Graphics.FillEllipse(b, 0, 0, statusDot.Width - 1, statusDot.Height - 1);
        };
        statusLabel = Ui.Label("Desconectado", Theme.Small, Color.FromArgb(185, 196, 212));
        statusLabel.AutoSize = false;
        statusLabel.AutoEllipsis = true;
        statusLabel.Bounds = new Rectangle(30, 32, 230, 17);   // width recalculated below
        statusLabel.Cursor = Cursors.Hand;
        statusLabel.Click += (_, _) => EditAccount(settings.Account);

        menuBtn = new FlatButton
        {
            Glyph = Glyph.Menu, GlyphSize = 14, BaseColor = Theme.Header, ForeColor = Color.White,
            Bounds = new Rectangle(292, 8, 40, 40),
        };
        voicemailBtn = new FlatButton
        {
            Glyph = Glyph.Voicemail, GlyphSize = 13, BaseColor = Theme.Header, ForeColor = Color.White,
            Bounds = new Rectangle(250, 8, 40, 40),
        };
        chat = new ChatService(panel);
        // Sits in the same spot as the voicemail button. UpdateChatButton shows exactly one of the
        // two, depending on panel login.
        chatBtn = new FlatButton
        {
            Glyph = Glyph.Chat, GlyphSize = 13, BaseColor = Theme.Header, ForeColor = Color.White,
            Bounds = new Rectangle(250, 8, 40, 40), Visible = false,
        };
        topTips.SetToolTip(menuBtn, "Menu");
        topTips.SetToolTip(voicemailBtn, "Correio de voz");
        topTips.SetToolTip(chatBtn, "Chat interno");
        topTips.SetToolTip(statusLabel, "Clique para editar a conta");
        // Opens the menu so its right edge lines up with the button's right edge, using the menu's
        // current measured width.
        menuBtn.Click += (_, _) => mainMenu.Show(menuBtn, new Point(menuBtn.Width - mainMenu.Width, menuBtn.Height));
        voicemailBtn.Click += (_, _) => CallVoicemail();
        chatBtn.Click += (_, _) => OpenChat();
        header.Controls.AddRange(new Control[] { titleLabel, ramalBadge, statusDot, statusLabel, voicemailBtn,
                                                 chatBtn, menuBtn });
        // Lays the header out from the right. The menu button sits 8 units from the edge and
        // voicemail/chat 2 units left of it, and the status label stretches to 4 units short of
        // them.
        header.Resize += (_, _) =>
        {
            menuBtn.Left = header.ClientSize.Width - menuBtn.Width - LogicalToDeviceUnits(8);
            voicemailBtn.Left = menuBtn.Left - voicemailBtn.Width - LogicalToDeviceUnits(2);
            chatBtn.Left = voicemailBtn.Left;
            statusLabel.Width = voicemailBtn.Left - statusLabel.Left - LogicalToDeviceUnits(4);
        };
        BuildMenu();

        // ---- nav tabs ----
        TableLayoutPanel nav = new()
        {
            Dock = DockStyle.Top, Height = 46, ColumnCount = 3, BackColor = Theme.Surface,
            Padding = new Padding(6, 5, 6, 5),
        };
        nav.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Three equal-width tab columns.
        for (int i = 0; i < 3; i++) nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        FlatButton NavButton(string text, string glyph)
        {
            var b = new FlatButton { Text = text, Glyph = glyph, Dock = DockStyle.Fill,
                BaseColor = Theme.Surface, ForeColor = Theme.MutedText,
                Margin = new Padding(2, 0, 2, 0), GlyphSize = 11 };
            nav.Controls.Add(b);
            return b;
        }
        navDial = NavButton("Discador", Glyph.Phone);
        navContacts = NavButton("Contatos", Glyph.Contacts);
        navHistory = NavButton("Histórico", Glyph.History);

        // ---- pages (content panel fills the area between nav and audio bar) ----
        pageDial = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
        dialLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6,
            Padding = new Padding(10, 4, 10, 6),
        };
        // Rows 1 and 2 start at zero height and are sized at runtime by LayoutCalls when calls
        // exist. Row 0 stays empty.
        dialLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
        dialLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));    // call list
        dialLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));    // call tools
        dialLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));   // numbers + number box
        dialLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // keypad
        dialLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));   // call/hangup

        // quick DND / AA toggles sit beside the number panel
        var numTipsQuick = new ToolTip();
        // Builds a small checkable toggle for the dial bar. Its Checked state is refreshed by
        // UpdateStatusText rather than by the click itself.
        FlatButton QuickToggle(string text, string tip, Color on, Color onText, Action click)
        {
            var b = new FlatButton
            {
                Text = text, Dock = DockStyle.Fill, Margin = new Padding(2, 6, 2, 6), Radius = 8,
                DrawBorder = true, Font = new Font("Segoe UI Semibold", 7.5f),
                BaseColor = Theme.Surface, ForeColor = Theme.MutedText,
                CheckedColor = on, CheckedForeColor = onText,
            };
            b.Click += (_, _) => click();
            numTipsQuick.SetToolTip(b, tip);
            return b;
        }
        // Flips auto answer. ApplyLiveSettings saves it, pushes it to the engine and updates the
        // toggle's Checked state through UpdateStatusText.
        btnQuickAa = QuickToggle("AA", "Atendimento automático (clique para ligar/desligar)",
            Theme.AccentLight, Theme.Accent, () =>
            {
                settings.AutoAnswer = !settings.AutoAnswer;
                ApplyLiveSettings();
                ShowNotice(settings.AutoAnswer ? "Atendimento automático ativado." : "Atendimento automático desativado.");
            });
        // A manual toggle passes no reason, so AutoDndReason stays None and unlock, wake or the
        // schedule will never turn this DND off.
        btnQuickDnd = QuickToggle("DND", "Não perturbe (clique para ligar/desligar)",
            Color.FromArgb(253, 228, 229), Theme.Red, () => SetDnd(!settings.DoNotDisturb));

        callList = new CallList { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6), Visible = false };
        // Switching the selected call clears the DTMF echo, since the tones shown belonged to the
        // previously selected call.
        callList.SelectedIndexChanged += (_, _) => { dtmfSent = ""; UpdateCallUi(); };
        callList.DoubleClick += (_, _) =>
        {
            // Double-clicking a ringing call answers it. Other calls ignore the double-click.
            if (SelectedCall is { State: CallState.Incoming } c) sip.AnswerAsync(c);
        };
        dialLayout.Controls.Add(callList, 0, 1);
        // Adds each button to callTools, so it may only be called after callTools is created a few
        // lines below.
        FlatButton Tool(string text, string glyph, Action click)
        {
            var b = new FlatButton
            {
                Text = text, Glyph = glyph, Vertical = true, Dock = DockStyle.Fill,
                Margin = new Padding(2), Font = new Font("Segoe UI", 7.5f), GlyphSize = 13, DrawBorder = true,
            };
            b.Click += (_, _) => click();
            callTools.Controls.Add(b);
            return b;
        }
        callTools = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, Margin = new Padding(0, 0, 0, 6), Visible = false };
        callTools.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (int i = 0; i < 5; i++) callTools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        btnHold = Tool("Espera", Glyph.Hold, ToggleHold);
        btnMute = Tool("Mudo", Glyph.MicOff, () => { if (SelectedCall is { } c) sip.ToggleMute(c); });
        btnTransfer = Tool("Transferir", Glyph.Transfer, Transfer);
        btnConf = Tool("Conferência", Glyph.Conference, Conference);
        btnRecord = Tool("Gravar", Glyph.Record, ToggleRecord);
        // Red for recording and mute, orange for hold. UpdateCallUi sets Checked to reflect the
        // selected call.
        btnRecord.CheckedColor = Color.FromArgb(253, 228, 229);
        btnRecord.CheckedForeColor = Theme.Red;
        btnMute.CheckedColor = Color.FromArgb(253, 228, 229);
        btnMute.CheckedForeColor = Theme.Red;
        btnHold.CheckedColor = Color.FromArgb(254, 240, 220);
        btnHold.CheckedForeColor = Theme.Orange;
        dialLayout.Controls.Add(callTools, 0, 2);

        // dialer surface: number box (left) + quick toggles (right)
        var dialBar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, Margin = new Padding(2, 0, 2, 6),
            Padding = Padding.Empty, BackColor = Theme.Background,
        };
        dialBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The number panel takes all remaining width, and the DND and AA toggles get 44 units
        // each.
        dialBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        dialBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
        dialBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 44));
        var numberPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, BackColor = Theme.Surface,
            Margin = new Padding(0, 0, 4, 0), Padding = new Padding(4, 6, 4, 4),
        };
        numberPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        numberPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36));
        numberPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        numberPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36));
        numberPanel.Paint += (_, e) =>
        {
            // border lives on the numberPanel (not the TextBox) so right-aligned text
            // reaches the panel's padding edge, same as every other page
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, numberPanel.Width - 1, numberPanel.Height - 1);
        };

        // Suggestions come from RefreshAutoComplete, which merges contact and history numbers.
        numberBox = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 13), Dock = DockStyle.Fill,
            TextAlign = HorizontalAlignment.Right,
            PlaceholderText = "Digite um número", BackColor = Theme.Surface,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.CustomSource,
            Margin = new Padding(0, 4, 0, 0),
        };
        numberBox.KeyDown += NumberBoxKeyDown;
        numberBox.KeyPress += NumberBoxKeyPress;
        var back = new FlatButton
        {
            Glyph = Glyph.Backspace, GlyphSize = 13, Dock = DockStyle.Fill,
            BaseColor = Theme.Surface, ForeColor = Theme.MutedText, Margin = Padding.Empty,
        };
        back.Click += (_, _) => Backspace();
        // Right-clicking the backspace button clears the whole number; a left click deletes one
        // character.
        back.MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) numberBox.Clear(); };
        btnAdd = new FlatButton
        {
            Glyph = Glyph.Add, GlyphSize = 13, Dock = DockStyle.Fill,
            BaseColor = Theme.Surface, ForeColor = Theme.Accent, Margin = Padding.Empty,
            Visible = false,
        };
        // Visible only while the selected call is connected (see UpdateCallUi). It toggles
        // dialMode so the next dial opens a new call leg.
        btnAdd.Click += (_, _) => NewCallMode();
        var numTips = new ToolTip();
        numTips.SetToolTip(btnAdd, "Nova chamada (coloca a atual em espera)");
        numTips.SetToolTip(back, "Apagar (clique direito limpa tudo)");
        numTipsQuick.SetToolTip(btnQuickDnd, "Não perturbe (clique para ligar/desligar)");
        numTipsQuick.SetToolTip(btnQuickAa, "Atendimento automático (clique para ligar/desligar)");

        // Overrides the colours and margins set inside QuickToggle so the toggles blend with the
        // page background next to the number panel.
        btnQuickDnd.BaseColor = Theme.Background;
        btnQuickAa.BaseColor = Theme.Background;
        btnQuickDnd.Margin = new Padding(0, 8, 0, 8);
        btnQuickAa.Margin = new Padding(0, 8, 0, 8);

        numberPanel.Controls.Add(btnAdd, 0, 0);
        numberPanel.Controls.Add(numberBox, 1, 0);
        numberPanel.Controls.Add(back, 2, 0);

        dialBar.Controls.Add(numberPanel, 0, 0);
        dialBar.Controls.Add(btnQuickDnd, 1, 0);
        dialBar.Controls.Add(btnQuickAa, 2, 0);
        dialLayout.Controls.Add(dialBar, 0, 3);

        // ---- keypad (abc / def ... symbols) ----
        var pad = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Margin = Padding.Empty,
        };
        for (int i = 0; i < 3; i++) pad.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        for (int r = 0; r < 4; r++) pad.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
        // Twelve keys added in reading order, which the 3x4 table fills row by row. The letters
        // are labels only.
        var digits = new (char digit, string letters)[]
        {
            ('1', ""), ('2', "ABC"), ('3', "DEF"),
            ('4', "GHI"), ('5', "JKL"), ('6', "MNO"),
            ('7', "PQRS"), ('8', "TUV"), ('9', "WXYZ"),
            ('*', ""), ('0', "+"), ('#', ""),
        };
        foreach (var (digit, letters) in digits)
        {
            var key = new DialKey(digit, letters) { Dock = DockStyle.Fill, Margin = new Padding(3) };
            key.Click += (_, _) => KeyPressed(digit);
            if (digit == '0')                  // right-click on 0 inserts '+'
                key.MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) KeyPressed('+'); };
            pad.Controls.Add(key);
        }
        dialLayout.Controls.Add(pad, 0, 4);

        // ---- call / hangup ----
        var callBar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0, 6, 0, 0),
        };
        callBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        callBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        callBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        btnCall = new FlatButton
        {
            Text = "Ligar", Glyph = Glyph.Call, BaseColor = Theme.Green, ForeColor = Color.White,
            Dock = DockStyle.Fill, Margin = new Padding(3), Radius = 12,
            Font = new Font("Segoe UI Semibold", 11), GlyphSize = 14,
        };
        btnHangup = new FlatButton
        {
            Text = "Desligar", Glyph = Glyph.Hangup, BaseColor = Theme.Red, ForeColor = Color.White,
            Dock = DockStyle.Fill, Margin = new Padding(3), Radius = 12,
            Font = new Font("Segoe UI Semibold", 11), GlyphSize = 14,
        };
        // Both buttons change meaning with the selected call's state; see CallButton and
        // HangupButton.
        btnCall.Click += (_, _) => CallButton();
        btnHangup.Click += (_, _) => HangupButton();
        callBar.Controls.Add(btnCall, 0, 0);
        callBar.Controls.Add(btnHangup, 1, 0);
        dialLayout.Controls.Add(callBar, 0, 5);
        pageDial.Controls.Add(dialLayout);

        // ---- contacts page ----
        pageContacts = new Panel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Background, Visible = false,
            Padding = new Padding(10, 8, 10, 8),
        };
        // StyledInput returns the bordered container and the text box inside it. Only the box gets
        // the search handlers.
        var (searchPanel, searchBox) = Ui.StyledInput("Pesquisar", false, 6);
        contactSearch = searchBox;
        contactSearch.Font = new Font("Segoe UI", 10.5f);
        searchPanel.Dock = DockStyle.Fill;
        searchPanel.Padding = new Padding(7, 3, 7, 3);
        contactSearch.TextChanged += (_, _) => FillContacts();

        FlatButton ModeButton(string text, bool departments)
        {
            var b = new FlatButton
            {
                Text = text, Dock = DockStyle.Fill, Margin = new Padding(4, 0, 0, 0), Radius = 8,
                DrawBorder = true, Font = new Font("Segoe UI", 9.5f),
            };
            // Switches between people and departments, refills the list and returns focus to the
            // search box.
            b.Click += (_, _) => { showDepartments = departments; FillContacts(); contactSearch.Focus(); };
            return b;
        }
        btnPeople = ModeButton("Individual", departments: false);
        btnDepartments = ModeButton("Departamentos", departments: true);
        contactSearchRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = 32, ColumnCount = 3, RowCount = 1,
            Margin = new Padding(0), Padding = new Padding(0),
        };
        contactSearchRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        contactSearchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // These column widths drop to zero in FillContacts when no departments exist, which hides
        // both mode buttons.
        contactSearchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84));
        contactSearchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
        contactSearchRow.Controls.Add(searchPanel, 0, 0);
        contactSearchRow.Controls.Add(btnPeople, 1, 0);
        contactSearchRow.Controls.Add(btnDepartments, 2, 0);

        contactList = new ListView { Dock = DockStyle.Fill };
        Ui.StyleList(contactList);
        contactList.Columns.Add("Nome", 170);
        contactList.Columns.Add("Número", 120);
        contactList.DoubleClick += (_, _) => { if (SelectedContact is { } c) Dial(c.Number); };
        // The name column keeps 58% of the width and the number column takes the rest.
        contactList.Resize += (_, _) => FitColumns(contactList, 0.58f);
        contactList.ContextMenuStrip = BuildContactMenu();
        contactList.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && SelectedContact is { } c) Dial(c.Number);
            if (e.KeyCode == Keys.Delete) RemoveContact();
        };

        var cbar = ButtonBar(
            ("Ligar", Glyph.Call, () => { if (SelectedContact is { } c) Dial(c.Number); }),
            ("Novo", Glyph.Add, () => AddContact()),
            ("Editar", Glyph.Edit, EditContact),
            ("Remover", Glyph.Delete, RemoveContact),
            ("Mais", Glyph.Menu, () => { }));
        // The fifth button is "Mais", because ButtonBar adds buttons in argument order. Its own
        // action is empty, so this handler alone opens the import/export menu.
        var more = (FlatButton)cbar.Controls[4];
        var moreMenu = new ContextMenuStrip();
        moreMenu.Items.Add("Importar contatos (CSV)...", null, (_, _) => ImportContacts());
        moreMenu.Items.Add("Exportar contatos (CSV)...", null, (_, _) => ExportContacts());
        more.Click += (_, _) => moreMenu.Show(more, new Point(0, more.Height));

        var spacer = new Panel { Dock = DockStyle.Top, Height = 8 };
        // WinForms docks from the last added control backward. The button bar and search row
        // therefore claim the bottom and top first, and the list fills what is left.
        pageContacts.Controls.Add(contactList);
        pageContacts.Controls.Add(spacer);
        pageContacts.Controls.Add(contactSearchRow);
        pageContacts.Controls.Add(cbar);

        // ---- history page ----
        pageHistory = new Panel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Background, Visible = false,
            Padding = new Padding(10, 8, 10, 8),
        };
        // Item index order matters: FillHistory treats 1 as missed-like calls, 2 as incoming and 3
        // as outgoing.
        historyFilter = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10) };
        historyFilter.Items.AddRange(new object[] { "Todas as chamadas", "Perdidas", "Recebidas", "Efetuadas" });
        historyFilter.SelectedIndex = 0;
        historyFilter.SelectedIndexChanged += (_, _) => FillHistory();

        historyList = new ListView { Dock = DockStyle.Fill };
        Ui.StyleList(historyList);
        historyList.Columns.Add("", 26);
        historyList.Columns.Add("Nome / número", 140);
        historyList.Columns.Add("Data", 80);
        historyList.Columns.Add("Duração", 50);
        // The name column absorbs the spare width. At a client width of 300 it gets 300 − 26 − 78
        // − 62 − 2 = 132, and never less than 60.
        historyList.Resize += (_, _) =>
        {
            int w = historyList.ClientSize.Width;
            historyList.Columns[0].Width = 26;
            historyList.Columns[2].Width = 78;
            historyList.Columns[3].Width = 62;
            historyList.Columns[1].Width = Math.Max(60, w - 26 - 78 - 62 - 2);
        };
        historyList.DoubleClick += (_, _) => { if (SelectedRecord is { } r) Dial(r.Number); };
        historyList.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && SelectedRecord is { } r) Dial(r.Number);
            if (e.KeyCode == Keys.Delete) RemoveRecord();
        };
        historyList.ContextMenuStrip = BuildHistoryMenu();

        var hbar = ButtonBar(
            ("Ligar", Glyph.Call, () => { if (SelectedRecord is { } r) Dial(r.Number); }),
            ("Contato", Glyph.Contacts, () => { if (SelectedRecord is { } r) AddContact(r.Number, r.Name); }),
            ("Remover", Glyph.Delete, RemoveRecord),
            ("Limpar", Glyph.Clear, ClearHistory));
        var hspacer = new Panel { Dock = DockStyle.Top, Height = 8 };
        pageHistory.Controls.Add(historyList);
        pageHistory.Controls.Add(hspacer);
        pageHistory.Controls.Add(historyFilter);
        pageHistory.Controls.Add(hbar);

        // ---- audio volume footer (mic + speaker sliders) ----
        var audioBar = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 46, ColumnCount = 4,
            BackColor = Theme.Surface, Padding = new Padding(6, 4, 8, 4),
        };
        audioBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        audioBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
        audioBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        audioBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34));
        audioBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        micBtn = new FlatButton
        {
            Glyph = Glyph.Mic, Dock = DockStyle.Fill, BaseColor = Theme.Surface,
            Margin = Padding.Empty, CheckedColor = Color.FromArgb(253, 228, 229), CheckedForeColor = Theme.Red,
        };
        spkBtn = new FlatButton
        {
            Glyph = Glyph.Speaker, Dock = DockStyle.Fill, BaseColor = Theme.Surface,
            Margin = Padding.Empty, CheckedColor = Color.FromArgb(253, 228, 229), CheckedForeColor = Theme.Red,
        };
        // Clamped because TrackBar.Value throws on values outside 0..100.
        micVol = new TrackBar { Minimum = 0, Maximum = 100, TickStyle = TickStyle.None, Value = Math.Clamp(settings.MicVolume, 0, 100), AutoSize = false, Height = 24, Dock = DockStyle.Top };
        spkVol = new TrackBar { Minimum = 0, Maximum = 100, TickStyle = TickStyle.None, Value = Math.Clamp(settings.SpeakerVolume, 0, 100), AutoSize = false, Height = 24, Dock = DockStyle.Top };
        micLevel = new LevelBar { Dock = DockStyle.Top, Margin = Padding.Empty };
        spkLevel = new LevelBar { Dock = DockStyle.Top, Margin = Padding.Empty };

        Panel Slider(TrackBar t, LevelBar level)
        {
            var p = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 4, 4, 0) };
            p.Controls.Add(level);   // level meter below the trackbar
            // Both controls dock Top, so the trackbar, added last and docked first, sits above the
            // level bar.
            p.Controls.Add(t);
            return p;
        }

        audioBar.Controls.Add(micBtn, 0, 0);
        audioBar.Controls.Add(Slider(micVol, micLevel), 1, 0);
        audioBar.Controls.Add(spkBtn, 2, 0);
        audioBar.Controls.Add(Slider(spkVol, spkLevel), 3, 0);
        var audioTips = new ToolTip();
        audioTips.SetToolTip(micBtn, "Silenciar microfone (todas as chamadas)");
        audioTips.SetToolTip(spkBtn, "Silenciar alto-falante");
        audioTips.SetToolTip(micVol, "Volume do microfone");
        audioTips.SetToolTip(spkVol, "Volume do alto-falante");

        // Mute applies to the audio engine as a whole, so every call is affected, unlike the
        // per-call mute in the call tools.
        micBtn.Click += (_, _) => { audio.MicMuted = !audio.MicMuted; micBtn.Checked = audio.MicMuted; micBtn.Glyph = audio.MicMuted ? Glyph.MicOff : Glyph.Mic; };
        spkBtn.Click += (_, _) => { audio.SpeakerMuted = !audio.SpeakerMuted; spkBtn.Checked = audio.SpeakerMuted; spkBtn.Glyph = audio.SpeakerMuted ? Glyph.SpeakerOff : Glyph.Speaker; };
        // Slider 0..100 maps to gain 0..1, for example 75 → 0.75. The value reaches disk on the
        // next SaveSettings.
        micVol.ValueChanged += (_, _) => { settings.MicVolume = micVol.Value; audio.MicGain = micVol.Value / 100f; };
        spkVol.ValueChanged += (_, _) => { settings.SpeakerVolume = spkVol.Value; audio.SpeakerGain = spkVol.Value / 100f; };

        // ---- content area (between tabs and volume bar) ----
        var content = new Panel { Dock = DockStyle.Fill };
        content.Controls.Add(pageDial);
        content.Controls.Add(pageContacts);
        content.Controls.Add(pageHistory);

        Controls.Add(content);
        Controls.Add(audioBar);
        Controls.Add(nav);
        Controls.Add(header);

        // team / subordinates panel (right edge, admins and supervisors only)
        team = new TeamPanel { Dock = DockStyle.Right, Width = 250, Visible = false };
        // Added last, so it docks first and spans the full height, with the header, tabs, content
        // and footer laid out to its left.
        Controls.Add(team);

        navDial.Click += (_, _) => ShowPage(0);
        navContacts.Click += (_, _) => ShowPage(1);
        navHistory.Click += (_, _) => ShowPage(2);

        // ---- tray menu ----
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Abrir RalvimexSip Domain", null, (_, _) => ShowWindow());
        // CheckOnClick flips Checked before Click runs, so SetDnd receives the new state. The
        // Opening handler resyncs it with settings each time the menu opens.
        var trayDnd = new ToolStripMenuItem("Não perturbe") { CheckOnClick = true };
        trayDnd.Click += (_, _) => SetDnd(trayDnd.Checked);
        trayMenu.Items.Add(trayDnd);
        trayMenu.Items.Add(new ToolStripSeparator());
        // The panel-configuration entry is added only when the domain host reports an
        // administrator.
        if (domain.IsAdmin)
            trayMenu.Items.Add("Configurar painel (administrador)...", null, (_, _) => OpenPanel());
        trayMenu.Items.Add("Verificar atualizações", null, async (_, _) => await domain.CheckUpdate(this));
        trayMenu.Opening += (_, _) => trayDnd.Checked = settings.DoNotDisturb;

        tray = new NotifyIcon
        {
            Icon = iconOffline, Text = "RalvimexSip Domain", Visible = true,
            ContextMenuStrip = trayMenu,
        };
        // Left click shows or hides the window; the right button is left to the context menu.
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ToggleWindow(); };
        // An update balloon takes precedence and opens the update offer. Otherwise the one-shot
        // balloonAction runs after being cleared, so clicking a later, unrelated balloon does
        // nothing extra.
        tray.BalloonTipClicked += (_, _) =>
        {
            ShowWindow();
            if (updateBalloon) { updateBalloon = false; OfferUpdate(manual: true); return; }
            var action = balloonAction;
            balloonAction = null;
            action?.Invoke();
        };

        ResumeLayout(false);
        PerformLayout();

        // ---- engines ----
        audio.MicGain = settings.MicVolume / 100f;
        audio.SpeakerGain = settings.SpeakerVolume / 100f;
        ApplyAudioDevices();
        // Keeps the largest level reported since the last timer tick; OnFastTimer shows it and
        // then halves it.
        audio.MicLevel += v => micPeak = Math.Max(micPeak, v);
        audio.SpeakerLevel += v => spkPeak = Math.Max(spkPeak, v);

        // The engine receives the UI synchronization context, or a new WinForms one when none is
        // installed on this thread.
        sip = new SipEngine(audio, SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
        // The engine resolves display names through the contact book.
        sip.ResolveName = n => contacts.FindName(n);
        sip.RegistrationChanged += OnRegistrationChanged;
        sip.CallsChanged += OnCallsChanged;
        sip.IncomingCall += OnIncomingCall;
        sip.CallEnded += OnCallEnded;
        sip.Notice += msg => ShowNotice(msg);
        sip.MessageReceived += OnMessageReceived;
        sip.VoicemailChanged += () => { voicemailBtn.Badge = sip.VoicemailNew; voicemailBtn.Invalidate(); };
        sip.TransferRecorded += t => panel.EnqueueTransfer(t);

        // Called by panel sync to report this client's state. The name prefers DisplayName over
        // AccountName, and the auto-DND reason becomes one of four fixed strings, with None
        // reported as "manual".
        panel.Snapshot = () =>
        {
            string ext = PanelSync.Extension(sip.AccountId);
            string nome = settings.Account is { } a ? (a.DisplayName.Length > 0 ? a.DisplayName : a.AccountName) : "";
            string servidor = settings.Account?.Server ?? "";
            string registro = sip.RegText;
            int calls = sip.Calls.Count(c => c.IsActive);
            bool dnd = settings.DoNotDisturb, aa = settings.AutoAnswer;
            string reason = settings.AutoDndReason switch
            {
                DndAutoReason.Schedule => "horario",
                DndAutoReason.Lock => "bloqueio",
                DndAutoReason.Sleep => "sono",
                _ => "manual",
            };
            bool ringing = sip.Calls.Any(c => c.State == CallState.Incoming);
            return new PanelSnapshot(ext, nome, servidor, registro, calls, dnd, aa, reason, ringing);
        };
        panel.ControlChanged += OnPanelControl;
        panel.CallsReclassified += OnCallsReclassified;
        // Work hours from the panel are stored as strings. CheckSchedule and WithinWorkHours parse
        // them later.
        panel.ScheduleChanged += (inicio, fim) =>
        {
            settings.WorkStart = inicio;
            settings.WorkEnd = fim;
            SaveSettings();
        };
        panel.ContactsChanged += (list, departments) => contacts.SetShared(list, departments);
        panel.ProvisionChanged += OnPanelProvision;
        // A null list means the team is no longer available. It clears the baseline so the next
        // list sets a fresh one without raising a balloon.
        panel.TeamChanged += list =>
        {
            if (list != null)
            {
                NotifyTeamChanges(list);
                team.SetMembers(list);
            }
            else
                lastTeamStates = null;
            UpdateTeamPanel();
        };
        panel.ForaDeEscalaChanged += v => sip.ForaDeEscala = v;

        chat.UnreadChanged += () =>
        {
            chatBtn.Badge = chat.UnreadTotal;
            chatBtn.Invalidate();
            UpdateTrayIcon();
        };
        chat.MessagesArrived += OnChatMessages;
        // Both handlers run on every panel status change: one swaps chat and voicemail, the other
        // shows or hides the team panel.
        panel.StatusChanged += UpdateChatButton;
        panel.StatusChanged += UpdateTeamPanel;
        team.CollapsedChanged += SetTeamCollapsed;
        team.DialRequested += n => { ShowWindow(); ShowPage(0); Dial(n); };
        team.DndChangeRequested += async (id, val) => await SetMemberControlAsync(id, "dnd", val);
        team.AutoAnswerChangeRequested += async (id, val) => await SetMemberControlAsync(id, "aa", val);
        // When the panel session ends, chat state is cleared and the chat window closed before the
        // user is warned.
        panel.SessionEnded += msg =>
        {
            chat.Reset();
            chatForm?.Close();
            tray.ShowBalloonTip(6000, "Painel RalvimexSip Domain", msg, ToolTipIcon.Warning);
            ShowNotice("Painel: " + msg);
        };
        domain.StatusReceived += st => panel.ApplyServiceStatus(st);
        domain.Balloon += (t, m) => tray.ShowBalloonTip(5000, t, m, ToolTipIcon.Info);
        panel.LoggedInChanged += OnPanelLoggedInChanged;
        contacts.Changed += () => { FillContacts(); RefreshAutoComplete(); };
        history.Changed += () => { FillHistory(); RefreshAutoComplete(); };

        fastTimer.Tick += (_, _) => OnFastTimer();
        fastTimer.Start();

        // Initial fill from what the stores already hold; the Changed events keep the lists
        // current afterward.
        FillContacts();
        FillHistory();
        RefreshAutoComplete();
        ShowPage(0);
        UpdateCallUi();
        UpdateStatusText();
        TopMost = settings.AlwaysOnTop;
        // Runs last, because the fallback position depends on the final Width and Height.
        PlaceWindow();
    }
    // ---- lifecycle ----
    protected override void SetVisibleCore(bool value)
    {
        // when launched with /tray the window handle is created off-screen
        // and OnLoadOnce runs without ever showing it
        if (!IsHandleCreated && startArgs.Contains("/tray", StringComparer.OrdinalIgnoreCase))
        {
            // Creating the handle lets session notifications and BeginInvoke work while hidden.
            // Forcing value to false keeps the window from appearing.
            CreateHandle();
            value = false;
            OnLoadOnce();
        }
        base.SetVisibleCore(value);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Also reached after a /tray start when the window is first shown; the loaded flag makes
        // that second call do nothing.
        OnLoadOnce();
    }

    void OnLoadOnce()
    {
        // Set before any work so that a reentrant call during startup returns immediately.
        if (loaded) return;
        loaded = true;
        ApplyStartup();
        ApplyTelLinks();
        // The SIP engine starts before InitAutoDnd, so CheckSchedule can see the current call
        // count and apply schedule DND right away.
        sip.StartAsync(settings);
        panel.Start();
        InitAutoDnd();
        chat.Start();
        UpdateChatButton();
        StartUpdateChecks();
        UpdateTeamPanel();
        domain.Start();
        // launch arguments: /page:N opens a tab, /show shows the window, others dial/open
        string? page = startArgs.FirstOrDefault(a => a.StartsWith("/page:", StringComparison.OrdinalIgnoreCase));
        // page[6..] skips the "/page:" prefix. "/page:2" opens history, "/page:9" clamps to 2, and
        // a non-numeric value is ignored.
        if (page != null && int.TryParse(page[6..], out int p)) ShowPage(Math.Clamp(p, 0, 2));
        // The first argument not starting with '/' is treated as a number or link to dial.
        string? external = startArgs.FirstOrDefault(a => !a.StartsWith('/'));
        if (external != null) HandleExternal(external);
    }

    // ---------------------------------------------------------- team panel
    int TeamWidth(bool collapsed) => LogicalToDeviceUnits(collapsed ? 34 : 250);

    /// <summary>
    /// Matches the team panel to panel.CanSeeTeam and resizes the window by its width. TeamVisible
    /// is refreshed on every call so polling follows the collapsed state, but once visibility
    /// already matches it returns, so repeated status events do not keep resizing.
    /// </summary>
    void UpdateTeamPanel()
    {
        if (IsDisposed) return;
        bool show = panel.CanSeeTeam;
        panel.TeamVisible = show && !settings.TeamCollapsed;  // poll subordinates' calls only when expanded
        if (show == team.Visible) return;
        SuspendLayout();
        if (show)
        {
            team.SetCollapsed(settings.TeamCollapsed, user: false);
            team.Width = TeamWidth(settings.TeamCollapsed);
            team.Visible = true;
            // Called after Visible is set, because ResizeForTeam counts the panel width only while
            // it is visible.
            ResizeForTeam(team.Width);
        }
        else
        {
            // The width is read before hiding, because once hidden ResizeForTeam no longer counts
            // the panel.
            int w = team.Width;
            team.Visible = false;
            ResizeForTeam(-w);
        }
        ResumeLayout(performLayout: true);
    }

    /// <summary>Expand/collapse the team panel: the width math lives in ResizeForTeam.</summary>
    void SetTeamCollapsed(bool collapsed)
    {
        // Saved so the collapsed state survives restarts and is reused in UpdateTeamPanel and
        // ShowWindow.
        settings.TeamCollapsed = collapsed;
        SaveSettings();
        int old = team.Width;
        SuspendLayout();
        team.Width = TeamWidth(collapsed);
        // Passes the width difference; collapsing at 96 DPI gives 34 − 250 = −216.
        ResizeForTeam(team.Width - old);
        ResumeLayout(performLayout: true);
        panel.TeamVisible = !collapsed;
        if (!collapsed) panel.Kick();  // fetch subordinates' calls now
    }

    async Task SetMemberControlAsync(int userId, string field, bool value)
    {
        // A null result means success, and Kick then refreshes the team list. Any text is shown as
        // a warning.
        string? err = await panel.SetMemberControlAsync(userId, field, value);
        if (err != null)
            MessageBox.Show(this, err, "Equipe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        else
            panel.Kick();
    }

    /// <summary>Grow/shrink the window by the team panel width, keeping it inside its monitor.</summary>
    void ResizeForTeam(int delta)
    {
        // The minimum width is the 330-unit base plus the panel when visible, for example 580
        // pixels at 96 DPI with the panel expanded.
        var size = new Size(LogicalToDeviceUnits(330) + (team.Visible ? team.Width : 0), MinimumSize.Height);
        if (delta < 0) MinimumSize = size;   // shrink the floor BEFORE, or Width setter clamps
        if (WindowState == FormWindowState.Normal)
            Width = Math.Max(size.Width, Width + delta);
        // The floor rises only after the width change. Raising it first would enlarge the form to
        // the new minimum, and adding delta would then grow it a second time.
        if (delta >= 0) MinimumSize = size;
        if (WindowState != FormWindowState.Normal) return;
        // If the wider window now crosses the monitor's right edge, it moves left, but never past
        // the working area's left edge.
        var wa = Screen.FromControl(this).WorkingArea;
        if (Right > wa.Right) Left = Math.Max(wa.Left, wa.Right - Width);
    }

    // ------------------------------------------------------ update check
    void StartUpdateChecks()
    {
        // post-update notice: different version, remembered in settings
        if (settings.LastVersion.Length > 0 && settings.LastVersion != PanelSync.AppVersion)
            BeginInvoke(() => NotifyPanel($"RalvimexSip Domain atualizado para a versão {PanelSync.AppVersion}."));
        if (settings.LastVersion != PanelSync.AppVersion)
        {
            settings.LastVersion = PanelSync.AppVersion;
            SaveSettings();
        }
    }

    async Task CheckForUpdatesAsync(bool manual)
    {
        await domain.CheckUpdate(this);
    }

    // session changes: stop registering when nobody is at the console, and
    // turn on Do Not Disturb when the workstation is locked
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // wtsapi32.dll só existe no Windows: sem ele a janela segue sem os avisos de sessão
        try { WTSRegisterSessionNotification(Handle, NOTIFY_FOR_THIS_SESSION); } catch (DllNotFoundException) { }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Unregisters before the base method destroys the window, while Handle is still valid.
        try { WTSUnRegisterSessionNotification(Handle); } catch (DllNotFoundException) { }
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_WTSSESSION_CHANGE)
        {
            switch ((int)m.WParam)
            {
                case WTS_CONSOLE_DISCONNECT:
                case WTS_REMOTE_DISCONNECT:
                    // Stops SIP only when there are no calls, so a disconnect during a call keeps
                    // the call. sessionAway stops it only once and marks that a reconnect should
                    // restart it.
                    if (sip.Calls.Count == 0 && !sessionAway)
                    {
                        sessionAway = true;
                        sip.Stop();
                        panel.NotifyClosing();
                    }
                    break;
                case WTS_CONSOLE_CONNECT:
                case WTS_REMOTE_CONNECT:
                    // Restarts only what a disconnect stopped; a connect without an earlier stop
                    // does nothing.
                    if (sessionAway)
                    {
                        sessionAway = false;
                        sip.StartAsync(settings);
                        panel.Start();
                    }
                    break;
                case WTS_SESSION_LOCK:
                    // Lock DND is tagged Lock so unlock or wake may undo it. A DND that is already
                    // on keeps its existing reason.
                    if (!settings.DoNotDisturb)
                        SetDnd(true, DndAutoReason.Lock);
                    break;
                case WTS_SESSION_UNLOCK:
                    // Turns DND off on unlock only when something automatic set it and the current
                    // time is inside work hours. CheckSchedule then reapplies schedule DND if
                    // needed.
                    if (settings.DoNotDisturb && settings.AutoDndReason != DndAutoReason.None
                        && WithinWorkHours())
                        SetDnd(false);
                    CheckSchedule();
                    break;
            }
        }
        // The base handler always runs, so Windows' default processing of every message continues.
        base.WndProc(ref m);
    }

    static double IdleSeconds()
    {
        var info = new LastInputInfo { cbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return 0;
        return unchecked((uint)(Environment.TickCount - (int)info.dwTime)) / 1000.0;
    }


    void OfferUpdate(bool manual)
    {
        _ = domain.CheckUpdate(this);
    }

    /// <summary>
    /// Chooses between the logged-in-but-no-account message and the waiting-for-connection message.
    /// </summary>
    void WelcomeWithoutAccount()
    {
        ShowNotice(panel.LoggedIn
            ? "O painel ainda não tem uma conta SIP para o seu usuário. Peça à T.I. para cadastrar o ramal."
            : "Aguardando o administrador conectar este computador ao painel.");
    }

    void PlaceWindow()
    {
        // Reuses the saved position only if the point 40 right and 20 down from it lies in some
        // monitor's working area, so a window saved on a disconnected monitor comes back.
        // Otherwise, or when X is negative, it goes to the bottom-right of the primary screen with
        // a 24-pixel margin.
        var wa = Screen.PrimaryScreen!.WorkingArea;
        var pos = new Point(settings.WindowX, settings.WindowY);
        if (pos.X < 0 || !Screen.AllScreens.Any(s => s.WorkingArea.Contains(pos.X + 40, pos.Y + 20)))
            pos = new Point(wa.Right - Width - 24, wa.Bottom - Height - 24);
        Location = pos;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A user close hides the window to the tray instead of exiting, and shows the hint balloon
        // only the first time.
        if (!reallyExit && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            if (!trayHintShown)
            {
                trayHintShown = true;
                tray.ShowBalloonTip(3000, "RalvimexSip Domain",
                    "O RalvimexSip Domain continua em execução aqui na bandeja e receberá suas chamadas.", ToolTipIcon.Info);
            }
            return;
        }
        // Outside a user close (for example a Windows shutdown), open calls still trigger a
        // confirmation before anything is torn down.
        if (!reallyExit && sip.Calls.Count > 0)
        {
            if (MessageBox.Show(this, "Há chamadas em andamento. Deseja encerrá-las e sair?", "RalvimexSip Domain",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }
        // Settings are saved first, while Visible still reflects the window. Timers stop before
        // the services are disposed so no tick touches a disposed object, and the panel is told
        // about the close before it is disposed.
        SaveSettings();
        fastTimer.Stop();
        updateTimer.Stop();
        installTimer.Stop();
        panel.NotifyClosing();
        chat.Dispose();
        panel.Dispose();
        domain.Dispose();
        sip.Dispose();
        audio.Dispose();
        // Hiding the icon before Dispose removes it from the notification area at once instead of
        // leaving a stale icon.
        tray.Visible = false;
        tray.Dispose();
        base.OnFormClosing(e);
    }

    void ExitApp()
    {
        Hide();
    }

    void SaveSettings()
    {
        // Position is stored only for a normal, visible window, so a minimized window's off-screen
        // coordinates or a hidden window's position are not saved.
        if (WindowState == FormWindowState.Normal && Visible)
        {
            settings.WindowX = Left;
            settings.WindowY = Top;
        }
        // Failures become a tray warning instead of an exception, because this is called from many
        // event handlers.
        try { Storage.Save("settings.json", settings); }
        catch (Exception ex)
        {
            tray.ShowBalloonTip(6000, "RalvimexSip Domain", "Não foi possível salvar as configurações: " + ex.Message, ToolTipIcon.Warning);
        }
    }

    public void ShowWindow()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        int teamW = team.Visible ? TeamWidth(team.Collapsed) : 0;
        // Resets the size each time to 340×650 units plus the team panel, for example 590×650 at
        // 96 DPI with the panel expanded.
        ClientSize = new Size(LogicalToDeviceUnits(340) + teamW, LogicalToDeviceUnits(650));  // flyout width
        Activate();
        BringToFront();
    }

    void ToggleWindow()
    {
        // Hides only when the window is visible, not minimized and active. If it is behind other
        // windows, a tray click raises it instead.
        if (Visible && WindowState != FormWindowState.Minimized && Form.ActiveForm == this)
        {
            Hide();
            return;
        }
        ShowWindow();
    }

    /// <summary>Second instance or command line (click-to-dial from the browser).</summary>
    public void HandleExternal(string arg)
    {
        ShowWindow();
        // A blank argument or "/show" only brings the window forward.
        if (string.IsNullOrWhiteSpace(arg) || arg == "/show") return;
        // Link arguments may be percent-encoded, so "%2B" becomes "+". Any scheme prefix stays in
        // the text passed on to Dial.
        string dial = Uri.UnescapeDataString(arg.Trim());
        ShowPage(0);
        numberBox.Text = dial;
        // Dials at once when registered. Otherwise the number waits in pendingDial and
        // OnRegistrationChanged dials it later.
        if (sip.RegState is RegState.Online or RegState.Local)
            Dial(dial);
        else
            pendingDial = dial;     // dial as soon as the account registers
    }

    // ---- menus ----
    void BuildMenu()
    {
        var accounts = new ToolStripMenuItem("Contas");
        // Rebuilt on every opening so the list and check mark match the current settings.
        accounts.DropDownOpening += (_, _) =>
        {
            accounts.DropDownItems.Clear();
            for (int i = 0; i < settings.Accounts.Count; i++)
            {
                // Copies the loop index, because the click lambda would otherwise capture the
                // shared loop variable and see its final value.
                int idx = i;
                var item = new ToolStripMenuItem(settings.Accounts[i].Title) { Checked = i == settings.ActiveAccount };
                item.Click += (_, _) =>
                {
                    settings.ActiveAccount = idx;
                    SaveSettings();
                    RestartSip();
                };
                accounts.DropDownItems.Add(item);
            }
            if (settings.Accounts.Count > 0) accounts.DropDownItems.Add(new ToolStripSeparator());
            accounts.DropDownItems.Add("Adicionar conta...", null, (_, _) => EditAccount(null));
            if (settings.Account != null)
                accounts.DropDownItems.Add("Editar conta atual...", null, (_, _) => EditAccount(settings.Account));
        };
        // Placeholder so the item has a dropdown arrow and DropDownOpening fires the first time;
        // the handler replaces it.
        accounts.DropDownItems.Add("(carregando)");
        mainMenu.Items.Add(accounts);
        mainMenu.Items.Add("Configurações...", null, (_, _) => OpenSettings());

        var panelItem = new ToolStripMenuItem("Painel RalvimexSip Domain (login)...");
        panelItem.Click += (_, _) => OpenPanel();
        mainMenu.Items.Add(panelItem);

        var chatItem = new ToolStripMenuItem("Chat interno...", null, (_, _) => OpenChat());
        mainMenu.Items.Add(chatItem);
        var chatSound = new ToolStripMenuItem("Som nas mensagens do chat") { CheckOnClick = true };
        chatSound.Click += (_, _) => { settings.ChatSound = chatSound.Checked; SaveSettings(); };
        mainMenu.Items.Add(chatSound);
        var teamNotify = new ToolStripMenuItem("Avisar mudanças de status da equipe") { CheckOnClick = true };
        teamNotify.Click += (_, _) => { settings.NotifyTeamStatus = teamNotify.Checked; SaveSettings(); };
        mainMenu.Items.Add(teamNotify);

        // Login-dependent items are shown or hidden, and the chat entry shows the unread count,
        // for example 3 → "(3 não lidas)".
        mainMenu.Opening += (_, _) =>
        {
            chatItem.Visible = chatSound.Visible = panel.LoggedIn;
            chatItem.Text = chat.UnreadTotal switch
            {
                0 => "Chat interno...",
                1 => "Chat interno (1 não lida)...",
                var n => $"Chat interno ({n} não lidas)...",
            };
            chatSound.Checked = settings.ChatSound;
            teamNotify.Visible = panel.CanSeeTeam;
            teamNotify.Checked = settings.NotifyTeamStatus;
        };
        mainMenu.Items.Add(new ToolStripSeparator());
        var dnd = new ToolStripMenuItem("Não perturbe");
        dnd.Click += (_, _) => SetDnd(!settings.DoNotDisturb);
        var aa = new ToolStripMenuItem("Atendimento automático");
        aa.Click += (_, _) => { settings.AutoAnswer = !settings.AutoAnswer; ApplyLiveSettings(); };
        mainMenu.Items.Add(dnd);
        mainMenu.Items.Add(aa);
        mainMenu.Items.Add("Encaminhamento de chamadas...", null, (_, _) => OpenSettings(2));
        mainMenu.Items.Add(new ToolStripSeparator());
        mainMenu.Items.Add("Correio de voz", null, (_, _) => CallVoicemail());
        mainMenu.Items.Add("Enviar mensagem...", null, (_, _) =>
        {
            // Target order: the number box, then the selected call's number, then a prompt.
            // Cancelling the prompt returns null and nothing opens.
            string? target = numberBox.Text.Trim();
            if (target.Length == 0 && SelectedCall is { } c) target = c.Number;
            target = target.Length > 0 ? target : Prompt("Enviar mensagem", "Número ou endereço SIP:");
            if (!string.IsNullOrEmpty(target)) OpenMessages(target);
        });
        mainMenu.Items.Add("Pasta de gravações", null, (_, _) =>
        {
            // The folder is created first so the shell opens a folder that exists.
            Directory.CreateDirectory(settings.RecordingFolder);
            Process.Start(new ProcessStartInfo(settings.RecordingFolder) { UseShellExecute = true });
        });
        mainMenu.Items.Add(new ToolStripSeparator());
        updateItem = new ToolStripMenuItem("Verificar atualizações...");
        updateItem.Click += async (_, _) => await CheckForUpdatesAsync(manual: true);
        mainMenu.Items.Add(updateItem);
        mainMenu.Items.Add("Sobre o RalvimexSip Domain", null, (_, _) =>
            MessageBox.Show(this, $"RalvimexSip Domain {PanelSync.AppVersion}\n" +
                "Softphone SIP para Windows.\n\n" +
                "Recursos: registro SIP (UDP/TCP/TLS), SRTP, várias contas, chamadas simultâneas, " +
                "espera, mudo, DTMF, transferência direta e assistida, conferência, gravação, " +
                "encaminhamento, não perturbe, atendimento automático, mensagens SIP, correio de voz, " +
                "contatos e histórico.\n\n" +
                "© 2026 fornecedor.example. Todos os direitos reservados.\n" +
                "https://fornecedor.example\n\n" +
                "Usa as bibliotecas de código aberto SIPSorcery e NAudio.",
                "Sobre o RalvimexSip Domain", MessageBoxButtons.OK, MessageBoxIcon.Information));
        // A second Opening handler refreshes the DND and auto-answer checks and the panel entry's
        // text from current state.
        mainMenu.Opening += (_, _) =>
        {
            dnd.Checked = settings.DoNotDisturb;
            aa.Checked = settings.AutoAnswer;
            panelItem.Text = panel.LoggedIn ? $"Painel RalvimexSip Domain: {panel.UserName}..." : "Painel RalvimexSip Domain (login)...";
            panelItem.Checked = panel.LoggedIn;
        };
    }

    ContextMenuStrip BuildContactMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Ligar", null, (_, _) => { if (SelectedContact is { } c) Dial(c.Number); });
        var transfer = menu.Items.Add("Transferir chamada para este contato", null, (_, _) =>
        {
            // Blind-transfers the active call to the selected contact; nothing happens without
            // both.
            if (SelectedContact is { } c && ActiveCall() is { } a) sip.BlindTransferAsync(a, c.Number);
        });
        menu.Items.Add("Enviar mensagem", null, (_, _) => { if (SelectedContact is { } c) OpenMessages(c.Number); });
        menu.Items.Add("Copiar número", null, (_, _) => { if (SelectedContact is { } c) Clipboard.SetText(c.Number); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Editar", null, (_, _) => EditContact());
        menu.Items.Add("Remover", null, (_, _) => RemoveContact());
        menu.Opening += (_, e) =>
        {
            // Cancels the menu when nothing is selected, which includes the placeholder row whose
            // Tag is not a Contact. Transfer is offered only while a call is active.
            if (SelectedContact == null) { e.Cancel = true; return; }
            transfer.Visible = ActiveCall() != null;
        };
        return menu;
    }

    ContextMenuStrip BuildHistoryMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Ligar", null, (_, _) => { if (SelectedRecord is { } r) Dial(r.Number); });
        menu.Items.Add("Enviar mensagem", null, (_, _) => { if (SelectedRecord is { } r) OpenMessages(r.Number); });
        menu.Items.Add("Adicionar aos contatos", null, (_, _) => { if (SelectedRecord is { } r) AddContact(r.Number, r.Name); });
        menu.Items.Add("Copiar número", null, (_, _) => { if (SelectedRecord is { } r) Clipboard.SetText(r.Number); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Remover", null, (_, _) => RemoveRecord());
        menu.Items.Add("Limpar histórico", null, (_, _) => ClearHistory());
        menu.Opening += (_, e) =>
        {
            // Cancels the menu on empty space and on rows without a CallRecord tag.
            if (SelectedRecord == null) e.Cancel = true;
        };
        return menu;
    }

    /// <summary>
    /// Builds a left-to-right row of bordered buttons docked at the bottom. Each is sized to its
    /// label in the small font plus 28 pixels, so a 40-pixel label gives a 68-pixel button.
    /// </summary>
    static FlowLayoutPanel ButtonBar(params (string text, string glyph, Action click)[] buttons)
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(0, 6, 0, 0),
            WrapContents = false,
        };
        foreach (var (text, glyph, click) in buttons)
        {
            var b = new FlatButton
            {
                Text = text, Glyph = glyph, Height = 32,
                Width = TextRenderer.MeasureText(text, Theme.Small).Width + 28, DrawBorder = true,
                Margin = new Padding(0, 0, 4, 0), Font = Theme.Small, GlyphSize = 10,
            };
            b.Click += (_, _) => click();
            bar.Controls.Add(b);
        }
        return bar;
    }

    // ---- tabs ----
    void ShowPage(int index)
    {
        // Exactly one page is visible at a time, and the matching tab is checked.
        pageDial.Visible = index == 0;
        pageContacts.Visible = index == 1;
        pageHistory.Visible = index == 2;
        navDial.Checked = index == 0;
        navContacts.Checked = index == 1;
        navHistory.Checked = index == 2;
        // Opening the history page marks missed calls as seen and clears the tab badge.
        if (index == 2)
        {
            missedUnseen = 0;
            navHistory.Badge = 0;
            navHistory.Invalidate();
        }
        // Focus follows the page so typing lands in the number box or the search box.
        if (index == 0) numberBox.Focus();
        if (index == 1) contactSearch.Focus();
    }

    // ---- SIP events ----
    void OnRegistrationChanged()
    {
        panel.Kick();   // register state changes immediately for the panel
        statusDot.Invalidate();
        UpdateStatusText();
        UpdateTrayIcon();
        // The "is A or B" pattern binds before &&, so this reads as pending dial and (Online or
        // Local).
        if (pendingDial != null && sip.RegState is RegState.Online or RegState.Local)
        {
            string n = pendingDial;
            pendingDial = null;
            Dial(n);
        }
    }

    void UpdateStatusText()
    {
        // Prefixes stack: with DND and auto answer both on, the label reads the auto-answer text,
        // then the DND text, then the registration text.
        string text = sip.RegText;
        if (settings.DoNotDisturb) text = "Não perturbe · " + text;
        if (settings.AutoAnswer) text = "Atend. automático · " + text;
        // Forwarding counts only when the mode is not "Desligado" and a forward number is set.
        if (settings.ForwardMode != "Desligado" && settings.ForwardNumber.Length > 0)
            text = "Encaminhando · " + text;
        statusLabel.Text = text;
        topTips.SetToolTip(statusLabel, text + "\nClique para editar a conta");
        btnQuickDnd.Checked = settings.DoNotDisturb;
        btnQuickAa.Checked = settings.AutoAnswer;
        UpdateTitle();
    }

    void UpdateTitle()
    {
        var a = settings.Account;
        // Local accounts and accounts with a blank Username show no ramalText.
        string ramal = a is { IsLocal: false } ? a.Username.Trim() : "";
        Text = ramal.Length > 0 ? "RalvimexSip Domain - Ramal " + ramal : "RalvimexSip Domain";
        // highlighted ramal badge next to the title
        ramalText = ramal.Length > 0 ? "Ramal " + ramal : "";
        ramalBadge.Visible = ramalText.Length > 0;
        if (!ramalBadge.Visible) return;
        // The badge is the text width plus 16 units wide and 20 units high. It sits 8 units right
        // of the title, vertically centred on it.
        var size = TextRenderer.MeasureText(ramalText, Theme.Bold, Size.Empty, TextFormatFlags.NoPadding);
        int h = LogicalToDeviceUnits(20);
        ramalBadge.Bounds = new Rectangle(titleLabel.Right + LogicalToDeviceUnits(8),
            titleLabel.Top + (titleLabel.Height - h) / 2 + 1, size.Width + LogicalToDeviceUnits(16), h);
        ramalBadge.Invalidate();
    }

    /// <summary>
    /// DND always shows red. Otherwise the registration state picks the colour, and gray covers
    /// unknown states and a null engine.
    /// </summary>
    Color StatusColor() => settings.DoNotDisturb ? Theme.Red : (sip?.RegState) switch
    {
        RegState.Online => Theme.Green,
        RegState.Registering => Theme.Orange,
        RegState.Error => Theme.Red,
        RegState.Local => Theme.Accent,
        _ => Color.Gray,
    };

    void UpdateTrayIcon()
    {
        // Any call shows the call icon. Registered with DND shows the error icon, and the window
        // icon always follows the tray icon.
        Icon want = sip.Calls.Count > 0 ? iconCall : sip.RegState switch
        {
            RegState.Online or RegState.Local => settings.DoNotDisturb ? iconError : iconOnline,
            RegState.Error => iconError,
            _ => iconOffline,
        };
        if (!ReferenceEquals(tray.Icon, want)) tray.Icon = want;
        if (!ReferenceEquals(Icon, want)) Icon = want;
        string calls = sip.Calls.Count switch { 0 => sip.RegText, 1 => "1 chamada", var n => $"{n} chamadas" };
        string tip = Text + " — " + calls;
        if (chat.UnreadTotal > 0)
            tip = (chat.UnreadTotal == 1 ? "1 mensagem nova · " : $"{chat.UnreadTotal} mensagens novas · ") + tip;
        tray.Text = tip.Length > 63 ? tip[..63] : tip;
    }

    void OnCallsChanged()
    {
        // The id is read before the list is cleared, so the selection can be matched to the same
        // call after the rebuild.
        int? selId = SelectedCall?.Id;
        callList.BeginUpdate();
        callList.Items.Clear();
        foreach (var c in sip.Calls) callList.Items.Add(c);

        // keep the selection; when the selected call is gone, prefer a ringing call,
        // then an active one, then the last
        SipCall? toSelect = sip.Calls.FirstOrDefault(c => c.Id == selId)
                          ?? sip.Calls.FirstOrDefault(c => c.State == CallState.Incoming)
                          ?? sip.Calls.FirstOrDefault(c => c.State == CallState.Connected && !c.OnHold)
                          ?? sip.Calls.LastOrDefault();
        if (toSelect != null) callList.SelectedItem = toSelect;
        callList.EndUpdate();

        // close incoming-call flyouts for calls that ended or are no longer ringing
        foreach (var (id, form) in incomingForms.ToList())
        {
            // A call the user silenced also loses its flyout, even though it is still ringing.
            if (form.Call.State != CallState.Incoming || form.Call.RingSilenced)
            {
                incomingForms.Remove(id);
                form.Close();
            }
        }
        if (sip.Calls.Count != lastCallCount)
        {
            lastCallCount = sip.Calls.Count;
            panel.Kick();   // report changes now, instead of waiting for the next panel sync
        }
        // With no calls left, dial mode and the DTMF echo reset, and a deferred SIP restart
        // finally runs.
        if (sip.Calls.Count == 0)
        {
            dialMode = false;
            dtmfSent = "";
            if (pendingRestart)
            {
                pendingRestart = false;
                RestartSip();
            }
            lastCallActivity = DateTime.Now;
        }
        LayoutCalls();
        UpdateCallUi();
        UpdateTrayIcon();
    }

    void LayoutCalls()
    {
        int n = sip.Calls.Count;
        // rows: [list (50px each, max 3 visible)][tools]
        callList.Visible = callTools.Visible = n > 0;
        // 50 units per call plus 8, capped at three rows: 2 calls give 108, and 5 calls give 158.
        dialLayout.RowStyles[1].Height = n == 0 ? 0 : LogicalToDeviceUnits(Math.Min(n, 3) * 50 + 8);
        dialLayout.RowStyles[2].Height = n == 0 ? 0 : LogicalToDeviceUnits(62);
    }

    // ---- call control ----
    SipCall? SelectedCall => callList.SelectedItem as SipCall;

    /// <summary>
    /// Prefers the selected call if connected, even when on hold. Otherwise it takes the first
    /// connected call not on hold, or null.
    /// </summary>
    SipCall? ActiveCall() =>
        SelectedCall is { State: CallState.Connected } c ? c
        : sip.Calls.FirstOrDefault(x => x.State == CallState.Connected && !x.OnHold);

    void UpdateCallUi()
    {
        // Every button state derives from the selected call, so this runs after any selection or
        // call change.
        var sel = SelectedCall;
        bool connected = sel?.State == CallState.Connected;
        btnHold.Enabled = connected;
        btnHold.Checked = connected && sel!.OnHold;
        btnHold.Text = btnHold.Checked ? "Retomar" : "Espera";
        btnHold.Glyph = btnHold.Checked ? Glyph.Resume : Glyph.Hold;
        btnMute.Enabled = connected;
        btnMute.Checked = connected && sel!.Muted;
        btnTransfer.Enabled = connected;
        // A consultation leg with an unfinished original turns Transfer into "Concluir" and Hangup
        // into "Cancelar"; see Transfer and HangupButton.
        bool consulting = connected && sel!.ConsultOf is { Finalized: false };
        btnTransfer.Text = consulting ? "Concluir" : "Transferir";
        btnTransfer.Glyph = consulting ? Glyph.Check : Glyph.Transfer;
        btnTransfer.Checked = consulting;
        int connectedCalls = sip.Calls.Count(x => x.State == CallState.Connected);
        // Conference needs at least two connected calls; Checked shows whether the selected call
        // is already in one.
        btnConf.Enabled = connectedCalls >= 2;
        btnConf.Checked = sel?.InConference == true;
        btnConf.Text = btnConf.Checked ? "Separar" : "Conferência";
        btnRecord.Enabled = connected;
        btnRecord.Checked = connected && sel!.IsRecording;
        btnRecord.Text = btnRecord.Checked ? "Parar" : "Gravar";
        btnAdd.Visible = connected;
        btnAdd.Checked = dialMode;

        btnCall.Text = sel?.State == CallState.Incoming ? "Atender" : "Ligar";
        btnHangup.Enabled = sel != null;
        btnHangup.Text = sel?.State == CallState.Incoming ? "Recusar"
            : consulting ? "Cancelar" : "Desligar";
        // During a connected call with an empty box, the placeholder shows sent tones or the DTMF
        // hint; in dial mode it asks for the new number.
        numberBox.PlaceholderText = connected && !dialMode
            ? (dtmfSent.Length > 0 ? "Tons: " + dtmfSent : "Teclado envia tons (DTMF)")
            : (dialMode ? "Número para nova chamada" : "Digite um número");
        callList.Invalidate();
    }

    void OnIncomingCall(SipCall call)
    {
        ShowPage(0);
        callList.SelectedItem = call;
        if (settings.AutoAnswer) return;     // engine answers by itself

        var form = new IncomingCallForm(call);
        form.AnswerClicked += c => { sip.AnswerAsync(c); ShowWindow(); };
        form.RejectClicked += c => sip.Reject(c);
        form.IgnoreClicked += c => { sip.SilenceRing(c); OnCallsChanged(); };
        // Stacks flyouts upward: the nth open flyout moves up by n times its height plus 8 units.
        form.Top -= incomingForms.Count * (form.Height + LogicalToDeviceUnits(8));   // stack
        incomingForms[call.Id] = form;
        form.Show();
        // Either brings the window forward or, when it is hidden, adds a tray balloon alongside
        // the flyout.
        if (settings.BringToFrontOnIncoming)
        {
            ShowWindow();
            form.Activate();
        }
        else if (!Visible)
            tray.ShowBalloonTip(5000, "Chamada recebida", call.Display, ToolTipIcon.Info);
    }

    void OnCallEnded(SipCall call, CallRecord record)
    {
        // Every ended call is stored locally and queued for the panel.
        history.Add(record);
        panel.EnqueueCall(record);   // reports to the management panel (when logged in)
        if (record.Kind == CallKind.Missed)
        {
            missedUnseen++;
            // The counter always grows, but the badge updates only while the history page is not
            // in view.
            if (!pageHistory.Visible)
            {
                navHistory.Badge = missedUnseen;
                navHistory.Invalidate();
            }
            tray.ShowBalloonTip(5000, "Chamada perdida",
                string.IsNullOrEmpty(record.Name) ? record.Number : record.Name + " (" + record.Number + ")",
                ToolTipIcon.Warning);
        }
        // Tolerates a null call; the balloon appears only when the recording file exists.
        string? rec = call?.Audio.RecordingFile;
        if (rec != null && File.Exists(rec))
            tray.ShowBalloonTip(3000, "Gravação salva", Path.GetFileName(rec), ToolTipIcon.Info);
    }

    void OnMessageReceived(string from, string text)
    {
        // Gets or creates the conversation without activating it, so an incoming message does not
        // steal focus.
        var form = OpenMessages(from, activate: false);
        form.Append(contacts.FindName(from) ?? from, text, Theme.Green);
        if (!form.Visible) form.Show(this);
        FlashWindow(form);
        if (!Visible || WindowState == FormWindowState.Minimized)
            tray.ShowBalloonTip(5000, "Mensagem de " + (contacts.FindName(from) ?? from), text, ToolTipIcon.Info);
    }

    void OnFastTimer()
    {
        // level meters
        micLevel.Level = micPeak;
        spkLevel.Level = spkPeak;
        // Peaks halve every 100 ms (0.8 → 0.4 → 0.2) until a new level event raises them again.
        micPeak *= 0.5f;
        spkPeak *= 0.5f;

        // Every tenth tick, only while calls exist, repaints call timers and refreshes the tray
        // tooltip.
        if (++tick % 10 == 0 && sip.Calls.Count > 0)   // roughly once a second: call timers
        {
            callList.Invalidate();
            UpdateTrayIcon();
        }
    }

    // ---- dial pad ----
    string dtmfSent = "";

    void KeyPressed(char digit)
    {
        // with a connected call: send the tone and show it in the placeholder
        if (SelectedCall is { State: CallState.Connected } call && !dialMode
            && numberBox.TextLength == 0)
        {
            sip.SendDtmf(call, digit);
            // Keeps only the last 18 tones, so the 19th digit drops the first one.
            dtmfSent = (dtmfSent + digit).Length <= 18 ? dtmfSent + digit
                : (dtmfSent + digit)[^18..];
            UpdateCallUi();
            return;
        }
        // Local tones skip '+', which is not a DTMF key.
        if (settings.LocalDtmfTones && "0123456789*#".Contains(digit))
            audio.PlayDtmf(digit);

        // Replaces any selected text with the digit and puts the caret just after it.
        int start = numberBox.SelectionStart;
        numberBox.Text = numberBox.Text.Remove(start, numberBox.SelectionLength).Insert(start, digit.ToString());
        numberBox.SelectionStart = start + 1;
        numberBox.Focus();
    }

    void Backspace()
    {
        if (numberBox.TextLength == 0) return;
        int start = numberBox.SelectionStart;
        // Deletes the selection if there is one, otherwise the character before the caret. At
        // position 0 with no selection nothing changes.
        if (numberBox.SelectionLength > 0)
            numberBox.Text = numberBox.Text.Remove(start, numberBox.SelectionLength);
        else if (start > 0)
        {
            numberBox.Text = numberBox.Text.Remove(start - 1, 1);
            start--;
        }
        numberBox.SelectionStart = Math.Max(0, start);
        numberBox.Focus();
    }

    void NumberBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // SuppressKeyPress stops the Enter and Escape characters from reaching the text box.
            e.SuppressKeyPress = true;
            CallButton();
        }
        else if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            // Escape first clears the number, and a second press leaves dial mode.
            if (numberBox.TextLength > 0) numberBox.Clear();
            else if (dialMode) { dialMode = false; UpdateCallUi(); }
        }
    }

    /// <summary>While on a call, the keyboard itself sends DTMF tones.</summary>
    void NumberBoxKeyPress(object? sender, KeyPressEventArgs e)
    {
        // Same condition as KeyPressed, so typed digits behave like the on-screen keypad. '+' is
        // excluded here.
        bool sendsDtmf = SelectedCall is { State: CallState.Connected } && !dialMode
                                && numberBox.TextLength == 0;
        if (sendsDtmf && "0123456789*#".Contains(e.KeyChar))
        {
            e.Handled = true;
            KeyPressed(e.KeyChar);
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handles Enter and Backspace when focus is on the dial page but not in any text box, for
        // example on a keypad button. Returning true consumes the key.
        if (pageDial.Visible && !numberBox.Focused && ActiveControl is not TextBox)
        {
            if (keyData == Keys.Enter)
            {
                CallButton();
                return true;
            }
            if (keyData == Keys.Back)
            {
                Backspace();
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        // KeyPreview routes typed characters here first, so digits pressed while a keypad button
        // has focus still dial.
        if (pageDial.Visible && !numberBox.Focused && ActiveControl is not TextBox
            && "0123456789*#+".Contains(e.KeyChar))
        {
            e.Handled = true;
            KeyPressed(e.KeyChar);
        }
        base.OnKeyPress(e);
    }

    void CallButton()
    {
        var sel = SelectedCall;
        // Answers a selected ringing call before considering the number box.
        if (sel is { State: CallState.Incoming })
        {
            sip.AnswerAsync(sel);
            return;
        }
        string number = numberBox.Text.Trim();
        if (number.Length == 0)
        {
            // phone habit: with an empty box, Call redials the last number
            if (history.Items.FirstOrDefault(r => r.Kind == CallKind.Outgoing) is { } last
                && sip.Calls.Count == 0)
            {
                numberBox.Text = last.Number;
                numberBox.SelectionStart = numberBox.TextLength;
            }
            return;
        }
        Dial(number);
    }

    void HangupButton()
    {
        if (SelectedCall is not { } call) return;
        // Priority is reject a ringing call, then cancel an open consultation, then a normal
        // hangup.
        if (call.State == CallState.Incoming)
        {
            sip.Reject(call);
            return;
        }
        if (call.ConsultOf is { Finalized: false })
        {
            sip.CancelConsult(call);
            return;
        }
        sip.Hangup(call, "Encerrada");
    }

    void Dial(string number)
    {
        number = number.Trim();
        if (number.Length == 0) return;
        // The dial is still attempted while registering; the notice only warns the user.
        if (sip.RegState == RegState.Registering)
            ShowNotice("Aguarde: conectando ao servidor...");
        var call = sip.Dial(number);
        // A null result leaves the box and mode unchanged so the user can retry.
        if (call != null)
        {
            numberBox.Clear();
            dialMode = false;
            ShowPage(0);
            callList.SelectedItem = call;
            UpdateCallUi();
        }
    }

    void ToggleHold()
    {
        if (SelectedCall is not { State: CallState.Connected } call) return;
        sip.SetHold(call, !call.OnHold);
    }

    void ToggleRecord()
    {
        if (SelectedCall is not { State: CallState.Connected } call) return;
        if (call.IsRecording) sip.StopRecording(call);
        else sip.StartRecording(call);
    }

    void NewCallMode()
    {
        // Dial mode is available only while a connected call is selected.
        if (SelectedCall is not { State: CallState.Connected }) return;
        dialMode = !dialMode;
        UpdateCallUi();
        numberBox.Focus();
    }

    void Conference()
    {
        // A call already in the conference is split from it. Otherwise the engine joins calls into
        // a conference.
        var sel = SelectedCall;
        // separate from the conference when the selected call is in it
        if (sel?.InConference == true) sip.SplitConference(sel);
        else sip.Conference();
    }

    async void Transfer()
    {
        if (SelectedCall is not { State: CallState.Connected } call) return;
        // Selected call is a consultation leg, so clicking completes the attended transfer with
        // its original call.
        if (call.ConsultOf is { Finalized: false } consultee)
        {
            await sip.CompleteAttendedTransferAsync(consultee, call);
            return;
        }

        // transfer the selected connected call to a number or another call
        var others = sip.Calls.Where(x => x != call && x.State == CallState.Connected).ToList();
        using var form = new TransferForm(call, others, contacts);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        switch (form.Selected)
        {
            case TransferForm.Mode.Blind:
                await sip.BlindTransferAsync(call, form.Target);
                break;
            // A successful consultation selects the new leg, so the Transfer button turns into
            // "Concluir" for it.
            case TransferForm.Mode.Consult:
                if (sip.StartConsult(call, form.Target) is { } leg)
                {
                callList.SelectedItem = leg;
                    ShowNotice("Fale com o destino e clique em \"Concluir\" para transferir, ou \"Cancelar\" para voltar à chamada.");
                }
                break;
            case TransferForm.Mode.ToCall:
                if (form.TargetCall != null) await sip.CompleteAttendedTransferAsync(call, form.TargetCall);
                break;
        }
    }

    /// <summary>Calls the mailbox configured in the account, offering to configure it if missing.</summary>
    void CallVoicemail()
    {
        string? number = settings.Account?.VoicemailNumber;
        // A blank number offers to edit the active account instead of dialling.
        if (string.IsNullOrWhiteSpace(number))
        {
            if (MessageBox.Show(this,
                "O número do correio de voz não está configurado. Deseja configurar agora na conta?",
                "Correio de voz", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                EditAccount(settings.Account);
            return;
        }
        Dial(number!);
    }

    MessageForm OpenMessages(string number, bool activate = true)
    {
        string display = contacts.FindName(number) ?? number;
        // Reuses the open window for this peer, or creates one when none exists or the old one was
        // disposed.
        if (!messageForms.TryGetValue(number, out var form) || form.IsDisposed)
        {
            form = new MessageForm(number, display, (n, t) => sip.SendMessage(n, t));
            form.FormClosed += (_, _) => messageForms.Remove(number);
            messageForms[number] = form;
            form.Show(this);
        }
        // Restores and activates only when asked; incoming messages pass false.
        if (activate)
        {
            form.WindowState = FormWindowState.Normal;
            form.Activate();
        }
        return form;
    }

    static void FlashWindow(Form f)
    {
        // Any failure is ignored, because the flash is only a visual cue.
        try
        {
            FlashHandle(f.Handle);
        }
        catch { }
    }
    static void FlashHandle(IntPtr h) => FlashWindow(h, true);

    // ---- history ----
    Contact? SelectedContact => contactList.SelectedItems.Count > 0 ? contactList.SelectedItems[0].Tag as Contact : null;
    CallRecord? SelectedRecord => historyList.SelectedItems.Count > 0 ? historyList.SelectedItems[0].Tag as CallRecord : null;

    void FillContacts()
    {
        // Department mode is offered only when departments exist; otherwise both mode buttons
        // collapse to zero width.
        bool hasDepartments = contacts.Departments.Count > 0;
        if (!hasDepartments) showDepartments = false;
        btnPeople.Visible = btnDepartments.Visible = hasDepartments;
        contactSearchRow.ColumnStyles[1].Width = hasDepartments ? LogicalToDeviceUnits(84) : 0;
        contactSearchRow.ColumnStyles[2].Width = hasDepartments ? LogicalToDeviceUnits(112) : 0;
        btnPeople.Checked = !showDepartments;
        btnDepartments.Checked = showDepartments;
        contactSearch.PlaceholderText = showDepartments ? "Pesquisar departamentos" : "Pesquisar contatos";
        string filter = contactSearch.Text.Trim();
        contactList.BeginUpdate();
        contactList.Items.Clear();
        contactList.Groups.Clear();

        if (showDepartments)
        {
            var queues = contactList.Groups.Add("queues", "Filas dos departamentos");
            var phones = contactList.Groups.Add("phones", "Telefones dos departamentos");
            foreach (var d in contacts.DepartmentEntries)
            {
                // Name matching ignores case; number matching is a plain substring check.
                if (filter.Length > 0 && !d.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                    && !d.Number.Contains(filter)) continue;
                // Entries are split into queue and phone groups by their Company text.
                bool queue = d.Company == "Fila do departamento";
                contactList.Items.Add(new ListViewItem(new[] { d.Name, d.Number }, queue ? queues : phones)
                {
                    Tag = d, ToolTipText = d.Company + "\nClique duas vezes para ligar",
                });
            }
            contactList.ShowItemToolTips = true;
            // In department mode a placeholder row always appears when nothing matches. In people
            // mode it appears only when there is no filter.
            if (contactList.Items.Count == 0)
                contactList.Items.Add(new ListViewItem(new[] { "Nenhum departamento encontrado.", "" }) { ForeColor = Theme.MutedText });
            contactList.EndUpdate();
            return;
        }

        // Groups exist only when shared contacts exist; with null groups the items are listed
        // ungrouped.
        ListViewGroup? mine = null, shared = null;
        if (contacts.Shared.Count > 0)
        {
            mine = contactList.Groups.Add("mine", "Meus contatos");
            shared = contactList.Groups.Add("shared", "Contatos da empresa (painel)");
        }

        foreach (var c in contacts.All)
        {
            if (filter.Length > 0 && !c.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                && !c.Number.Contains(filter) && !c.Company.Contains(filter, StringComparison.CurrentCultureIgnoreCase)) continue;
            // The tooltip joins the non-empty company and note with a newline.
            string tip = string.Join("\n", new[] { c.Company, c.Note }.Where(s => s.Length > 0));
            contactList.Items.Add(new ListViewItem(new[] { c.Name, c.Number }, c.Shared ? shared : mine)
            { Tag = c, ToolTipText = tip });
        }
        contactList.ShowItemToolTips = true;
        if (contactList.Items.Count == 0 && filter.Length == 0)
            contactList.Items.Add(new ListViewItem(new[] { "Nenhum contato. Clique em Novo.", "" }) { ForeColor = Theme.MutedText });
        contactList.EndUpdate();
    }

    void FillHistory()
    {
        historyList.BeginUpdate();
        historyList.Items.Clear();
        // Index 1 keeps missed, rejected, DND-rejected, unanswered and answered-elsewhere calls, 2
        // keeps incoming and 3 keeps outgoing.
        int filter = historyFilter.SelectedIndex;
        foreach (var r in history.Items)
        {
            if (filter == 1 && r.Kind is not (CallKind.Missed or CallKind.Rejected or CallKind.DndRejected or CallKind.NoAnswer or CallKind.NotAnsweredHere)) continue;
            if (filter == 2 && r.Kind != CallKind.Incoming) continue;
            if (filter == 3 && r.Kind != CallKind.Outgoing) continue;
            var (mark, color) = r.Kind switch
            {
                CallKind.Outgoing => ("↗", Theme.Accent),
                CallKind.Incoming => ("↙", Theme.Green),
                CallKind.Rejected => ("⊘", Theme.Red),
                CallKind.DndRejected => ("⊘", Theme.MutedText),
                CallKind.NotAnsweredHere => ("↙", Theme.Orange),
                _ => ("✕", Theme.Red),
            };
            string name = !string.IsNullOrEmpty(r.Name) ? r.Name : (contacts.FindName(r.Number) ?? r.Number);
            // Today shows "HH:mm", yesterday "Ontem HH:mm", and older records "dd/MM HH:mm".
            string when = r.Time.Date == DateTime.Today ? r.Time.ToString("HH:mm")
                : r.Time.Date == DateTime.Today.AddDays(-1) ? "Ontem " + r.Time.ToString("HH:mm")
                : r.Time.ToString("dd/MM HH:mm");
            // Calls with zero duration leave the duration column empty.
            string dur = r.DurationSeconds > 0 ? SipCall.FormatDuration(TimeSpan.FromSeconds(r.DurationSeconds)) : "";
            // "atendida por outro ramal", shown whenever we have the name
            string extra = r.Kind == CallKind.NotAnsweredHere && r.AtendidaPor.Length > 0
                ? "Atendida pelo ramal " + r.AtendidaPor
                : r.Info;
            var item = new ListViewItem(new[] { mark, name, when, dur })
            {
                Tag = r,
                UseItemStyleForSubItems = false,
                ToolTipText = $"{r.Number}\n{r.Time:dd/MM/yyyy HH:mm:ss}\n{extra}",
            };
            // Per-subitem colours work only because UseItemStyleForSubItems is false.
            item.SubItems[0].ForeColor = color;
            if (r.Kind == CallKind.Missed) item.SubItems[1].ForeColor = Theme.Red;
            historyList.Items.Add(item);
        }
        historyList.ShowItemToolTips = true;
        historyList.EndUpdate();
    }

    void RefreshAutoComplete()
    {
        var src = new AutoCompleteStringCollection();
        // Contact numbers come first, then history numbers, with duplicates removed.
        src.AddRange(contacts.All.Select(c => c.Number).Concat(history.Items.Select(h => h.Number)).Distinct().ToArray());
        numberBox.AutoCompleteCustomSource = src;
    }

    static void FitColumns(ListView lv, float firstRatio)
    {
        // Leaves 2 pixels of slack. At a client width of 302, w is 300, giving 174 and 126 with a
        // 0.58 ratio.
        int w = lv.ClientSize.Width - 2;
        if (w <= 0 || lv.Columns.Count < 2) return;
        lv.Columns[0].Width = (int)(w * firstRatio);
        lv.Columns[1].Width = w - lv.Columns[0].Width;
    }

    void AddContact(string number = "", string name = "")
    {
        using var dlg = new ContactForm(null, number);
        // A name passed from history pre-fills the dialog.
        if (!string.IsNullOrEmpty(name)) dlg.Result.Name = name;
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        contacts.Items.Add(dlg.Result);
        // Switches to people mode so the new contact is visible on the contacts page.
        showDepartments = false;
        contacts.Save();
        ShowPage(1);
    }

    void EditContact()
    {
        if (SelectedContact is not { } c) return;
        // Shared entries are blocked here with an explanation instead of opening the editor.
        if (SharedContactNotice(c)) return;
        using var dlg = new ContactForm(c);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        c.Name = dlg.Result.Name;
        c.Number = dlg.Result.Number;
        c.Note = dlg.Result.Note;
        contacts.Save();
    }

    void RemoveContact()
    {
        if (SelectedContact is not { } c) return;
        if (SharedContactNotice(c)) return;
        if (MessageBox.Show(this, $"Remover o contato \"{c.Name}\"?", "Contatos",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        contacts.Items.Remove(c);
        contacts.Save();
    }

    /// <summary>Aviso (e bloqueio) para entradas compartilhadas do painel, editadas lá.</summary>
    bool SharedContactNotice(Contact c)
    {
        // Only shared entries are blocked; the message differs between department and people mode.
        if (!c.Shared) return false;
        MessageBox.Show(this,
            showDepartments
                ? "As filas e os telefones dos departamentos são cadastrados no painel RalvimexSip Domain (Departamentos)."
                : "Este contato pertence à agenda da empresa e só pode ser alterado no painel RalvimexSIP.",
            "Contatos", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    void ImportContacts()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "CSV (*.csv;*.txt)|*.csv;*.txt|Todos|*.*",
            Title = "Importar contatos",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Any import error becomes a message box, so the contact book is not touched by the UI
            // here.
            int n = contacts.ImportCsv(dlg.FileName);
            MessageBox.Show(this, $"{n} contato(s) importado(s).\nFormato esperado: Nome;Número (uma linha por contato).",
                "Importar contatos");
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "Erro ao importar: " + e.Message, "Importar contatos");
        }
    }

    void ExportContacts()
    {
        using var dlg = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv", FileName = "contatos.csv", Title = "Exportar contatos",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try { contacts.ExportCsv(dlg.FileName); }
        catch (Exception e) { MessageBox.Show(this, "Erro ao exportar: " + e.Message, "Exportar contatos"); }
    }

    void RemoveRecord()
    {
        if (SelectedRecord is not { } r) return;
        history.Items.Remove(r);
        history.Save();
    }

    void ClearHistory()
    {
        // Nothing to confirm when the history is already empty.
        if (history.Items.Count == 0) return;
        if (MessageBox.Show(this, "Excluir todo o registro de chamadas?", "Histórico",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        history.Items.Clear();
        history.Save();
    }

    // ---- accounts / settings ----
    void EditAccount(AccountConfig? existing)
    {
        using var dlg = new AccountForm(existing);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // A new account is appended and made active.
        if (existing == null)
        {
            settings.Accounts.Add(dlg.Result);
            settings.ActiveAccount = settings.Accounts.Count - 1;
        }
        else
        {
            int i = settings.Accounts.IndexOf(existing);
            // Deleting an account makes the first account active.
            if (dlg.DeleteRequested)
            {
                settings.Accounts.RemoveAt(i);
                settings.ActiveAccount = 0;
            }
            else
                settings.Accounts[i] = dlg.Result;
        }
        SaveSettings();
        // The new account data reaches the engine through RestartSip, which waits if calls are in
        // progress.
        RestartSip();
    }

    void RestartSip()
    {
        // Restarting during calls is deferred; OnCallsChanged runs it when the last call ends.
        if (sip.Calls.Count > 0)
        {
            pendingRestart = true;   // applied when the calls end
            ShowNotice("As alterações serão aplicadas quando as chamadas em andamento terminarem.");
            return;
        }
        sip.StartAsync(settings);
    }

    void OpenSettings(int tab = 0)
    {
        // Network fields are captured before the dialog so a restart happens only if they change.
        string networkBefore = NetworkKey(settings);
        using var dlg = new SettingsForm(settings, tab, panel.LoggedIn, panel.CanSeeTeam);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        var before = settings;
        settings = dlg.Result;
        // The sliders write into the previous settings object, so their current values are copied
        // into the dialog's result.
        settings.MicVolume = micVol.Value;
        settings.SpeakerVolume = spkVol.Value;
        SaveSettings();
        // Audio is restarted only when an input or output device changed.
        if (before.MicDevice != settings.MicDevice || before.SpeakerDevice != settings.SpeakerDevice)
        {
            ApplyAudioDevices();
            audio.Restart();
        }
        ApplyLiveSettings();
        if (NetworkKey(settings) != networkBefore)
            RestartSip();
    }

    /// <summary>
    /// Serializing the four fields into one string compares them all at once.
    /// </summary>
    static string NetworkKey(AppSettings s) =>
        JsonSerializer.Serialize(new { s.SipPort, s.RtpPortStart, s.RtpPortEnd, s.EnableLog });

    void ApplyAudioDevices()
    {
        audio.MicDevice = AudioEngine.FindDevice(AudioEngine.InputDevices(), settings.MicDevice);
        audio.SpeakerDevice = AudioEngine.FindDevice(AudioEngine.OutputDevices(), settings.SpeakerDevice);
    }

    void ApplyLiveSettings()
    {
        // Pushes settings to the engine, saves them, then refreshes every indicator, links and the
        // panel, in that order.
        sip.UpdateSettings(settings);
        TopMost = settings.AlwaysOnTop;
        SaveSettings();
        UpdateStatusText();
        statusDot.Invalidate();
        UpdateTrayIcon();
        ApplyStartup();
        ApplyTelLinks();
        panel.Kick();   // report setting changes to the panel now
    }

    void SetDnd(bool on, DndAutoReason reason = DndAutoReason.None)
    {
        settings.DoNotDisturb = on;
        // The reason is kept only while DND is on; turning it off always resets it to None.
        settings.AutoDndReason = on ? reason : DndAutoReason.None;
        ApplyLiveSettings();
        ShowNotice(on ? "Não perturbe ativado: chamadas recebidas serão recusadas." : "Não perturbe desativado.");
    }

    /// <summary>DND / auto answer changed from the management panel (already saved there).</summary>
    void OnPanelControl(bool dnd, bool autoAnswer)
    {
        var changes = new List<string>();
        if (settings.DoNotDisturb != dnd)
            changes.Add("Não perturbe " + (dnd ? "ativado" : "desativado"));
        if (settings.AutoAnswer != autoAnswer)
            changes.Add("Atendimento automático " + (autoAnswer ? "ativado" : "desativado"));
        settings.DoNotDisturb = dnd;
        // A change from the panel clears the auto reason, so unlock, wake or the schedule will not
        // undo it.
        settings.AutoDndReason = DndAutoReason.None;
        settings.AutoAnswer = autoAnswer;
        ApplyLiveSettings();
        if (changes.Count == 0) return;       // local change echoed back by the poll
        string msg = string.Join(" e ", changes) + " pelo painel.";
        // A visible window gets a notice; otherwise the tray shows a balloon.
        if (Visible && WindowState != FormWindowState.Minimized) ShowNotice(msg);
        else tray.ShowBalloonTip(4000, "Painel RalvimexSip Domain", msg, ToolTipIcon.Info);
    }

    void OpenPanel()
    {
        // Only administrators reach the panel login; others see a message based on whether this
        // computer is already connected.
        if (!domain.IsAdmin)
        {
            if (panel.LoggedIn)
                MessageBox.Show(this, $"Este computador está conectado ao painel como {panel.UserName}.\n\n" +
                    "Somente um administrador do Windows pode trocar a conexão.",
                    "RalvimexSip Domain", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(this, "Este computador ainda não foi conectado ao painel.\n\n" +
                    "Peça a um administrador do Windows para fazer o login.",
                    "RalvimexSip Domain", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        domain.OpenPanelLogin(this);
    }

    async void OnPanelLoggedInChanged(bool loggedIn)
    {
        if (IsDisposed) return;
        if (loggedIn)
        {
            chat.Start();
            var (p, _) = await panel.FetchProvisionAsync();
            // Rechecks after the await, because the window may have closed while provisioning was
            // fetched.
            if (IsDisposed) return;
            // Either announces the provisioned account or, with no provision and no accounts,
            // shows the welcome notice.
            if (p != null && ApplyProvisionDomain(p))
                ShowNotice($"Conectado ao painel como {panel.UserName}. Conta SIP {p.Usuario} configurada automaticamente.");
            else if (p == null && settings.Accounts.Count == 0)
                WelcomeWithoutAccount();
        }
        else
        {
            chat.Reset();
            chatForm?.Close();
        }
        UpdateChatButton();
        UpdateStatusText();
        UpdateTeamPanel();
    }

    /// <summary>
    /// Conta SIP definida no painel RalvimexSip Domain para o usuário logado: garante que está
    /// na lista, define como conta ativa (sem perguntar) e reconecta — sem senha manual.
    /// </summary>
    bool ApplyProvisionDomain(SipProvision p)
    {
        // Prefers the account already marked as from the panel, then any account the provision
        // matches.
        int idx = settings.Accounts.FindIndex(a => a.FromPanel);
        if (idx < 0) idx = settings.Accounts.FindIndex(p.SameAccount);
        var current = idx >= 0 ? settings.Accounts[idx] : null;
        // Already the single active account with identical data: it only sets FromPanel and
        // returns false, with no restart.
        if (current != null && p.SameAs(current)
            && settings.Accounts.Count == 1 && settings.ActiveAccount == 0)
        {
            // ja e exatamente a conta configurada pelo painel: so marca a origem
            if (!current.FromPanel)
            {
                current.FromPanel = true;
                SaveSettings();
            }
            return false;
        }
        // Reuses the matching account object when there is one; otherwise it builds a new account
        // from the provision.
        var acc = current != null && p.SameAccount(current) ? p.ApplyTo(current) : p.ApplyTo(null);
        settings.Accounts.Clear();   // apenas a conta do painel enquanto o usuario estiver logado
        settings.Accounts.Add(acc);
        settings.ActiveAccount = 0;
        SaveSettings();
        RestartSip();
        UpdateStatusText();
        if (p.Senha.Length == 0)
            ShowNotice($"Conta {p.Usuario} configurada pelo painel, mas sem senha. Peça à T.I. para completar o cadastro do ramal.");
        return true;
    }

    void OnCallsReclassified(
        List<(string Id, string Decisao, string Ramal)> list)
    {
        bool changed = false;
        foreach (var (uid, decisao, ramal) in list)
        {
            var record = history.Items.FirstOrDefault(r => r.Id == uid);
            // Only records still Missed with decision "nao_atendida" are reclassified; any other
            // pair is ignored.
            if (record != null && decisao == "nao_atendida" && record.Kind == CallKind.Missed)
            {
                record.Kind = CallKind.NotAnsweredHere;
                record.AtendidaPor = ramal;
                if (ramal.Length > 0) record.Info = "Atendida pelo ramal " + ramal;
                changed = true;
            }
        }
        // Saves and redraws only when at least one record changed.
        if (!changed) return;

        history.Save();     // persist the reclassification
        FillHistory();
    }

    void InitAutoDnd()
    {
        // Rechecks the schedule every minute and once immediately.
        var minute = new System.Windows.Forms.Timer { Interval = 60000 };
        minute.Tick += (_, _) => CheckSchedule();
        minute.Start();
        CheckSchedule();
        // sleep / wake: turn Do Not Disturb on while the machine is asleep
        Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (!IsHandleCreated) return;
            BeginInvoke(() => OnPowerModeChanged(e.Mode));
        };
    }

    void CheckSchedule()
    {
        // Schedule DND applies only while logged in to the panel, and only when both times parse.
        if (!panel.LoggedIn) return;
        if (!TimeOnly.TryParse(settings.WorkStart, out var inicio)) return;
        if (!TimeOnly.TryParse(settings.WorkEnd, out var fim)) return;
        var agora = TimeOnly.FromDateTime(DateTime.Now);
        // A 10-minute grace after work end: with WorkEnd 18:00, 18:05 falls in the grace period
        // and DND switches on from 18:10.
        var foraEnd = fim.AddMinutes(10);
        bool dentroEscala = TimeInRange(agora, inicio, fim);
        bool fade = !dentroEscala && TimeInRange(agora, fim, foraEnd);

        // outside the work period (after the 10-minute fade): DND on, at most
        // once per day, and only when there is no call in progress
        if (!dentroEscala && !fade && !settings.DoNotDisturb
            && lastScheduleDnd.Date != DateTime.Today && sip.Calls.Count == 0)
        {
            lastScheduleDnd = DateTime.Now;
            SetDnd(true, DndAutoReason.Schedule);
            ShowNotice("Fora do horário de atendimento. Não perturbe ativado automaticamente.");
        }
        // back inside the work period: DND off, but only if it was the schedule that turned it on
        if (dentroEscala && settings.DoNotDisturb && settings.AutoDndReason == DndAutoReason.Schedule)
        {
            lastScheduleDnd = DateTime.MinValue;
            SetDnd(false);
            ShowNotice("Horário de atendimento iniciado. Não perturbe desativado automaticamente.");
        }
    }


    void OnPowerModeChanged(Microsoft.Win32.PowerModes mode)
    {
        // Sleep turns DND on with the Sleep reason, so resume can clear it.
        if (mode == Microsoft.Win32.PowerModes.Suspend)
        {
            // the PC is about to sleep: turn DND on if it is off
            if (!settings.DoNotDisturb)
                SetDnd(true, DndAutoReason.Sleep);
        }
        else if (mode == Microsoft.Win32.PowerModes.Resume)
        {
            // waking up: release the protections the machine turned on by itself
            if (settings.DoNotDisturb && settings.AutoDndReason != DndAutoReason.None
                && WithinWorkHours())
                SetDnd(false);
            CheckSchedule();
        }
    }

    bool WithinWorkHours()
    {
        // Unparsable hours count as outside work hours, so unlock and wake leave automatic DND on.
        if (!TimeOnly.TryParse(settings.WorkStart, out var inicio)) return false;
        if (!TimeOnly.TryParse(settings.WorkEnd, out var fim)) return false;
        return TimeInRange(TimeOnly.FromDateTime(DateTime.Now), inicio, fim);
    }

    static bool TimeInRange(TimeOnly t, TimeOnly start, TimeOnly end)
    {
        // The end is exclusive and ranges may cross midnight. For 22:00–06:00, 23:00 and 05:59 are
        // inside and 06:00 is not.
        if (start <= end) return t >= start && t < end;
        return t >= start || t < end;
    }

    void UpdateChatButton()
    {
        bool logged = panel.LoggedIn;
        // Returns when the visible button already matches login, avoiding needless visibility
        // changes.
        if (chatBtn.Visible == logged && voicemailBtn.Visible == !logged) return;
        chatBtn.Visible = logged;
        voicemailBtn.Visible = !logged;
    }

    void OpenChat(string? channel = null)
    {
        // Without a panel login, the chat entry leads to the panel login instead.
        if (!panel.LoggedIn) { OpenPanel(); return; }
        if (chatForm == null || chatForm.IsDisposed)
        {
            chatForm = new InternalChatForm(chat);
            chatForm.DialRequested += n => { ShowWindow(); ShowPage(0); Dial(n); };
            chatForm.FormClosed += (_, _) => chatForm = null;
            chatForm.Show();
        }
        if (chatForm.WindowState == FormWindowState.Minimized) chatForm.WindowState = FormWindowState.Normal;
        chatForm.Activate();
        if (channel != null) chatForm.Open(channel);
    }

    /// <summary>New chat messages while the chat window is not in front of the user.</summary>
    void OnChatMessages(List<ChatMessage> fresh)
    {
        // skip muted channels and messages already on screen in the chat window
        var relevant = fresh.Where(m =>
            (m.Canal.StartsWith("dm:") ? settings.NotifyChatDirect
            : m.Canal.StartsWith("dep:") ? settings.NotifyChatDepartment
            : settings.NotifyChatGeneral)
            && (chatForm == null || Form.ActiveForm != chatForm || chat.ActiveChannel != m.Canal)).ToList();
        if (relevant.Count == 0) return;  // muted everywhere: badges still count, nothing pops up

        // The balloon summarises only the last relevant message, cut at 180 characters, with a
        // count prefix when there are several.
        var last = relevant[^1];
        string onde = last.Canal.StartsWith("dm:") ? "" : " · " + chat.Title(last.Canal);
        string texto = last.Texto.Replace('\n', ' ');
        if (texto.Length > 180) texto = texto[..180] + "…";
        if (relevant.Count > 1) texto = $"({relevant.Count} mensagens novas) " + texto;

        // Clears updateBalloon so clicking this balloon opens the chat channel rather than the
        // update offer.
        updateBalloon = false;
        balloonAction = () => OpenChat(last.Canal);
        tray.ShowBalloonTip(6000, last.DeNome + onde, texto, ToolTipIcon.None);
        if (settings.ChatSound) System.Media.SystemSounds.Asterisk.Play();
    }

    /// <summary>Balloon about people whose team status changed since the last poll.</summary>
    void NotifyTeamChanges(List<TeamMember> list)
    {
        var states = list.ToDictionary(m => m.Id, m => Norm(m.Estado));
        var previous = lastTeamStates;
        // The baseline updates even when notifications are off, so turning them on later does not
        // report old changes.
        lastTeamStates = states;
        if (previous == null || !settings.NotifyTeamStatus || !panel.CanSeeTeam) return;

        var lines = new List<string>();
        foreach (var m in list)
        {
            // Members missing from the previous poll, or with an unchanged state, are skipped.
            if (!previous.TryGetValue(m.Id, out var antes) || antes == states[m.Id]) continue;
            // The first matching case wins, so dnd → offline reads as going offline. Unlisted
            // transitions yield empty text and are dropped.
            string texto = (antes, states[m.Id]) switch
            {
                (_, "dnd") => "entrou em Não perturbe",
                ("dnd", "online") => "saiu do Não perturbe",
                (_, "offline") => "ficou offline",
                ("offline", "online") => "ficou online",
                (_, "sem_registro") => "está sem registro SIP",
                ("sem_registro", "online") => "registrou de novo",
                _ => "",
            };
            if (texto.Length > 0) lines.Add($"{m.Nome} ({m.Ramal}) {texto}");
        }
        if (lines.Count == 0) return;

        // Shows at most four lines plus a count, so six changes give four lines and "+2".
        string body = string.Join("\n", lines.Take(4)) + (lines.Count > 4 ? $"\n+{lines.Count - 4} mudança(s)" : "");
        updateBalloon = false;
        // Clicking the balloon expands a collapsed team panel.
        balloonAction = () => { if (team.Collapsed) team.SetCollapsed(false, user: true); };
        tray.ShowBalloonTip(5000, "Equipe", body, ToolTipIcon.Info);
    }

    /// <summary>online and em_chamada are shown as the same status.</summary>
    internal static string Norm(string e) => e == "em_chamada" ? "online" : e;

    void OnPanelProvision(SipProvision? p)
    {
        if (p == null) return;
        // A notice appears only when the provision actually changed the accounts.
        if (ApplyProvisionDomain(p))
            NotifyPanel($"A conta SIP {p.Usuario} foi configurada pelo painel.");
    }

    /// <summary>Balloon or notice line, without stealing focus when minimized.</summary>
    void NotifyPanel(string text)
    {
        if (Visible && WindowState != FormWindowState.Minimized) ShowNotice(text);
        else tray.ShowBalloonTip(4000, "Painel RalvimexSip Domain", text, ToolTipIcon.Info);
    }

    /// <param name="manual">When true, also tells the user when the account is already up to date.</param>
    bool ApplyProvision(SipProvision p, IWin32Window owner, bool manual)
    {
        bool noAccounts = settings.Accounts.All(a => string.IsNullOrWhiteSpace(a.Username)
                                                     && string.IsNullOrWhiteSpace(a.Server));
        int idx = settings.Accounts.FindIndex(p.SameAccount);
        string sipId = p.Usuario + "@" + p.Servidor;

        if (noAccounts)
        {
            settings.Accounts.Clear();
            settings.Accounts.Add(p.ApplyTo(null));
            settings.ActiveAccount = 0;
        }
        else if (idx >= 0)
        {
            var current = settings.Accounts[idx];
            if (p.SameAs(current))
            {
                if (settings.ActiveAccount == idx)
                {
                    if (manual)
                        MessageBox.Show(owner, $"A conta {sipId} já está configurada com os dados do painel.",
                            "Painel RalvimexSip Domain", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                // usa a conta que o painel mandou, sem mexer na que esta em uso agora
            }
            else if (MessageBox.Show(owner,
                $"O painel tem dados diferentes para a conta {sipId} (servidor, senha ou outras opções).\n\n" +
                "Atualizar a conta deste RalvimexSip Domain com os dados do painel?",
                "Painel RalvimexSip Domain", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return false;
            settings.Accounts[idx] = p.ApplyTo(current);
            settings.ActiveAccount = idx;
        }
        else
        {
            string ativa = settings.Account?.Title ?? "";
            if (MessageBox.Show(owner,
                $"O painel tem a conta SIP {sipId} configurada para você.\n\n" +
                $"Deseja usá-la agora? A conta atual ({ativa}) continua disponível no menu de contas.",
                "Painel RalvimexSip Domain", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return false;
            settings.Accounts.Add(p.ApplyTo(null));
            settings.ActiveAccount = settings.Accounts.Count - 1;
        }

        SaveSettings();
        RestartSip();
        if (p.Senha.Length == 0)
            ShowNotice($"Conta {p.Usuario} configurada pelo painel, mas sem senha. "
                       + "Informe a senha em ☰ → Contas → Editar conta atual.");
        else if (manual)
            ShowNotice($"Conta SIP {p.Usuario} configurada pelo painel.");
        return true;
    }

    void ApplyStartup()
    {
    }

    /// <summary>tel:, sip: and callto: links so the browser and contact programs can call.</summary>
    void ApplyTelLinks()
    {
        // Registers per-user URL handlers under HKCU\Software\Classes. The empty "URL Protocol"
        // value marks each key as a URL scheme, and the command passes the link as %1, which
        // arrives as a start argument for HandleExternal.
        foreach (string scheme in new[] { "tel", "sip", "callto" })
        {
            try
            {
                string key = $@"Software\Classes\{scheme}";
                if (settings.HandleTelLinks)
                {
                    using var k = Registry.CurrentUser.CreateSubKey(key)!;
                    k.SetValue("", $"URL:{scheme} Protocol");
                    k.SetValue("URL Protocol", "");
                    using var cmd = Registry.CurrentUser.CreateSubKey(key + @"\shell\open\command")!;
                    cmd.SetValue("", $"\"{Application.ExecutablePath}\" \"%1\"");
                }
                else
                {
                    // remove only our own handler
                    using var cmd = Registry.CurrentUser.OpenSubKey(key + @"\shell\open\command");
                    // Deletes the scheme key only when its command references this executable,
                    // leaving other handlers in place.
                    if (cmd?.GetValue("") is string c && c.Contains(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                        Registry.CurrentUser.DeleteSubKeyTree(key, false);
                }
            }
            catch { }
        }
    }

    /// <summary>Short notice tooltip that fades by itself (balloon when hidden).</summary>
    void ShowNotice(string text)
    {
        // A hidden or minimized window gets a tray balloon, because the tooltip needs a visible
        // owner.
        if (!Visible || WindowState == FormWindowState.Minimized)
        {
            tray.ShowBalloonTip(4000, "RalvimexSip Domain", text, ToolTipIcon.Info);
            return;
        }
        // The tooltip shows 10 units from the left and 100 from the top of the form, for 4.5
        // seconds.
        noticeTip.Show(text, this, LogicalToDeviceUnits(10), LogicalToDeviceUnits(100), 4500);
    }

    string? Prompt(string title, string label)
    {
        using var f = new Form
        {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(320, 110), MaximizeBox = false, MinimizeBox = false, Font = Theme.Normal,
            ShowInTaskbar = false,
            AutoScaleDimensions = new SizeF(96F, 96F),
            AutoScaleMode = AutoScaleMode.Dpi,
        };
        var l = new Label { Text = label, Location = new Point(12, 12), AutoSize = true };
        var t = new TextBox { Location = new Point(12, 34), Width = 296 };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(152, 70), Width = 75 };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(233, 70), Width = 75 };
        f.Controls.AddRange(new Control[] { l, t, ok, cancel });
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // Returns trimmed text on OK and null on cancel or close.
        return f.ShowDialog(this) == DialogResult.OK ? t.Text.Trim() : null;
    }
}
