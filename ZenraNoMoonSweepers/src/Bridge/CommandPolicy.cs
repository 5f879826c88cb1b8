/*
 * Checks command messages against a fixed allowlist of action specs and turns each one into either
 * an AcceptedCommand or a coded refusal. Evaluate checks, in order, the id, the action name, the
 * optional ttlMs, each supplied parameter against its ParamSpec, and then fills defaults for
 * missing parameters. Last it applies a global token bucket and a per-action cooldown. Only an
 * accepted command spends a token and records its time, so refused messages never count against
 * the limits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace ZenraNo.MoonSweepers.Bridge
{
    /// <summary>
    /// Min and Max apply only to numbers and MaxLength only to text; a null Default makes the
    /// parameter required.
    /// </summary>
    internal sealed class ParamSpec
    {
        internal ParamKind Kind;
        internal double Min, Max;        // numbers
        internal int MaxLength;          // text
        internal object? Default;        // null = required
    }

    /// <summary>
    /// CooldownMs is the minimum gap between accepted commands of this action. The Params keys are
    /// the only parameter names accepted.
    /// </summary>
    internal sealed class ActionSpec
    {
        internal string Id = null!;
        internal int CooldownMs;
        internal string Risk = null!;
        internal Dictionary<string, ParamSpec> Params = new();
    }

    /// <summary>
    /// Params holds every parameter the spec defines, with numbers as double, bools as bool and
    /// text as string. TryDequeueCommand uses ReceivedAtMs and TtlMs to expire it.
    /// </summary>
    internal sealed class AcceptedCommand
    {
        internal string Id = null!;
        internal ActionSpec Spec = null!;
        internal Dictionary<string, object?> Params = null!;
        internal long ReceivedAtMs;
        internal int TtlMs;
    }

    /// <summary>
    /// Command is non-null exactly when the message was accepted. Otherwise Code and Message
    /// describe the refusal, and Id is null if the id itself was invalid.
    /// </summary>
    internal readonly struct Decision
    {
        internal readonly AcceptedCommand? Command;
        internal readonly string? Id;
        internal readonly string? Code;
        internal readonly string? Message;
        internal Decision(AcceptedCommand c) { Command = c; Id = c.Id; Code = null; Message = null; }
        internal Decision(string? id, string code, string message) { Command = null; Id = id; Code = code; Message = message; }
    }

    // Everything ZenraNo can ask the plugin to do is one of these allowlisted actions
    // with checked parameters; there is no arbitrary method dispatch.
    internal sealed class CommandPolicy
    {
        /// <summary>
        /// The TTL used when ttlMs is absent, and the inclusive range a supplied value must fall in
        /// (100 ms to 15 minutes).
        /// </summary>
        internal const int DefaultTtlMs = 5000;
        internal const int MinTtlMs = 100;
        internal const int MaxTtlMs = 900000;

        private readonly Dictionary<string, ActionSpec> _actions = new(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _lastAccepted = new(StringComparer.Ordinal);
        private readonly Func<long> _now;
        private readonly double _burst;
        /// <summary>
        /// Example with the defaults 5 and 5.0: five commands can pass at once, then one more every
        /// 200 ms, since 0.005 tokens refill per ms.
        /// </summary>
        private readonly double _refillPerMs;
        private double _tokens;
        private long _lastRefill;

        internal CommandPolicy(IEnumerable<ActionSpec> actions, Func<long> nowMs,
            int globalBurst = 5, double globalPerSecond = 5.0)
        {
            // A later spec with the same Id replaces an earlier one.
            foreach (var a in actions) _actions[a.Id] = a;
            _now = nowMs;
            _burst = globalBurst;
            _refillPerMs = globalPerSecond / 1000.0;
            _tokens = globalBurst;
            // The bucket starts full.
            _lastRefill = nowMs();
        }

        internal IEnumerable<string> ActionIds => _actions.Keys;

        internal Decision Evaluate(JsonElement msg)
        {
            string? id = null;
            if (msg.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                var s = idEl.GetString();
                if (Protocol.IsSafeId(s)) id = s;
            }
            // An invalid id is not echoed back, so the refusal carries a null id.
            if (id == null) return new Decision(null, "bad_id", "id must be 1-" + Protocol.MaxId + " chars of [A-Za-z0-9_.-]");

            if (!msg.TryGetProperty("action", out var actEl) || actEl.ValueKind != JsonValueKind.String)
                return new Decision(id, "bad_action", "action must be a string");
            string? action = actEl.GetString();
            if (action is null || !_actions.TryGetValue(action, out var spec))
                return new Decision(id, "unknown_action", "action is not on the allowlist");

            int ttl = DefaultTtlMs;
            // An absent ttlMs keeps the default; a present one must be an integer within the
            // bounds.
            if (msg.TryGetProperty("ttlMs", out var ttlEl))
            {
                if (ttlEl.ValueKind != JsonValueKind.Number || !ttlEl.TryGetInt32(out ttl) || ttl < MinTtlMs || ttl > MaxTtlMs)
                    return new Decision(id, "bad_params", "ttlMs must be an integer " + MinTtlMs + "-" + MaxTtlMs);
            }

            var decided = new Dictionary<string, object?>(StringComparer.Ordinal);
            // An absent or null params both mean no parameters were given.
            bool hasParams = msg.TryGetProperty("params", out var paramsEl);
            if (hasParams && paramsEl.ValueKind != JsonValueKind.Object && paramsEl.ValueKind != JsonValueKind.Null)
                return new Decision(id, "bad_params", "params must be an object");

            if (hasParams && paramsEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in paramsEl.EnumerateObject())
                {
                    // Names not in the spec are refused, and the name in the message is cut to 24
                    // characters.
                    if (!spec.Params.TryGetValue(prop.Name, out var pspec))
                        return new Decision(id, "bad_params", "unknown parameter '" + Protocol.Truncate(prop.Name, 24) + "'");
                    var v = prop.Value;
                    switch (pspec.Kind)
                    {
                        case ParamKind.Number:
                            // Min and Max are inclusive; NaN and infinities are refused.
                            if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var d) || double.IsNaN(d) || double.IsInfinity(d) || d < pspec.Min || d > pspec.Max)
                                return new Decision(id, "bad_params", "'" + prop.Name + "' must be a number " + pspec.Min + ".." + pspec.Max);
                            decided[prop.Name] = d;
                            break;
                        case ParamKind.Bool:
                            if (v.ValueKind != JsonValueKind.True && v.ValueKind != JsonValueKind.False)
                                return new Decision(id, "bad_params", "'" + prop.Name + "' must be true or false");
                            decided[prop.Name] = v.GetBoolean();
                            break;
                        case ParamKind.Text:
                            string? t = v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                            // Length is counted in UTF-16 chars, from 1 to MaxLength inclusive.
                            if (t is null || t.Length < 1 || t.Length > pspec.MaxLength || HasControl(t))
                                return new Decision(id, "bad_params", "'" + prop.Name + "' must be text of 1-" + pspec.MaxLength + " printable characters");
                            decided[prop.Name] = t;
                            break;
                    }
                }
            }
            foreach (var defined in spec.Params)
            {
                if (decided.ContainsKey(defined.Key)) continue;
                if (defined.Value.Default == null) return new Decision(id, "bad_params", "missing parameter '" + defined.Key + "'");
                // Number defaults become double to match supplied numbers; for example, an int
                // default of 3 becomes 3.0.
                decided[defined.Key] = defined.Value.Kind == ParamKind.Number ? Convert.ToDouble(defined.Value.Default, CultureInfo.InvariantCulture) : defined.Value.Default;
            }

            long now = _now();
            // Refill runs before the check, so time since the last call counts.
            Refill(now);
            if (_tokens < 1.0) return new Decision(id, "rate_limited", "too many commands (global limit)");
            // Example: CooldownMs 1000, last accepted at 5000 and now 5400. The command is refused
            // with 600 ms left.
            if (_lastAccepted.TryGetValue(spec.Id, out long last) && now - last < spec.CooldownMs)
                return new Decision(id, "rate_limited", "action '" + spec.Id + "' is cooling down (" + (spec.CooldownMs - (now - last)) + " ms left)");

            // Spent only after every check has passed.
            _tokens -= 1.0;
            _lastAccepted[spec.Id] = now;
            return new Decision(new AcceptedCommand { Id = id, Spec = spec, Params = decided, ReceivedAtMs = now, TtlMs = ttl });
        }

        private void Refill(long now)
        {
            long elapsed = now - _lastRefill;
            // A clock that has not advanced adds nothing and leaves _lastRefill unchanged.
            if (elapsed <= 0) return;
            // Example: 2 tokens plus 400 ms at 0.005 per ms gives 4.0, capped at _burst.
            _tokens = Math.Min(_burst, _tokens + elapsed * _refillPerMs);
            _lastRefill = now;
        }

        private static bool HasControl(string s)
        {
            foreach (char c in s)
                if (c < ' ' || c == 127) return true;
            return false;
        }
    }
}
