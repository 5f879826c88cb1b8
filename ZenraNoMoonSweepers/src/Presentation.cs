using System;
using MoonCleaners;
using UnityEngine;

namespace ZenraNo.MoonSweepers
{
    /// <summary>
    /// How an effect is shown to the player, over the game's own surfaces:
    ///  - NOTICE: the HUD's notice text, owned by the game - nothing to spawn.
    ///  - POPUP: the game's money popup (MoonMoneyPopup), spawned ahead of the camera.
    /// </summary>
    internal static class Presentation
    {
        /// <summary>Show a persistent notice. Returns false (and says why) rather than guessing.</summary>
        internal static bool TryNotice(string text, float seconds, out string detail)
        {
            // Any exception from the game's HUD becomes a false result carrying the exception type
            // and message.
            try
            {
                var hud = UnityEngine.Object.FindFirstObjectByType<MoonPlayerHud>();
                if (hud == null) { detail = "no MoonPlayerHud"; return false; }
                // Each missing piece is reported in detail rather than thrown.
                var notice = hud.notice;
                if (notice == null) { detail = "HUD has no notice"; return false; }
                notice.Show(text, seconds);
                detail = "shown";
                return true;
            }
            catch (Exception ex) { detail = ex.GetType().Name + ": " + ex.Message; return false; }
        }

        /// <summary>
        /// Spawn the game's own money popup at a point ahead of the camera.
        /// </summary>
        internal static bool TryPopup(string text, out string detail)
        {
            try
            {
                var cam = Camera.main;
                if (cam == null) { detail = "Camera.main not available"; return false; }
                var t = cam.transform;
                var pos = t.position;
                var fwd = t.forward;
                // Placed 3 units along the camera's forward: a camera at (0, 2, 0) facing +Z
                // spawns it at (0, 2, 3).
                var obj = MoonMoneyPopup.Spawn(
                    new Vector3(pos.x + fwd.x * 3f, pos.y + fwd.y * 3f, pos.z + fwd.z * 3f),
                    Vector3.up, text, positive: true);
                // A null spawn is a failure with its own message, distinct from an exception.
                detail = obj == null ? "Spawn returned null" : "spawned";
                return obj != null;
            }
            catch (Exception ex) { detail = ex.GetType().Name + ": " + ex.Message; return false; }
        }
    }
}
