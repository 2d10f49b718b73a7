// Stands in for SIPSorcery's SIP message types (SIPURI, SIPEndPoint, SIPRequest, SIPResponse, headers):
// written from RFC 3261 (sections 7, 8, 19, 20, 25) and the calls in src/Fone/Sip/SipEngine.cs.
using System.Net;
using System.Text;

namespace SIPSorcery.SIP;

/// <summary>
/// This stub has only udp, tcp and tls. SIPSorcery's enum also includes the WebSocket transports ws
/// and wss.
/// </summary>
public enum SIPProtocolsEnum { udp, tcp, tls }
public enum SIPSchemesEnum { sip, sips }
/// <summary>
/// A method missing from this list, such as PUBLISH (which SIPSorcery's enum does name), parses to
/// UNKNOWN in this stub.
/// </summary>
public enum SIPMethodsEnum { UNKNOWN, INVITE, ACK, BYE, CANCEL, OPTIONS, REGISTER, MESSAGE, NOTIFY, REFER, INFO, SUBSCRIBE, UPDATE, PRACK }

/// <summary>
/// This stub names only a subset of codes. SIPSorcery's enum covers the RFC 3261 codes, including
/// BadRequest (400), so any other code appears here only as a cast, such as the 400 sent for a
/// Refer-To that cannot be parsed.
/// </summary>
public enum SIPResponseStatusCodesEnum
{
    Trying = 100, Ringing = 180, SessionProgress = 183, Ok = 200, Accepted = 202,
    MovedTemporarily = 302, Unauthorised = 401, Forbidden = 403, NotFound = 404, MethodNotAllowed = 405,
    ProxyAuthenticationRequired = 407, RequestTimeout = 408, TemporarilyUnavailable = 480,
    CallLegTransactionDoesNotExist = 481, LoopDetected = 482, BusyHere = 486, RequestTerminated = 487, NotAcceptableHere = 488,
    InternalServerError = 500, NotImplemented = 501, ServiceUnavailable = 503, Decline = 603,
}

public class SIPEndPoint
{
    internal SIPProtocolsEnum Protocol { get; }
    internal IPAddress Address { get; }
    internal int Port { get; }
    public SIPEndPoint(SIPProtocolsEnum protocol, IPAddress address, int port) { Protocol = protocol; Address = address; Port = port; }
    internal IPEndPoint IP => new(Address, Port);
    public override string ToString() => $"{Protocol}:{Address}:{Port}";
}

public class SIPURI
{
    internal SIPSchemesEnum Scheme { get; set; } = SIPSchemesEnum.sip;
    public string? User { get; set; }
    /// <summary>
    /// In this stub, Host never includes the port, which is kept in Port. In SIPSorcery's SIPURI,
    /// Host also carries ":port" when the URI gives one.
    /// </summary>
    public string Host { get; set; } = "";
    internal int Port { get; set; }
    /// <summary>Parâmetros da URI, com o ';' inicial (ex.: ";transport=tcp;lr").</summary>
    internal string Parameters { get; set; } = "";
    /// <summary>Cabeçalhos embutidos (após '?'), sem o '?'.</summary>
    internal string? Headers { get; set; }

    public SIPURI(SIPSchemesEnum scheme, IPAddress address, int port) { Scheme = scheme; Host = HostText(address); Port = port; }
    private SIPURI() { }

    internal static string HostText(IPAddress a) => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + a + "]" : a.ToString();

    public SIPProtocolsEnum Protocol
    {
        get => Scheme == SIPSchemesEnum.sips ? SIPProtocolsEnum.tls : GetParam("transport")?.ToLowerInvariant() switch
        {
            "tcp" => SIPProtocolsEnum.tcp, "tls" => SIPProtocolsEnum.tls, _ => SIPProtocolsEnum.udp
        };
        set => SetParam("transport", value == SIPProtocolsEnum.udp ? null : value.ToString());
    }

    internal string? GetParam(string name) => SIPParams.Get(Parameters, name);
    internal void SetParam(string name, string? value) => Parameters = SIPParams.Set(Parameters, name, value);

    /// <summary>Aceita "sip:user@host:port;params?headers", "<sip:...>" e a forma solta "user@host".</summary>
    public static SIPURI ParseSIPURIRelaxed(string text)
    {
        string s = text.Trim();
        if (s.StartsWith("<") && s.EndsWith(">")) s = s[1..^1].Trim();
        if (!s.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) && !s.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            s = "sip:" + s;
        return ParseSIPURI(s);
    }

