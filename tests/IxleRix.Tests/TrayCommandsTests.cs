/*
 * Calls TrayCommands.Execute with a command name and a JSON payload. It checks the effects on
 * files in temporary browser-profile folders and on the current user's registry, and checks that
 * odd input is absorbed without an exception.
 */
using System.Text.Json.Nodes;
using IxleRix.Tray;
using Microsoft.Win32;

namespace IxleRix.Tests;

/// <summary>The do_* commands that can act on this machine: browser cache and DPI scale.</summary>
public class TrayCommandsTests
{
    private static string Temp()
    {
        // The N-format GUID gives each call its own folder, so tests never see each other's files.
        string dir = Path.Combine(Path.GetTempPath(), "ixlerix-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string Touch(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }

    [Fact]
    public void BrowserCacheCleansProfilesAndLeavesTheRest()
    {
        string local = Temp(), roaming = Temp();
        // On Unix, LocalApplicationData resolves to XDG_DATA_HOME and ApplicationData resolves to
        // XDG_CONFIG_HOME, so the Chrome and Firefox paths below land in these temporary folders.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", roaming);
        string chrome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
        string firefox = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles", "abc.default");
        // History, cookies and caches are expected to be removed from the Default and Profile 2
        // profiles and from the Firefox profile.
        string[] gone =
        {
            Touch(Path.Combine(chrome, "Default", "History")),
            Touch(Path.Combine(chrome, "Default", "Network", "Cookies")),
            Touch(Path.Combine(chrome, "Profile 2", "Cache", "data_0")),
            Touch(Path.Combine(chrome, "Profile 2", "Service Worker", "CacheStorage", "x")),
            Touch(Path.Combine(firefox, "places.sqlite")),
            Touch(Path.Combine(firefox, "cache2", "entries", "1")),
        };
        // Bookmarks, the System Profile folder, Local State and Firefox prefs are expected to
        // survive.
        string[] kept =
        {
            Touch(Path.Combine(chrome, "Default", "Bookmarks")),
            Touch(Path.Combine(chrome, "System Profile", "History")),
            Touch(Path.Combine(chrome, "Local State")),
            Touch(Path.Combine(firefox, "prefs.js")),
        };

        TrayCommands.Execute("do_browser_cache", new JsonObject());

        Assert.All(gone, p => Assert.False(File.Exists(p), p));
        Assert.False(Directory.Exists(Path.Combine(chrome, "Profile 2", "Cache")));
        Assert.All(kept, p => Assert.True(File.Exists(p), p));
    }

    /// <summary>
    /// 125 maps to 125*96/100 = 120 and 150 maps to 144, while 175 is expected to write 96 rather
    /// than 168.
    /// </summary>
    [Theory]
    [InlineData(125, 120)]
    [InlineData(150, 144)]
    [InlineData(175, 96)]
    public void ScaleWritesLogPixels(int percent, int dpi)
    {
        // Mono keeps its registry under the test run's own home folder (test.runsettings).
        Assert.StartsWith("/tmp/ixlerix-tests-home", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
        // Deleting LogPixels first, with false so that a missing value is not an error, means the
        // read below sees only what Execute wrote.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop")) key.DeleteValue("LogPixels", false);
        TrayCommands.Execute("do_scale", new JsonObject { ["percent"] = percent });
        using var read = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop")!;
        Assert.Equal(dpi, read.GetValue("LogPixels"));
        Assert.Equal(1, read.GetValue("Win8DpiScaling"));
    }

    [Theory]
    [InlineData("do_nada", "{}")]
    [InlineData("do_scale", "{\"percent\":\"muito\"}")]
    [InlineData("do_display", "{\"mode\":42}")]
    [InlineData("do_volume", "{\"saida_volume\":50}")]
    [InlineData("do_printer_connection", "{\"host\":\"\\\\\\\\srv\\\\fila\\\" /x\"}")]
    [InlineData("do_monitor_layout", "{\"itens\":[{\"device_name\":\"\\\\\\\\.\\\\DISPLAY1\",\"x\":0,\"y\":0}]}")]
    [InlineData("do_monitor_brilho", "{\"brilho\":500}")]
    public void UnknownOrMalformedCommandsNeverThrow(string name, string payload)
    {
        // The test passes only if Execute returns without throwing on each name and payload.
        TrayCommands.Execute(name, (JsonObject)JsonNode.Parse(payload)!);
    }
}
