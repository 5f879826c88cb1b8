/*
 * Runs a fixed set of self-checks against MoonCleanMask.Page objects built in isolation, logging
 * each result and keeping pass and fail counts. Run zeroes the counters, then exercises the
 * one-argument and three-argument constructors, the OwnData/OwnRaw clone-on-own pair and the
 * growth of the Changed bounds box. At the end it logs and returns a "N passed, M failed" summary.
 * Filled, AllEqual and SameContents are plain loops over Il2Cpp byte arrays that build and compare
 * the test data. An exception ends the remaining checks and counts as one extra failure.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MoonCleaners;

namespace ZenraNo.MoonSweepers;

// Standalone MoonCleanMask.Page tests. Constructing a Page needs no world, no save
// file and nothing else from a running round, so this runs once, a few frames after
// the game is up, on the Unity main thread, and touches only the Pages and arrays it
// built itself.
internal static class PageSandbox
{
    /// <summary>
    /// Every page array checked here must hold exactly 66049 bytes; Filled also allocates arrays of
    /// this size, so the adopting constructor gets arrays of the expected shape.
    /// </summary>
    private const int Length = 257 * 257;  // MoonCleanMask.Page.Length

    /// <summary>
    /// The counters are static, so they persist between calls; Run resets them before any check.
    /// </summary>
    private static int _pass;
    private static int _fail;

    /// <summary>
    /// The detail text is logged only with a failure, and only when it is not empty.
    /// </summary>
    private static void Check(string name, bool ok, string detail = "")
    {
        if (ok) _pass++; else _fail++;
        if (ok) Plugin.Logger?.LogInfo($"Sandbox PASS {name}");
        else Plugin.Logger?.LogWarning($"Sandbox FAIL {name}" + (detail.Length > 0 ? $" ({detail})" : ""));
    }

    // Returns the one-line summary; each check is also logged here.
    internal static string Run()
    {
        _pass = 0; _fail = 0;
        var log = Plugin.Logger;
        log?.LogInfo("Sandbox: standalone MoonCleanMask.Page tests start (no world, mask or save is touched)");

        try
        {
            // -- Page(int): the managed constructor --
            var p = new MoonCleanMask.Page(3);
            Check("Page(int): arrays are 257*257 bytes",
                  p.data != null && p.raw != null && p.data.Length == Length && p.raw.Length == Length,
                  $"data={(p.data == null ? -1 : p.data.Length)} raw={(p.raw == null ? -1 : p.raw.Length)}");
            Check("Page(int): arrays start as 0xFF", AllEqual(p.data, 0xFF) && AllEqual(p.raw, 0xFF));
            // Comparing Pointer compares the native arrays behind the wrappers, so two wrappers
            // around one array still count as the same.
            Check("Page(int): data and raw are separate arrays", p.data.Pointer != p.raw.Pointer);
            Check("Page(int): not shared", !p.dataShared && !p.rawShared);
            Check("Page(int): slot stored, fadeSlot unset", p.slot == 3 && p.fadeSlot == -1, $"slot={p.slot} fadeSlot={p.fadeSlot}");
            Check("Page(int): default flags (saveDirty, bankDirty, changedWhole)",
                  p.saveDirty && p.bankDirty && p.changedWhole);
            // 257 and -1 form an empty box, so the first Changed call sets both ends to that cell,
            // as the Changed(10,20) check expects.
            Check("Page(int): change bounds start empty (257,257,-1,-1)",
                  p.changedX0 == 257 && p.changedY0 == 257 && p.changedX1 == -1 && p.changedY1 == -1,
                  $"{p.changedX0},{p.changedY0},{p.changedX1},{p.changedY1}");

            // -- Page(int,data,raw): adopting existing arrays, still shared --
            Il2CppStructArray<byte> d0 = Filled(0xFF), r0 = Filled(0xC8);
            // raw is filled with 0xC8 and data with 0xFF, so a swapped or mixed-up array fails the
            // content checks below.
            var p2 = new MoonCleanMask.Page(7, d0, r0);
            Check("Page(int,data,raw): adopts the SAME arrays", p2.data.Pointer == d0.Pointer && p2.raw.Pointer == r0.Pointer);
            Check("Page(int,data,raw): both marked shared", p2.dataShared && p2.rawShared);

            // -- SHARE CONTRACT: OwnData clones, OwnRaw clones, both idempotent --
            IntPtr dataBefore = p2.data.Pointer, rawBefore = p2.raw.Pointer;
            p2.OwnData();
            Check("OwnData: clears dataShared", !p2.dataShared);
            Check("OwnData: data is now a different array", p2.data.Pointer != dataBefore);
            Check("OwnData: the clone has the same contents", SameContents(p2.data, d0));
            Check("OwnData: rawShared and raw are untouched", p2.rawShared && p2.raw.Pointer == rawBefore);
            // Writing into the clone and reading d0 back as 0xFF shows that OwnData made a real
            // copy rather than a second reference.
            p2.data[1000] = 3;
            Check("OwnData: writing the clone leaves the original array alone",
                  d0[1000] == 0xFF && p2.data[1000] == 3);
            IntPtr dataAfter = p2.data.Pointer;
            // A second call must keep the same pointer: a clone made while dataShared is already
            // false would change it.
            p2.OwnData();
            Check("OwnData: idempotent (no second clone)", p2.data.Pointer == dataAfter);

            p2.OwnRaw();
            Check("OwnRaw: clears rawShared", !p2.rawShared);
            Check("OwnRaw: raw is now a different array", p2.raw.Pointer != rawBefore);
            Check("OwnRaw: the clone has the same contents", SameContents(p2.raw, r0));
            p2.raw[5] = 9;
            Check("OwnRaw: writing the clone leaves the original array alone",
                  r0[5] == 0xC8 && p2.raw[5] == 9);

            // -- Changed(x,y): the change bounds grow to include each cell --
            var p3 = new MoonCleanMask.Page(5);
            p3.Changed(10, 20);
            Check("Changed(10,20): bounds are that cell",
                  p3.changedX0 == 10 && p3.changedX1 == 10 && p3.changedY0 == 20 && p3.changedY1 == 20,
                  $"{p3.changedX0},{p3.changedY0},{p3.changedX1},{p3.changedY1}");
            // Worked case: after (10,20) the box is x 10..10 and y 20..20; the cell (5,30) lowers
            // X0 to 5 and raises Y1 to 30, while X1 and Y0 stay put.
            p3.Changed(5, 30);
            Check("Changed(5,30): bounds grow to x 5..10, y 20..30",
                  p3.changedX0 == 5 && p3.changedX1 == 10 && p3.changedY0 == 20 && p3.changedY1 == 30,
                  $"{p3.changedX0},{p3.changedY0},{p3.changedX1},{p3.changedY1}");
            p3.Changed(7, 25);
            Check("Changed(7,25): a cell inside the box changes nothing",
                  p3.changedX0 == 5 && p3.changedX1 == 10 && p3.changedY0 == 20 && p3.changedY1 == 30);
        }
        catch (Exception e)
        {
            // Counting the abort as a failure keeps the summary from reading as a clean pass when
            // the checks stopped early.
            _fail++;
            log?.LogError($"Sandbox aborted by an exception: {e}");
        }

        string summary = $"{_pass} passed, {_fail} failed";
        log?.LogInfo($"Sandbox done: {summary}");
        return summary;
    }

    /// <summary>
    /// Returns a new array of Length bytes, every one set to v.
    /// </summary>
    private static Il2CppStructArray<byte> Filled(byte v)
    {
        var a = new Il2CppStructArray<byte>(Length);
        for (int i = 0; i < Length; i++) a[i] = v;
        return a;
    }

    private static bool AllEqual(Il2CppStructArray<byte> a, byte v)
    {
        for (int i = 0; i < a.Length; i++) if (a[i] != v) return false;
        return true;
    }

    private static bool SameContents(Il2CppStructArray<byte> a, Il2CppStructArray<byte> b)
    {
        // The length test comes first so the loop index stays inside both arrays.
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
}
