/*
 * Samples the pause map screen and the world, then logs the numbers side by side; MapStats
 * separately picks the available sector count. MapDiag.Tick is meant to be called repeatedly. It
 * caches the screen and world between calls, reads the screen's text and stat fields and the
 * world's region counts, and derives three percentages from them. It then appends one line to its
 * log when the line changed or the heartbeat is due. MapStats.Available keeps its own screen cache
 * and a small key=value file, and records in Source which of its three sources gave the answer.
 */
using System;
using System.Globalization;
using System.IO;
using MoonCleaners;
using UnityEngine;

namespace ZenraNo.MoonSweepers
{
    // Every number the pause map screen puts on the screen versus its sources, read-only,
    // appended to zenrano-map-diag.log in the BepInEx folder. Sampled about once a second;
    // a line is written when it changed, and at least every 30 s otherwise. When an input
    // cannot be read the field says UNREAD: never 0, never 1.
    internal static class MapDiag
    {
        /// <summary>
        /// Cached across ticks and set to null when no round is running, so a new round finds its
        /// own objects instead of reading those of the last one.
        /// </summary>
        private static MoonMapScreen _screen;
        private static MoonWorld _world;
        private static float _nextSample;          // 1 s throttle
        private static float _nextFind;            // ~5 s re-find attempts
        private static float _nextBeat;            // ≤30 s tiny heartbeat when unchanged
        /// <summary>
        /// The last line written; an identical new line is skipped unless the heartbeat is due.
        /// </summary>
        private static string _last = "";
        /// <summary>
        /// -1 until the first successful count, and again after a failed one; N prints it as
        /// UNREAD.
        /// </summary>
        private static int _collectors = -1;
        private static float _nextCollectors;      // ~10 s
        private static string _path;               // BepInExRootPath\zenrano-map-diag.log
        /// <summary>
        /// Set once per process, so the header line appears only before the first sample written.
        /// </summary>
        private static bool _announced;

