/*
 * Keeps the call list from history.json, newest first. Add inserts at the front and saves, and
 * every save raises Changed.
 */
namespace IxleRix.Fone.Core;

/// <summary>Registro de chamadas (history.json), a mais recente primeiro.</summary>
public sealed class CallHistory
{
    public List<CallRecord> Items { get; } = Storage.Load<List<CallRecord>>("history.json");

    public event Action? Changed;

    public void Add(CallRecord record)
    {
        Items.Insert(0, record);
        Save();
    }

    public void Save()
    {
        Storage.Save("history.json", Items);
        Changed?.Invoke();
    }
}
