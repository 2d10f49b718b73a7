namespace IxleRix.Fone.Core;

public enum CallKind
{
    Incoming,
    Outgoing,
    Missed,
    Rejected,
    DndRejected,
    NoAnswer,
    Busy,
    OutOfSchedule,
    // Perdida aqui, mas atendida por outro ramal (reclassificada pelo painel).
    NotAnsweredHere,
}

/// <summary>Uma linha do histórico de chamadas.</summary>
public sealed class CallRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public CallKind Kind { get; set; }
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime Time { get; set; } = DateTime.Now;
    public int DurationSeconds { get; set; }
    /// <summary>Segundos tocando antes de atender ou desistir (só recebidas).</summary>
    public int? RingSeconds { get; set; }
    public string Info { get; set; } = "";
    /// <summary>Conta SIP (usuario@dominio) em que a chamada aconteceu.</summary>
    public string Account { get; set; } = "";
    public string TransferredTo { get; set; } = "";
    /// <summary>Ramal que atendeu quando não foi aqui.</summary>
    public string AtendidaPor { get; set; } = "";
}
