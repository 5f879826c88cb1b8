/*
 * Keeps a background connection to ZenraNo over a named pipe, found through a small JSON discovery
 * file that gives the pipe name and a hex token. Start launches RunAsync, which polls for that
 * file, opens a session and retries with a doubling backoff. Each session clears leftovers, sends
 * hello, and runs a write loop alongside a read loop until reading ends. Incoming "cmd" lines are
 * checked by CommandPolicy and queued for the main thread, which drains them through
 * TryDequeueCommand. Replies flow back through a bounded outgoing queue and two latest-value
 * slots, with one semaphore waking the writer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZenraNo.MoonSweepers.Bridge
{
    // Talks to ZenraNo on a worker thread. Everything that needs the game's main
    // thread goes through the command queue, which the plugin drains.
    internal sealed class BridgeClient : IDisposable
    {
        private readonly BridgeOptions _o;
        private readonly CommandPolicy _policy;
        private readonly Action<string, string> _log;
        /// <summary>
        /// Milliseconds clock used for TTL checks; it defaults to Environment.TickCount64, which
        /// counts from system start and does not follow wall-clock changes.
        /// </summary>
        private readonly Func<long> _now;

        private CancellationTokenSource? _cts;
        private Task? _loop;
        /// <summary>
        /// volatile because the worker thread writes it while other threads read it through State,
        /// SendLatest and Enqueue.
        /// </summary>
        private volatile BridgeState _state = BridgeState.Stopped;
        /// <summary>
        /// Lets Note skip a message identical to the previous one, so repeated polling does not
        /// flood the log.
        /// </summary>
        private string? _lastNote;

        /// <summary>
        /// Commands accepted by the policy wait here for the main thread; _commandCount mirrors the
        /// length for the MaxQueuedCommands check.
        /// </summary>
        private readonly ConcurrentQueue<AcceptedCommand> _commands = new();
        /// <summary>
        /// Ordinary outgoing lines; _outCount mirrors the length so Enqueue can cap it at
        /// MaxQueuedOutgoing.
        /// </summary>
        private readonly ConcurrentQueue<string> _out = new();
        /// <summary>
        /// Starts at zero; each Release means at least one line or slot may be waiting for the
        /// write loop.
        /// </summary>
        private readonly SemaphoreSlim _outSignal = new(0);
        private int _commandCount;
        private int _outCount;

        // Latest-value slots for noisy outgoing messages. Only the newest progress/event
        // matters, so they are written in place and the writer swaps them out.
        private string? _slotFx;
        private string? _slotProg;

        internal BridgeState State => _state;
        /// <summary>
        /// Updated with Interlocked; Dropped counts both lines refused by a full outgoing queue and
        /// lines too long to send.
        /// </summary>
        internal long Received, Sent, Rejected, Dropped, Sessions;
        // Incremented once per session when ZenraNo welcomes the connection.
        internal volatile int Welcomes;

        internal BridgeClient(BridgeOptions options, CommandPolicy policy,
            Action<string, string> log, Func<long>? nowMs = null)
        {
            _o = options;
            _policy = policy;
            // A null log discards messages instead of failing later.
            _log = log ?? ((level, msg) => { });
            _now = nowMs ?? (() => Environment.TickCount64);
        }

        internal void Start()
        {
            // _cts doubles as the running flag, so a second Start is ignored.
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            _state = BridgeState.WaitingForZenraNo;
            var ct = _cts.Token;
            // The token is captured before Task.Run, so the loop still sees cancellation after
            // Stop clears _cts.
            _loop = Task.Run(() => RunAsync(ct));
        }

        internal void Stop()
        {
            // Clearing the field first lets a repeated Stop return early and lets Start run again.
            var cts = _cts;
            if (cts == null) return;
            _cts = null;
            try { cts.Cancel(); } catch { }
            // Waits at most 1.5 s; if the loop has not finished by then, Stop still marks the
            // state Stopped and disposes the source.
            try { _loop?.Wait(1500); } catch { }
            _state = BridgeState.Stopped;
            try { cts.Dispose(); } catch { }
        }

        public void Dispose() => Stop();

        // Main thread drains commands. Commands that sat in the queue past their TTL
        // are answered "expired" instead of being run late.
        internal bool TryDequeueCommand(out AcceptedCommand cmd)
        {
            // Expired entries are answered and skipped inside the loop, so one call can pass over
            // several and still return the first fresh command.
            while (_commands.TryDequeue(out cmd))
            {
                Interlocked.Decrement(ref _commandCount);
                long now = _now();
                // Example: ReceivedAtMs 10000 and TtlMs 5000. At 15001 the gap is 5001, so the
                // command expires; at exactly 15000 it still runs.
                if (now - cmd.ReceivedAtMs > cmd.TtlMs)
                {
                    SendError(cmd.Id, "expired", "command waited longer than its ttl before the game could run it");
                    continue;
                }
                return true;
            }
            cmd = null!;
            return false;
        }

        internal void SendResult(string id, bool ok, bool executed, string message, int changed, long durationMs)
            => Enqueue(Protocol.Result(id, ok, executed, message, changed, durationMs));

        internal void SendNotice(string line) => Enqueue(line);

        internal void SendError(string? id, string code, string message) => Enqueue(Protocol.Error(id, code, message));

        // Replaces the waiting value of its kind rather than queueing behind it. Dropped when not ready.
        internal void SendLatest(bool progress, string line)
        {
            // Only a welcomed session can use these values, so nothing is kept while connecting.
            if (_state != BridgeState.Ready) return;
            // Exchange on the ref chosen by progress stores the new line in its slot and returns
            // whatever it replaced.
            var prev = Interlocked.Exchange(ref (progress ? ref _slotProg : ref _slotFx), line);
            // Signal only when the slot was empty. If a value was already waiting, the writer was
            // already signalled for it, and the new line simply overwrites it.
            if (prev == null)
            {
                try { _outSignal.Release(); } catch (ObjectDisposedException) { }
            }
        }

        private void Enqueue(string line)
        {
            // Lines enqueued while waiting or connecting are kept only until SessionAsync clears
            // the queue before its hello.
            if (_state == BridgeState.Stopped) return;
            // When the cap is reached, the new line is discarded and counted instead of blocking
            // the caller.
            if (Volatile.Read(ref _outCount) >= _o.MaxQueuedOutgoing)
            {
                Interlocked.Increment(ref Dropped);
                return;
            }
            Interlocked.Increment(ref _outCount);
            _out.Enqueue(line);
            try { _outSignal.Release(); } catch (ObjectDisposedException) { }
        }

        // ------------------------------------------------------------------
        // loop

        private async Task RunAsync(CancellationToken ct)
        {
            // The first retry waits ReconnectMinMs, and each failed session doubles the wait up to
            // ReconnectMaxMs. For example, min 500 and max 8000 give waits of 500, 1000, 2000,
            // 4000, 8000, 8000 and so on.
            int backoff = _o.ReconnectMinMs;
            while (!ct.IsCancellationRequested)
            {
                string? pipeName;
                string? token;
                // A missing or invalid discovery file is polled at DiscoveryPollMs and does not
                // change the backoff.
                if (!TryReadDiscovery(out pipeName, out token, out var why))
                {
                    _state = BridgeState.WaitingForZenraNo;
                    Note("waiting for ZenraNo (" + why + ")");
                    // Delay returns false only on cancellation, which ends the loop.
                    if (!await Delay(_o.DiscoveryPollMs, ct)) break;
                    continue;
                }

                _state = BridgeState.Connecting;
                bool welcomed = false;
                // Cancellation from Stop ends the loop. Any other OperationCanceledException is
                // the connect timeout from SessionAsync. Other exceptions, including the
                // IOExceptions the read loop throws, end only this session.
                try
                {
                    // Both values are non-null here because TryReadDiscovery returned true.
                    welcomed = await SessionAsync(pipeName!, token!, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (OperationCanceledException) { Note($"connect timed out (pipe '{pipeName}')"); }
                catch (Exception e) { Note("session ended: " + e.GetType().Name + ": " + e.Message); }

                _state = BridgeState.WaitingForZenraNo;
                if (welcomed) backoff = _o.ReconnectMinMs;           // only a connection that worked resets it
                if (!await Delay(backoff, ct)) break;
                backoff = Math.Min(backoff * 2, _o.ReconnectMaxMs);
                pipeName = null; token = null;
            }
            // Reached only after cancellation.
            _state = BridgeState.Stopped;
        }

        /// <summary>
        /// Turns cancellation into false, so the caller can leave the loop without catching.
        /// </summary>
        private static async Task<bool> Delay(int ms, CancellationToken ct)
        {
            try { await Task.Delay(ms, ct); return true; }
            catch (OperationCanceledException) { return false; }
        }

        private void Note(string message)
        {
            // Only consecutive repeats are suppressed; alternating messages are all logged.
            if (message == _lastNote) return;
            _lastNote = message;
            _log("Info", "bridge: " + message);
        }

        /// <summary>
        /// On failure, why holds a short reason for Note; on success both outputs are set and why
        /// is null.
        /// </summary>
        private bool TryReadDiscovery(out string? pipe, out string? token, out string why)
        {
            pipe = token = null;
            try
            {
                var info = new FileInfo(_o.DiscoveryFile);
                if (!info.Exists) { why = "no discovery file"; return false; }
                // Files over 4096 bytes are refused before any read.
                if (info.Length > 4096) { why = "discovery file too large"; return false; }

                using var doc = JsonDocument.Parse(File.ReadAllText(info.FullName), Protocol.ParseOptions);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) { why = "discovery file is not an object"; return false; }
                if (!root.TryGetProperty("protocol", out var p) || p.ValueKind != JsonValueKind.Number
                    || !p.TryGetInt32(out var v) || v != Protocol.Version)
                { why = "unsupported protocol"; return false; }

                string? pipeName = root.TryGetProperty("pipe", out var pn) && pn.ValueKind == JsonValueKind.String ? pn.GetString() : null;
                string? tok = root.TryGetProperty("token", out var tk) && tk.ValueKind == JsonValueKind.String ? tk.GetString() : null;
                // The pipe name must pass Protocol.IsSafePipeName, and the token must pass
                // Protocol.IsHex with bounds 32 and 128.
                if (!Protocol.IsSafePipeName(pipeName)) { why = "invalid pipe name"; return false; }
                if (!Protocol.IsHex(tok, 32, 128)) { why = "invalid token"; return false; }
                pipe = pipeName; token = tok; why = null!;
                return true;
            }
            catch (Exception e)
            {
                // Any read or parse error is reported only by exception type and retried on the
                // next poll.
                why = "discovery file unreadable: " + e.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Returns whether a welcome arrived during the session; errors propagate to RunAsync,
        /// which uses the result to reset the backoff.
        /// </summary>
        private async Task<bool> SessionAsync(string pipeName, string token, CancellationToken ct)
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // Cancelled when reading ends, so the writer stops, independently of the outer stop
            // token.
            using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
            using (var cc = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // A separate linked source limits only ConnectAsync. Its timeout surfaces as
                // OperationCanceledException while ct is not cancelled, which RunAsync reports as
                // a connect timeout.
                cc.CancelAfter(_o.ConnectTimeoutMs);
                await pipe.ConnectAsync(cc.Token).ConfigureAwait(false);
            }

            Interlocked.Increment(ref Sessions);
            _state = BridgeState.Handshaking;
            Note("connected to ZenraNo; sending hello");

            while (_out.TryDequeue(out _)) Interlocked.Decrement(ref _outCount);
            // Along with the surrounding loops, this discards everything left before this
            // connection: old output, both slots, surplus semaphore counts and undrained commands.
            // That makes hello the first line written.
            Interlocked.Exchange(ref _slotFx, null);
            Interlocked.Exchange(ref _slotProg, null);
            while (_outSignal.CurrentCount > 0) _outSignal.Wait(0);
            while (_commands.TryDequeue(out _)) Interlocked.Decrement(ref _commandCount);

            // Enqueue releases the semaphore once, so the writer starts by sending hello.
            Enqueue(Protocol.Hello(token, _o.PluginVersion, _o.Game, _o.GameBuild, _o.Capabilities));

            // The writer runs concurrently and is awaited only after the read loop ends.
            var writer = WriteLoopAsync(pipe, session.Token);
            bool welcomed = false;
            try
            {
                welcomed = await ReadLoopAsync(pipe, session.Token).ConfigureAwait(false);
            }
            finally
            {
                // Cancel first, then await the writer, so nothing writes to the pipe after it is
                // disposed. Writer errors are ignored, leaving the read loop's outcome to decide
                // the result.
                session.Cancel();
                try { await writer.ConfigureAwait(false); } catch { }
            }
            return welcomed;
        }

        private async Task WriteLoopAsync(Stream pipe, CancellationToken ct)
        {
            // Cancellation ends the loop quietly; write errors escape to SessionAsync's finally
            // block, which ignores them.
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await _outSignal.WaitAsync(ct).ConfigureAwait(false);
                    // One release can stand for any number of items, so drain fully
                    // rather than pulling a single message per wakeup.
                    while (true)
                    {
                        string? line;
                        // The order is queue first, then the effect slot, then the progress slot.
                        // Taking from the queue frees one unit of MaxQueuedOutgoing.
                        if (_out.TryDequeue(out line)) Interlocked.Decrement(ref _outCount);
                        else if ((line = Interlocked.Exchange(ref _slotFx, null)) == null) {
                            if ((line = Interlocked.Exchange(ref _slotProg, null)) == null) break;
                        }
                        byte[] data = System.Text.Encoding.UTF8.GetBytes(line + "\n");
                        // A line longer than MaxLineBytes plus its newline is dropped and counted.
                        // This is the same limit the read loop applies to incoming lines.
                        if (data.Length > Protocol.MaxLineBytes + 1) { Interlocked.Increment(ref Dropped); continue; }
                        await pipe.WriteAsync(data, 0, data.Length, ct).ConfigureAwait(false);
                        await pipe.FlushAsync(ct).ConfigureAwait(false);
                        Interlocked.Increment(ref Sent);
                    }
                }
            }
            catch (OperationCanceledException) { }
        }

        // The handshake must arrive within the handshake timeout; after the welcome
        // the silence timeout applies.
        private async Task<bool> ReadLoopAsync(Stream pipe, CancellationToken sessionCt)
        {
            // Chunks of up to 2048 bytes are split on '\n' into line, which holds one message
            // without its newline.
            byte[] chunk = new byte[2048];
            byte[] line = new byte[Protocol.MaxLineBytes];
            // Counts consecutive bad or unknown messages; five in a row end the session.
            int nLine = 0;
            int badInARow = 0;
            bool welcomed = false;

            while (true)
            {
                int read;
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(sessionCt))
                {
                    // A fresh deadline for each read restarts the timer with every chunk.
                    // HandshakeTimeoutMs applies before the welcome and SilenceTimeoutMs after it.
                    deadline.CancelAfter(welcomed ? _o.SilenceTimeoutMs : _o.HandshakeTimeoutMs);
                    try
                    {
                        read = await pipe.ReadAsync(chunk, 0, chunk.Length, deadline.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!sessionCt.IsCancellationRequested)
                    {
                        // Only the per-read deadline fired, not the session token, so it becomes
                        // an IOException with a readable reason for RunAsync.
                        throw new IOException(welcomed ? "no data from ZenraNo (silence timeout)" : "no welcome from ZenraNo (handshake timeout)");
                    }
                }
                // Zero bytes means the other end closed the pipe.
                if (read == 0) throw new IOException("ZenraNo closed the pipe");

                for (int i = 0; i < read; i++)
                {
                    byte b = chunk[i];
                    if (b == (byte)'\n')
                    {
                        // Empty lines, such as two newlines in a row, are skipped and not counted.
                        if (nLine > 0)
                        {
                            Interlocked.Increment(ref Received);
                            HandleLine(line, nLine, ref welcomed, ref badInARow);
                        }
                        nLine = 0;
                        continue;
                    }
                    // With MaxLineBytes 1000, a line of exactly 1000 bytes still fits because its
                    // newline is handled above. The 1001st byte before a newline lands here.
                    if (nLine >= Protocol.MaxLineBytes)
                    {
                        Enqueue(Protocol.Error(null, "too_large", "line exceeds " + Protocol.MaxLineBytes + " bytes"));
                        // A short pause gives the writer a chance to send too_large before the
                        // throw ends the session and cancels it.
                        await FlushQuicklyAsync().ConfigureAwait(false);
                        throw new IOException("line too long");
                    }
                    line[nLine++] = b;
                }
            }
        }

        private async Task FlushQuicklyAsync()
        {
            // Only waits 50 ms; it does not confirm that anything was written.
            try { await Task.Delay(50).ConfigureAwait(false); } catch { }
        }

        // Malformed input is answered and counted.
        private void HandleLine(byte[] line, int len, ref bool welcomed, ref int badInARow)
        {
            JsonDocument doc;
            JsonElement root;
            try { doc = JsonDocument.Parse(new ReadOnlyMemory<byte>(line, 0, len), Protocol.ParseOptions); }
            catch (JsonException)
            {
                Enqueue(Protocol.Error(null, "bad_json", "message is not valid JSON"));
                // Five malformed lines in a row end the session. A welcome, a ping or a queued
                // command resets the streak.
                if (++badInARow >= 5) throw new IOException("too many malformed messages");
                return;
            }

            using (doc)
            {
                root = doc.RootElement;
                string? type = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("t", out var tEl) && tEl.ValueKind == JsonValueKind.String
                    ? tEl.GetString() : null;

                switch (type)
                {
                    case "welcome":
                        // Every welcome is version-checked, including repeats; a mismatch ends the
                        // session.
                        if (!root.TryGetProperty("protocol", out var pEl) || !pEl.TryGetInt32(out var pv) || pv != Protocol.Version)
                            throw new IOException("ZenraNo speaks a different protocol version");
                        // A repeated welcome does not repeat the Ready transition or the log line.
                        if (!welcomed)
                        {
                            welcomed = true;
                            _state = BridgeState.Ready;
                            Welcomes++;
                            Note("ready (ZenraNo accepted the connection)");
                        }
                        badInARow = 0;
                        break;

                    case "ping":
                        // An id failing IsSafeId is replaced with "p", and a missing or
                        // non-integer ts becomes 0.
                        string id = root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                            && Protocol.IsSafeId(idEl.GetString()) ? idEl.GetString()! : "p";
                        long ts = root.TryGetProperty("ts", out var tsEl) && tsEl.ValueKind == JsonValueKind.Number && tsEl.TryGetInt64(out long v) ? v : 0;
                        Enqueue(Protocol.Pong(id, ts));
                        badInARow = 0;
                        break;

                    case "cmd":
                        // Commands before the welcome are refused without touching the policy or
                        // badInARow.
                        if (!welcomed) { Enqueue(Protocol.Error(null, "not_ready", "no welcome yet")); return; }
                        // Evaluate spends a rate-limit token and starts the cooldown only when it
                        // accepts. A command then refused as busy below has already used both.
                        var decision = _policy.Evaluate(root);
                        if (decision.Command == null)
                        {
                            Interlocked.Increment(ref Rejected);
                            Enqueue(Protocol.Error(decision.Id, decision.Code!, decision.Message!));
                            _log("Info", "bridge: rejected command (" + decision.Code + "): " + decision.Message);
                            break;
                        }
                        if (Volatile.Read(ref _commandCount) >= _o.MaxQueuedCommands)
                        {
                            Interlocked.Increment(ref Rejected);
                            Enqueue(Protocol.Error(decision.Id, "busy", "the game has too many commands waiting"));
                            break;
                        }
                        Interlocked.Increment(ref _commandCount);
                        // Queued from the reader thread; the main thread takes it through
                        // TryDequeueCommand.
                        _commands.Enqueue(decision.Command);
                        badInARow = 0;
                        break;

                    case "bye":
                        // Ending by exception makes RunAsync reconnect after its backoff.
                        throw new IOException("ZenraNo said bye");

                    default:
                        // Unknown types are counted; only a streak of them is fatal.
                        Enqueue(Protocol.Error(null, "unknown_type", "unknown message type"));
                        if (++badInARow >= 5) throw new IOException("too many unknown messages");
                        break;
                }
            }
        }
    }
}
