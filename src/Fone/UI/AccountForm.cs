/*
 * Edits one SIP account in a dialog with two tabs. The constructor builds Result as a copy of the
 * given account, or a new one, and binds each row to a setter on that copy. It also adds an Apply
 * step that empties Server for local accounts, and Refuse checks the user and server boxes before
 * the dialog closes. The delete button appears only for existing accounts. It closes with OK just
 * like a save, so DeleteRequested is what tells the caller to remove the account instead of
 * storing Result.
 */
using IxleRix.Fone.Core;

namespace IxleRix.Fone.UI;

/// <summary>Conta SIP: dados do ramal, servidor e opções avançadas de rede e segurança.</summary>
sealed class AccountForm : DialogForm
{
    /// <summary>Cópia editada da conta (nova quando não havia conta).</summary>
    public AccountConfig Result { get; }
    /// <summary>O usuário pediu para excluir a conta existente.</summary>
    public bool DeleteRequested { get; private set; }
    readonly TextBox user, server;
    readonly CheckBox local;

    public AccountForm(AccountConfig? existing) : base(existing == null ? "Nova conta SIP" : "Conta SIP", 420, 470)
    {
        // Serializing and then deserializing gives an independent copy. Edits made in the dialog
        // therefore never touch the caller's object, even if the dialog is cancelled.
        var a = Result = existing == null ? new AccountConfig()
            : System.Text.Json.JsonSerializer.Deserialize<AccountConfig>(System.Text.Json.JsonSerializer.Serialize(existing))!;
        var tabs = new TabControl();
        var main = Grid();
        TextRow(main, "Nome da conta", a.AccountName, v => a.AccountName = v);
        TextRow(main, "Nome exibido", a.DisplayName, v => a.DisplayName = v);
        user = TextRow(main, "Usuário (ramal)", a.Username, v => a.Username = v);
        TextRow(main, "Senha", a.Password, v => a.Password = v, password: true);
        server = TextRow(main, "Servidor", a.Server, v => a.Server = v);
        TextRow(main, "Domínio", a.Domain, v => a.Domain = v);
        TextRow(main, "Usuário de autenticação", a.AuthUsername, v => a.AuthUsername = v);
        // The stored transport is upper-cased so that a saved "udp" or "tls" still matches one of
        // the three choices.
        ChoiceRow(main, "Transporte", new[] { "UDP", "TCP", "TLS" }, a.Transport.ToUpperInvariant(), v => a.Transport = v);
        TextRow(main, "Correio de voz", a.VoicemailNumber, v => a.VoicemailNumber = v);
        // A new account always starts unchecked. The empty setter writes nothing, so the local
        // choice is recorded only through the Apply step below, which clears Server.
        local = FlagRow(main, "Conta local (sem servidor: chamadas diretas por IP)", existing != null && a.IsLocal, _ => { });
        local.CheckedChanged += (_, _) => server.Enabled = !local.Checked;
        server.Enabled = !local.Checked;
        // conta local não tem servidor: o campo é esvaziado ao gravar
        Apply.Add(() => { if (local.Checked) a.Server = ""; });

        var advanced = Grid();
        TextRow(advanced, "Proxy de saída", a.Proxy, v => a.Proxy = v);
        TextRow(advanced, "Servidor STUN", a.StunServer, v => a.StunServer = v);
        TextRow(advanced, "Endereço público", a.PublicAddress, v => a.PublicAddress = v);
        NumberRow(advanced, "Renovar registro (s)", a.RegisterRefresh, 30, 86400, v => a.RegisterRefresh = v);
        NumberRow(advanced, "Keep-alive (s, 0 = não)", a.KeepAlive, 0, 3600, v => a.KeepAlive = v);
        TextRow(advanced, "Prefixo de discagem", a.DialingPrefix, v => a.DialingPrefix = v);
        ChoiceRow(advanced, "Criptografia de mídia", new[] { "Nenhuma", "SRTP" }, a.MediaEncryption, v => a.MediaEncryption = v);
        FlagRow(advanced, "Ocultar identificação (número privado)", a.HideCallerId, v => a.HideCallerId = v);
        FlagRow(advanced, "Aceitar certificado TLS inválido", a.TlsIgnoreCertErrors, v => a.TlsIgnoreCertErrors = v);

        foreach (var (title, page) in new[] { ("Conta", main), ("Avançado", advanced) })
        {
            var tab = new TabPage(title) { BackColor = Theme.Background, AutoScroll = true };
            tab.Controls.Add(page);
            tabs.TabPages.Add(tab);
        }
        SetContent(tabs);

        if (existing != null)
        {
            var delete = new Button { Text = "Excluir conta", Size = new Size(110, 30), ForeColor = Theme.Red };
            delete.Click += (_, _) =>
            {
                // Any answer other than Yes leaves the dialog open and changes nothing.
                if (MessageBox.Show(this, $"Excluir a conta \"{existing.Title}\"?", "Conta SIP",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                DeleteRequested = true;
                DialogResult = DialogResult.OK;
            };
            ButtonRow.Controls.Add(delete);
        }
    }

    protected override string? Refuse()
    {
        // Both checks read the text boxes, not Result, and both are skipped for local accounts.
        // Example: with local checked and user and server blank, Refuse returns null and Apply
        // then clears Server.
        if (user.Text.Trim().Length == 0 && !local.Checked) return "Informe o usuário (ramal).";
        if (server.Text.Trim().Length == 0 && !local.Checked)
            return "Informe o servidor, ou marque conta local.";
        return null;
    }
}
