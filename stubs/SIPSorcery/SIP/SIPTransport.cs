// Stands in for SIPSorcery's SIPTransport and SIP channels: UDP, TCP and TLS (client side) transports and
// the transaction layer of RFC 3261 (sections 17 and 18), written from the RFC and SipEngine's calls.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using SIPSorcery.SIP.App;

namespace SIPSorcery.SIP;

/// <summary>
/// Carries SIP over UDP, TCP and outbound-only TLS sockets and runs RFC 3261 client and server
/// transactions on top of them. Channels read on background threads or tasks, split TCP streams at
/// the blank line plus Content-Length, and pass each message to SIPTransport.Receive, which parses
/// it. Responses go to client transactions keyed by Via branch and CSeq method. Requests go to
/// server transactions, to dialogs keyed by Call-ID and local tag, or to the
/// SIPTransportRequestReceived event. Over UDP, client transactions retransmit; a send failure or
/// timeout completes their task with null and an Error text. Server transactions resend their last
/// response on retransmissions, answer merged requests with 482 and CANCEL with 200 or 481, and
/// repeat non-2xx INVITE finals over UDP until ACK; ChannelFor throws unless AddSIPChannel first
/// added a channel for the protocol.
/// </summary>
public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);
public delegate void SIPTransportRequestTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);
public delegate void SIPTransportResponseTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPResponse sipResponse);

public abstract class SIPChannel
{
    internal IPEndPoint ListeningIPEndPoint { get; set; } = null!;
    internal SIPProtocolsEnum Protocol { get; set; }
    internal SIPTransport? Transport;
    protected volatile bool Closed;

    internal abstract void Start();
    internal abstract Task Send(IPEndPoint dst, byte[] data);
    internal virtual void Close() => Closed = true;
    protected void Deliver(IPEndPoint remote, byte[] buffer, int count) => Transport?.Receive(this, remote, buffer, count);
}

public class SIPUDPChannel : SIPChannel
{
    private readonly Socket socket;

    public SIPUDPChannel(IPEndPoint endPoint)
    {
        Protocol = SIPProtocolsEnum.udp;
        socket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(endPoint);
        ListeningIPEndPoint = (IPEndPoint)socket.LocalEndPoint;
    }

    internal override void Start() => new Thread(Loop) { IsBackground = true, Name = "SIP UDP" }.Start();

    private void Loop()
    {
        var buffer = new byte[65535];
        while (!Closed)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = socket.ReceiveFrom(buffer, ref from); }
            catch { if (Closed) return; continue; }
            try { Deliver((IPEndPoint)from, buffer, n); } catch { }
        }
    }

    internal override Task Send(IPEndPoint dst, byte[] data)
    {
        socket.SendTo(data, dst);
        return Task.CompletedTask;
    }

    internal override void Close() { base.Close(); socket.Close(); }
}

