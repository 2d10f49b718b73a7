// Stand-in do serviço Windows IxleRixSvc: mono IxleRixSvc.exe [arquivo de dados]
// Serve a pipe "IxleRix"; cada linha da entrada padrão muda os dados (help lista as linhas).
using IxleRix.Svc;

string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "painel.json");
var panel = new Panel(file);
using var host = new PipeHost(panel.Handle);
panel.Push = host.Broadcast;
host.Start();
Console.WriteLine($"IxleRixSvc (stand-in): pipe {PipeHost.PipeName}, dados em {file}. Digite help.");
while (Console.ReadLine() is { } line)
{
    string answer = panel.Console(line);
    if (answer.Length > 0) Console.WriteLine(answer);
}
// Sem entrada padrão (rodando em segundo plano): continua servindo.
if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite);
