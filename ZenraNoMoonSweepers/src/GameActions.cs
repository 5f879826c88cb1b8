using System;
using System.Globalization;
using MoonCleaners;
using UnityEngine;

namespace ZenraNo.MoonSweepers;

// Thin invocation layer over the game's own concrete classes. Each action returns a structured
// result saying whether it ran and why not.

internal readonly struct ActionResult
{
    internal readonly bool Executed;
    internal readonly string Id;
    internal readonly string Message;
    internal readonly int Changed;

    internal ActionResult(bool executed, string id, string message, int changed = 0)
    {
        Executed = executed;
        Id = id;
        Message = message;
        Changed = changed;
    }

    /// <summary>
    /// A skipped result always reports zero changed cells.
    /// </summary>
    internal static ActionResult Skipped(string id, string reason) => new(false, id, reason);
}

internal static class GameActions
{
    internal const string DustCleanPatch = "dust.clean_patch";

    internal const float PatchWidthMetres = 1.3f;
    private const float PatchDose = 1f;

    // Resolves the destination (camera position + forward * distance) and the live world, and
    // refuses unless the round is active. A resolve failure refuses rather than guessing a position.
    internal static bool TryGetPatchTarget(float distanceMetres, out MoonWorld world, out Vector3 point, out string reason)
    {
        world = null;
        point = default;
        reason = null;

        // Session checks run first, so the scene search below only happens during an active solo
        // round.
        if (!MoonSession.InGame) { reason = "not in a game round (MoonSession.InGame is false)"; return false; }
        if (MoonSession.Loading) { reason = "session is loading"; return false; }
        if (MoonCrew.Joined) { reason = "a co-op crew is joined; the local-only clean would desync the crew"; return false; }

        world = UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
        if (world == null) { reason = "MoonWorld not found"; return false; }

        var cam = Camera.main;
        if (cam == null) { reason = "Camera.main not available"; return false; }

        var t = cam.transform;
        var p = t.position;
        var f = t.forward;
        // Forward is unit length, so distance is in metres: camera at (0,2,0) facing (0,0,1) with
        // distance 3 gives (0,2,3).
        point = new Vector3(p.x + f.x * distanceMetres, p.y + f.y * distanceMetres, p.z + f.z * distanceMetres);
        // A NaN or infinite distance yields a non-finite point, which is refused before reaching
        // the world.
        if (!IsFinite(point.x) || !IsFinite(point.y) || !IsFinite(point.z)) { reason = "computed position is not finite"; return false; }
        return true;
    }

    // Cleans one patch of dust at a fixed point a fixed distance ahead of the camera, using a
    // single-point CleanStroke. Refused while a co-op crew is joined, since this is a local-only
    // world mutation.
    internal static ActionResult CleanDustPatchAhead(float distanceMetres, float widthMetres = PatchWidthMetres)
    {
        // Any exception becomes a not-executed result, so callers never see a throw.
        try
        {
            if (!TryGetPatchTarget(distanceMetres, out var world, out var point, out var why)) return ActionResult.Skipped(DustCleanPatch, why);
            // Passing the same point as both stroke ends cleans one round patch instead of a line;
            // the returned count becomes Changed.
            var changed = world.CleanStroke(point, point, widthMetres, PatchDose);
            return new ActionResult(true, DustCleanPatch,
                "CleanStroke(point, point, " + widthMetres.ToString("0.##", CultureInfo.InvariantCulture) + "f, " + PatchDose + "f) at (" +
                point.x.ToString("F1", CultureInfo.InvariantCulture) + "," + point.y.ToString("F1", CultureInfo.InvariantCulture) + "," + point.z.ToString("F1", CultureInfo.InvariantCulture) + ") changed " + changed + " cells",
                changed);
        }
        catch (Exception e) { return new ActionResult(false, DustCleanPatch, "exception: " + e.GetType().Name + ": " + e.Message); }
    }

    private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
}
