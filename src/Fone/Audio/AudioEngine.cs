/*
 * Captures the microphone at 16 kHz mono 16-bit in 20 ms blocks, applies gain and clipping,
 * reports the peak and hands each block to every registered call. It also serves as the wave
 * provider that the speaker output pulls from: Read sums every call's received audio with the
 * signalling tones. Registering a call opens the devices on demand. A device that fails to open is
 * not retried until Restart clears its failure flag. The call list and device fields are guarded
 * by one lock, and the audio callbacks work on a snapshot copy of the calls.
 */
using IxleRix.Fone.Core;
using NAudio.Wave;

namespace IxleRix.Fone.Audio;

/// <summary>
/// Microfone e alto-falante das chamadas (PCM 16 kHz mono): o microfone vai a todas as chamadas
/// registradas, o alto-falante toca a mistura delas com os tons. Um dispositivo que não abre
/// (ou não existe) fica registrado no log; as chamadas seguem sem ele.
/// </summary>
public sealed class AudioEngine : IWaveProvider, IDisposable
{
    readonly object sync = new();
    readonly List<CallAudio> calls = new();
    WaveInEvent? mic;
    WaveOutEvent? output;
    /// <summary>
    /// Once set, the matching Ensure method returns at once, so a missing device is not reopened
    /// for every new call. Only Restart clears these flags.
    /// </summary>
    bool micFailed, outputFailed;
    /// <summary>
    /// Each PlayDtmf replaces this with a new player, which cuts off the previous key tone.
    /// </summary>
    TonePlayer? dtmf;

    /// <summary>
    /// Durations are in milliseconds, on then off: ringback is 1 s on and 4 s off, busy is 250/250,
    /// and call waiting is a 200 ms beep every 4 s. A second frequency of 0 means a single 425 Hz
    /// tone.
    /// </summary>
    public TonePlayer Ringback { get; } = new(425, 0, 1000, 4000);
    public TonePlayer BusyTone { get; } = new(425, 0, 250, 250);
    public TonePlayer CallWaiting { get; } = new(425, 0, 200, 3800);

    /// <summary>Dispositivos do WinMM (-1 = padrão do sistema).</summary>
    public int MicDevice { get; set; } = -1;
    public int SpeakerDevice { get; set; } = -1;
    public float MicGain { get; set; } = 1;
    public float SpeakerGain { get; set; } = 1;
    public bool MicMuted { get; set; }
    public bool SpeakerMuted { get; set; }
    /// <summary>Pico (0–1) de cada bloco do microfone / do alto-falante.</summary>
    public event Action<float>? MicLevel;
    public event Action<float>? SpeakerLevel;

    /// <summary>
    /// Uses the same format as CallAudio, so the samples Read produces go to the device
    /// unconverted.
    /// </summary>
    public WaveFormat WaveFormat { get; } = new(CallAudio.Rate, 16, 1);

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate it while calls register or
    /// leave.
    /// </summary>
    internal CallAudio[] Calls { get { lock (sync) return calls.ToArray(); } }

    public static IReadOnlyList<string> InputDevices()
    {
        var list = new List<string>();
        // Index i is the value DeviceNumber expects, which is what FindDevice returns for a stored
        // name.
        try { for (int i = 0; i < WaveInEvent.DeviceCount; i++) list.Add(WaveInEvent.GetCapabilities(i).ProductName); }
        catch (Exception ex) { Log("Sem dispositivos de entrada: " + ex.Message); }
        return list;
    }

    public static IReadOnlyList<string> OutputDevices()
    {
        var list = new List<string>();
        try
        {
            for (int i = 0; i < WaveInterop.waveOutGetNumDevs(); i++)
            {
                WaveInterop.waveOutGetDevCaps((IntPtr)i, out WaveOutCapabilities caps, System.Runtime.InteropServices.Marshal.SizeOf(typeof(WaveOutCapabilities)));
                list.Add(caps.ProductName);
            }
        }
        catch (Exception ex) { Log("Sem dispositivos de saída: " + ex.Message); }
        return list;
    }

