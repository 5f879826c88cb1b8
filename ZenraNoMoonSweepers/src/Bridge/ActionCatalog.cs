/*
 * Defines a fixed set of action ids and the metadata for each. Every id is a string constant.
 * Specs() pairs each id with a cooldown in milliseconds, a risk tier string and named parameters
 * typed as text, number or bool, each with a length limit or Min/Max bounds and a default. Specs()
 * builds a new list on each call and caches nothing, and Ids() calls it and copies out the ids in
 * list order. The 59 constants and the 59 specs match one to one, because each constant is used in
 * exactly one spec.
 */
namespace ZenraNo.MoonSweepers.Bridge;

using System.Collections.Generic;

/// <summary>
/// The authoritative allow-list advertised to the host in the hello frame.
/// Unadvertised actions are impossible by contract, not merely discouraged.
/// </summary>
internal static class ActionCatalog {
    /// <summary>
    /// Each value is the id string stored in a spec. Declaration order here has no effect on
    /// output, because Ids() follows the order of Specs(), not the order of these fields.
    /// </summary>
    internal const string DiagState = "diag.state";
    internal const string DiagNotice = "diag.notice";
    internal const string DiagPopup = "diag.popup";
    internal const string DiagSandbox = "diag.sandbox";
    internal const string DiagDust = "diag.dust";
    internal const string DiagWallet = "diag.wallet";
    internal const string DiagCatalog = "diag.catalog";
    internal const string DiagInventory = "diag.inventory";
    internal const string ExpAddDust = "exp.adddust";
    internal const string PlJetpackInf = "pl.jetpack_inf";
    internal const string PlJetpackOff = "pl.jetpack_off";
    internal const string PlSpeed = "pl.speed";
    internal const string PlFreeze = "pl.freeze";
    internal const string VehEject = "veh.eject";
    internal const string TimeScale = "time.scale";
    internal const string CamZoom = "cam.zoom";
    internal const string FxActive = "fx.active";
    internal const string FxStop = "fx.stop";
    internal const string DustCleanArea = "dust.clean_area";
    internal const string ExpTax = "exp.tax";
    internal const string WorldStorm = "world.storm";
    internal const string ScrFlip = "scr.flip";
    internal const string PlSuperJump = "pl.superjump";
    internal const string PlZeroG = "pl.zerog";
    internal const string PlHeavy = "pl.heavy";
    internal const string PlLightsOff = "pl.lights_off";
    internal const string PlReverse = "pl.reverse";
    internal const string PlToBase = "pl.tobase";
    internal const string ToolWidth = "tool.width";
    internal const string BagCapacity = "bag.capacity";
    internal const string VehSpeed = "veh.speed";
    internal const string VehEmpty = "veh.empty";
    internal const string WorldNight = "world.night";
    internal const string WorldNoon = "world.noon";
    internal const string WorldQuake = "world.quake";
    internal const string WorldRobots = "world.robots";
    internal const string ScrFisheye = "scr.fisheye";
    internal const string ScrTunnel = "scr.tunnel";
    internal const string ScrFilm = "scr.film";
    internal const string ScrDisco = "scr.disco";
    internal const string ScrBlackout = "scr.blackout";
    internal const string ExpPay = "exp.pay";
    internal const string ExpTake = "exp.take";
    internal const string SectorClean = "sector.clean";
    internal const string SectorFill = "sector.fill";
    internal const string PlJail = "pl.jail";
    internal const string BagSell = "bag.sell";
    internal const string ToolUpgrade = "tool.upgrade";
    internal const string SectorStatus = "sector.status";
    internal const string SectorCancel = "sector.cancel";
    internal const string FxConfetti = "fx.confetti";
    internal const string VehInfo = "veh.info";
    internal const string VehUpright = "veh.upright";
    internal const string VehTip = "veh.tip";
    internal const string VehRecall = "veh.recall";
    internal const string VehBuy = "veh.buy";
    internal const string ToolNext = "tool.next";
    internal const string FxBanner = "fx.banner";
    internal const string DustCleanPatch = "dust.clean_patch";