        internal static void Tick()
        {
            // Real time, not scaled game time, so sampling goes on while the game is paused on the
            // map.
            float now = Time.realtimeSinceStartup;
            if (now < _nextSample) return;
            _nextSample = now + 1f;
            try
            {
                bool game = false;
                try { game = MoonSession.InGame && !MoonSession.Loading; } catch { }
                // Leaving the round also returns before any file write, so nothing is logged
                // between rounds.
                if (!game) { _screen = null; _world = null; return; }
                if (_path == null)
                    _path = Path.Combine(BepInEx.Paths.BepInExRootPath, "zenrano-map-diag.log");

                if (_world == null || _screen == null)
                {
                    // The searches scan every loaded object, so they are retried at most every 5 s
                    // while either reference is missing.
                    if (now >= _nextFind)
                    {
                        _nextFind = now + 5f;
                        try { if (_world == null) _world = UnityEngine.Object.FindFirstObjectByType<MoonWorld>(); } catch { }
                        try
                        {
                            if (_screen == null)
                            {
                                // FindObjectsOfTypeAll also returns inactive objects, so the
                                // screen can be found while the map is closed.
                                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<MoonMapScreen> all =
                                    Resources.FindObjectsOfTypeAll<MoonMapScreen>();
                                if (all != null && all.Length > 0) _screen = all[0];
                            }
                        }
                        catch { }
                    }
                }

                string mapPct = null;
                string mapDetail = null;
                bool pctAlive = false;
                if (_screen != null)
                {
                    try
                    {
                        mapPct = _screen.moonPercent == null ? null : _screen.moonPercent.text;
                        mapDetail = _screen.moonDetail == null ? null : _screen.moonDetail.text;
                        // An empty percent text counts as a screen not yet filled in; all of its
                        // stat fields are then reported as UNREAD rather than as whatever they
                        // hold.
                        pctAlive = !string.IsNullOrEmpty(mapPct);
                    }
                    catch { }
                }

                // -1 marks a value that could not be read; no real count is negative.
                int sClean = -1, sTouched = -1, sAvail = -1, sStations = -1;
                bool open = false;
                if (_screen != null)
                {
                    try { open = _screen.IsOpen; } catch { }
                    if (pctAlive)
                    {
                        try { sClean = _screen.statClean; sTouched = _screen.statTouched; sAvail = _screen.statAvailable; sStations = _screen.statStations; }
                        catch { }
                    }
                }

                int completed = -1, touched = -1, zones = -1, stCount = -1;
                if (_world != null)
                {
                    try { completed = _world.CompletedRegionCount; } catch { }
                    try { touched = _world.TouchedRegionCount; } catch { }
                    try { zones = _world.Regions == null ? -1 : _world.Regions.Count; } catch { }
                    try { stCount = _world.StationGroundCount; } catch { }
                }

                // The collector count is refreshed every 10 s and reused by the samples in
                // between.
                if (now >= _nextCollectors)
                {
                    _nextCollectors = now + 10f;
                    try
                    {
                        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<MoonCollector> all =
                            Resources.FindObjectsOfTypeAll<MoonCollector>();
                        _collectors = all == null ? -1 : all.Length;
                    }
                    catch { _collectors = -1; }
                }

                Func<int, string> N = (int v) => v < 0 ? "UNREAD" : v.ToString(CultureInfo.InvariantCulture);

                // map text leading integer
                string textInt = "UNREAD";
                // Skips leading whitespace, then takes digits, plus commas or dots after the first
                // character; "  42,5 %" gives "42,5".
                if (pctAlive)
                {
                    int ti = 0;
                    while (ti < mapPct.Length && char.IsWhiteSpace(mapPct[ti])) ti++;
                    int te = ti;
                    while (te < mapPct.Length && (char.IsDigit(mapPct[te]) || ((mapPct[te] == ',' || mapPct[te] == '.') && te > ti))) te++;
                    if (te > ti) textInt = mapPct.Substring(ti, te - ti);
                }

                // A) statClean / statAvailable * 100 (6 dp)
                string a6 = pctAlive && sClean >= 0 && sAvail > 1
                    ? (sClean * 100.0 / sAvail).ToString("F6", CultureInfo.InvariantCulture)
                    : "UNREAD";
                // B) completedRegions / (zones - collectorObjects) * 100 (6 dp)
                string b6 = completed >= 0 && zones > 0 && _collectors > 0
                    ? (completed * 100.0 / (zones - _collectors)).ToString("F6", CultureInfo.InvariantCulture)
                    : "UNREAD";
                // Turns a 6-decimal result into 2 decimals, "25.000000" into "25.00", and passes
                // UNREAD through.
                Func<string, string> f2 = (string v) =>
                    v == "UNREAD" ? "UNREAD"
                                  : double.Parse(v, CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture);
                // C) completedRegions / (zones - StationGroundCount) * 100 (6 dp)
                string c6 = completed >= 0 && zones > 0 && stCount >= 0
                    ? (completed * 100.0 / (zones - stCount)).ToString("F6", CultureInfo.InvariantCulture)
                    : "UNREAD";

                // Reported only when the map's number and both world counts were read.
                string avMatch = pctAlive && sAvail > 1 && zones > 0 && stCount >= 0
                    ? (zones - stCount == sAvail ? "available==zones-stationGround" : "available!=zones-stationGround")
                    : "n/a";
                // A string comparison of the text number, commas turned into dots, with B at 2
                // decimals: "25.00" matches "25.00" but not "25".
                string match = (textInt == "UNREAD" || b6 == "UNREAD")
                    ? "n/a"
                    : textInt.Replace(',', '.') == f2(b6) ? "worldMatchesText" : "worldDiffersFromText";

                string line =
                    "mapOpen=" + (_screen == null ? "NO-SCREEN" : open.ToString()) + " " +
                    "mapPercentText=" + (pctAlive ? Q(mapPct) : "UNREAD") + " " +
                    "mapDetailText=" + (pctAlive ? Q(mapDetail) : "UNREAD") + " " +
                    "statClean=" + (pctAlive ? N(sClean) : "UNREAD") + " " +
                    "statTouched=" + (pctAlive ? N(sTouched) : "UNREAD") + " " +
                    "statAvailable=" + (pctAlive ? N(sAvail) : "UNREAD") + " " +
                    "statStations=" + (pctAlive ? N(sStations) : "UNREAD") + " " +
                    "| completedRegions=" + N(completed) + " touchedRegions=" + N(touched) +
                    " zones=" + N(zones) + " collectorObjects=" + N(_collectors) +
                    " stationGroundCount=" + N(stCount) +
                    " | A_statClean/statAvailable=" + a6 + " (2dp " + f2(a6) + ")" +
                    " B_completed/(zones-collectors)=" + b6 + " (2dp " + f2(b6) + ")" +
                    " textNumber=" + textInt +
                    " C_completed/(zones-stationGround)=" + c6 + " (2dp " + f2(c6) + ")" +
                    " " + avMatch +
                    " check=" + match +
                    " | " + MoonProgress.DiagText();

                // Any write pushes the heartbeat 30 s ahead; since _nextBeat starts at 0, the
                // first sample is always written.
                bool beat = now >= _nextBeat;
                if (line == _last && !beat) return;
                _last = line;
                _nextBeat = now + 30f;

                if (!_announced)
                {
                    _announced = true;
                    Plugin.Logger?.LogInfo("map diagnostics: writing " + _path);
                    File.AppendAllText(_path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                        " | ==== ZenraNo map diagnostics " + Plugin.PluginVersion + " (read-only; UNREAD = could not be read, never a 0 or 1) ====" + Environment.NewLine);
                }

                // AppendAllText opens and closes the file on each line.
                File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " | " + line + Environment.NewLine);
            }
            catch (Exception e)
            {
                // After any failure the next attempt waits 10 s instead of 1.
                _nextSample = now + 10f;
                Plugin.Logger?.LogWarning("map diagnostics: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static string Safe(Func<string> f)
        {
            try { return f() ?? "null"; }
            catch (Exception e) { return "n/a(" + e.GetType().Name + ")"; }
        }

        /// <summary>
        /// Newlines become a literal \n and carriage returns are dropped, so a multi-line text
        /// stays on one log line.
        /// </summary>
        private static string Q(string s)
        {
            if (s == null) return "null";
            return "'" + s.Replace("\n", "\\n").Replace("\r", "") + "'";
        }
    }
    // The number of sectors the map screen calls available, kept across rounds in
    // zenrano-map-available.txt: the map's own number once it is ready, else the saved one
    // while it still fits the world, else zones minus the station ground count.
    internal static class MapStats
    {
        /// <summary>
        /// A cache of its own, separate from MapDiag's, searched for at most every 5 s while it is
        /// null.
        /// </summary>
        private static MoonMapScreen _screen;
        private static float _nextFind;
        private static bool _loaded;
        private static string _path;
        private static string FilePath
        {
            get { return _path ?? (_path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "zenrano-map-available.txt")); }
        }

        // The sectors the MAP calls available, or -1 when no source gives a usable number.
        internal static int Available(MoonWorld world, int zones, float now)
        {
            // Stays -1 when the world cannot give the station ground count.
            int ground = -1;
            try { ground = world.StationGroundCount; } catch { }
            try
            {
                if (_screen == null && now >= _nextFind)
                {
                    _nextFind = now + 5f;
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<MoonMapScreen> maps =
                        Resources.FindObjectsOfTypeAll<MoonMapScreen>();
                    if (maps != null && maps.Length > 0) _screen = maps[0];
                }
                if (_screen != null)
                {
                    string pct = _screen.moonPercent == null ? null : _screen.moonPercent.text;
                    int av = _screen.statAvailable;
                    // The screen's own number, once it is ready; a change is logged and saved.
                    if (ProgressMath.MapStatsReady(pct, av))
                    {
                        // The file is rewritten only when the map's number, the zones or the
                        // ground count changed since the values last saved or loaded.
                        if (av != _available || zones != _zones || ground != _ground)
                        {
                            // The derived figure is only logged next to the map's number for
                            // comparison; the map's number is what gets returned and saved.
                            int derived = ProgressMath.DerivedAvailable(zones, ground);
                            Plugin.Logger?.LogInfo("map stats: the map says " + av + " sectors available; zones - StationGroundCount = " +
                                (derived < 0 ? "unknown" : derived.ToString(CultureInfo.InvariantCulture)) +
                                (derived == av ? " (the same)" : derived < 0 ? "" : " (DIFFERENT: the map's number is used)"));
                            _available = av;
                            _zones = zones;
                            _ground = ground;
                            _loaded = true;
                            Save();
                        }
                        Source = "map";
                        return av;
                    }
                }
            }
            catch (Exception) { _screen = null; }
            // The file is read at most once, and only when the map's number was not used first. A
            // save also sets _loaded, so values already in memory are never replaced by an older
            // file.
            if (!_loaded) { _loaded = true; Load(); }
            // ProgressMath.SavedAvailableValid decides from the saved zones and ground against the
            // current ones whether the saved count still applies.
            if (ProgressMath.SavedAvailableValid(_zones, _ground, _available, zones, ground))
            {
                Source = "saved";
                return _available;
            }
            int d = ProgressMath.DerivedAvailable(zones, ground);
            // A derived count of 1 or less is treated as no answer, so -1 is returned with Source
            // "none".
            Source = d > 1 ? "derived" : "none";
            return d > 1 ? d : -1;
        }

        /// <summary>
        /// The next Available call searches for the screen again, once its 5 s search throttle has
        /// passed.
        /// </summary>
        internal static void ForgetScreen() { _screen = null; }

        /// <summary>
        /// Writes three key=value lines in invariant culture; a failure is only logged, and the
        /// values stay in memory.
        /// </summary>
        private static void Save()
        {
            try
            {
                System.IO.File.WriteAllText(FilePath,
                    "zones=" + _zones.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "ground=" + _ground.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "available=" + _available.ToString(CultureInfo.InvariantCulture) + "\n");
            }
            catch (Exception e) { Plugin.Logger?.LogWarning("map stats: not saved (" + e.GetType().Name + ")"); }
        }

        /// <summary>
        /// Lines with no key before '=' or with a non-integer value are skipped, and unknown keys
        /// are ignored. A key missing from the file leaves -1, and all three fields are set
        /// together.
        /// </summary>
        private static void Load()
        {
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                int z = -1, g = -1, a = -1;
                foreach (string line in System.IO.File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    int v;
                    if (!int.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) continue;
                    string key = line.Substring(0, eq).Trim();
                    if (key == "zones") z = v;
                    else if (key == "ground") g = v;
                    else if (key == "available") a = v;
                }
                _zones = z; _ground = g; _available = a;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// -1 means no value, so until a save or load these cannot match the current world.
        /// </summary>
        private static int _zones = -1, _ground = -1, _available = -1;
        /// <summary>
        /// Set by every Available call that returns normally, to map, saved, derived or none,
        /// telling where its last answer came from.
        /// </summary>
        internal static string Source = "none";
    }
}
