/*
 * Runs PanelSync against an in-process IxleRix.Svc.Panel served over a PipeHost, using a data file
 * copied into a per-test folder. Console commands (login, logout, set, add, del) change the
 * service state, and show reads it back. PollStatus relays the service status to PanelSync as the
 * app's periodic poll does, and SyncAsync exchanges data with the panel. Tests check which events
 * PanelSync raises, and its queue and login state, after each step.
 */
using System.Text.Json.Nodes;
using IxleRix.Fone.Core;
using IxleRix.Fone.Online;
using IxleRix.Svc;
using IxleRix.Tray;

namespace IxleRix.Tests;

/// <summary>PanelSync como o programa o liga, com o stand-in do serviço do outro lado da pipe.</summary>
public sealed class PanelSyncTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "panelsync-" + Guid.NewGuid().ToString("N"));
    private readonly IxleRix.Svc.Panel service;
    private readonly PipeHost host;
    private readonly IpcClient domain = new();
    private readonly PanelSync panel;
    /// <summary>
    /// Snapshot that PanelSync reads on each sync through the delegate set in the constructor;
    /// tests replace it with `with` expressions to simulate local changes.
    /// </summary>
    private PanelSnapshot snap = new("201", "Ana", "127.0.0.1:5080", "Online — 201@127.0.0.1:5080", 0, false, false, "manual", false);

    public PanelSyncTests()
    {
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        string data = Path.Combine(dir, "painel.json");
        // Each test edits its own copy of painel.json, taken from the test output folder.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "painel.json"), data);
        service = new IxleRix.Svc.Panel(data);
        host = new PipeHost(service.Handle);
        host.Start();
        // Snapshot is a delegate, so later reassignments of snap are seen on the next sync.
        panel = new PanelSync { Snapshot = () => snap };
    }

    public void Dispose()
    {
        panel.Dispose();
        domain.Dispose();
        host.Dispose();
        // Folder deletion errors are ignored.
        try { Directory.Delete(dir, true); } catch { }
    }

    // O que o DomainHost faz a cada 2 s: status do serviço para o PanelSync.
    private async Task PollStatus()
    {
        // Connects once per test; later calls reuse the connection.
        if (!domain.Connected) Assert.True(await domain.ConnectAsync(TimeSpan.FromSeconds(10)));
        var status = await domain.RequestAsync(new JsonObject { ["cmd"] = "status" }, TimeSpan.FromSeconds(10));
        panel.ApplyServiceStatus(status!);
    }

    private string Show(string path) => service.Console("show " + path);

    [Fact]
    public async Task CallLeavesQueueOnlyWhenPanelConfirms()
    {
        await PollStatus();
        var call = new CallRecord { Kind = CallKind.Incoming, Number = "1133334444", DurationSeconds = 42 };
        panel.EnqueueCall(call);
        service.Console("logout");          // o painel recusa o sync: nada confirmado
        // The sync after logout fails, so the queued call stays pending and LastError is set.
        await panel.SyncAsync();
        Assert.NotEqual("", panel.LastError);
        Assert.Equal(1, panel.Pending);

        service.Console("login ana ana123");
        await panel.SyncAsync();
        Assert.Equal(0, panel.Pending);
        // After login, the panel data holds the call's id and its kind stored as "recebida".
        Assert.True(Show("chamadas").Contains(call.Id));
        Assert.True(Show("chamadas").Contains("\"recebida\""));
    }

    [Fact]
    public async Task PanelControlChangeRaisesOnceNotOnEcho()
    {
        var changes = new List<(bool, bool)>();
        // The handler mirrors the change into the snapshot, so the next sync finds local and panel
        // values equal and raises nothing more.
        panel.ControlChanged += (dnd, aa) => { changes.Add((dnd, aa)); snap = snap with { DoNotDisturb = dnd, AutoAnswer = aa }; };
        await PollStatus();
        await panel.SyncAsync();
        Assert.Equal("", string.Join(";", changes));

        service.Console("set usuarios.ana.dnd true");
        await panel.SyncAsync();
        // A second sync with no further change must not add another event.
        await panel.SyncAsync();
        Assert.Equal("(True, False)", string.Join(";", changes));

        // Mudança feita aqui chega ao painel e não volta como evento.
        snap = snap with { AutoAnswer = true };
        await panel.SyncAsync();
        await panel.SyncAsync();
        Assert.Equal("(True, False)", string.Join(";", changes));
        Assert.Equal("true", Show("usuarios.ana.aa"));
    }

    [Fact]
    public async Task ContactsArriveOncePerVersionAndStayUntilLogout()
    {
        var received = new List<(List<Contact> Contacts, List<Department> Departments)>();
        var book = new ContactBook();
        // Each event is recorded and also applied to a ContactBook, which saves it for the
        // ContactBook instances created later.
        panel.ContactsChanged += (c, d) => { received.Add((c, d)); book.SetShared(c, d); };
        await PollStatus();
        await panel.SyncAsync();
        await panel.SyncAsync();
        Assert.Single(received);
        Assert.Equal("Recepção;Fornecedor Alfa", string.Join(";", received[0].Contacts.Select(c => c.Name)));
        // O departamento sem fila e sem telefone fica de fora.
        Assert.Equal("Atendimento;Financeiro", string.Join(";", received[0].Departments.Select(d => d.Name)));

        // Adding a contact changes the panel data, so the next sync raises ContactsChanged once
        // more.
        service.Console("add contatos.itens {\"nome\":\"Suporte\",\"numero\":\"300\"}");
        await panel.SyncAsync();
        Assert.Equal(2, received.Count);
        Assert.Equal("300", received[1].Contacts.Last().Number);
        // A próxima execução lê a agenda da empresa que acompanha a versão guardada.
        Assert.Equal("300", new ContactBook().Shared.Last().Number);
        Assert.Equal(2, new ContactBook().Departments.Count);

        service.Console("logout");
        await PollStatus();
        // Logout, seen through the status poll, clears the stored shared contacts and departments.
        Assert.Empty(new ContactBook().Shared);
        Assert.Empty(new ContactBook().Departments);
    }

    [Fact]
    public async Task NewSipHashRaisesProvision()
    {
        var provisions = new List<SipProvision?>();
        panel.ProvisionChanged += provisions.Add;
        await PollStatus();
        await panel.SyncAsync();
        await panel.SyncAsync();
        var p = Assert.Single(provisions);
        Assert.True(p is { Valid: true, Usuario: "201", Servidor: "127.0.0.1:5080", Senha: "senha201" });
        // A provision must report itself the same as the account it builds from nothing.
        Assert.True(p!.SameAs(p.ApplyTo(null)));

        // Removing the server invalidates the provision: the event fires with null and
        // LastProvision is cleared.
        service.Console("del usuarios.ana.sip.servidor");
        await panel.SyncAsync();
        Assert.Equal(2, provisions.Count);
        Assert.Null(provisions[1]);
        Assert.Null(panel.LastProvision);
    }

    [Fact]
    public async Task LogoutClearsQueueAndEndsSession()
    {
        string? ended = null;
        panel.SessionEnded += msg => ended = msg;
        await PollStatus();
        panel.EnqueueTransfer(new TransferRecord { Kind = TransferKind.Blind, Number = "200", Target = "202" });
        Assert.Equal(1, panel.Pending);

        service.Console("logout");
        await PollStatus();
        // Logout is noticed only when status is polled; that clears the queue and raises
        // SessionEnded with the message below.
        Assert.False(panel.LoggedIn);
        Assert.Equal(0, panel.Pending);
        Assert.Equal("Este computador foi desconectado do painel.", ended);
    }

    [Theory]
    [InlineData("ana ana123", true)]
    [InlineData("bruno bruno123", true)]
    [InlineData("carla carla123", false)]
    public async Task TeamFollowsProfile(string login, bool team)
    {
        var teams = new List<List<TeamMember>?>();
        panel.TeamChanged += teams.Add;
        service.Console("login " + login);
        await PollStatus();
        Assert.Equal(team, panel.CanSeeTeam);
        await panel.SyncAsync();
        // Profiles allowed to see the team get 3 members on sync; others count as 0, whether the
        // event gave null or never fired.
        Assert.Equal(team ? 3 : 0, teams.LastOrDefault()?.Count ?? 0);

        // O painel rebaixa o perfil: a equipe some no sync seguinte.
        service.Console($"set usuarios.{login.Split(' ')[0]}.perfil atendente");
        // Demoting the profile on the panel drops CanSeeTeam and raises TeamChanged with null on
        // the next sync.
        await panel.SyncAsync();
        Assert.False(panel.CanSeeTeam);
        Assert.Null(teams.LastOrDefault());
    }
}
