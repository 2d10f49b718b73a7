// Stand-in for SIPSorcery's VoIPMediaSession (and its config, PortRange, RtpSecureMediaOptionEnum, SDP): one
// call's audio over RTP (RFC 3550) between the program's audio source/sink and the far end, SDP offer/answer
// (RFC 3264/4566), telephone-event DTMF (RFC 4733) and SDES-keyed SRTP (RFC 4568/3711).
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Sys
{
    public class PortRange
    {
        public int Start { get; }
        public int End { get; }
        public PortRange(int start, int end) { Start = start; End = end; }
    }
}

namespace SIPSorcery.Net
{
    public enum RtpSecureMediaOptionEnum { None, SdpCryptoNegotiation }

    /// <summary>
    /// Only the content-type constant is kept in this stub; SIPSorcery's SDP class also parses and
    /// builds whole session descriptions, which this VoIPMediaSession instead does itself through
    /// its private Description class.
    /// </summary>
    public static class SDP
    {
        public const string SDP_MIME_CONTENT_TYPE = "application/sdp";
    }
}

namespace SIPSorcery.Media
{
    public class VoIPMediaSessionConfig
    {
        public MediaEndPoints? MediaEndPoint { get; set; }
        public RtpSecureMediaOptionEnum RtpSecureMediaOption { get; set; }
        public SIPSorcery.Sys.PortRange? RtpPortRange { get; set; }
    }

    public class VoIPMediaSession
    {
        // tipos de carga estáticos da RFC 3551, todos com relógio RTP de 8000
        static readonly Dictionary<string, int> StaticTypes = new(StringComparer.OrdinalIgnoreCase) { ["PCMU"] = 0, ["PCMA"] = 8, ["G722"] = 9 };
        const int EventType = 101;
        const string EventName = "telephone-event";

        readonly VoIPMediaSessionConfig config;
        readonly object sync = new();
        readonly bool secure;
        readonly string localKey;   // chave mestra + sal (30 bytes, base64) do nosso a=crypto
        readonly SrtpContext? sendSrtp;
        SrtpContext? receiveSrtp;
        string? remoteKey;
        Socket? socket;
        bool started;
        volatile bool closed;
        IPEndPoint? remote;
        bool remoteNull;   // c=0.0.0.0
        int audioType = -1, eventType = -1;
        string? codec;
        string localDirection = "sendrecv", remoteDirection = "sendrecv", offeredDirection = "sendrecv";
        readonly long sessionId;
        long version;
        string? lastSdp;
        readonly Queue<(byte tone, TaskCompletionSource<bool> done)> tones = new();
        readonly uint ssrc;
        ushort sequence;
        uint timestamp, roc;

        public bool AcceptRtpFromAny { get; set; }
        internal bool LocalHold { get; set; }
        internal bool RemoteHold { get; private set; }

        public VoIPMediaSession(VoIPMediaSessionConfig config)
        {
            this.config = config;
            var random = new byte[40];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            ssrc = BitConverter.ToUInt32(random, 0);
            sequence = BitConverter.ToUInt16(random, 4);
            timestamp = BitConverter.ToUInt32(random, 6);
            sessionId = BitConverter.ToUInt16(random, 8) + 1000000L;
            secure = config.RtpSecureMediaOption == RtpSecureMediaOptionEnum.SdpCryptoNegotiation;
            var key = random.Skip(10).Take(30).ToArray();
            localKey = Convert.ToBase64String(key);
            if (secure) sendSrtp = new SrtpContext(key);
        }

        /// <summary>
        /// Only the audio source and sink are used here, and CreateAnswer gives every other offered
        /// m= line port 0. SIPSorcery's session can also carry video through the same media
        /// endpoints.
        /// </summary>
        IAudioSource? Source => config.MediaEndPoint?.AudioSource;
        IAudioSink? Sink => config.MediaEndPoint?.AudioSink;
        string Profile => secure ? "RTP/SAVP" : "RTP/AVP";
        int Port => ((IPEndPoint)socket!.LocalEndPoint).Port;

        bool CanSend => remote != null && !remoteNull
            && localDirection is "sendrecv" or "sendonly" && remoteDirection is "sendrecv" or "recvonly";

