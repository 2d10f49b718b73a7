/*
 * Drives real SipEngine instances against each other over loopback, and against a kamailio PBX
 * started once for the "kamailio" collection. Each Phone owns an engine, an audio engine and a
 * single-thread UiLoop that runs every engine call and raises its events. Call records, transfers,
 * messages and notices are collected as they arrive. Tests poll engine state on that loop with
 * Until and wait for records with WaitRecord. Every test uses fixed ports, so phones, their RTP
 * ranges and PBX registrations stay apart.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using IxleRix.Fone.Audio;
using IxleRix.Fone.Core;
using IxleRix.Fone.Sip;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace IxleRix.Tests;

/// <summary>Telefones (SipEngine) como o MainForm os usa: contas locais em 127.0.0.1 e ramais do kamailio.</summary>
[Collection("kamailio")]
public class SipEngineTests
{
    /// <summary>
    /// Builds an account on the local PBX, Pbx.Port by default; certificate errors are ignored for
    /// TLS.
    /// </summary>
    static AccountConfig Extension(string user, string password, string transport = "UDP", int port = Pbx.Port)
        => new() { Username = user, Password = password, Server = "127.0.0.1:" + port, Transport = transport, TlsIgnoreCertErrors = true };

    [Theory]
    [InlineData("senha201", RegState.Online, "Online")]
    [InlineData("errada", RegState.Error, "usuário ou senha incorretos")]
    public async Task RegistrationOnThePbx(string password, RegState state, string text)
    {
        using Phone a = new(password == "senha201" ? 5180 : 5181, account: Extension("201", password));
        // Each case uses its own SIP port so the two cases never share a socket.
        await a.Until(() => a.Engine.RegState == state && a.Engine.RegText.Contains(text));
    }

    [Fact]
    public async Task RestartOnTheSamePortKeepsThePbxRegistration()
    {
        using Phone a = new(5190, account: Extension("201", "senha201")), b = new(5191, account: Extension("202", "senha202"));
        await Task.WhenAll(a.Until(() => a.Engine.RegState == RegState.Online), b.Until(() => b.Engine.RegState == RegState.Online));
        // conta editada na janela: Stop e Start na mesma porta; o cancelamento do registro antigo não pode apagar o novo
        for (int i = 1; i <= 3; i++)
        {
            // StartAsync on an already running engine with the same settings and port, as happens
            // when an account is edited; repeated three times.
            await a.Run(() => a.Engine.StartAsync(a.Settings));
            await a.Until(() => a.Engine.RegState == RegState.Online);
            // A one-second pause comes before B sends; each round must then bring exactly one more
            // message, so Messages.Count reaches i.
            await Task.Delay(1000);
            await b.Run(() => b.Engine.SendMessage("201", "oi"));
            await a.Until(() => a.Messages.Count == i, 10);
        }
    }

    [Fact]
    public async Task ForkedInviteReachingThePhoneTwiceRingsOnce()
    {
        using Phone a = new(5192, account: Extension("201", "senha201")), b = new(5193, account: Extension("202", "senha202"));
        await Task.WhenAll(a.Until(() => a.Engine.RegState == RegState.Online), b.Until(() => b.Engine.RegState == RegState.Online));
        // um segundo contato do ramal 202 que também leva a B (como um registro que sobrou): o kamailio bifurca o INVITE
        var t = new SIPTransport();
        t.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Loopback, 5194)));
        var reg = new SIPRegistrationUserAgent(t, null, SIPURI.ParseSIPURIRelaxed("202@127.0.0.1"), "202", "senha202", null, "127.0.0.1:" + Pbx.Port,
            new SIPURI(SIPSchemesEnum.sip, IPAddress.Loopback, 5193) { User = "b202" }, 300, null, 60, 300, 3, true);
        TaskCompletionSource<bool> registered = new(), removed = new();
        reg.RegistrationSuccessful += (_, _) => registered.TrySetResult(true);
        reg.RegistrationRemoved += (_, _) => removed.TrySetResult(true);
        reg.Start();
        // Waits up to 20 s for the registration, and goes on even if it has not arrived.
        await Task.WhenAny(registered.Task, Task.Delay(20000));
        var call = await a.Run(() => a.Engine.Dial("202"));
        var incoming = await b.WaitCall(CallState.Incoming);
        await b.Run(() => b.Engine.AnswerAsync(incoming));
        await a.Until(() => call!.State == CallState.Connected);
        await a.Run(() => a.Engine.Hangup(call!));
        await b.WaitRecord();
        // Unregisters and shuts down the extra transport so the second contact does not stay
        // registered on the PBX.
        reg.Stop(true);
        await Task.WhenAny(removed.Task, Task.Delay(5000));
        t.Shutdown();
        // A single incoming record at B shows the duplicated INVITE rang only once.
        Assert.Equal(CallKind.Incoming, Assert.Single(b.Records).Kind);
    }

    [Fact]
    public async Task TlsAccountRegistersAndTakesACallFromUdp()
    {
        // C: TLS na porta sem TLS do kamailio; falha dentro do Timer B, como UDP/TCP sem servidor
        using Phone a = new(5195, account: Extension("202", "senha202", "TLS", Pbx.Port + 1)), b = new(5196, account: Extension("203", "senha203")),
            c = new(5197, account: Extension("202", "senha202", "TLS"));
        // A registers over TLS on Pbx.Port + 1, and B over UDP; C, using TLS on the plain port,
        // must end in Error within 40 s.
        await Task.WhenAll(a.Until(() => a.Engine.RegState == RegState.Online), b.Until(() => b.Engine.RegState == RegState.Online));
        // o kamailio chega a A pela conexão TLS que A abriu
        var call = await b.Run(() => b.Engine.Dial("202"));
        var incoming = await a.WaitCall(CallState.Incoming);
        await a.Run(() => a.Engine.AnswerAsync(incoming));
        await b.Until(() => call!.State == CallState.Connected);
        await a.Run(() => a.Engine.Hangup(incoming));
        Assert.Equal(CallKind.Outgoing, (await b.WaitRecord()).Kind);
        await c.Until(() => c.Engine.RegState == RegState.Error, 40);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AnsweredCallGivesEachSideItsRecord(bool viaPbx)
    {
        using Phone a = viaPbx ? new(5182, account: Extension("201", "senha201")) : new(5100),
            b = viaPbx ? new(5183, account: Extension("202", "senha202")) : new(5101);
        if (viaPbx) await Task.WhenAll(a.Until(() => a.Engine.RegState == RegState.Online), b.Until(() => b.Engine.RegState == RegState.Online));
        // Via the PBX, the caller is known by extension 201; directly, it is A's local user u5100,
        // and B is dialled by its full address.
        string caller = viaPbx ? "201" : "u5100", number = viaPbx ? "202" : b.Address;
        var call = await a.Run(() => a.Engine.Dial(number));
        var incoming = await b.WaitCall(CallState.Incoming);
        Assert.Equal(caller, incoming.Number);
        await b.Run(() => b.Engine.AnswerAsync(incoming));
        await a.Until(() => call!.State == CallState.Connected);
        // 1.5 s of talk keeps both records' durations inside the 1 to 10 s range checked below.
        await Task.Delay(1500);
        await a.Run(() => a.Engine.Hangup(call!));
        var outRec = await a.WaitRecord();
        var inRec = await b.WaitRecord();
        Assert.Equal((CallKind.Outgoing, number), (outRec.Kind, outRec.Number));
        Assert.Equal((CallKind.Incoming, caller), (inRec.Kind, inRec.Number));
        Assert.InRange(outRec.DurationSeconds, 1, 10);
        Assert.InRange(inRec.DurationSeconds, 1, 10);
        // The outgoing record carries the same id as the call object.
        Assert.Equal(outRec.Id, call!.Uid);
    }

    /// <summary>
    /// Each case is how B refuses, the kind expected on B's record and that record's Info text.
    /// </summary>
    public static TheoryData<string, CallKind, string> Refusals => new()
    {
        { "reject", CallKind.Rejected, "Recusada" },
        { "dnd", CallKind.Missed, "Não perturbe" },
        { "busy", CallKind.Busy, "Ocupado" },
        { "deny", CallKind.Rejected, "Bloqueada" },
        { "escala", CallKind.OutOfSchedule, "Fora da escala de ligações" },
    };

    [Theory, MemberData(nameof(Refusals))]
    public async Task RefusedCallsGetTheirRecords(string how, CallKind kind, string info)
    {
        // Three ports per case, in list order: reject 5110–5112, dnd 5113–5115, busy 5116–5118,
        // deny 5119–5121, escala 5122–5124.
        int port = 5110 + Array.IndexOf(new[] { "reject", "dnd", "busy", "deny", "escala" }, how) * 3;
        using Phone a = new(port), b = new(port + 1, s =>
        {
            s.DoNotDisturb = how == "dnd";
            s.SingleCallMode = how == "busy";
            s.DenyIncoming = how == "deny";
        }), c = new(port + 2);
        // ForaDeEscala is set on the engine itself, not through settings.
        if (how == "escala") b.Engine.ForaDeEscala = true;
        // For busy, C's call is answered first, so A's call finds B's single call already taken.
        if (how == "busy")
        {
            await c.Run(() => c.Engine.Dial(b.Address));
            var first = await b.WaitCall(CallState.Incoming);
            await b.Run(() => b.Engine.AnswerAsync(first));
            await c.Until(() => c.Engine.Calls.Any(x => x.State == CallState.Connected));
        }
        var call = await a.Run(() => a.Engine.Dial(b.Address));
        if (how == "reject")
        {
            // Waits for A's call specifically, by its number u<port>.
            var ringing = await b.WaitCall(CallState.Incoming, "u" + port);
            await b.Run(() => b.Engine.Reject(ringing));
        }
        // Matching on A's number keeps C's call out of the busy case.
        var rec = await b.WaitRecord(r => r.Number == "u" + port);
        Assert.Equal((kind, info), (rec.Kind, rec.Info));
        var outRec = await a.WaitRecord();
        Assert.Equal(CallKind.Outgoing, outRec.Kind);
        // The outgoing side records zero duration because the call never connected.
        Assert.Equal(0, outRec.DurationSeconds);
    }

    [Fact]
    public async Task ForwardAlwaysSendsCallerToForwardNumber()
    {
        using Phone a = new(5130), c = new(5132), b = new(5131, s => { s.ForwardMode = "Sempre"; s.ForwardNumber = c.Address; });
        // c is declared before b because b's setup reads c.Address while b is being constructed.
        await a.Run(() => a.Engine.Dial(b.Address));
        var rec = await b.WaitRecord();
        Assert.Equal((CallKind.Missed, "Encaminhada para " + c.Address), (rec.Kind, rec.Info));
        var atC = await c.WaitCall(CallState.Incoming);
        Assert.Equal("u5130", atC.Number);
    }

    [Fact]
    public async Task HoldShowsRemoteHoldOnTheOtherSide()
    {
        using Phone a = new(5135), b = new(5136);
        var (call, incoming) = await Connect(a, b);
        await a.Run(() => a.Engine.SetHold(call, true));
        Assert.True(call.OnHold);
        // B's side of the call reports RemoteHold once A's hold reaches it, and clears it after A
        // resumes.
        await b.Until(() => incoming.RemoteHold);
        await a.Run(() => a.Engine.SetHold(call, false));
        await b.Until(() => !incoming.RemoteHold);
    }

    [Fact]
    public async Task BlindTransferLeavesCallerTalkingToTarget()
    {
        using Phone a = new(5140), b = new(5141), c = new(5142, s => s.AutoAnswer = true);
        var (call, atB) = await Connect(a, b);
        // B transfers A to C's address; C answers by itself.
        Assert.True(await b.Run(() => b.Engine.BlindTransferAsync(atB, c.Address)));
        await c.Until(() => c.Engine.Calls.Any(x => x.State == CallState.Connected && x.Number == "u5140"));
        // A's call object stays live and now shows C's user, u5142.
        await a.Until(() => call.State == CallState.Connected && call.Number == "u5142" && !call.Finalized);
        var blind = await b.WaitTransfer();
        Assert.Equal((TransferKind.Blind, c.Address, true), (blind.Kind, blind.Target, blind.Success));
        var requested = await a.WaitTransfer();
        // A records the transfer as Requested, with C as target.
        Assert.Equal((TransferKind.Requested, "u5142", true), (requested.Kind, requested.Target, requested.Success));
        Assert.Equal("Transferida para " + c.Address, (await b.WaitRecord()).Info);
    }

    [Fact]
    public async Task HangingUpWhileBeingTransferredStopsTheTargetRinging()
    {
        using Phone a = new(5195), b = new(5196), c = new(5197);
        var (call, atB) = await Connect(a, b);
        Assert.True(await b.Run(() => b.Engine.BlindTransferAsync(atB, c.Address)));
        // C must be ringing with A's call before A hangs up.
        await c.WaitCall(CallState.Incoming, "u5195");
        await a.Run(() => a.Engine.Hangup(call));
        // o INVITE da transferência é cancelado: C deixa de tocar
        var rec = await c.WaitRecord();
        // C never answered, so its record is a missed call.
        Assert.Equal((CallKind.Missed, "Chamada perdida"), (rec.Kind, rec.Info));
    }

    [Fact]
    public async Task AttendedTransferLeavesCallerTalkingToTarget()
    {
        using Phone a = new(5145), b = new(5146), c = new(5147, s => s.AutoAnswer = true);
        var (call, atB) = await Connect(a, b);
        // Consult call from B to C; B's call with A goes on hold while the consult connects.
        var consult = await b.Run(() => b.Engine.StartConsult(atB, c.Address));
        await b.Until(() => consult!.State == CallState.Connected && atB.OnHold);
        Assert.True(await b.Run(() => b.Engine.CompleteAttendedTransferAsync(atB, consult!)));
        // C fica só com a chamada de A, que substituiu a consulta
        await c.Until(() => c.Engine.Calls.Count == 1 && c.Engine.Calls[0].Number == "u5145"
                            && c.Engine.Calls[0].State == CallState.Connected, 30);
        await a.Until(() => a.Engine.Calls.Count == 1 && a.Engine.Calls[0].State == CallState.Connected);
        var t = await b.WaitTransfer();
        Assert.Equal((TransferKind.Attended, c.Address, true), (t.Kind, t.Target, t.Success));
        // B ends with no calls once both legs have been handed over.
        await b.Until(() => b.Engine.Calls.Count == 0, 30);
    }

    [Fact]
    public async Task AttendedTransferTheTargetCannotAnswerKeepsItsConsultCall()
    {
        // A só oferece PCMA e C só aceita PCMU: C recusa o INVITE com Replaces
        using Phone a = new(5155, s => s.Codecs = new() { "PCMA" }), b = new(5156), c = new(5157, s => { s.AutoAnswer = true; s.Codecs = new() { "PCMU" }; });
        var (_, atB) = await Connect(a, b);
        var consult = await b.Run(() => b.Engine.StartConsult(atB, c.Address));
        await b.Until(() => consult!.State == CallState.Connected && atB.OnHold);
        // C's consult call is captured before the transfer so its state can be checked after the
        // failure.
        var atC = c.Engine.Calls[0];
        await b.Run(() => b.Engine.CompleteAttendedTransferAsync(atB, consult!));
        await c.WaitRecord(r => r.Info == "Falha na transferência");
        // The consult call at C stays connected after the failed transfer.
        Assert.Equal(CallState.Connected, await c.Run(() => atC.State));
    }

    [Fact]
    public async Task ConferenceJoinsBothCallsAndSplitTakesItApart()
    {
        string folder = Path.Combine(Path.GetTempPath(), "conf" + Guid.NewGuid().ToString("N"));
        using Phone a = new(5150), b = new(5151, s => s.AutoAnswer = true), c = new(5152, s => { s.AutoAnswer = true; s.RecordingFolder = folder; });
        var first = await a.Run(() => a.Engine.Dial(b.Address));
        await a.Until(() => first!.State == CallState.Connected);
        var second = await a.Run(() => a.Engine.Dial(c.Address));
        await a.Until(() => second!.State == CallState.Connected && first!.OnHold);
        // Conference joins A's two calls and takes the first one off hold.
        await a.Run(() => a.Engine.Conference());
        Assert.True(first!.InConference && second!.InConference && !first.OnHold);
        // B must stop seeing remote hold before speaking, so its audio flows into the mix.
        await b.Until(() => !b.Engine.Calls[0].RemoteHold);
        // a voz de B chega a C pela mistura da conferência
        var atB = b.Engine.Calls[0];
        var atC = c.Engine.Calls[0];
        await c.Run(() => c.Engine.StartRecording(atC));
        // B speaks a 1000 Hz tone while C records; C can only hear it through A's conference mix.
        await Phone.Speak(atB, 1000);
        await c.Run(() => c.Engine.StopRecording(atC));
        Assert.True(Phone.LoudSamples(atC.Audio.RecordingFile!) > 1600);
        // Splitting on the second call leaves the first on hold and the second active.
        await a.Run(() => a.Engine.SplitConference(second));
        Assert.False(first.InConference || second.InConference);
        Assert.True(first.OnHold && !second.OnHold);
    }

    [Theory]
    [InlineData("G722", 5185)]
    [InlineData("PCMA", 5187)]
    [InlineData("PCMU", 5189)]
    public async Task RecordingWritesTheCallAudio(string codec, int port)
    {
        string folder = Path.Combine(Path.GetTempPath(), "rec" + Guid.NewGuid().ToString("N"));
        using Phone a = new(port, s => s.Codecs = new() { codec }), b = new(port + 1, s => s.RecordingFolder = folder);
        var (call, atB) = await Connect(a, b);
        await b.Run(() => b.Engine.StartRecording(atB));
        Assert.True(atB.IsRecording);
        await Phone.Speak(call, 800);
        await b.Run(() => b.Engine.StopRecording(atB));
        // The recording file is written under B's configured folder.
        Assert.StartsWith(folder, atB.Audio.RecordingFile);
        Assert.True(Phone.LoudSamples(atB.Audio.RecordingFile!) > 1600);
    }

    [Fact]
    public async Task MessageArrivesAsMessageReceived()
    {
        using Phone a = new(5160), b = new(5161);
        Assert.True(await a.Run(() => a.Engine.SendMessage(b.Address, "olá, tudo bem?")));
        await b.Until(() => b.Messages.Contains(("u5160", "olá, tudo bem?")));
    }

    [Fact]
    public async Task MessageSummaryNotifySetsVoicemailNew()
    {
        using Phone a = new(5165);
        string xml = Path.Combine(Path.GetTempPath(), "mwi" + Guid.NewGuid().ToString("N") + ".xml");
        // SIPp scenario: one unsolicited message-summary NOTIFY sent to A's port, expecting a 200
        // reply; the body reports 3 new and 7 old voice messages.
        File.WriteAllText(xml, """
            <?xml version="1.0" encoding="UTF-8"?>
            <scenario name="mwi">
              <send><![CDATA[
            NOTIFY sip:u5165@[remote_ip]:[remote_port] SIP/2.0
            Via: SIP/2.0/UDP [local_ip]:[local_port];branch=[branch]
            From: <sip:caixa@[local_ip]:[local_port]>;tag=[call_number]
            To: <sip:u5165@[remote_ip]:[remote_port]>
            Call-ID: [call_id]
            CSeq: 1 NOTIFY
            Event: message-summary
            Subscription-State: active
            Content-Type: application/simple-message-summary
            Content-Length: [len]

            Messages-Waiting: yes
            Voice-Message: 3/7 (1/2)
              ]]></send>
              <recv response="200"/>
            </scenario>
            """);
        // sipp sends once (-m 1) from 5166 to A's address; -timeout_error turns the 20 s timeout
        // into a failing exit code.
        using var sipp = Process.Start(new ProcessStartInfo("sipp",
            $"-sf {xml} -m 1 -p 5166 -i 127.0.0.1 -timeout 20s -timeout_error 127.0.0.1:5165") { UseShellExecute = false, RedirectStandardOutput = true })!;
        // Output is drained so sipp cannot block on a full pipe.
        _ = sipp.StandardOutput.ReadToEndAsync();
        Assert.True(sipp.WaitForExit(30000));
        Assert.Equal(0, sipp.ExitCode);
        await a.Until(() => a.Engine.VoicemailNew == 3);
    }

    [Theory]
    [InlineData("   ")]
    [InlineData("sip:")]
    public async Task DialWithEmptyOrInvalidNumberStartsNothing(string number)
    {
        using Phone a = new(number.Trim().Length == 0 ? 5170 : 5171);
        // Both inputs return null with no call; blank input raises no notice, while "sip:" raises
        // one.
        Assert.Null(await a.Run(() => a.Engine.Dial(number)));
        Assert.Empty(a.Engine.Calls);
        Assert.Equal(number.Trim().Length == 0 ? 0 : 1, a.Notices.Count);
    }

    /// <summary>
    /// Dials B from A and answers on B, then returns both sides' call objects once each reports
    /// Connected.
    /// </summary>
    static async Task<(SipCall call, SipCall incoming)> Connect(Phone a, Phone b)
    {
        var call = await a.Run(() => a.Engine.Dial(b.Address));
        var incoming = await b.WaitCall(CallState.Incoming);
        await b.Run(() => b.Engine.AnswerAsync(incoming));
        await a.Until(() => call!.State == CallState.Connected);
        await b.Until(() => incoming.State == CallState.Connected);
        return (call!, incoming);
    }
}

/// <summary>Um telefone de teste: SipEngine + AudioEngine, com os eventos na sua própria "thread de tela".</summary>
sealed class Phone : IDisposable
{
    /// <summary>
    /// Engine methods run, and engine events are raised, on this loop's thread; Run posts work onto
    /// it.
    /// </summary>
    readonly UiLoop loop = new();
    public readonly SipEngine Engine;
    public readonly AudioEngine Audio = new();
    /// <summary>
    /// Records and transfers are concurrent queues because the test thread reads them while events
    /// enqueue on the loop.
    /// </summary>
    public readonly ConcurrentQueue<CallRecord> Records = new();
    public readonly ConcurrentQueue<TransferRecord> Transfers = new();
    public readonly List<(string, string)> Messages = new();
    public readonly List<string> Notices = new();
    public readonly int Port;
    public readonly AppSettings Settings;
    public string Address => $"u{Port}@127.0.0.1:{Port}";

    public Phone(int port, Action<AppSettings>? setup = null, AccountConfig? account = null)
    {
        Port = port;
        // RTP range from the port: 5100 gets 43000–43009 and 5101 gets 43010–43019, ten ports per
        // phone.
        var s = Settings = new AppSettings { SipPort = port, RtpPortStart = 43000 + (port - 5100) * 10, RtpPortEnd = 43009 + (port - 5100) * 10 };
        // Without an explicit account, a local account named u<port> is used, and that is the
        // number other phones see.
        s.Accounts.Add(account ?? new AccountConfig { Username = "u" + port, DisplayName = "Ramal " + port });
        // setup runs after the defaults, so it can override them before the engine starts.
        setup?.Invoke(s);
        Engine = new SipEngine(Audio, loop);
        Engine.CallEnded += (_, r) => Records.Enqueue(r);
        Engine.TransferRecorded += t => Transfers.Enqueue(t);
        Engine.MessageReceived += (from, text) => Messages.Add((from, text));
        Engine.Notice += Notices.Add;
        // StartAsync runs on the loop, and the constructor blocks until it completes.
        Run(() => Engine.StartAsync(s)).Wait();
    }

    public Task<T> Run<T>(Func<T> f) => loop.Run(f);
    public Task Run(Action f) => loop.Run(() => { f(); return 0; });
    public Task<T> Run<T>(Func<Task<T>> f) => loop.Run(f).Unwrap();
    /// <summary>
    /// The Func&lt;Task&gt; overloads unwrap, so callers await the inner task and not only the
    /// moment it was started.
    /// </summary>
    public Task Run(Func<Task> f) => loop.Run(f).Unwrap();

    /// <summary>Espera a condição (avaliada na thread do telefone).</summary>
    public async Task Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        // The condition is evaluated on the loop so it reads engine state on its own thread; on
        // timeout, the failure message lists current calls and records.
        while (!await Run(condition))
        {
            Assert.True(DateTime.Now < end, "tempo esgotado; chamadas: " + string.Join(", ",
                (await Run(() => Engine.Calls)).Select(c => $"{c.Number} {c.State} {c.Status}")) + "; registros: " +
                string.Join(", ", Records.Select(r => $"{r.Kind} {r.Info}")));
            await Task.Delay(50);
        }
    }

    public async Task<SipCall> WaitCall(CallState state, string? number = null)
    {
        Func<SipCall, bool> match = c => c.State == state && (number == null || c.Number == number);
        await Until(() => Engine.Calls.Any(match));
        return await Run(() => Engine.Calls.First(match));
    }

    public async Task<CallRecord> WaitRecord(Func<CallRecord, bool>? match = null)
    {
        await Until(() => Records.Any(match ?? (_ => true)));
        // Takes the first matching record in arrival order; records stay in the queue, so later
        // waits see them too.
        return Records.First(match ?? (_ => true));
    }

    public async Task<TransferRecord> WaitTransfer()
    {
        await Until(() => !Transfers.IsEmpty);
        return Transfers.First();
    }

    /// <summary>Um segundo de tom no microfone da chamada, quadro a quadro.</summary>
    public static async Task Speak(SipCall call, int hz)
    {
        // One frame of a sine tone at hz with amplitude 12000, written every 20 ms for one second,
        // followed by 300 ms more before returning.
        var tone = Enumerable.Range(0, CallAudio.Frame).Select(i => (short)(12000 * Math.Sin(2 * Math.PI * hz * i / CallAudio.Rate))).ToArray();
        for (var end = DateTime.Now.AddSeconds(1); DateTime.Now < end; await Task.Delay(20))
            call.Audio.WriteMicrophone(tone, tone.Length);
        await Task.Delay(300);
    }

    /// <summary>Amostras com som (não silêncio) num WAV gravado.</summary>
    public static int LoudSamples(string file)
    {
        using var wav = new NAudio.Wave.WaveFileReader(file);
        var bytes = new byte[wav.Length];
        wav.Read(bytes, 0, bytes.Length);
        // Treats the data as 16-bit samples and counts those above 3000 in magnitude.
        return Enumerable.Range(0, bytes.Length / 2).Count(i => Math.Abs(BitConverter.ToInt16(bytes, 2 * i)) > 3000);
    }

    public void Dispose()
    {
        // Engine disposal runs on its loop with at most a 5 s wait, then the audio and the loop
        // are shut down.
        Run(() => Engine.Dispose()).Wait(5000);
        Audio.Dispose();
        loop.Dispose();
    }
}

/// <summary>Contexto de sincronização de uma thread só, como o da tela.</summary>
sealed class UiLoop : SynchronizationContext, IDisposable
{
    /// <summary>
    /// Queue of posted callbacks, consumed by one background thread.
    /// </summary>
    readonly BlockingCollection<(SendOrPostCallback, object?)> queue = new();

    public UiLoop()
    {
        new Thread(() =>
        {
            // The thread installs this context as its own, so awaits in engine code resume here;
            // exceptions from callbacks are swallowed and the loop goes on.
            SetSynchronizationContext(this);
            foreach (var (d, state) in queue.GetConsumingEnumerable())
                try { d(state); } catch { }
        }) { IsBackground = true }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        // Posts made after Dispose are dropped.
        if (!queue.IsAddingCompleted) queue.Add((d, state));
    }

    public Task<T> Run<T>(Func<T> f)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running on the loop thread
        // inside SetResult.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ => { try { done.SetResult(f()); } catch (Exception ex) { done.SetException(ex); } }, null);
        return done.Task;
    }

    /// <summary>
    /// Ends the consuming enumeration once the queued items drain, so the loop thread exits.
    /// </summary>
    public void Dispose() => queue.CompleteAdding();
}

/// <summary>As classes de teste que usam o kamailio (porta fixa, ramais 201-203) rodam nesta coleção, uma de cada vez.</summary>
[CollectionDefinition("kamailio")]
public class PbxCollection : ICollectionFixture<Pbx> { }

/// <summary>O kamailio de stubs/kamailio, numa pasta própria, parado no fim.</summary>
public sealed class Pbx : IDisposable
{
    /// <summary>
    /// Fixed PBX port; the TLS account above registers on Port + 1.
    /// </summary>
    public const int Port = 5080;
    readonly string dir = Path.Combine(Path.GetTempPath(), "kamailio-" + Guid.NewGuid().ToString("N"));

    public Pbx()
    {
        // Walks up from the output folder until it finds the one containing
        // stubs/kamailio/start.sh.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "kamailio", "start.sh"))) root = root.Parent!;
        // Runs the script with -b and this fixture's temp folder, waiting up to 30 s; Dispose
        // reads the pid file from that folder.
        using var start = Process.Start(new ProcessStartInfo("sh", $"{root.FullName}/stubs/kamailio/start.sh -b {dir}") { UseShellExecute = false })!;
        start.WaitForExit(30000);
    }

    public void Dispose()
    {
        string pid = Path.Combine(dir, "kamailio.pid");
        // Kills the PBX by the pid in its folder, if the file exists.
        if (File.Exists(pid)) Process.Start("kill", File.ReadAllText(pid).Trim())!.WaitForExit(5000);
    }
}
