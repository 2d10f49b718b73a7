// LogicalToDeviceUnits(n) chamado sem receptor de dentro de um controle (membros de extensão pedem um).
global using static IxleRix.Compat;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace IxleRix;

/// <summary>
/// Membros do .NET mais novo que o Mono (net48) não tem. Cada um faz o trabalho de verdade,
/// para que os arquivos do projeto fiquem como estão.
/// </summary>
static class Compat
{
    extension(StreamReader reader)
    {
        /// <summary>ReadLineAsync que desiste (OperationCanceledException) quando o token cancela.</summary>
        public Task<string?> ReadLineAsync(CancellationToken ct) => Cancellable(reader.ReadLineAsync, ct);
    }

    // A leitura segue, mas quem espera desiste (OperationCanceledException) quando o token cancela.
    private static async Task<T> Cancellable<T>(Func<Task<T>> start, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var read = start();
        var cancelled = new TaskCompletionSource<bool>();
        using (ct.Register(() => cancelled.TrySetResult(true)))
            if (await Task.WhenAny(read, cancelled.Task) != read)
                throw new OperationCanceledException(ct);
        return await read;
    }

    extension(Process process)
    {
        /// <summary>Encerra o processo e, se pedido, todos os seus descendentes antes dele.</summary>
        public void Kill(bool entireProcessTree)
        {
            if (entireProcessTree)
                foreach (int child in ChildrenOf(process.Id))
                    try { Process.GetProcessById(child).Kill(true); } catch { }
            process.Kill();
        }
    }

    // No Linux o pai de cada processo está em /proc/<pid>/stat (4º campo, depois do nome entre parênteses).
    private static List<int> ChildrenOf(int pid)
    {
        var list = new List<int>();
        if (!Directory.Exists("/proc")) return list;
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out int id)) continue;
            try
            {
                string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                string[] f = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (int.Parse(f[1]) == pid) list.Add(id);
            }
            catch { }
        }
        return list;
    }

    // Control.LogicalToDeviceUnits: unidades de 96 DPI para pixels no DPI do controle.
    extension(Control control)
    {
        public int LogicalToDeviceUnits(int value)
        {
            if (!control.IsHandleCreated) return LogicalToDeviceUnits(value);
            using var g = control.CreateGraphics();
            return (int)Math.Round(value * g.DpiX / 96f);
        }
    }

    /// <summary>A mesma conversão no DPI da tela, que no Mono é o de todo controle.</summary>
    public static int LogicalToDeviceUnits(int value) => (int)Math.Round(value * ScreenDpi.Value / 96f);

    private static readonly Lazy<float> ScreenDpi = new(() =>
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        return g.DpiX;
    });

    // TextBox.PlaceholderText: a dica em cinza por cima da caixa enquanto ela está vazia.
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                if (!Hints.TryGetValue(box, out var hint))
                {
                    hint = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Cursor = Cursors.IBeam };
                    hint.Click += (_, _) => box.Focus();
                    box.Controls.Add(hint);
                    box.TextChanged += (_, _) => PlaceHint(box, hint);
                    box.Resize += (_, _) => PlaceHint(box, hint);
                    hint.SizeChanged += (_, _) => PlaceHint(box, hint);
                    Hints.Add(box, hint);
                }
                hint.Text = value;
                PlaceHint(box, hint);
            }
        }
    }

    private static readonly ConditionalWeakTable<TextBox, Label> Hints = new();

    // A dica segue o alinhamento do texto, afastada um pixel do cursor.
    private static void PlaceHint(TextBox box, Label hint)
    {
        hint.Visible = box.TextLength == 0 && hint.Text.Length > 0;
        int free = box.ClientSize.Width - hint.Width;
        hint.Location = new Point(box.TextAlign switch
        {
            HorizontalAlignment.Right => free - 2,
            HorizontalAlignment.Center => free / 2,
            _ => 1,
        }, Math.Max(0, (box.ClientSize.Height - hint.Height) / 2));
    }

    // string.Contains(valor, comparação), que o .NET Framework não tem.
    extension(string text)
    {
        public bool Contains(string value, StringComparison comparison) => text.IndexOf(value, comparison) >= 0;
    }

    // HttpContent.ReadAsByteArrayAsync com token (.NET 5+): desiste quando o token cancela.
    extension(System.Net.Http.HttpContent content)
    {
        public Task<byte[]> ReadAsByteArrayAsync(CancellationToken ct) => Cancellable(content.ReadAsByteArrayAsync, ct);
    }
}

// TimeOnly (.NET 6): hora do dia, que dá a volta à meia-noite ao somar minutos.
readonly struct TimeOnly
{
    private readonly long ticks;

    private TimeOnly(long ticks) => this.ticks = ((ticks % TimeSpan.TicksPerDay) + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay;

    public static TimeOnly FromDateTime(DateTime time) => new(time.TimeOfDay.Ticks);
    public TimeOnly AddMinutes(double minutes) => new(ticks + (long)(minutes * TimeSpan.TicksPerMinute));

    /// <summary>"HH:mm" ou "HH:mm:ss"; falso para texto vazio ou fora de um dia.</summary>
    public static bool TryParse(string? text, out TimeOnly result)
    {
        result = default;
        if (!TimeSpan.TryParse(text, out var time) || time < TimeSpan.Zero || time.Ticks >= TimeSpan.TicksPerDay) return false;
        result = new TimeOnly(time.Ticks);
        return true;
    }

    public static bool operator <(TimeOnly a, TimeOnly b) => a.ticks < b.ticks;
    public static bool operator >(TimeOnly a, TimeOnly b) => a.ticks > b.ticks;
    public static bool operator <=(TimeOnly a, TimeOnly b) => a.ticks <= b.ticks;
    public static bool operator >=(TimeOnly a, TimeOnly b) => a.ticks >= b.ticks;
}

// ApplicationConfiguration.Initialize(), gerado só pelos SDKs novos do Windows Forms.
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
