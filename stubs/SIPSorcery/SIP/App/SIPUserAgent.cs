// Stands in for SIPSorcery's SIPUserAgent, SIPServerUserAgent, SIPCallDescriptor, SIPDialogue and
// SIPNonInviteClientUserAgent: calls (RFC 3261 sections 12-15), offer/answer and hold (RFC 3264), CANCEL,
// REFER transfers (RFC 3515, 5589) with Replaces (RFC 3891) and MESSAGE (RFC 3428), written from the RFCs
// and SipEngine's calls.
using System.Net;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

public enum SIPCallDirection { None, In, Out }

public class SIPCallDescriptor
{
    public string Username { get; set; }
    public string Password { get; set; }
    internal string Uri { get; set; }
    public string From { get; set; }
    internal string To { get; set; }
    internal string? RouteSet { get; set; }
    public List<string>? CustomHeaders { get; set; }
    public string? AuthUsername { get; set; }
    internal SIPCallDirection CallDirection { get; set; }
    internal string ContentType { get; set; }
    internal string? Content { get; set; }
    public IPAddress? MangleIPAddress { get; set; }

    public SIPCallDescriptor(string username, string password, string uri, string from, string to, string? routeSet,
        List<string>? customHeaders, string? authUsername, SIPCallDirection callDirection, string contentType, string? content,
        IPAddress? mangleIPAddress)
    {
        Username = username; Password = password; Uri = uri; From = from; To = to; RouteSet = routeSet;
        CustomHeaders = customHeaders; AuthUsername = authUsername; CallDirection = callDirection;
        ContentType = contentType; Content = content; MangleIPAddress = mangleIPAddress;
    }

    internal string? AuthUser => string.IsNullOrEmpty(AuthUsername) ? (string.IsNullOrEmpty(Username) ? null : Username) : AuthUsername;
}

public class SIPDialogue
{
    public string CallId { get; internal set; } = "";
    public string LocalTag { get; internal set; } = "";
    public string RemoteTag { get; internal set; } = "";
    internal SIPUserField LocalUserField = null!, RemoteUserField = null!;
    internal SIPURI RemoteTarget = null!;
    internal List<string> RouteSet = new();
    internal string Contact = "";
    internal IPAddress SdpAddress = IPAddress.Loopback;
    internal int LocalCSeq;
    internal volatile bool Terminated;
}

public class SIPServerUserAgent
{
    internal readonly SIPRequest Invite;
    internal readonly string LocalTag = SIPTransport.NewTag();
    internal bool Finished;
    private readonly SIPTransport transport;

    private Action<SIPServerUserAgent, SIPRequest>? callCancelled;
    private SIPRequest? cancel;

    /// <summary>CANCEL recebido; quem assina depois de um CANCEL que já chegou o recebe ao assinar.</summary>
    public event Action<SIPServerUserAgent, SIPRequest>? CallCancelled
    {
        // In this stub, a handler attached after a CANCEL has already arrived is called at once
        // with that CANCEL. SIPSorcery's CallCancelled is a plain event, so it only reaches
        // handlers attached before the CANCEL comes in.
        add { SIPRequest? c; lock (this) { callCancelled += value; c = cancel; } if (c != null) value?.Invoke(this, c); }
        remove { lock (this) callCancelled -= value; }
    }

    internal SIPServerUserAgent(SIPTransport transport, SIPRequest invite)
    {
        this.transport = transport;
        Invite = invite;
        transport.OnCancel(invite, Cancelled);
        _ = transport.SendResponseAsync(SIPResponse.GetResponse(invite, SIPResponseStatusCodesEnum.Trying, null));
    }

    internal SIPResponse Response(SIPResponseStatusCodesEnum status, string? reason = null)
    {
        var r = SIPResponse.GetResponse(Invite, status, reason);
        r.Header.To!.ToTag = LocalTag;
        return r;
    }

    internal string Contact(IPAddress? address = null)
    {
        var local = transport.LocalFor(Invite.RemoteSIPEndPoint!);
        var uri = new SIPURI(SIPSchemesEnum.sip, address ?? local.Address, local.Port) { User = Invite.URI.User };
        if (local.Protocol != SIPProtocolsEnum.udp) uri.Protocol = local.Protocol;
        return "<" + uri + ">";
    }

