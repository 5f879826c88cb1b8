using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MoonCleaners;
using UnityEngine;

namespace ZenraNo.MoonSweepers;

/// <summary>
/// Vehicles: recall your bought vehicle back to its garage, tip over / upright an instance, buy one at a garage
/// stall.
/// </summary>
internal static class Vehicles
{
    /// <summary>My vehicle records, with the instance (if any) still alive in the scene.</summary>
    internal sealed class Mine
    {
        internal string Key;
        internal MoonOwnedVehicle Rec;
        internal MoonPrototypeVehicle Instance;
    }

    // ---- read-only family ----

    private static MoonWorld World()
    {
        return UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
    }

    internal static List<Mine> MyVehicles(MoonWorld world, out int totalOwned)
    {
        List<Mine> mine = new List<Mine>();
        totalOwned = 0;
        string me = MoonCrew.LocalPlayerId;
        foreach (Il2CppSystem.Collections.Generic.KeyValuePair<string, MoonOwnedVehicle> pair in world.ownedVehicles)
        {
            // Counts every record, including null ones and other players' records, so the total
            // can exceed mine.Count.
            totalOwned++;
            MoonOwnedVehicle rec = pair.Value;
            if (rec == null || rec.owner != me)
            {
                continue;
            }
            MoonPrototypeVehicle inst = null;
            // A failing lookup is treated as "no instance", so the record is still listed as
            // stored instead of aborting the whole scan.
            try
            {
                inst = world.HeldVehicle(pair.Key);
            }
            catch
            {
            }
            mine.Add(new Mine { Key = pair.Key, Rec = rec, Instance = inst });
        }
        // Ordinal sort by key makes "first own vehicle" deterministic across calls, whatever order
        // the dictionary yields its entries in.
        mine.Sort(delegate(Mine a, Mine b) { return string.CompareOrdinal(a.Key, b.Key); });
        return mine;
    }

    /// <summary>The first own instance, else the nearest one in the scene (labelled), else null.</summary>
    internal static MoonPrototypeVehicle PickInstance(MoonWorld world, out string how)
    {
        how = "none";
        foreach (Mine m in MyVehicles(world, out _))
        {
            if (m.Instance != null)
            {
                how = "own vehicle " + m.Key;
                return m.Instance;
            }
        }
        Il2CppArrayBase<MoonPrototypeVehicle> all = UnityEngine.Object.FindObjectsByType<MoonPrototypeVehicle>(
                    FindObjectsSortMode.None);
        if (all == null || all.Length == 0)
        {
            return null;
        }
        Camera cam = Camera.main;
        MoonPrototypeVehicle best = null;
        float bestD = float.MaxValue;
        foreach (MoonPrototypeVehicle v in all)
        {
            if (v == null)
            {
                continue;
            }
            // Without a main camera every distance is 0, so the first non-null vehicle found wins.
            float d = cam != null ? Vector3.Distance(cam.transform.position, v.transform.position) : 0f;
            if (d < bestD)
            {
                bestD = d;
                best = v;
            }
        }
        if (best != null)
        {
            how = "nearest vehicle in the scene (" + bestD.ToString("F1", CultureInfo.InvariantCulture)
                  + " m, not necessarily yours)";
        }
        return best;
    }

    /// <summary>Ids of genuine garages (those the world's IsGarage accepts).</summary>
    private static List<int> GarageIds(MoonWorld world)
    {
        List<int> ids = new List<int>();
        Il2CppArrayBase<MoonGarage> garages = UnityEngine.Object.FindObjectsByType<MoonGarage>(FindObjectsSortMode.None);
        if (garages != null)
        {
            foreach (MoonGarage garage in garages)
            {
                // Duplicate ids are dropped, and only ids the world confirms as garages are kept.
                if (garage != null && !ids.Contains(garage.Id) && world.IsGarage(garage.Id))
                {
                    ids.Add(garage.Id);
                }
            }
        }
        return ids;
    }

