/*
 * Keeps one running instance per mutex name: the first process shows MainForm and runs a
 * background pipe server, while a later process forwards one argument over the pipe and exits. The
 * pipe name includes the session id, so only processes in the same session reach each other. Each
 * pipe connection carries one line, which is passed to HandleExternal on the UI thread. Cancelling
 * the token after Application.Run returns ends the server loop.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxleRix.Fone.UI;

namespace IxleRix.Tray;

static class Program
{
    private const string MutexName = "ElmeRio_SingleInstance_8D1C";

    private static string PipeName => $"IxleRix_Fone_{Process.GetCurrentProcess().SessionId}";

    [STAThread]
    static void Main(string[] args)
    {
        using var mutex = new Mutex(true, MutexName, out bool isFirst);
        if (!isFirst)
        {
            // A second launch with /tray forwards nothing. Otherwise it sends the first argument
            // not starting with '/', or "/show" when there is none.
            if (!Array.Exists(args, a => a.Equals("/tray", StringComparison.OrdinalIgnoreCase)))
                SendToRunningInstance(Array.Find(args, a => !a.StartsWith('/')) ?? "/show");
            return;
        }

        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            MessageBox.Show($"Ocorreu um erro inesperado:\n\n{e.Exception.Message}",
                            "RalvimexSip Domain", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        ApplicationConfiguration.Initialize();

        var form = new MainForm(args);
        var cts = new CancellationTokenSource();

        _ = Task.Run(() => PipeServer(form, cts.Token));

        Application.Run(form);
        cts.Cancel();
    }

    private static void SendToRunningInstance(string message)
    {
        try
        {
            using var client = new System.IO.Pipes.NamedPipeClientStream(
                ".", PipeName, System.IO.Pipes.PipeDirection.Out);
            // Waits at most 3000 ms for the server; any failure is swallowed, so the second
            // process still exits quietly.
            client.Connect(3_000);
            using var sw = new System.IO.StreamWriter(client);
            sw.WriteLine(message);
        }
        catch { }
    }

    private static async Task PipeServer(MainForm form, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Errors other than cancellation pause 500 ms, then a new server is created.
            try
            {
                using var server = new System.IO.Pipes.NamedPipeServerStream(
                    PipeName, System.IO.Pipes.PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    transmissionMode: System.IO.Pipes.PipeTransmissionMode.Byte,
                    options: System.IO.Pipes.PipeOptions.Asynchronous);

                await server.WaitForConnectionAsync(ct);
                using var r = new System.IO.StreamReader(server);
                string? line = await r.ReadLineAsync(ct);
                // A line that arrives before the form's handle exists is dropped, since
                // BeginInvoke needs a handle.
                if (line != null && form.IsHandleCreated)
                    form.BeginInvoke(() => form.HandleExternal(line));
            }
            catch (OperationCanceledException) { break; }
            catch { await Task.Delay(500); }
        }
    }
}
