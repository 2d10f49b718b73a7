// Stand-in for SIPSorcery's VoIPMediaSession: one call's audio over RTP (RFC 3550), SDP offer/answer
// (RFC 3264/4566), telephone-event DTMF (RFC 4733) and SDES-keyed SRTP (RFC 4568/3711).
using System.Net;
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
        readonly VoIPMediaSessionConfig config;
        public bool AcceptRtpFromAny { get; set; }

        public VoIPMediaSession(VoIPMediaSessionConfig config) { this.config = config; }

        internal bool LocalHold { get; set; }
        internal bool RemoteHold { get; private set; }

        internal string CreateOffer(IPAddress sdpAddress) => throw new NotImplementedException();
        internal string? CreateAnswer(string remoteOffer, IPAddress sdpAddress) => throw new NotImplementedException();
        internal bool SetRemoteAnswer(string remoteAnswer) => throw new NotImplementedException();
        internal void Start() { }
        internal Task SendDtmf(byte tone) => Task.CompletedTask;
        public void Close(string reason) { }
    }
}