    private bool Finish() { lock (this) { if (Finished) return false; Finished = true; return true; } }

    public void Progress(SIPResponseStatusCodesEnum progressStatus, string? reasonPhrase, string[]? customHeaders, string? progressContentType, string? progressBody)
    {
        if (Finished) return;
        var r = Response(progressStatus, reasonPhrase);
        r.Header.Add("Contact", Contact());
        foreach (var h in customHeaders ?? Array.Empty<string>()) r.Header.AddRaw(h);
        if (progressBody != null) { r.Header.Add("Content-Type", progressContentType ?? "application/sdp"); r.Body = progressBody; }
        _ = transport.SendResponseAsync(r);
    }

    public void Reject(SIPResponseStatusCodesEnum failureStatus, string? reasonPhrase, string[]? customHeaders = null)
    {
        if (!Finish()) return;
        var r = Response(failureStatus, reasonPhrase);
        foreach (var h in customHeaders ?? Array.Empty<string>()) r.Header.AddRaw(h);
        _ = transport.SendResponseAsync(r);
    }

    /// <summary>Encaminha: resposta 3xx com Contact no destino.</summary>
    public void Redirect(SIPResponseStatusCodesEnum redirectCode, SIPURI redirectURI)
    {
        if (!Finish()) return;
        var r = Response(redirectCode);
        r.Header.Add("Contact", "<" + redirectURI + ">");
        _ = transport.SendResponseAsync(r);
    }

    internal bool TryAnswer() => Finish();

    private void Cancelled(SIPRequest req)
    {
        if (!Finish()) return;
        _ = transport.SendResponseAsync(Response(SIPResponseStatusCodesEnum.RequestTerminated));
        Action<SIPServerUserAgent, SIPRequest>? h;
        lock (this) { cancel = req; h = callCancelled; }
        h?.Invoke(this, req);
    }
}

public class SIPUserAgent : IDisposable
{
    private const string Allow = "INVITE, ACK, CANCEL, BYE, OPTIONS, MESSAGE, NOTIFY, REFER, INFO";
    private readonly SIPTransport transport;
    private readonly SIPEndPoint? outboundProxy;
    private readonly bool declineTransfers;
    private readonly List<SIPDialogue> dialogues = new();
    private readonly SemaphoreSlim reinviteLock = new(1, 1);
    private VoIPMediaSession? media;
    private string? authUsername, password;
    private ClientTransaction? inviteTx;
    private volatile bool cancelled, transferPending, remoteHold;
    private int cancelSent;
    private TaskCompletionSource<SIPRequest?>? ackWaiter;
    private int ackCSeq;

    public SIPDialogue? Dialogue { get; private set; }
    public bool IsCallActive => (Dialogue != null && !Dialogue.Terminated) || transferPending;

    public event Action<SIPUserAgent, SIPResponse>? ClientCallTrying;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    public event Action<SIPDialogue?>? OnCallHungup;
    public event Action? RemotePutOnHold;
    public event Action? RemoteTookOffHold;
    /// <summary>REFER recebido, antes do 202: true aceita (referTo, Referred-By).</summary>
    public event Func<SIPUserField, string?, bool>? OnTransferRequested;
    public event Action<SIPCallDescriptor, SIPRequest>? OnTransferCallDescriptorCreated;
    public event Action<SIPUserField>? OnTransferToTargetSuccessful;
    public event Action<SIPUserField>? OnTransferToTargetFailed;
    /// <summary>Corpo message/sipfrag de um NOTIFY do REFER que enviamos.</summary>
    public event Action<string>? OnTransferNotify;

