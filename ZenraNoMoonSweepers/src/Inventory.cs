using System;
using System.Globalization;
using System.Text;
using MoonCleaners;
using UnityEngine;

namespace ZenraNo.MoonSweepers
{
    // One-shot read of what the bag and the map hold, for the local player.
    //
    // Nothing here changes the game: each value is the live value of its source, read at
    // the moment of the call. A field that cannot be read says NA instead of dropping the
    // whole report.
    internal static class Inventory
    {
        // Invariant culture, up to three decimals, whatever the system's locale.
        private static string D(double v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // One field, swallowing a single failing read: a partial report beats no report.
        private static void Read(StringBuilder sb, string name, Func<string> f)
        {
            // Only the one failing field turns into NA with its exception type; the other fields
            // and the rest of the report still go out.
            string v;
            try { v = f(); }
            catch (Exception e) { v = "NA(" + e.GetType().Name + ")"; }
            sb.Append(' ').Append(name).Append('=').Append(v);
        }

        /// <summary>
        /// Reads the raw state byte of one region. An id outside the array, or a failing read,
        /// yields NA instead of an exception that would void the whole region field.
        /// </summary>
        private static string RegionState(MoonWorld world, int id)
        {
            try
            {
                byte state = world.regionStates[id];
                return state.ToString(CultureInfo.InvariantCulture);
            }
            catch { return "NA"; }
        }

        /// <summary>
        /// Returns false with a reason in text when no round is running, the world or the local
        /// player id is missing, or anything outside a single field throws. Returns true with one
        /// space-separated line of name=value pairs otherwise.
        /// </summary>
        internal static bool TryRead(out string text)
        {
            try
            {
                // During loading the world objects may be absent or half built, so the report
                // waits for a settled round.
                if (!MoonSession.InGame || MoonSession.Loading)
                {
                    text = "not in a game round";
                    return false;
                }

                MoonWorld world = UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
                if (world == null) { text = "no MoonWorld"; return false; }
                string me = MoonCrew.LocalPlayerId;
                if (string.IsNullOrEmpty(me)) { text = "no local player id"; return false; }

                StringBuilder sb = new StringBuilder("inventory");
                // The game's own numbers for this player.
                Read(sb, "bagKg", () => D(world.InventoryKilograms(me)));
                Read(sb, "spaceKg", () => D(world.InventorySpaceKg(me)));
                Read(sb, "full", () => world.InventoryFull(me).ToString());
                // Pending deposit and wallet come back in the game's own numeric type and go
                // through ToDecimal first. The deposit is then shown as a double with up to three
                // decimals; the wallet goes through the mod's money format.
                Read(sb, "pendingDepositKg", () => D((double)Experiments.ToDecimal(world.PendingDepositKilograms(me))));
                Read(sb, "wallet$", () => Experiments.Money(Experiments.ToDecimal(world.WalletDollars(me))));
                // The world's own tallies.
                Read(sb, "depositedKg", () => D(world.DepositedDustKilograms));
                Read(sb, "storedStationKg", () => D(world.StoredStationKilograms));
                Read(sb, "launchedKg", () => D(world.LaunchedDustKilograms));

                // The inventory view's own numbers of the bag, where the view object exists.
                MoonDustInventory drawn = UnityEngine.Object.FindFirstObjectByType<MoonDustInventory>();
                // When no inventory view object exists, the line says view=none instead of a row
                // of NA fields.
                if (drawn == null) sb.Append(" view=none");
                else
                {
                    Read(sb, "view.kg", () => D(drawn.Kilograms));
                    Read(sb, "view.capacityKg", () => D(drawn.CapacityKg));
                    Read(sb, "view.full", () => drawn.IsFull.ToString());
                    Read(sb, "view.heldFill", () => drawn.HeldFill.ToString("0.###", CultureInfo.InvariantCulture));
                    Read(sb, "view.container", () => drawn.ContainerName ?? "none");
                    Read(sb, "view.tool", () => drawn.HeldTool != null ? drawn.HeldTool.displayName : "none");
                    Read(sb, "view.pendingKg", () => D((double)Experiments.ToDecimal(drawn.PendingDepositKg)));
                }

                // The region counts, and the region under the camera.
                Read(sb, "touchedRegions", () => world.TouchedRegionCount.ToString(CultureInfo.InvariantCulture));
                Read(sb, "completedRegions", () => world.CompletedRegionCount.ToString(CultureInfo.InvariantCulture));
                Read(sb, "region", () =>
                {
                    Camera cam = Camera.main;
                    MoonRegions regions = world.Regions;
                    if (cam == null || regions == null) return "NA(no camera or regions)";
                    Vector3 local = cam.transform.position - world.transform.position;
                    // Within 1 m of the world's centre the direction to the camera is too poorly
                    // defined to normalise, so no region is looked up.
                    if (local.magnitude <= 1.0f) return "NA(at the centre)";
                    // The lookup takes a unit direction from the world's centre. An id below zero
                    // or at Count and above is reported as NA with the raw value.
                    int id = regions.Find(local / local.magnitude);
                    if (id < 0 || id >= regions.Count) return "NA(find=" + id + ")";
                    return id + " state=" + RegionState(world, id) +
                        " touched=" + world.IsRegionTouched(id) +
                        " initial=" + D(world.RegionInitialDust(id)) +
                        " remaining=" + D(world.RegionRemainingDust(id)) +
                        " complete=" + world.IsRegionComplete(id);
                });

                text = sb.ToString();
                return true;
            }
            catch (Exception e)
            {
                text = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }
    }
}