        /// Local SDP offer: every codec of the source in its order, then telephone-event.
        internal string CreateOffer(IPAddress sdpAddress)
        {
            lock (sync)
            {
                Bind(sdpAddress);
                offeredDirection = LocalHold ? "sendonly" : "sendrecv";
                // Formats outside the three static payload types are left out of the offer here.
                // SIPSorcery's session offers each format the audio source reports, dynamic
                // payload types included.
                var formats = (Source?.AudioFormats ?? []).Where(StaticTypes.ContainsKey).ToList();
                var media = new StringBuilder($"m=audio {Port} {Profile} {string.Join(" ", formats.Select(f => StaticTypes[f]))} {EventType}\r\n");
                foreach (var f in formats) media.Append($"a=rtpmap:{StaticTypes[f]} {f.ToUpperInvariant()}/8000\r\n");
                return Describe(sdpAddress, AudioAttributes(media, EventType, "1", offeredDirection).ToString());
            }
        }

        /// Answer to a remote (re-)offer with the first offered codec the source has; null when nothing fits.
        internal string? CreateAnswer(string remoteOffer, IPAddress sdpAddress)
        {
            lock (sync)
            {
                var offer = new Description(remoteOffer);
                int index = offer.Media.FindIndex(m => m.Kind == "audio" && m.Port > 0 && m.Proto == Profile && Choose(m) != null);
                if (index < 0) return null;
                var audio = offer.Media[index];
                var crypto = Crypto(audio);
                if (secure && crypto == null) return null;
                Bind(sdpAddress);
                string offered = audio.Direction ?? offer.Direction ?? "sendrecv";
                localDirection = Direction(offered is "sendrecv" or "recvonly", offered is "sendrecv" or "sendonly" && !LocalHold);
                Apply(offer, audio, crypto);
                var media = new StringBuilder();
                for (int i = 0; i < offer.Media.Count; i++)
                {
                    var m = offer.Media[i];
                    if (i != index) { media.Append($"m={m.Kind} 0 {m.Proto} {string.Join(" ", m.Formats)}\r\n"); continue; }
                    media.Append($"m=audio {Port} {Profile} {audioType}{(eventType >= 0 ? " " + eventType : "")}\r\n");
                    media.Append($"a=rtpmap:{audioType} {codec!.ToUpperInvariant()}/8000\r\n");
                    AudioAttributes(media, eventType, crypto?.tag, localDirection);
                }
                return Describe(sdpAddress, media.ToString());
            }
        }

        /// Takes the remote answer to our last offer; false when it has no usable audio.
        internal bool SetRemoteAnswer(string remoteAnswer)
        {
            lock (sync)
            {
                var answer = new Description(remoteAnswer);
                var audio = answer.Media.FirstOrDefault(m => m.Kind == "audio" && m.Port > 0 && m.Proto == Profile && Choose(m) != null);
                if (audio == null) return false;
                var crypto = Crypto(audio);
                if (secure && crypto?.tag != "1") return false;
                localDirection = offeredDirection;
                Apply(answer, audio, crypto);
                return true;
            }
        }

        /// Starts sending and receiving; idempotent.
        internal void Start()
        {
            lock (sync)
            {
                if (started || closed) return;
                started = true;
                Bind(IPAddress.Any);
            }
            new Thread(SendLoop) { IsBackground = true, Name = "RTP envio" }.Start();
            new Thread(ReceiveLoop) { IsBackground = true, Name = "RTP recepção" }.Start();
        }

        /// RFC 4733 event for a tone (0-9, 10 = '*', 11 = '#'); completes when its last packet is out.
        internal Task SendDtmf(byte tone)
        {
            lock (sync)
            {
                if (!started || closed || eventType < 0) return Task.CompletedTask;
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                tones.Enqueue((tone, done));
                return done.Task;
            }
        }

        public void Close(string reason)
        {
            lock (sync)
            {
                if (closed) return;
                closed = true;
                socket?.Close();
                foreach (var t in tones) t.done.TrySetResult(false);
                tones.Clear();
            }
        }

        // porta RTP par dentro da faixa (a seguinte quando ocupada), ou qualquer porta livre sem faixa
        void Bind(IPAddress address)
        {
            if (socket != null) return;
            var range = config.RtpPortRange;
            int port = range == null ? 0 : range.Start + (range.Start & 1);
            for (; ; port += 2)
            {
                // o Mono liga SO_REUSEADDR por omissão, o que deixaria duas sessões na mesma porta
                var s = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true };
                try
                {
                    s.Bind(new IPEndPoint(address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, port));
                    socket = s;
                    return;
                }
                catch (SocketException)
                {
                    s.Close();
                    if (range == null || port + 2 > range.End) throw;
                }
            }
        }

        static string Direction(bool send, bool receive) =>
            send && receive ? "sendrecv" : send ? "sendonly" : receive ? "recvonly" : "inactive";

