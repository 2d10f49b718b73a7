using NAudio.Codecs;
using NAudio.Wave;
using SIPSorceryMedia.Abstractions;

namespace IxleRix.Fone.Audio;

/// <summary>
/// Áudio de uma chamada: o que a sessão RTP envia (microfone + conferência, codificado no codec
/// negociado) e o que recebe (decodificado para o alto-falante, a conferência e a gravação).
/// Internamente tudo é PCM 16 bits mono a 16 kHz, em quadros de 20 ms.
/// </summary>
public sealed class CallAudio : IAudioSource, IAudioSink
{
    public const int Rate = 16000, Frame = 320;
    static readonly string[] Supported = { "G722", "PCMA", "PCMU" };

    readonly object sync = new();
    readonly SampleFifo mic = new(Rate / 5, Frame * 2), speaker = new(Rate / 2, Rate / 10), recordIn = new(Rate / 2, Frame * 2);
    readonly Dictionary<CallAudio, SampleFifo> conference = new();
    readonly G722Codec g722 = new();
    G722CodecState encodeState = new(64000, G722Flags.None), decodeState = new(64000, G722Flags.None);
    string codec;
    short lastIn;
    WaveFileWriter? recorder;

    public IReadOnlyList<string> AudioFormats { get; }
    public bool OnHold { get; set; }
    public bool Muted { get; set; }
    public bool InConference { get; set; }
    public string? RecordingFile { get; private set; }
    public bool IsRecording => recorder != null;
    /// <summary>Motor de áudio em que a chamada está registrada (mistura da conferência).</summary>
    internal AudioEngine? Engine { get; set; }

    public CallAudio(IEnumerable<string> codecs)
    {
        AudioFormats = codecs.Select(c => c.Trim().ToUpperInvariant()).Where(Supported.Contains).Distinct().ToList();
        if (AudioFormats.Count == 0) AudioFormats = Supported;
        codec = AudioFormats[0];
    }

    public void SetAudioFormat(string codec)
    {
        lock (sync)
        {
            this.codec = codec.ToUpperInvariant();
            encodeState = new G722CodecState(64000, G722Flags.None);
            decodeState = new G722CodecState(64000, G722Flags.None);
        }
    }

    /// <summary>Quadro do microfone (já com ganho) para enviar nesta chamada.</summary>
    public void WriteMicrophone(short[] pcm, int count)
    {
        lock (sync)
            if (!OnHold) mic.Write(pcm, count);
    }

    /// <summary>Próximo quadro a enviar: microfone (se não está mudo) mais as outras chamadas da conferência.</summary>
    public byte[] ReadAudioFrame()
    {
        var pcm = new short[Frame];
        lock (sync)
        {
            if (OnHold || Muted) mic.Clear();
            else mic.Read(pcm, Frame, add: false);
            if (!OnHold && InConference)
                foreach (var other in conference.Values) other.Read(pcm, Frame, add: true);
            else conference.Clear();
            if (recorder != null)
            {
                var both = (short[])pcm.Clone();
                recordIn.Read(both, Frame, add: true);
                var bytes = new byte[Frame * 2];
                Buffer.BlockCopy(both, 0, bytes, 0, bytes.Length);
                recorder.Write(bytes, 0, bytes.Length);
            }
            return Encode(pcm);
        }
    }

    /// <summary>Quadro recebido: vai ao alto-falante, às outras chamadas da conferência e à gravação.</summary>
    public void WriteAudioFrame(byte[] payload)
    {
        short[] pcm;
        lock (sync)
        {
            if (OnHold) return;
            pcm = Decode(payload);
            speaker.Write(pcm, pcm.Length);
            if (recorder != null) recordIn.Write(pcm, pcm.Length);
        }
        if (InConference && Engine is { } engine)
            foreach (var other in engine.Calls)
                if (other != this && other.InConference && !other.OnHold)
                    other.FromConference(this, pcm);
    }

    void FromConference(CallAudio from, short[] pcm)
    {
        lock (sync)
        {
            if (!conference.TryGetValue(from, out var fifo)) conference[from] = fifo = new SampleFifo(Rate / 5, Frame * 2);
            fifo.Write(pcm, pcm.Length);
        }
    }

    /// <summary>Soma em buffer as amostras recebidas para o alto-falante (silêncio quando faltam).</summary>
    internal void ReadSpeaker(short[] buffer, int count)
    {
        lock (sync)
        {
            if (OnHold) speaker.Clear();
            else speaker.Read(buffer, count, add: true);
        }
    }

    public void StartRecording(string wav)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(wav)!);
        var writer = new WaveFileWriter(wav, new WaveFormat(Rate, 16, 1));
        lock (sync)
        {
            recorder?.Dispose();
            recorder = writer;
            recordIn.Clear();
            RecordingFile = wav;
        }
    }

    public void StopRecording()
    {
        lock (sync)
        {
            recorder?.Dispose();
            recorder = null;
        }
    }

    byte[] Encode(short[] pcm)
    {
        if (codec == "G722")
        {
            var output = new byte[Frame / 2];
            g722.Encode(encodeState, output, pcm, pcm.Length);
            return output;
        }
        // G.711 é de 8 kHz: média de cada par de amostras
        var bytes = new byte[pcm.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            short s = (short)((pcm[2 * i] + pcm[2 * i + 1]) / 2);
            bytes[i] = codec == "PCMA" ? ALawEncoder.LinearToALawSample(s) : MuLawEncoder.LinearToMuLawSample(s);
        }
        return bytes;
    }

    short[] Decode(byte[] payload)
    {
        if (codec == "G722")
        {
            var output = new short[payload.Length * 2];
            int n = g722.Decode(decodeState, output, payload, payload.Length);
            return n == output.Length ? output : output.Take(n).ToArray();
        }
        // G.711 de 8 kHz para 16 kHz: interpola entre amostras vizinhas
        var pcm = new short[payload.Length * 2];
        for (int i = 0; i < payload.Length; i++)
        {
            short s = codec == "PCMA" ? ALawDecoder.ALawToLinearSample(payload[i]) : MuLawDecoder.MuLawToLinearSample(payload[i]);
            pcm[2 * i] = (short)((lastIn + s) / 2);
            pcm[2 * i + 1] = s;
            lastIn = s;
        }
        return pcm;
    }
}

/// <summary>
/// Fila circular de amostras; cheia, descarta as mais antigas (limita o atraso). Depois de esvaziar,
/// só volta a entregar quando junta prebuffer amostras, para os dois relógios não picotarem o som.
/// </summary>
sealed class SampleFifo
{
    readonly short[] ring;
    readonly int prebuffer;
    int start, count;
    bool primed;

    public SampleFifo(int capacity, int prebuffer)
    {
        ring = new short[capacity];
        this.prebuffer = prebuffer;
    }

    public void Clear()
    {
        start = count = 0;
        primed = false;
    }

    public void Write(short[] pcm, int n)
    {
        for (int i = 0; i < n; i++)
        {
            ring[(start + count) % ring.Length] = pcm[i];
            if (count < ring.Length) count++;
            else start = (start + 1) % ring.Length;
        }
    }

    /// <summary>Lê até n amostras para o buffer (somando, se add); o que falta fica como está.</summary>
    public void Read(short[] buffer, int n, bool add)
    {
        if (!primed && count < prebuffer) return;
        int take = Math.Min(n, count);
        primed = take == n;
        for (int i = 0; i < take; i++)
        {
            short s = ring[(start + i) % ring.Length];
            buffer[i] = add ? (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, buffer[i] + s)) : s;
        }
        start = (start + take) % ring.Length;
        count -= take;
    }
}