    /// <param name="declineTransfers">true: REFER recebidos são recusados (603).</param>
    public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, bool declineTransfers)
    {
        this.transport = transport;
        this.outboundProxy = outboundProxy;
        this.declineTransfers = declineTransfers;
    }

    private void AddDialogue(SIPDialogue d)
    {
        lock (dialogues) dialogues.Add(d);
        transport.AddDialog(d.CallId, d.LocalTag, this);
    }

    private void EndDialogue(SIPDialogue d)
    {
        d.Terminated = true;
        transport.RemoveDialog(d.CallId, d.LocalTag);
    }

    // ---------- Chamada de saída ----------
    public async Task<bool> Call(SIPCallDescriptor cd, VoIPMediaSession mediaSession)
    {
        media = mediaSession;
        authUsername = cd.AuthUser;
        password = cd.Password;
        var (d, resp, err) = await Invite(cd, true, outboundProxy);
        if (d == null)
        {
            ClientCallFailed?.Invoke(this, err, resp);
            return false;
        }
        Dialogue = d;
        return true;
    }

    /// <summary>INVITE até o diálogo: autenticação, um redirecionamento 3xx, ACK, resposta SDP e início da mídia.</summary>
    private async Task<(SIPDialogue?, SIPResponse?, string)> Invite(SIPCallDescriptor cd, bool events, SIPEndPoint? proxy)
    {
        var uri = SIPURI.ParseSIPURIRelaxed(cd.Uri);
        var from = SIPUserField.Parse(cd.From);
        from.SetParam("tag", SIPTransport.NewTag());
        var to = SIPUserField.Parse(cd.To);
        string callId = SIPTransport.NewCallId();
        int cseq = 1;
        for (int redirects = 0; ; redirects++)
        {
            var req = SIPClient.NewRequest("INVITE", uri, from, to, callId, cseq);
            var dst = await SIPTransport.Destination(req, proxy);
            var sdpAddress = cd.MangleIPAddress ?? transport.LocalFor(dst).Address;
            string contact = SIPClient.Contact(transport, dst, from.URI.User, cd.MangleIPAddress);
            req.Header.Add("Contact", contact);
            req.Header.Add("Allow", Allow);
            SIPClient.AddHeaders(req, cd.CustomHeaders);
            req.Header.Add("Content-Type", cd.ContentType);
            req.Body = cd.Content ?? media!.CreateOffer(sdpAddress);
            if (cancelled) return (null, null, "Cancelada");
            var (resp, tx) = await SIPClient.Send(transport, req, proxy, cd.AuthUser, cd.Password, r =>
            {
                if (cancelled) SendCancel();
                else if (events && r.StatusCode == 100) ClientCallTrying?.Invoke(this, r);
                else if (events && r.StatusCode > 100) ClientCallRinging?.Invoke(this, r);
            }, t => { inviteTx = t; if (cancelled && t.GotProvisional) SendCancel(); });
            if (resp == null) return (null, null, tx.Error ?? "Request timed out");
            cseq = tx.Request.Header.CSeq + 1;
            if (resp.StatusCode is >= 300 and < 400 && redirects == 0 && !cancelled && resp.Header.Get("Contact") is { } target)
            {
                uri = SIPUserField.Parse(target).URI;
                continue;
            }
            if (!resp.IsSuccessStatusCode) return (null, resp, $"{resp.StatusCode} {resp.ReasonPhrase}");

            var d = new SIPDialogue
            {
                CallId = callId, LocalTag = from.GetParam("tag")!, RemoteTag = resp.Header.To?.ToTag ?? "",
                LocalUserField = from, RemoteUserField = resp.Header.To!, Contact = contact, SdpAddress = sdpAddress,
                RemoteTarget = resp.Header.Get("Contact") is { } c ? SIPUserField.Parse(c).URI : uri,
                RouteSet = resp.Header.GetAll("Record-Route").AsEnumerable().Reverse().ToList(),
                LocalCSeq = tx.Request.Header.CSeq,
            };
            var ack = InDialogRequest(d, "ACK", tx.Request.Header.CSeq);
            tx.Ack = ack;
            await transport.SendRequest(ack, await SIPTransport.Destination(ack, proxy));
            AddDialogue(d);
            if (cancelled || resp.Body == null || !media!.SetRemoteAnswer(resp.Body))
            {
                EndDialogue(d);
                _ = SendInDialog(d, "BYE");
                return (null, resp, cancelled ? "Cancelada" : "Resposta SDP inaceitável");
            }
            media.Start();
            return (d, resp, "");
        }
    }

    private void SendCancel()
    {
        var tx = inviteTx;
        if (tx == null || tx.Task.IsCompleted || Interlocked.Exchange(ref cancelSent, 1) == 1) return;
        transport.StartTransaction(SIPTransport.SameTransaction("CANCEL", tx.Request, tx.Request.Header.To), tx.Destination);
    }

    /// <summary>Desiste da chamada de saída: CANCEL (após a primeira resposta provisória).</summary>
    public void Cancel()
    {
        cancelled = true;
        if (inviteTx?.GotProvisional == true) SendCancel();
    }

    // ---------- Pedidos no diálogo ----------
    private SIPRequest InDialogRequest(SIPDialogue d, string method, int cseq)
    {
        var req = SIPClient.NewRequest(method, d.RemoteTarget, d.LocalUserField, d.RemoteUserField, d.CallId, cseq);
        foreach (var r in d.RouteSet) req.Header.Add("Route", r);
        if (method != "ACK") req.Header.Add("Contact", d.Contact);
        return req;
    }

    private async Task<SIPResponse?> SendInDialog(SIPDialogue d, string method, string? contentType = null, string? body = null, IEnumerable<string>? headers = null)
    {
        var req = InDialogRequest(d, method, Interlocked.Increment(ref d.LocalCSeq));
        SIPClient.AddHeaders(req, headers);
        if (body != null) { req.Header.Add("Content-Type", contentType ?? "application/sdp"); req.Body = body; }
        var (resp, tx) = await SIPClient.Send(transport, req, outboundProxy, authUsername, password);
        if (tx.Request.Header.CSeq > d.LocalCSeq) d.LocalCSeq = tx.Request.Header.CSeq;
        if (method == "INVITE" && resp != null && resp.IsSuccessStatusCode)
        {
            tx.Ack = InDialogRequest(d, "ACK", tx.Request.Header.CSeq);
            await transport.SendRequest(tx.Ack, await SIPTransport.Destination(tx.Ack, outboundProxy));
        }
        return resp;
    }

    public void Hangup()
    {
        if (transferPending) Cancel(); // o INVITE da transferência ainda sem resposta final
        var d = Dialogue;
        if (d == null || d.Terminated) return;
        EndDialogue(d);
        ackWaiter?.TrySetResult(null);
        _ = SendInDialog(d, "BYE");
    }

    public void PutOnHold() => _ = ReInvite(true);
    public void TakeOffHold() => _ = ReInvite(false);

    private async Task ReInvite(bool hold)
    {
        var d = Dialogue;
        if (d == null || d.Terminated || media == null) return;
        await reinviteLock.WaitAsync();
        try
        {
            media.LocalHold = hold;
            var resp = await SendInDialog(d, "INVITE", "application/sdp", media.CreateOffer(d.SdpAddress));
            if (resp != null && resp.IsSuccessStatusCode && resp.Body != null) media.SetRemoteAnswer(resp.Body);
        }
        finally { reinviteLock.Release(); }
    }

    public Task SendDtmf(byte key) => media?.SendDtmf(key) ?? Task.CompletedTask;

    // ---------- Chamada de entrada ----------
    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest) => new(transport, inviteRequest);

    /// <summary>Atende: 200 OK com a resposta SDP (ou a oferta, se o INVITE veio sem SDP), espera o ACK e inicia a mídia.</summary>
    public async Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession, IPAddress? publicIpAddress)
    {
        try
        {
            media = mediaSession;
            var inv = uas.Invite;
            var sdpAddress = publicIpAddress ?? transport.LocalFor(inv.RemoteSIPEndPoint!).Address;
            bool offerInAck = string.IsNullOrWhiteSpace(inv.Body);
            string? sdp = offerInAck ? media.CreateOffer(sdpAddress) : media.CreateAnswer(inv.Body!, sdpAddress);
            if (sdp == null)
            {
                uas.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, null);
                return false;
            }
            if (!uas.TryAnswer()) return false;
            var ok = uas.Response(SIPResponseStatusCodesEnum.Ok);
            var d = new SIPDialogue
            {
                CallId = inv.Header.CallId!, LocalTag = uas.LocalTag, RemoteTag = inv.Header.From?.FromTag ?? "",
                LocalUserField = ok.Header.To!, RemoteUserField = inv.Header.From!, Contact = uas.Contact(publicIpAddress),
                SdpAddress = sdpAddress, RouteSet = inv.Header.GetAll("Record-Route"), LocalCSeq = 1,
                RemoteTarget = inv.Header.Get("Contact") is { } c ? SIPUserField.Parse(c).URI : inv.Header.From!.URI,
            };
            ok.Header.Add("Contact", d.Contact);
            ok.Header.Add("Allow", Allow);
            ok.Header.Add("Content-Type", "application/sdp");
            ok.Body = sdp;
            Dialogue = d;
            AddDialogue(d);
            CheckRemoteHold();
            var ack = await SendOkUntilAck(ok);
            if (ack == null || d.Terminated)
            {
                if (!d.Terminated) { EndDialogue(d); _ = SendInDialog(d, "BYE"); }
                return false;
            }
            if (offerInAck && (ack.Body == null || !media.SetRemoteAnswer(ack.Body)))
            {
                EndDialogue(d);
                _ = SendInDialog(d, "BYE");
                return false;
            }
            media.Start();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Envia o 2xx do INVITE e o repete (UDP) até chegar o ACK (RFC 3261 13.3.1.4).</summary>
    private async Task<SIPRequest?> SendOkUntilAck(SIPResponse ok)
    {
        var waiter = new TaskCompletionSource<SIPRequest?>(TaskCreationOptions.RunContinuationsAsynchronously);
        ackCSeq = ok.Header.CSeq;
        ackWaiter = waiter;
        await transport.SendResponseAsync(ok);
        int interval = SIPTransport.T1, elapsed = 0;
        while (true)
        {
            if (await Task.WhenAny(waiter.Task, Task.Delay(interval)) == waiter.Task) return waiter.Task.Result;
            elapsed += interval;
            if (elapsed >= SIPTransport.TimerB) return null;
            if (ok.RemoteSIPEndPoint?.Protocol == SIPProtocolsEnum.udp) await transport.SendResponseAsync(ok);
            interval = Math.Min(interval * 2, SIPTransport.T2);
        }
    }

    private void CheckRemoteHold()
    {
        if (media == null || media.RemoteHold == remoteHold) return;
        remoteHold = media.RemoteHold;
        if (remoteHold) RemotePutOnHold?.Invoke();
        else RemoteTookOffHold?.Invoke();
    }

    private void Respond(SIPRequest req, SIPResponseStatusCodesEnum status)
        => _ = transport.SendResponseAsync(SIPResponse.GetResponse(req, status, null));

    /// <summary>Pedidos de um dos nossos diálogos (o transporte os encaminha pela Call-ID e a tag local).</summary>
    internal void OnDialogRequest(SIPRequest req)
    {
        SIPDialogue? d;
        lock (dialogues) d = dialogues.FirstOrDefault(x => x.CallId == req.Header.CallId && x.LocalTag == req.Header.To?.ToTag && !x.Terminated);
        if (d == null)
        {
            if (req.Method != SIPMethodsEnum.ACK) Respond(req, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist);
            return;
        }
        switch (req.Method)
        {
            case SIPMethodsEnum.ACK:
                if (req.Header.CSeq == ackCSeq) ackWaiter?.TrySetResult(req);
                break;
            case SIPMethodsEnum.BYE:
                Respond(req, SIPResponseStatusCodesEnum.Ok);
                EndDialogue(d);
                if (d == Dialogue)
                {
                    ackWaiter?.TrySetResult(null);
                    OnCallHungup?.Invoke(d);
                }
                break;
            case SIPMethodsEnum.INVITE:
                _ = OnReInvite(d, req);
                break;
            case SIPMethodsEnum.REFER:
                OnRefer(d, req);
                break;
            case SIPMethodsEnum.NOTIFY:
                Respond(req, SIPResponseStatusCodesEnum.Ok);
                if (req.Header.Event?.Trim().StartsWith("refer", StringComparison.OrdinalIgnoreCase) == true)
                    OnTransferNotify?.Invoke(req.Body ?? "");
                break;
            case SIPMethodsEnum.OPTIONS:
            case SIPMethodsEnum.INFO:
                Respond(req, SIPResponseStatusCodesEnum.Ok);
                break;
            default:
                Respond(req, SIPResponseStatusCodesEnum.MethodNotAllowed);
                break;
        }
    }

    private async Task OnReInvite(SIPDialogue d, SIPRequest req)
    {
        if (media == null) { Respond(req, SIPResponseStatusCodesEnum.NotAcceptableHere); return; }
        bool offerInAck = string.IsNullOrWhiteSpace(req.Body);
        string? sdp = offerInAck ? media.CreateOffer(d.SdpAddress) : media.CreateAnswer(req.Body!, d.SdpAddress);
        if (sdp == null) { Respond(req, SIPResponseStatusCodesEnum.NotAcceptableHere); return; }
        if (req.Header.Get("Contact") is { } c) d.RemoteTarget = SIPUserField.Parse(c).URI;
        var ok = SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.Ok, null);
        ok.Header.Add("Contact", d.Contact);
        ok.Header.Add("Content-Type", "application/sdp");
        ok.Body = sdp;
        if (!offerInAck) CheckRemoteHold();
        var ack = await SendOkUntilAck(ok);
        if (offerInAck && ack?.Body != null && media.SetRemoteAnswer(ack.Body)) CheckRemoteHold();
    }

    // ---------- Transferência ----------
    public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct, string[]? customHeaders = null,
        string? transferAuthUsername = null, string? transferPassword = null)
        => Refer("<" + destination + ">", timeout, ct, customHeaders, transferAuthUsername, transferPassword);

    /// <summary>REFER para o outro lado de outro diálogo nosso, com Replaces desse diálogo (transferência assistida).</summary>
    public Task<bool> AttendedTransfer(SIPDialogue transferee, TimeSpan timeout, CancellationToken ct, string[]? customHeaders = null,
        string? transferAuthUsername = null, string? transferPassword = null)
    {
        var target = transferee.RemoteUserField.URI.CopyOf();
        target.Headers = "Replaces=" + Uri.EscapeDataString($"{transferee.CallId};to-tag={transferee.RemoteTag};from-tag={transferee.LocalTag}");
        return Refer("<" + target + ">", timeout, ct, customHeaders, transferAuthUsername, transferPassword);
    }

    private async Task<bool> Refer(string referTo, TimeSpan timeout, CancellationToken ct, string[]? customHeaders, string? user, string? pwd)
    {
        var d = Dialogue;
        if (d == null || d.Terminated) return false;
        if (!string.IsNullOrEmpty(user)) { authUsername = user; password = pwd; }
        var headers = new List<string> { "Refer-To: " + referTo, "Referred-By: <" + d.LocalUserField.URI + ">" };
        headers.AddRange(customHeaders ?? Array.Empty<string>());
        var send = SendInDialog(d, "REFER", null, null, headers);
        var done = await Task.WhenAny(send, Task.Delay(timeout, ct));
        return done == send && send.Result?.IsSuccessStatusCode == true;
    }

    private void OnRefer(SIPDialogue d, SIPRequest req)
    {
        SIPUserField referTo;
        try { referTo = SIPUserField.Parse(req.Header.Get("Refer-To") ?? ""); }
        catch { Respond(req, (SIPResponseStatusCodesEnum)400); return; }
        if (declineTransfers || transferPending || OnTransferRequested?.Invoke(referTo, req.Header.Get("Referred-By")) == false)
        {
            Respond(req, SIPResponseStatusCodesEnum.Decline);
            return;
        }
        transferPending = true;
        Respond(req, SIPResponseStatusCodesEnum.Accepted);
        _ = RunTransfer(d, req, referTo);
    }

    private Task Notify(SIPDialogue d, string sipfrag, bool final)
        => d.Terminated ? Task.CompletedTask : SendInDialog(d, "NOTIFY", "message/sipfrag;version=2.0", sipfrag + "\r\n",
            new[] { "Event: refer", "Subscription-State: " + (final ? "terminated;reason=noresource" : "active;expires=60") });

    /// <summary>Chamada ao destino do REFER (com o Replaces que ele traz), NOTIFY do andamento a quem transferiu.</summary>
    private async Task RunTransfer(SIPDialogue d, SIPRequest refer, SIPUserField referTo)
    {
        SIPResponse? resp = null;
        try
        {
            await Notify(d, "SIP/2.0 100 Trying", false);
            var target = referTo.URI.CopyOf();
            var headers = new List<string>();
            foreach (var h in (target.Headers ?? "").Split('&'))
                if (h.StartsWith("Replaces=", StringComparison.OrdinalIgnoreCase)) headers.Add("Replaces: " + Uri.UnescapeDataString(h[9..]));
            target.Headers = null;
            if (refer.Header.Get("Referred-By") is { } by) headers.Add("Referred-By: " + by);
            var cd = new SIPCallDescriptor(authUsername ?? "", password ?? "", target.ToString(), "<" + d.LocalUserField.URI + ">",
                "<" + target + ">", null, headers, authUsername, SIPCallDirection.Out, "application/sdp", null, null);
            OnTransferCallDescriptorCreated?.Invoke(cd, refer);
            authUsername = cd.AuthUser;
            password = cd.Password;
            // sem proxy de saída, o INVITE segue pelo proxy que levou a chamada original (sua primeira Route)
            var proxy = outboundProxy ?? (d.RouteSet.Count > 0 ? await SIPTransport.Resolve(SIPUserField.Parse(d.RouteSet[0]).URI) : null);
            var (nd, r, _) = await Invite(cd, false, proxy);
            resp = r;
            if (nd != null)
            {
                Dialogue = nd;
                transferPending = false;
                await Notify(d, "SIP/2.0 200 OK", true);
                CheckRemoteHold();
                OnTransferToTargetSuccessful?.Invoke(referTo);
                if (!d.Terminated) { EndDialogue(d); _ = SendInDialog(d, "BYE"); }
                return;
            }
        }
        catch { }
        transferPending = false;
        try { await Notify(d, $"SIP/2.0 {resp?.StatusCode ?? 503} {resp?.ReasonPhrase ?? "Service Unavailable"}", true); } catch { }
        OnTransferToTargetFailed?.Invoke(referTo);
    }

    public void Dispose()
    {
        Cancel();
        lock (dialogues)
            foreach (var d in dialogues) transport.RemoveDialog(d.CallId, d.LocalTag);
        ackWaiter?.TrySetResult(null);
    }
}

