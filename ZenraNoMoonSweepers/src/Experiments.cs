using System;
using System.Globalization;
using MoonCleaners;
using UnityEngine;

namespace ZenraNo.MoonSweepers;

/// <summary>
/// Experiment probes that go through the game's existing payment / wallet routes
/// (MoonWorld.PayTrick, MoonWorld.ChargeBuild, MoonWorld.ValidTrickPay). Paying and taking
/// only run inside a game round (InGame and not Loading) and never while a co-op crew is
/// joined. TryReadWallet is read-only.
/// </summary>
internal static class Experiments
{
    /// <summary>Records the current wallet of the local player. Read-only.</summary>
    internal static bool TryReadWallet(out string text)
    {
        try
        {
            var world = UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
            if (world == null) { text = "no MoonWorld"; return false; }
            var id = MoonCrew.LocalPlayerId;
            if (string.IsNullOrEmpty(id)) { text = "no local player id"; return false; }
            // Record the current wallet AND a maximal valid ValidTrickPay amount; no payment, no deduction.
            var balance = ToDecimal(world.WalletDollars(id));
            decimal maxPay = 0m;
            decimal lo = 0m, hi = 1_000_000_000m;
            if (MoonWorld.ValidTrickPay(id, FromDecimal(1m)))
            {
                // Same search as in TrickLimit, but with a ceiling of 1,000,000,000, which needs
                // about 30 halvings.
                for (int i = 0; i < 40 && hi - lo > 0.5m; i++)
                {
                    decimal mid = Math.Floor((lo + hi) / 2m);
                    if (mid < 1m) break;
                    if (MoonWorld.ValidTrickPay(id, FromDecimal(mid))) lo = mid; else hi = mid;
                }
                maxPay = lo;
            }
            var maxTrick = "NA";
            var int10 = "NA";
            var bits10 = "NA";
            // Each optional probe has its own try, so a failure shows as NA without losing the
            // rest of the report.
            try { maxTrick = Money(ToDecimal(MoonWorld.MaxTrickDollars)); } catch { }
            try { int10 = Money(ToDecimal(FromInt(10))); bits10 = Money(ToDecimal(FromBits(10m))); } catch { }
            text = "wallet balance=" + Money(balance) + " maxTrickPay=" + Money(maxPay) +
                   " maxTrickDollars=" + maxTrick + " int10=" + int10 + " bits10=" + bits10 + " unit=dollars";
            return true;
        }
        catch (Exception e) { text = e.GetType().Name + ": " + e.Message; return false; }
    }

    /// <summary>The game's own payment limit per trick. Uses MaxTrickDollars when the game
    /// accepts it; otherwise searches for the largest amount ValidTrickPay accepts
    /// (0 if not even $1 is accepted).</summary>
    private static decimal TrickLimit(string me)
    {
        try
        {
            var dollars = ToDecimal(MoonWorld.MaxTrickDollars);
            // MaxTrickDollars is used only when it lies in 1..1,000,000,000 and the game accepts
            // its floored value. Otherwise the limit is searched for.
            if (dollars >= 1m && dollars <= 1_000_000_000m && MoonWorld.ValidTrickPay(me, FromDecimal(Math.Floor(dollars))))
                return Math.Floor(dollars);
        }
        catch { }
        decimal lo = 0m, hi = 1_000_000m;
        if (!MoonWorld.ValidTrickPay(me, FromDecimal(1m))) return 0m;
        // Invariant: lo is always an accepted whole amount and hi is rejected or untried. The loop
        // stops when they are one dollar apart, so lo is the largest accepted amount. Searching
        // 1,000,000 needs about 20 halvings, well under 40.
        for (int i = 0; i < 40 && hi - lo > 0.5m; i++)
        {
            decimal mid = Math.Floor((lo + hi) / 2m);
            // Only reached with lo = 0 and hi = 1, so $0 is never probed.
            if (mid < 1m) break;
            if (MoonWorld.ValidTrickPay(me, FromDecimal(mid))) lo = mid; else hi = mid;
        }
        return lo;
    }

