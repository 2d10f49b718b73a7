using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace IxleRix.Tray;

/// <summary>
/// Mini IPC client sobre UMA named pipe full-duplex:
///   - 1x NamedPipeClientStream (full-duplex)
///   - read-loop background em ReadLineAsync(readCt) — single-thread reader
///   - write serializado por SemaphoreSlim _writeLock
///   - request-reply: um request pendente por vez, aguardando a próxima resposta com timeout.
/// </summary>
public sealed class IpcClient : IDisposable
{
    /// <summary>
    /// Both sides must use this exact name; the client connects only to a server on the local
    /// machine (".").
    /// </summary>
    public const string PipeName = "IxleRix";

    private NamedPipeClientStream? _stream;
    private StreamReader? _reader;
    // Semaphore de escrita: SemaphoreSlim garante apenas 1 escrita simultânea.
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    // Semaphore de requisição: evita poluir o pending reply slot com
    // múltiplos requests paralelos.
    private readonly SemaphoreSlim _reqLock = new(1, 1);

    // O que o read loop vai entregar quando chega um reply.
    private TaskCompletionSource<JsonObject>? _pendingReply;
    // Respostas ainda devidas a requests que expiraram: chegam em ordem e são descartadas.
    private int _staleReplies;
    private readonly object _replyGate = new();
    private CancellationTokenSource? _cts;
    private Task? _readLoopTask;

    public event Action<JsonObject>? EventReceived;
    public event Action? ConnectionChanged;

    public bool Connected => _stream?.IsConnected == true;

    /// <summary>
    /// Cria nova named-pipe e dispara o read-loop em background.
    /// Retorna true se conectou dentro do timeout.
    /// </summary>
    public async Task<bool> ConnectAsync(TimeSpan timeout)
    {
        try
        {
            // Cancelling the old token stops any previous read loop before its stream is replaced,
            // so two loops never read at once.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            _stream?.Dispose();
            _staleReplies = 0;

            _stream = new NamedPipeClientStream(
                ".", PipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);

            // Dispose (ou um novo ConnectAsync) cancela também a conexão em curso: no Mono ela se completaria
            // depois, num cliente já descartado.
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            connectCts.CancelAfter(timeout);
            await _stream.ConnectAsync(connectCts.Token);

            // leaveOpen keeps the reader from owning the pipe; the stream is disposed separately
            // here and in the read loop.
            _reader = new StreamReader(_stream, Encoding.UTF8, false, 4096, leaveOpen: true);

            // Inicia o read loop como background task.
            _readLoopTask = ReadLoop(_cts.Token);

            // Raised on both success and failure so subscribers can re-read Connected.
            ConnectionChanged?.Invoke();
            return true;
        }
        catch
        {
            _stream?.Dispose();
            _stream = null;
            _reader = null;
            ConnectionChanged?.Invoke();
            return false;
        }
    }

    /// <summary>
    /// Read-loop em background.
    /// Single-thread reader — nenhum outro código lê do pipe.
    /// </summary>
    private async Task ReadLoop(CancellationToken ct)
    {
        try
        {
            // A null line means the server closed the pipe; any read error is also treated as
            // disconnection.
            while (!ct.IsCancellationRequested && _reader is not null)
            {
                string? line;
                try { line = await _reader.ReadLineAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch { break; }
                if (line is null) break;

                try
                {
                    // Lines that are not JSON objects, or that fail to parse, are dropped without
                    // ending the loop.
                    if (JsonNode.Parse(line) is not JsonObject msg) continue;

                    // Roteia o reply para o TaskCompletionSource pendente.
                    if (msg["event"] is not null)
                    {
                        // Evento enviado pelo servidor — repassa aos assinantes.
                        try { EventReceived?.Invoke(msg); }
                        catch { }
                        // Any object with an "event" key is never taken as a reply, even while a
                        // request is waiting.
                        continue;
                    }
                    // Copied to a local because RequestAsync may clear the field between the check
                    // and TrySetResult.
                    var tcs = _pendingReply;
                    lock (_replyGate)
                    {
                        if (_staleReplies > 0) { _staleReplies--; continue; }
                        if (tcs is not null && !tcs.Task.IsCompleted)
                            tcs.TrySetResult(msg);
                    }
                }
                catch { }
            }
        }
        catch { }
        finally
        {
            // Desconexão: limpa o stream e o reader — salvo quando um novo ConnectAsync (que cancelou
            // este loop) já os trocou.
            if (!ct.IsCancellationRequested)
            {
                try { _stream?.Dispose(); } catch { }
                _stream = null;
                _reader = null;
            }
            // The finally block runs on every exit, so ConnectionChanged always follows a lost
            // connection.
            ConnectionChanged?.Invoke();
        }
    }

    /// <summary>
    /// Envia um command e espera pela resposta com timeout.
    /// - _writeLock protege escrita (1 por vez).
    /// - _reqLock protege o slot de pending-reply (1 por vez) — sem TCS sobreposto.
    /// </summary>
    public async Task<JsonObject?> RequestAsync(JsonObject msg, TimeSpan timeout)
    {
        // Returns null rather than throwing when not connected; callers cannot tell this from a
        // timeout.
        if (_stream is null || !_stream.IsConnected) return null;

        // Garante que apenas um request está "pending" por vez.
        await _reqLock.WaitAsync();
        try
        {
            // Runs continuations asynchronously so the read loop is not blocked by the awaiting
            // caller's code.
            _pendingReply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);

            // One JSON object per line; the server splits requests on newline.
            var bytes = Encoding.UTF8.GetBytes(msg.ToJsonString() + "\n");
            // Serializa escrita.
            await _writeLock.WaitAsync();
            try
            {
                await _stream.WriteAsync(bytes);
                await _stream.FlushAsync();
            }
            finally { _writeLock.Release(); }

            // Aguarda resposta ou timeout.
            using var timeoutCts = new CancellationTokenSource(timeout);
            // Whichever non-event message arrives next completes the request, so replies carry no
            // id and must come in order.
            await Task.WhenAny(_pendingReply.Task,
                Task.Delay(timeout, timeoutCts.Token));

            lock (_replyGate)
            {
                if (_pendingReply.Task.IsCompleted) return _pendingReply.Task.Result;
                // Sem resposta no prazo: a que ainda vier é descartada, não entregue ao próximo request.
                _staleReplies++;
                return null;
            }
        }
        catch { return null; }
        finally
        {
            _pendingReply = null;
            _reqLock.Release();
        }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        try { _stream?.Dispose(); } catch { }
        _writeLock.Dispose();
        _reqLock.Dispose();
    }
}
