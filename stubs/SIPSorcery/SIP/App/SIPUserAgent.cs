// Stands in for SIPSorcery's SIPUserAgent (placeholder while calls are written).
namespace SIPSorcery.SIP.App;

public class SIPUserAgent
{
    internal void OnDialogRequest(SIPRequest req) { }
}
