using System;
using System.Collections.Generic;
using System.Globalization;
using MoonCleaners;
using UnityEngine;

namespace ZenraNo.MoonSweepers;

// Publishes round progress to the bridge: raw counters, the available-sector total
// and the nearest zone with its own completion percent.
internal static class MoonProgress
{
    // --- bridge publish -------------------------------------------------------

    private static bool _sentInactive = true;

    private static MoonCleaners.MoonWorld _world;
    private static int _zones;                   // total zones of the current world
    private static int _lastDone = -1;
    private static int _lastTouched = -1;
    private static int _available = -1;          // sector-screen total, -1 when unknown
    private static int _zone = -1;
    private static double _zonePct = -1;
    private static bool _wasActive;
    private static bool _dirty;

    // Throttles only. Every one of them is bounded by our own timing, none of
    // them is compared against simulation state.
    private static float _nextWorldTry;          // retry finding the world after it ends
    private static float _nextZone;
    private static float _nextAvailable;
    private static double _pct = -1;
    /// <summary>
    /// Incremented on every send, inactive ones included, so sequence numbers only grow within the
    /// process.
    /// </summary>
    private static long _seq;
    private static long _sessionSeen = -1;

    private static long UnixMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // Cheap when nothing viewer-visible changed: a few integer reads, and at most
    // one FindFirstObjectByType per second while no world is known.
    internal static void Tick(MoonSweepers.Bridge.BridgeClient client)
    {
        // Forgetting the session here makes the next Ready always count as a new session.
        if (client.State != MoonSweepers.Bridge.BridgeState.Ready)
        {
            _sessionSeen = -1;
            return;
        }
        // A new session clears _sentInactive, so a client that connects outside a round still gets
        // one inactive message.
        if (client.Sessions != _sessionSeen)
        {
            _sessionSeen = client.Sessions;
            _dirty = true;           // a new session gets a fresh snapshot
            _sentInactive = false;
        }

        // Out of a round, one inactive message is sent until the state changes again.
        bool inGame = false;
        try { inGame = MoonSession.InGame && !MoonSession.Loading; }
        catch { /* session singleton mid-transition: read as out of round */ }

        if (!inGame)
        {
            // Sent once per transition: when a round ends, or once to a fresh session.
            if (_wasActive || !_sentInactive)
            {
                Reset();
                _wasActive = false;
                _sentInactive = true;
                SendInactive(client);
            }
            return;
        }

        float now = Time.realtimeSinceStartup;
        try
        {
            if (_world == null)
            {
                if (now < _nextWorldTry) return;   // one scan a second, not every frame
                _nextWorldTry = now + 1f;
                var w = UnityEngine.Object.FindFirstObjectByType<MoonCleaners.MoonWorld>();
                if (w == null || w.Regions == null) return;
                _world = w;
                _zones = w.Regions.Count;
                // The counters restart at -1, so the first readings from a new world always differ
                // and get published.
                _lastDone = -1; _lastTouched = -1;
                _available = -1; _zone = -1; _pct = -1;
                // Zero makes the sector total query run on this same tick.
                _nextAvailable = 0;
                _dirty = true;
                _wasActive = true;
                _sentInactive = false;
                Plugin.Logger?.LogInfo($"moon progress: world found, {_zones} zones");
            }

            // The available-sector total, queried at most once a second.
            if (now >= _nextAvailable)
            {
                _nextAvailable = now + 1f;
                int avail = MapStats.Available(_world, _zones, now);
                if (avail != _available)
                {
                    _available = avail;
                    _dirty = true;
                    Plugin.Logger?.LogInfo(
                        $"moon progress: available sectors {(avail < 0 ? "not known yet" : avail.ToString(CultureInfo.InvariantCulture))} ({MapStats.Source})");
                }
            }

            int done = _world.CompletedRegionCount;
            if (done != _lastDone) { _lastDone = done; _dirty = true; }
            int touched = _world.TouchedRegionCount;
            if (touched != _lastTouched) { _lastTouched = touched; _dirty = true; }
            if (now >= _nextZone)
            {
                // The nearest zone is sampled four times a second, more often than the sector
                // total.
                _nextZone = now + 0.25f;
                ZoneCheck();
            }

            if (!_dirty) return;
            _dirty = false;
            _pct = MoonSweepers.ProgressMath.MoonPercent(done, _available);
            client.SendLatest(true, MoonSweepers.Bridge.Protocol.Prog(
                ++_seq, UnixMs(), true,
                done, _available > 1 ? _available : _zones, touched, _pct, 0f, _zone, _zonePct));
        }
        catch (Exception e)
        {
            // A game class reshaped between builds: say why, drop the world and
            // try again after a pause.
            Plugin.Logger?.LogWarning($"moon progress: {e.GetType().Name}: {e.Message} (stopped until the next round)");
            // The world scan resumes after 5 s. _sentInactive keeps its value, false since the
            // world was found, so leaving the round still sends one inactive message.
            Reset();
            _wasActive = false;
            _nextWorldTry = now + 5f;
        }
    }

    /// <summary>
    /// The last counters are kept here; the world-found branch resets them.
    /// </summary>
    private static void Reset()
    {
        _world = null;
        _available = -1;
        _pct = -1;
        MapStats.ForgetScreen();
    }

    /// <summary>
    /// Inactive message: zero counts, and -1 for the percent, the zone and the zone percent.
    /// </summary>
    private static void SendInactive(MoonSweepers.Bridge.BridgeClient client)
        => client.SendLatest(true, MoonSweepers.Bridge.Protocol.Prog(
            ++_seq, UnixMs(), false, 0, 0, 0, -1, 0, -1, -1));

    // Currently a no-op.
    internal static void Watch(IEnumerable<int> sectors) { }

    // One-line summary of the published numbers, for diagnostic logs.
    internal static string DiagText()
        => $"zenranoPct={(_pct < 0 ? "UNKNOWN" : _pct.ToString("F6", CultureInfo.InvariantCulture))} " +
           $"zenranoAvailable={(_available < 0 ? "UNKNOWN" : _available.ToString(CultureInfo.InvariantCulture))} " +
           $"zenranoSource={MapStats.Source}";

    // Nearest zone to the local camera, marked for publishing only when it moves or
    // its own completion percent moves (0.001-pt buckets).
    private static void ZoneCheck()
    {
        var camera = Camera.main;
        if (camera == null) return;
        Vector3 local = camera.transform.position - _world.transform.position;
        float len = local.magnitude;
        // Within 1 unit of the world origin no direction is taken, which also avoids dividing by a
        // near-zero length.
        if (len <= 1f) return;
        // Find receives a unit vector from the world origin toward the camera.
        int region = _world.Regions.Find(local / len);
        // A region outside 0.._zones-1 publishes -1 as its percent.
        double pct = region >= 0 && region < _zones
            ? Math.Round(_world.RegionProgress(region) * 100.0, 3)
            : -1;
        // The percent is rounded to 3 decimals, so the 0.0005 threshold fires on any one-step
        // change: 12.345 to 12.346 publishes, while 12.3451 rounds back to 12.345 and does not.
        if (region != _zone || Math.Abs(pct - _zonePct) > 0.0005)
        {
            _zone = region;
            _zonePct = pct;
            _dirty = true;
        }
    }
}
