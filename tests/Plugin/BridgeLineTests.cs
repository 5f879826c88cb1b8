/*
 * Sends raw lines through the shared host fixture's companion to the plugin's bridge and checks
 * the error and pong replies it sends back. It also checks that an oversized line drops the
 * session and that the plugin reconnects.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Tests.Plugin;

// BridgeClient's handling of the lines the companion sends: malformed, unknown, pings, oversized.
[Collection("host")]
public class BridgeLineTests
{
    private readonly HostFixture _host;
    public BridgeLineTests(HostFixture host) { _host = host; _host.EnsureRound(); }

    /// <summary>
    /// Counts the replies of that type before sending, pumps the host until a new one arrives, and
    /// returns the newest one.
    /// </summary>
    private JsonElement Next(string type, string line)
    {
        int seen = _host.Companion.LinesOfType(type).Count;
        _host.Companion.SendLineAsync(line).Wait();
        _host.Pump(() => _host.Companion.LinesOfType(type).Count > seen, 10);
        return JsonDocument.Parse(_host.Companion.LinesOfType(type).Last()).RootElement;
    }

    [Fact]
    public void AnswersMalformedAndUnknownLinesAndEchoesOnlySafePingIds()
    {
        Assert.Equal("bad_json", Next("error", "{not json").GetProperty("code").GetString());
        Assert.Equal("unknown_type", Next("error", "{\"t\":\"gossip\"}").GetProperty("code").GetString());
        var pong = Next("pong", "{\"t\":\"ping\",\"id\":\"p-7\",\"ts\":42}");
        Assert.Equal("p-7", pong.GetProperty("id").GetString());
        Assert.Equal(42, pong.GetProperty("ts").GetInt64());
        // An id with a space and '!' is echoed as "p", and a missing ts comes back as 0.
        pong = Next("pong", "{\"t\":\"ping\",\"id\":\"not safe!\"}");
        Assert.Equal("p", pong.GetProperty("id").GetString());
        Assert.Equal(0, pong.GetProperty("ts").GetInt64());
        // An unsafe command id is refused as bad_id, and the reply's id is null rather than the
        // text that was sent.
        var bad = Next("error", "{\"t\":\"cmd\",\"id\":\"no spaces allowed\",\"action\":\"diag.state\"}");
        Assert.Equal("bad_id", bad.GetProperty("code").GetString());
        Assert.Equal(JsonValueKind.Null, bad.GetProperty("id").ValueKind);
    }

    [Fact]
    public void AnOversizedLineEndsTheSessionAndThePluginComesBack()
    {
        int sessions = _host.Companion.Sessions;
        // A 9000-character type pushes the line over the size limit.
        Assert.Equal("too_large", Next("error", "{\"t\":\"" + new string('x', 9000) + "\"}").GetProperty("code").GetString());
        // A rise in the session count plus a ready companion means the plugin reconnected, and
        // diag.state then proves the new session works.
        _host.Pump(() => _host.Companion.Sessions > sessions && _host.Companion.IsReady, 20);
        Assert.True(_host.Companion.Sessions > sessions);
        Assert.True(_host.Command("diag.state").Ok());
    }
}
