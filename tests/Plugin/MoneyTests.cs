/*
 * Sends the money, vehicle, tool and read commands through the companion and checks both the reply
 * text and the game state they change. Begin and End split a single command, so a second command
 * can run while the first one's later read-back is still pending; the vehicle test relies on this.
 * Each test saves the wallet, and also the walker's place or the tool slot where it moves them,
 * and restores them in finally. Two tests end by running frames so that the next test finds a read
 * command off its cooldown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using MoonCleaners;
using UnityEngine;
using Xunit;
using ZenraNo.MoonSweepers;
using static Tests.Plugin.Round;

namespace Tests.Plugin;

// Issue jobs: money, vehicles (with the read-backs answered later), tools and bag, reads.
[Collection("host")]
public class MoneyTests
{
    private readonly HostFixture _host;
    public MoneyTests(HostFixture host) { _host = host; _host.EnsureRound(); }

    [Fact]
    public void MoneyGoesThroughTheGamesRoutesAndReadsBack()
    {
        decimal start = Wallet;
        try
        {
            // 700 pays 500 by trick and 200 above the limit; the reply ends with a confirmation
            // read back from the game.
            var pay = _host.Send("exp.pay", ("amount", 700));
            Assert.True(pay.Ok(), pay.Text());
            Assert.Contains("[int-ctor, PayTrick $500.00 + $200.00 above the game's payment limit of $500.00]", pay.Text());
            Assert.EndsWith("(confirmed)", pay.Text());
            Assert.Contains("wallet balance=" + Experiments.Money(start + 700) + " maxTrickPay=500.00 ", _host.Send("diag.wallet").Text());
            var legacy = _host.Send("exp.pay", ("amount", 3.5), ("legacy", true));
            Assert.Contains("[bits-ctor, PayTrick $3.50]", legacy.Text());
            Assert.True(legacy.Ok(), legacy.Text());

            var take = _host.Send("exp.take", ("amount", 100));
            Assert.True(take.Ok(), take.Text());
            // Net change: +700 + 3.5 − 100 = +603.5.
            Assert.Equal(start + 603.5m, Wallet);
            var tax = _host.Send("exp.tax", ("percent", 10));
            Assert.True(tax.Ok(), tax.Text());
            // Tax is 10 % truncated to whole cents as floor(balance × 10) / 100; for example
            // 1234.56 gives floor(12345.6) / 100 = 123.45.
            Assert.Equal(start + 603.5m - Math.Floor((start + 603.5m) * 10) / 100, Wallet);

            decimal held = Wallet;
            var broke = _host.Send("exp.take", ("amount", 100000));
            // A refusal replies with executed false and leaves the wallet unchanged.
            Assert.False(broke.GetProperty("executed").GetBoolean());
            Assert.StartsWith("REFUSED: insufficient funds", broke.Text());
            Assert.Equal(held, Wallet);
            // Amount 0 fails parameter checking with the code bad_params rather than a refusal
            // text.
            Assert.Equal("bad_params", _host.Send("exp.pay", ("amount", 0)).Code());
            // The next test on the shared host finds diag.wallet off its cooldown.
            _host.Frames(0.5);
        }
        finally { SetWallet(start); }
    }

    [Fact]
    public void VehiclesActAndAreCheckedLater()
    {
        var walker = UnityEngine.Object.FindFirstObjectByType<MoonWalker>();
        Vector3 home = walker.transform.position;
        decimal start = Wallet;
        try
        {
            var empty = _host.Send("veh.empty");
            Assert.True(empty.Ok(), empty.Text());
            var eject = _host.Send("veh.eject");
            Assert.False(eject.Ok());
            Assert.StartsWith("REFUSED: the player is not driving a vehicle", eject.Text());
            Assert.Contains("diagnosis=OK: an own vehicle exists in the scene", _host.Send("veh.info").Text());

            // The buy's read-back (3 s) runs while the tip's (2.4 s) is awaited.
            SetWallet(Math.Max(start, 1000m));
            // The wallet is first set to at least 1000 so the 900 purchase can be paid.
            decimal beforeBuy = Wallet;
            // The task returns once the plug-in has accepted the buy. Its reply comes after the
            // read-back, so veh.tip is sent and answered in the meantime, and End collects the buy
            // afterwards.
            var buy = _host.Begin("veh.buy");
            var tip = _host.Send("veh.tip");
            Assert.StartsWith("angular kick applied", tip.Text());
            Assert.Contains("-> OK the vehicle is flipped over", tip.Text());
            var bought = _host.End(buy);
            Assert.True(bought.Ok(), bought.Text());
            // The read-back reports 2 owned and the wallet falling by exactly 900.
            Assert.EndsWith("-> OK now owned: 2, wallet " + Experiments.Money(beforeBuy) + " -> " + Experiments.Money(beforeBuy - 900), bought.Text());

            Assert.EndsWith("-> OK upright again", _host.Send("veh.upright").Text());
            var recall = _host.Send("veh.recall");
            Assert.True(recall.Ok(), recall.Text());
            Assert.Contains("-> OK veh-", recall.Text());
            // Buying again is refused because vehicle type 0 is already owned.
            var again = _host.Send("veh.buy");
            Assert.Equal((false, "you already own vehicle type 0"), (again.Ok(), again.Text()));

            // Step into the vehicle as the player does: beside it, the interact button.
            var car = UnityEngine.Object.FindObjectsByType<MoonPrototypeVehicle>(FindObjectsSortMode.None).Single();
            // Placed 1.5 m to the vehicle's right, then the interact button is held for 0.05 s of
            // frames.
            walker.Teleport(car.transform.position + car.transform.right * 1.5f, false);
            walker.interact.Press(true);
            _host.Frames(0.05);
            walker.interact.Press(false);
            Assert.True(car.IsDriven);
            eject = _host.Send("veh.eject");
            Assert.True(eject.Ok(), eject.Text());
            Assert.False(car.IsDriven);
            // The hopper was emptied at the start of the test, so this second empty is refused.
            empty = _host.Send("veh.empty");
            Assert.Equal((false, "REFUSED: the hopper is already empty"), (empty.Ok(), empty.Text()));
        }
        finally
        {
            walker.Teleport(home, false);
            SetWallet(start);
        }
    }

    [Fact]
    public void ToolsSwitchAndUpgradeAndTheBagSells()
    {
        var belt = UnityEngine.Object.FindFirstObjectByType<MoonToolbelt>();
        // The slot is put back both right after tool.next and again in finally.
        int slot = belt.SelectedIndex;
        decimal start = Wallet;
        try
        {
            var next = _host.Send("tool.next");
            Assert.EndsWith("(confirmed)", next.Text());
            Assert.NotEqual(slot, belt.SelectedIndex);
            belt.SelectSlot(slot);

            SetWallet(1000m);
            // Marks the companion lines received before the upgrade, so only its own notices and
            // result are read.
            int seen = _host.Companion.Lines.Count;
            var up = _host.Send("tool.upgrade", ("count", 2));
            Assert.True(up.Ok(), up.Text());
            Assert.Equal(2, up.GetProperty("changed").GetInt32());
            Assert.StartsWith("bought 2 of 2 upgrade(s), wallet $1000.00 -> $" + Experiments.Money(Wallet), up.Text());
            var lines = _host.Companion.Lines.Skip(seen).Select(l => JsonDocument.Parse(l).RootElement)
                .Where(l => l.Type() == "notice" || l.Type() == "result").ToList();
            // One notice per upgrade bought arrives before the result.
            Assert.Equal(new[] { "notice", "notice", "result" }, lines.Select(l => l.Type()));
            var notices = lines.Take(2).ToList();
            // Each notice raises a level by exactly one.
            Assert.All(notices, n => Assert.Equal(("tool.upgrade", n.GetProperty("before").GetInt32() + 1),
                (n.GetProperty("kind").GetString(), n.GetProperty("after").GetInt32())));
            // Several notices may hit the same node; the highest after value for each node must
            // match the game's level.
            foreach (var node in notices.GroupBy(n => n.GetProperty("nodeId").GetString()))
                Assert.Equal(node.Max(n => n.GetProperty("after").GetInt32()), World.UpgradeLevel(Me, node.Key));

            Assert.True(_host.Send("dust.clean_patch", ("width", 0.5)).Ok());
            double kg = World.InventoryKilograms(Me);
            Assert.True(kg > 0, "cleaning put no dust in the bag");
            decimal beforeSale = Wallet;
            // The sale pays 4 per kg, rounded to cents; for example 0.123 kg gives 0.492, which
            // rounds to 0.49.
            var sell = _host.Send("bag.sell");
            Assert.True(sell.Ok(), sell.Text());
            Assert.Equal(0f, World.InventoryKilograms(Me));
            Assert.Equal(beforeSale + Math.Round((decimal)kg * 4m, 2), Wallet);
        }
        finally
        {
            belt.SelectSlot(slot);
            SetWallet(start);
        }
    }

    [Fact]
    public void ReadsReportTheBagAndDumpTheCatalog()
    {
        var cat = _host.Send("diag.catalog");
        string path = Path.Combine(_host.BepInExRoot, "catalog-dump.json");
        Assert.StartsWith("catalog dump written: " + path, cat.Text());
        using var dump = JsonDocument.Parse(File.ReadAllText(path));
        var roots = dump.RootElement.GetProperty("roots");
        // The dump lists as many nodes as MoonUpgradeTree.Nodes, and MaxTrickDollars reads 500.
        Assert.Equal(MoonUpgradeTree.Nodes.Length, roots.GetProperty("MoonUpgradeTree.Nodes").GetArrayLength());
        Assert.Equal(500, roots.GetProperty("static:MoonWorld").GetProperty("MaxTrickDollars").GetDouble());

        var inv = _host.Send("diag.inventory");
        Assert.True(inv.Ok(), inv.Text());
        // The camera's offset from the world centre; its direction gives the region the reply must
        // name.
        Vector3 cam = Camera.main.transform.position - World.transform.position;
        // Formatted with up to three decimals in the invariant culture, as the reply writes it.
        Assert.StartsWith("inventory bagKg=" + ((double)World.InventoryKilograms(Me)).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " ", inv.Text());
        Assert.Contains(" wallet$=" + Experiments.Money(Wallet) + " ", inv.Text());
        Assert.Contains(" view.capacityKg=" + UnityEngine.Object.FindFirstObjectByType<MoonDustInventory>().CapacityKg.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " ", inv.Text());
        Assert.Contains(" region=" + World.Regions.Find(cam / cam.magnitude) + " state=", inv.Text());

        // The next test on the shared host finds diag.inventory off its cooldown.
        _host.Frames(0.3);
    }
}