public class SIPTCPChannel : SIPChannel
{
    private readonly TcpListener? listener;
    private readonly Dictionary<string, Stream> connections = new();
    private static readonly Regex ContentLength = new(@"^(content-length|l)[ \t]*:[ \t]*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    public SIPTCPChannel(IPEndPoint endPoint) : this(endPoint, SIPProtocolsEnum.tcp, true) { }

    protected SIPTCPChannel(IPEndPoint endPoint, SIPProtocolsEnum protocol, bool listen)
    {
        Protocol = protocol;
        ListeningIPEndPoint = endPoint;
        if (!listen) return;
        listener = new TcpListener(endPoint);
        listener.Start();
        ListeningIPEndPoint = (IPEndPoint)listener.LocalEndpoint;
    }

    internal override void Start()
    {
        if (listener != null) new Thread(AcceptLoop) { IsBackground = true, Name = "SIP TCP" }.Start();
    }

    private void AcceptLoop()
    {
        while (!Closed)
        {
            try
            {
                var client = listener!.AcceptTcpClient();
                var remote = (IPEndPoint)client.Client.RemoteEndPoint;
                Stream s = client.GetStream();
                lock (connections) connections[remote.ToString()] = s;
                _ = Task.Run(() => ReadLoop(remote, s));
            }
            catch { if (Closed) return; }
        }
    }

    /// <summary>Envolve a conexão de saída (TLS: SslStream).</summary>
    protected virtual Task<Stream> Wrap(NetworkStream stream, IPEndPoint dst) => Task.FromResult<Stream>(stream);

    /// <summary>Socket de saída (TLS: na própria porta SIP, para o servidor reaproveitar a conexão).</summary>
    protected virtual TcpClient NewClient() => new(ListeningIPEndPoint.AddressFamily);

    internal override async Task Send(IPEndPoint dst, byte[] data)
    {
        Stream? s;
        lock (connections) connections.TryGetValue(dst.ToString(), out s);
        if (s == null)
        {
            var client = NewClient();
            await client.ConnectAsync(dst.Address, dst.Port);
            s = await Wrap(client.GetStream(), dst);
            lock (connections) connections[dst.ToString()] = s;
            var stream = s;
            _ = Task.Run(() => ReadLoop(dst, stream));
        }
        lock (s) s.Write(data, 0, data.Length);
    }

    private void ReadLoop(IPEndPoint remote, Stream s)
    {
        var buf = new byte[65535];
        int have = 0;
        try
        {
            while (!Closed)
            {
                int n = s.Read(buf, have, buf.Length - have);
                if (n <= 0) break;
                have += n;
                while (true)
                {
                    int skip = 0;
                    while (skip < have && (buf[skip] == '\r' || buf[skip] == '\n')) skip++;
                    if (skip > 0) { Buffer.BlockCopy(buf, skip, buf, 0, have - skip); have -= skip; }
                    string text = Encoding.ASCII.GetString(buf, 0, have);
                    int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (end < 0) break;
                    var m = ContentLength.Match(text[..end]);
                    int total = end + 4 + (m.Success ? int.Parse(m.Groups[2].Value) : 0);
                    if (have < total) break;
                    try { Deliver(remote, buf, total); } catch { }
                    Buffer.BlockCopy(buf, total, buf, 0, have - total);
                    have -= total;
                }
            }
        }
        catch { }
        lock (connections) connections.Remove(remote.ToString());
        try { s.Close(); } catch { }
    }

    internal override void Close()
    {
        base.Close();
        listener?.Stop();
        lock (connections) { foreach (var s in connections.Values) try { s.Close(); } catch { } connections.Clear(); }
    }
}

/// <summary>TLS sobre TCP: só conexões de saída (não há certificado próprio para servir), validadas pelo callback.</summary>
public class SIPTLSChannel : SIPTCPChannel
{
    private readonly RemoteCertificateValidationCallback validate;

    /// <summary>
    /// The listen argument is ignored, and false is always passed to the base constructor.
    /// SIPSorcery's SIPTLSChannel differs: it takes a server certificate and accepts inbound TLS
    /// connections.
    /// </summary>
    public SIPTLSChannel(IPEndPoint endPoint, bool listen, RemoteCertificateValidationCallback validate)
        : base(endPoint, SIPProtocolsEnum.tls, false) => this.validate = validate;

    protected override TcpClient NewClient()
    {
        var client = new TcpClient(ListeningIPEndPoint.AddressFamily);
        try
        {
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(ListeningIPEndPoint);
        }
        catch { client = new TcpClient(ListeningIPEndPoint.AddressFamily); }
        return client;
    }