    internal static SIPURI ParseSIPURI(string text)
    {
        string s = text.Trim();
        var uri = new SIPURI();
        int colon = s.IndexOf(':');
        if (colon < 0) throw new FormatException("URI SIP inválida: " + text);
        uri.Scheme = s[..colon].ToLowerInvariant() switch
        {
            "sip" => SIPSchemesEnum.sip, "sips" => SIPSchemesEnum.sips,
            _ => throw new FormatException("URI SIP inválida: " + text)
        };
        s = s[(colon + 1)..];
        int q = s.IndexOf('?');
        if (q >= 0) { uri.Headers = s[(q + 1)..]; s = s[..q]; }
        int at = s.LastIndexOf('@');
        if (at >= 0) { uri.User = s[..at]; s = s[(at + 1)..]; }
        int semi = s.IndexOf(';');
        if (semi >= 0) { uri.Parameters = s[semi..]; s = s[..semi]; }
        int portColon = s.StartsWith("[") ? s.IndexOf("]:", StringComparison.Ordinal) + 1 : s.LastIndexOf(':');
        if (portColon > 0)
        {
            if (!int.TryParse(s[(portColon + 1)..], out int port)) throw new FormatException("Porta inválida: " + text);
            uri.Port = port;
            s = s[..portColon];
        }
        if (s.Length == 0 || s.IndexOfAny(new[] { ' ', '<', '>', '"', ',' }) >= 0) throw new FormatException("Host inválido: " + text);
        uri.Host = s;
        return uri;
    }

    public static bool TryParse(string text, out SIPURI uri)
    {
        try { uri = ParseSIPURI(text); return true; }
        catch { uri = null!; return false; }
    }

    internal SIPURI CopyOf() => ParseSIPURI(ToString());

    public override string ToString()
        => Scheme + ":" + (User != null ? User + "@" : "") + Host + (Port > 0 ? ":" + Port : "") + Parameters + (Headers != null ? "?" + Headers : "");
}

