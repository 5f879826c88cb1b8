/*
 * Calls Experiments directly, not through the companion, to check the money rules on the running
 * round's wallet. It covers the largest payment that ValidTrickPay accepts and how a payment
 * splits between the trick route and the build route. It also covers the bounds, decimal places
 * and funds checks on pay, take and tax. Each test reads Wallet first and puts it back with
 * SetWallet in finally, so the shared host's wallet is left as it was found.
 */
using System.Globalization;
using MoonCleaners;
using Xunit;
using ZenraNo.MoonSweepers;
using static Tests.Plugin.Round;

namespace Tests.Plugin;

// The money rules behind exp.pay / exp.take / exp.tax / diag.wallet, through Experiments on the round's wallet.
[Collection("host")]
public class MoneyRuleTests
{
    public MoneyRuleTests(HostFixture host) { host.EnsureRound(); }

    [Fact]
    public void TheSearchFindsTheLargestTrickPaymentTheGameAccepts()
    {
        Assert.True(Experiments.TryReadWallet(out string text), text);
        var found = decimal.Parse(System.Text.RegularExpressions.Regex.Match(text, @"maxTrickPay=(\S+)").Groups[1].Value, CultureInfo.InvariantCulture);
        // The found maximum must pass ValidTrickPay, and one dollar more must fail.
        Assert.True(MoonWorld.ValidTrickPay(Me, new Il2CppSystem.Decimal(found)));
        Assert.False(MoonWorld.ValidTrickPay(Me, new Il2CppSystem.Decimal(found + 1)));
        Assert.Contains(" maxTrickDollars=" + Experiments.Money(found) + " ", text);
    }

    [Theory]
    [InlineData("500", false, "[int-ctor, PayTrick $500.00]")]
    [InlineData("501", false, "[int-ctor, PayTrick $500.00 + $1.00 above the game's payment limit of $500.00]")]
    [InlineData("12.5", true, "[bits-ctor, PayTrick $12.50]")]
    [InlineData("700.25", true, "[bits-ctor, PayTrick $500.00 + $200.25 above the game's payment limit of $500.00]")]
    public void PaysUpToTheLimitByTrickAndTheRestByBuild(string amount, bool legacy, string routes)
    {
        decimal start = Wallet, a = decimal.Parse(amount, CultureInfo.InvariantCulture);
        try
        {
            // legacy selects the bits constructor over the int one. Above $500 the remainder goes
            // the other route, so 700.25 pays 500 plus 200.25, and the wallet still rises by the
            // full amount.
            Assert.True(Experiments.TryPay(a, legacy, out string text), text);
            Assert.Contains(routes, text);
            Assert.Equal(start + a, Wallet);
        }
        finally { SetWallet(start); }
    }

    [Fact]
    public void AmountsKeepTheirBoundsThreeDecimalsAndTheFunds()
    {
        decimal start = Wallet;
        try
        {
            Assert.False(Experiments.TryPay(0m, false, out string text));
            Assert.StartsWith("invalid amount $0.00", text);
            Assert.False(Experiments.TryPay(100000.01m, false, out text));

            SetWallet(50m);
            // More than three decimals is refused: 1.2345 fails, while 1.234 passes and takes 50
            // to 48.766.
            Assert.False(Experiments.TryTake(1.2345m, out bool refused, out text));
            Assert.True(refused);
            Assert.StartsWith("REFUSED: invalid amount $1.2345", text);
            Assert.True(Experiments.TryTake(1.234m, out refused, out text), text);
            Assert.Equal(48.766m, Wallet);
            // One thousandth over the balance is refused and nothing is deducted; the exact
            // balance is then taken, leaving 0.
            Assert.False(Experiments.TryTake(48.767m, out refused, out text));
            Assert.Equal((true, "REFUSED: insufficient funds (wallet $48.766 < $48.767); nothing deducted"), (refused, text));
            Assert.True(Experiments.TryTake(48.766m, out _, out text), text);
            Assert.Equal(0m, Wallet);
            // Tax on an empty wallet is refused.
            Assert.False(Experiments.TryTax(10m, out refused, out text));
            Assert.True(refused);
            Assert.StartsWith("REFUSED: the wallet ($0.00) is too small to tax", text);

            // The tax is truncated to whole cents: 10 % of $1234.56 is $123.45.
            SetWallet(1234.56m);
            Assert.True(Experiments.TryTax(10m, out _, out text), text);
            Assert.Equal(1111.11m, Wallet);
        }
        finally { SetWallet(start); }
    }
}
