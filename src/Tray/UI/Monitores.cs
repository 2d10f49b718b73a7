using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace IxleRix.Tray.UI;

/// <summary>
/// Lista os monitores desta sessão para o painel, com os mesmos campos que os comandos
/// do_monitor_layout (device_name, x, y) e do_monitor_modo (w, h, hz, orientacao) usam de volta.
/// </summary>
internal static class Monitores
{
    public static JsonArray Enumerar(out string diag)
    {
        var lista = new JsonArray();
        var notas = new List<string>();
        foreach (var tela in Screen.AllScreens)
        {
            // Frequência e orientação só o modo atual do driver sabe; sem ele ficam 0.
            int hz = 0, orientacao = 0;
            try
            {
                var dm = new TrayCommands.TR_DEVMODE { dmSize = (ushort)Marshal.SizeOf<TrayCommands.TR_DEVMODE>() };
                if (TrayCommands.EnumDisplaySettingsEx(tela.DeviceName, ENUM_CURRENT_SETTINGS, ref dm, 0))
                {
                    hz = (int)dm.dmDisplayFrequency;
                    orientacao = (int)dm.dmDisplayOrientation;
                }
                else notas.Add($"{tela.DeviceName}: modo atual não lido");
            }
            catch (Exception ex) { notas.Add($"{tela.DeviceName}: {ex.GetType().Name}"); }

            lista.Add(new JsonObject
            {
                ["device_name"] = tela.DeviceName,
                ["x"] = tela.Bounds.X,
                ["y"] = tela.Bounds.Y,
                ["w"] = tela.Bounds.Width,
                ["h"] = tela.Bounds.Height,
                ["hz"] = hz,
                ["orientacao"] = orientacao,
                ["primario"] = tela.Primary,
            });
        }
        diag = $"telas={lista.Count}" + (notas.Count > 0 ? "; " + string.Join("; ", notas) : "");
        return lista;
    }

    private const int ENUM_CURRENT_SETTINGS = -1;
}
