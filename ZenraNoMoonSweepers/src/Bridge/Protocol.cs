using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZenraNo.MoonSweepers.Bridge
{
    // Where the client is in its connection to ZenraNo. Stopped until Start, then it waits for the
    // discovery file, connects to the pipe, sends its hello and is Ready once ZenraNo welcomes it;
    // after a session it goes back to waiting.
    internal enum BridgeState
    {
        Stopped,
        WaitingForZenraNo,
        Connecting,
        Handshaking,
        Ready,
    }

    // The JSON value a command parameter must hold: a number, true/false, or a string.
    internal enum ParamKind
    {
        Number,
        Bool,
        Text,
    }

    /// <summary>
    /// The wire format between the plugin and ZenraNo: one JSON object per line, UTF-8, ended by
    /// "\n", at most 8192 bytes. Field "t" names the message type. Inbound types are welcome,
    /// ping, cmd and bye; this class builds the outbound ones (hello, pong, error, result, fx,
    /// prog, notice) and holds the checks for the values read from the pipe and the discovery file.
    /// </summary>
    internal static class Protocol
    {
        internal const int Version = 1;

        /// <summary>
        /// The longest line, in bytes without its newline. The reader refuses longer inbound lines
        /// and the writer drops longer outbound ones, so every builder cuts its free text until the
        /// line fits.
        /// </summary>
        internal const int MaxLineBytes = 8192;

        // Longest free text a builder starts from, in characters; a line that still does not fit
        // has its text halved until it does.
        private const int MaxTextChars = 6000;
        private const int MaxNameChars = 200;
        private const int MaxPipeName = 64;
        internal const int MaxId = 40;

        /// <summary>
        /// Every inbound parse uses these: no comments, no trailing commas, and a shallow depth,
        /// since no message nests deeper than its params object.
        /// </summary>
        internal static readonly JsonDocumentOptions ParseOptions = new JsonDocumentOptions
        {
            MaxDepth = 16,
            CommentHandling = JsonCommentHandling.Disallow,
            AllowTrailingCommas = false,
        };

        // Non-ASCII text is written as UTF-8 rather than \u escapes, so a line's byte count stays
        // close to its text and the companion prints it readably. Control characters and quotes
        // are still escaped.
        private static readonly JsonWriterOptions WriterOptions = new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false,
        };

        // ------------------------------------------------------------------
        // checks

        /// <summary>
        /// 1-64 chars of [A-Za-z0-9_.-], starting with a letter or digit, so the name can never
        /// climb out of the pipe directory ("." and ".." are not names).
        /// </summary>
        internal static bool IsSafePipeName(string? name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > MaxPipeName) return false;
            if (!IsLetterOrDigit(name[0])) return false;
            foreach (char c in name)
                if (!IsSafeChar(c)) return false;
            return true;
        }

        // Only the digits 0-9, a-f and A-F, with the length in minLength..maxLength.
        internal static bool IsHex(string? s, int minLength, int maxLength)
        {
            if (s == null || s.Length < minLength || s.Length > maxLength) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            return true;
        }

        /// <summary>
        /// The rule the policy's refusal text names: 1-40 chars of [A-Za-z0-9_.-].
        /// </summary>
        internal static bool IsSafeId(string? id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > MaxId) return false;
            foreach (char c in id)
                if (!IsSafeChar(c)) return false;
            return true;
        }

        private static bool IsSafeChar(char c)
            => IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-';

        // ASCII only: char.IsLetterOrDigit would let other scripts' letters through.
        private static bool IsLetterOrDigit(char c)
            => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');

        /// <summary>
        /// Cuts to at most max characters. A surrogate pair is never split: when the cut would
        /// fall inside one, the text ends before it. Null becomes "".
        /// </summary>
        internal static string Truncate(string s, int max)
        {
            if (s == null) return "";
            if (max <= 0) return "";
            if (s.Length <= max) return s;
            int n = max;
            if (char.IsHighSurrogate(s[n - 1])) n--;
            return s.Substring(0, n);
        }

        // ------------------------------------------------------------------
        // outbound lines

        // {"t":"hello","protocol":1,"token":…,"pluginVersion":…,"game":…,"gameBuild":…,"capabilities":[…]}
        internal static string Hello(string token, string pluginVersion, string game, string gameBuild, string[] capabilities)
        {
            return Line(w =>
            {
                w.WriteString("t", "hello");
                w.WriteNumber("protocol", Version);
                w.WriteString("token", token ?? "");
                w.WriteString("pluginVersion", Truncate(pluginVersion ?? "", MaxNameChars));
                w.WriteString("game", Truncate(game ?? "", MaxNameChars));
                w.WriteString("gameBuild", Truncate(gameBuild ?? "", MaxNameChars));
                w.WriteStartArray("capabilities");
                if (capabilities != null)
                    foreach (string c in capabilities)
                        if (c != null) w.WriteStringValue(Truncate(c, MaxNameChars));
                w.WriteEndArray();
            });
        }

        // {"t":"pong","id":…,"ts":…}
        internal static string Pong(string id, long ts)
        {
            return Line(w =>
            {
                w.WriteString("t", "pong");
                w.WriteString("id", IsSafeId(id) ? id : "p");
                w.WriteNumber("ts", ts);
            });
        }

        /// <summary>
        /// {"t":"error","id":…|null,"code":…,"message":…}. An id that is not safe is written as
        /// null, so nothing read from the pipe is echoed unchecked.
        /// </summary>
        internal static string Error(string? id, string code, string message)
        {
            return Fit(max => Line(w =>
            {
                w.WriteString("t", "error");
                WriteId(w, id);
                w.WriteString("code", Truncate(code ?? "", MaxNameChars));
                w.WriteString("message", Truncate(message ?? "", max));
            }));
        }

        // {"t":"result","id":…,"ok":…,"executed":…,"message":…,"changed":…,"durationMs":…}
        internal static string Result(string id, bool ok, bool executed, string message, int changed, long durationMs)
        {
            return Fit(max => Line(w =>
            {
                w.WriteString("t", "result");
                WriteId(w, id);
                w.WriteBoolean("ok", ok);
                w.WriteBoolean("executed", executed);
                w.WriteString("message", Truncate(message ?? "", max));
                w.WriteNumber("changed", changed);
                w.WriteNumber("durationMs", durationMs);
            }));
        }

        /// <summary>
        /// {"t":"fx","seq":…,"unixMs":…,"effects":[{"key":…,"leftMs":…,"totalMs":…},…]}. An empty
        /// list is written as [] so the overlay clears.
        /// </summary>
        internal static string Fx(long seq, long unixMs, List<FxEntry> effects)
        {
            return Line(w =>
            {
                w.WriteString("t", "fx");
                w.WriteNumber("seq", seq);
                w.WriteNumber("unixMs", unixMs);
                w.WriteStartArray("effects");
                if (effects != null)
                {
                    foreach (FxEntry e in effects)
                    {
                        if (e == null) continue;
                        w.WriteStartObject();
                        w.WriteString("key", Truncate(e.Key ?? "", MaxNameChars));
                        w.WriteNumber("leftMs", Math.Max(0L, e.LeftMs));
                        w.WriteNumber("totalMs", Math.Max(0L, e.TotalMs));
                        w.WriteEndObject();
                    }
                }
                w.WriteEndArray();
            });
        }

        /// <summary>
        /// {"t":"prog","seq":…,"unixMs":…,"active":…,"completed":…,"available":…,"touched":…,
        /// "percent":…,"reserved":…,"zone":…,"zonePercent":…}. -1 in percent, zone and
        /// zonePercent means unknown; reserved is always sent as the caller gives it.
        /// </summary>
        internal static string Prog(long seq, long unixMs, bool active, int completed, int available, int touched,
            double percent, double reserved, int zone, double zonePercent)
        {
            return Line(w =>
            {
                w.WriteString("t", "prog");
                w.WriteNumber("seq", seq);
                w.WriteNumber("unixMs", unixMs);
                w.WriteBoolean("active", active);
                w.WriteNumber("completed", completed);
                w.WriteNumber("available", available);
                w.WriteNumber("touched", touched);
                w.WriteNumber("percent", Finite(percent));
                w.WriteNumber("reserved", Finite(reserved));
                w.WriteNumber("zone", zone);
                w.WriteNumber("zonePercent", Finite(zonePercent));
            });
        }

        /// <summary>
        /// {"t":"notice","id":…,"kind":…,"nodeId":…,"title":…,"tool":…,"toolName":…,"before":…,
        /// "after":…,"max":…,"desc":…}: a state change the game has already made, sent before the
        /// result of the command that made it. The parameter types are those of
        /// Extras.UpgradeInfo.
        /// </summary>
        internal static string Notice(string id, string kind, string nodeId, string title, int tool, string toolName,
            int before, int after, int max, string desc)
        {
            return Fit(maxText => Line(w =>
            {
                w.WriteString("t", "notice");
                WriteId(w, id);
                w.WriteString("kind", Truncate(kind ?? "", MaxNameChars));
                w.WriteString("nodeId", Truncate(nodeId ?? "", MaxNameChars));
                w.WriteString("title", Truncate(title ?? "", MaxNameChars));
                w.WriteNumber("tool", tool);
                w.WriteString("toolName", Truncate(toolName ?? "", MaxNameChars));
                w.WriteNumber("before", before);
                w.WriteNumber("after", after);
                w.WriteNumber("max", max);
                w.WriteString("desc", Truncate(desc ?? "", maxText));
            }));
        }

        /// <summary>One active timed effect in an fx frame.</summary>
        internal sealed class FxEntry
        {
            internal string Key;
            internal long LeftMs;   // ms left, never below 0
            internal long TotalMs;  // ms from start to end; grows with each extension
        }

        // ------------------------------------------------------------------
        // writing

        private static void WriteId(Utf8JsonWriter w, string? id)
        {
            if (IsSafeId(id)) w.WriteString("id", id);
            else w.WriteNull("id");
        }

        // JSON has no NaN or infinity; an unreadable number goes out as -1 (unknown).
        private static double Finite(double v) => double.IsNaN(v) || double.IsInfinity(v) ? -1d : v;

        private static string Line(Action<Utf8JsonWriter> body)
        {
            using var ms = new MemoryStream(256);
            using (var w = new Utf8JsonWriter(ms, WriterOptions))
            {
                w.WriteStartObject();
                body(w);
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
        }

        // Builds the line with its free text cut to MaxTextChars, then halves the text until the
        // line fits in MaxLineBytes. Plain ASCII text of 6000 characters fits at once; escaped
        // control characters take up to 6 bytes each, so such text is cut further.
        private static string Fit(Func<int, string> build)
        {
            int max = MaxTextChars;
            string line = build(max);
            while (Encoding.UTF8.GetByteCount(line) > MaxLineBytes && max > 0)
            {
                max /= 2;
                line = build(max);
            }
            return line;
        }
    }
}
