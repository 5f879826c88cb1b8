// Stand-in for the companion app (ZenraNo) at the other end of the plug-in's named pipe.
// It writes the discovery file the plug-in polls, serves the pipe, checks the hello's token,
// welcomes the plug-in, keeps the session alive with pings, sends commands and collects every
// line the plug-in writes. It speaks only the wire format of the plug-in's Bridge/Protocol and
// Bridge/BridgeClient: one JSON object per line, UTF-8, "\n"-terminated, at most 8192 bytes,
// field "t" = the message type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Companion;

/// <summary>
/// One companion endpoint. <see cref="Start"/> writes the discovery file and serves the pipe until
/// <see cref="Dispose"/>, which deletes the file again. A session begins when the plug-in connects
/// and sends a hello with the right token; any other first line closes the connection, and the
/// next connection is served. Every received line is kept (<see cref="Lines"/>) and raised through
/// <see cref="LineReceived"/>; results and errors are matched to the command ids they answer.
/// All members are thread-safe.
/// </summary>
public sealed class Link : IDisposable
{
    /// <summary>The protocol version both ends speak.</summary>
    public const int ProtocolVersion = 1;

    /// <summary>The line limit of the wire format, in bytes without the newline.</summary>
    public const int MaxLineBytes = 8192;

    /// <summary>
    /// Where the plug-in looks for the discovery file (GameBridge.DiscoveryFile): a fixed per-user
    /// path under LocalApplicationData.
    /// </summary>
    public static string DefaultDiscoveryFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenraNo", "games-dev", "moon-sweepers", "bridge.json");

    public string DiscoveryFile { get; }
    public string PipeName { get; }
    public string Token { get; }

    /// <summary>Time between pings once a session is welcomed; well inside the plug-in's 20 s
    /// silence timeout.</summary>
    public TimeSpan PingEvery { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How long a connected plug-in has to send its hello.</summary>
    public TimeSpan HelloTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Raised for every line received, on the reader's thread.</summary>
    public event Action<string>? LineReceived;

    /// <summary>Raised with a short status text (connections, refused hellos, session ends).</summary>
    public event Action<string>? Note;

    private readonly object _gate = new();
    private readonly List<string> _lines = new();
    private readonly Dictionary<string, string> _replies = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TaskCompletionSource<string?>> _pending = new(StringComparer.Ordinal);
    private TaskCompletionSource<string> _ready = NewReady();
    private Session? _session;
    private CancellationTokenSource? _cts;
    private Task? _serve;
    private int _sessions;
    private long _nextId;
    private long _nextPing;
    private bool _disposed;

    private sealed class Session
    {
        internal readonly Stream Stream;
        internal readonly SemaphoreSlim WriteLock = new(1, 1);
        internal readonly CancellationTokenSource Cts;
        internal Session(Stream stream, CancellationToken ct)
        {
            Stream = stream;
            Cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        }
    }

    /// <param name="discoveryFile">Defaults to <see cref="DefaultDiscoveryFile"/>.</param>
    /// <param name="pipeName">Defaults to a fresh name of [A-Za-z0-9-].</param>
    /// <param name="token">Defaults to a fresh 64-digit hex token.</param>
    public Link(string? discoveryFile = null, string? pipeName = null, string? token = null)
    {
        DiscoveryFile = discoveryFile ?? DefaultDiscoveryFile;
        PipeName = pipeName ?? "zenrano-ms-" + Guid.NewGuid().ToString("N");
        Token = token ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    }

    private static TaskCompletionSource<string> NewReady()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);

    // ------------------------------------------------------------------
    // state

    /// <summary>True while a welcomed session is open.</summary>
    public bool IsReady { get { lock (_gate) return _session != null; } }

    /// <summary>Number of sessions welcomed so far.</summary>
    public int Sessions => Volatile.Read(ref _sessions);

    /// <summary>Every line received so far, in order (a copy).</summary>
    public IReadOnlyList<string> Lines { get { lock (_gate) return _lines.ToArray(); } }

    /// <summary>The received lines whose "t" is <paramref name="type"/> (a copy).</summary>
    public IReadOnlyList<string> LinesOfType(string type)
    {
        var all = Lines;
        var picked = new List<string>();
        foreach (string line in all)
            if (TypeOf(line) == type) picked.Add(line);
        return picked;
    }

    // ------------------------------------------------------------------
    // lifecycle