    /// <summary>Número do dispositivo com esse nome; -1 (padrão) quando vazio ou ausente.</summary>
    public static int FindDevice(IReadOnlyList<string> devices, string name)
    {
        // The match ignores case and the first hit wins. An empty or unknown name finds nothing
        // and gives -1, the system default.
        for (int i = 0; i < devices.Count; i++)
            if (string.Equals(devices[i], name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    public void Register(CallAudio call)
    {
        lock (sync)
        {
            // A duplicate registration adds nothing, but the call still points back to this
            // engine.
            if (!calls.Contains(call)) calls.Add(call);
            call.Engine = this;
        }
        EnsureInput();
        EnsureOutput();
    }

    public void Unregister(CallAudio call)
    {
        call.StopRecording();
        bool none;
        lock (sync)
        {
            calls.Remove(call);
            call.Engine = null;
            none = calls.Count == 0;
        }
        // The speaker stays open, so tones can still sound after the last call leaves.
        if (none) CloseInput();   // libera o microfone sem chamadas
    }

    /// <summary>Reabre os dispositivos (depois de trocar MicDevice/SpeakerDevice).</summary>
    public void Restart()
    {
        // This is read before CloseOutput clears the field, so a speaker that was open only for
        // tones is reopened too.
        bool hadOutput = output != null;
        CloseInput();
        CloseOutput();
        micFailed = outputFailed = false;
        if (Calls.Length > 0) EnsureInput();
        if (hadOutput || Calls.Length > 0) EnsureOutput();
    }

    public void EnsureOutput()
    {
        lock (sync)
        {
            if (output != null || outputFailed) return;
            try
            {
                // Init(this) makes the player pull samples from this object's Read method.
                var o = new WaveOutEvent { DeviceNumber = SpeakerDevice, DesiredLatency = 100 };
                o.Init(this);
                o.Play();
                // The field is assigned only after Play succeeds, so a failed open leaves output
                // null.
                output = o;
            }
            catch (Exception ex)
            {
                outputFailed = true;
                Log("Alto-falante não abriu: " + ex.Message);
            }
        }
    }

    void EnsureInput()
    {
        lock (sync)
        {
            if (mic != null || micFailed) return;
            // 20 ms at 16000 Hz is 320 samples, one CallAudio frame.
            var m = new WaveInEvent { DeviceNumber = MicDevice, WaveFormat = new WaveFormat(CallAudio.Rate, 16, 1), BufferMilliseconds = 20 };
            m.DataAvailable += (_, e) => OnMicrophone(e.Buffer, e.BytesRecorded);
            try
            {
                m.StartRecording();
                mic = m;
            }
            catch (Exception ex)
            {
                micFailed = true;
                try { m.Dispose(); } catch { }
                Log("Microfone não abriu (chamadas seguem em silêncio): " + ex.Message);
            }
        }
    }

    void CloseInput()
    {
        WaveInEvent? m;
        // The field is cleared under the lock, and the slow stop and dispose run outside it.
        lock (sync) { m = mic; mic = null; }
        try { m?.StopRecording(); m?.Dispose(); } catch { }
    }

    void CloseOutput()
    {
        WaveOutEvent? o;
        lock (sync) { o = output; output = null; }
        try { o?.Stop(); o?.Dispose(); } catch { }
    }

    void OnMicrophone(byte[] buffer, int bytes)
    {
        var pcm = new short[bytes / 2];
        float gain = MicMuted ? 0 : MicGain, peak = 0;
        for (int i = 0; i < pcm.Length; i++)
        {
            // Example: a sample of 20000 with gain 2 gives 40000, which is clipped to 32767. When
            // muted, the gain is 0, so the level event still fires with a peak of 0.
            pcm[i] = Clip(BitConverter.ToInt16(buffer, 2 * i) * gain);
            peak = Math.Max(peak, Math.Abs(pcm[i] / 32768f));
        }
        MicLevel?.Invoke(peak);
        foreach (var call in Calls) call.WriteMicrophone(pcm, pcm.Length);
    }

    /// <summary>O alto-falante lê daqui: chamadas (fora da espera) + tons.</summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        // count is in bytes, and each 16-bit sample takes two. mix starts at zero, so with no
        // calls and no tones the output is silence.
        int n = count / 2;
        var mix = new short[n];
        foreach (var call in Calls) call.ReadSpeaker(mix, n);
        // dtmf stays null until the first key is pressed. Tones that are not active add nothing.
        foreach (var tone in new[] { Ringback, BusyTone, CallWaiting, dtmf })
            tone?.Mix(mix, n, CallAudio.Rate);
        float gain = SpeakerMuted ? 0 : SpeakerGain, peak = 0;
        for (int i = 0; i < n; i++)
        {
            short s = Clip(mix[i] * gain);
            peak = Math.Max(peak, Math.Abs(s / 32768f));
            // Written little-endian: low byte first, then high byte.
            buffer[offset + 2 * i] = (byte)s;
            buffer[offset + 2 * i + 1] = (byte)(s >> 8);
        }
        SpeakerLevel?.Invoke(peak);
        // It always reports a full buffer, so the player never sees the end of the stream and
        // keeps pulling.
        return count;
    }

    /// <summary>Tom local da tecla (frequências DTMF).</summary>
    public void PlayDtmf(char digit)
    {
        const string keys = "123A456B789C*0#D";
        int k = keys.IndexOf(char.ToUpperInvariant(digit));
        if (k < 0) return;
        // Keys are laid out row by row, so k/4 picks the row's low frequency and k%4 the column's
        // high one. For example, '5' has index 5, giving 770 Hz plus 1336 Hz.
        int[] low = { 697, 770, 852, 941 }, high = { 1209, 1336, 1477, 1633 };
        EnsureOutput();
        // With off set to 0 the tone is continuous, and Start(120) ends it after 120 ms of
        // wall-clock time.
        var tone = new TonePlayer(low[k / 4], high[k % 4], 120, 0);
        tone.Start(120);
        dtmf = tone;
    }

    public void Dispose()
    {
        CloseInput();
        CloseOutput();
    }

    /// <summary>
    /// The value is clamped while still a float, so loud mixes saturate instead of wrapping around
    /// when cast.
    /// </summary>
    static short Clip(float v) => (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, v));

    internal static void Log(string text)
    {
        try
        {
            Directory.CreateDirectory(Storage.Folder);
            File.AppendAllText(Storage.LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] Áudio: {text}\r\n");
        }
        catch { }
    }
}

/// <summary>Tom de sinalização (uma ou duas frequências) com cadência liga/desliga, misturado no alto-falante.</summary>
public sealed class TonePlayer
{
    readonly int freq1, freq2, onMs, offMs;
    long position;
    /// <summary>
    /// A null value means no time limit; the tone runs until Stop.
    /// </summary>
    DateTime? until;
    bool playing;