    protected override async Task<Stream> Wrap(NetworkStream stream, IPEndPoint dst)
    {
        var ssl = new SslStream(stream, false, validate);
        var handshake = ssl.AuthenticateAsClientAsync(dst.Address.ToString());
        // porta sem TLS ou servidor mudo: o aperto de mão não termina sozinho; desiste no tempo de uma transação
        if (await Task.WhenAny(handshake, Task.Delay(SIPTransport.TimerB)) != handshake) { ssl.Close(); throw new IOException("TLS handshake timed out"); }
        try { await handshake; }
        catch { ssl.Close(); throw; }
        return ssl;
    }
}

/// <summary>Transação cliente (RFC 3261 17.1).</summary>
internal class ClientTransaction
{
    public SIPRequest Request = null!;
    public SIPEndPoint Destination = null!;
    public Action<SIPResponse>? Provisional;
    public readonly TaskCompletionSource<SIPResponse?> Final = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public volatile bool GotProvisional;
    public string? Error;
    /// <summary>ACK do 2xx (INVITE), reenviado se o 2xx se repetir.</summary>
    public SIPRequest? Ack;
    public Task<SIPResponse?> Task => Final.Task;
}

internal class ServerTransaction
{
    public SIPRequest Request = null!;
    public SIPResponse? Last;
    public Action<SIPRequest>? OnCancel;
    public volatile bool Acked;
}

public class SIPTransport
{
    internal const int T1 = 500, T2 = 4000, TimerB = 64 * T1;
    private readonly List<SIPChannel> channels = new();
    private readonly Dictionary<string, ClientTransaction> clientTransactions = new();
    private readonly Dictionary<string, ServerTransaction> serverTransactions = new();
    private readonly Dictionary<string, SIPUserAgent> dialogs = new();
    private readonly Dictionary<IPAddress, IPAddress> localAddresses = new();
    private static readonly Random random = new();

    public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;
    public event SIPTransportRequestTraceDelegate? SIPRequestOutTraceEvent;
    public event SIPTransportRequestTraceDelegate? SIPRequestInTraceEvent;
    public event SIPTransportResponseTraceDelegate? SIPResponseOutTraceEvent;
    public event SIPTransportResponseTraceDelegate? SIPResponseInTraceEvent;

    internal static string NewTag() { lock (random) return random.Next().ToString("x8") + random.Next().ToString("x4"); }
    internal static string NewBranch() => "z9hG4bK" + NewTag() + NewTag();
    internal static string NewCallId() => Guid.NewGuid().ToString("N");

    public void AddSIPChannel(SIPChannel channel)
    {
        channel.Transport = this;
        lock (channels) channels.Add(channel);
        channel.Start();
    }

    public void Shutdown()
    {
        lock (channels) { foreach (var c in channels) c.Close(); channels.Clear(); }
    }

    private SIPChannel ChannelFor(SIPProtocolsEnum protocol, int port = 0)
    {
        lock (channels)
            return channels.FirstOrDefault(c => c.Protocol == protocol && (port == 0 || c.ListeningIPEndPoint.Port == port))
                ?? channels.FirstOrDefault(c => c.Protocol == protocol)
                ?? throw new ApplicationException("Nenhum canal SIP " + protocol + " aberto");
    }

