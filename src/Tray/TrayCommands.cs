/*
 * Carries out commands inside the logged-on user's session. Execute takes an event name and a JSON
 * payload and passes them to a handler for audio volume, display switching, DPI scaling,
 * workstation lock, default printer, network printer connection, browser data cleanup, monitor
 * position, monitor mode or brightness. Each handler reads its own payload keys and uses defaults
 * when keys are missing. Handlers either call Win32, WMI and audio APIs directly or start a hidden
 * helper process, and they swallow most of their own failures. Execute also wraps the whole
 * dispatch in a catch-all. The default-printer and monitor handlers share LogTrayCmd, which
 * appends timestamped lines to a file in the user's temp folder.
 */
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace IxleRix.Tray;

/// <summary>
/// Executa comandos da CentralSip (Painel.do_*) na sessão do usuário logado.
///
/// Por que aqui e não no serviço? O serviço roda em Session 0 (sem GUI/áudio);
/// o áudio default do Windows muda por usuário, então estes comandos precisam
/// rodar dentro da sessão do usuário.
/// </summary>
public static class TrayCommands
{
    /// <summary>
    /// An unknown event name matches no case and does nothing. A missing "percent" becomes 100,
    /// which DoScale turns into 96 DPI. A missing "mode" or "nome" becomes an empty string, which
    /// its handler rejects.
    /// </summary>
    public static void Execute(string eventName, JsonObject payload)
    {
        // The catch also covers GetValue throwing when a key holds the wrong JSON type, for
        // example "percent":"150" sent as a string instead of a number.
        try
        {
            switch (eventName)
            {
                case "do_volume":     DoVolume(payload); break;
                case "do_display":    DoDisplay(payload["mode"]?.GetValue<string>() ?? ""); break;
                case "do_scale":      DoScale(payload["percent"]?.GetValue<int>() ?? 100); break;
                case "do_browser_cache": DoBrowserCacheClean(); break;
                case "do_lock":       DoLock(); break;
                case "do_default_printer": DoDefaultPrinter(payload["nome"]?.GetValue<string>() ?? ""); break;
                case "do_printer_connection": DoPrinterConnection(payload); break;
                case "do_monitor_layout": DoMonitorLayout(payload); break;
                case "do_monitor_modo":   DoMonitorModo(payload); break;
                case "do_monitor_brilho": DoMonitorBrilho(payload); break;
            }
        }
        catch { /* comando de terminal nunca derruba o processo */ }
    }

    // ---- Conexão de rede (impressora) -------------------------------------

    private static void DoPrinterConnection(JsonObject payload)
    {
        // payload vem da CentralSip: {"host": "\\prt-01\fila", "acao": "adicionar"|"remover"}
        // Esse 'host' vai para printui.dll,PrintUIEntry. Validação estrita garante
        // que SÓ caminhos UNC de impressora passam (\\servidor\fila), sem aspas,
        // para que o valor não escape do argumento /n.
        string host = payload["host"]?.GetValue<string>() ?? "";
        string acao = payload["acao"]?.GetValue<string>() ?? "adicionar";
        // Example: \\srv01\fila passes: two leading backslashes, a server part with no backslash
        // or quote, one backslash, then a queue part with no quote. \\srv01 alone, or any value
        // containing a double quote, fails, and the command is dropped without a log line.
        if (!Regex.IsMatch(host, @"^\\\\[^\\""]+\\[^""]+$")) return;

        // Any action other than exactly "remover" adds the connection with /in, and this includes
        // a missing "acao", which defaults to "adicionar".
        string opcao = acao == "remover" ? "/dn" : "/in";
        try
        {
            // The host is wrapped in quotes after /n. Because the regex rejects double quotes, the
            // value cannot end that quoted argument early. /q runs printui quietly.
            var psi = new ProcessStartInfo("rundll32.exe", $"printui.dll,PrintUIEntry {opcao} /n\"{host}\" /q")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            // Waits up to 60 seconds for printui to finish. On timeout the method returns and the
            // process keeps running.
            p?.WaitForExit(60000);
        }
        catch { }
    }

