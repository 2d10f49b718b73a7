/*
 * Runs a chat window with a channel sidebar, a message pane and a composer that sends text,
 * stickers, file or pasted-image attachments and recorded voice clips through the shared
 * ChatService. Opening a channel first redraws the message list from data already held by the
 * service, then reloads it once the history fetch completes. The service's ChannelsChanged and
 * UnreadChanged events refill the sidebar while the form is open, and the form unsubscribes on
 * close. The reply bar, the attachment bar and the recording panel each hold state that SendAsync
 * reads to decide what to post. A finished voice clip reuses the attachment bar, so clearing the
 * attachment also drops the clip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxleRix.Fone.Online;

namespace IxleRix.Fone.UI
{
    internal sealed class InternalChatForm : Form
    {
        /// <summary>
        /// The service is held for the form's whole life; the form subscribes to its events in the
        /// constructor and unsubscribes in FormClosed.
        /// </summary>
        readonly ChatService chat;
        readonly ChannelList channels;
        readonly MessageList messagesView;
        readonly TextBox search;
        readonly WebInput input;
        readonly Label title, subtitle, empty;
        readonly FlatButton sendBtn, callBtn, emojiBtn;
        /// <summary>
        /// Debounce timer for resizes: every Resize of the message view restarts it, so the list is
        /// rebuilt once, 150 ms after the last resize.
        /// </summary>
        readonly System.Windows.Forms.Timer relayout = new System.Windows.Forms.Timer { Interval = 150 };
        /// <summary>
        /// Key of the open channel, such as "geral", "dm:&lt;user id&gt;" or a "dep:" group; null
        /// until the first Open call.
        /// </summary>
        string? current;

        // Reply state
        ChatMessage? _replyTo;
        Panel? _replyBar;
        Label? _replyLabel;

        // Attachment state
        byte[]? _attachData;
        string _attachName = "";
        bool _attachIsImage;
        Panel? _attachBar;
        Label? _attachLabel;

        // Audio recording state
        Panel? _inputRow;
        Panel? _recActivePanel;
        Label? _recTimeLabel;
        FlatButton? _stopRecBtn;
        NAudio.Wave.WaveInEvent? _waveIn;
        NAudio.Wave.WaveFileWriter? _audioWriter;
        string? _audioTempFile;
        /// <summary>
        /// _recording is true while the microphone is capturing; _recPending marks a finished clip
        /// waiting for Enviar; _stopToSend tells the RecordingStopped handler to upload straight
        /// away; _cancelRecording tells it to do nothing.
        /// </summary>
        bool _recording,_recPending,_stopToSend,_cancelRecording;
        /// <summary>
        /// Ticks once a second while recording to drive the elapsed-time label and the two-minute
        /// cap.
        /// </summary>
        readonly System.Windows.Forms.Timer _recTimer=new System.Windows.Forms.Timer{Interval=1000};
        int _recSeconds;
        FlatButton? _micBtn;

        /// <summary>
        /// Raised with the other person's Ramal when the call button is clicked in a direct
        /// conversation.
        /// </summary>
        public event Action<string>? DialRequested;

        public InternalChatForm(ChatService chat)
        {
            this.chat = chat;
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Chat interno — FentaNor Domain";
            Font = Theme.Normal;
            BackColor = Theme.Background;
            Icon = Theme.MakeAppIcon(Theme.Accent, 32);
            // Uses the screen under the cursor, falling back to the primary screen and then to a
            // 1920x1080 rectangle if neither is available.
            var area = (Screen.FromPoint(Cursor.Position) ?? Screen.PrimaryScreen)?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
            // Width is 65% of the work area clamped to 860..1100 and height is 85% capped 40 px
            // below the work area; on a 1920x1080 area that gives 1100 x 918.
            int w = Math.Max(860, Math.Min(1100, (int)(area.Width * 0.65))), h = Math.Min(area.Height - 40, (int)(area.Height * 0.85));
            StartPosition = FormStartPosition.Manual;
            Size = new Size(w, h);
            // Centers the window in the work area; with the numbers above the left edge lands at
            // (1920 - 1100) / 2 = 410.
            Location = new Point(area.Left + Math.Max(0, (area.Width - w) / 2), area.Top + Math.Max(0, (area.Height - h) / 2));
            MinimumSize = new Size(640, 500);
            // KeyPreview lets the form see Escape before the focused child control, so Escape
            // closes the window from anywhere.
            KeyPreview = true;

            // sidebar
            var side = new Panel { Dock = DockStyle.Left, Width = 250, BackColor = Theme.Surface };
            var sideTop = new Panel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(10, 8, 10, 6), BackColor = Theme.Surface };
            (var sbox, search) = Ui.StyledInput("Pesquisar conversa ou pessoa");
            sbox.Dock = DockStyle.Fill; sbox.Padding = new Padding(8, 3, 8, 3);
            search.TextChanged += (_, _) => FillChannels();
            sideTop.Controls.Add(sbox);
            channels = new ChannelList(chat) { Dock = DockStyle.Fill };
            // Header rows are not ChatChannel items, so selecting them does nothing; reselecting
            // the open channel is ignored too.
            channels.SelectedIndexChanged += (_, _) => { if (channels.SelectedItem is ChatChannel c && c.Key != current) Open(c.Key); };
            // WinForms docks the last-added control first, so the Fill list is added before the
            // Top panel to leave the search box on top.
            side.Controls.Add(channels);
            side.Controls.Add(sideTop);

            var divider = new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Theme.Border };

            // main area
            var main = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
            var header = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Theme.Surface };
            title = Ui.Label("", Theme.Bold, Theme.Text); title.Location = new Point(14, 8);
            subtitle = Ui.Label("", Theme.Small, Theme.MutedText); subtitle.Location = new Point(14, 30);
            callBtn = Ui.Button("Ligar", "\uE717"); callBtn.Size = new Size(90, 32); callBtn.Visible = false;
            callBtn.Click += (_, _) => { if (current == null) return;
                // Dials only when the channel has a person with a non-empty Ramal.
                var p = Find(current)?.Person; if (p is { Ramal.Length: > 0 }) DialRequested?.Invoke(p.Ramal); };
            header.Controls.AddRange(new Control[] { title, subtitle, callBtn });
            // Keeps the call button right-aligned with a 12 px margin and vertically centered
            // whenever the header changes size.
            header.Resize += (_, _) => callBtn.Location = new Point(header.Width - callBtn.Width - 12, (header.Height - callBtn.Height) / 2);

            var divider2 = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };

            messagesView = new MessageList(chat) { Dock = DockStyle.Fill };
            empty = Ui.Label("Escolha uma conversa à esquerda.", Theme.Normal, Theme.MutedText);
            empty.AutoSize = false; empty.Dock = DockStyle.Fill; empty.TextAlign = ContentAlignment.MiddleCenter;

            // composer
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 74, Padding = new Padding(12, 8, 12, 10), BackColor = Theme.Surface };
            var inputHost = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(6,4,6,4) };
            // Draws a rounded 1.5 px border around the text box host; the rectangle is one pixel
            // smaller so the right and bottom edges stay inside the panel.
            inputHost.Paint += (_, pe) => { pe.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; var r=new Rectangle(0,0,inputHost.Width-1,inputHost.Height-1); using var p=new Pen(Theme.Border,1.5f); using var path=Theme.RoundRect(r,6); pe.Graphics.DrawPath(p,path); };
            input = new WebInput { Dock = DockStyle.Fill };
            // Enter in the text box and the send button both go through SendAsync, which also
            // finishes a recording or posts a pending clip.
            input.EnterPressed += async (_, _) => await SendAsync();
            inputHost.Controls.Add(input);
            sendBtn = Ui.Primary("Enviar", "\uE72A"); sendBtn.Dock = DockStyle.Right; sendBtn.Width = 44;
            sendBtn.Click += async (_, _) => await SendAsync();
            emojiBtn = new FlatButton { Glyph="\uE76E", GlyphSize=15, Dock=DockStyle.Left, Width=44,
                BaseColor=Theme.Surface, ForeColor=Theme.MutedText, Radius=10 };
            new System.Windows.Forms.ToolTip().SetToolTip(emojiBtn, "Emojis e figurinhas");
            emojiBtn.Click += (_, _) => ShowEmojiPicker();
            var attachBtn = new FlatButton { Glyph="\uE723", GlyphSize=14, Dock=DockStyle.Left, Width=44,
                BaseColor=Theme.Surface, ForeColor=Theme.MutedText, Radius=10 };
            new System.Windows.Forms.ToolTip().SetToolTip(attachBtn, "Anexar arquivo (máx 25 MB)");
            attachBtn.Click += (_, _) => PickAttachment();
            // Pasted images land in the same attachment slot as picked files and replace whatever
            // was attached before.
            input.ImagePasted += (data, name) => SetAttachment(data, name);

            // Mic button
            _micBtn = new FlatButton { Glyph="\uE720", GlyphSize=14, Dock=DockStyle.Right, Width=44,
                BaseColor=Theme.Surface, ForeColor=Theme.MutedText, Radius=10 };
            new System.Windows.Forms.ToolTip().SetToolTip(_micBtn, "Gravar mensagem de áudio");
            _micBtn.Click += (_, _) => StartRecording();

            // Timer para atualizar contador
            _recTimer.Tick += (_, _) => {
                _recSeconds++;
                // Caps a recording at 120 seconds by stopping it as if the stop button were
                // pressed, so the clip becomes pending rather than being sent.
                if (_recSeconds >= 120) { StopRecording(); return; }
                var ts = TimeSpan.FromSeconds(_recSeconds);
                // Formats elapsed seconds as minutes:seconds; 75 seconds shows as "1:15".
                if (_recTimeLabel != null) _recTimeLabel.Text = $"● Gravando  {ts:m\\:ss}";
            };

            // Separador entre input e botões
            var rightGap = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Theme.Surface };

            // Linha principal (normal): inputHost + botões
            _inputRow = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface };
            _inputRow.Controls.Add(inputHost);
            _inputRow.Controls.Add(_micBtn);
            _inputRow.Controls.Add(rightGap);
            _inputRow.Controls.Add(sendBtn);
            _inputRow.Controls.Add(attachBtn);
            // The Fill host is added first so the edge-docked buttons claim their widths before it
            // takes what is left.
            _inputRow.Controls.Add(emojiBtn);

            // Estado ativo: painel de gravação (substituindo inputHost)
            _recActivePanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Visible = false };
            _stopRecBtn = new FlatButton { Glyph="\uE7C8", GlyphSize=16, Dock=DockStyle.Left, Width=56,
                BaseColor=Color.FromArgb(210,40,40), ForeColor=Color.White, Radius=8 };
            new System.Windows.Forms.ToolTip().SetToolTip(_stopRecBtn, "Parar gravação");
            _stopRecBtn.Click += (_, _) => StopRecording();

            _recTimeLabel = new Label { Dock=DockStyle.Fill, Font=Theme.Normal, ForeColor=Color.FromArgb(170,20,20), TextAlign=ContentAlignment.MiddleCenter };

            var cancelRecBtn = new FlatButton { Dock=DockStyle.Right, Width=100, Text="✕ Cancelar",
                Font=Theme.Small, BaseColor=Theme.Surface, ForeColor=Theme.MutedText };
            cancelRecBtn.Click += (_, _) => CancelRecording();

            _recActivePanel.Controls.Add(_recTimeLabel);
            _recActivePanel.Controls.Add(cancelRecBtn);
            _recActivePanel.Controls.Add(_stopRecBtn);

            bottom.Controls.Add(_recActivePanel);
            bottom.Controls.Add(_inputRow);

            var inputDivider = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Border };

            // reply bar (hidden by default)
            _replyBar = new Panel { Dock = DockStyle.Bottom, Height = 36, Visible = false, BackColor = Theme.Surface };
            var replyAccent = new Panel { Dock = DockStyle.Left, Width = 3, BackColor = Theme.Accent };
            _replyLabel = new Label { Dock = DockStyle.Fill, Font = Theme.Small, ForeColor = Theme.MutedText,
                AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
            var replyCancel = new FlatButton { Dock = DockStyle.Right, Width = 30, Text = "✕",
                Font = Theme.Small, BaseColor = Theme.Surface, ForeColor = Theme.MutedText };
            replyCancel.Click += (_, _) => CancelReply();
            _replyBar.Controls.Add(_replyLabel);
            _replyBar.Controls.Add(replyAccent);
            _replyBar.Controls.Add(replyCancel);

            // attachment bar (hidden by default)
            _attachBar = new Panel { Dock = DockStyle.Bottom, Height = 36, Visible = false, BackColor = Theme.Surface };
            var attachAccent = new Panel { Dock = DockStyle.Left, Width = 3, BackColor = Color.FromArgb(99,102,241) };
            _attachLabel = new Label { Dock = DockStyle.Fill, Font = Theme.Small, ForeColor = Theme.Text,
                AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8,0,0,0) };
            var attachCancel = new FlatButton { Dock = DockStyle.Right, Width = 30, Text = "✕",
                Font = Theme.Small, BaseColor = Theme.Surface, ForeColor = Theme.MutedText };
            attachCancel.Click += (_, _) => ClearAttachment();
            _attachBar.Controls.Add(_attachLabel);
            _attachBar.Controls.Add(attachAccent);
            _attachBar.Controls.Add(attachCancel);

            // Add order sets docking: header, dividers, composer and the two bars are placed
            // first, then the message list fills the remaining middle.
            main.Controls.Add(messagesView); main.Controls.Add(empty); main.Controls.Add(inputDivider); main.Controls.Add(_replyBar); main.Controls.Add(_attachBar); main.Controls.Add(bottom); main.Controls.Add(divider2); main.Controls.Add(header);
            Controls.Add(main); Controls.Add(divider); Controls.Add(side);
            ResumeLayout(true);

            // The message view calls back here to redraw the open channel; the disposal check
            // keeps it from touching a closed form.
            messagesView.RebuildCallback = () => { if (!IsDisposed && current != null) messagesView.Rebuild(current); };
            chat.ChannelsChanged += OnChannels;
            chat.UnreadChanged += OnUnread;
            relayout.Tick += (_, _) => { relayout.Stop(); messagesView.Rebuild(current!); };
            messagesView.Resize += (_, _) => { relayout.Stop(); relayout.Start(); };
            // Clicking a sender's name opens the direct conversation with that user through the
            // "dm:" key form.
            messagesView.SenderClicked += (userId, _) => Open("dm:" + userId);
            messagesView.ReplyRequested += m => ShowReplyBar(m);
            // While the window is active the service is told which channel is on screen and put in
            // its Fast mode, and the open channel is marked read.
            Activated += (_, _) => { chat.Fast = true; chat.ActiveChannel = current; if (current != null) chat.MarkRead(current); };
            Deactivate += (_, _) => chat.ActiveChannel = null;
            // Stops any recording and deletes its temp file, then detaches from the service so its
            // events no longer reach this disposed form.
            FormClosed += (_, _) => { CleanupRecorder(); chat.ChannelsChanged -= OnChannels; chat.UnreadChanged -= OnUnread; chat.ActiveChannel = null; chat.Fast = false; relayout.Dispose(); };
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            Shown += async (_, _) =>
            {
                FillChannels();
                var err = await chat.LoadChannelsAsync();
                // The error text replaces the empty-state label only when no channels are known at
                // all; with cached channels the error is not shown.
                if (err != null && chat.Channels.Count == 0) empty.Text = "Não foi possível carregar o chat: " + err;
                // On first show opens the first channel with unread messages, or "geral" when none
                // has any.
                if (current == null) Open(chat.Channels.FirstOrDefault(c => chat.Unread(c.Key) > 0)?.Key ?? "geral");
            };
            UpdateHeader();
        }

        /// <summary>
        /// Linear search over the service's channel list; returns null for keys the service does
        /// not know, such as a DM not yet listed.
        /// </summary>
        ChatChannel? Find(string key) => chat.Channels.FirstOrDefault(c => c.Key == key);

        public void Open(string key)
        {
            // Reopening the open channel only focuses the text box, so no rebuild or history
            // reload happens.
            if (current == key) { input.Focus(); return; }
            current = key;
            // ActiveChannel is set only when this window has focus; otherwise the Activated
            // handler sets it later.
            if (ContainsFocus || ActiveForm == this) chat.ActiveChannel = key;
            UpdateHeader();
            SelectInList(key);
            messagesView.Rebuild(key);
            empty.Visible = false;
            chat.MarkRead(key);
            input.Focus();
            // Fire-and-forget: the message view shows what is already held, and LoadAsync redraws
            // once the history arrives.
            _ = LoadAsync(key);
        }

        async Task LoadAsync(string key)
        {
            await chat.LoadHistoryAsync(key);
            // The user may have opened another channel or closed the window during the fetch, in
            // which case the result is not drawn.
            if (current != key || IsDisposed) return;
            messagesView.Rebuild(key);
            chat.MarkRead(key);
        }

        void UpdateHeader()
        {
            var c = current == null ? null : Find(current);
            title.Text = current == null ? "Chat interno" : chat.Title(current);
            var p = c?.Person;
            if (p != null)
            {
                // Joins the available parts with " · "; for Ramal "204" and department "TI" it
                // reads "Ramal 204 · <state text> · TI", and empty parts are skipped.
                subtitle.Text = (p.Ramal.Length > 0 ? "Ramal " + p.Ramal + " · " : "") + TeamPanel.StateText(p) + (p.Departamento.Length > 0 ? " · " + p.Departamento : "");
                // Offline people get the muted color; any other state uses the color TeamPanel
                // assigns to it.
                subtitle.ForeColor = p.Estado == "offline" ? Theme.MutedText : TeamPanel.StateColor(p.Estado);
                callBtn.Visible = p.Ramal.Length > 0;
            }
            else
            {
                // Channels without a person get a fixed caption for "geral" and "dep:" keys and an
                // empty subtitle otherwise.
                subtitle.Text = current == "geral" ? "Todos os usuários do FentaNor Domain" : current?.StartsWith("dep:") == true ? "Grupo do departamento" : "";
                subtitle.ForeColor = Theme.MutedText;
                callBtn.Visible = false;
            }
        }

        void SelectInList(string key)
        {
            // Scans past header rows; when the key is not listed, for example hidden by the search
            // filter, the selection is left as it was.
            for (int i = 0; i < channels.Items.Count; i++)
                if (channels.Items[i] is ChatChannel c && c.Key == key)
                {
                    // Assigning only on change avoids raising SelectedIndexChanged needlessly.
                    if (channels.SelectedIndex != i) channels.SelectedIndex = i;
                    return;
                }
        }

        void FillChannels()
        {
            string q = search.Text.Trim();
            bool searching = q.Length > 0;
            // A channel matches an empty query, a title containing the query ignoring case, or a
            // person's Ramal containing it.
            bool Matches(ChatChannel c) => q.Length == 0
                || c.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || c.Person?.Ramal.Contains(q, StringComparison.OrdinalIgnoreCase) == true;
            // The scroll position is saved before clearing so a refresh does not jump the list
            // back to the top.
            int top = channels.TopIndex;
            channels.BeginUpdate();
            channels.Items.Clear();
            // Group channels are always listed when they match, newest activity first; channels
            // with no messages sort last via DateTimeOffset.MinValue.
            var groups = chat.Channels.Where(c => c.Kind != "dm" && Matches(c))
                .OrderByDescending(c => chat.Messages(c.Key).LastOrDefault()?.Quando ?? DateTimeOffset.MinValue).ToList();
            // Direct conversations appear only when a search is active or they have messages or
            // unread ones, so idle contacts stay hidden until searched for.
            var people = chat.Channels.Where(c => c.Kind == "dm")
                .Where(c => searching || chat.Messages(c.Key).Count > 0 || chat.Unread(c.Key) > 0)
                .Where(Matches)
                .OrderByDescending(c => chat.Messages(c.Key).LastOrDefault()?.Quando ?? DateTimeOffset.MinValue).ToList();
            // Each section header is added only when its section has entries, so an empty search
            // shows no headers.
            if (groups.Count > 0) channels.Items.Add(new ChannelList.Header("Grupos"));
            foreach (var c in groups) channels.Items.Add(c);
            if (people.Count > 0) channels.Items.Add(new ChannelList.Header("Pessoas"));
            foreach (var c in people) channels.Items.Add(c);
            // The saved top index is restored only when the shorter list still has that many rows.
            if (top < channels.Items.Count) channels.TopIndex = top;
            if (current != null) SelectInList(current);
            channels.EndUpdate();
        }

        void OnChannels()
        {
            if (IsDisposed) return;
            FillChannels();
            UpdateHeader();
        }

        void OnUnread()
        {
            if (IsDisposed) return;
            FillChannels();
            // Unread changes redraw the open conversation too, not just the sidebar counts.
            if (current != null) messagesView.Rebuild(current);
        }

        async Task SendAsync(string? sticker = null)
        {
            // While recording, Enter or Enviar stops capture and sends the clip right away;
            // stickers skip this and the pending-clip branch below.
            if (_recording && sticker == null)
            {
                StopRecording(true);
                return;
            }
            // A finished clip waiting in the attachment bar is uploaded instead of the typed text,
            // which stays in the box.
            if (_recPending && sticker == null)
            {
                _recPending = false;
                if (_attachBar != null) _attachBar.Visible = false;
                await UploadRecordingAsync();
                return;
            }
            string text = sticker ?? input.InputText.Trim();
            bool hasAtt = _attachData != null && sticker == null;
            // Nothing is sent without an open channel, or when there is neither text nor an
            // attachment.
            if (current == null || (text.Length == 0 && !hasAtt)) return;
            // A conversa em que a mensagem foi escrita: o usuário pode trocar de canal durante o envio.
            string canal = current;
            if (_replyTo != null && sticker == null)
            {
                // The quote uses only the first line of the replied message, cut to 80 characters
                // plus an ellipsis, as "> Name: preview" above the new text.
                string preview = _replyTo.Texto.Split('\n')[0];
                if (preview.Length > 80) preview = preview.Substring(0, 80) + "…";
                text = $"> {_replyTo.DeNome}: {preview}\n{text}";
                // The reply is cleared before any await, so a failed upload below does not restore
                // it.
                CancelReply();
            }
            // Input is locked until the upload and send finish, so the text cannot change or be
            // sent twice meanwhile.
            sendBtn.Enabled = false; input.ReadOnly = true;
            if (hasAtt)
            {
                var (fileKey, upErr) = await chat.UploadAsync(_attachData!, _attachName, canal);
                if (upErr != null)
                {
                    // On upload failure the text and the attachment are kept so the user can try
                    // again.
                    input.ReadOnly = false; sendBtn.Enabled = true;
                    MessageBox.Show(this, "Erro ao enviar arquivo: " + upErr, "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Gives the message view the local image bytes under the returned key.
                if (_attachIsImage && fileKey != null) messagesView.PrecacheImage(fileKey, _attachData!);
                string tag = _attachIsImage ? "img" : "arq";
                // The attachment travels inside the message text as "[img:name:key]" for images or
                // "[arq:name:key]" for other files, on its own line after any typed text.
                string att = $"[{tag}:{_attachName}:{fileKey}]";
                text = text.Length > 0 ? text + "\n" + att : att;
                ClearAttachment();
            }
            string? err = await chat.SendAsync(canal, text);
            input.ReadOnly = false; sendBtn.Enabled = true;
            if (err != null) { MessageBox.Show(this, err, "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // A sticker send leaves the typed draft untouched; a normal send clears it only after
            // the service reports success.
            if (sticker == null) input.ClearInput();
            input.Focus();
        }

        void PickAttachment()
        {
            if (current == null) return;
            using var dlg = new OpenFileDialog
            {
                Title = "Escolher arquivo para enviar",
                Filter = "Todos os arquivos|*.*|Imagens|*.jpg;*.jpeg;*.jfif;*.png;*.gif;*.webp;*.bmp;*.heic;*.heif;*.tiff;*.tif;*.svg|Documentos|*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.txt;*.csv|Vídeos|*.mp4;*.mov;*.avi|Áudio|*.mp3;*.wav;*.ogg;*.m4a",
                FilterIndex = 1,
                CheckFileExists = true
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            byte[] data;
            try { data = File.ReadAllBytes(dlg.FileName); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Erro ao ler arquivo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The limit is 25 * 1024 * 1024 = 26,214,400 bytes, checked after the whole file is
            // read into memory.
            if (data.Length > 25 * 1024 * 1024)
            { MessageBox.Show(this, "O arquivo é muito grande. O limite é 25 MB.", "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            SetAttachment(data, Path.GetFileName(dlg.FileName));
        }

        void SetAttachment(byte[] data, string name)
        {
            _attachData = data;
            _attachName = name;
            string ext = Path.GetExtension(name).ToLowerInvariant();
            // Image detection is by extension only; ".svg", though listed under Imagens in the
            // picker, is not in this set and is sent as a plain file.
            _attachIsImage = ext is ".jpg" or ".png" or ".gif" or ".bmp" or ".tif"
                             or ".jpeg" or ".jfif" or ".webp" or ".heic" or ".heif" or ".tiff";
            string icon = _attachIsImage ? "🖼" : "📄";
            // Integer division rounds down: 1,500 bytes shows as 1 KB and anything under 1,024
            // bytes as 0 KB.
            int kb = data.Length / 1024;
            _attachLabel!.Text = $"{icon}  {name}  ({kb} KB) — clique ✕ para cancelar";
            _attachBar!.Visible = true;
            input.Focus();
        }

        void ClearAttachment()
        {
            _attachData = null; _attachName = "";
            // The attachment bar also shows a pending voice clip, so cancelling it discards the
            // clip and deletes its temp file.
            if (_recPending)
            {
                _recPending = false;
                if (_audioTempFile != null) { try { File.Delete(_audioTempFile); } catch { } _audioTempFile = null; }
            }
            if (_attachBar != null) _attachBar.Visible = false;
            input.Focus();
        }

        void ShowReplyBar(ChatMessage m)
        {
            _replyTo = m;
            // The label flattens line breaks into spaces, while SendAsync quotes only the first
            // line.
            string preview = m.Texto.Replace('\n', ' ');
            if (preview.Length > 80) preview = preview.Substring(0, 80) + "…";
            _replyLabel!.Text = "↩ " + m.DeNome + ": " + preview;
            _replyBar!.Visible = true;
            input.Focus();
        }

        void CancelReply()
        {
            _replyTo = null;
            if (_replyBar != null) _replyBar.Visible = false;
            input.Focus();
        }

        void ShowEmojiPicker()
        {
            if (current == null) return;
            var picker = new EmojiPicker(this);
            // Emojis are inserted at the cursor; stickers are sent at once through SendAsync's
            // sticker path.
            picker.EmojiChosen += e => { input.InsertAtCursor(e); input.Focus(); };
            picker.StickerChosen += async code => await SendAsync(EmojiSet.StickerText(code));
            // feche o seletor quando o campo de texto receber um clique:
            EventHandler? clickClose = null;
            // The handler is kept in a variable so the Closed handler can detach exactly this
            // delegate from the text box.
            clickClose = (_, _) => picker.Close();
            input.ContentClicked += clickClose;
            picker.Closed += (_, _) =>
            {
                input.ContentClicked -= clickClose;
                // Disposal is queued with BeginInvoke so the picker is not disposed from inside
                // its own Closed event.
                BeginInvoke(new Action(picker.Dispose));
            };
            picker.Show(emojiBtn, new Point(0, 0), ToolStripDropDownDirection.AboveLeft);
        }

        // ---- gravação de áudio ----

        void StartRecording()
        {
            // Recording needs an open channel because the clip is later uploaded to it.
            if (current == null) return;
            try
            {
                // Each recording gets a unique temp file so repeated recordings never collide. One
                // still pending is replaced: its file goes first.
                if (_audioTempFile != null) { try { File.Delete(_audioTempFile); } catch { } }
                _audioTempFile = Path.Combine(Path.GetTempPath(), $"fentanor_{Guid.NewGuid():N}.wav");
                _waveIn = new NAudio.Wave.WaveInEvent
                {
                    WaveFormat = new NAudio.Wave.WaveFormat(16000, 1),
                    BufferMilliseconds = 100
                };
                _audioWriter = new NAudio.Wave.WaveFileWriter(_audioTempFile, _waveIn.WaveFormat);
                // Each captured buffer is appended to the WAV file; the null check drops buffers
                // arriving after the writer is disposed.
                _waveIn.DataAvailable += (_, ea) => _audioWriter?.Write(ea.Buffer, 0, ea.BytesRecorded);
                _waveIn.RecordingStopped += (_, _) =>
                {
                    // Disposing the writer finalizes the WAV file before anything reads it.
                    _audioWriter?.Dispose();
                    _audioWriter = null;
                    // A cancel or cleanup sets this flag so a late stop event neither uploads nor
                    // shows the pending bar; the flag is reset for the next recording.
                    if (_cancelRecording) { _cancelRecording = false; return; }
                    if (_stopToSend)
                        BeginInvoke(new Action(() => { _ = UploadRecordingAsync(); }));
                    else
                        BeginInvoke(new Action(EnterPendingState));
                    _stopToSend = false;
                };
                _waveIn.StartRecording();
                _recording = true;
                _stopToSend = false;
                _cancelRecording = false;
                _recSeconds = 0;
                _recTimer.Start();
                if (_recTimeLabel != null) _recTimeLabel.Text = "● Gravando  0:00";
                if (_inputRow != null) _inputRow.Visible = false;
                if (_recActivePanel != null) _recActivePanel.Visible = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível acessar o microfone: " + ex.Message,
                    "Áudio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Resets the recording flags and UI and deletes the temp file if microphone access
                // fails.
                CleanupRecorder();
            }
        }

        void StopRecording(bool sendImmediately = false)
        {
            if (!_recording) return;
            // Set before stopping so the RecordingStopped handler knows whether to upload or to
            // park the clip as pending.
            _stopToSend = sendImmediately;
            _recording = false;
            _recTimer.Stop();
            _waveIn?.StopRecording();
            _waveIn?.Dispose();
            _waveIn = null;
            // RecordingStopped will be triggered → goes to EnterPendingState or upload
        }

        void EnterPendingState()
        {
            _recPending = true;
            // Shows the recorded length using the timer's count; 47 ticks show as "0:47".
            var dur = TimeSpan.FromSeconds(_recSeconds);
            _attachLabel!.Text = $"🎙  Áudio gravado ({dur:m\\:ss})  —  pressione Enviar para enviar";
            _attachBar!.Visible = true;
            if (_recActivePanel != null) _recActivePanel.Visible = false;
            if (_inputRow != null) _inputRow.Visible = true;
            input.Focus();
        }

        void CleanupRecorder()
        {
            _recording = false;
            _recPending = false;
            // Marks any RecordingStopped still to come as cancelled, so it neither uploads nor
            // shows the pending bar.
            _cancelRecording = true;
            _recTimer.Stop();
            if (_recActivePanel != null) _recActivePanel.Visible = false;
            // The disposal check applies only to the row's visibility, since this also runs from
            // FormClosed.
            if (_inputRow != null && !IsDisposed) _inputRow.Visible = true;
            _audioWriter?.Dispose();
            _audioWriter = null;
            _waveIn?.Dispose();
            _waveIn = null;
            if (_audioTempFile != null) { try { File.Delete(_audioTempFile); } catch { } _audioTempFile = null; }
        }

        void CancelRecording()
        {
            // The path is taken before the field is cleared so the file can still be deleted at
            // the end.
            string? tmp = _audioTempFile;
            _recording = false;
            _stopToSend = false;
            _cancelRecording = true;
            _recTimer.Stop();
            if (_recActivePanel != null) _recActivePanel.Visible = false;
            if (_inputRow != null) _inputRow.Visible = true;
            // The writer is disposed here before stopping, so the stop handler finds it already
            // null.
            _audioWriter?.Dispose();
            _audioWriter = null;
            _waveIn?.StopRecording();
            _waveIn?.Dispose();
            _waveIn = null;
            _audioTempFile = null;
            if (tmp != null) { try { File.Delete(tmp); } catch { } }
            input.Focus();
        }

        async Task UploadRecordingAsync()
        {
            if (_recActivePanel != null) _recActivePanel.Visible = false;
            if (_inputRow != null) _inputRow.Visible = true;
            string? tmp = _audioTempFile;
            // The field is cleared at once so a later cancel or cleanup does not delete the file
            // this method is reading.
            _audioTempFile = null;
            if (current == null || tmp == null) return;
            string canal = current;
            // Converte WAV → MP3 para reduzir tamanho
            string baseTs = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string fname; byte[] data;
            try
            {
                string mp3Path = Path.ChangeExtension(tmp, ".mp3");
                try
                {
                    // Converts the WAV to a 128 kbps MP3 through LAME; if conversion fails for any
                    // reason the raw WAV bytes are sent instead under a ".wav" name.
                    using (var reader = new NAudio.Wave.AudioFileReader(tmp))
                    using (var mp3 = new NAudio.Lame.LameMP3FileWriter(mp3Path, reader.WaveFormat, 128))
                    { reader.CopyTo(mp3); }
                    data = File.ReadAllBytes(mp3Path);
                    try { File.Delete(mp3Path); } catch { }
                    fname = "audio_" + baseTs + ".mp3";
                }
                catch
                {
                    data = File.ReadAllBytes(tmp);
                    fname = "audio_" + baseTs + ".wav";
                }
                try { File.Delete(tmp); } catch { }
            }
            catch { return; }
            // Clips under 500 bytes are dropped silently.
            if (data.Length < 500) return;
            // Upload and send use the channel captured at start, so switching conversations
            // meanwhile still posts to the original one.
            var (fileKey, upErr) = await chat.UploadAsync(data, fname, canal);
            if (upErr != null)
            {
                MessageBox.Show(this, "Erro ao enviar áudio: " + upErr, "Chat",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Audio is posted as the marker "[audio:name:key]".
            string? err = await chat.SendAsync(canal, $"[audio:{fname}:{fileKey}]");
            if (err != null) MessageBox.Show(this, "Erro ao enviar áudio: " + err, "Chat", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
