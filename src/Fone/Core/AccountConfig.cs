using System.Text.Json.Serialization;

namespace IxleRix.Fone.Core;

/// <summary>Uma conta SIP. Sem servidor é a conta local: chamadas diretas para usuario@IP.</summary>
public sealed class AccountConfig
{
    public string AccountName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Username { get; set; } = "";
    /// <summary>Usuário de autenticação, quando diferente do ramal.</summary>
    public string AuthUsername { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>Registrador: host[:porta].</summary>
    public string Server { get; set; } = "";
    /// <summary>Domínio SIP, quando diferente do servidor.</summary>
    public string Domain { get; set; } = "";
    /// <summary>Proxy de saída: host[:porta].</summary>
    public string Proxy { get; set; } = "";
    /// <summary>UDP, TCP ou TLS.</summary>
    public string Transport { get; set; } = "UDP";
    public bool TlsIgnoreCertErrors { get; set; }
    /// <summary>Nenhuma ou SRTP.</summary>
    public string MediaEncryption { get; set; } = "Nenhuma";
    public string StunServer { get; set; } = "";
    /// <summary>IP público fixo (NAT), em vez de STUN.</summary>
    public string PublicAddress { get; set; } = "";
    /// <summary>Validade do registro, em segundos.</summary>
    public int RegisterRefresh { get; set; } = 300;
    /// <summary>Intervalo do keep-alive (CRLF) em segundos; 0 = desligado.</summary>
    public int KeepAlive { get; set; } = 30;
    public string DialingPrefix { get; set; } = "";
    public bool HideCallerId { get; set; }
    public string VoicemailNumber { get; set; } = "";
    /// <summary>Conta vinda do painel RalvimexSip Domain.</summary>
    public bool FromPanel { get; set; }

    [JsonIgnore]
    public bool IsLocal => string.IsNullOrWhiteSpace(Server);
    [JsonIgnore]
    public string EffectiveDomain => string.IsNullOrWhiteSpace(Domain) ? Server.Trim() : Domain.Trim();
    [JsonIgnore]
    public string EffectiveLogin => string.IsNullOrWhiteSpace(AuthUsername) ? Username.Trim() : AuthUsername.Trim();
    [JsonIgnore]
    public string Title => AccountName.Trim().Length > 0 ? AccountName.Trim()
        : IsLocal ? "Conta local" : Username.Trim() + "@" + EffectiveDomain;
}