    /// <summary>Pays the local player: up to the game's trick limit through PayTrick, any rest
    /// through ChargeBuild. legacyBits builds the PayTrick amount from the decimal bits instead
    /// of the int constructor. Amounts must be above 0 and at most $100000.</summary>
    internal static bool TryPay(decimal amount, bool legacyBits, out string text)
    {
        try
        {
            // Round and co-op checks come first, before any lookup or payment.
            if (!MoonSession.InGame || MoonSession.Loading) { text = "not in a game round"; return false; }
            if (MoonCrew.Joined) { text = "a co-op crew is joined; refused"; return false; }
            var world = UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
            if (world == null) { text = "no MoonWorld"; return false; }
            var id = MoonCrew.LocalPlayerId;
            if (string.IsNullOrEmpty(id)) { text = "no local player id"; return false; }
            if (amount <= 0m || amount > 100_000m) { text = "invalid amount $" + Money(amount) + " (must be > 0 and at most $100000)"; return false; }
            var limit = TrickLimit(id);
            // With limit 2000 and amount 2500, PayTrick gets $2000 and ChargeBuild $500. With
            // limit 0 the whole amount is tried, and ValidTrickPay below decides.
            var via = limit > 0m ? Math.Min(amount, limit) : amount;
            var payIl2 = legacyBits ? FromBits(via) : FromDecimal(via);
            if (!MoonWorld.ValidTrickPay(id, payIl2))
            {
                text = "ValidTrickPay of the game refuses $" + Money(via) + " (the limit is MaxTrickDollars = $" + Money(limit) + ")";
                return false;
            }
            decimal before = ToDecimal(world.WalletDollars(id));
            // The amount up to the limit goes through the game's PayTrick; any amount above the
            // limit goes through ChargeBuild. Both are existing routes.
            world.PayTrick(id, payIl2);
            var extra = amount - via;
            if (extra > 0m) world.ChargeBuild(id, FromDecimal(extra));
            decimal after = ToDecimal(world.WalletDollars(id));
            // The tolerance matches the 4-decimal rounding in ToDecimal.
            bool confirmed = Math.Abs((after - before) - amount) < 0.0005m;
            // amount is above 0 here, so the division cannot be by zero.
            var ratio = ((after - before) / amount).ToString(CultureInfo.InvariantCulture);
            text = "Pay($" + Money(amount) + ") [" + (legacyBits ? "bits-ctor" : "int-ctor") + ", PayTrick $" + Money(via) +
                   (extra > 0m ? " + $" + Money(extra) + " above the game's payment limit of $" + Money(limit) : "") + "]: wallet $" +
                   Money(before) + " -> $" + Money(after) + " (delta $" + Money(after - before) + ", ratio " + ratio + ")" +
                   (confirmed ? " (confirmed)" : " (NOT as expected)");
            return confirmed;
        }
        catch (Exception e) { text = e.GetType().Name + ": " + e.Message; return false; }
    }

    /// <summary>Deducts the full amount from the local player's wallet through
    /// ChargeBuild(me, -dollars). Amounts must be above 0, at most $100000, with at most
    /// 3 decimals, and not exceed the wallet.</summary>
    internal static bool TryTake(decimal amount, out bool refused, out string text)
    {
        refused = false;
        try
        {
            if (!MoonSession.InGame || MoonSession.Loading) { refused = true; text = "REFUSED: not in a game round (nothing deducted)"; return false; }
            if (MoonCrew.Joined) { refused = true; text = "REFUSED: a co-op crew is joined (nothing deducted)"; return false; }
            var world = UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
            if (world == null) { refused = true; text = "REFUSED: no MoonWorld (nothing deducted)"; return false; }
            var id = MoonCrew.LocalPlayerId;
            if (string.IsNullOrEmpty(id)) { refused = true; text = "REFUSED: no local player id (nothing deducted)"; return false; }
            // decimal.Round(amount, 3) differs from amount only when there are more than 3
            // decimals, e.g. 1.2345.
            if (amount <= 0m || amount > 100_000m || decimal.Round(amount, 3) != amount)
            {
                refused = true;
                text = "REFUSED: invalid amount $" + Money(amount) + " (must be > 0, at most $100000, at most 3 decimals); nothing deducted";
                return false;
            }
            decimal before = ToDecimal(world.WalletDollars(id));
            // Refuses before any game call when the wallet holds less than the amount.
            if (before < amount)
            {
                refused = true;
                text = "REFUSED: insufficient funds (wallet $" + Money(before) + " < $" + Money(amount) + "); nothing deducted";
                return false;
            }
            // ChargeBuild is given the negated amount. The wallet difference below confirms the
            // deduction.
            world.ChargeBuild(id, FromDecimal(-amount));
            decimal after = ToDecimal(world.WalletDollars(id));
            // Also requires a non-negative wallet afterwards.
            bool confirmed = Math.Abs((before - after) - amount) < 0.0005m && after >= 0m;
            text = "ChargeBuild($" + Money(amount) + "): wallet $" + Money(before) + " -> $" + Money(after) +
                   " (delta $" + Money(after - before) + ")" + (confirmed ? " (confirmed)" : " (NOT as expected)");
            return confirmed;
        }
        catch (Exception e) { text = e.GetType().Name + ": " + e.Message; return false; }
    }

