using System.Text.Json;

namespace IxleRix.Fone.Core;

/// <summary>Arquivos JSON do usuário numa pasta própria dentro de ApplicationData.</summary>
public static class Storage
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalvimexSip Domain");

    public static string LogFile => Path.Combine(Folder, "sip.log");

    /// <summary>Lê o arquivo; se não existe ou não se lê, começa do zero.</summary>
    public static T Load<T>(string file) where T : new()
    {
        try
        {
            string path = Path.Combine(Folder, file);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? new T();
        }
        catch { }
        return new T();
    }

    public static void Save(string file, object obj)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, file), JsonSerializer.Serialize(obj, obj.GetType(), Json));
    }
}