    public TonePlayer(int freq1, int freq2, int onMs, int offMs)
    {
        this.freq1 = freq1; this.freq2 = freq2; this.onMs = onMs; this.offMs = offMs;
    }

    public bool Active => playing && (until == null || DateTime.Now < until);

    /// <summary>Toca por ms milissegundos (0 = até Stop).</summary>
    public void Start(int ms)
    {
        // Resetting the position restarts the cadence at the start of its on phase.
        position = 0;
        until = ms > 0 ? DateTime.Now.AddMilliseconds(ms) : null;
        playing = true;
    }

    public void Stop() => playing = false;

    internal void Mix(short[] buffer, int count, int rate)
    {
        if (!Active) return;
        // Example for ringback at 16000 Hz: period = 5000·16000/1000 = 80000 samples and on =
        // 16000, so the first second of every five sounds.
        long period = (long)(onMs + offMs) * rate / 1000, on = (long)onMs * rate / 1000;
        for (int i = 0; i < count; i++, position++)
        {
            // The position still advances during the off phase, which keeps the cadence in step
            // across calls.
            if (position % period >= on) continue;
            double t = (double)position / rate;
            double v = Math.Sin(2 * Math.PI * freq1 * t) + (freq2 > 0 ? Math.Sin(2 * Math.PI * freq2 * t) : 0);
            // Each sine adds up to 6000 on top of the existing mix, and the sum is clamped to the
            // 16-bit range.
            buffer[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, buffer[i] + v * 6000));
        }
    }
}