        StringBuilder AudioAttributes(StringBuilder media, int events, string? cryptoTag, string direction)
        {
            if (events >= 0) media.Append($"a=rtpmap:{events} {EventName}/8000\r\na=fmtp:{events} 0-15\r\n");
            if (secure) media.Append($"a=crypto:{cryptoTag} {SrtpContext.Suite} inline:{localKey}\r\n");
            return media.Append($"a=ptime:20\r\na={direction}\r\n");
        }

        // o= muda de versão só quando a descrição muda (RFC 3264 §8)
        string Describe(IPAddress address, string media)
        {
            string net = (address.AddressFamily == AddressFamily.InterNetworkV6 ? "IN IP6 " : "IN IP4 ") + address;
            string body = $"s=-\r\nc={net}\r\nt=0 0\r\n{media}";
            if (body != lastSdp) { lastSdp = body; version++; }
            return $"v=0\r\no=- {sessionId} {version} {net}\r\n{body}";
        }

        string? Name(Description.MediaLine m, string format) =>
            m.RtpMap.TryGetValue(format, out var map) ? map.Split('/')[0] : StaticTypes.FirstOrDefault(t => t.Value.ToString() == format).Key;

        // primeiro formato da linha m= que a fonte codifica
        string? Choose(Description.MediaLine m) =>
            m.Formats.FirstOrDefault(f => Source?.AudioFormats.Any(a => string.Equals(a, Name(m, f), StringComparison.OrdinalIgnoreCase)) == true);

        (string tag, byte[] key)? Crypto(Description.MediaLine m)
        {
            foreach (var line in m.Crypto)
            {
                var parts = line.Split([' '], StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 3 || parts[1] != SrtpContext.Suite || !parts[2].StartsWith("inline:")) continue;
                try
                {
                    var key = Convert.FromBase64String(parts[2].Substring(7).Split('|')[0]);
                    if (key.Length == 30) return (parts[0], key);
                }
                catch (FormatException) { }
            }
            return null;
        }

