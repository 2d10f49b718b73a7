using IxleRix.Fone.Audio;
using SIPSorcery.SIP.App;

namespace IxleRix.Fone.Sip;

public enum CallState { Calling, Ringing, Incoming, Connecting, Connected, Ended }

/// <summary>Uma chamada do telefone: a sessão SIP, a mídia, o áudio e o que a tela mostra.</summary>
public sealed class SipCall
{
    static int nextId;

    public int Id { get; } = Interlocked.Increment(ref nextId);
    /// <summary>Identificador único, também do registro no histórico e no painel.</summary>
    public string Uid { get; } = Guid.NewGuid().ToString("N");
    public SIPUserAgent UA { get; set; } = null!;
    public SIPServerUserAgent? Uas { get; set; }
    public SIPSorcery.Media.VoIPMediaSession? Media { get; set; }
    public CallAudio Audio { get; set; } = null!;

    public bool Incoming { get; set; }
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public CallState State { get; set; }
    public string Status { get; set; } = "";
    public DateTime Created { get; } = DateTime.Now;
    public DateTime? ConnectedAt { get; set; }
    public bool Answered { get; set; }
    public bool Finalized { get; set; }
    public bool RingSilenced { get; set; }
    public bool RemoteHold { get; set; }
    /// <summary>Recebeu um REFER: a saída do diálogo é a transferência, não o fim da chamada.</summary>
    public bool Transferring { get; set; }
    public string TransferredTo { get; set; } = "";
    /// <summary>Chamada original, quando esta é a consulta de uma transferência assistida.</summary>
    public SipCall? ConsultOf { get; set; }
    public CancellationTokenSource Cts { get; } = new();

    public bool OnHold => Audio.OnHold;
    public bool Muted => Audio.Muted;
    public bool InConference => Audio.InConference;
    public bool IsRecording => Audio.IsRecording;
    public bool IsActive => State is CallState.Calling or CallState.Ringing or CallState.Connecting or CallState.Connected;
    public string Display => string.IsNullOrEmpty(Name) ? Number : Name + " (" + Number + ")";
    public TimeSpan Duration => ConnectedAt is { } t ? DateTime.Now - t : TimeSpan.Zero;

    public static string FormatDuration(TimeSpan d)
        => d.TotalHours >= 1 ? $"{(int)d.TotalHours}:{d.Minutes:00}:{d.Seconds:00}" : $"{d.Minutes}:{d.Seconds:00}";
}