    // ---- Som --------------------------------------------------------------
    // cmd = { "saida_volume": int|null, "saida_mudo": bool|null,
    //         "entrada_volume": int|null, "entrada_mudo": bool|null }

    private static void DoVolume(JsonObject cmd)
    {
        try
        {
            // One enumerator serves both the output and the input lookups. If creating it throws,
            // the outer catch ends the command before any change is made.
            using var enumerator = new MMDeviceEnumerator();

            // The output endpoint is opened only when at least one output key is present. Render
            // with the Multimedia role is the user's default playback device.
            if (cmd["saida_volume"] != null || cmd["saida_mudo"] != null)
            {
                // Each direction has its own try, so a missing playback device does not stop the
                // capture settings below from being applied.
                try
                {
                    using MMDevice dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    var v = cmd["saida_volume"]?.GetValue<int>();
                    // The payload uses 0–100, while the endpoint takes a 0.0–1.0 scalar: 75
                    // becomes 0.75f.
                    if (v != null) dev.AudioEndpointVolume.MasterVolumeLevelScalar = v.Value / 100f;
                    var m = cmd["saida_mudo"]?.GetValue<bool>();
                    // Volume and mute are independent: {"saida_mudo": true} on its own mutes
                    // without changing the level.
                    if (m != null) dev.AudioEndpointVolume.Mute = m.Value;
                }
                catch { /* sem dispositivo de saída */ }
            }

            // Repeats the output steps for the default capture endpoint, using the entrada_* keys.
            if (cmd["entrada_volume"] != null || cmd["entrada_mudo"] != null)
            {
                try
                {
                    using MMDevice dev = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
                    var v = cmd["entrada_volume"]?.GetValue<int>();
                    if (v != null) dev.AudioEndpointVolume.MasterVolumeLevelScalar = v.Value / 100f;
                    var m = cmd["entrada_mudo"]?.GetValue<bool>();
                    if (m != null) dev.AudioEndpointVolume.Mute = m.Value;
                }
                catch { /* sem dispositivo de entrada */ }
            }
        }
        catch { }
    }

    // ---- Vídeo (múltiplos monitores) -------------------------------------
    // mode: internal | extend | clone | external — DisplaySwitch.exe embutido no Windows.