    /// <summary>Writes the discovery file and starts serving the pipe in the background.</summary>
    public void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
        }
        WriteDiscovery();
        var ct = _cts.Token;
        _serve = Task.Run(() => ServeAsync(ct));
    }

    /// <summary>
    /// Waits until a session is welcomed and returns the plug-in's hello line.
    /// Throws <see cref="TimeoutException"/> when none is within <paramref name="timeout"/>.
    /// </summary>
    public async Task<string> WaitForHelloAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        Task<string> ready;
        lock (_gate) ready = _ready.Task;
        try { return await ready.WaitAsync(timeout, ct).ConfigureAwait(false); }
        catch (TimeoutException) { throw new TimeoutException("no hello from the plug-in within " + timeout.TotalSeconds + " s"); }
    }

    /// <summary>Says bye to the plug-in, stops serving and deletes the discovery file.</summary>
    public void Dispose()
    {
        CancellationTokenSource? cts;
        Session? s;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            cts = _cts;
            s = _session;
        }
        if (s != null)
        {
            try { WriteAsync(s, "{\"t\":\"bye\"}").Wait(1000); } catch { }
        }
        try { cts?.Cancel(); } catch { }
        try { _serve?.Wait(2000); } catch { }
        DeleteDiscovery();
        cts?.Dispose();
    }

    // ------------------------------------------------------------------
    // commands

    /// <summary>
    /// Sends a cmd line and returns its id. Waits up to <paramref name="waitReady"/> (default
    /// 30 s) for a welcomed session first. Parameter values may be numbers, bools, strings or null.
    /// </summary>
    public async Task<string> SendAsync(string action, IReadOnlyDictionary<string, object?>? parameters = null,
        string? id = null, int? ttlMs = null, TimeSpan? waitReady = null)
    {
        id ??= "c" + Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture);
        string line = CommandLine(id, action, parameters, ttlMs);
        await WaitForHelloAsync(waitReady ?? TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        // The wait is registered before the line goes out, so even an instant answer finds it.
        lock (_gate)
        {
            if (!_replies.ContainsKey(id) && !_pending.ContainsKey(id))
                _pending[id] = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        await SendLineAsync(line).ConfigureAwait(false);
        return id;
    }

    /// <summary>
    /// Waits for the result or error line answering <paramref name="id"/>. Null on timeout, or
    /// when the session the command went out on ended first (the plug-in drops queued commands
    /// with the session).
    /// </summary>
    public async Task<string?> WaitForReplyAsync(string id, TimeSpan timeout)
    {
        TaskCompletionSource<string?> tcs;
        lock (_gate)
        {
            if (_replies.TryGetValue(id, out string? done)) return done;
            if (!_pending.TryGetValue(id, out tcs!))
            {
                tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pending[id] = tcs;
            }
        }
        try { return await tcs.Task.WaitAsync(timeout).ConfigureAwait(false); }
        catch (TimeoutException) { return null; }
    }

    /// <summary>Sends a command and waits for its result or error line (null on timeout).</summary>
    public async Task<string?> CommandAsync(string action, IReadOnlyDictionary<string, object?>? parameters = null,
        TimeSpan? timeout = null)
    {
        TimeSpan t = timeout ?? TimeSpan.FromSeconds(30);
        string id = await SendAsync(action, parameters, waitReady: t).ConfigureAwait(false);
        return await WaitForReplyAsync(id, t).ConfigureAwait(false);
    }

    /// <summary>Writes one line as it is (a newline is added) to the welcomed session, e.g. a
    /// malformed line to see the plug-in's answer. Throws when no session is ready.</summary>
    public Task SendLineAsync(string line)
    {
        Session? s;
        lock (_gate) s = _session;
        if (s == null) throw new InvalidOperationException("no welcomed session with the plug-in");
        return WriteAsync(s, line);
    }

    /// <summary>The cmd line for an action: {"t":"cmd","id":…,"action":…,"params":{…}[,"ttlMs":…]}.</summary>
    public static string CommandLine(string id, string action, IReadOnlyDictionary<string, object?>? parameters, int? ttlMs = null)
    {
        return Json(w =>
        {
            w.WriteString("t", "cmd");
            w.WriteString("id", id);
            w.WriteString("action", action);
            w.WriteStartObject("params");
            if (parameters != null)
            {
                foreach (var kv in parameters)
                {
                    w.WritePropertyName(kv.Key);
                    switch (kv.Value)
                    {
                        case null: w.WriteNullValue(); break;
                        case bool b: w.WriteBooleanValue(b); break;
                        case string s: w.WriteStringValue(s); break;
                        case int i: w.WriteNumberValue(i); break;
                        case long l: w.WriteNumberValue(l); break;
                        case float f: w.WriteNumberValue(f); break;
                        case double d: w.WriteNumberValue(d); break;
                        case decimal m: w.WriteNumberValue(m); break;
                        default: w.WriteStringValue(Convert.ToString(kv.Value, CultureInfo.InvariantCulture)); break;
                    }
                }
            }
            w.WriteEndObject();
            if (ttlMs.HasValue) w.WriteNumber("ttlMs", ttlMs.Value);
        });
    }

    // ------------------------------------------------------------------
    // command text: ACTION name=value ...

    /// <summary>A parameter value as typed: a finite number becomes a number, true/false a bool,
    /// anything else stays a string.</summary>
    public static object ParseValue(string text)
    {
        if (text == "true") return true;
        if (text == "false") return false;
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
            && !double.IsNaN(d) && !double.IsInfinity(d))
            return d;
        return text;
    }

    /// <summary>
    /// Splits command words into commands: a word without "=" starts a new action, each
    /// name=value after it is one of its parameters (split at the first "=").
    /// </summary>
    public static List<(string Action, Dictionary<string, object?> Params)> ParseCommands(IEnumerable<string> words, out string? error)
    {
        var list = new List<(string, Dictionary<string, object?>)>();
        error = null;
        foreach (string word in words)
        {
            int eq = word.IndexOf('=');
            if (eq < 0)
            {
                if (word.Length == 0) continue;
                list.Add((word, new Dictionary<string, object?>(StringComparer.Ordinal)));
                continue;
            }
            if (list.Count == 0) { error = "parameter '" + word + "' comes before any action"; return list; }
            if (eq == 0) { error = "parameter '" + word + "' has no name"; return list; }
            list[^1].Item2[word.Substring(0, eq)] = ParseValue(word.Substring(eq + 1));
        }
        return list;
    }

    /// <summary>Splits a command line into words at blanks; "double quotes" keep blanks inside a
    /// word (text="two words").</summary>
    public static List<string> SplitWords(string line)
    {
        var words = new List<string>();
        var sb = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (!quoted && char.IsWhiteSpace(c))
            {
                if (any) { words.Add(sb.ToString()); sb.Clear(); any = false; }
                continue;
            }
            sb.Append(c);
            any = true;
        }
        if (any) words.Add(sb.ToString());
        return words;
    }

    // ------------------------------------------------------------------
    // discovery file

    private void WriteDiscovery()
    {
        string dir = Path.GetDirectoryName(DiscoveryFile)!;
        Directory.CreateDirectory(dir);
        string json = Json(w =>
        {
            w.WriteNumber("protocol", ProtocolVersion);
            w.WriteString("pipe", PipeName);
            w.WriteString("token", Token);
        });
        // Written beside and moved into place, so the plug-in never reads half a file.
        string tmp = DiscoveryFile + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, DiscoveryFile, overwrite: true);
    }

    private void DeleteDiscovery()
    {
        try
        {
            // Only our own file: another companion may have replaced it since.
            if (File.Exists(DiscoveryFile) && File.ReadAllText(DiscoveryFile).Contains(PipeName, StringComparison.Ordinal))
                File.Delete(DiscoveryFile);
        }
        catch (Exception e) { Say("discovery file not deleted: " + e.Message); }
    }

    // ------------------------------------------------------------------
    // serving

    private async Task ServeAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try
            {
                server = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
            catch (IOException e)
            {
                Say("pipe not served yet: " + e.Message);
                if (!await Pause(500, ct).ConfigureAwait(false)) break;
                continue;
            }
            using (server)
            {
                try { await server.WaitForConnectionAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (IOException e) { Say("connection failed: " + e.Message); continue; }
                Say("plug-in connected");
                try { await SessionAsync(server, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                catch (Exception e) { Say("session ended: " + e.GetType().Name + ": " + e.Message); }
            }
        }
    }

    private static async Task<bool> Pause(int ms, CancellationToken ct)
    {
        try { await Task.Delay(ms, ct).ConfigureAwait(false); return true; }
        catch (OperationCanceledException) { return false; }
    }

    private async Task SessionAsync(Stream pipe, CancellationToken ct)
    {
        var reader = new LineReader(pipe);
        string? hello;
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            deadline.CancelAfter(HelloTimeout);
            try { hello = await reader.ReadLineAsync(deadline.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                Say("no hello within " + HelloTimeout.TotalSeconds + " s; connection closed");
                return;
            }
        }
        if (hello == null) { Say("the plug-in closed the pipe before its hello"); return; }
        Record(hello);
        if (!CheckHello(hello, out string why)) { Say("hello refused (" + why + "); connection closed"); return; }

        var s = new Session(pipe, ct);
        await WriteAsync(s, Json(w => { w.WriteString("t", "welcome"); w.WriteNumber("protocol", ProtocolVersion); })).ConfigureAwait(false);
        TaskCompletionSource<string> ready;
        lock (_gate)
        {
            _session = s;
            ready = _ready;
        }
        Interlocked.Increment(ref _sessions);
        ready.TrySetResult(hello);
        Say("welcomed the plug-in (session " + Sessions + ")");

        Task pinger = PingLoopAsync(s);
        try
        {
            while (true)
            {
                string? line = await reader.ReadLineAsync(s.Cts.Token).ConfigureAwait(false);
                if (line == null) { Say("the plug-in closed the pipe"); break; }
                Record(line);
            }
        }
        finally
        {
            s.Cts.Cancel();
            try { await pinger.ConfigureAwait(false); } catch { }
            EndSession(s);
        }
    }

    // The session is forgotten before the waiters hear of it, so no command is written into a
    // closed session; commands still waiting for an answer get null.
    private void EndSession(Session s)
    {
        List<TaskCompletionSource<string?>> orphans;
        lock (_gate)
        {
            if (_session == s) _session = null;
            if (_ready.Task.IsCompleted) _ready = NewReady();
            orphans = new List<TaskCompletionSource<string?>>(_pending.Values);
            _pending.Clear();
        }
        foreach (var o in orphans) o.TrySetResult(null);
        s.Cts.Dispose();
    }

    private bool CheckHello(string line, out string why)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { why = "not an object"; return false; }
            if (!root.TryGetProperty("t", out var t) || t.ValueKind != JsonValueKind.String || t.GetString() != "hello")
            { why = "the first line is not a hello"; return false; }
            if (!root.TryGetProperty("protocol", out var p) || p.ValueKind != JsonValueKind.Number
                || !p.TryGetInt32(out int v) || v != ProtocolVersion)
            { why = "unsupported protocol"; return false; }
            string? tok = root.TryGetProperty("token", out var tk) && tk.ValueKind == JsonValueKind.String ? tk.GetString() : null;
            // Compared in constant time, as a secret should be.
            if (tok == null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(tok), Encoding.UTF8.GetBytes(Token)))
            { why = "wrong token"; return false; }
            why = "";
            return true;
        }
        catch (JsonException) { why = "not valid JSON"; return false; }
    }

    private async Task PingLoopAsync(Session s)
    {
        try
        {
            while (!s.Cts.IsCancellationRequested)
            {
                await Task.Delay(PingEvery, s.Cts.Token).ConfigureAwait(false);
                string id = "p" + Interlocked.Increment(ref _nextPing).ToString(CultureInfo.InvariantCulture);
                long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                await WriteAsync(s, Json(w => { w.WriteString("t", "ping"); w.WriteString("id", id); w.WriteNumber("ts", ts); })).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private static async Task WriteAsync(Session s, string line)
    {
        byte[] data = Encoding.UTF8.GetBytes(line + "\n");
        await s.WriteLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await s.Stream.WriteAsync(data).ConfigureAwait(false);
            await s.Stream.FlushAsync().ConfigureAwait(false);
        }
        finally { s.WriteLock.Release(); }
    }

    // Keeps the line, raises it, and completes the wait of the command it answers.
    private void Record(string line)
    {
        string? type = null, id = null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.String) type = t.GetString();
                if (root.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String) id = i.GetString();
            }
        }
        catch (JsonException) { }

        TaskCompletionSource<string?>? waiter = null;
        lock (_gate)
        {
            _lines.Add(line);
            if ((type == "result" || type == "error") && id != null && !_replies.ContainsKey(id))
            {
                _replies[id] = line;
                if (_pending.Remove(id, out var tcs)) waiter = tcs;
            }
        }
        try { LineReceived?.Invoke(line); } catch { }
        waiter?.TrySetResult(line);
    }

    private void Say(string text)
    {
        try { Note?.Invoke(text); } catch { }
    }

    /// <summary>The "t" of a line, or null when it has none.</summary>
    public static string? TypeOf(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("t", out var t)
                   && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private static string Json(Action<Utf8JsonWriter> body)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            body(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    // Reads "\n"-terminated UTF-8 lines of at most MaxLineBytes; empty lines are skipped.
    private sealed class LineReader
    {
        private readonly Stream _s;
        private readonly byte[] _buf = new byte[4096];
        private readonly byte[] _line = new byte[MaxLineBytes];
        private int _start, _end, _n;

        internal LineReader(Stream s) { _s = s; }

        // Null at the end of the stream.
        internal async Task<string?> ReadLineAsync(CancellationToken ct)
        {
            while (true)
            {
                while (_start < _end)
                {
                    byte b = _buf[_start++];
                    if (b == (byte)'\n')
                    {
                        if (_n == 0) continue;
                        string line = Encoding.UTF8.GetString(_line, 0, _n);
                        _n = 0;
                        return line;
                    }
                    if (_n >= MaxLineBytes) throw new IOException("a line exceeds " + MaxLineBytes + " bytes");
                    _line[_n++] = b;
                }
                int read = await _s.ReadAsync(_buf.AsMemory(0, _buf.Length), ct).ConfigureAwait(false);
                if (read == 0) return null;
                _start = 0;
                _end = read;
            }
        }
    }
}
