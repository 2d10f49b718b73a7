// Stands in for SIPSorcery's SIPRegistrationUserAgent and its digest authentication: REGISTER (RFC 3261
// section 10) with HTTP digest (RFC 2617, qop=auth), written from the RFCs and SipEngine's calls.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP.App;

internal static class SIPClient
{
    private static readonly Regex Param = new(@"(\w+)\s*=\s*(""([^""]*)""|[^,\s]+)");

    private static string MD5Hex(string s)
    {
        using var md5 = MD5.Create();
        return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
    }

    /// <summary>Responde ao desafio (WWW-/Proxy-Authenticate) de um 401/407; false quando não há desafio Digest utilizável.</summary>
    internal static bool Authorize(SIPRequest req, SIPResponse challenge, string user, string password)
    {
        bool proxy = challenge.StatusCode == 407;
        string? header = challenge.Header.Get(proxy ? "Proxy-Authenticate" : "WWW-Authenticate");
        if (header == null || !header.TrimStart().StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) return false;
        var p = Param.Matches(header).Cast<Match>().GroupBy(m => m.Groups[1].Value.ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().Groups[3].Success ? g.First().Groups[3].Value : g.First().Groups[2].Value);
        if (!p.TryGetValue("nonce", out var nonce)) return false;
        p.TryGetValue("realm", out var realm);
        string uri = req.URI.ToString();
        string ha1 = MD5Hex($"{user}:{realm}:{password}");
        string ha2 = MD5Hex($"{req.MethodName}:{uri}");
        bool qop = p.TryGetValue("qop", out var qops) && qops.Split(',').Any(q => q.Trim() == "auth");
        string cnonce = SIPTransport.NewTag();
        string response = qop ? MD5Hex($"{ha1}:{nonce}:00000001:{cnonce}:auth:{ha2}") : MD5Hex($"{ha1}:{nonce}:{ha2}");
        string value = $"Digest username=\"{user}\",realm=\"{realm}\",nonce=\"{nonce}\",uri=\"{uri}\",response=\"{response}\",algorithm=MD5"
            + (qop ? $",cnonce=\"{cnonce}\",nc=00000001,qop=auth" : "")
            + (p.TryGetValue("opaque", out var opaque) ? $",opaque=\"{opaque}\"" : "");
        req.Header.Set(proxy ? "Proxy-Authorization" : "Authorization", value);
        return true;
    }

    /// <summary>Envia a requisição numa transação e repete uma vez com credenciais se vier 401/407.</summary>
    internal static async Task<(SIPResponse? Response, ClientTransaction Tx)> Send(SIPTransport transport, SIPRequest req,
        SIPEndPoint? proxy, string? user, string? password, Action<SIPResponse>? provisional = null, Action<ClientTransaction>? started = null)
    {
        for (int attempt = 0; ; attempt++)
        {
            var dst = await SIPTransport.Destination(req, proxy);
            var tx = transport.StartTransaction(req, dst, provisional);
            started?.Invoke(tx);
            var resp = await tx.Task;
            if (resp == null || resp.StatusCode is not (401 or 407) || user == null || password == null) return (resp, tx);
            bool stale = (resp.Header.Get("WWW-Authenticate") ?? resp.Header.Get("Proxy-Authenticate") ?? "").IndexOf("stale=true", StringComparison.OrdinalIgnoreCase) >= 0;
            if (attempt > 0 && !(stale && attempt < 3)) return (resp, tx);
            req = NextRequest(req);
            if (!Authorize(req, resp, user, password)) return (resp, tx);
        }
    }

    /// <summary>A mesma requisição como nova transação: nova Via, CSeq seguinte.</summary>
    internal static SIPRequest NextRequest(SIPRequest req)
    {
        var next = req.Copy();
        next.Header.Remove("Via");
        next.Header.Set("CSeq", (req.Header.CSeq + 1) + " " + req.MethodName);
        return next;
    }

    internal static SIPRequest NewRequest(string method, SIPURI uri, SIPUserField from, SIPUserField to, string callId, int cseq)
    {
        var req = new SIPRequest(method, uri);
        req.Header.From = new SIPFromHeader(from);
        req.Header.To = new SIPToHeader(to);
        req.Header.Add("Call-ID", callId);
        req.Header.Add("CSeq", cseq + " " + method);
        req.Header.Add("Max-Forwards", "70");
        return req;
    }

    internal static void AddHeaders(SIPRequest req, IEnumerable<string>? headers)
    {
        foreach (var h in headers ?? Enumerable.Empty<string>()) req.Header.AddRaw(h);
    }

    /// <summary>Contact com o endereço local real usado para chegar ao destino.</summary>
    internal static string Contact(SIPTransport transport, SIPEndPoint dst, string? user, System.Net.IPAddress? mangle = null)
    {
        var local = transport.LocalFor(dst);
        var uri = new SIPURI(SIPSchemesEnum.sip, mangle ?? local.Address, local.Port) { User = string.IsNullOrEmpty(user) ? null : user };
        if (dst.Protocol != SIPProtocolsEnum.udp) uri.Protocol = dst.Protocol;
        return "<" + uri + ">";
    }
}

