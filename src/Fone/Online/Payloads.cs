/*
 * Converts call and transfer history records into the objects sent to the panel. Each From method
 * copies the fields one to one, maps the kind enum to a Portuguese code string and formats the
 * local time through PanelSync.Iso.
 */
using IxleRix.Fone.Core;

namespace IxleRix.Fone.Online;

/// <summary>Uma chamada do histórico como vai ao painel (nomes em snake_case).</summary>
public sealed class CallPayload
{
    /// <summary>
    /// This carries the CallRecord.Id unchanged. A TransferPayload's ChamadaUid can point at the
    /// same value through TransferRecord.CallId.
    /// </summary>
    public string Uid { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Inicio { get; set; } = "";
    public int Duracao { get; set; }
    /// <summary>
    /// Stays null when the record has no ring time, so a missing value reaches the panel as null
    /// rather than 0.
    /// </summary>
    public int? Toque { get; set; }
    public string Info { get; set; } = "";
    public string Conta { get; set; } = "";
    public string TransferidaPara { get; set; } = "";

    /// <summary>
    /// The switch ends in a discard, so CallKind.NotAnsweredHere and any value outside the named
    /// cases are sent as "nao_atendida".
    /// </summary>
    public static CallPayload From(CallRecord r) => new()
    {
        Uid = r.Id,
        Tipo = r.Kind switch
        {
            CallKind.Incoming => "recebida",
            CallKind.Outgoing => "efetuada",
            CallKind.Missed => "perdida",
            CallKind.Rejected => "recusada",
            CallKind.DndRejected => "recusada_dnd",
            CallKind.NoAnswer => "sem_resposta",
            CallKind.Busy => "ocupado",
            CallKind.OutOfSchedule => "fora_de_escala",
            _ => "nao_atendida",
        },
        Numero = r.Number,
        Nome = r.Name,
        Inicio = PanelSync.Iso(r.Time),
        Duracao = r.DurationSeconds,
        Toque = r.RingSeconds,
        Info = r.Info,
        Conta = r.Account,
        TransferidaPara = r.TransferredTo,
    };
}

/// <summary>Uma transferência como vai ao painel.</summary>
public sealed class TransferPayload
{
    public string Uid { get; set; } = "";
    public string ChamadaUid { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Numero { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Destino { get; set; } = "";
    public bool Sucesso { get; set; }
    public string Info { get; set; } = "";
    public string Conta { get; set; } = "";
    public string Quando { get; set; } = "";

    /// <summary>
    /// Blind becomes "cega" and Attended becomes "assistida". Every other value, Requested
    /// included, becomes "solicitada".
    /// </summary>
    public static TransferPayload From(TransferRecord t) => new()
    {
        Uid = t.Id,
        ChamadaUid = t.CallId,
        Tipo = t.Kind switch
        {
            TransferKind.Blind => "cega",
            TransferKind.Attended => "assistida",
            _ => "solicitada",
        },
        Numero = t.Number,
        Nome = t.Name,
        Destino = t.Target,
        Sucesso = t.Success,
        Info = t.Info,
        Conta = t.Account,
        Quando = PanelSync.Iso(t.Time),
    };
}
