// Stand-in do serviço Windows IxleRixSvc: serve a pipe "IxleRix" (uma linha JSON por mensagem),
// vários clientes ao mesmo tempo, cada pedido respondido uma vez e na ordem em que chegou.
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace IxleRix.Svc;

public sealed class PipeHost : IDisposable
{
    public const string PipeName = "IxleRix";

    private readonly Func<JsonObject, JsonObject> handle;
    private readonly List<Stream> open = [];
    private volatile bool stopped;

    public PipeHost(Func<JsonObject, JsonObject> handle) => this.handle = handle;

    public void Start() => Task.Run(AcceptLoop);

    private async Task AcceptLoop()
    {
        while (!stopped)
        {
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            lock (open)
            {
                if (stopped) { pipe.Dispose(); return; }
                open.Add(pipe);
            }
            try { await pipe.WaitForConnectionAsync(); }
            catch
            {
                Drop(pipe);
                if (stopped) return;
                await Task.Delay(200);
                continue;
            }
            _ = Task.Run(() => Serve(pipe));
        }
    }

    // Um laço por cliente: lê um pedido, responde, lê o próximo.
    private void Serve(NamedPipeServerStream pipe)
    {
        try
        {
            var reader = new StreamReader(pipe, new UTF8Encoding(false));
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            while (reader.ReadLine() is { } line)
            {
                JsonObject? request;
                try { request = JsonNode.Parse(line) as JsonObject; } catch { continue; }
                if (request is null) continue;
                JsonObject reply = handle(request);
                lock (pipe) writer.WriteLine(reply.ToJsonString());
            }
        }
        catch { }
        finally { Drop(pipe); }
    }

    /// <summary>Envia um evento (linha JSON com "event") a todos os clientes conectados.</summary>
    public void Broadcast(JsonObject evt)
    {
        byte[] line = new UTF8Encoding(false).GetBytes(evt.ToJsonString() + "\n");
        Stream[] all;
        lock (open) all = open.ToArray();
        foreach (var pipe in all.OfType<NamedPipeServerStream>().Where(p => p.IsConnected))
            try { lock (pipe) { pipe.Write(line, 0, line.Length); pipe.Flush(); } } catch { }
    }

    private void Drop(Stream pipe)
    {
        lock (open) open.Remove(pipe);
        try { pipe.Dispose(); } catch { }
    }

    public void Dispose()
    {
        Stream[] all;
        lock (open)
        {
            stopped = true;
            all = open.ToArray();
        }
        foreach (var pipe in all) Drop(pipe);
    }
}