    /// <summary>The game's vehicle->price table as "vehicle:price,..." plus the cheapest (type, price).</summary>
    private static string Offers(out int cheapestType, out decimal cheapestPrice)
    {
        cheapestType = -1;
        // These values stay -1 and MaxValue when there are no offers; callers test cheapestType <
        // 0 for that case.
        cheapestPrice = decimal.MaxValue;
        StringBuilder sb = new StringBuilder();
        Il2CppReferenceArray<MoonWorld.GarageOffer> offers = MoonWorld.GarageOffers;
        if (offers != null)
        {
            foreach (MoonWorld.GarageOffer o in offers)
            {
                if (o == null)
                {
                    continue;
                }
                decimal price = Experiments.ToDecimal(o.price);
                if (sb.Length > 0)
                {
                    sb.Append(',');
                }
                sb.Append(o.vehicle).Append(':').Append(Experiments.Money(price));
                // Strict less-than keeps the first of several offers that share the lowest price.
                if (price < cheapestPrice)
                {
                    cheapestPrice = price;
                    cheapestType = o.vehicle;
                }
            }
        }
        return sb.Length == 0 ? "none" : sb.ToString();
    }

    internal static bool TryInfo(out string text)
    {
        try
        {
            MoonWorld world = World();
            if (world == null)
            {
                text = "no MoonWorld";
                return false;
            }
            string me = MoonCrew.LocalPlayerId;
            List<Mine> mine = MyVehicles(world, out int ownedTotal);
            Il2CppArrayBase<MoonPrototypeVehicle> all = UnityEngine.Object.FindObjectsByType<MoonPrototypeVehicle>(
                        FindObjectsSortMode.None);
            int sceneCount = all != null ? all.Length : 0;
            List<int> garages = GarageIds(world);
            string offers = Offers(out int cheapestType, out decimal cheapestPrice);
            decimal wallet = Experiments.ToDecimal(world.WalletDollars(me));
            StringBuilder sb = new StringBuilder();
            sb.Append("vehicles ownedTotal=").Append(ownedTotal)
              .Append(" mine=").Append(mine.Count)
              .Append(" sceneInstances=").Append(sceneCount)
              .Append(" garages=[").Append(string.Join(",", garages)).Append(']')
              .Append(" offers(type:price)=").Append(offers)
              .Append(" wallet=$").Append(Experiments.Money(wallet))
              .Append(" unit=dollars");
            foreach (Mine m in mine)
            {
                sb.Append(" | mine key=").Append(m.Key).Append(" type=").Append(m.Rec.vehicle)
                  .Append(" garage=").Append(m.Rec.garage).Append(" inWorld=").Append(m.Rec.inWorld)
                  .Append(" instance=").Append(m.Instance != null);
                if (m.Instance != null)
                {
                    sb.Append(" flipped=").Append(m.Instance.Flipped).Append(" driven=").Append(m.Instance.IsDriven);
                }
            }
            string diag;
            // The checks run in order of prerequisite: no garage, then no vehicle, then only
            // stored vehicles, then at least one own vehicle present in the scene.
            if (garages.Count == 0)
            {
                diag = "NO GARAGE: no garage building exists in this world (build one first)";
            }
            else if (mine.Count == 0)
            {
                diag = "YOU OWN NO VEHICLE: buy one at a garage" + (cheapestType >= 0
                    ? " (cheapest: type " + cheapestType + " for " + Experiments.Money(cheapestPrice)
                      + (wallet >= cheapestPrice ? ", you can afford it)" : ", you cannot afford it yet: wallet "
                         + Experiments.Money(wallet) + ")")
                    : "");
            }
            else if (mine.TrueForAll(delegate(Mine m) { return m.Instance == null; }))
            {
                diag = "VEHICLE IS STORED: you own " + mine.Count + " but none is in the scene: call it back (veh.recall)";
            }
            else
            {
                diag = "OK: an own vehicle exists in the scene (veh.tip / veh.upright can act on it)";
            }
            text = sb.Append(" | diagnosis=").Append(diag).ToString();
            return true;
        }
        catch (Exception e)
        {
            text = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    // ---- actions ----

    internal static bool TryRecall(out string text, out Func<string> later)
    {
        later = null;
        try
        {
            // Every action is refused outside a running, fully loaded round and while a co-op crew
            // is joined.
            if (!MoonSession.InGame || MoonSession.Loading)
            {
                text = "not in a game round";
                return false;
            }
            if (MoonCrew.Joined)
            {
                text = "a co-op crew is joined; refused";
                return false;
            }
            MoonWorld world = World();
            if (world == null)
            {
                text = "no MoonWorld";
                return false;
            }
            List<Mine> mine = MyVehicles(world, out int ownedTotal);
            if (mine.Count == 0)
            {
                text = "you own no vehicle (ownedTotal=" + ownedTotal + "): buy one first (veh.info says how)";
                return false;
            }
            // Prefer the vehicle the player sits in (stepped out first), then any instance, then the first record.
            string me = MoonCrew.LocalPlayerId;
            // Order of preference: a vehicle the local player is driving, then any own vehicle
            // with a live instance, then the first record by key, which can only be a stored one.
            Mine pick = mine.Find(delegate(Mine m) { return m.Instance != null && SafeDriven(m.Instance, me); });
            if (pick == null)
            {
                pick = mine.Find(delegate(Mine m) { return m.Instance != null; });
            }
            pick = pick ?? mine[0];
            string stepNote = "";
            // The player is stepped out first; while the vehicle is still driven the recall is
            // abandoned rather than sent.
            if (pick.Instance != null && SafeDriven(pick.Instance, me))
            {
                bool stepped = pick.Instance.Exit();
                stepNote = " [player stepped out: Exit()=" + stepped + ", still driven="
                           + pick.Instance.IsDriven + "]";
                if (pick.Instance.IsDriven)
                {
                    text = "the player could not step out of the vehicle (" + pick.Key
                           + "), so the game cannot call it back" + stepNote;
                    return false;
                }
            }
            // Captured before the recall so the delayed check can measure how far the vehicle
            // moved.
            Vector3 before = pick.Instance != null ? pick.Instance.transform.position : Vector3.zero;
            bool hadInstance = pick.Instance != null;
            bool ok = world.RecallToGarage(pick.Key, out string why);
            text = "RecallToGarage(" + pick.Key + ", type " + pick.Rec.vehicle + ", of " + mine.Count
                   + " owned) returned " + ok + (string.IsNullOrEmpty(why) ? "" : " (" + why + ")")
                   + " [instance before: " + hadInstance + "]" + stepNote;
            if (!ok)
            {
                return false;
            }
            string key = pick.Key;
            later = delegate
            {
                MoonPrototypeVehicle now = world.HeldVehicle(key);
                // With no instance now, success depends on whether one existed before: a vanished
                // instance means it was stored, while no instance at all means nothing came out.
                if (now == null)
                {
                    if (!hadInstance)
                    {
                        return "FAIL the game accepted the call but no vehicle instance exists for " + key;
                    }
                    return "OK " + key + " is back in its garage (stored: no vehicle instance in the scene any more)";
                }
                // -1 marks "no earlier position"; it is only read when hadInstance is true.
                float moved = hadInstance ? Vector3.Distance(before, now.transform.position) : -1f;
                if (now.IsDriven)
                {
                    return "FAIL the vehicle is still driven";
                }
                // An instance that moved less than 1 m is taken as not recalled, even though the
                // game reported success.
                if (hadInstance && moved < 1f)
                {
                    return "FAIL the game accepted the call but the vehicle did not move (" + moved.ToString("F1", CultureInfo.InvariantCulture)
                           + " m): it may already be in the garage hall";
                }
                return "OK " + key + " is called back" + (hadInstance ? " (moved " + moved.ToString("F1", CultureInfo.InvariantCulture) + " m)"
                                                                      : " (brought out of storage)");
            };
            return true;
        }
        catch (Exception e)
        {
            text = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    internal static bool TryBuy(out string text, out Func<string> later)
    {
        later = null;
        try
        {
            if (!MoonSession.InGame || MoonSession.Loading)
            {
                text = "not in a game round";
                return false;
            }
            if (MoonCrew.Joined)
            {
                text = "a co-op crew is joined; refused";
                return false;
            }
            MoonWorld world = World();
            string me = MoonCrew.LocalPlayerId;
            if (world == null || string.IsNullOrEmpty(me))
            {
                text = "no world / local player";
                return false;
            }
            List<int> garages = GarageIds(world);
            if (garages.Count == 0)
            {
                text = "no garage building exists: build one first";
                return false;
            }
            Offers(out int cheapestType, out decimal cheapestPrice);
            if (cheapestType < 0)
            {
                text = "the game lists no vehicle offers";
                return false;
            }
            // Always buys at the first listed garage, in the order FindObjectsByType returned
            // them.
            int garageId = garages[0];
            int type = cheapestType;
            decimal price = cheapestPrice;
            List<Mine> mine = MyVehicles(world, out _);
            // Refuses when any own record already has the cheapest type; other types are not
            // considered as a fallback.
            if (mine.Exists(delegate(Mine m) { return m.Rec.vehicle == type; }))
            {
                text = "you already own vehicle type " + type;
                return false;
            }
            decimal wallet = Experiments.ToDecimal(world.WalletDollars(me));
            if (wallet < price)
            {
                text = "cannot afford it: wallet " + Experiments.Money(wallet) + " < " + Experiments.Money(price);
                return false;
            }
            bool ok = world.TryBuyVehicle(me, garageId, type, out string why);
            text = "TryBuyVehicle(garage " + garageId + ", type " + type + ", price "
                   + Experiments.Money(price) + ") returned " + ok + (string.IsNullOrEmpty(why) ? "" : " (" + why + ")");
            if (!ok)
            {
                return false;
            }
            // Counts and wallet are captured before the purchase so the delayed check compares
            // against the state just before it.
            int owned = mine.Count;
            decimal walletBefore = wallet;
            later = delegate
            {
                int ownedNow;
                List<Mine> afterList = MyVehicles(world, out ownedNow);
                decimal walletAfter = Experiments.ToDecimal(world.WalletDollars(me));
                // Only exactly one new own record counts as growth; two new records, or a record
                // lost at the same moment, reads as a failure.
                bool grew = afterList.Count == owned + 1;
                // The charge must equal the listed price to within half a tenth of a cent; e.g.
                // 1000.00 before, 750.00 after and price 250.00 gives a difference of 0, which
                // passes.
                bool charged = Math.Abs(walletBefore - walletAfter - price) < 0.0005m;
                return (grew && charged
                            ? "OK now owned: " + afterList.Count + ", wallet " + Experiments.Money(walletBefore) + " -> "
                              + Experiments.Money(walletAfter)
                            : "FAIL owned " + owned + " -> " + afterList.Count + ", wallet "
                              + Experiments.Money(walletBefore) + " -> " + Experiments.Money(walletAfter)
                              + " (expected -" + Experiments.Money(price) + ")");
            };
            return true;
        }
        catch (Exception e)
        {
            text = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    internal static bool TryUpright(out string text, out Func<string> later)
    {
        later = null;
        try
        {
            if (!MoonSession.InGame || MoonSession.Loading)
            {
                text = "not in a game round";
                return false;
            }
            if (MoonCrew.Joined)
            {
                text = "a co-op crew is joined; refused";
                return false;
            }
            MoonWorld world = World();
            string how = "none";
            MoonPrototypeVehicle v = world != null ? PickInstance(world, out how) : null;
            if (v == null)
            {
                text = "no vehicle instance in the scene: " + Hint(world);
                return false;
            }
            bool was = v.Flipped;
            bool ok = v.FlipUpright();
            text = "FlipUpright() returned " + ok + " (was flipped: " + was + ", " + how + ")";
            // Stops with false only when the vehicle was not flipped and FlipUpright also failed.
            // A flipped vehicle whose FlipUpright failed still gets a delayed check.
            if (!was && !ok)
            {
                text = "the vehicle is not flipped (nothing to do)";
                return false;
            }
            later = delegate
            {
                // Unity's overloaded == reports a destroyed object as null, so this catches a
                // vehicle removed before the delayed check runs.
                if (v == null)
                {
                    return "FAIL the vehicle is gone";
                }
                return !v.Flipped ? "OK upright again" : "FAIL still flipped";
            };
            return true;
        }
        catch (Exception e)
        {
            text = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    internal static bool TryTip(out string text, out Func<string> later)
    {
        later = null;
        try
        {
            if (!MoonSession.InGame || MoonSession.Loading)
            {
                text = "not in a game round";
                return false;
            }
            if (MoonCrew.Joined)
            {
                text = "a co-op crew is joined; refused";
                return false;
            }
            MoonWorld world = World();
            string how = "none";
            MoonPrototypeVehicle v = world != null ? PickInstance(world, out how) : null;
            if (v == null)
            {
                text = "no vehicle instance in the scene: " + Hint(world);
                return false;
            }
            // Refuses a vehicle that is already flipped, so the delayed check always starts from
            // an upright vehicle.
            if (v.Flipped)
            {
                text = "the vehicle is already flipped";
                return false;
            }
            Rigidbody rb = v.body;
            if (rb == null)
            {
                text = "the vehicle has no Rigidbody";
                return false;
            }
            // A hearty topple: roll the hull about its forward axis while lifting it.
            rb.AddTorque(v.transform.forward * 6f, ForceMode.VelocityChange);
            rb.AddForce(v.transform.up * 3f, ForceMode.VelocityChange);
            text = "angular kick applied (" + how + ")";
            Vector3 centre = world != null ? world.transform.position : Vector3.zero;
            later = delegate
            {
                if (v == null)
                {
                    return "FAIL the vehicle is gone";
                }
                // Up is measured against the direction from the world's origin to the vehicle, not
                // world up, so the tilt stays meaningful wherever the vehicle sits relative to
                // that centre.
                Vector3 outward = (v.transform.position - centre).normalized;
                float tilt = Vector3.Angle(v.transform.up, outward);
                string detail = " (Flipped=" + v.Flipped + ", tilt " + tilt.ToString("F0", CultureInfo.InvariantCulture)
                                + " deg from upright)";
                // Either the game's own Flipped flag or a tilt past 60 degrees counts as turned
                // over, so a vehicle lying on its side still passes.
                if (v.Flipped || tilt > 60f)
                {
                    return "OK the vehicle is flipped over" + detail;
                }
                return "FAIL the vehicle did not turn over" + detail;
            };
            return true;
        }
        catch (Exception e)
        {
            text = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    private static bool SafeDriven(MoonPrototypeVehicle v, string me)
    {
        try
        {
            // A driven vehicle with an empty DriverId is treated as driven by the local player.
            // Any exception counts as not driven, so one bad instance cannot abort the selection.
            return v != null && v.IsDriven && (string.IsNullOrEmpty(v.DriverId) || v.DriverId == me);
        }
        catch
        {
            return false;
        }
    }

    private static string Hint(MoonWorld world)
    {
        if (!TryInfo(out string info))
        {
            return info;
        }
        int i = info.IndexOf("diagnosis=", StringComparison.Ordinal);
        return i >= 0 ? info.Substring(i + 10) : info;
    }
}
