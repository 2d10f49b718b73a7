namespace IxleRix.Fone.UI;

/// <summary>Caracteres da fonte de ícones (Segoe MDL2 Assets) que os botões usam.</summary>
internal static class Glyph
{
    public const string Phone = "\uE717";
    public const string Call = "\uE717";
    public const string Hangup = "\uE778";
    public const string Menu = "\uE700";
    public const string Voicemail = "\uE715";
    public const string Chat = "\uE8BD";
    public const string Contacts = "\uE77B";
    public const string History = "\uE81C";
    public const string Hold = "\uE769";
    public const string Resume = "\uE768";
    public const string Mic = "\uE720";
    public const string MicOff = "\uEC54";
    public const string Speaker = "\uE767";
    public const string SpeakerOff = "\uE74F";
    public const string Transfer = "\uE8AB";
    public const string Conference = "\uE716";
    public const string Record = "\uE7C8";
    public const string Add = "\uE710";
    public const string Edit = "\uE70F";
    public const string Delete = "\uE74D";
    public const string Clear = "\uE894";
    public const string Check = "\uE73E";
    public const string Backspace = "\uE750";
}