    /// <summary>O endereço local real para falar com o destino (o canal pode estar em 0.0.0.0).</summary>
    internal SIPEndPoint LocalFor(SIPEndPoint remote)
    {
        var ch = ChannelFor(remote.Protocol);
        var addr = ch.ListeningIPEndPoint.Address;
        if (addr.Equals(IPAddress.Any) || addr.Equals(IPAddress.IPv6Any))
            lock (localAddresses)
                if (!localAddresses.TryGetValue(remote.Address, out addr))
                {
                    // a rota do sistema escolhe o endereço de saída (connect de UDP não envia nada)
                    using var s = new Socket(remote.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                    s.Connect(remote.Address, remote.Port > 0 ? remote.Port : 5060);
                    localAddresses[remote.Address] = addr = ((IPEndPoint)s.LocalEndPoint).Address;
                }
        return new SIPEndPoint(ch.Protocol, addr, ch.ListeningIPEndPoint.Port);
    }

    internal static async Task<SIPEndPoint> Resolve(SIPURI uri)
    {
        var protocol = uri.Protocol;
        string host = uri.Host.Trim('[', ']');
        if (!IPAddress.TryParse(host, out var ip))
        {
            var addrs = await Dns.GetHostAddressesAsync(host);
            ip = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs.First();
        }
        return new SIPEndPoint(protocol, ip, uri.Port > 0 ? uri.Port : protocol == SIPProtocolsEnum.tls ? 5061 : 5060);
    }

    /// <summary>Para onde vai uma requisição: primeira Route, senão o proxy, senão a Request-URI.</summary>
    internal static Task<SIPEndPoint> Destination(SIPRequest req, SIPEndPoint? proxy)
    {
        var route = req.Header.GetAll("Route").FirstOrDefault();
        if (route != null) return Resolve(SIPUserField.Parse(route).URI);
        if (proxy != null) return Task.FromResult(proxy);
        return Resolve(req.URI);
    }

    private void AddVia(SIPRequest req, SIPEndPoint dst)
    {
        if (req.Header.Get("Via") != null) return;
        var local = LocalFor(dst);
        req.Header.Insert("Via", $"SIP/2.0/{dst.Protocol.ToString().ToUpperInvariant()} {SIPURI.HostText(local.Address)}:{local.Port};rport;branch={NewBranch()}");
    }

    /// <summary>Envia sem transação (ACK do 2xx, repetições).</summary>
    internal async Task SendRequest(SIPRequest req, SIPEndPoint dst)
    {
        AddVia(req, dst);
        var ch = ChannelFor(dst.Protocol);
        req.LocalSIPEndPoint = LocalFor(dst);
        req.RemoteSIPEndPoint = dst;
        SIPRequestOutTraceEvent?.Invoke(req.LocalSIPEndPoint, dst, req);
        await ch.Send(dst.IP, req.ToBytes());
    }

    /// <summary>Inicia uma transação cliente: repete sobre UDP (timers A/E) e dá null no tempo esgotado (B/F).</summary>
    internal ClientTransaction StartTransaction(SIPRequest req, SIPEndPoint dst, Action<SIPResponse>? provisional = null)
    {
        AddVia(req, dst);
        var tx = new ClientTransaction { Request = req, Destination = dst, Provisional = provisional };
        string key = req.Header.Branch + "|" + req.MethodName;
        lock (clientTransactions) clientTransactions[key] = tx;
        _ = RunTransaction(tx, key);
        return tx;
    }

    private async Task RunTransaction(ClientTransaction tx, string key)
    {
        bool invite = tx.Request.Method == SIPMethodsEnum.INVITE;
        var started = DateTime.UtcNow;
        // o tempo corre desde já: abrir a conexão (TCP, aperto de mão TLS) conta no Timer B
        _ = SendRequest(tx.Request, tx.Destination).ContinueWith(t => { tx.Error = t.Exception!.GetBaseException().Message; tx.Final.TrySetResult(null); },
            TaskContinuationOptions.OnlyOnFaulted);
        int interval = T1;
        while (!tx.Task.IsCompleted)
        {
            await Task.WhenAny(tx.Task, Task.Delay(interval));
            if (tx.Task.IsCompleted) break;
            double elapsed = (DateTime.UtcNow - started).TotalMilliseconds;
            // INVITE com resposta provisória: aguarda a final (o proxy dá o tempo esgotado, Timer C)
            if (elapsed >= (invite && tx.GotProvisional ? 300_000 : TimerB)) { tx.Error = "Request timed out"; tx.Final.TrySetResult(null); break; }
            if (tx.Destination.Protocol == SIPProtocolsEnum.udp && !(invite && tx.GotProvisional))
                try { await SendRequest(tx.Request, tx.Destination); } catch { }
            interval = invite ? interval * 2 : Math.Min(interval * 2, T2);
            if (invite && tx.GotProvisional) interval = T2;
        }
        if (invite) await Task.Delay(TimerB);
        lock (clientTransactions) clientTransactions.Remove(key);
    }

    internal void Receive(SIPChannel ch, IPEndPoint remote, byte[] buffer, int count)
    {
        if (count < 16) return; // keep-alive (CRLF)
        var msg = SIPMessage.Parse(buffer, count);
        if (msg == null) return;
        var remoteEP = new SIPEndPoint(ch.Protocol, remote.Address, remote.Port);
        var localEP = LocalFor(remoteEP);
        msg.LocalSIPEndPoint = localEP;
        msg.RemoteSIPEndPoint = remoteEP;
        if (msg is SIPResponse resp)
        {
            SIPResponseInTraceEvent?.Invoke(localEP, remoteEP, resp);
            OnResponse(resp);
        }
        else if (msg is SIPRequest req)
        {
            SIPRequestInTraceEvent?.Invoke(localEP, remoteEP, req);
            OnRequest(req);
        }
    }

    private void OnResponse(SIPResponse resp)
    {
        ClientTransaction? tx;
        lock (clientTransactions) clientTransactions.TryGetValue(resp.Header.Branch + "|" + resp.Header.CSeqMethod, out tx);
        if (tx == null) return;
        bool invite = tx.Request.Method == SIPMethodsEnum.INVITE;
        if (resp.StatusCode < 200)
        {
            tx.GotProvisional = true;
            if (!tx.Task.IsCompleted) try { tx.Provisional?.Invoke(resp); } catch { }
            return;
        }
        if (invite && !resp.IsSuccessStatusCode) _ = SendRequest(AckFor(tx.Request, resp), tx.Destination);
        else if (invite && tx.Task.IsCompleted && tx.Ack != null) _ = SendRequest(tx.Ack, tx.Destination);
        tx.Final.TrySetResult(resp);
    }

    /// <summary>ACK de uma resposta final não-2xx: mesma Via (mesma transação).</summary>
    private static SIPRequest AckFor(SIPRequest invite, SIPResponse resp) => SameTransaction("ACK", invite, resp.Header.To);

    /// <summary>ACK de não-2xx ou CANCEL do INVITE: Via, From, Call-ID, CSeq e rotas do próprio INVITE (RFC 3261 9.1, 17.1.1.3).</summary>
    internal static SIPRequest SameTransaction(string method, SIPRequest invite, SIPToHeader? to)
    {
        var req = new SIPRequest(method, invite.URI);
        req.Header.Add("Via", invite.Header.Get("Via")!);
        req.Header.From = invite.Header.From;
        req.Header.To = to;
        req.Header.Add("Call-ID", invite.Header.CallId!);
        req.Header.Add("CSeq", invite.Header.CSeq + " " + method);
        foreach (var r in invite.Header.GetAll("Route")) req.Header.Add("Route", r);
        req.Header.Add("Max-Forwards", "70");
        return req;
    }

    private void OnRequest(SIPRequest req)
    {
        string branch = req.Header.Branch ?? req.Header.CallId + req.Header.CSeq;
        ServerTransaction? inviteTx;
        lock (serverTransactions) serverTransactions.TryGetValue(branch + "|INVITE", out inviteTx);
        if (req.Method == SIPMethodsEnum.ACK)
        {
            if (inviteTx?.Last != null && !inviteTx.Last.IsSuccessStatusCode) { inviteTx.Acked = true; return; }
        }
        else
        {
            string key = branch + "|" + req.MethodName;
            lock (serverTransactions)
            {
                if (serverTransactions.TryGetValue(key, out var existing))
                {
                    // repetição: só reenvia a última resposta
                    if (existing.Last != null) _ = SendResponseBytes(existing.Last);
                    return;
                }
                // pedido fundido (RFC 3261 8.2.2.2): o mesmo pedido chegou por outro ramo de uma bifurcação
                if (req.Header.To?.ToTag == null && req.Method != SIPMethodsEnum.CANCEL && serverTransactions.Values.Any(t => t.Request.Method == req.Method
                    && t.Request.Header.CallId == req.Header.CallId && t.Request.Header.CSeq == req.Header.CSeq
                    && t.Request.Header.From?.FromTag == req.Header.From?.FromTag))
                {
                    _ = SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.LoopDetected, null));
                    return;
                }
                serverTransactions[key] = new ServerTransaction { Request = req };
            }
            if (req.Method != SIPMethodsEnum.INVITE) _ = Task.Delay(TimerB).ContinueWith(_ => { lock (serverTransactions) serverTransactions.Remove(key); });
        }
        if (req.Method == SIPMethodsEnum.CANCEL)
        {
            _ = SendResponseAsync(SIPResponse.GetResponse(req, inviteTx == null
                ? SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist : SIPResponseStatusCodesEnum.Ok, null));
            if (inviteTx != null && (inviteTx.Last == null || inviteTx.Last.StatusCode < 200)) inviteTx.OnCancel?.Invoke(req);
            return;
        }
        if (req.Header.To?.ToTag != null)
        {
            SIPUserAgent? ua;
            lock (dialogs) dialogs.TryGetValue(req.Header.CallId + "|" + req.Header.To.ToTag, out ua);
            if (ua != null) ua.OnDialogRequest(req);
            else if (req.Method != SIPMethodsEnum.ACK)
                _ = SendResponseAsync(SIPResponse.GetResponse(req, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist, null));
            return;
        }
        if (req.Method == SIPMethodsEnum.ACK) return;
        SIPTransportRequestReceived?.Invoke(req.LocalSIPEndPoint!, req.RemoteSIPEndPoint!, req);
    }