    /// <summary>Relative tax on the actual wallet, deducted through TryTake.</summary>
    internal static bool TryTax(decimal percent, out bool refused, out string text)
    {
        refused = false;
        try
        {
            var world = UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
            var id = MoonCrew.LocalPlayerId;
            if (world == null || string.IsNullOrEmpty(id)) { refused = true; text = "REFUSED: no world / player (nothing deducted)"; return false; }
            decimal balance = ToDecimal(world.WalletDollars(id));
            // Truncates to whole cents: balance 1234.56 at 10 % gives floor(12345.6) = 12345, then
            // / 100 = $123.45. Two decimals and the $100000 cap keep the result within TryTake's
            // rules.
            decimal amount = Math.Min(100_000m, Math.Floor(balance * percent) / 100m);
            // A zero or negative percentage, or a wallet under a cent, ends here.
            if (amount < 0.01m) { refused = true; text = "REFUSED: the wallet ($" + Money(balance) + ") is too small to tax " + percent.ToString() + " % (nothing deducted)"; return false; }
            // Round and co-op checks are left to TryTake, which also sets refused.
            bool ok = TryTake(amount, out refused, out string result);
            text = "TAX " + percent.ToString() + " % of $" + Money(balance) + ": " + result;
            return ok;
        }
        catch (Exception e) { text = e.GetType().Name + ": " + e.Message; return false; }
    }

    /// <summary>A confetti burst only (no money): placed 3 units in front of the main camera,
    /// aimed back toward it.</summary>
    internal static bool TryConfetti(int count, out string text)
    {
        try
        {
            var cam = Camera.main;
            if (cam == null) { text = "Camera.main not available"; return false; }
            var t = cam.transform;
            var pos = t.position;
            var fwd = t.forward;
            // The burst sits three units along the camera's forward and is aimed along -forward,
            // back toward the camera.
            MoonConfetti.Burst(new Vector3(pos.x + fwd.x * 3f, pos.y + fwd.y * 3f, pos.z + fwd.z * 3f),
                               new Vector3(-fwd.x, -fwd.y, -fwd.z), count);
            text = "confetti burst (" + count + ")";
            return true;
        }
        catch (Exception e) { text = e.GetType().Name + ": " + e.Message; return false; }
    }

    /// <summary>The trick banner alone (no money): shows the title and subtitle in an orange
    /// celebration banner.</summary>
    internal static bool TryBanner(string title, string subtitle, out string text)
    {
        try
        {
            // RGBA (1, 0.75, 0.2, 1) is the orange.
            MoonTrickBanner.Show(title, subtitle, new Color(1f, 0.75f, 0.2f, 1f), celebration: true);
            text = "banner shown";
            return true;
        }
        catch (Exception e) { text = e.GetType().Name + ": " + e.Message; return false; }
    }

    internal static decimal ToDecimal(Il2CppSystem.Decimal d)
    {
        // The value passes through double and is rounded to 4 decimals, so callers compare wallet
        // deltas with a 0.0005 tolerance.
        return decimal.Round((decimal)Il2CppSystem.Decimal.ToDouble(d), 4);
    }

    /// <summary>
    /// Shows at least 2 and at most 4 decimals: 5 becomes "5.00" and 1.2345 stays "1.2345".
    /// </summary>
    internal static string Money(decimal d) => d.ToString("0.00##", CultureInfo.InvariantCulture);

    // Whole amounts below 2 billion use the int constructor; everything else is built from the decimal bits.
    internal static Il2CppSystem.Decimal FromDecimal(decimal d)
    {
        // The 2 billion bound keeps the int cast below int.MaxValue (2,147,483,647). Fractions and
        // larger values go through FromBits.
        if (d == Math.Floor(d) && Math.Abs(d) < 2_000_000_000m)
            return FromInt((int)d);
        return FromBits(d);
    }

    private static Il2CppSystem.Decimal FromInt(int v)
    {
        return new Il2CppSystem.Decimal(v);
    }

    private static Il2CppSystem.Decimal FromBits(decimal d)
    {
        var bits = decimal.GetBits(d);
        // decimal.GetBits gives the 96-bit mantissa in bits[0..2], the sign in bit 31 of bits[3]
        // and the scale in bits 16-23 of bits[3]. For 12.5 that is mantissa 125, scale 1,
        // positive.
        return new Il2CppSystem.Decimal(bits[0], bits[1], bits[2], (bits[3] & unchecked((int)0x80000000)) != 0, (byte)((bits[3] >> 16) & 0xFF));
    }
}
