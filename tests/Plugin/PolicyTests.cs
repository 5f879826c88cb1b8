/*
 * Exercises CommandPolicy.Evaluate on the plug-in's own ActionCatalog.Specs() with a clock read
 * from a field, so time moves only when a test changes it. Each test checks the decision code,
 * message, id or the built command that Evaluate returns. Validation, default filling, per-action
 * cooldown and the global token bucket are covered in turn.
 */
using System.Text.Json;
using Xunit;
using ZenraNo.MoonSweepers.Bridge;

namespace Tests.Plugin;

// CommandPolicy's rules on the plug-in's own catalog, with a clock the test moves.
public class PolicyTests
{
    /// <summary>
    /// The policy's clock reads this field at each call, so adding to it is the only way time
    /// passes; the cooldown test treats its units as milliseconds.
    /// </summary>
    private long _now = 1000;
    /// <summary>
    /// Burst and rate default to 200 so the bucket never refuses during the validation and default
    /// tests; only the cooldown test passes small values.
    /// </summary>
    private CommandPolicy New(int burst = 200, double perSecond = 200) => new(ActionCatalog.Specs(), () => _now, burst, perSecond);

    private static JsonElement Cmd(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void ValidatesIdActionParamsAndTtl()
    {
        var p = New();
        // An id with a space is refused, and the decision carries a null Id, so a rejected id is
        // not echoed back.
        var d = p.Evaluate(Cmd("{\"id\":\"has space\",\"action\":\"diag.state\"}"));
        Assert.Equal(("bad_id", (string?)null), (d.Code, d.Id));
        // A 41-character id is refused while the one-letter "a" used elsewhere passes.
        Assert.Equal("bad_id", p.Evaluate(Cmd("{\"id\":\"" + new string('a', 41) + "\",\"action\":\"diag.state\"}")).Code);
        Assert.Equal("bad_action", p.Evaluate(Cmd("{\"id\":\"a\",\"action\":3}")).Code);
        Assert.Equal("unknown_action", p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"diag.nothing\"}")).Code);
        Assert.Equal("bad_params", p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"diag.state\",\"params\":[]}")).Code);
        // Range and type are both checked: 3.01 is past pl.speed's factor limit, and the string
        // "2" is not coerced to a number.
        Assert.Equal("bad_params", p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"pl.speed\",\"params\":{\"factor\":3.01}}")).Code);
        Assert.Equal("bad_params", p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"pl.speed\",\"params\":{\"factor\":\"2\"}}")).Code);
        // legacy must be a boolean; the number 1 is not taken as true.
        Assert.Equal("bad_params", p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"exp.pay\",\"params\":{\"legacy\":1}}")).Code);
        // A control character (U+0007) or a 61-character text is refused for diag.notice.
        Assert.Equal("bad_params", p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"diag.notice\",\"params\":{\"text\":\"a\\u0007b\"}}")).Code);
        Assert.Equal("bad_params", p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"diag.notice\",\"params\":{\"text\":\"" + new string('n', 61) + "\"}}")).Code);
        var unknown = p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"diag.state\",\"params\":{\"" + new string('q', 30) + "\":1}}"));
        // The unknown parameter name is 30 characters, but the message quotes only its first 24.
        Assert.Equal("unknown parameter '" + new string('q', 24) + "'", unknown.Message);
        Assert.Equal("bad_params", p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"diag.state\",\"ttlMs\":99}")).Code);
        // ttlMs must be an integer of at least 100: 99 and 1.5 fail, 100 is kept as given.
        Assert.Equal("bad_params", p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"diag.state\",\"ttlMs\":1.5}")).Code);
        var ok = p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"diag.state\",\"ttlMs\":100}"));
        Assert.Equal(100, ok.Command!.TtlMs);
    }

    [Fact]
    public void FillsDefaultsAsTheHandlersReadThem()
    {
        var c = New().Evaluate(Cmd("{\"id\":\"a\",\"action\":\"tool.upgrade\"}")).Command!;
        // Missing numbers are filled as double, 1 for count, matching how handlers read them.
        Assert.Equal(1d, Assert.IsType<double>(c.Params["count"]));
        Assert.Equal(CommandPolicy.DefaultTtlMs, c.TtlMs);
        c = New().Evaluate(Cmd("{\"id\":\"a\",\"action\":\"exp.pay\",\"params\":{\"amount\":700}}")).Command!;
        Assert.Equal((700d, false), ((double)c.Params["amount"]!, (bool)c.Params["legacy"]!));
        // A null params is treated like absent params, so defaults still fill in.
        c = New().Evaluate(Cmd("{\"id\":\"a\",\"action\":\"diag.notice\",\"params\":null}")).Command!;
        Assert.Equal("ZenraNo test", c.Params["text"]);
    }

    [Fact]
    public void CooldownsAndTheGlobalBucketLimitAcceptedCommandsOnly()
    {
        // Two tokens at most, refilled at one every 200 ms.
        var p = New(burst: 2, perSecond: 5);
        Assert.NotNull(p.Evaluate(Cmd("{\"id\":\"a\",\"action\":\"diag.dust\"}")).Command);
        _now += 300;
        // At t=1300 diag.dust, accepted at t=1000, is still cooling; 200 ms left implies a 500 ms
        // cooldown.
        var cooling = p.Evaluate(Cmd("{\"id\":\"b\",\"action\":\"diag.dust\"}"));
        Assert.Equal("rate_limited", cooling.Code);
        Assert.Contains("(200 ms left)", cooling.Message);
        // A malformed command takes no token.
        Assert.Equal("bad_params", p.Evaluate(Cmd("{\"id\":\"c\",\"action\":\"diag.state\",\"params\":{\"x\":1}}")).Code);
        // Neither refusal at b nor c took a token: if b had, only one of d and e could pass before
        // the bucket ran dry.
        Assert.NotNull(p.Evaluate(Cmd("{\"id\":\"d\",\"action\":\"diag.state\"}")).Command);
        // A different action, so diag.state's acceptance puts no cooldown on it.
        Assert.NotNull(p.Evaluate(Cmd("{\"id\":\"e\",\"action\":\"fx.active\"}")).Command);
        // f is refused by the shared bucket, not a cooldown, since fx.stop has not run yet.
        Assert.Equal("too many commands (global limit)", p.Evaluate(Cmd("{\"id\":\"f\",\"action\":\"fx.stop\"}")).Message);
        _now += 200; // one token back at 5 per second
        Assert.NotNull(p.Evaluate(Cmd("{\"id\":\"g\",\"action\":\"fx.stop\"}")).Command);
    }
}
