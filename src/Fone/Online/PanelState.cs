namespace IxleRix.Fone.Online;

/// <summary>O que o sincronismo lembra entre execuções (panel.json).</summary>
public sealed class PanelState
{
    public string Perfil { get; set; } = "";
    public string ContactsVersion { get; set; } = "";
    /// <summary>Versão do programa que baixou os contatos atuais.</summary>
    public string ContactsAppVersion { get; set; } = "";
    public string SipHash { get; set; } = "";
    public int ControlRev { get; set; }
    public bool AgreedDnd { get; set; }
    public bool AgreedAutoAnswer { get; set; }
}

/// <summary>Registros ainda não confirmados pelo painel (panel_queue.json).</summary>
public sealed class PanelQueue
{
    public List<CallPayload> Calls { get; set; } = [];
    public List<TransferPayload> Transfers { get; set; } = [];
}

/// <summary>Estado do telefone no momento do sincronismo.</summary>
public sealed record PanelSnapshot(
    string RamalId, string RamalName, string Server, string Registration,
    int CallsInProgress, bool DoNotDisturb, bool AutoAnswer, string DndReason, bool Ringing);
