using System.Text.Json.Serialization;

namespace IxleRix.Fone.Core;

/// <summary>Por que o "não perturbe" foi ligado sozinho (None = pelo usuário ou pelo painel).</summary>
public enum DndAutoReason { None, Schedule, Lock, Sleep }

/// <summary>Configurações do telefone, gravadas em settings.json.</summary>
public sealed class AppSettings
{
    // ---- contas ----
    public List<AccountConfig> Accounts { get; set; } = new();
    public int ActiveAccount { get; set; }
    [JsonIgnore]
    public AccountConfig? Account => ActiveAccount >= 0 && ActiveAccount < Accounts.Count ? Accounts[ActiveAccount] : null;

    // ---- rede ----
    public int SipPort { get; set; } = 5060;
    public int RtpPortStart { get; set; } = 10000;
    public int RtpPortEnd { get; set; } = 20000;
    public bool EnableLog { get; set; }

    // ---- chamadas ----
    public List<string> Codecs { get; set; } = new() { "G722", "PCMA", "PCMU" };
    public bool DoNotDisturb { get; set; }
    public DndAutoReason AutoDndReason { get; set; }
    public bool DenyIncoming { get; set; }
    public bool SingleCallMode { get; set; }
    public bool AutoAnswer { get; set; }
    /// <summary>Segundos até atender sozinho.</summary>
    public int AutoAnswerDelay { get; set; } = 2;
    /// <summary>Desligado, Sempre, Ocupado ou SemResposta.</summary>
    public string ForwardMode { get; set; } = "Desligado";
    public string ForwardNumber { get; set; } = "";
    public int ForwardNoAnswerSeconds { get; set; } = 20;
    public bool AutoRecord { get; set; }
    public string RecordingFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RalvimexSip Domain", "Gravações");
    public bool LocalDtmfTones { get; set; } = true;

    // ---- áudio ----
    /// <summary>Nomes dos dispositivos ("" = padrão do sistema).</summary>
    public string MicDevice { get; set; } = "";
    public string SpeakerDevice { get; set; } = "";
    public string RingDevice { get; set; } = "";
    /// <summary>Arquivo de toque (WAV/MP3); vazio = toque gerado.</summary>
    public string RingtoneFile { get; set; } = "";
    public int RingVolume { get; set; } = 80;
    public int MicVolume { get; set; } = 100;
    public int SpeakerVolume { get; set; } = 100;

    // ---- horário de trabalho (definido pelo painel, "HH:mm") ----
    public string WorkStart { get; set; } = "";
    public string WorkEnd { get; set; } = "";

    // ---- janela e avisos ----
    public bool AlwaysOnTop { get; set; }
    public bool BringToFrontOnIncoming { get; set; } = true;
    public bool HandleTelLinks { get; set; } = true;
    public bool TeamCollapsed { get; set; }
    public bool ChatSound { get; set; } = true;
    public bool NotifyTeamStatus { get; set; } = true;
    public bool NotifyChatDirect { get; set; } = true;
    public bool NotifyChatDepartment { get; set; } = true;
    public bool NotifyChatGeneral { get; set; }
    public int WindowX { get; set; } = -1;
    public int WindowY { get; set; } = -1;
    public string LastVersion { get; set; } = "";
}