        // estado negociado a partir da descrição remota (oferta ou resposta)
        void Apply(Description sdp, Description.MediaLine audio, (string tag, byte[] key)? crypto)
        {
            string format = Choose(audio)!;
            string name = Source!.AudioFormats.First(a => string.Equals(a, Name(audio, format), StringComparison.OrdinalIgnoreCase));
            audioType = int.Parse(format);
            var events = audio.Formats.FirstOrDefault(f => string.Equals(Name(audio, f), EventName, StringComparison.OrdinalIgnoreCase));
            eventType = events == null ? -1 : int.Parse(events);
            remoteDirection = audio.Direction ?? sdp.Direction ?? "sendrecv";
            var address = IPAddress.TryParse(audio.Address ?? sdp.Address, out var ip) ? ip : null;
            remoteNull = address != null && (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any));
            if (address != null && !remoteNull) remote = new IPEndPoint(address, audio.Port);
            RemoteHold = remoteNull || remoteDirection is "sendonly" or "inactive";
            if (crypto != null && secure)
            {
                string key = Convert.ToBase64String(crypto.Value.key);
                if (key != remoteKey) { remoteKey = key; receiveSrtp = new SrtpContext(crypto.Value.key); }
            }
            if (name != codec) { codec = name; Source.SetAudioFormat(name); }
        }

        // um quadro a cada 20 ms pelo relógio do Stopwatch; os eventos DTMF tomam o lugar do áudio enquanto duram
        void SendLoop()
        {
            var clock = Stopwatch.StartNew();
            long next = 0;
            bool talking = false;
            (byte tone, TaskCompletionSource<bool> done)? tone = null;
            int toneTicks = 0;
            uint toneStart = 0;
            while (!closed)
            {
                long wait = next - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                next += 20;
                if (clock.ElapsedMilliseconds - next > 200) next = clock.ElapsedMilliseconds;
                IPEndPoint? to;
                int type, events;
                bool send;
                lock (sync)
                {
                    to = remote;
                    type = audioType;
                    events = eventType;
                    send = CanSend;
                    if (tone == null && tones.Count > 0) { tone = tones.Dequeue(); toneTicks = 0; toneStart = timestamp; }
                }
                if (type < 0) continue;
                var frame = Source?.ReadAudioFrame();
                if (tone != null)
                {
                    // RFC 4733 §2.5: mesma marca de tempo, duração crescente por 100 ms, depois o fim três vezes
                    toneTicks++;
                    var payload = new byte[] { tone.Value.tone, (byte)(toneTicks > 5 ? 0x80 | 10 : 10), 0, 0 };
                    Rtp.Put16(payload, 2, Math.Min(toneTicks, 5) * 160);
                    if (send && events >= 0) Send(to!, events, toneTicks == 1, toneStart, payload);
                    if (toneTicks == 8) { tone.Value.done.TrySetResult(true); tone = null; }
                    talking = false;
                }
                else if (send && frame != null)
                {
                    Send(to!, type, !talking, timestamp, frame);
                    talking = true;
                }
                else talking = false;
                timestamp += 160;
            }
        }

        void Send(IPEndPoint to, int type, bool marker, uint time, byte[] payload)
        {
            var p = new byte[12 + payload.Length];
            p[0] = 0x80;
            p[1] = (byte)(type | (marker ? 0x80 : 0));
            Rtp.Put16(p, 2, sequence);
            Rtp.Put32(p, 4, time);
            Rtp.Put32(p, 8, ssrc);
            Buffer.BlockCopy(payload, 0, p, 12, payload.Length);
            if (sendSrtp != null) p = sendSrtp.Protect(p, roc);
            if (++sequence == 0) roc++;
            try { socket!.SendTo(p, to); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// This stub handles no RTCP: it never sends reports, and it drops multiplexed RTCP packets
        /// on receipt. SIPSorcery's RTP session sends and reads RTCP sender and receiver reports.
        /// </summary>
        void ReceiveLoop()
        {
            var buffer = new byte[2048];
            while (!closed)
            {
                EndPoint from = new IPEndPoint(socket!.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int length;
                try { length = socket.ReceiveFrom(buffer, ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { break; }
                // só RTP versão 2; RTCP multiplexado (PT 72-76 com o bit M) fica de fora
                if (length < 12 || buffer[0] >> 6 != 2 || (buffer[1] & 0x7f) is >= 72 and <= 76) continue;
                var source = (IPEndPoint)from;
                SrtpContext? srtp;
                int type;
                lock (sync)
                {
                    if (!AcceptRtpFromAny && remote != null && !source.Equals(remote)) continue;
                    srtp = receiveSrtp;
                    type = audioType;
                }
                var packet = buffer;
                if (secure)
                {
                    packet = srtp?.Unprotect(buffer, length);
                    if (packet == null) continue;
                    length = packet.Length;
                }
                int header = Rtp.HeaderLength(packet, length);
                int end = (packet[0] & 0x20) != 0 ? length - packet[length - 1] : length;
                if (header < 0 || end < header) continue;
                if (AcceptRtpFromAny) lock (sync) remote = source;   // RTP simétrico: responde para onde vem
                if ((packet[1] & 0x7f) != type || end == header) continue;
                var payload = new byte[end - header];
                Buffer.BlockCopy(packet, header, payload, 0, payload.Length);
                Sink?.WriteAudioFrame(payload);
            }
        }

        /// The parts of an SDP description (RFC 4566) the offer/answer here needs.
        sealed class Description
        {
            internal sealed class MediaLine
            {
                public string Kind = "", Proto = "";
                public int Port;
                public List<string> Formats = [], Crypto = [];
                public Dictionary<string, string> RtpMap = new();
                public string? Direction, Address;
            }

            public string? Address, Direction;
            public List<MediaLine> Media = [];

            public Description(string sdp)
            {
                MediaLine? m = null;
                foreach (var raw in sdp.Split('\n'))
                {
                    var line = raw.TrimEnd('\r');
                    if (line.Length < 2 || line[1] != '=') continue;
                    var value = line.Substring(2);
                    var fields = value.Split([' '], StringSplitOptions.RemoveEmptyEntries);
                    if (line[0] == 'm' && fields.Length >= 3)
                    {
                        int.TryParse(fields[1].Split('/')[0], out int port);
                        Media.Add(m = new MediaLine { Kind = fields[0], Port = port, Proto = fields[2], Formats = fields.Skip(3).ToList() });
                    }
                    else if (line[0] == 'c' && fields.Length >= 3)
                    {
                        var address = fields[2].Split('/')[0];
                        if (m == null) Address = address; else m.Address = address;
                    }
                    else if (line[0] == 'a' && value is "sendrecv" or "sendonly" or "recvonly" or "inactive")
                    {
                        if (m == null) Direction = value; else m.Direction = value;
                    }
                    else if (line[0] == 'a' && m != null && value.StartsWith("rtpmap:") && fields.Length >= 2)
                        m.RtpMap[fields[0].Substring(7)] = fields[1];
                    else if (line[0] == 'a' && m != null && value.StartsWith("crypto:"))
                        m.Crypto.Add(value.Substring(7));
                }
            }
        }
    }
}
