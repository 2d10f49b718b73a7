/*
 * Holds one call transfer, either made here or requested by the other side, which
 * TransferPayload.From turns into what the panel receives.
 */
namespace IxleRix.Fone.Core;

public enum TransferKind
{
    Blind,
    Attended,
    // O outro lado pediu a transferência (REFER recebido).
    Requested,
}

public sealed class TransferRecord
{
    /// <summary>
    /// A 32-character hex Guid in "N" format, with no dashes, made fresh for each new record.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Uid da chamada transferida.</summary>
    public string CallId { get; set; } = "";
    public string Account { get; set; } = "";
    public TransferKind Kind { get; set; }
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Target { get; set; } = "";
    public bool Success { get; set; }
    public string Info { get; set; } = "";
    public DateTime Time { get; set; } = DateTime.Now;
}
