// Stand-in for SIPSorceryMedia.Abstractions (SIPSorcery's media interfaces): the contract between
// VoIPMediaSession and the program's CallAudio, as agreed in RULES.md.
namespace SIPSorceryMedia.Abstractions;

public class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }
    public IAudioSink? AudioSink { get; set; }
}

/// Codec names as in SDP rtpmap: "G722" (PT 9, RTP clock 8000, 16 kHz audio), "PCMA" (PT 8), "PCMU" (PT 0).
public interface IAudioSource
{
    /// Codec names the source can encode, in order of preference (the SDP offer lists them in this order, then telephone-event/8000 PT 101).
    IReadOnlyList<string> AudioFormats { get; }
    /// The negotiated codec; called before the first frame is read, and again if a re-INVITE changes it.
    void SetAudioFormat(string codec);
    /// One 20 ms frame encoded in the negotiated codec (160 bytes for G722/PCMA/PCMU); called every 20 ms while media runs.
    byte[] ReadAudioFrame();
}

public interface IAudioSink
{
    /// One received RTP payload (20 ms normally) in the negotiated codec; telephone-event packets are not passed here.
    void WriteAudioFrame(byte[] payload);
}