public class SIPRegistrationUserAgent
{
    private readonly SIPTransport transport;
    private readonly SIPEndPoint? outboundProxy;
    private readonly SIPURI aor, registrar, contact;
    private readonly string authUsername, password;
    private readonly int expiry, retryInterval, slowRetryInterval, maxFailures;
    private readonly bool exitOnUnequivocalFailure;
    private readonly string[] customHeaders;
    private readonly string callId = SIPTransport.NewCallId(), fromTag = SIPTransport.NewTag();
    private readonly CancellationTokenSource cts = new();
    private int cseq;
    private volatile bool registered;

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse>? RegistrationRemoved;

    /// <param name="registrarHost">"host[:port][;transport=tcp|tls]"</param>
    /// <param name="contactURI">Host 0.0.0.0 / porta 0: preenchidos com o ponto local real.</param>
    /// <param name="retryInterval">Segundos até nova tentativa após uma falha.</param>
    /// <param name="slowRetryInterval">Segundos entre tentativas depois de RegistrationFailed.</param>
    /// <param name="maxFailures">Falhas seguidas até RegistrationFailed.</param>
    /// <param name="exitOnUnequivocalFailure">Credenciais recusadas (401/403/404/407): RegistrationFailed e para.</param>
    public SIPRegistrationUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, SIPURI sipAccountAOR, string authUsername,
        string password, string? realm, string registrarHost, SIPURI contactURI, int expiry, string[]? customHeaders,
        int retryInterval, int slowRetryInterval, int maxFailures, bool exitOnUnequivocalFailure)
    {
        this.transport = transport;
        this.outboundProxy = outboundProxy;
        aor = sipAccountAOR;
        this.authUsername = authUsername;
        this.password = password;
        registrar = SIPURI.ParseSIPURIRelaxed(registrarHost);
        contact = contactURI;
        this.expiry = expiry;
        this.customHeaders = customHeaders ?? Array.Empty<string>();
        this.retryInterval = retryInterval;
        this.slowRetryInterval = slowRetryInterval;
        this.maxFailures = maxFailures;
        this.exitOnUnequivocalFailure = exitOnUnequivocalFailure;
    }

    public void Start() => _ = Run();

    private async Task Run()
    {
        int failures = 0;
        while (!cts.IsCancellationRequested)
        {
            SIPResponse? resp = null;
            string err = "";
            try { (resp, err) = await Register(expiry); }
            catch (Exception ex) { err = ex.Message; }
            if (cts.IsCancellationRequested) return;
            int wait;
            if (resp != null && resp.IsSuccessStatusCode)
            {
                failures = 0;
                registered = true;
                int granted = GrantedExpiry(resp);
                RegistrationSuccessful?.Invoke(aor, resp);
                wait = Math.Max(granted * 4 / 5, granted - 60);
            }
            else
            {
                registered = false;
                failures++;
                string text = resp != null ? $"{resp.StatusCode} {resp.ReasonPhrase}" : err;
                if (resp != null && exitOnUnequivocalFailure && resp.StatusCode is 401 or 403 or 404 or 407)
                {
                    RegistrationFailed?.Invoke(aor, resp, text);
                    return;
                }
                if (failures >= maxFailures) { RegistrationFailed?.Invoke(aor, resp, text); wait = slowRetryInterval; }
                else { RegistrationTemporaryFailure?.Invoke(aor, resp, text); wait = retryInterval; }
            }
            try { await Task.Delay(Math.Max(1, wait) * 1000, cts.Token); }
            catch (TaskCanceledException) { return; }
        }
    }

    private int GrantedExpiry(SIPResponse resp)
    {
        var local = resp.LocalSIPEndPoint;
        foreach (var c in resp.Header.GetAll("Contact"))
        {
            var f = SIPUserField.Parse(c);
            if (local != null && f.URI.Host == SIPURI.HostText(local.Address) && f.URI.Port == local.Port && int.TryParse(f.GetParam("expires"), out int e))
                return e;
        }
        return int.TryParse(resp.Header.Get("Expires"), out int x) ? x : expiry;
    }

    private async Task<(SIPResponse?, string)> Register(int expires)
    {
        var dst = outboundProxy ?? await SIPTransport.Resolve(registrar);
        var req = SIPClient.NewRequest("REGISTER", registrar, new SIPUserField(null, aor, ";tag=" + fromTag), new SIPUserField(null, aor),
            callId, Interlocked.Increment(ref cseq));
        bool fill = contact.Host == "0.0.0.0" || contact.Port == 0;
        req.Header.Add("Contact", fill ? SIPClient.Contact(transport, dst, contact.User) : "<" + contact + ">");
        req.Header.Add("Expires", expires.ToString());
        SIPClient.AddHeaders(req, customHeaders);
        var (resp, tx) = await SIPClient.Send(transport, req, outboundProxy, authUsername, password);
        if (tx.Request.Header.CSeq > cseq) Interlocked.Exchange(ref cseq, tx.Request.Header.CSeq);
        return (resp, tx.Error ?? "");
    }

    public void Stop(bool sendZeroExpiryRegister)
    {
        // This stub's Stop has no default for sendZeroExpiryRegister, so callers must pass it.
        // SIPSorcery's Stop defaults that argument to true.
        cts.Cancel();
        if (sendZeroExpiryRegister && registered) _ = Unregister();
    }

    private async Task Unregister()
    {
        registered = false;
        try
        {
            var (resp, _) = await Register(0);
            if (resp != null && resp.IsSuccessStatusCode) RegistrationRemoved?.Invoke(aor, resp);
        }
        catch { }
    }
}
