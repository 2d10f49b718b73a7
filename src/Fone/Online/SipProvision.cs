using IxleRix.Fone.Core;

namespace IxleRix.Fone.Online;

/// <summary>Conta SIP que o painel definiu para o usuário logado (bloco <c>sip</c>).</summary>
public sealed class SipProvision
{
    public string Usuario { get; set; } = "";
    /// <summary>host[:porta] do PBX.</summary>
    public string Servidor { get; set; } = "";
    public string Senha { get; set; } = "";

    /// <summary>Bloco completo: tem ramal e servidor.</summary>
    public bool Valid => Usuario.Trim().Length > 0 && Servidor.Trim().Length > 0;

    /// <summary>Mesma conta (ramal no mesmo PBX), mesmo que servidor/senha tenham mudado.</summary>
    public bool SameAccount(AccountConfig a) =>
        string.Equals(a.Username.Trim(), Usuario.Trim(), StringComparison.OrdinalIgnoreCase)
        && string.Equals(Host(a.Server), Host(Servidor), StringComparison.OrdinalIgnoreCase);

    /// <summary>A conta já tem exatamente os dados do painel.</summary>
    public bool SameAs(AccountConfig a) =>
        SameAccount(a) && string.Equals(a.Server.Trim(), Servidor.Trim(), StringComparison.OrdinalIgnoreCase)
        && a.Password == Senha;

    /// <summary>Grava os dados do painel na conta (ou numa nova); as demais opções ficam como estão.</summary>
    public AccountConfig ApplyTo(AccountConfig? existing)
    {
        var account = existing ?? new AccountConfig();
        account.Username = Usuario.Trim();
        account.Server = Servidor.Trim();
        account.Password = Senha;
        account.FromPanel = true;
        return account;
    }

    private static string Host(string server) => server.Trim().Split(':')[0];
}