/// <summary>Parâmetros ";nome=valor" de cabeçalhos e URIs.</summary>
internal static class SIPParams
{
    public static string? Get(string ps, string name)
    {
        foreach (var p in ps.Split(';'))
        {
            var kv = p.Split(new[] { '=' }, 2);
            if (string.Equals(kv[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
                return kv.Length > 1 ? kv[1].Trim().Trim('"') : "";
        }
        return null;
    }

    public static string Set(string ps, string name, string? value)
    {
        var kept = ps.Split(';').Where(p => p.Trim().Length > 0 &&
            !string.Equals(p.Split('=')[0].Trim(), name, StringComparison.OrdinalIgnoreCase));
        string r = string.Concat(kept.Select(p => ";" + p.Trim()));
        return value == null ? r : r + ";" + name + (value.Length > 0 ? "=" + value : "");
    }
}

/// <summary>name-addr / addr-spec com parâmetros (From, To, Contact, Refer-To, Route).</summary>
public class SIPUserField
{
    public string? Name { get; set; }
    public SIPURI URI { get; set; }
    internal string Parameters { get; set; } = "";

    internal SIPUserField(string? name, SIPURI uri, string parameters = "") { Name = name; URI = uri; Parameters = parameters; }

    internal string? GetParam(string name) => SIPParams.Get(Parameters, name);
    internal void SetParam(string name, string? value) => Parameters = SIPParams.Set(Parameters, name, value);

    internal static SIPUserField Parse(string text)
    {
        string s = text.Trim();
        int lt = s.IndexOf('<');
        if (lt >= 0)
        {
            int gt = s.IndexOf('>', lt);
            string? name = s[..lt].Trim().Trim('"').Trim();
            return new SIPUserField(name.Length == 0 ? null : name, SIPURI.ParseSIPURIRelaxed(s[(lt + 1)..gt]), s[(gt + 1)..].Trim());
        }
        int semi = s.IndexOf(';');
        return semi < 0 ? new SIPUserField(null, SIPURI.ParseSIPURIRelaxed(s))
            : new SIPUserField(null, SIPURI.ParseSIPURIRelaxed(s[..semi]), s[semi..]);
    }

    public override string ToString()
        => (Name != null ? "\"" + Name + "\" " : "") + "<" + URI + ">" + Parameters;
}

public class SIPFromHeader : SIPUserField
{
    internal SIPFromHeader(SIPUserField f) : base(f.Name, f.URI, f.Parameters) { }
    public string? FromName => Name;
    public SIPURI FromURI => URI;
    internal string? FromTag { get => GetParam("tag"); set => SetParam("tag", value); }
}

public class SIPToHeader : SIPUserField
{
    internal SIPToHeader(SIPUserField f) : base(f.Name, f.URI, f.Parameters) { }
    public string? ToTag { get => GetParam("tag"); set => SetParam("tag", value); }
}

/// <summary>Cabeçalhos de uma mensagem SIP, na ordem em que vieram.</summary>
public class SIPHeader
{
    internal readonly List<KeyValuePair<string, string>> Items = new();
    public SIPFromHeader? From { get; set; }
    public SIPToHeader? To { get; set; }

    public string? Replaces => Get("Replaces");
    public string? Event => Get("Event");
    internal string? CallId => Get("Call-ID");
    internal int CSeq => int.TryParse(Get("CSeq")?.Trim().Split(' ')[0], out int n) ? n : 0;
    internal string CSeqMethod => Get("CSeq")?.Trim().Split(' ').Last() ?? "";
    internal string? Branch => SIPParams.Get(Get("Via") ?? "", "branch");

    private static readonly Dictionary<string, string> Compact = new(StringComparer.OrdinalIgnoreCase)
    {
        ["i"] = "Call-ID", ["m"] = "Contact", ["f"] = "From", ["t"] = "To", ["v"] = "Via", ["l"] = "Content-Length",
        ["c"] = "Content-Type", ["k"] = "Supported", ["s"] = "Subject", ["r"] = "Refer-To", ["b"] = "Referred-By",
        ["o"] = "Event", ["u"] = "Allow-Events", ["e"] = "Content-Encoding",
    };
    private static readonly string[] ListHeaders = { "Via", "Route", "Record-Route", "Contact" };

    internal static string LongName(string name) => Compact.TryGetValue(name, out var l) ? l : name;

    internal string? Get(string name) => Items.FirstOrDefault(i => string.Equals(i.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    internal List<string> GetAll(string name) => Items.Where(i => string.Equals(i.Key, name, StringComparison.OrdinalIgnoreCase)).Select(i => i.Value).ToList();
    internal void Remove(string name) => Items.RemoveAll(i => string.Equals(i.Key, name, StringComparison.OrdinalIgnoreCase));
    internal void Add(string name, string value) => Items.Add(new(name, value));
    internal void Set(string name, string value) { Remove(name); Add(name, value); }
    internal void Insert(string name, string value) => Items.Insert(0, new(name, value));

    /// <summary>Acrescenta um cabeçalho "Nome: valor" (já normalizado), dividindo as listas por vírgula.</summary>
    internal void AddRaw(string line)
    {
        int colon = line.IndexOf(':');
        if (colon <= 0) return;
        string name = LongName(line[..colon].Trim());
        string value = line[(colon + 1)..].Trim();
        if (name.Equals("From", StringComparison.OrdinalIgnoreCase)) From = new SIPFromHeader(SIPUserField.Parse(value));
        else if (name.Equals("To", StringComparison.OrdinalIgnoreCase)) To = new SIPToHeader(SIPUserField.Parse(value));
        else if (ListHeaders.Any(h => h.Equals(name, StringComparison.OrdinalIgnoreCase)))
            foreach (var part in SplitList(value)) Add(ListHeaders.First(h => h.Equals(name, StringComparison.OrdinalIgnoreCase)), part);
        else Add(name, value);
    }

    internal static IEnumerable<string> SplitList(string value)
    {
        int depth = 0, start = 0;
        bool quoted = false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == '"') quoted = !quoted;
            else if (!quoted && c == '<') depth++;
            else if (!quoted && c == '>') depth--;
            else if (!quoted && depth == 0 && c == ',')
            {
                if (i > start) yield return value[start..i].Trim();
                start = i + 1;
            }
        }
        if (value.Length > start) yield return value[start..].Trim();
    }

    internal void Write(StringBuilder sb, int bodyLength)
    {
        foreach (var i in Items.Where(i => i.Key == "Via")) sb.Append("Via: ").Append(i.Value).Append("\r\n");
        if (From != null) sb.Append("From: ").Append(From).Append("\r\n");
        if (To != null) sb.Append("To: ").Append(To).Append("\r\n");
        foreach (var i in Items.Where(i => i.Key != "Via" && !i.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)))
            sb.Append(i.Key).Append(": ").Append(i.Value).Append("\r\n");
        sb.Append("Content-Length: ").Append(bodyLength).Append("\r\n\r\n");
    }
}

public abstract class SIPMessage
{
    public SIPHeader Header { get; set; } = new();
    public string? Body { get; set; }
    public SIPEndPoint? LocalSIPEndPoint { get; set; }
    public SIPEndPoint? RemoteSIPEndPoint { get; set; }

    protected abstract string FirstLine { get; }

    public override string ToString()
    {
        var sb = new StringBuilder(FirstLine).Append("\r\n");
        Header.Write(sb, Body == null ? 0 : Encoding.UTF8.GetByteCount(Body));
        return sb.Append(Body).ToString();
    }

    internal byte[] ToBytes() => Encoding.UTF8.GetBytes(ToString());

    /// <summary>Lê uma mensagem inteira (cabeçalhos e corpo); null quando não é SIP.</summary>
    internal static SIPMessage? Parse(byte[] data, int count)
    {
        string text = Encoding.UTF8.GetString(data, 0, count);
        int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) return null;
        var lines = text[..end].Split(new[] { "\r\n" }, StringSplitOptions.None).ToList();
        for (int i = lines.Count - 1; i > 0; i--)
            if (lines[i].StartsWith(" ") || lines[i].StartsWith("\t")) { lines[i - 1] += " " + lines[i].Trim(); lines.RemoveAt(i); }
        var first = lines[0].Split(new[] { ' ' }, 3);
        if (first.Length < 3) return null;
        SIPMessage msg;
        if (first[0] == "SIP/2.0")
            msg = new SIPResponse(int.Parse(first[1]), first[2]);
        else if (first[2] == "SIP/2.0")
            msg = new SIPRequest(first[0], SIPURI.ParseSIPURIRelaxed(first[1]));
        else return null;
        foreach (var line in lines.Skip(1)) msg.Header.AddRaw(line);
        int headerBytes = Encoding.UTF8.GetByteCount(text[..(end + 4)]);
        int length = int.TryParse(msg.Header.Get("Content-Length"), out int l) ? l : count - headerBytes;
        if (length > 0) msg.Body = Encoding.UTF8.GetString(data, headerBytes, Math.Min(length, count - headerBytes));
        return msg;
    }
}

public class SIPRequest : SIPMessage
{
    public SIPMethodsEnum Method { get; }
    internal string MethodName { get; }
    internal SIPURI URI { get; set; }

