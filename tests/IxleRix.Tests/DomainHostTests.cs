/*
 * Drives a DomainHost against a real service process and checks results from both sides: what the
 * user sees in the tray windows, and what the service wrote to its data file. The constructor
 * copies the data file into a temporary directory, starts the service under mono, collects its
 * output lines and waits for its ready line. It then builds DomainHost on the UI thread and waits
 * for the first status. Tests send text commands on the service's standard input and poll with
 * WaitFor. All form access goes through On, which runs on the UI thread; output and statuses are
 * filled from other threads and are read under lock.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using IxleRix.Tray.UI;

namespace IxleRix.Tests;

/// <summary>
/// DomainHost as MainForm joins it (built on the UI thread with a control of that thread), with the
/// IxleRixSvc stand-in as the service: events pushed on its standard input, results read from its data file.
/// </summary>
public sealed class DomainHostTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "domainhost-" + Guid.NewGuid().ToString("N"));
    private readonly string dataFile;
    private readonly Process svc;
    private readonly List<string> output = new();
    private readonly List<JsonObject> statuses = new();
    private readonly DomainHost domain;

    public DomainHostTests()
    {
        Directory.CreateDirectory(dir);
        dataFile = Path.Combine(dir, "painel.json");
        // The data file is copied from the assembly's own directory, so each test edits a fresh
        // copy in its own directory.
        string exe = new Uri(typeof(IxleRix.Svc.Panel).Assembly.CodeBase).LocalPath; // not the shadow copy
        File.Copy(Path.Combine(Path.GetDirectoryName(exe)!, "painel.json"), dataFile);
        svc = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{dataFile}\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
        })!;
        // Lines arrive on a reader thread, so every access to output takes its lock.
        svc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        svc.BeginOutputReadLine();
        try
        {
            // A line starting with IxleRixSvc marks the service as ready before DomainHost
            // connects.
            WaitFor(() => Output("IxleRixSvc") != null);
            domain = On(() =>
            {
                var d = new DomainHost(UiThread.Control);
                d.StatusReceived += s => { lock (statuses) statuses.Add(s); };
                d.Start();
                return d;
            });
            // Events reach only connected clients: wait for the first status answer.
            WaitFor(() => { lock (statuses) return statuses.Count > 0; });
        }
        catch
        {
            // xunit does not dispose a class whose constructor failed: the service must not outlive it.
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        On(() =>
        {
            // domain can still be null here when the constructor failed before assigning it.
            domain?.Dispose();
            foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close();
            return 0;
        });
        svc.Kill();
        // The directory is deleted only after the process has ended or the 10 second wait has run
        // out.
        svc.WaitForExit(10000);
        Directory.Delete(dir, true);
    }

    private static T On<T>(Func<T> f) => UiThread.Run(f);

    private static void WaitFor(Func<bool> condition, int seconds = 40)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // Polls every 100 ms on the test thread, so the UI thread keeps running; after the given
        // seconds the Assert fails the test.
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "condition not met in time");
            Thread.Sleep(100);
        }
    }

    private void Send(string line)
    {
        svc.StandardInput.WriteLine(line);
        svc.StandardInput.Flush();
    }

    private string? Output(string start)
    {
        // Takes the latest matching line, so a repeated prefix returns its newest occurrence.
        lock (output) return output.LastOrDefault(l => l.StartsWith(start));
    }

    private JsonNode? Data()
    {
        // Any read or parse failure returns null, so conditions written with ?. just fail and
        // WaitFor tries again.
        try { return JsonNode.Parse(File.ReadAllText(dataFile)); } catch { return null; }
    }

    private static List<T> Open<T>() where T : Form => On(() => Application.OpenForms.OfType<T>().Where(f => f.Visible).ToList());

    /// <summary>
    /// Matches by title prefix, so "Suporte remoto" finds both the question window ("Suporte remoto
    /// -…") and the session banner, whichever comes first.
    /// </summary>
    private static Form? Window(string title) =>
        On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text.StartsWith(title)));

    /// <summary>
    /// Depth-first: each child comes before its own descendants, and every nested control is
    /// included.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// Joining every control's text lets a single Contains check search the whole form.
    /// </summary>
    private static string Texts(Form f) => On(() => string.Join("|", All(f).Select(c => c.Text)));

    private static void Click(Form f, string button) =>
        On(() => { All(f).OfType<Button>().First(b => b.Text == button).PerformClick(); return 0; });

    [Fact]
    public void NoticesShowOneAtATimeAndConfirmingSendsTheAck()
    {
        string png = Path.Combine(dir, "aviso.png");
        using (var bmp = new Bitmap(40, 30)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);

        // The notice fields are separated by bars; the third field is an image path, left empty
        // here and given as png in the second notice.
        Send("aviso info Manutenção | O sistema para às 18h | | Equipe de TI |");
        WaitFor(() => Open<NoticePopupForm>().Count == 1);
        var first = Open<NoticePopupForm>()[0];
        Assert.True(Texts(first).Contains("O sistema para às 18h"));

        Send($"aviso alerta Cartaz | | {png} | RH |");
        WaitFor(() => Output("aviso 2") != null);
        // Two status polls later the second notice is still waiting.
        Thread.Sleep(5000);
        // Only the first popup is visible, while the data file still lists both notices as
        // unconfirmed.
        Assert.Equal(new[] { first }, Open<NoticePopupForm>());
        Assert.Equal(2, Data()!["avisos"]!.AsArray().Count(n => !n!["confirmado"]!.GetValue<bool>()));

        Click(first, "Ciente");
        WaitFor(() => Data()?["avisos"]?[0]?["confirmado"]?.GetValue<bool>() == true);
        WaitFor(() => Open<NoticePopupForm>().Count == 1 && Open<NoticePopupForm>()[0] != first);
        var second = Open<NoticePopupForm>()[0];
        Assert.True(Texts(second).Contains("Cartaz"));
        Assert.True(On(() => All(second).OfType<PictureBox>().Single().Image is { Width: 40 }));
        Assert.False(Data()!["avisos"]![1]!["confirmado"]!.GetValue<bool>());
    }

    [Fact]
    public void ConsentAnsweredYesStartsTheSessionAndTheBannerEndsIt()
    {
        Send("consentimento Carlos Suporte | 120");
        WaitFor(() => Output("pedido ") != null && Window("Suporte remoto -") != null);
        // "pedido " is 7 characters, so Substring(7) leaves only the request uid.
        string uid = Output("pedido ")!.Substring(7);
        var ask = Window("Suporte remoto -")!;
        Assert.True(Texts(ask).Contains("Carlos Suporte"));
        Click(ask, "Permitir");

        WaitFor(() => Data()?["remoto"]?["ativo"]?.GetValue<bool>() == true);
        // Accepting is recorded once, with the uid of the question that was shown.
        var answer = Data()!["consentimentos"]!.AsArray().Single()!;
        Assert.Equal(uid, answer["uid"]!.GetValue<string>());
        Assert.True(answer["aceito"]!.GetValue<bool>());

        WaitFor(() => Window("Suporte remoto") is { } b && Texts(b).Contains("Carlos Suporte está conectado"));
        Click(Window("Suporte remoto")!, "Encerrar sessão");
        // Ending the session both clears the active flag and closes every window whose title
        // starts with "Suporte remoto".
        WaitFor(() => Data()?["remoto"]?["ativo"]?.GetValue<bool>() == false && Window("Suporte remoto") == null);
    }

    [Fact]
    public void ConsentUnansweredInTimeIsRefusedAndCancelClosesTheQuestion()
    {
        // With a limit of 2 after the bar, the question goes unanswered and the data file records
        // it as refused.
        Send("consentimento Técnico A | 2");
        WaitFor(() => Data()?["consentimentos"]?[0] != null);
        Assert.False(Data()!["consentimentos"]![0]!["aceito"]!.GetValue<bool>());
        WaitFor(() => Window("Suporte remoto -") == null);

        Send("consentimento Técnico B");
        WaitFor(() => Window("Suporte remoto -") != null);
        Send("cancelar");
        WaitFor(() => Window("Suporte remoto -") == null);
        // Cancel closes the question without adding a second answer.
        Assert.Single(Data()!["consentimentos"]!.AsArray());
    }

    [Fact]
    public void WrongPasswordKeepsLoginOpenWithTheServiceMessageAndTheRightOneLogsIn()
    {
        Send("logout");
        WaitFor(() => { lock (statuses) return statuses.LastOrDefault()?["logged_in"]?.GetValue<bool>() == false; });
        bool? result = null;
        // BeginInvoke instead of On keeps the test thread free while OpenPanelLogin runs on the UI
        // thread; result stays null until that call returns.
        UiThread.Control.BeginInvoke(new Action(() => result = domain.OpenPanelLogin(UiThread.Control)));
        WaitFor(() => Open<PanelLoginForm>().Count == 1);
        var form = Open<PanelLoginForm>()[0];
        var boxes = On(() => All(form).OfType<TextBox>().ToList());
        // The text boxes are in control order: panel address, user, then password.
        Assert.Equal("http://127.0.0.1:8090/painel", On(() => boxes[0].Text));

        On(() => boxes[1].Text = "ana");
        On(() => boxes[2].Text = "errada");
        Click(form, "Conectar");
        WaitFor(() => Texts(form).Contains("Usuário ou senha inválidos."));
        Assert.True(On(() => form.Visible));
        Assert.Null(result);

        On(() => boxes[2].Text = "ana123");
        Click(form, "Conectar");
        WaitFor(() => result == true);
        // Older statuses are cleared, so only one reported after this login can satisfy the check.
        lock (statuses) statuses.Clear();
        WaitFor(() => { lock (statuses) return statuses.Any(s => s["logged_in"]!.GetValue<bool>() && s["login"]!.GetValue<string>() == "ana"); });
    }

    [Fact]
    public void MonitorReportReachesTheService()
    {
        WaitFor(() => Data()?["monitores"] is JsonArray { Count: > 0 });
        var primary = Data()!["monitores"]!.AsArray().Single(m => m!["primario"]!.GetValue<bool>())!;
        // The primary entry must match the UI thread's primary screen size.
        var bounds = On(() => Screen.PrimaryScreen.Bounds);
        Assert.Equal(bounds.Width, primary["w"]!.GetValue<int>());
        Assert.Equal(bounds.Height, primary["h"]!.GetValue<int>());
        Assert.NotEqual("", primary["device_name"]!.GetValue<string>());
    }
}
