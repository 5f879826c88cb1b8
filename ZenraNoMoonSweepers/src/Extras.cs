using System;
using System.Collections.Generic;
using System.Globalization;
using MoonCleaners;

namespace ZenraNo.MoonSweepers;

/// <summary>
/// Experiments that spend or earn through the game's own shop routes: selling what the bag holds
/// (MoonWorld.SellInventory) and buying tool upgrades (MoonUpgradeTree.Nodes,
/// MoonWorld.TryBuyUpgrade). Both only run inside a game round (InGame and not Loading), never
/// while a co-op crew is joined, and read the wallet, the bag and the levels back afterwards.
/// Refusals, where nothing was changed, start with "REFUSED".
/// </summary>
internal static class Extras
{
    /// <summary>One upgrade bought by UpgradeTools; its fields are Protocol.Notice's parameters.</summary>
    internal sealed class UpgradeInfo
    {
        internal string Id;        // notice id (the command's id is not known here)
        internal string NodeId;    // the upgrade tree node
        internal string Title;
        internal int Tool;         // toolbelt slot the node improves
        internal string ToolName;
        internal int Before;       // level before and after the purchase
        internal int After;
        internal int Max;
        internal string Desc;
    }

    /// <summary>
    /// Upgrades bought by the last UpgradeTools call, for the notices. GameBridge sends them and
    /// clears the list.
    /// </summary>
    internal static readonly List<UpgradeInfo> Done = new List<UpgradeInfo>();

    private static int _notices;

    private static string Kg(double kg) => kg.ToString("0.###", CultureInfo.InvariantCulture);

    // Round, crew, world and player checks shared by both routes; null when all pass.
    private static string Refusal(out MoonWorld world, out string me)
    {
        world = null;
        me = null;
        if (!MoonSession.InGame || MoonSession.Loading) return "not in a game round";
        if (MoonCrew.Joined) return "a co-op crew is joined";
        world = UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
        if (world == null) return "no MoonWorld";
        me = MoonCrew.LocalPlayerId;
        if (string.IsNullOrEmpty(me)) return "no local player id";
        return null;
    }

    /// <summary>Sells every kilogram the bag holds at the collector's price, through the game's
    /// own sale. Confirmed when the wallet rose by exactly what the game says it paid and the bag
    /// is empty afterwards.</summary>
    internal static bool SellBag(out string line)
    {
        try
        {
            string no = Refusal(out MoonWorld world, out string me);
            if (no != null) { line = "REFUSED: " + no + " (nothing sold)"; return false; }
            double kgBefore = world.InventoryKilograms(me);
            decimal before = Experiments.ToDecimal(world.WalletDollars(me));
            // An empty bag is refused before the game is called, so nothing changes.
            if (!(kgBefore > 0)) { line = "REFUSED: the bag is empty (" + Kg(kgBefore) + " kg; nothing sold)"; return false; }
            decimal paid = Experiments.ToDecimal(world.SellInventory(me));
            double kgAfter = world.InventoryKilograms(me);
            decimal after = Experiments.ToDecimal(world.WalletDollars(me));
            // The tolerance matches the 4-decimal rounding in ToDecimal; the bag counts as empty
            // below half a gram.
            bool confirmed = paid > 0m && Math.Abs((after - before) - paid) < 0.0005m && kgAfter < 0.0005;
            string perKg = paid > 0m ? " ($" + Experiments.Money(paid / (decimal)kgBefore) + "/kg)" : "";
            line = "SellInventory: " + Kg(kgBefore) + " kg sold for $" + Experiments.Money(paid) + perKg
                   + ": wallet $" + Experiments.Money(before) + " -> $" + Experiments.Money(after)
                   + " (delta $" + Experiments.Money(after - before) + "), bag " + Kg(kgBefore) + " kg -> " + Kg(kgAfter) + " kg"
                   + (confirmed ? " (confirmed)" : " (NOT as expected)");
            return confirmed;
        }
        catch (Exception e) { line = e.GetType().Name + ": " + e.Message; return false; }
    }