    internal void OnCancel(SIPRequest invite, Action<SIPRequest> action)
    {
        lock (serverTransactions)
            if (serverTransactions.TryGetValue(invite.Header.Branch + "|INVITE", out var tx)) tx.OnCancel = action;
    }

    internal void AddDialog(string callId, string localTag, SIPUserAgent ua) { lock (dialogs) dialogs[callId + "|" + localTag] = ua; }
    internal void RemoveDialog(string callId, string localTag) { lock (dialogs) dialogs.Remove(callId + "|" + localTag); }

    public Task SendResponseAsync(SIPResponse resp)
    {
        string key = resp.Header.Branch + "|" + resp.Header.CSeqMethod;
        ServerTransaction? tx;
        lock (serverTransactions) serverTransactions.TryGetValue(key, out tx);
        if (tx != null) tx.Last = resp;
        if (tx != null && resp.StatusCode >= 200 && tx.Request.Method == SIPMethodsEnum.INVITE)
        {
            if (!resp.IsSuccessStatusCode && resp.RemoteSIPEndPoint?.Protocol == SIPProtocolsEnum.udp) _ = RetransmitUntilAck(tx, resp);
            _ = Task.Delay(TimerB).ContinueWith(_ => { lock (serverTransactions) serverTransactions.Remove(key); });
        }
        return SendResponseBytes(resp);
    }

    private async Task RetransmitUntilAck(ServerTransaction tx, SIPResponse resp)
    {
        int interval = T1, elapsed = 0;
        while (!tx.Acked && elapsed < TimerB)
        {
            await Task.Delay(interval);
            elapsed += interval;
            if (tx.Acked || tx.Last != resp) return;
            try { await SendResponseBytes(resp); } catch { }
            interval = Math.Min(interval * 2, T2);
        }
    }

    private async Task SendResponseBytes(SIPResponse resp)
    {
        var remote = resp.RemoteSIPEndPoint!;
        var ch = ChannelFor(remote.Protocol, resp.LocalSIPEndPoint?.Port ?? 0);
        SIPResponseOutTraceEvent?.Invoke(resp.LocalSIPEndPoint ?? LocalFor(remote), remote, resp);
        await ch.Send(remote.IP, resp.ToBytes());
    }

    public Task SendRawAsync(SIPEndPoint localSIPEndPoint, SIPEndPoint dstEndPoint, byte[] buffer)
        => ChannelFor(localSIPEndPoint.Protocol, localSIPEndPoint.Port).Send(dstEndPoint.IP, buffer);
}