    /// <summary>
    /// Allocates every spec and parameter object again on each call, so changing a returned spec or
    /// its Params touches only that list. Risk takes five string values here: none, visual, save,
    /// world and irreversible. These are plain strings, so a misspelt tier still compiles and
    /// silently becomes a separate value. Every numeric default below lies inside its own Min..Max,
    /// and every text default fits its MaxLength; keep this true when editing ranges.
    /// </summary>
    internal static List<ActionSpec> Specs() {
        var s = new List<ActionSpec>();
        // A spec with no Params initializer adds no parameters; this holds for all the diagnostic
        // and status ids.
        s.Add(new ActionSpec { Id = DiagState, CooldownMs = 200, Risk = "none" });
        // The nested form Params = { [key] = value } does not assign Params. It calls the indexer
        // on the collection ActionSpec already holds, so ActionSpec must create Params itself. A
        // key written twice in one block goes through the indexer again instead of through Add.
        // The default text is 12 characters, within the 60 allowed.
        s.Add(new ActionSpec { Id = DiagNotice, CooldownMs = 200, Risk = "visual",
            Params = { ["text"] = new ParamSpec { Kind = ParamKind.Text, MaxLength = 60, Default = "ZenraNo test" } } });
        // Shares the notice's default text but has a tighter limit: 12 characters against
        // MaxLength 48. Its cooldown is also shorter, 100 ms against 200.
        s.Add(new ActionSpec { Id = DiagPopup, CooldownMs = 100, Risk = "visual",
            Params = { ["text"] = new ParamSpec { Kind = ParamKind.Text, MaxLength = 48, Default = "ZenraNo test" } } });
        s.Add(new ActionSpec { Id = DiagDust, CooldownMs = 500, Risk = "none" });
        s.Add(new ActionSpec { Id = DiagCatalog, CooldownMs = 3000, Risk = "none" });
        s.Add(new ActionSpec { Id = DiagWallet, CooldownMs = 500, Risk = "none" });
        // Has a zero cooldown despite the save tier. It is the only spec besides dust.clean_patch
        // with a Bool parameter: legacy, which defaults to false. The amount default 10d sits
        // between Min 1 and Max 100000.
        s.Add(new ActionSpec { Id = ExpPay, CooldownMs = 0, Risk = "save",
            Params = {
                ["amount"] = new ParamSpec { Kind = ParamKind.Number, Min = 1, Max = 100000, Default = 10d },
                ["legacy"] = new ParamSpec { Kind = ParamKind.Bool, Default = false },
            } });
        // Same amount bounds as exp.pay, but the default is 1 instead of 10.
        s.Add(new ActionSpec { Id = ExpTake, CooldownMs = 0, Risk = "save",
            Params = { ["amount"] = new ParamSpec { Kind = ParamKind.Number, Min = 1, Max = 100000, Default = 1d } } });
        s.Add(new ActionSpec { Id = BagSell, CooldownMs = 5000, Risk = "world" });
        // The count range 1 to 25 matches sector.clean. With CooldownMs 0, this is one of the
        // irreversible entries with no spacing set.
        s.Add(new ActionSpec { Id = ToolUpgrade, CooldownMs = 0, Risk = "irreversible",
            Params = { ["count"] = new ParamSpec { Kind = ParamKind.Number, Min = 1, Max = 25, Default = 1 } } });
        s.Add(new ActionSpec { Id = PlJail, CooldownMs = 1000, Risk = "world",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 3, Max = 60, Default = 7 } } });
        // The qualified ActionCatalog.SectorFill names the same constant the unqualified form
        // would; the result is identical.
        s.Add(new ActionSpec { Id = ActionCatalog.SectorFill, CooldownMs = 10000, Risk = "world" });
        // Shares sector.fill's 10000 ms cooldown, but only this one takes a count and is marked
        // irreversible.
        s.Add(new ActionSpec { Id = SectorClean, CooldownMs = 10000, Risk = "irreversible",
            Params = { ["count"] = new ParamSpec { Kind = ParamKind.Number, Min = 1, Max = 25, Default = 1 } } });
        s.Add(new ActionSpec { Id = SectorStatus, CooldownMs = 300, Risk = "none" });
        s.Add(new ActionSpec { Id = SectorCancel, CooldownMs = 300, Risk = "none" });
        // jetpack_inf and jetpack_off declare identical duration bounds, 5 to 600 with default 20,
        // so the two stay interchangeable in shape.
        s.Add(new ActionSpec { Id = PlJetpackInf, CooldownMs = 0, Risk = "world",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 20 } } });
        s.Add(new ActionSpec { Id = PlJetpackOff, CooldownMs = 0, Risk = "world",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 20 } } });
        // Each factor range is set per action. Here 0.2 to 3.0 with default 1.8 leaves 1.6 of room
        // below the default and 1.2 above it. The duration minimum is 5 here but 3 for several
        // others, such as pl.freeze.
        s.Add(new ActionSpec { Id = PlSpeed, CooldownMs = 0, Risk = "world",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.2, Max = 3.0, Default = 1.8 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 15 },
            } });
        // Uses the lower duration floor of 3, with a default of 5.
        s.Add(new ActionSpec { Id = PlFreeze, CooldownMs = 0, Risk = "world",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 3, Max = 600, Default = 5 } } });
        s.Add(new ActionSpec { Id = VehEject, CooldownMs = 2000, Risk = "world" });
        // The default factor 0.5 sits below 1 while Max reaches 3.0, so the range covers values on
        // both sides of 1.
        s.Add(new ActionSpec { Id = TimeScale, CooldownMs = 0, Risk = "world",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.2, Max = 3.0, Default = 0.5 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 3, Max = 600, Default = 10 },
            } });
        // The factor range 0.4 to 2.0 is narrower than the 0.2 floor used by time.scale and
        // pl.speed.
        s.Add(new ActionSpec { Id = CamZoom, CooldownMs = 0, Risk = "visual",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.4, Max = 2.0, Default = 1.5 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 3, Max = 600, Default = 10 },
            } });
        s.Add(new ActionSpec { Id = FxActive, CooldownMs = 300, Risk = "none" });
        s.Add(new ActionSpec { Id = FxStop, CooldownMs = 500, Risk = "world" });
        // Its only parameter is a side length from 12 to 300 with default 60. The 10000 ms
        // cooldown matches the sector actions.
        s.Add(new ActionSpec { Id = DustCleanArea, CooldownMs = 10000, Risk = "irreversible",
            Params = { ["side"] = new ParamSpec { Kind = ParamKind.Number, Min = 12, Max = 300, Default = 60 } } });
        // Bounds the percent to 1 through 50, default 10, with a 1000 ms cooldown under the save
        // tier.
        s.Add(new ActionSpec { Id = ExpTax, CooldownMs = 1000, Risk = "save",
            Params = { ["percent"] = new ParamSpec { Kind = ParamKind.Number, Min = 1, Max = 50, Default = 10 } } });
        // Caps its factor at 1.0, like the scr.* overlay actions, unlike the factors that exceed 1
        // elsewhere.
        s.Add(new ActionSpec { Id = WorldStorm, CooldownMs = 0, Risk = "visual",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.2, Max = 1.0, Default = 0.7 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 20 },
            } });
        s.Add(new ActionSpec { Id = ScrFlip, CooldownMs = 0, Risk = "visual",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 3, Max = 600, Default = 8 } } });
        // The factor minimum is 1.5 rather than 0.2, so this action cannot take a value below 1;
        // pl.heavy and bag.capacity share this floor.
        s.Add(new ActionSpec { Id = PlSuperJump, CooldownMs = 0, Risk = "world",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 1.5, Max = 6.0, Default = 2.5 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 20 },
            } });
        s.Add(new ActionSpec { Id = PlZeroG, CooldownMs = 0, Risk = "world",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 15 } } });
        s.Add(new ActionSpec { Id = PlHeavy, CooldownMs = 0, Risk = "world",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 1.5, Max = 4.0, Default = 2 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 20 },
            } });
        s.Add(new ActionSpec { Id = PlLightsOff, CooldownMs = 0, Risk = "world",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 20 } } });
        s.Add(new ActionSpec { Id = PlReverse, CooldownMs = 0, Risk = "world",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 15 } } });
        s.Add(new ActionSpec { Id = PlToBase, CooldownMs = 5000, Risk = "world" });
        s.Add(new ActionSpec { Id = ToolWidth, CooldownMs = 0, Risk = "world",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.2, Max = 6.0, Default = 2.5 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 30 },
            } });
        // Its factor ceiling of 1000 is far above every other factor, which top out at 6.0. The
        // default 4 and duration default 60 are also the largest among the timed actions.
        s.Add(new ActionSpec { Id = BagCapacity, CooldownMs = 0, Risk = "world",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 1.5, Max = 1000, Default = 4 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 60 },
            } });
        s.Add(new ActionSpec { Id = VehSpeed, CooldownMs = 0, Risk = "world",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.2, Max = 4.0, Default = 2 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 20 },
            } });
        s.Add(new ActionSpec { Id = VehEmpty, CooldownMs = 5000, Risk = "world" });
        s.Add(new ActionSpec { Id = WorldNight, CooldownMs = 0, Risk = "world",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 30 } } });
        s.Add(new ActionSpec { Id = WorldNoon, CooldownMs = 0, Risk = "world",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 30 } } });
        s.Add(new ActionSpec { Id = WorldQuake, CooldownMs = 0, Risk = "visual",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.2, Max = 3.0, Default = 1 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 3, Max = 600, Default = 10 },
            } });
        s.Add(new ActionSpec { Id = WorldRobots, CooldownMs = 0, Risk = "world",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 5, Max = 600, Default = 30 } } });
        // The four scr.* overlays with a factor all use 0.1 to 1.0. They differ only in factor
        // default and in duration default, which is 15 or 20.
        s.Add(new ActionSpec { Id = ScrFisheye, CooldownMs = 0, Risk = "visual",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.1, Max = 1.0, Default = 0.6 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 3, Max = 600, Default = 15 },
            } });
        s.Add(new ActionSpec { Id = ScrTunnel, CooldownMs = 0, Risk = "visual",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.1, Max = 1.0, Default = 0.7 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 3, Max = 600, Default = 15 },
            } });
        s.Add(new ActionSpec { Id = ScrFilm, CooldownMs = 0, Risk = "visual",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.1, Max = 1.0, Default = 0.7 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 3, Max = 600, Default = 20 },
            } });
        s.Add(new ActionSpec { Id = ScrDisco, CooldownMs = 0, Risk = "visual",
            Params = {
                ["factor"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.1, Max = 1.0, Default = 0.8 },
                ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 3, Max = 600, Default = 15 },
            } });
        // Takes only a duration, 3 to 600 with default 5, and no factor, unlike the other scr.*
        // overlays except scr.flip.
        s.Add(new ActionSpec { Id = ScrBlackout, CooldownMs = 0, Risk = "visual",
            Params = { ["duration"] = new ParamSpec { Kind = ParamKind.Number, Min = 3, Max = 600, Default = 5 } } });
        s.Add(new ActionSpec { Id = DiagInventory, CooldownMs = 300, Risk = "none" });
        // Count runs from 1 to 200 with default 40d. It is the only count here whose Max is not
        // 25.
        s.Add(new ActionSpec { Id = FxConfetti, CooldownMs = 0, Risk = "visual",
            Params = { ["count"] = new ParamSpec { Kind = ParamKind.Number, Min = 1, Max = 200, Default = 40d } } });
        // Carries two text parameters with separate limits. Title default is 7 characters within
        // 24, and subtitle default is 4 characters within 32.
        s.Add(new ActionSpec { Id = FxBanner, CooldownMs = 1000, Risk = "visual",
            Params = {
                ["title"] = new ParamSpec { Kind = ParamKind.Text, MaxLength = 24, Default = "ZenraNo" },
                ["subtitle"] = new ParamSpec { Kind = ParamKind.Text, MaxLength = 32, Default = "test" },
            } });
        s.Add(new ActionSpec { Id = VehInfo, CooldownMs = 500, Risk = "none" });
        s.Add(new ActionSpec { Id = VehUpright, CooldownMs = 3000, Risk = "world" });
        s.Add(new ActionSpec { Id = VehTip, CooldownMs = 5000, Risk = "world" });
        s.Add(new ActionSpec { Id = VehRecall, CooldownMs = 5000, Risk = "world" });
        s.Add(new ActionSpec { Id = ToolNext, CooldownMs = 1500, Risk = "world" });
        s.Add(new ActionSpec { Id = VehBuy, CooldownMs = 5000, Risk = "save" });
        s.Add(new ActionSpec { Id = DiagSandbox, CooldownMs = 2000, Risk = "none" });
        // Declares distance, units and width with bounds, plus a probe flag defaulting to false.
        // Width is capped at 12 here.
        s.Add(new ActionSpec { Id = DustCleanPatch, CooldownMs = 0, Risk = "irreversible",
            Params = {
                ["distance"] = new ParamSpec { Kind = ParamKind.Number, Min = 1, Max = 5, Default = 2.5 },
                ["units"] = new ParamSpec { Kind = ParamKind.Number, Min = 1, Max = 1000, Default = 1d },
                ["width"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.3, Max = 12, Default = 1.3 },
                ["probe"] = new ParamSpec { Kind = ParamKind.Bool, Default = false },
            } });
        // Uses the same three numeric keys as dust.clean_patch, listed in a different order, with
        // matching bounds except a width cap of 25. It has no probe flag and uses the world tier,
        // not irreversible.
        s.Add(new ActionSpec { Id = ExpAddDust, CooldownMs = 0, Risk = "world",
            Params = {
                ["width"] = new ParamSpec { Kind = ParamKind.Number, Min = 0.3, Max = 25, Default = 1.3 },
                ["units"] = new ParamSpec { Kind = ParamKind.Number, Min = 1, Max = 1000, Default = 1d },
                ["distance"] = new ParamSpec { Kind = ParamKind.Number, Min = 1, Max = 5, Default = 2.5 },
            } });
        // The order of the Add calls above is the order the caller sees, and Ids() relies on it.
        return s;
    }

    /// <summary>
    /// Builds the whole spec list, then copies each Id by index into an array of equal length, so
    /// every call pays for all spec allocations. For the list above, the array has length 59, with
    /// ids[0] = "diag.state", ids[1] = "diag.notice" and ids[58] = "exp.adddust".
    /// </summary>
    internal static string[] Ids() {
        var specs = Specs();
        var ids = new string[specs.Count];
        for (int i = 0; i < ids.Length; i++) ids[i] = specs[i].Id;
        return ids;
    }
}
