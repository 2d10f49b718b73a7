/*
 * Tests IpcClient against a named pipe server in the test that reads each request line and writes
 * newline-terminated JSON replies by hand. Connect opens a new server instance, lets the client
 * connect, and returns writers and readers for the server side. The tests cover how replies are
 * matched to requests when event lines, lines that are not JSON, timeouts and late replies come in
 * between, reconnecting on a UI thread, a server that goes away, and no server at all.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using IxleRix.Tray;

namespace IxleRix.Tests;

/// <summary>IpcClient against a NamedPipeServerStream playing the service.</summary>
public class IpcClientTests
{
    private static async Task<(NamedPipeServerStream server, StreamReader reader, StreamWriter writer, IpcClient client)> Connect(IpcClient? client = null)
    {
        // MaxAllowedServerInstances allows a second instance on the same name while the first is
        // still open, as the reconnect test needs.
        var server = new NamedPipeServerStream(IpcClient.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // The wait starts before the client connects, so its connection is accepted.
        var waiting = server.WaitForConnectionAsync();
        client ??= new IpcClient();
        Assert.True(await client.ConnectAsync(TimeSpan.FromSeconds(5)));
        await waiting;
        // AutoFlush sends each written line to the client at once, without an explicit Flush.
        return (server, new StreamReader(server), new StreamWriter(server) { AutoFlush = true }, client);
    }

    [Fact]
    public async Task RequestGetsNextReplyAndEventsNeverCountAsReply()
    {
        var (server, reader, writer, client) = await Connect();
        using (server) using (client)
        {
            var events = new List<JsonObject>();
            client.EventReceived += e => { lock (events) events.Add(e); };
            var reply = client.RequestAsync(new JsonObject { ["cmd"] = "status" }, TimeSpan.FromSeconds(5));
            Assert.Equal("status", JsonNode.Parse((await reader.ReadLineAsync())!)!["cmd"]!.GetValue<string>());
            // The event line and the line that is not JSON both come before the reply; only the
            // third line may complete the request.
            await writer.WriteLineAsync("{\"event\":\"update_ready\",\"versao\":\"2.0\"}");
            await writer.WriteLineAsync("not json");
            await writer.WriteLineAsync("{\"logged_in\":true}");
            var r = await reply;
            Assert.True(r!["logged_in"]!.GetValue<bool>());
            // Exactly one event reaches EventReceived; the line that is not JSON is not delivered
            // as an event.
            lock (events) Assert.Equal("update_ready", Assert.Single(events)["event"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task RequestWithoutReplyTimesOutAndLateReplyIsDropped()
    {
        var (server, reader, writer, client) = await Connect();
        using (server) using (client)
        {
            Assert.Null(await client.RequestAsync(new JsonObject { ["cmd"] = "a" }, TimeSpan.FromMilliseconds(300)));
            // Reads "a" only after it timed out, so the reply written next arrives with no request
            // waiting.
            await reader.ReadLineAsync();
            await writer.WriteLineAsync("{\"late\":1}");
            // 200 ms lets the client read that late line before request "b" begins.
            await Task.Delay(200);
            var next = client.RequestAsync(new JsonObject { ["cmd"] = "b" }, TimeSpan.FromSeconds(5));
            await reader.ReadLineAsync();
            await writer.WriteLineAsync("{\"ok\":true}");
            Assert.True((await next)!.ContainsKey("ok"));
            // a resposta atrasada que chega depois que o request seguinte começou não é a dele
            Assert.Null(await client.RequestAsync(new JsonObject { ["cmd"] = "c" }, TimeSpan.FromMilliseconds(300)));
            await reader.ReadLineAsync();
            var last = client.RequestAsync(new JsonObject { ["cmd"] = "d" }, TimeSpan.FromSeconds(5));
            // Here "d" has already started when the reply to "c" arrives, followed by the real
            // reply; "d" must get the second line.
            await reader.ReadLineAsync();
            await writer.WriteLineAsync("{\"late\":2}");
            await writer.WriteLineAsync("{\"ok\":true}");
            Assert.True((await last)!.ContainsKey("ok"));
        }
    }

    [Fact]
    public async Task ReconnectOnTheUiThreadKeepsTheNewConnection()
    {
        // Como no DomainHost: na thread de tela, o fim do read loop antigo roda depois que o novo stream existe.
        using var ui = new UiLoop();
        // Both connects run on the UI loop; Run gives back a task of a task, hence Unwrap.
        var (first, second, reader, writer, client) = await ui.Run(async () =>
        {
            var (first, _, _, client) = await Connect();
            var (second, reader, writer, _) = await Connect(client);
            return (first, second, reader, writer, client);
        }).Unwrap();
        using (first) using (second) using (client)
        {
            // Gives the first connection's read loop time to finish on the UI thread, after the
            // second stream already exists.
            await Task.Delay(300);
            Assert.True(client.Connected);
            var reply = client.RequestAsync(new JsonObject { ["cmd"] = "status" }, TimeSpan.FromSeconds(5));
            await reader.ReadLineAsync();
            await writer.WriteLineAsync("{\"ok\":true}");
            // The reply comes through the second server, so the client is still using the new
            // connection.
            Assert.True((await reply)!.ContainsKey("ok"));
        }
    }

    [Fact]
    public async Task ClosedServerDisconnectsAndRequestsReturnNull()
    {
        var (server, _, _, client) = await Connect();
        using (client)
        {
            var changed = new TaskCompletionSource<bool>();
            // Waits only for the change that leaves Connected false.
            client.ConnectionChanged += () => { if (!client.Connected) changed.TrySetResult(true); };
            server.Dispose();
            Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(5000)));
            Assert.False(client.Connected);
            Assert.Null(await client.RequestAsync(new JsonObject { ["cmd"] = "status" }, TimeSpan.FromSeconds(1)));
        }
    }

    [Fact]
    public async Task ConnectWithoutServerFails()
    {
        using var client = new IpcClient();
        // With no server on the pipe name, the connect attempt ends false within its 300 ms.
        Assert.False(await client.ConnectAsync(TimeSpan.FromMilliseconds(300)));
        Assert.Null(await client.RequestAsync(new JsonObject { ["cmd"] = "status" }, TimeSpan.FromSeconds(1)));
    }
}
