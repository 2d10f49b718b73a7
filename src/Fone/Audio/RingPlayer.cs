/*
 * Plays the incoming-call ring in an endless loop on the chosen output device. Start stops any
 * earlier ring and then loads the ring sound. A WAV or MP3 file is decoded to 16-bit samples at
 * the requested volume and capped near 30 s. A generated ring is used when the file is empty,
 * missing or unreadable. Loop feeds the samples to the player forever.
 */
using NAudio.Wave;

namespace IxleRix.Fone.Audio;

/// <summary>Toque de chamada recebida, em laço, no dispositivo e volume escolhidos.</summary>
public sealed class RingPlayer : IDisposable
{
    WaveOutEvent? output;

    public bool IsPlaying { get; private set; }

    /// <summary>file vazio ou ilegível: toque gerado. volume de 0 a 100.</summary>
    public void Start(int device, string file, int volume)
    {
        Stop();
        // This is set before the try, so it stays true even when the device fails to open.
        IsPlaying = true;
        try
        {
            // The volume is clamped to 0–100 and scaled, so 150 becomes 1.0 and -5 becomes 0.
            var (format, data) = Load(file, Math.Max(0, Math.Min(100, volume)) / 100f);
            var o = new WaveOutEvent { DeviceNumber = device };
            o.Init(new Loop(format, data));
            o.Play();
            output = o;
        }
        catch (Exception ex) { AudioEngine.Log("Toque não tocou: " + ex.Message); }
    }

    public void Stop()
    {
        IsPlaying = false;
        var o = output;
        output = null;
        // Errors are ignored, so Stop can be called repeatedly, even when nothing is playing.
        try { o?.Stop(); o?.Dispose(); } catch { }
    }

    public void Dispose() => Stop();

    static (WaveFormat, byte[]) Load(string file, float volume)
    {
        if (!string.IsNullOrWhiteSpace(file) && File.Exists(file))
        {
            try
            {
                using WaveStream reader = file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                    ? new WaveFileReader(file)
                    : new Mp3FileReaderBase(file, wf => new AcmMp3FrameDecompressor(wf));
                var samples = reader.ToSampleProvider();
                var format = samples.WaveFormat;
                var all = new List<byte>();
                // One second of interleaved samples per block.
                var block = new float[format.SampleRate * format.Channels];
                // The limit counts samples, and all.Count/2 turns bytes into samples. The check
                // runs per block, so the result can pass 30 s by up to one block.
                int n, limit = block.Length * 30;   // até 30 s
                while (all.Count / 2 < limit && (n = samples.Read(block, 0, block.Length)) > 0)
                    for (int i = 0; i < n; i++)
                    {
                        // Example: a sample of 0.5 at volume 0.8 becomes 0.4 × 32767 = 13106.
                        short s = (short)(Math.Max(-1f, Math.Min(1f, block[i] * volume)) * short.MaxValue);
                        all.Add((byte)s);
                        all.Add((byte)(s >> 8));
                    }
                // A file that decodes to nothing falls through to the generated ring.
                if (all.Count > 0) return (new WaveFormat(format.SampleRate, 16, format.Channels), all.ToArray());
            }
            catch (Exception ex) { AudioEngine.Log("Arquivo de toque ilegível, usando o toque padrão: " + ex.Message); }
        }
        // toque gerado: dois trinados de 0,4 s (440 + 480 Hz) e 2 s de silêncio
        const int rate = 16000;
        // 3 s at 16000 Hz mono, 2 bytes per sample, is 96000 bytes.
        var data = new byte[rate * 3 * 2];
        for (int i = 0; i < rate * 3; i++)
        {
            double t = (double)i / rate;
            // Sound plays from 0 to 0.4 s and from 0.6 to 1.0 s; the rest is silence.
            bool on = t < 0.4 || (t >= 0.6 && t < 1.0);
            short s = on ? (short)((Math.Sin(2 * Math.PI * 440 * t) + Math.Sin(2 * Math.PI * 480 * t)) * 12000 * volume) : (short)0;
            data[2 * i] = (byte)s;
            data[2 * i + 1] = (byte)(s >> 8);
        }
        return (new WaveFormat(rate, 16, 1), data);
    }

    /// <summary>Repete o som sem parar.</summary>
    sealed class Loop(WaveFormat format, byte[] data) : IWaveProvider
    {
        /// <summary>
        /// The position is kept between reads, so each buffer continues where the last one stopped.
        /// </summary>
        int position;
        public WaveFormat WaveFormat => format;

        public int Read(byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                buffer[offset + i] = data[position];
                position = (position + 1) % data.Length;
            }
            return count;
        }
    }
}