    internal SIPRequest(string method, SIPURI uri)
    {
        MethodName = method.ToUpperInvariant();
        Method = Enum.TryParse(MethodName, out SIPMethodsEnum m) ? m : SIPMethodsEnum.UNKNOWN;
        URI = uri;
    }

    protected override string FirstLine => $"{MethodName} {URI} SIP/2.0";

    internal SIPRequest Copy() => (SIPRequest)Parse(ToBytes(), ToBytes().Length)!;
}

public class SIPResponse : SIPMessage
{
    public int StatusCode { get; }
    public string ReasonPhrase { get; set; }
    public bool IsSuccessStatusCode => StatusCode >= 200 && StatusCode < 300;

    internal SIPResponse(int code, string reason) { StatusCode = code; ReasonPhrase = reason; }

    protected override string FirstLine => $"SIP/2.0 {StatusCode} {ReasonPhrase}";

    private static readonly Dictionary<int, string> Reasons = new()
    {
        [100] = "Trying", [180] = "Ringing", [183] = "Session Progress", [200] = "OK", [202] = "Accepted",
        [302] = "Moved Temporarily", [401] = "Unauthorized", [403] = "Forbidden", [404] = "Not Found",
        [405] = "Method Not Allowed", [407] = "Proxy Authentication Required", [408] = "Request Timeout",
        [480] = "Temporarily Unavailable", [481] = "Call/Transaction Does Not Exist", [482] = "Loop Detected", [486] = "Busy Here",
        [487] = "Request Terminated", [488] = "Not Acceptable Here", [500] = "Server Internal Error",
        [501] = "Not Implemented", [503] = "Service Unavailable", [603] = "Decline",
    };

    /// <summary>Resposta a uma requisição: copia Via/From/To/Call-ID/CSeq (acrescenta a tag do To) e os pontos de rede.</summary>
    public static SIPResponse GetResponse(SIPRequest req, SIPResponseStatusCodesEnum status, string? reason)
    {
        int code = (int)status;
        var resp = new SIPResponse(code, reason ?? (Reasons.TryGetValue(code, out var r) ? r : status.ToString()));
        foreach (var v in req.Header.GetAll("Via")) resp.Header.Add("Via", v);
        resp.Header.From = req.Header.From;
        resp.Header.To = req.Header.To == null ? null : new SIPToHeader(req.Header.To);
        if (resp.Header.To != null && resp.Header.To.ToTag == null && code > 100) resp.Header.To.ToTag = SIPTransport.NewTag();
        resp.Header.Add("Call-ID", req.Header.CallId ?? "");
        resp.Header.Add("CSeq", req.Header.Get("CSeq") ?? "");
        if (req.Method == SIPMethodsEnum.INVITE && code > 100 && code < 300)
            foreach (var rr in req.Header.GetAll("Record-Route")) resp.Header.Add("Record-Route", rr);
        resp.LocalSIPEndPoint = req.LocalSIPEndPoint;
        resp.RemoteSIPEndPoint = req.RemoteSIPEndPoint;
        return resp;
    }
}
