using System.Diagnostics;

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
        public async Task<string?> ReadLineAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var read = reader.ReadLineAsync();
            var cancelled = new TaskCompletionSource<bool>();
            using (ct.Register(() => cancelled.TrySetResult(true)))
                if (await Task.WhenAny(read, cancelled.Task) != read)
                    throw new OperationCanceledException(ct);
            return await read;
        }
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

    // HttpContent.ReadAsByteArrayAsync com token (.NET 5+): desiste quando o token cancela.
    extension(System.Net.Http.HttpContent content)
    {
        public async Task<byte[]> ReadAsByteArrayAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var read = content.ReadAsByteArrayAsync();
            var cancelled = new TaskCompletionSource<bool>();
            using (ct.Register(() => cancelled.TrySetResult(true)))
                if (await Task.WhenAny(read, cancelled.Task) != read)
                    throw new OperationCanceledException(ct);
            return await read;
        }
    }
}
