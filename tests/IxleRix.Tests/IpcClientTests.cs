using System.IO.Pipes;
using System.Text.Json.Nodes;
using IxleRix.Tray;

namespace IxleRix.Tests;

public class IpcClientTests
{
    [Fact]
    public async Task RequestGetsNextReply()
    {
        using var server = new NamedPipeServerStream(IpcClient.PipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var waiting = server.WaitForConnectionAsync();
        using var client = new IpcClient();
        Assert.True(await client.ConnectAsync(TimeSpan.FromSeconds(3)));
        await waiting;
        var reader = new StreamReader(server);
        var writer = new StreamWriter(server) { AutoFlush = true };
        var reply = client.RequestAsync(new JsonObject { ["cmd"] = "status" }, TimeSpan.FromSeconds(3));
        Assert.Equal("status", JsonNode.Parse(await reader.ReadLineAsync())!["cmd"]!.GetValue<string>());
        await writer.WriteLineAsync("{\"logged_in\":true}");
        Assert.True((await reply)!["logged_in"]!.GetValue<bool>());
    }
}