    /// <summary>Buys up to <paramref name="count"/> tool upgrades, cheapest first, through the
    /// game's own upgrade shop. Each purchase is read back (level +1, wallet down by the price)
    /// and added to <see cref="Done"/>; <paramref name="changed"/> is the number bought. Stops
    /// early when no node below its maximum level is affordable.</summary>
    internal static bool UpgradeTools(int count, out string line, out int changed)
    {
        changed = 0;
        Done.Clear();
        try
        {
            string no = Refusal(out MoonWorld world, out string me);
            if (no != null) { line = "REFUSED: " + no + " (nothing bought)"; return false; }
            var nodes = MoonUpgradeTree.Nodes;
            if (nodes == null || nodes.Length == 0) { line = "REFUSED: the game lists no tool upgrades (nothing bought)"; return false; }

            MoonToolbelt belt = UnityEngine.Object.FindFirstObjectByType<MoonToolbelt>();
            decimal walletStart = Experiments.ToDecimal(world.WalletDollars(me));
            // Nodes the game turned down in this call are not offered again.
            var turnedDown = new Dictionary<string, string>();
            var parts = new List<string>();
            bool allConfirmed = true;
            string stop = null;
            while (changed < count)
            {
                decimal wallet = Experiments.ToDecimal(world.WalletDollars(me));
                MoonUpgradeTree.Node pick = null;
                decimal pickPrice = 0m, cheapestShort = -1m;
                int pickLevel = 0, atMax = 0;
                // The cheapest affordable node below its maximum level; ties keep the game's order.
                foreach (MoonUpgradeTree.Node n in nodes)
                {
                    if (n == null || string.IsNullOrEmpty(n.id) || turnedDown.ContainsKey(n.id)) continue;
                    int level = world.UpgradeLevel(me, n.id);
                    if (level >= n.maxLevel) { atMax++; continue; }
                    decimal price = Experiments.ToDecimal(n.price);
                    if (price > wallet)
                    {
                        if (cheapestShort < 0m || price < cheapestShort) cheapestShort = price;
                        continue;
                    }
                    if (pick == null || price < pickPrice) { pick = n; pickPrice = price; pickLevel = level; }
                }
                if (pick == null)
                {
                    stop = cheapestShort >= 0m
                        ? "the cheapest upgrade left costs $" + Experiments.Money(cheapestShort) + ", the wallet holds $" + Experiments.Money(wallet)
                        : "every upgrade is at its maximum level (" + atMax + " node(s))"
                          + (turnedDown.Count > 0 ? " or was turned down" : "");
                    break;
                }

                string toolName = ToolName(belt, pick.tool);
                string toolBefore = ToolStats(belt, pick.tool);
                bool bought = world.TryBuyUpgrade(me, pick.id, out string why);
                if (!bought)
                {
                    turnedDown[pick.id] = why;
                    parts.Add(pick.id + " turned down by the game" + (string.IsNullOrEmpty(why) ? "" : " (" + why + ")"));
                    continue;
                }
                changed++;
                int levelAfter = world.UpgradeLevel(me, pick.id);
                decimal walletAfter = Experiments.ToDecimal(world.WalletDollars(me));
                bool confirmed = levelAfter == pickLevel + 1 && Math.Abs((wallet - walletAfter) - pickPrice) < 0.0005m;
                if (!confirmed) allConfirmed = false;
                string toolAfter = ToolStats(belt, pick.tool);
                parts.Add(pick.id + " (" + (pick.title ?? "") + ", " + toolName + ") level " + pickLevel + " -> " + levelAfter + "/" + pick.maxLevel
                          + " for $" + Experiments.Money(pickPrice) + ": wallet $" + Experiments.Money(wallet) + " -> $" + Experiments.Money(walletAfter)
                          + (toolBefore.Length > 0 ? ", " + toolBefore + " -> " + toolAfter : "")
                          + (confirmed ? " (confirmed)" : " (NOT as expected)"));
                // The purchase is real once the game accepted it, so it is noticed even when the
                // read-back differs.
                Done.Add(new UpgradeInfo
                {
                    Id = "upgrade-" + (++_notices).ToString(CultureInfo.InvariantCulture),
                    NodeId = pick.id,
                    Title = pick.title ?? "",
                    Tool = pick.tool,
                    ToolName = toolName,
                    Before = pickLevel,
                    After = levelAfter,
                    Max = pick.maxLevel,
                    Desc = pick.description ?? "",
                });
            }

            decimal walletEnd = Experiments.ToDecimal(world.WalletDollars(me));
            string summary = "bought " + changed + " of " + count + " upgrade(s), wallet $" + Experiments.Money(walletStart)
                             + " -> $" + Experiments.Money(walletEnd) + (parts.Count > 0 ? ": " + string.Join("; ", parts) : "")
                             + (stop != null ? " (stopped: " + stop + ")" : "");
            if (changed == 0)
            {
                line = "REFUSED: " + summary;
                return false;
            }
            line = summary;
            return allConfirmed;
        }
        catch (Exception e) { line = e.GetType().Name + ": " + e.Message; return false; }
    }

    // The display name of the tool in a slot; "slot N" when the belt or the tool is missing.
    private static string ToolName(MoonToolbelt belt, int slot)
    {
        try
        {
            MoonToolDefinition t = belt != null ? belt.ToolAtSlot(slot) : null;
            if (t != null && !string.IsNullOrEmpty(t.displayName)) return t.displayName;
        }
        catch { }
        return "slot " + slot;
    }

    // The tool's width and container, to show what the upgrade improved; "" when unreadable.
    private static string ToolStats(MoonToolbelt belt, int slot)
    {
        try
        {
            MoonToolDefinition t = belt != null ? belt.ToolAtSlot(slot) : null;
            if (t == null) return "";
            return "width " + t.cleaningWidth.ToString("0.##", CultureInfo.InvariantCulture) + " m, container "
                   + t.containerKg.ToString("0.##", CultureInfo.InvariantCulture) + " kg";
        }
        catch { return ""; }
    }
}