    private static void DoDisplay(string mode)
    {
        // Only the four listed modes map to a DisplaySwitch argument. Any other string gives an
        // empty argument, and the method returns before starting a process.
        string arg = mode switch
        {
            "internal" => "/internal",
            "extend"   => "/extend",
            "clone"    => "/clone",
            "external" => "/external",
            _ => ""
        };
        if (arg.Length == 0) return;
        try
        {
            // The process is started but not awaited, so the method returns while the display
            // change may still be in progress.
            Process.Start(new ProcessStartInfo("DisplaySwitch.exe", arg)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch { }
    }

    // ---- Escala (DPI) -----------------------------------------------------

    private static void DoScale(int percent)
    {
        // Only 125 and 150 have their own DPI values: 120 is 96 × 1.25 and 144 is 96 × 1.5. Every
        // other percent, including 100 and 175, falls back to 96.
        int dpi = percent switch { 125 => 120, 150 => 144, _ => 96 };
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", writable: true);
            // If the desktop key does not open, nothing is written and the message below is not
            // sent.
            if (key == null) return;
            key.SetValue("LogPixels", dpi, RegistryValueKind.DWord);
            key.SetValue("Win8DpiScaling", 1, RegistryValueKind.DWord);
            // Sent only after both registry writes succeed. The call waits at most 1000 ms and
            // discards its result, so a slow reply does not fail the command.
            SendMessageTimeout(new IntPtr(0xffff), 0x1A, IntPtr.Zero, IntPtr.Zero, 0x2, 1000, out _);
        }
        catch { }
    }

    // ---- Bloqueio de estação ---------------------------------------------

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam,
        uint fuFlags, uint uTimeout, out IntPtr lpdwResult);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    /// <summary>
    /// The rundll32 fallback runs only when the P/Invoke call throws. A false return from
    /// LockWorkStation goes to neither the fallback nor a retry.
    /// </summary>
    private static void DoLock()
    {
        try { LockWorkStation(); }
        catch
        {
            try
            {
                Process.Start(new ProcessStartInfo("rundll32.exe", "user32.dll,LockWorkStation")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
            catch { }
        }
    }

    // ---- Impressora padrão -----------------------------------------------

    /// <summary>
    /// Desliga o "gerenciamento automático de padrão" PRIMEIRO (via reg key
    /// LegacyDefaultPrinterMode=1) e só depois seta a impressora padrão via
    /// printui. Ordem importa: se setar o padrão antes de desligar o
    /// auto-manage, o Windows sobrescreve de volta para o que ele chamar de
    /// "padrão da rede" (mais recente usada) segundos depois.
    /// </summary>
    private static void DoDefaultPrinter(string nome)
    {
        // Blank names are rejected before any registry change, so a missing "nome" leaves the
        // auto-manage setting as it was.
        if (string.IsNullOrWhiteSpace(nome)) return;
        // Double quotes are stripped because the name goes inside quotes on the rundll32 command
        // line. For example, Fila "A" becomes Fila A.
        string safeName = nome.Replace("\"", "");
        LogTrayCmd($"do_default_printer: tentando setar '{safeName}' como padrão (desligando auto-manage antes)");

        // 1) Desliga auto-manage do Windows
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows", writable: true);
            // If the key does not open, the method still goes on to step 2. The value is written
            // only to the current user's hive.
            if (key != null)
            {
                key.SetValue("LegacyDefaultPrinterMode", 1, RegistryValueKind.DWord);
                LogTrayCmd("do_default_printer: LegacyDefaultPrinterMode=1 (auto-manage DESLIGADO)");
            }
            else
            {
                LogTrayCmd("do_default_printer: HKCU key não abriu (strange, mas vamos tentar setar o padrão mesmo assim)");
            }
        }
        catch (Exception ex)
        {
            LogTrayCmd($"do_default_printer: falha ao desligar auto-manage: {ex.Message}");
        }

        // 2) Agora seta o padrão via rundll32 printui.dll (metodo confiável)
        try
        {
            // The process is not awaited, so the log line below records only that rundll32 was
            // started, not that the default printer changed.
            Process.Start(new ProcessStartInfo("rundll32.exe",
                    $"printui.dll,PrintUIEntry /y /n \"{safeName}\"")
                { UseShellExecute = false, CreateNoWindow = true });
            LogTrayCmd($"do_default_printer: rundll32 printui.dll,PrintUIEntry /y /n \"{safeName}\" disparado");
        }
        catch (Exception ex)
        {
            LogTrayCmd($"do_default_printer: Process.Start rundll32 falhou: {ex.Message}");
        }
    }

    /// <summary>
    /// Write errors are swallowed so logging never breaks a command. The file sits in the temp
    /// folder of the user running this code and grows with every call.
    /// </summary>
    private static void LogTrayCmd(string msg)
    {
        try
        {
            string path = Path.Combine(Path.GetTempPath(), "ElmeRio.log");
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
        }
        catch { }
    }

    // ---- Cache do navegador ----------------------------------------------

    // Arquivos e pastas apagados em cada perfil: histórico, cookies e caches.
    private static readonly string[] ChromiumFiles = new[]
    {
        "History", "Cookies", @"Network\Cookies", @"Download Service\EntryDB"
    };

    /// <summary>
    /// These folders are deleted recursively inside each Chromium-family profile. The entries above
    /// are single files, deleted one by one.
    /// </summary>
    private static readonly string[] ChromiumFolders = new[]
    {
        "Cache", "Code Cache", "GPUCache",
        "Local Storage", "IndexedDB", "databases", @"Service Worker\CacheStorage"
    };

    /// <summary>
    /// The -wal and -shm companions of each SQLite database are listed too, so they are removed
    /// together with the main database file.
    /// </summary>
    private static readonly string[] FirefoxFiles = new[]
    {
        "places.sqlite", "places.sqlite-wal", "places.sqlite-shm",
        "cookies.sqlite", "cookies.sqlite-wal", "cookies.sqlite-shm",
        "webappsstore.sqlite", "downloads.sqlite"
    };

    /// <summary>
    /// storage\default is deleted recursively, like the two cache folders.
    /// </summary>
    private static readonly string[] FirefoxFolders = new[]
    {
        "cache2", "startupCache", @"storage\default"
    };

    /// <summary>
    /// Limpa histórico, cookies e cache de Chrome, Edge, Brave e Firefox do usuário.
    /// Fecha o navegador antes de deletar e relança em seguida (Chromium com
    /// --restore-last-session).
    /// </summary>
    private static void DoBrowserCacheClean()
    {
        // The browsers are handled one after another, and each one is closed, cleaned and
        // relaunched before the next one starts.
        try
        {
            // The first three data folders are under the local (non-roaming) AppData folder; the
            // last is under roaming AppData.
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roamingApp = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            CleanChromiumFamily(Path.Combine(localApp, @"Google\Chrome\User Data"), "chrome");
            CleanChromiumFamily(Path.Combine(localApp, @"Microsoft\Edge\User Data"), "msedge");
            CleanChromiumFamily(Path.Combine(localApp, @"BraveSoftware\Brave-Browser\User Data"), "brave");
            CleanFirefox(Path.Combine(roamingApp, @"Mozilla\Firefox\Profiles"));
        }
        catch { /* limpeza de cache nunca derruba o processo */ }
    }

    private static void CleanChromiumFamily(string userData, string processName)
    {
        // Returns before killing anything if this browser's data folder is absent, so a browser
        // running without that folder is left open.
        if (!Directory.Exists(userData)) return;

        // The browser processes are killed before anything is deleted, since a running browser
        // keeps its profile files open. The same pass collects the executable paths needed for the
        // relaunch.
        List<string> exePaths = KillAndCollectPaths(processName);

        var profiles = new List<string>();
        try
        {
            foreach (string dir in Directory.GetDirectories(userData))
            {
                string name = Path.GetFileName(dir);
                // Only "Default" and numbered folders such as "Profile 1" or "Profile 2" are
                // cleaned. Every other folder under User Data is left untouched.
                if (name == "Default" || name.StartsWith("Profile ", StringComparison.Ordinal))
                    profiles.Add(dir);
            }
        }
        catch { }

        // If listing the folders failed, the list is empty and nothing is deleted, but any browser
        // that was killed is still relaunched below.
        foreach (string profile in profiles)
        {
            foreach (string f in ChromiumFiles) TryDeleteFile(Path.Combine(profile, f));
            foreach (string d in ChromiumFolders) TryDeleteDir(Path.Combine(profile, d));
        }

        // Starts each distinct executable once. If the browser was not running, the list is empty
        // and nothing is started.
        RelaunchBrowsers(exePaths, "--restore-last-session");
    }

    private static void CleanFirefox(string profilesDir)
    {
        if (!Directory.Exists(profilesDir)) return;

        List<string> exePaths = KillAndCollectPaths("firefox");

        try
        {
            // Every subfolder of Profiles is treated as a profile, without the name filter used
            // for the Chromium family.
            foreach (string profile in Directory.GetDirectories(profilesDir))
            {
                foreach (string f in FirefoxFiles) TryDeleteFile(Path.Combine(profile, f));
                foreach (string d in FirefoxFolders) TryDeleteDir(Path.Combine(profile, d));
            }
        }
        catch { }

        // Relaunched with no arguments, unlike the Chromium family, which gets
        // --restore-last-session.
        RelaunchBrowsers(exePaths, "");
    }

    /// <summary>
    /// Mata o processo e devolve os caminhos dos executáveis encontrados ANTES do kill,
    /// para podermos relançar de forma confiável (variável de ambiente PATH não garante
    /// que "chrome.exe" esteja resolvível em todos os ambientes).
    /// </summary>
    private static List<string> KillAndCollectPaths(string processName)
    {
        // Paths are collected without duplicates, ignoring case. For example, ten processes of one
        // browser all report the same executable, so the list gets one entry and the browser is
        // relaunched once.
        var paths = new List<string>();
        try
        {
            foreach (Process p in Process.GetProcessesByName(processName))
            {
                try
                {
                    string? exe = null;
                    // If the module path cannot be read, the process is still killed. It simply
                    // adds no path, so the browser is relaunched only if another of its processes
                    // gave one.
                    try { exe = p.MainModule?.FileName; } catch { /* sem permissão p/ MainModule */ }
                    if (!string.IsNullOrEmpty(exe) && !paths.Contains(exe, StringComparer.OrdinalIgnoreCase))
                        paths.Add(exe);
                    // Killing the whole tree also ends child processes. Later entries from the
                    // same snapshot may already be gone, and the per-process catch absorbs their
                    // failures.
                    p.Kill(entireProcessTree: true);
                    // Waits up to 3 seconds per process so files can be released before deletion
                    // begins. The result of the wait is ignored.
                    p.WaitForExit(3000);
                }
                catch { }
            }
        }
        catch { }
        return paths;
    }

    private static void RelaunchBrowsers(List<string> exePaths, string arguments)
    {
        foreach (string exe in exePaths)
        {
            try
            {
                // The browser is started by its full collected path, in its own folder, with a
                // visible window, so it does not depend on PATH.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
                });
            }
            catch { }
        }
    }

    private static void TryDeleteFile(string path)
    {
        // A locked or access-denied file is left in place, and cleanup moves on to the next item.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void TryDeleteDir(string path)
    {
        // A recursive delete can stop partway on a locked file and leave the rest of that folder;
        // the error is swallowed.
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }

    // ---- Monitor (layout / modo / brilho) -------------------------------
    // Layout:
    //   1) EnumDisplaySettingsEx(NOME_DEVICE, ENUM_CURRENT_SETTINGS, &dm, 0)
    //   2) Ajustar dmPositionX/Y
    //   3) ChangeDisplaySettingsEx(NOME_DEVICE, &dm, 0, CDS_UPDATEREGISTRY | CDS_NORESET, 0)
    //   Commit final: ChangeDisplaySettingsEx(null, 0, 0, 0, 0) aplica todos os pendentes.

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TR_DEVMODE
    {
        /// <summary>
        /// Mirrors the display layout of the Win32 DEVMODE structure field by field. The marshaller
        /// depends on this exact order and on the 32-character name buffers, so fields must not be
        /// reordered or removed.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion; public ushort dmDriverVersion; public ushort dmSize;
        public ushort dmDriverExtra; public uint dmFields;
        /// <summary>
        /// Position, orientation and fixed output form the display branch of the native union,
        /// which is why they come right after dmFields.
        /// </summary>
        public int dmPositionX; public int dmPositionY;
        public uint dmDisplayOrientation; public uint dmDisplayFixedOutput;
        public short dmColor; public short dmDuplex; public short dmYResolution;
        public short dmTTOption; public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        /// <summary>
        /// dmPelsWidth, dmPelsHeight and dmDisplayFrequency are the fields DoMonitorModo rewrites.
        /// </summary>
        public ushort dmLogPixels; public uint dmBitsPerPel; public uint dmPelsWidth; public uint dmPelsHeight;
        public uint dmDisplayFlags; public uint dmDisplayFrequency;
        public uint dmICMMethod; public uint dmICMIntent; public uint dmMediaType;
        public uint dmDitherType; public uint dmReserved1; public uint dmReserved2;
        public uint dmPanningWidth; public uint dmPanningHeight;
    }

    /// <summary>
    /// Makes EnumDisplaySettingsEx return the mode currently in use rather than an entry from the
    /// list of supported modes.
    /// </summary>
    private const int ENUM_CURRENT_SETTINGS = -1;
    /// <summary>
    /// The DM_* bits go into dmFields and tell ChangeDisplaySettingsEx which members of the
    /// structure to apply.
    /// </summary>
    private const uint DM_POSITION           = 0x00000020;
    private const uint DM_PELSWIDTH          = 0x00080000;
    private const uint DM_PELSHEIGHT         = 0x00100000;
    private const uint DM_DISPLAYFREQUENCY   = 0x00400000;
    private const uint DM_DISPLAYORIENTATION = 0x00000080;
    /// <summary>
    /// CDS_UPDATEREGISTRY stores the change. Combined with CDS_NORESET, the change is staged and
    /// not applied until a later commit call.
    /// </summary>
    private const uint CDS_UPDATEREGISTRY    = 0x00000001;
    private const uint CDS_NORESET           = 0x10000000;
    private const uint CDS_RESET             = 0x40000000;
    private const int  DISP_CHANGE_SUCCESSFUL = 0;

    /// <summary>
    /// The caller must set dmSize before this call; both monitor handlers do so.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern bool EnumDisplaySettingsEx(string? lpszDeviceName, int iModeNum,
        ref TR_DEVMODE lpDevMode, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string? lpszDeviceName, ref TR_DEVMODE lpDevMode,
        IntPtr hwnd, uint dwflags, IntPtr lParam);

    /// <summary>
    /// This overload takes a raw pointer so that a null device name and IntPtr.Zero can be passed.
    /// The layout commit uses this form to apply all staged changes.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string? lpszDeviceName,
        IntPtr lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);

    /// <summary>
    /// Expects {"itens":[{"device_name":..., "x":..., "y":...}]}. A missing x or y becomes 0, and
    /// entries that are not objects or have no name are skipped.
    /// </summary>
    private static void DoMonitorLayout(JsonObject payload)
    {
        LogTrayCmd("do_monitor_layout: iniciando");
        var itensNode = payload["itens"] as JsonArray;
        if (itensNode == null || itensNode.Count == 0) { LogTrayCmd("do_monitor_layout: payload sem 'itens'"); return; }
        int aplicados = 0;
        foreach (var node in itensNode)
        {
            if (node is not JsonObject item) continue;
            string deviceName = item["device_name"]?.GetValue<string>() ?? "";
            if (deviceName.Length == 0) continue;
            int posX = item["x"]?.GetValue<int>() ?? 0;
            int posY = item["y"]?.GetValue<int>() ?? 0;
            try
            {
                // dmSize is set before the query so the API knows how large a structure it may
                // fill.
                var dm = new TR_DEVMODE { dmSize = (ushort)Marshal.SizeOf<TR_DEVMODE>() };
                if (!EnumDisplaySettingsEx(deviceName, ENUM_CURRENT_SETTINGS, ref dm, 0))
                {
                    LogTrayCmd($"do_monitor_layout: EnumDisplaySettingsEx('{deviceName}') falhou");
                    continue;
                }
                dm.dmPositionX = posX;
                dm.dmPositionY = posY;
                // Only DM_POSITION is set, so the monitor is moved without touching resolution or
                // frequency, even though dm holds their current values.
                dm.dmFields = DM_POSITION;
                // CDS_NORESET only stages each position. For example, items at (0,0) and (1920,0)
                // are both staged, and the single commit below applies them together.
                int rc = ChangeDisplaySettingsEx(deviceName, ref dm, IntPtr.Zero, CDS_UPDATEREGISTRY | CDS_NORESET, IntPtr.Zero);
                LogTrayCmd($"do_monitor_layout: {deviceName} -> ({posX},{posY}) retorno={rc}");
                if (rc == DISP_CHANGE_SUCCESSFUL) aplicados++;
            }
            catch (Exception ex) { LogTrayCmd($"do_monitor_layout erro em '{deviceName}': {ex.Message}"); }
        }
        // The commit runs only when at least one item was staged successfully. With none staged,
        // no commit call is made.
        if (aplicados > 0)
        {
            try
            {
                int rc = ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
                LogTrayCmd($"do_monitor_layout: commit final retorno={rc} (aplicados={aplicados})");
            }
            catch (Exception ex) { LogTrayCmd($"do_monitor_layout: commit falhou: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Reads device_name plus optional w, h, hz and orientacao. It starts from the monitor's
    /// current mode, so values that are not given stay as they are.
    /// </summary>
    private static void DoMonitorModo(JsonObject payload)
    {
        string deviceName = payload["device_name"]?.GetValue<string>() ?? "";
        if (deviceName.Length == 0) { LogTrayCmd("do_monitor_modo: device_name vazio"); return; }
        try
        {
            var dm = new TR_DEVMODE { dmSize = (ushort)Marshal.SizeOf<TR_DEVMODE>() };
            if (!EnumDisplaySettingsEx(deviceName, ENUM_CURRENT_SETTINGS, ref dm, 0))
            {
                LogTrayCmd($"do_monitor_modo: EnumDisplaySettingsEx('{deviceName}') falhou");
                return;
            }
            uint fields = 0;
            int? w = payload["w"]?.GetValue<int>();
            int? h = payload["h"]?.GetValue<int>();
            int? hz = payload["hz"]?.GetValue<int>();
            int? orientacao = payload["orientacao"]?.GetValue<int>();
            uint atualOr = dm.dmDisplayOrientation;
            uint novaOr = atualOr;
            // Orientation values 0–3 are accepted. Anything else, or a missing key, keeps the
            // current orientation and leaves its bit out of dmFields.
            if (orientacao is >= 0 and <= 3) { novaOr = (uint)orientacao; dm.dmDisplayOrientation = novaOr; fields |= DM_DISPLAYORIENTATION; }
            // Odd values (1 and 3) count as portrait here, so width and height are swapped only
            // when the orientation moves between odd and even.
            bool ehPortraitAtual = atualOr % 2 == 1;
            bool ehPortraitNova = novaOr % 2 == 1;
            bool trocouOrientacao = ehPortraitAtual != ehPortraitNova;
            uint pelsW = dm.dmPelsWidth, pelsH = dm.dmPelsHeight;
            // An explicit w and h pair cancels the swap. If only one of them is given, both are
            // ignored and the current size is kept.
            if (w != null && h != null) { pelsW = (uint)w.Value; pelsH = (uint)h.Value; trocouOrientacao = false; }
            // Example: the monitor is at 1920x1080 with orientation 0, and orientacao=1 arrives
            // with no size. Portrait changes, so the new mode is 1080x1920.
            if (trocouOrientacao) { uint tmp = pelsH; pelsH = pelsW; pelsW = tmp; }
            dm.dmPelsWidth = pelsW; dm.dmPelsHeight = pelsH;
            // Width and height are always sent, even when unchanged, so the requested orientation
            // and size are applied together.
            fields |= DM_PELSWIDTH | DM_PELSHEIGHT;
            // Frequency is sent only for a positive value. Otherwise the current frequency stays,
            // and the log line below prints that value.
            if (hz is > 0)
            {
                dm.dmDisplayFrequency = (uint)hz.Value;
                fields |= DM_DISPLAYFREQUENCY;
            }
            dm.dmFields = fields;
            // Without CDS_NORESET, this change is applied at once as well as stored, unlike the
            // staged layout positions.
            int rc = ChangeDisplaySettingsEx(deviceName, ref dm, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
            LogTrayCmd($"do_monitor_modo: {deviceName} -> {pelsW}x{pelsH}@{dm.dmDisplayFrequency}Hz or={novaOr} retorno={rc}");
        }
        catch (Exception ex) { LogTrayCmd($"do_monitor_modo erro em '{deviceName}': {ex.Message}"); }
    }

    private static void DoMonitorBrilho(JsonObject payload)
    {
        // A missing "brilho" becomes -1. Like any value outside 0–100, it is logged and rejected.
        int nivel = payload["brilho"]?.GetValue<int>() ?? -1;
        if (nivel is < 0 or > 100) { LogTrayCmd($"do_monitor_brilho: nivel invalido={nivel}"); return; }
        // 1) WMI primeiro.
        bool sucesso = false;
        try
        {
            // The WMI instances are tried in turn, and the loop stops at the first one that
            // accepts the call, so only one instance is set.
            using var searcher = new System.Management.ManagementClass(@"root\WMI", "WmiMonitorBrightnessMethods", null);
            foreach (System.Management.ManagementObject obj in searcher.GetInstances())
            {
                try
                {
                    // The arguments are a timeout of 0 and the level narrowed to a byte. The
                    // narrowing loses nothing, because the range was checked above.
                    obj.InvokeMethod("WmiSetBrightness", new object[] { 0u, (byte)nivel });
                    sucesso = true;
                    LogTrayCmd($"do_monitor_brilho: WMI OK nivel={nivel}");
                    break;
                }
                catch (Exception ex) { LogTrayCmd($"do_monitor_brilho: WMI falhou: {ex.Message}"); }
            }
        }
        catch { }
        // The DDC/CI path runs only when WMI returned no instance, every instance failed, or the
        // WMI query itself threw.
        if (sucesso) return;
        // 2) fallback DDC/CI via dxva2.dll (em C# puro p/ evitar process spawn a cada step).
        LogTrayCmd("do_monitor_brilho: tentando via DDC/CI (dxva2)");
        try
        {
            // The callback runs during this call, once for each display monitor. Every path
            // returns true, including errors, so enumeration always continues to the next monitor.
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (hMon, hdc, rc, data) =>
            {
                try
                {
                    uint count = 0;
                    // A monitor whose count query fails, or that reports no physical monitors, is
                    // skipped.
                    if (!GetNumberOfPhysicalMonitorsFromHMONITOR(hMon, ref count) || count == 0) return true;
                    var arr = new PHYSICAL_MONITOR[(int)count];
                    if (!GetPhysicalMonitorsFromHMONITOR(hMon, count, arr)) return true;
                    // The finally releases the physical monitor handles even when setting the
                    // brightness throws.
                    try
                    {
                        foreach (var m in arr)
                        {
                            // The 0–100 level is passed unchanged. Each physical monitor's result
                            // is logged, and a failure does not stop the rest.
                            bool ok = SetMonitorBrightness(m.hPhysicalMonitor, (uint)nivel);
                            LogTrayCmd($"do_monitor_brilho DDC: '{m.szPhysicalMonitorDescription}' ok={ok} nivel={nivel}");
                        }
                    }
                    finally { try { DestroyPhysicalMonitors(count, arr); } catch { } }
                }
                catch (Exception ex) { LogTrayCmd($"do_monitor_brilho DDC inner erro: {ex.Message}"); }
                return true;
            }, IntPtr.Zero);
        }
        catch (Exception ex) { LogTrayCmd($"do_monitor_brilho DDC outer erro: {ex.Message}"); }
    }

    /// <summary>
    /// The lambda in DoMonitorBrilho is converted to this delegate and only has to live for the
    /// synchronous EnumDisplayMonitors call.
    /// </summary>
    private delegate bool MonitorEnumProcTray(IntPtr hMonitor, IntPtr hdcMonitor, IntPtr lprcMonitor, IntPtr dwData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PHYSICAL_MONITOR
    {
        /// <summary>
        /// This handle is released by DestroyPhysicalMonitors. The 128-character description is
        /// used only in log lines.
        /// </summary>
        public IntPtr hPhysicalMonitor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szPhysicalMonitorDescription;
    }

    /// <summary>
    /// The count from this call sizes the array passed to GetPhysicalMonitorsFromHMONITOR and later
    /// to DestroyPhysicalMonitors.
    /// </summary>
    [DllImport("dxva2.dll", EntryPoint = "GetNumberOfPhysicalMonitorsFromHMONITOR")]
    private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, ref uint pdwNumberOfPhysicalMonitors);

    [DllImport("dxva2.dll", EntryPoint = "GetPhysicalMonitorsFromHMONITOR")]
    private static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr hMonitor, uint dwPhysicalMonitorArraySize,
        [Out] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

    [DllImport("dxva2.dll", EntryPoint = "SetMonitorBrightness")]
    private static extern bool SetMonitorBrightness(IntPtr hMonitor, uint dwNewBrightness);

    [DllImport("dxva2.dll", EntryPoint = "DestroyPhysicalMonitors")]
    private static extern bool DestroyPhysicalMonitors(uint dwPhysicalMonitorArraySize,
        [In] PHYSICAL_MONITOR[] pPhysicalMonitorArray);

    [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip,
        MonitorEnumProcTray lpfnEnum, IntPtr dwData);
}
