/*
 * Drives the real main window on the shared UI thread, mostly through reflection. Each test
 * instance points XDG_CONFIG_HOME at a fresh temp folder, writes settings with its own SIP port
 * and RTP range, then creates and shows the form and waits for Shown. Tests read private fields
 * and call private methods by name through Get and Call. Every form access goes through Ui so it
 * runs on the form's thread, and modal dialogs are opened with BeginInvoke so the test thread
 * stays free to find, fill and close them. Dispose closes the window and restores the
 * synchronization context's shared control.
 */
using System.Reflection;
using System.Text.Json;
using IxleRix.Fone.Core;
using IxleRix.Fone.Sip;
using IxleRix.Fone.UI;

namespace IxleRix.Tests;

/// <summary>
/// A janela principal como o programa a abre (thread STA com laço de mensagens, pasta de
/// configuração própria, conta local numa porta própria), movida pelo que ela mesma chama.
/// </summary>
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// Flags that match members of any visibility, instance or static, so one constant serves
    /// fields and methods on MainForm, on the Mono context and on Control.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Counts instances across the run; each new instance takes the next value, so successive
    /// windows get different SIP ports.
    /// </summary>
    static int windows;
    /// <summary>
    /// First instance listens on 5290, the second on 5291, and so on.
    /// </summary>
    readonly int port = 5290 + windows++;
    /// <summary>
    /// A unique config folder per instance keeps settings, contacts and history files of one test
    /// out of the others.
    /// </summary>
    readonly string config = Path.Combine(Path.GetTempPath(), "mainform-" + Guid.NewGuid().ToString("N"));
    readonly MainForm form;
    /// <summary>
    /// Static field of the Mono synchronization context, swapped in the constructor and restored in
    /// Dispose; the null-forgiving operator means a missing field fails at first use.
    /// </summary>
    static readonly FieldInfo InvokeControl = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", Any)!;
    /// <summary>
    /// Value of that static field before this test replaced it, put back in Dispose.
    /// </summary>
    object? sharedControl;

    public MainFormTests()
    {
        // Set before Storage.Save and before the form is built, so both use this test's folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        // RTP range derived from the port, with % binding before *: for port 5290, 5290 % 100 = 90
        // and 90 * 10 = 900, giving 44900 to 44909, ten ports per window.
        Storage.Save("settings.json", new AppSettings { SipPort = port, RtpPortStart = 44000 + port % 100 * 10, RtpPortEnd = 44009 + port % 100 * 10 });
        // Set by the Shown handler; the test thread waits on it outside the Invoke, so the UI
        // thread keeps pumping messages until the window appears.
        var shown = new ManualResetEventSlim();
        // Created inside UiThread.Control.Invoke so the form belongs to the thread that runs the
        // message loop; Invoke hands the created form back.
        form = (MainForm)UiThread.Control.Invoke(() =>
        {
            // O contexto de sincronização do Mono entrega tudo a um controle único, o da primeira
            // thread que o usou: durante o teste ele é o da thread de tela dos testes.
            sharedControl = InvokeControl.GetValue(null);
            InvokeControl.SetValue(null, UiThread.Control);
            var created = new MainForm([]);
            // Handler is attached before Show so the Shown event cannot be missed.
            created.Shown += (_, _) => shown.Set();
            created.Show();
            return created;
        });
        // Fails the test if the window has not shown after 60 seconds.
        Assert.True(shown.Wait(TimeSpan.FromSeconds(60)), "a janela não abriu");
    }

    /// <summary>
    /// Runs on the form's thread: disposes the other forms owned by that thread, sets the private
    /// reallyExit flag before Close, then puts the saved shared control back.
    /// </summary>
    public void Dispose() => Ui(() =>
    {
        // ToList copies the list first because disposing a form changes Application.OpenForms
        // while it is enumerated; forms with InvokeRequired true belong to another thread and are
        // left alone.
        foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form && !f.InvokeRequired).ToList()) f.Dispose();
        typeof(MainForm).GetField("reallyExit", Any)!.SetValue(form, true);
        form.Close();
        InvokeControl.SetValue(null, sharedControl);
    });

    /// <summary>
    /// Runs f synchronously on the form's thread and casts the boxed result back; every read or
    /// change of form state in the tests goes through this or the Action overload.
    /// </summary>
    T Ui<T>(Func<T> f) => (T)form.Invoke(f);
    void Ui(Action f) => form.Invoke(f);
    /// <summary>
    /// Reads a private MainForm field by name; a wrong name throws at the null-forgiving operator,
    /// and a wrong type throws at the cast.
    /// </summary>
    T Get<T>(string field) => (T)typeof(MainForm).GetField(field, Any)!.GetValue(form)!;
    /// <summary>
    /// Invokes a MainForm method by name with the given arguments on the caller's thread, which is
    /// why tests wrap it in Ui or BeginInvoke.
    /// </summary>
    object? Call(string method, params object?[] args) => typeof(MainForm).GetMethod(method, Any)!.Invoke(form, args);
    ContactBook Contacts => Get<ContactBook>("contacts");
    CallHistory History => Get<CallHistory>("history");
    AppSettings Settings => Get<AppSettings>("settings");

    /// <summary>
    /// Polls probe every 50 ms until it returns something other than null or a boxed false, and
    /// fails the assertion once the time is up; a bool probe therefore waits for true, and an
    /// object probe waits for non-null.
    /// </summary>
    static T WaitFor<T>(Func<T?> probe, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        for (T? v = probe(); ; v = probe())
        {
            // Equals(v, false) treats a false bool as "not yet"; a true bool or any non-null
            // object ends the wait.
            if (v is not null && !Equals(v, false)) return v;
            Assert.True(DateTime.Now < end, "tempo esgotado esperando " + typeof(T).Name);
            Thread.Sleep(50);
        }
    }

    /// <summary>Uma janela modal que a ação abre (a ação roda na fila da tela e fica no diálogo).</summary>
    T Dialog<T>(Action open, string? typeName = null) where T : Form
    {
        // BeginInvoke rather than Invoke, because the action shows a modal dialog and stays
        // blocked inside it; the test thread then polls OpenForms for a visible dialog of type T,
        // optionally matched by class name.
        form.BeginInvoke(open);
        return WaitFor(() => Ui(() => Application.OpenForms.OfType<T>()
            .FirstOrDefault(f => f.Visible && (typeName == null || f.GetType().Name == typeName))));
    }

    /// <summary>Fecha a caixa de mensagem aberta (MessageBoxForm do Mono) com a resposta dada.</summary>
    string Answer(DialogResult answer)
    {
        // The action is empty because the caller has already started the code that opens the
        // message box; the box is found by its class name.
        var box = Dialog<Form>(() => { }, "MessageBoxForm");
        return Ui(() =>
        {
            // Joins every string field of the box instance to capture its message text without
            // knowing the field names, so callers check it with Contains.
            string text = string.Join(" ", box.GetType().GetFields(Any).Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box)));
            // Setting DialogResult on a modal form closes it and returns that answer to the
            // ShowDialog call waiting on the UI thread.
            box.DialogResult = answer;
            return text;
        });
    }

    /// <summary>
    /// An accepted or cancelled modal dialog ends by becoming invisible, so this waits for Visible
    /// to turn false.
    /// </summary>
    void Closed(Form dialog) => WaitFor(() => Ui(() => !dialog.Visible));

    /// <summary>
    /// Depth-first walk returning every nested control of type T under c, in Controls order, with a
    /// parent listed before its children.
    /// </summary>
    static IEnumerable<T> Descendants<T>(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => (x is T t ? [t] : Array.Empty<T>()).Concat(Descendants<T>(x)));

    static void Fill(Form dialog, params string[] texts)
    {
        var boxes = Descendants<TextBox>(dialog).ToList();
        // The i-th text goes to the i-th text box in Descendants order; extra boxes keep their
        // text, and more texts than boxes throws.
        for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
    }

    /// <summary>
    /// Each contact list row as first column|second column, e.g. Ana|201.
    /// </summary>
    List<string> ContactRows() => Ui(() => Get<ListView>("contactList").Items.Cast<ListViewItem>()
        .Select(i => i.Text + "|" + i.SubItems[1].Text).ToList());

    /// <summary>
    /// Switches to the list's page (1 for contactList, 2 otherwise) and selects exactly the items
    /// whose text matches, deselecting the rest.
    /// </summary>
    void Select(string listField, string text) => Ui(() =>
    {
        Call("ShowPage", listField == "contactList" ? 1 : 2);   // o Mono só tem seleção com a lista na tela
        var list = Get<ListView>(listField);
        foreach (ListViewItem i in list.Items) i.Selected = i.Text == text;
    });

    [Fact]
    public void ContactsAddEditRemoveAndCsvRoundTrip()
    {
        // AddContact with two empty strings opens an empty ContactForm; Fill then writes the texts
        // into its boxes in order.
        var add = Dialog<ContactForm>(() => Call("AddContact", "", ""));
        Ui(() => { Fill(add, "Ana", "201", "Recepção"); add.AcceptButton!.PerformClick(); });
        Closed(add);
        Assert.Equal(new[] { "Ana|201" }, ContactRows());

        Select("contactList", "Ana");
        var edit = Dialog<ContactForm>(() => Call("EditContact"));
        Assert.Equal("Ana", Ui(() => Descendants<TextBox>(edit).First().Text));
        Ui(() => { Fill(edit, "Ana Souza", "2010"); edit.AcceptButton!.PerformClick(); });
        Closed(edit);
        Assert.Equal(new[] { "Ana Souza|2010" }, ContactRows());

        Select("contactList", "Ana Souza");
        form.BeginInvoke(() => Call("RemoveContact"));
        Assert.Contains("Ana Souza", Answer(DialogResult.Yes));
        WaitFor(() => Ui(() => Contacts.Items.Count == 0));

        string dir = Path.Combine(Path.GetTempPath(), "csv-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // A header row, two valid contacts, a line with neither name nor number, and a second
        // entry with number 202; the import returns 2, so the empty line and the repeated number
        // are both skipped.
        File.WriteAllLines(Path.Combine(dir, "in.csv"), ["Nome;Número", "Bruno Lima;202", "Carla;203", ";", "Bruno outra vez;202"]);
        Assert.Equal(2, Ui(() => Contacts.ImportCsv(Path.Combine(dir, "in.csv"))));
        Assert.Equal(new[] { "Bruno Lima|202", "Carla|203" }, ContactRows());
        Ui(() => Contacts.ExportCsv(Path.Combine(dir, "out.csv")));
        Assert.Equal(new[] { "Bruno Lima;202", "Carla;203" }, File.ReadAllLines(Path.Combine(dir, "out.csv")));
        Assert.Equal(2, new ContactBook().Items.Count);   // gravados em contacts.json
    }

    [Fact]
    public void SharedContactsAndDepartmentsCannotBeEdited()
    {
        // Shared contacts and departments are set through SetShared, not Items; the list shows
        // them, but EditContact and RemoveContact answer with a message box instead of opening a
        // form.
        Ui(() => Contacts.SetShared([new Contact { Name = "Recepção", Number = "200" }],
            [new Department { Name = "Suporte", Queue = "600", Phone = "1130001000" }]));
        Assert.Equal(new[] { "Recepção|200" }, ContactRows());
        Select("contactList", "Recepção");
        form.BeginInvoke(() => Call("EditContact"));
        Assert.Contains("agenda da empresa", Answer(DialogResult.OK));
        Assert.Empty(Ui(() => Application.OpenForms.OfType<ContactForm>().ToList()));

        // Turns on the departments view directly and refills the list; each department then gives
        // one row per value, queue 600 and phone 1130001000, each row in its own group.
        Ui(() => { typeof(MainForm).GetField("showDepartments", Any)!.SetValue(form, true); Call("FillContacts"); });
        Assert.Equal(new[] { "Suporte|600", "Suporte|1130001000" }, ContactRows());
        Assert.Equal(new[] { "Filas dos departamentos", "Telefones dos departamentos" },
            Ui(() => Get<ListView>("contactList").Items.Cast<ListViewItem>().Select(i => i.Group.Header).ToList()));
        Select("contactList", "Suporte");
        form.BeginInvoke(() => Call("RemoveContact"));
        Assert.Contains("Departamentos", Answer(DialogResult.OK));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task IncomingNumberShowsTheContactsName(bool shared)
    {
        // The caller uses port+100, so the first window (5290) is called from 5390, and the
        // contact number u5390 matches the caller's local user.
        using var caller = new Phone(port + 100);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);   // o Phone usa a pasta dele
        var bruno = new Contact { Name = "Bruno Lima", Number = "u" + caller.Port };
        Ui(() =>
        {
            if (shared) Contacts.SetShared([bruno], []);
            else { Contacts.Items.Add(bruno); Contacts.Save(); }
        });
        // Dial runs on the caller's own loop thread and calls this window's local account over
        // loopback.
        await caller.Run(() => caller.Engine.Dial($"x@127.0.0.1:{port}"));
        // The incoming-call popup is found through the private incomingForms dictionary; the first
        // entry is taken because only one call is ringing.
        var flyout = WaitFor(() => Ui(() => Get<Dictionary<int, IncomingCallForm>>("incomingForms").Values.FirstOrDefault()));
        Assert.Contains("Bruno Lima", Ui(() => Descendants<Label>(flyout).Select(l => l.Text).ToList()));
        Assert.Equal("Bruno Lima", Ui(() => ((SipCall)Get<CallList>("callList").Items[0]).Name));

        // Recusar no aviso recusa a chamada, que entra no histórico com o nome
        Ui(() => typeof(Control).GetMethod("OnClick", Any)!.Invoke(
            Descendants<FlatButton>(flyout).First(b => b.Text == "Recusar"), [EventArgs.Empty]));
        // Rejecting ends the call, so a history record appears; its kind and saved name are
        // checked below.
        var record = WaitFor(() => Ui(() => History.Items.FirstOrDefault()));
        Assert.Equal((CallKind.Rejected, "Bruno Lima"), (record.Kind, record.Name));
        WaitFor(() => Ui(() => flyout.IsDisposed || !flyout.Visible));
    }

    [Fact]
    public void MissedFilterShowsMissedRejectedAndAnsweredElsewhere()
    {
        // One history record per CallKind value, numbered 20 followed by the kind's numeric value,
        // so each kind is distinct.
        Ui(() => { foreach (CallKind k in Enum.GetValues(typeof(CallKind))) History.Add(new CallRecord { Kind = k, Number = "20" + (int)k }); });
        // Filter index 1 keeps only the kinds listed in the assertion, in the list's display
        // order.
        Ui(() => Get<ComboBox>("historyFilter").SelectedIndex = 1);
        var kinds = Ui(() => Get<ListView>("historyList").Items.Cast<ListViewItem>().Select(i => ((CallRecord)i.Tag).Kind));
        Assert.Equal("NotAnsweredHere NoAnswer DndRejected Rejected Missed", string.Join(" ", kinds));
    }

    [Fact]
    public void ReclassifiedMissedCallBecomesAnsweredByTheOtherExtension()
    {
        CallRecord missed = new() { Kind = CallKind.Missed, Number = "300" }, answered = new() { Kind = CallKind.Incoming, Number = "301" };
        Ui(() => { History.Add(missed); History.Add(answered); });
        // Three tuples: one for the Missed record, one for the Incoming record and one for an
        // unknown id; only the Missed record changes, so answered calls and unknown ids stay as
        // they are.
        Ui(() => Call("OnCallsReclassified", new List<(string, string, string)>
            { (missed.Id, "nao_atendida", "205"), (answered.Id, "nao_atendida", "206"), ("outro", "nao_atendida", "207") }));
        Assert.Equal((CallKind.NotAnsweredHere, "205", "Atendida pelo ramal 205"), (missed.Kind, missed.AtendidaPor, missed.Info));
        Assert.Equal((CallKind.Incoming, ""), (answered.Kind, answered.AtendidaPor));
        Assert.Contains("Atendida pelo ramal 205", Ui(() => Get<ListView>("historyList").Items.Cast<ListViewItem>().Last().ToolTipText));
        // A fresh CallHistory loads from storage, which shows the change was saved.
        Assert.Equal(CallKind.NotAnsweredHere, new CallHistory().Items.Single(r => r.Id == missed.Id).Kind);
    }

    [Fact]
    public void QuickLeftClicksTypeEachDigitAndRightClickOnZeroOnlyThePlus()
    {
        Ui(() =>
        {
            // Calls the protected WndProc directly so each key receives raw mouse messages,
            // including the double-click message the system would send.
            var wndProc = typeof(Control).GetMethod("WndProc", Any)!;
            // The standard Win32 codes are 0x201/0x202 for left down/up, 0x203 for left double
            // click and 0x204/0x205 for right down/up. wParam carries the button state (1 left, 2
            // right, 0 on release), and lParam the point (10,10) with y in the high word.
            void Send(DialKey key, params int[] msgs)
            {
                foreach (int msg in msgs)
                    wndProc.Invoke(key, [Message.Create(key.Handle, msg, (IntPtr)(msg == 0x201 || msg == 0x203 ? 1 : msg == 0x204 ? 2 : 0), (IntPtr)(10 << 16 | 10))]);
            }
            // dois cliques esquerdos rápidos no 2 (o segundo chega como duplo clique), depois o direito no 0
            Send(Descendants<DialKey>(form).Single(k => k.Text == "2"), 0x201, 0x202, 0x203, 0x202);
            Send(Descendants<DialKey>(form).Single(k => k.Text == "0"), 0x204, 0x205);
        });
        // Two quick left clicks give "22" even though the second arrives as a double click; the
        // right click on 0 adds only "+", not a 0.
        Assert.Equal("22+", Ui(() => Get<TextBox>("numberBox").Text));
    }

    [Fact]
    public void CallWithEmptyBoxFillsTheLastOutgoingNumber()
    {
        Ui(() =>
        {
            // Two outgoing numbers, then an incoming one; the expected 300 shows the box takes the
            // latest outgoing record and skips incoming ones.
            History.Add(new CallRecord { Kind = CallKind.Outgoing, Number = "200" });
            History.Add(new CallRecord { Kind = CallKind.Outgoing, Number = "300" });
            History.Add(new CallRecord { Kind = CallKind.Incoming, Number = "555" });
        });
        Ui(() => Call("CallButton"));
        Assert.Equal("300", Ui(() => Get<TextBox>("numberBox").Text));
        // With an empty box, the call button only fills in the number; no call is started.
        Assert.Equal(0, Ui(() => Get<SipEngine>("sip").Calls.Count));
    }

    [Fact]
    public void AccountFormRefusesMissingServerUnlessLocal()
    {
        // EditAccount with a null argument opens the form for a new account, the only one in
        // Settings afterwards.
        var dlg = Dialog<AccountForm>(() => Call("EditAccount", [null]));
        // The server boxes are left empty, and user 201 and the password go into the next boxes;
        // accept is refused, and the last non-empty label carries the error.
        Ui(() => { Fill(dlg, "", "", "201", "senha"); dlg.AcceptButton!.PerformClick(); });
        Assert.Contains("servidor", Ui(() => Descendants<Label>(dlg).Select(l => l.Text).Last(t => t.Length > 0)));
        Assert.True(Ui(() => dlg.Visible));
        // Ticking the first check box marks the account local, after which the same empty server
        // is accepted.
        Ui(() => { Descendants<CheckBox>(dlg).First().Checked = true; dlg.AcceptButton!.PerformClick(); });
        Closed(dlg);
        var account = Ui(() => Settings.Accounts.Single());
        Assert.True(account.IsLocal);
        Assert.Equal("201", account.Username);
    }

    [Fact]
    public void SettingsCancelChangesNothing()
    {
        Ui(() => Call("SaveSettings"));   // posição da janela já gravada, como em qualquer gravação
        // Both the in-memory settings as JSON and the file text are captured, so the test can show
        // that cancel touches neither.
        string before = JsonSerializer.Serialize(Settings), file = File.ReadAllText(Path.Combine(Storage.Folder, "settings.json"));
        var dlg = Dialog<SettingsForm>(() => Call("OpenSettings", 2));
        Ui(() =>
        {
            // Flips every check box, sets numeric boxes to their minimum and combo boxes to their
            // last item, and overwrites the first three text boxes, so any control that wrote
            // through immediately would show in the comparison.
            foreach (var c in Descendants<CheckBox>(dlg)) c.Checked = !c.Checked;
            foreach (var n in Descendants<NumericUpDown>(dlg)) n.Value = n.Minimum;
            foreach (var b in Descendants<ComboBox>(dlg)) b.SelectedIndex = b.Items.Count - 1;
            Fill(dlg, "999", "998", "997");
            ((Button)dlg.CancelButton!).PerformClick();
        });
        Closed(dlg);
        Assert.Equal(before, JsonSerializer.Serialize(Settings));
        Assert.Equal(file, File.ReadAllText(Path.Combine(Storage.Folder, "settings.json")));
    }

    [Theory]
    [InlineData("23:30", "22:00", "06:00", true)]
    [InlineData("05:59", "22:00", "06:00", true)]
    [InlineData("06:00", "22:00", "06:00", false)]
    [InlineData("12:00", "22:00", "06:00", false)]
    [InlineData("08:00", "08:00", "18:00", true)]
    [InlineData("18:00", "08:00", "18:00", false)]
    public void TimeInRangeWrapsMidnight(string t, string start, string end, bool inside)
    {
        static TimeOnly T(string s) { Assert.True(TimeOnly.TryParse(s, out var v)); return v; }
        // TimeInRange is static, hence the null target. A start later than the end wraps midnight:
        // 23:30 and 05:59 fall inside 22:00–06:00 but 06:00 does not. With 08:00–18:00, the start
        // is included and the end excluded.
        Assert.Equal(inside, typeof(MainForm).GetMethod("TimeInRange", Any)!.Invoke(null, [T(t), T(start), T(end)]));
    }

    [Fact]
    public void ScheduleTurnsDndOnOutsideHoursOnceAndOffOnlyWhenItSetIt()
    {
        // The form's PanelSync is marked logged in through its private field before any schedule
        // check.
        typeof(Fone.Online.PanelSync).GetField("loggedIn", Any)!.SetValue(Get<object>("panel"), true);
        // Sets working hours relative to now, then runs the check: (2, 3) puts now outside the
        // hours and (-1, 1) inside them, also across midnight.
        void Hours(int from, int to) => Ui(() =>
        {
            Settings.WorkStart = DateTime.Now.AddHours(from).ToString("HH:mm");
            Settings.WorkEnd = DateTime.Now.AddHours(to).ToString("HH:mm");
            Call("CheckSchedule");
        });
        (bool, DndAutoReason) Dnd() => Ui(() => (Settings.DoNotDisturb, Settings.AutoDndReason));

        Hours(2, 3);
        Assert.Equal((true, DndAutoReason.Schedule), Dnd());
        // DND is turned off by hand after the automatic change, so the second check outside hours
        // leaves it off.
        Ui(() => Call("SetDnd", false, DndAutoReason.None));
        Hours(2, 3);
        Assert.Equal((false, DndAutoReason.None), Dnd());     // uma vez por dia

        Ui(() => Call("SetDnd", true, DndAutoReason.None));
        Hours(-1, 1);
        Assert.Equal((true, DndAutoReason.None), Dnd());      // o manual fica

        // Resetting lastScheduleDnd to MinValue lets the once-a-day automatic switch fire again.
        Ui(() => { Call("SetDnd", false, DndAutoReason.None); typeof(MainForm).GetField("lastScheduleDnd", Any)!.SetValue(form, DateTime.MinValue); });
        Hours(2, 3);
        Assert.Equal((true, DndAutoReason.Schedule), Dnd());
        Hours(-1, 1);
        // Back inside hours, DND set by the schedule is turned off, unlike the manual DND above.
        Assert.Equal((false, DndAutoReason.None), Dnd());
    }
}