public class SIPNonInviteClientUserAgent
{
    private readonly SIPTransport transport;
    private readonly SIPEndPoint? outboundProxy;
    private readonly SIPCallDescriptor cd;

    /// <summary>A resposta final (null: sem resposta).</summary>
    public event Action<SIPResponse?>? ResponseReceived;

    public SIPNonInviteClientUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, SIPCallDescriptor callDescriptor)
    {
        this.transport = transport;
        this.outboundProxy = outboundProxy;
        cd = callDescriptor;
    }

    public async Task<SIPResponse?> SendRequest(SIPMethodsEnum method)
    {
        SIPResponse? resp = null;
        try
        {
            var from = SIPUserField.Parse(cd.From);
            from.SetParam("tag", SIPTransport.NewTag());
            var req = SIPClient.NewRequest(method.ToString(), SIPURI.ParseSIPURIRelaxed(cd.Uri), from, SIPUserField.Parse(cd.To), SIPTransport.NewCallId(), 1);
            SIPClient.AddHeaders(req, cd.CustomHeaders);
            if (cd.Content != null) { req.Header.Add("Content-Type", cd.ContentType); req.Body = cd.Content; }
            (resp, _) = await SIPClient.Send(transport, req, outboundProxy, cd.AuthUser, cd.Password);
        }
        catch { }
        ResponseReceived?.Invoke(resp);
        return resp;
    }
}
