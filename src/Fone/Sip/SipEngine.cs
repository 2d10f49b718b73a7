/*
 * Runs one SIP account on a SIPSorcery transport: it registers, accepts and places calls, and
 * handles hold, transfers, a local conference, recording, DTMF, instant messages and voicemail
 * notices. StartAsync calls Stop to close any earlier session, opens the channels and resolves a
 * public address and an outbound proxy, then registers unless the account is local. Requests and
 * user-agent events arrive on library threads and are queued through Post onto the UI
 * SynchronizationContext, where the calls list, call states and all events are changed. End is the
 * only place a call leaves the list; it releases its audio, media and user agent and raises
 * CallEnded with a CallRecord. A generation counter lets async start work that a later Start or
 * Stop has overtaken stop quietly, and UpdateTones recomputes ringback, ringtone and call-waiting
 * beep after each state change.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using IxleRix.Fone.Audio;
using IxleRix.Fone.Core;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace IxleRix.Fone.Sip;

/// <summary>
/// Status exposed through RegState with a matching RegText. Local means no registrar is contacted,
/// because there is no account or the account is local. Desconectado is the starting value.
/// </summary>
public enum RegState { Desconectado, Registering, Online, Offline, Error, Local }

/// <summary>
/// The calls list has no lock. Transport and timer callbacks reach it only through Post, so public
/// members are expected to run on the same UI context.
/// </summary>
public sealed class SipEngine : IDisposable
{
    /// <summary>
    /// Shared audio engine: each connected call's CallAudio is registered with it, and it also
    /// plays the ringback, busy, call-waiting and local DTMF tones.
    /// </summary>
    private readonly AudioEngine audio;
    private readonly SynchronizationContext ui;
    /// <summary>
    /// Incoming-call ringtone player, separate from the engine tones; UpdateTones starts it on the
    /// device named in settings.
    /// </summary>
    private readonly RingPlayer ring = new();
    /// <summary>
    /// Live calls only. A call is added when it starts ringing or dialing and removed in End.
    /// </summary>
    private readonly List<SipCall> calls = new();

    /// <summary>
    /// Null is treated like a local account: no registration, and bare user URIs.
    /// </summary>
    private AccountConfig? account;
    private AppSettings settings = new();
    private SIPTransport? transport;
    private SIPRegistrationUserAgent? registration;
    private SIPEndPoint? outboundProxy;
    /// <summary>
    /// Set from account.Transport in StartAsync. It picks the extra channel, the ;transport suffix
    /// and the default port used by ResolveEndPoint.
    /// </summary>
    private SIPProtocolsEnum protocol = SIPProtocolsEnum.udp;
    /// <summary>
    /// Static PublicAddress or a STUN result, else null; passed to Answer and to call descriptors
    /// as the address to advertise.
    /// </summary>
    private IPAddress? publicIp;
    /// <summary>
    /// Keep-alive timer and the endpoint pair taken from the last successful registration response.
    /// </summary>
    private Timer? keepAlive;
    private SIPEndPoint? keepAliveLocal, keepAliveRemote;
    /// <summary>
    /// Bumped by Stop and StartAsync; async work captures it and gives up when it no longer
    /// matches.
    /// </summary>
    private int generation;
    /// <summary>
    /// Completes once the previous transport has been shut down; StartAsync awaits it before
    /// binding the same SIP port again.
    /// </summary>
    private Task stopped = Task.CompletedTask;

    /// <summary>
    /// Returns a copy, so callers can enumerate while calls are added or removed.
    /// </summary>
    public IReadOnlyList<SipCall> Calls => calls.ToList();
    public event Action? RegistrationChanged;
    public event Action? CallsChanged;
    public event Action<SipCall>? IncomingCall;
    public event Action<SipCall?, CallRecord>? CallEnded;
    public event Action<string, string>? MessageReceived;
    public event Action<string>? Notice;
    public event Action? VoicemailChanged;
    public event Action<IxleRix.Fone.Core.TransferRecord>? TransferRecorded;
    /// <summary>
    /// Empty with no account, "local" for a local account, otherwise the trimmed username joined to
    /// EffectiveDomain with @. Stamped on every call and transfer record.
    /// </summary>
    public string AccountId => account == null ? "" : !account.IsLocal ? account.Username.Trim() + "@" + account.EffectiveDomain : "local";
    /// <summary>
    /// Raises TransferRecorded with the call's id, number and name plus the transfer outcome.
    /// </summary>
    private void RecordTransfer(SipCall call, IxleRix.Fone.Core.TransferKind kind, string target, bool ok, string info)
        => TransferRecorded?.Invoke(new IxleRix.Fone.Core.TransferRecord
        {
            CallId = call.Uid, Account = AccountId, Kind = kind,
            Number = call.Number, Name = call.Name, Target = target, Success = ok, Info = info,
        });

    public RegState RegState { get; private set; } = RegState.Desconectado;
    public string RegText { get; private set; } = "Desconectado";
    public AccountConfig? Account => account;
    public int VoicemailNew { get; private set; }
    /// <summary>Resolve um número para o nome do contato (PBX / telefone).</summary>
    public Func<string, string?>? ResolveName { get; set; }
    /// <summary>
    /// When true, HandleIncoming rejects new calls with 480 before any forwarding rule is checked.
    /// </summary>
    public bool ForaDeEscala { get; set; }

    /// <summary>
    /// ui is the context Post queues onto. All call-state changes run there.
    /// </summary>
    public SipEngine(AudioEngine audio, SynchronizationContext ui)
    {
        this.audio = audio;
        this.ui = ui;
    }

    /// <summary>
    /// Exceptions thrown by the queued action are logged instead of reaching the synchronization
    /// context.
    /// </summary>
    private void Post(Action a) => ui.Post(_ => { try { a(); } catch (Exception ex) { Log("ERRO: " + ex); } }, null);

    /// <summary>
    /// Swaps settings only; port, transport and trace changes take effect on the next StartAsync.
    /// </summary>
    public void UpdateSettings(AppSettings s) => settings = s;

    /// <summary>
    /// Ordered restart: stop, pick protocol, wait for the old port, open channels, then resolve the
    /// public IP and proxy, and register.
    /// </summary>
    public async Task StartAsync(AppSettings s)
    {
        // Stop increments generation, so the value captured next is newer than any start still in
        // flight.
        Stop();
        int gen = ++generation;
        settings = s;
        account = s.Account;
        // Case-insensitive match; a null or unrecognised transport falls back to UDP.
        protocol = account?.Transport?.ToUpperInvariant() switch
        {
            "TCP" => SIPProtocolsEnum.tcp,
            "TLS" => SIPProtocolsEnum.tls,
            _ => SIPProtocolsEnum.udp
        };
        // a mesma porta SIP só depois que o transporte anterior fechou (senão ele perde as respostas do cancelamento do registro)
        await stopped;
        // A Stop or another StartAsync during the wait makes this attempt abandon before touching
        // the transport.
        if (gen != generation) return;
        transport = new SIPTransport();
        try
        {
            // UDP is always opened, even when TCP or TLS is chosen; the stream channel shares the
            // same port number.
            transport.AddSIPChannel(new SIPUDPChannel(new IPEndPoint(IPAddress.Any, s.SipPort)));
            if (protocol == SIPProtocolsEnum.tcp)
                transport.AddSIPChannel(new SIPTCPChannel(new IPEndPoint(IPAddress.Any, s.SipPort)));
            // The TLS channel checks server certificates through ValidateCertificate.
            if (protocol == SIPProtocolsEnum.tls)
                transport.AddSIPChannel(new SIPTLSChannel(new IPEndPoint(IPAddress.Any, s.SipPort), false, ValidateCertificate));
        }
        catch (Exception ex)
        {
            // A failed bind leaves the state at Error and no registration is attempted.
            SetReg(RegState.Error, $"Não foi possível abrir a porta SIP {s.SipPort}: {ex.Message}");
            return;
        }
        transport.SIPTransportRequestReceived += OnTransportRequest;
        // Trace handlers attach only here. Turning logging on later records Log calls but not SIP
        // traffic until the next StartAsync.
        if (s.EnableLog) EnableTrace(transport);

        // Local mode: the transport listens and can dial user@IP, but nothing registers.
        if (account == null || account.IsLocal)
        {
            SetReg(RegState.Local, "Conta local — ligue para usuario@IP");
            return;
        }

        SetReg(RegState.Registering, "Registrando...");
        try
        {
            publicIp = null;
            // A literal IP in PublicAddress takes priority over STUN.
            if (IPAddress.TryParse(account.PublicAddress.Trim(), out var staticIp))
                publicIp = staticIp;
            else if (!string.IsNullOrWhiteSpace(account.StunServer))
            {
                string stun = account.StunServer.Trim();
                // The blocking STUN query runs on the thread pool; any error yields null, and
                // registration continues without a public IP.
                publicIp = await Task.Run(() =>
                {
                    try
                    {
                        var p = stun.Split(':');
                        // "host:3479" queries port 3479. A missing or non-numeric port falls back
                        // to 3478.
                        return STUNClient.GetPublicIPAddress(p[0], p.Length > 1 && int.TryParse(p[1], out int sp) ? sp : 3478);
                    }
                    catch { return null; }
                });
                Log("STUN: IP público = " + publicIp);
            }

            // An explicit Proxy wins. Otherwise Server becomes the proxy only when its host
            // differs from EffectiveDomain, ignoring ports, so a registrar named like the domain
            // gets no proxy.
            string? proxyHostPort = !string.IsNullOrWhiteSpace(account.Proxy)
                ? account.Proxy
                : (!SameHost(account.EffectiveDomain, account.Server) ? account.Server : null);
            // DNS failures throw into the catch below and set the state to Error.
            outboundProxy = proxyHostPort != null ? await ResolveEndPoint(proxyHostPort) : null;
        }
        catch (Exception ex)
        {
            // A failure in an attempt that has been overtaken is not reported.
            if (gen != generation) return;
            SetReg(RegState.Error, "Erro: " + ex.Message);
            return;
        }
        if (gen != generation) return;
        Register();
    }

    /// <summary>
    /// Certificates without policy errors pass. Others are logged and accepted only when the
    /// account sets TlsIgnoreCertErrors.
    /// </summary>
    private bool ValidateCertificate(object? sender, X509Certificate? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        Log("Certificado TLS com problemas: " + errors);
        return account?.TlsIgnoreCertErrors == true;
    }

    /// <summary>
    /// Plain text comparison of the part before the first colon, case-insensitive; no DNS lookup.
    /// </summary>
    private static bool SameHost(string a, string b)
        => string.Equals(a.Split(':')[0].Trim(), b.Split(':')[0].Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Suffix appended to the registrar and to built URIs; empty for UDP.
    /// </summary>
    private string TransportParam => protocol switch
    {
        SIPProtocolsEnum.tcp => ";transport=tcp",
        SIPProtocolsEnum.tls => ";transport=tls",
        _ => ""
    };

    /// <summary>
    /// Accepts forms like "sip:host:5080;lr": the scheme and anything after ';' are dropped and the
    /// port after the last colon is used. Without a port, 5061 is used for TLS and 5060 otherwise.
    /// Names are resolved preferring IPv4; an empty lookup result makes First throw.
    /// </summary>
    private async Task<SIPEndPoint> ResolveEndPoint(string hostPort)
    {
        hostPort = hostPort.Trim();
        if (hostPort.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            hostPort = hostPort[4..];
        hostPort = hostPort.Split(';')[0];
        string host = hostPort;
        int port = protocol == SIPProtocolsEnum.tls ? 5061 : 5060;
        int colon = hostPort.LastIndexOf(':');
        // colon > 0 keeps a leading colon from being read as a port separator.
        if (colon > 0 && int.TryParse(hostPort[(colon + 1)..], out int p))
        {
            host = hostPort[..colon];
            port = p;
        }
        if (!IPAddress.TryParse(host, out var ip))
        {
            var addrs = await Dns.GetHostAddressesAsync(host);
            ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs.First();
        }
        return new SIPEndPoint(protocol, ip, port);
    }

    /// <summary>
    /// Builds the address of record user@EffectiveDomain and a contact URI carrying only the user,
    /// then registers at Server plus the transport suffix, refreshing at least every 60 s.
    /// </summary>
    private void Register()
    {
        if (transport == null || account == null) return;
        var acc = account;
        var addressOfRecord = SIPURI.ParseSIPURIRelaxed(acc.Username.Trim() + "@" + acc.EffectiveDomain);
        var contactUri = new SIPURI(SIPSchemesEnum.sip, IPAddress.Any, 0) { User = acc.Username.Trim() };
        if (protocol != SIPProtocolsEnum.udp) contactUri.Protocol = protocol;
        string registrar = acc.Server.Trim() + TransportParam;
        int expiry = Math.Max(60, acc.RegisterRefresh);
        registration = new SIPRegistrationUserAgent(transport, outboundProxy, addressOfRecord,
            acc.EffectiveLogin, acc.Password, null, registrar, contactUri,
            expiry, new[] { "User-Agent: RalvimexSip Domain/1.0" }, 60, 300, 3, true);
        // Each handler compares against this captured agent, so events from an agent replaced or
        // cleared by Stop are ignored.
        var reg = registration;
        registration.RegistrationSuccessful += (uri, resp) => Post(() =>
        {
            if (reg != registration) return;
            SetReg(RegState.Online, "Online — " + acc.Username + "@" + acc.EffectiveDomain);
            // The successful response supplies the local and remote endpoints the keep-alive pings
            // reuse.
            StartKeepAlive(resp);
        });
        registration.RegistrationTemporaryFailure += (uri, resp, err) => Post(() =>
        {
            if (reg != registration) return;
            SetReg(RegState.Error, "Falha temporária: " + DescribeFailure(resp, err) + " (tentando novamente)");
        });
        registration.RegistrationFailed += (uri, resp, err) => Post(() =>
        {
            if (reg != registration) return;
            SetReg(RegState.Error, "Erro de registro: " + DescribeFailure(resp, err));
        });
        registration.RegistrationRemoved += (uri, resp) => Post(() =>
        {
            if (reg != registration) return;
            SetReg(RegState.Offline, "Registro removido");
        });
        registration.Start();
    }

    /// <summary>
    /// Restarts on every successful registration. With KeepAlive 25 it sends a raw double CRLF
    /// every 25000 ms over the same endpoint pair as the registration. A zero value, missing
    /// response or missing endpoint leaves it off.
    /// </summary>
    private void StartKeepAlive(SIPResponse? resp)
    {
        keepAlive?.Dispose();
        keepAlive = null;
        if (resp == null || account == null || account.KeepAlive <= 0) return;
        keepAliveLocal = resp.LocalSIPEndPoint;
        keepAliveRemote = resp.RemoteSIPEndPoint;
        if (keepAliveLocal == null || keepAliveRemote == null) return;
        var t = transport;
        byte[] crlf = System.Text.Encoding.ASCII.GetBytes("\r\n\r\n");
        int dueMs = account.KeepAlive * 1000;
        // Send errors are swallowed; the timer keeps the transport it captured, and Stop disposes
        // the timer.
        keepAlive = new Timer(_ => { try { _ = t?.SendRawAsync(keepAliveLocal, keepAliveRemote, crlf); } catch { } },
            null, dueMs, dueMs);
    }

    /// <summary>
    /// Updates both properties before notifying, so RegistrationChanged handlers see a consistent
    /// pair.
    /// </summary>
    private void SetReg(RegState state, string text)
    {
        RegState = state;
        RegText = text;
        Log("Registro: " + text);
        RegistrationChanged?.Invoke();
    }

    /// <summary>
    /// Turns a failure into display text: a 407 response gives "407 usuário ou senha incorretos".
    /// Without a response, timeout wording becomes "servidor não respondeu", other text passes
    /// through, and blank text gives "sem resposta do servidor".
    /// </summary>
    private static string DescribeFailure(SIPResponse? resp, string err)
    {
        if (resp != null)
        {
            string reason = resp.StatusCode switch
            {
                401 or 407 => "usuário ou senha incorretos",
                403 => "acesso negado (proibido)",
                404 => "usuário não encontrado",
                408 => "tempo esgotado",
                503 => "serviço indisponível",
                486 => "ocupado",
                _ => resp.ReasonPhrase
            };
            return $"{resp.StatusCode} {reason}";
        }
        if (!string.IsNullOrWhiteSpace(err))
            return err.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
                   err.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                ? "servidor não respondeu"
                : err;
        return "sem resposta do servidor";
    }

    /// <summary>
    /// Order matters: bump generation first so pending starts abort, end every call, then stop
    /// keep-alive and registration before the transport.
    /// </summary>
    public void Stop()
    {
        generation++;
        // Iterates a copy because Hangup reaches End, which removes from calls.
        foreach (var c in calls.ToList()) Hangup(c, "Encerrada");
        keepAlive?.Dispose();
        keepAlive = null;
        // The registration agent is stopped and cleared so its late events fail the reg !=
        // registration check.
        try { registration?.Stop(true); } catch { }
        registration = null;
        if (transport != null)
        {
            var t = transport;
            transport = null;
            t.SIPTransportRequestReceived -= OnTransportRequest;
            // Shutdown is delayed 800 ms so replies to the unregistration can still arrive.
            // StartAsync awaits this task before rebinding the port.
            stopped = Task.Delay(800).ContinueWith(_ => { try { t.Shutdown(); } catch { } });
        }
        ring.Stop();
        // A Stop before anything started raises no RegistrationChanged.
        if (RegState != RegState.Desconectado) SetReg(RegState.Offline, "Desconectado");
    }

    public void Dispose()
    {
        // Stop ends calls and schedules the transport shutdown before the ringtone player is
        // released.
        Stop();
        ring.Dispose();
    }

    // ---------- Entrada de mensagens ----------
    private Task OnTransportRequest(SIPEndPoint localEP, SIPEndPoint remoteEP, SIPRequest req)
    {
        try
        {
            // Requests with a To tag belong to existing dialogs and are left to the calls' user
            // agents. After Stop, transport is null and everything is ignored.
            if (req.Header.To?.ToTag != null || transport == null)
                return Task.CompletedTask;
            var t = transport;
            switch (req.Method)
            {
                // The user agent is created and the INVITE accepted on the transport thread. The
                // decision to ring, reject or forward is made in the posted handler.
                case SIPMethodsEnum.INVITE:
                    // An INVITE with Replaces is an attended transfer aimed at one of our calls.
                    if (!string.IsNullOrEmpty(req.Header.Replaces))
                    {
                        var rep = new SIPUserAgent(t, outboundProxy, false);
                        var repUas = rep.AcceptCall(req);
                        Post(() => HandleReplaces(rep, repUas, req));
                    }
                    else
                    {
                        var ua = new SIPUserAgent(t, outboundProxy, false);
                        var uas = ua.AcceptCall(req);
                        Post(() => HandleIncoming(ua, uas, req));
                    }
                    break;
                // OPTIONS is answered with 200.
                case SIPMethodsEnum.OPTIONS:
                    t.SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null));
                    break;
                // 200 goes out before the text is raised; the sender is the From user, else its
                // host, else "?".
                case SIPMethodsEnum.MESSAGE:
                    t.SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null));
                    string from = req.Header.From?.FromURI?.User ?? req.Header.From?.FromURI?.Host ?? "?";
                    string body = req.Body ?? "";
                    Post(() => MessageReceived?.Invoke(from, body));
                    break;
                // Every NOTIFY gets 200. Only a message-summary event body is parsed, as a
                // voicemail indicator.
                case SIPMethodsEnum.NOTIFY:
                    t.SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null));
                    if (req.Header.Event?.Contains("message-summary", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        string mwi = req.Body ?? "";
                        Post(() => ParseMwi(mwi));
                    }
                    break;
                case SIPMethodsEnum.ACK:
                    break; // confirmação final: não responde
                // Out-of-dialog BYE and CANCEL get no response here.
                case SIPMethodsEnum.BYE:
                case SIPMethodsEnum.CANCEL:
                    break;
                // Any other method gets 405.
                default:
                    t.SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.MethodNotAllowed, null));
                    break;
            }
        }
        catch (Exception ex) { Log("Erro ao processar requisição: " + ex.Message); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads a message-summary body. "Messages-Waiting: yes" then "Voice-Message: 2/8" gives 2, the
    /// count before the slash. A lone "Messages-Waiting: yes" gives 1. A Voice-Message line that
    /// does not parse sets 0, since TryParse writes 0.
    /// </summary>
    private void ParseMwi(string body)
    {
        int n = 0;
        foreach (var line in body.Split('\n'))
        {
            if (line.StartsWith("Voice-Message:", StringComparison.OrdinalIgnoreCase))
                int.TryParse(line[14..].Trim().Split('/')[0], out n);
            else if (line.StartsWith("Messages-Waiting:", StringComparison.OrdinalIgnoreCase)
                     && line.Contains("yes", StringComparison.OrdinalIgnoreCase) && n == 0)
                n = 1;
        }
        // The count is replaced, not added, and the event fires even when it did not change.
        VoicemailNew = n;
        VoicemailChanged?.Invoke();
    }

    /// <summary>
    /// Checks in order: DenyIncoming (603), ForaDeEscala (480), ForwardMode "Sempre" (302), then
    /// busy or do-not-disturb (302 if "Ocupado", else 486). Only a call passing all of them rings.
    /// The display name is the From name unless ResolveName returns non-empty text.
    /// </summary>
    private void HandleIncoming(SIPUserAgent ua, SIPServerUserAgent uas, SIPRequest req)
    {
        string number = req.Header.From?.FromURI?.User ?? req.Header.From?.FromURI?.Host ?? "desconhecido";
        string name = req.Header.From?.FromName?.Trim('"', ' ') ?? "";
        string? resolved = ResolveName?.Invoke(number);
        if (!string.IsNullOrEmpty(resolved)) name = resolved;

        if (settings.DenyIncoming)
        {
            uas.Reject(SIPResponseStatusCodesEnum.Decline, null);
            ua.Dispose();
            // Calls refused before ringing are never in the list, so CallEnded gets a null call
            // and a record built here.
            CallEnded?.Invoke(null, new CallRecord { Kind = CallKind.Rejected, Number = number, Name = name, Time = DateTime.Now, Info = "Bloqueada", Account = AccountId });
            return;
        }
        if (ForaDeEscala)
        {
            uas.Reject(SIPResponseStatusCodesEnum.TemporarilyUnavailable, null);
            ua.Dispose();
            CallEnded?.Invoke(null, new CallRecord { Kind = CallKind.OutOfSchedule, Number = number, Name = name, Time = DateTime.Now, Info = "Fora da escala de ligações", Account = AccountId });
            return;
        }
        if (settings.ForwardMode == "Sempre" && !string.IsNullOrWhiteSpace(settings.ForwardNumber))
        {
            Forward(uas, ua);
            OnMissed(uas, number, name, "Encaminhada para " + settings.ForwardNumber);
            return;
        }
        // Busy counts any listed call not yet Ended, but it only rejects when SingleCallMode is
        // on; otherwise the new call rings as call waiting.
        bool busy = calls.Any(c => c.State != CallState.Ended);
        if (settings.DoNotDisturb || (busy && settings.SingleCallMode))
        {
            if (settings.ForwardMode == "Ocupado" && !string.IsNullOrWhiteSpace(settings.ForwardNumber))
            {
                Forward(uas, ua);
                OnMissed(uas, number, name, "Encaminhada (ocupado) para " + settings.ForwardNumber);
            }
            else
            {
                uas.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
                ua.Dispose();
                // Do-not-disturb is recorded as Missed, a real busy as Busy.
                CallEnded?.Invoke(null, new CallRecord { Kind = settings.DoNotDisturb ? CallKind.Missed : CallKind.Busy, Number = number, Name = name, Time = DateTime.Now, Info = settings.DoNotDisturb ? "Não perturbe" : "Ocupado", Account = AccountId });
            }
            return;
        }

        // Media is not created yet; AnswerAsync builds it when the user answers.
        var call = new SipCall
        {
            UA = ua,
            Uas = uas,
            Audio = new CallAudio(settings.Codecs),
            Incoming = true,
            Number = number,
            Name = name,
            State = CallState.Incoming,
            Status = "Chamada recebida"
        };
        HookCall(call);
        // The caller's CANCEL ends the ringing call as Missed.
        uas.CallCancelled += (a, b) => Post(() => End(call, "Chamada perdida", CallKind.Missed));
        // Sends 180 Ringing; a failure here is ignored and the call still rings locally.
        try { uas.Progress(SIPResponseStatusCodesEnum.Ringing, null, null, null, null); } catch { }
        calls.Add(call);
        UpdateTones();
        CallsChanged?.Invoke();
        IncomingCall?.Invoke(call);

        // Waits AutoAnswerDelay seconds, negatives treated as 0, and answers only if the call is
        // still ringing.
        if (settings.AutoAnswer)
            _ = Task.Delay(Math.Max(0, settings.AutoAnswerDelay) * 1000)
                .ContinueWith(_ => Post(() => { if (call.State == CallState.Incoming) _ = AnswerAsync(call); }));
        // No-answer forwarding waits at least 5 s: ForwardNoAnswerSeconds 3 still waits 5. It
        // fires only if nobody answered, rejected or cancelled meanwhile.
        if (settings.ForwardMode == "SemResposta" && !string.IsNullOrWhiteSpace(settings.ForwardNumber))
            _ = Task.Delay(Math.Max(5, settings.ForwardNoAnswerSeconds) * 1000)
                .ContinueWith(_ => Post(() =>
                {
                    if (call.State != CallState.Incoming) return;
                    // null is passed because End disposes the call's user agent itself.
                    Forward(uas, null);
                    End(call, "Encaminhada para " + settings.ForwardNumber, CallKind.Missed);
                }));
    }

    /// <summary>
    /// Redirects with 302 and a Contact built from ForwardNumber. If building or sending fails, it
    /// rejects with 480. disposeUa is null when a SipCall still owns the agent.
    /// </summary>
    private void Forward(SIPServerUserAgent uas, SIPUserAgent? disposeUa)
    {
        try
        {
            var target = SIPURI.ParseSIPURIRelaxed(BuildUri(settings.ForwardNumber));
            uas.Redirect(SIPResponseStatusCodesEnum.MovedTemporarily, target);
        }
        catch (Exception ex)
        {
            Log("Falha ao encaminhar: " + ex.Message);
            uas.Reject(SIPResponseStatusCodesEnum.TemporarilyUnavailable, null);
        }
        disposeUa?.Dispose();
    }

    /// <summary>Recebe uma chamada transferida por atendida (INVITE com Replaces): substitui a chamada original.</summary>
    private async void HandleReplaces(SIPUserAgent ua, SIPServerUserAgent uas, SIPRequest req)
    {
        // Header shape: call-id;to-tag=...;from-tag=... The to-tag must equal our local tag and
        // the from-tag our remote tag for the dialog to match.
        var parts = req.Header.Replaces.Split(';');
        string callId = parts[0].Trim();
        string? toTag = ReplacesParam(parts, "to-tag");
        string? fromTag = ReplacesParam(parts, "from-tag");
        // Missing tags mean no candidate, so the INVITE is rejected with 481.
        var replaced = toTag == null || fromTag == null ? null : calls.FirstOrDefault(c =>
            c.UA.Dialogue is { } d &&
            string.Equals(d.CallId, callId, StringComparison.Ordinal) &&
            string.Equals(d.LocalTag, toTag, StringComparison.Ordinal) &&
            string.Equals(d.RemoteTag, fromTag, StringComparison.Ordinal));
        if (replaced == null)
        {
            uas.Reject(SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null);
            ua.Dispose();
            return;
        }
        string number = req.Header.From?.FromURI?.User ?? req.Header.From?.FromURI?.Host ?? "";
        // A null ResolveName result falls back to the From display name; an empty one does not.
        var call = new SipCall
        {
            UA = ua, Uas = uas, Audio = new CallAudio(settings.Codecs),
            Incoming = true, Number = number,
            Name = ResolveName?.Invoke(req.Header.From?.FromURI?.User ?? "") ?? req.Header.From?.FromName?.Trim('"') ?? "",
            State = CallState.Connecting, Status = "Transferida",
        };
        HookCall(call);
        calls.Add(call);
        CallsChanged?.Invoke();
        bool ok;
        try
        {
            call.Media = CreateMedia(call);
            // On success the new call is connected before the replaced one is hung up. On failure
            // the new call ends and the original is left as it was.
            ok = await ua.Answer(uas, call.Media, publicIp);
        }
        catch (Exception ex) { Log("Falha ao atender a transferência: " + ex.Message); ok = false; }
        // a chamada original só cai quando a nova a substituiu de fato
        if (ok) { OnConnected(call); Hangup(replaced, "Substituída por transferência"); }
        else End(call, "Falha na transferência", CallKind.Incoming);
    }

    /// <summary>
    /// Skips the call-id segment and returns the first name=value whose name matches
    /// case-insensitively, trimmed; otherwise null.
    /// </summary>
    private static string? ReplacesParam(string[] parts, string name)
    {
        foreach (var p in parts.Skip(1))
        {
            var kv = p.Split('=', 2);
            if (kv.Length == 2 && string.Equals(kv[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
                return kv[1].Trim();
        }
        return null;
    }

    // ---------- Saída ----------
    public string BuildUri(string input)
    {
        // Full sip:/sips: URIs pass unchanged. tel: and callto: prefixes are removed. Input with @
        // becomes sip:input plus the transport suffix unless it already has parameters. In local
        // mode the result is just sip:input.
        string s = input.Trim();
        if (s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            return s;
        if (s.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) s = s[4..];
        if (s.StartsWith("callto:", StringComparison.OrdinalIgnoreCase)) s = s[7..].TrimStart('/');
        if (s.Contains('@')) return "sip:" + s + (s.Contains(';') ? "" : TransportParam);
        if (account == null || account.IsLocal) return "sip:" + s;
        // Only pure dial strings lose formatting: "+1 (23) 45-6" becomes "+123456". Alphanumeric
        // users are kept as typed.
        if (s.All(ch => char.IsDigit(ch) || " -().+*#".Contains(ch)))
            s = new string(s.Where(ch => char.IsDigit(ch) || ch == '+' || ch == '*' || ch == '#').ToArray());
        // DialingPrefix goes before every non-@ target, giving e.g. sip:9123@domain;transport=tcp
        // with prefix "9".
        s = account.DialingPrefix.Trim() + s;
        return $"sip:{s}@{account.EffectiveDomain}{TransportParam}";
    }

    private string FromHeader()
    {
        // Local mode uses the first non-loopback IPv4 address of this host, or loopback, with a
        // built-in user when Username is empty.
        if (account == null || account.IsLocal)
        {
            var addr = Dns.GetHostAddresses(Dns.GetHostName())
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            string user = string.IsNullOrEmpty(account?.Username) ? "dimisip" : account.Username;
            return $"\"{account?.DisplayName}\" <sip:{user}@{addr ?? IPAddress.Loopback}>";
        }
        // HideCallerId replaces the whole identity with the anonymous URI; Dial also adds Privacy:
        // id.
        if (account.HideCallerId)
            return "\"Anonymous\" <sip:anonymous@anonymous.invalid>";
        // Quotes are stripped from the display name so it can be wrapped in quotes.
        string disp = string.IsNullOrWhiteSpace(account.DisplayName) ? "" : "\"" + account.DisplayName.Replace("\"", "") + "\" ";
        return $"{disp}<sip:{account.Username.Trim()}@{account.EffectiveDomain}>";
    }

    /// <summary>
    /// The call's CallAudio is both audio source and sink. SRTP by SDP crypto negotiation is used
    /// only when MediaEncryption is exactly "SRTP".
    /// </summary>
    private SIPSorcery.Media.VoIPMediaSession CreateMedia(SipCall call)
    {
        var cfg = new SIPSorcery.Media.VoIPMediaSessionConfig
        {
            MediaEndPoint = new MediaEndPoints { AudioSource = call.Audio, AudioSink = call.Audio },
            RtpSecureMediaOption = account?.MediaEncryption == "SRTP"
                ? RtpSecureMediaOptionEnum.SdpCryptoNegotiation
                : RtpSecureMediaOptionEnum.None
        };
        // A port range applies only when start is positive and end is greater; otherwise the
        // library picks ports.
        if (settings.RtpPortStart > 0 && settings.RtpPortEnd > settings.RtpPortStart)
            cfg.RtpPortRange = new SIPSorcery.Sys.PortRange(settings.RtpPortStart, settings.RtpPortEnd);
        var media = new SIPSorcery.Media.VoIPMediaSession(cfg);
        // RTP is accepted from any remote address, not only the one in the SDP.
        media.AcceptRtpFromAny = true;
        return media;
    }

    /// <summary>Inicia uma chamada. Se consultOf for informado, é a chamada de consulta da transferência.</summary>
    public SipCall? Dial(string number, SipCall? consultOf = null)
    {
        // Blank input is ignored without a notice.
        number = number.Trim();
        if (number.Length == 0) return null;
        if (transport == null)
        {
            Notice?.Invoke("O telefone não está conectado. Verifique a conta.");
            return null;
        }
        string uri;
        // A URI that BuildUri produces but SIPURI cannot parse is reported the same way as a
        // thrown error.
        try { uri = BuildUri(number); if (!SIPURI.TryParse(uri, out _)) throw new FormatException(); }
        catch { Notice?.Invoke("Número ou endereço inválido: " + number); return null; }

        // SingleCallMode ends every other call, except for a consultation, whose original
        // StartConsult has already held. Otherwise active, non-conference calls are held.
        if (settings.SingleCallMode && consultOf == null)
            foreach (var c in calls.ToList()) Hangup(c, "Encerrada");
        else
            foreach (var c in calls.Where(c => c.State == CallState.Connected && !c.OnHold && !c.InConference).ToList())
                SetHold(c, true);
        var ua = new SIPUserAgent(transport, outboundProxy, false);
        var call = new SipCall
        {
            UA = ua,
            Audio = new CallAudio(settings.Codecs),
            Incoming = false,
            Number = number,
            Name = ResolveName?.Invoke(number) ?? "",
            State = CallState.Calling,
            Status = "Chamando...",
            ConsultOf = consultOf
        };
        HookCall(call);
        // Media must exist before Call so the offer SDP can be built from it.
        call.Media = CreateMedia(call);
        var headers = new List<string> { "User-Agent: RalvimexSip Domain/1.0" };
        if (account?.HideCallerId == true) headers.Add("Privacy: id");
        // Auth user, From header and public IP mirror the registration account; the same URI is
        // used as To.
        var cd = new SIPCallDescriptor(account?.Username.Trim() ?? "", account?.Password ?? "", uri, FromHeader(),
            uri, null, headers, account?.EffectiveLogin, SIPCallDirection.Out, SDP.SDP_MIME_CONTENT_TYPE, null, publicIp);
        // The call is listed before RunOutgoing starts so the UI shows it while dialing.
        calls.Add(call);
        CallsChanged?.Invoke();
        _ = RunOutgoing(call, cd);
        return call;
    }

    /// <summary>
    /// Call completes when the far end answers or the attempt fails; an exception's message becomes
    /// the status. The posted result is dropped if the user already ended the call.
    /// </summary>
    private async Task RunOutgoing(SipCall call, SIPCallDescriptor cd)
    {
        bool ok;
        try { ok = await call.UA.Call(cd, call.Media); }
        catch (Exception ex) { ok = false; call.Status = ex.Message; }
        Post(() =>
        {
            if (call.Finalized) return;
            // On failure a specific status already set, such as "Ocupado", is kept; otherwise
            // "Falha na chamada". The busy tone is requested.
            if (ok) OnConnected(call);
            else End(call, string.IsNullOrEmpty(call.Status) || call.Status == "Chamando..." ? "Falha na chamada" : call.Status,
                CallKind.Outgoing, busyTone: true);
        });
    }

    /// <summary>
    /// Wires the user-agent events of one call; every handler posts to the UI context except
    /// OnTransferRequested's flag and the descriptor edit.
    /// </summary>
    private void HookCall(SipCall call)
    {
        var ua = call.UA;
        ua.ClientCallTrying += (uac, resp) => Post(() =>
        {
            if (call.State == CallState.Calling) { call.Status = "Chamando..."; CallsChanged?.Invoke(); }
        });
        ua.ClientCallRinging += (uac, resp) => Post(() =>
        {
            // Provisional ringing moves Calling to Ringing, which makes UpdateTones start the
            // ringback.
            if (call.State is CallState.Calling or CallState.Ringing)
            {
                call.State = CallState.Ringing;
                call.Status = "Tocando...";
                UpdateTones();
                CallsChanged?.Invoke();
            }
        });
        ua.ClientCallFailed += (uac, err, resp) => Post(() =>
        {
            // Only sets the status text; RunOutgoing's End uses it when Call returns false.
            call.Status = resp != null
                ? resp.StatusCode switch
                {
                    486 or 600 => "Ocupado",
                    480 => "Indisponível",
                    404 or 604 => "Número não encontrado",
                    403 => "Chamada não permitida (403)",
                    408 => "Sem resposta",
                    487 => "Cancelada",
                    488 or 606 => "Codec/mídia não aceito",
                    503 => "Serviço indisponível",
                    603 => "Recusada",
                    401 or 407 => "Falha de autenticação",
                    _ => $"{resp.StatusCode} {resp.ReasonPhrase}"
                }
                : (string.IsNullOrEmpty(err) ? "Falha na chamada" : err);
        });
        ua.OnCallHungup += _ => Post(() =>
        {
            // Em transferência assistida, o BYE chega por aqui (referência de diálogo desatualizada);
            // se o envio do NOTIFY deu certo, a transferência já aconteceu — só finaliza de verdade.
            if (call.Transferring && ua.IsCallActive) return;
            // Kind follows direction; End turns an unanswered incoming call into Missed.
            End(call, "Desligada pelo outro lado", call.Incoming ? CallKind.Incoming : CallKind.Outgoing);
        });
        // Remote hold only changes a display flag; local audio state is untouched.
        ua.RemotePutOnHold += () => Post(() => { call.RemoteHold = true; CallsChanged?.Invoke(); });
        ua.RemoteTookOffHold += () => Post(() => { call.RemoteHold = false; CallsChanged?.Invoke(); });
        // Every REFER from the far end is accepted. The flag is set directly so it is in place
        // before the dialog's BYE is handled.
        ua.OnTransferRequested += (referTo, referredBy) =>
        {
            // chamado antes de enviar o 202: marca a saída do diálogo como transferência planejada
            call.Transferring = true;
            Post(() => { call.Status = "Sendo transferida para " + (referTo?.URI?.User ?? referTo?.URI?.ToString()); CallsChanged?.Invoke(); });
            return true;
        };
        // The new leg toward the transfer target uses the same From, credentials, User-Agent and
        // public IP as Dial.
        ua.OnTransferCallDescriptorCreated += (cd, referRequest) =>
        {
            cd.From = FromHeader(); cd.Username = account?.Username.Trim() ?? ""; cd.AuthUsername = account?.EffectiveLogin;
            cd.Password = account?.Password ?? ""; cd.MangleIPAddress = publicIp;
            cd.CustomHeaders ??= new List<string>();
            cd.CustomHeaders.Add("User-Agent: RalvimexSip Domain/1.0");
        };
        // The call now represents the transfer target: number and name are replaced, and
        // ConnectedAt restarts so the duration counts from the new leg.
        ua.OnTransferToTargetSuccessful += target => Post(() =>
        {
            call.Transferring = false;
            string to = target?.URI?.User ?? target?.URI?.Host ?? call.Number;
            RecordTransfer(call, IxleRix.Fone.Core.TransferKind.Requested, to, true, "Transferência solicitada pelo outro lado");
            call.Number = to;
            call.Name = ResolveName?.Invoke(call.Number) ?? target?.Name ?? "";
            call.Status = "Transferida";
            call.ConnectedAt = DateTime.Now;
            CallsChanged?.Invoke();
        });
        ua.OnTransferToTargetFailed += target => Post(() =>
        {
            call.Transferring = false;
            call.Status = "Transferência falhou";
            RecordTransfer(call, IxleRix.Fone.Core.TransferKind.Requested, target?.URI?.User ?? target?.URI?.Host ?? "", false,
                "Transferência solicitada pelo outro lado falhou");
            // If the old dialog is already gone the call is ended; otherwise it stays connected
            // with a failure status.
            if (!ua.IsCallActive) End(call, "Transferência falhou", call.Incoming ? CallKind.Incoming : CallKind.Outgoing);
            else CallsChanged?.Invoke();
        });
        ua.OnTransferNotify += sipfrag => Post(() => Log("NOTIFY transferência: " + sipfrag));
    }

    /// <summary>
    /// Finalized guards against a connect that arrives after the call was ended. ConnectedAt keeps
    /// an earlier value, such as one set by a transfer.
    /// </summary>
    private void OnConnected(SipCall call)
    {
        if (call.Finalized) return;
        call.State = CallState.Connected;
        call.Answered = true;
        call.ConnectedAt ??= DateTime.Now;
        call.Status = call.ConsultOf != null
            ? "Consulta — conclua ou cancele a transferência"
            : "Em chamada";
        // Registering with the audio engine is what connects the call to the local devices.
        audio.Register(call.Audio);
        if (settings.AutoRecord) StartRecording(call);
        UpdateTones();
        CallsChanged?.Invoke();
    }

    // ---------- Ações da chamada ----------
    public async Task AnswerAsync(SipCall call)
    {
        // Only a ringing call with a server agent can be answered; other states are ignored.
        if (call.State != CallState.Incoming || call.Uas == null) return;
        if (settings.SingleCallMode)
            foreach (var c in calls.Where(c => c != call).ToList()) Hangup(c, "Encerrada");
        else
            foreach (var c in calls.Where(c => c != call && c.State == CallState.Connected && !c.OnHold && !c.InConference).ToList())
                SetHold(c, true);
        // Leaving Incoming removes the call from the ringing set, so UpdateTones stops the
        // ringtone before the answer completes.
        call.State = CallState.Connecting;
        call.Status = "Conectando...";
        UpdateTones();
        CallsChanged?.Invoke();
        call.Media = CreateMedia(call);
        bool ok;
        try { ok = await call.UA.Answer(call.Uas, call.Media, publicIp); }
        catch (Exception ex) { Log("Falha ao atender: " + ex.Message); ok = false; }
        // A failed answer is logged as Missed.
        if (ok) OnConnected(call);
        else End(call, "Falha ao atender", CallKind.Missed);
    }

    /// <summary>
    /// Rejects with 486 Busy Here and records Rejected.
    /// </summary>
    public void Reject(SipCall call)
    {
        if (call.State != CallState.Incoming || call.Uas == null) return;
        try { call.Uas.Reject(SIPResponseStatusCodesEnum.BusyHere, null); } catch { }
        End(call, "Recusada", CallKind.Rejected);
    }

    /// <summary>
    /// Stops local ringing only; the caller still hears ringing and the call can still be answered.
    /// </summary>
    public void SilenceRing(SipCall call)
    {
        call.RingSilenced = true;
        UpdateTones();
    }

    /// <summary>
    /// Idempotent through Finalized. Calling or Ringing sends CANCEL, Incoming is rejected with 486
    /// and recorded as Rejected, and anything else sends BYE. Signalling errors are logged and End
    /// still runs.
    /// </summary>
    public void Hangup(SipCall call, string reason = "Encerrada")
    {
        if (call.Finalized) return;
        try
        {
            if (call.State is CallState.Calling or CallState.Ringing)
                call.UA.Cancel();
            else if (call.State == CallState.Incoming)
            {
                call.Uas?.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
                End(call, "Recusada", CallKind.Rejected);
                return;
            }
            else
                call.UA.Hangup();
        }
        catch (Exception ex) { Log("Erro ao desligar: " + ex.Message); }
        End(call, reason, call.Incoming ? CallKind.Incoming : CallKind.Outgoing);
    }

    /// <summary>
    /// Finalized is set first, so later End or Hangup calls for the same call return at once.
    /// Cancelling Cts aborts pending transfer waits that use its token.
    /// </summary>
    private void End(SipCall call, string status, CallKind kind, bool busyTone = false)
    {
        if (call.Finalized) return;
        call.Finalized = true;
        call.State = CallState.Ended;
        call.Status = status;
        call.Cts.Cancel();
        audio.Unregister(call.Audio);
        try { call.Media?.Close(status); } catch { }
        try { call.UA.Dispose(); } catch { }
        calls.Remove(call);
        // A conference left with one participant is no longer a conference, so that call's flag is
        // cleared.
        var others = calls.Where(c => c.InConference).ToList();
        if (others.Count == 1) others[0].Audio.InConference = false;
        // The busy tone plays only for a failed outgoing attempt that was never answered or
        // cancelled, and only when no other call remains.
        if (busyTone && !call.Answered && status != "Cancelada" && calls.Count == 0)
        {
            audio.EnsureOutput();
            audio.BusyTone.Start(2500);
        }
        // An unanswered incoming call ended as Incoming is reported as Missed.
        if (!call.Answered && call.Incoming && kind == CallKind.Incoming) kind = CallKind.Missed;
        var record = new CallRecord
        {
            Id = call.Uid,
            Kind = kind,
            Number = call.Number,
            Name = call.Name,
            Time = call.Created,
            DurationSeconds = (int)call.Duration.TotalSeconds,
            RingSeconds = call.Incoming ? (int?)Math.Max(0, ((call.ConnectedAt ?? DateTime.Now) - call.Created).TotalSeconds) : null,
            Info = status,
            Account = AccountId,
            TransferredTo = call.TransferredTo,
        };
        UpdateTones();
        CallsChanged?.Invoke();
        CallEnded?.Invoke(call, record);
    }

    /// <summary>
    /// Records a forwarded call as Missed with no SipCall.
    /// </summary>
    private void OnMissed(SIPServerUserAgent uas, string number, string name, string info)
        => CallEnded?.Invoke(null, new CallRecord { Kind = CallKind.Missed, Number = number, Name = name, Time = DateTime.Now, Info = info, Account = AccountId });

    /// <summary>
    /// Recomputed from the whole list each time, so it must be called after any state change.
    /// Ringback plays while an outgoing call rings.
    /// </summary>
    private void UpdateTones()
    {
        // toque de saída (chamando): ringback
        bool outRinging = calls.Any(c => !c.Incoming && c.State == CallState.Ringing);
        if (outRinging && !audio.Ringback.Active) { audio.EnsureOutput(); audio.Ringback.Start(0); }
        else if (!outRinging && audio.Ringback.Active) audio.Ringback.Stop();

        // toque de entrada: ringtone ou bipe de chamada em espera
        bool anyConnected = calls.Any(c => c.State == CallState.Connected);
        bool inRinging = calls.Any(c => c.State == CallState.Incoming && !c.RingSilenced);
        // A new call during an active conversation gets the call-waiting beep instead of the
        // ringtone.
        if (inRinging && anyConnected)
        {
            ring.Stop();
            if (!audio.CallWaiting.Active) audio.CallWaiting.Start(0);   // bipe enquanto outra conversa
        }
        else
        {
            if (audio.CallWaiting.Active) audio.CallWaiting.Stop();
            if (inRinging && !ring.IsPlaying)
            {
                // The ringtone plays on the configured ring device with its own file and volume.
                int dev = AudioEngine.FindDevice(AudioEngine.OutputDevices(), settings.RingDevice);
                ring.Start(dev, settings.RingtoneFile, settings.RingVolume);
            }
            else if (!inRinging && ring.IsPlaying) ring.Stop();
        }
    }

    /// <summary>
    /// Works only on connected calls and does nothing if the hold state already matches. Holding
    /// drops the call from any conference.
    /// </summary>
    public void SetHold(SipCall call, bool hold)
    {
        if (call.State != CallState.Connected || call.OnHold == hold) return;
        try
        {
            if (hold)
            {
                call.UA.PutOnHold();
                call.Audio.OnHold = true;
                call.Audio.InConference = false;
            }
            else
            {
                // tirar da espera sozinha: as demais voltam a ter voz
                foreach (var c in calls.Where(c => c != call && c.State == CallState.Connected && !c.OnHold && !c.InConference).ToList())
                    SetHold(c, true);
                call.UA.TakeOffHold();
                call.Audio.OnHold = false;
            }
        }
        catch (Exception ex) { Notice?.Invoke("Não foi possível alterar a espera: " + ex.Message); }
        // Raised even when the hold change failed, so the UI refreshes.
        CallsChanged?.Invoke();
    }

    /// <summary>
    /// Local mute of the call's audio only; no SIP signalling.
    /// </summary>
    public void ToggleMute(SipCall call)
    {
        call.Audio.Muted = !call.Audio.Muted;
        CallsChanged?.Invoke();
    }

    /// <summary>
    /// The local tone plays in any state; the RTP event is sent only when connected. 0 to 9 map to
    /// 0 to 9, * to 10 and # to 11; other characters send nothing.
    /// </summary>
    public void SendDtmf(SipCall call, char digit)
    {
        if (settings.LocalDtmfTones) audio.PlayDtmf(digit);
        if (call.State == CallState.Connected)
        {
            byte dtmf = digit switch
            {
                >= '0' and <= '9' => (byte)(digit - '0'),
                '*' => 10,
                '#' => 11,
                _ => 255
            };
            if (dtmf != 255) call.UA.SendDtmf(dtmf);
        }
    }

    /// <summary>
    /// Sends REFER and waits up to 15 s; the token cancels the wait if the call ends. The result is
    /// recorded even when the call ended meanwhile, in which case nothing else is changed.
    /// </summary>
    public async Task<bool> BlindTransferAsync(SipCall call, string number)
    {
        if (call.State != CallState.Connected) return false;
        SIPURI target;
        try { target = SIPURI.ParseSIPURIRelaxed(BuildUri(number)); }
        catch { Notice?.Invoke("Destino inválido: " + number); return false; }
        call.Status = "Transferindo para " + number + "...";
        CallsChanged?.Invoke();
        bool ok;
        try { ok = await call.UA.BlindTransfer(target, TimeSpan.FromSeconds(15), call.Cts.Token, null, account?.EffectiveLogin, account?.Password); }
        catch (Exception ex) { Log("Transferência: " + ex.Message); ok = false; }
        RecordTransfer(call, IxleRix.Fone.Core.TransferKind.Blind, number, ok, ok ? "Aceita pelo servidor" : "Não aceita pelo servidor");
        if (call.Finalized) return ok;
        if (ok)
        {
            // After an accepted transfer our leg is hung up here; TransferredTo goes into the call
            // record.
            call.TransferredTo = number;
            Hangup(call, "Transferida para " + number);
            Notice?.Invoke("Chamada transferida com sucesso.");
        }
        else
        {
            call.Status = "Transferência não aceita";
            CallsChanged?.Invoke();
            Notice?.Invoke("A transferência para " + number + " não foi aceita pelo servidor.");
        }
        return ok;
    }

    /// <summary>
    /// Holds the original, then dials with consultOf so SingleCallMode does not hang the original
    /// up.
    /// </summary>
    public SipCall? StartConsult(SipCall original, string number)
    {
        if (original.State != CallState.Connected) return null;
        SetHold(original, true);
        return Dial(number, original);
    }

    public async Task<bool> CompleteAttendedTransferAsync(SipCall original, SipCall target)
    {
        // Both legs must be connected and the target dialog known, because its identifiers form
        // the Replaces in the REFER.
        if (original.State != CallState.Connected || target.State != CallState.Connected || target.UA.Dialogue == null)
        {
            Notice?.Invoke("As duas chamadas precisam estar conectadas para concluir a transferência.");
            return false;
        }
        original.Status = "Transferindo...";
        CallsChanged?.Invoke();
        bool ok;
        try { ok = await original.UA.AttendedTransfer(target.UA.Dialogue, TimeSpan.FromSeconds(15), original.Cts.Token, null, account?.EffectiveLogin, account?.Password); }
        catch (Exception ex) { Log("Transferência assistida: " + ex.Message); ok = false; }
        RecordTransfer(original, IxleRix.Fone.Core.TransferKind.Attended, target.Number, ok,
            (ok ? "Concluída" : "Não aceita") + (string.IsNullOrEmpty(target.Name) ? "" : " — destino: " + target.Name));
        // On success the original leg is hung up at once and the target after 4 s unless already
        // ended.
        if (ok)
        {
            original.TransferredTo = target.Number;
            Hangup(original, "Transferida para " + target.Display);
            // a original encerra logo após o NOTIFY — dá um instante antes de desligar o destino
            _ = Task.Delay(4000).ContinueWith(_ => Post(() => { if (!target.Finalized) Hangup(target, "Transferida"); }));
            Notice?.Invoke("Transferência assistida concluída.");
        }
        else
        {
            if (!original.Finalized) { original.Status = "Transferência não aceita"; CallsChanged?.Invoke(); }
            Notice?.Invoke("A transferência assistida não foi aceita.");
        }
        return ok;
    }

    /// <summary>Cancela a consulta: encerra a chamada secundária e retoma a original.</summary>
    public void CancelConsult(SipCall consult)
    {
        // Resuming the original through SetHold also holds any other active call.
        var original = consult.ConsultOf;
        Hangup(consult, "Consulta cancelada");
        if (original != null && !original.Finalized) SetHold(original, false);
    }

    // ---------- Conferência (3 vias local) ----------
    public void Conference()
    {
        // Mixing happens locally: every connected call is taken off hold and flagged InConference,
        // which its CallAudio reads.
        var conn = calls.Where(c => c.State == CallState.Connected).ToList();
        if (conn.Count < 2)
        {
            Notice?.Invoke("É preciso ter pelo menos duas chamadas conectadas para a conferência.");
            return;
        }
        foreach (var c in conn)
        {
            if (c.OnHold)
            {
                try { c.UA.TakeOffHold(); } catch { }
                c.Audio.OnHold = false;
            }
            c.Audio.InConference = true;
            // Clearing ConsultOf stops conference members being treated as a pending transfer
            // consultation.
            c.ConsultOf = null;
        }
        CallsChanged?.Invoke();
    }

    public void SplitConference(SipCall keep)
    {
        // mantém apenas a chamada escolhida ativa; as demais vão ao modo espera
        foreach (var c in calls.Where(c => c.InConference)) c.Audio.InConference = false;
        // Every conference flag is cleared, then all connected calls except keep are held; keep's
        // own hold state is left as it was.
        foreach (var c in calls.Where(c => c != keep && c.State == CallState.Connected).ToList())
            SetHold(c, true);
        CallsChanged?.Invoke();
    }

    // ---------- Gravação ----------
    public void StartRecording(SipCall call)
    {
        // A second start while already recording is ignored.
        if (call.IsRecording) return;
        // Invalid file-name characters in the number become '_', so "a/b" gives a file like
        // 2024-01-31_10-15-00_a_b.wav in RecordingFolder.
        string safe = new string(call.Number.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        string file = Path.Combine(settings.RecordingFolder, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{safe}.wav");
        // Failures are reported through Notice; CallsChanged still fires.
        try { call.Audio.StartRecording(file); }
        catch (Exception ex) { Notice?.Invoke("Não foi possível gravar: " + ex.Message); }
        CallsChanged?.Invoke();
    }

    /// <summary>
    /// Stops the call's audio recorder and refreshes the UI.
    /// </summary>
    public void StopRecording(SipCall call)
    {
        call.Audio.StopRecording();
        CallsChanged?.Invoke();
    }

    // ---------- Mensagem instantânea ----------
    public bool SendMessage(string number, string text)
    {
        // Sends a MESSAGE outside any dialog. true means it was sent, not delivered; a final
        // response of 300 or above is reported later through Notice.
        if (transport == null) return false;
        try
        {
            string uri = BuildUri(number);
            var cd = new SIPCallDescriptor(account?.Username.Trim() ?? "", account?.Password ?? "", uri, FromHeader(),
                uri, null, null, account?.EffectiveLogin, SIPCallDirection.Out, "text/plain;charset=UTF-8", text, null);
            var client = new SIPNonInviteClientUserAgent(transport, outboundProxy, cd);
            client.ResponseReceived += resp => Post(() =>
            {
                if (resp != null && !resp.IsSuccessStatusCode && resp.StatusCode >= 300)
                    Notice?.Invoke($"Mensagem para {number} não entregue: {resp.StatusCode} {resp.ReasonPhrase}");
            });
            client.SendRequest(SIPMethodsEnum.MESSAGE);
            return true;
        }
        catch (Exception ex)
        {
            Notice?.Invoke("Erro ao enviar mensagem: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Serialises file appends from transport threads, timers and the UI.
    /// </summary>
    private readonly object logLock = new();

    /// <summary>
    /// A no-op when logging is off; write errors are swallowed so logging never interrupts call
    /// handling.
    /// </summary>
    public void Log(string text)
    {
        if (!settings.EnableLog) return;
        try
        {
            lock (logLock)
            {
                Directory.CreateDirectory(Storage.Folder);
                File.AppendAllText(Storage.LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {text}\r\n");
            }
        }
        catch { }
    }

    /// <summary>
    /// Logs every SIP request and response in both directions with both endpoints.
    /// </summary>
    private void EnableTrace(SIPTransport t)
    {
        t.SIPRequestOutTraceEvent += (l, r, req) => Log($"ENVIADO {l} -> {r}\r\n{req}");
        t.SIPRequestInTraceEvent += (l, r, req) => Log($"RECEBIDO {r} -> {l}\r\n{req}");
        t.SIPResponseOutTraceEvent += (l, r, resp) => Log($"ENVIADO {l} -> {r}\r\n{resp}");
        t.SIPResponseInTraceEvent += (l, r, resp) => Log($"RECEBIDO {r} -> {l}\r\n{resp}");
    }
}
