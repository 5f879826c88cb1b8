/*
 * Applies timed gameplay effects to the player's physics, the held tool and dust container, the
 * player's vehicle, the screen, the main camera and the robot vacuums. Most effects record the
 * values they will change and pass callbacks to Timed.Start: a start step that returns an error
 * string or null, an optional step that keeps the new value in place, and a restore step. On
 * success, Note appends a summary to the result text, and any refusal returns false with text that
 * starts with "REFUSED: ". Effects running at the same time share some state: the table of physics
 * multipliers with its captured base values, the reference-counted global post-processing volume,
 * and the static render-pipeline delegates used by the screen flip.
 */
namespace ZenraNo.MoonSweepers
{
    /// <summary>Effects on the camera, the player's physics, the world's lighting and the robots.</summary>
    internal static class WorldFx
    {
        /// <summary>
        /// Formats with at most two decimals and the invariant culture, so the decimal separator is
        /// always a dot: 1.5 gives "1.5", 2.0 gives "2" and 0.333 gives "0.33".
        /// </summary>
        private static string F(float v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Sets the refusal text and returns false, so a caller can write return Fail(out text,
        /// why) in one statement.
        /// </summary>
        private static bool Fail(out string text, string why) { text = "REFUSED: " + why; return false; }
        /// <summary>
        /// Returns true so it can sit after &amp;&amp; behind Timed.Start: it only runs when the
        /// effect started, and it leaves the whole expression true.
        /// </summary>
        private static bool Note(ref string text, string more) { text = text + "; " + more; return true; }

        // ---- player physics -------------------------------------------------
        // The walker's gravity and jump height sit on the world's settings asset. Every active
        // effect registers its own multipliers; the settings carry the product of all of them
        // and get their original values back when the last effect ends.
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Vector2> _mods =
            new System.Collections.Generic.Dictionary<string, UnityEngine.Vector2>();
        /// <summary>
        /// The settings' gravity and jump height as they were when the first multiplier was
        /// registered, before any effect scaled them; the dictionary above maps each effect key to
        /// a Vector2 holding the gravity multiplier in x and the jump multiplier in y.
        /// </summary>
        private static float _baseGravity;
        private static float _baseJump;
        /// <summary>
        /// The settings asset the base values were read from; it is null whenever no physics effect
        /// is registered.
        /// </summary>
        private static MoonCleaners.MoonSettings _settings;

        private static UnityEngine.Vector3 SurfaceUp(UnityEngine.Vector3 at)
        {
            // Every world in the game curves downwards below its centre (the world centre is the
            // player hub sitting on the surface), so the direction a walker jumps is the radial
            // direction from that centre. On a flat world this is just world up.
            var world = UnityEngine.Object.FindFirstObjectByType<MoonCleaners.MoonWorld>();
            // Uses the first MoonWorld found in the scene. If the point is exactly at the world's
            // position, the normalized vector is zero, so the returned up direction is zero as
            // well.
            return world != null ? (at - world.transform.position).normalized
                                 : UnityEngine.Vector3.up;
        }

        /// <summary>
        /// Recomputes both settings values from the stored bases, never from the current values, so
        /// adding or removing an effect cannot compound earlier scaling.
        /// </summary>
        private static void ApplyMods()
        {
            // With no captured asset there is nothing to write to, so the call does nothing.
            if (_settings == null) return;
            float g = 1f, j = 1f;
            // Multiplies together every active effect. For example, heavy x2 (gravity 2, jump 0.5)
            // together with super jump x2 (jump 3.2) gives gravity x2 and jump x1.6.
            foreach (var v in _mods.Values) { g *= v.x; j *= v.y; }
            _settings.gravity = _baseGravity * g;
            _settings.jumpHeight = _baseJump * j;
        }
        /// <summary>
        /// Returns null on success or a reason string that the Physics start step passes back as
        /// its error.
        /// </summary>
        private static string AddMod(string key, float gravityMul, float jumpMul, MoonCleaners.MoonWalker w)
        {
            MoonCleaners.MoonSettings s = null;
            // Reading the walker's world and settings is wrapped in a try, so any exception is
            // treated the same as an unreachable settings asset.
            try { s = w.world != null ? w.world.settings : null; } catch { }
            if (s == null) return "the game's settings (gravity / jump) are not reachable";
            // Bases are captured only while the table is empty, because at that moment the asset
            // holds its unmodified values; capturing them later would record values that are
            // already scaled.
            if (_mods.Count == 0) { _settings = s; _baseGravity = s.gravity; _baseJump = s.jumpHeight; }
            // Writing by key replaces any entry with the same key, so starting the same effect
            // again does not stack its multipliers.
            _mods[key] = new UnityEngine.Vector2(gravityMul, jumpMul);
            ApplyMods();
            return null;
        }
        /// <summary>
        /// Removing a key that is not in the table is harmless, since Dictionary.Remove just
        /// returns false.
        /// </summary>
        private static void DropMod(string key)
        {
            _mods.Remove(key);
            // When the last effect ends, the exact captured base values are written back and the
            // asset is forgotten, so the next first effect captures fresh bases. Otherwise the
            // product of the remaining effects is reapplied.
            if (_mods.Count == 0)
            {
                if (_settings != null) { _settings.gravity = _baseGravity; _settings.jumpHeight = _baseJump; }
                _settings = null;
            }
            else ApplyMods();
        }
        /// <summary>
        /// Shows the current values next to their bases, or "no gravity change" when no effect
        /// holds the asset.
        /// </summary>
        private static string ModInfo()
        {
            return _settings != null
                ? "gravity " + F(_settings.gravity) + " (base " + F(_baseGravity) + ") jumpHeight "
                  + F(_settings.jumpHeight) + " (base " + F(_baseJump) + ")"
                : "no gravity change";
        }

        /// <summary>One physics effect: scale gravity, jump height, and (optionally) walking speed.</summary>
        private static bool Physics(string key, string label, float gravityMul, float jumpMul,
                                    float speedMul, float seconds, out string text)
        {
            // PlayerFx.Precondition returns null when the effect may run, along with the walker in
            // w; otherwise it returns the reason for refusal.
            string why = PlayerFx.Precondition(out var w, needWalker: true);
            if (why != null) return Fail(out text, why);
            // The walking-speed baseline is read once, at call time. The restore step writes this
            // exact value back rather than dividing the multiplier out.
            float sBase = w.EquipmentSpeedMultiplier;
            float sEff = sBase * speedMul;
            // The start step registers the multipliers first, and if AddMod returns an error, it
            // returns that error before touching speed. The second step writes sEff back whenever
            // something moves the speed more than 0.001 away from it. The restore step drops this
            // key's multipliers and puts back sBase. A speedMul of exactly 1 leaves speed
            // untouched throughout.
            return Timed.Start(key, label, seconds,
                () => { var e = AddMod(key, gravityMul, jumpMul, w); if (e != null) return e;
                        if (speedMul != 1f) w.EquipmentSpeedMultiplier = sEff; return null; },
                () => { if (speedMul != 1f && UnityEngine.Mathf.Abs(w.EquipmentSpeedMultiplier - sEff) > 0.001f)
                            w.EquipmentSpeedMultiplier = sEff; },
                () => { DropMod(key); if (speedMul != 1f) w.EquipmentSpeedMultiplier = sBase; },
                out text,
                () => ModInfo() + " " + PlayerFx.Describe())
                && Note(ref text, ModInfo());
        }
        /// <summary>
        /// The factor is clamped to 1.5..6 and the jump multiplier is 1.6 times that: a factor of
        /// 10 becomes 6, which gives jump height x9.6 with gravity unchanged.
        /// </summary>
        internal static bool SuperJump(float factor, float seconds, out string text)
        {
            float f = UnityEngine.Mathf.Clamp(factor, 1.5f, 6f);
            return Physics("pl.superjump", "super jump x" + F(f), 1f, f * 1.6f, 1f, seconds, out text);
        }
        /// <summary>
        /// Gravity drops to a tenth and jump height is multiplied by 8, with walking speed
        /// unchanged.
        /// </summary>
        internal static bool ZeroG(float seconds, out string text)
        {
            return Physics("pl.zerog", "zero gravity", 0.1f, 8f, 1f, seconds, out text);
        }
        /// <summary>
        /// The factor is clamped to 1.5..4 and applied to gravity, while jump height is halved and
        /// walking speed drops to 0.6 of its value at call time.
        /// </summary>
        internal static bool Heavy(float factor, float seconds, out string text)
        {
            float f = UnityEngine.Mathf.Clamp(factor, 1.5f, 4f);
            return Physics("pl.heavy", "heavier x" + F(f), f, 0.5f, 0.6f, seconds, out text);
        }
        internal static bool LightsOff(float seconds, out string text)
        {
            // The lists below are built once, at call time, and all three callbacks work only on
            // those objects.
            string why = PlayerFx.Precondition(out var w, needWalker: true);
            if (why != null) return Fail(out text, why);
            // The player is lit by the helmet lamp, so that is what is switched off.
            var lamps = new System.Collections.Generic.List<MoonCleaners.MoonHelmetLamp>();
            var wasOn = new System.Collections.Generic.List<bool>();
            // Lamps that belong to this walker go into lamps, and their state at call time goes
            // into wasOn at the same index; the restore loop relies on that shared index.
            foreach (var l in UnityEngine.Object.FindObjectsByType<MoonCleaners.MoonHelmetLamp>(
                UnityEngine.FindObjectsSortMode.None))
                if (l != null && l.walker == w) { lamps.Add(l); wasOn.Add(l.On); }
            // Anything else that glows under the walker (eye glow, a beacon, a decorative light)
            // is switched off too, and restored afterwards.
            var lights = new System.Collections.Generic.List<UnityEngine.Light>();
            // Only active, enabled, non-directional lights under the walker are taken, so a light
            // that was already off stays off after the restore, and a directional light parented
            // under the walker is left alone.
            foreach (var l in w.GetComponentsInChildren<UnityEngine.Light>(false))
                if (l != null && l.enabled && l.type != UnityEngine.LightType.Directional) lights.Add(l);
            // The effect is refused only when neither a lamp nor a light was found.
            if (lamps.Count == 0 && lights.Count == 0) return Fail(out text, "no lamp found on the player");
            // The same action is passed as the start step, the second step and the last argument,
            // so the lights are switched off again if anything turns them back on. It writes only
            // to lamps and lights that are still on.
            System.Action holdOff = () =>
            {
                foreach (var l in lamps) if (l != null && l.On) l.On = false;
                foreach (var l in lights) if (l != null && l.enabled) l.enabled = false;
            };
            return Timed.Start("pl.lights_off", "player lights off", seconds,
                () => { holdOff(); return null; },
                holdOff,
                () =>
                {
                    // Each lamp gets its own recorded state back. The lights are all re-enabled,
                    // because only lights that were enabled were collected.
                    for (int i = 0; i < lamps.Count; i++) if (lamps[i] != null) lamps[i].On = wasOn[i];
                    foreach (var l in lights) if (l != null) l.enabled = true;
                },
                out text,
                () => lamps.Count + " helmet lamp(s) (on: " + (lamps.Count > 0 && lamps[0] != null
                        ? lamps[0].On.ToString() : "NA") + "), " + lights.Count + " light(s)",
                holdOff)
                && Note(ref text, lamps.Count + " helmet lamp(s) (were on: "
                        + (wasOn.Count > 0 && wasOn[0]) + "), " + lights.Count + " light(s)");
        }
        /// <summary>
        /// The start and restore steps do nothing here; all the work is in the last argument, which
        /// negates the walker's movement vector.
        /// </summary>
        internal static bool ReverseControls(float seconds, out string text)
        {
            string why = PlayerFx.Precondition(out var w, needWalker: true);
            if (why != null) return Fail(out text, why);
            // The walker's movement input is mirrored after the game's own update, so walking
            // and everything built from that input moves the opposite way.
            int flips = 0;
            // Input with a length of 0.01 or less (squared length 0.0001 or less) is not negated
            // and not counted, so flips counts only frames that actually carried movement.
            return Timed.Start("pl.reverse", "reversed controls", seconds,
                () => null, null,
                () => { },
                out text,
                () => "mirrored " + flips + " frame(s) " + PlayerFx.Describe(),
                () => { var mv = w.movement; if (mv.sqrMagnitude > 0.0001f) { w.movement = -mv; flips++; } })
                && Note(ref text, "move input is mirrored after the game's own update");
        }
        /// <summary>Put the player at the base. The base is the collector (the UFO), so the
        /// landing spot is beside it, lifted along the planet's radial up and pushed forwards
        /// so it does not overlap that body.</summary>
        internal static bool ToBase(out string text)
        {
            // Runs once rather than through Timed.Start, so there is nothing to restore.
            string why = PlayerFx.Precondition(out var w, needWalker: true);
            if (why != null) return Fail(out text, why);
            // The first MoonCollector found in the scene is used as the base.
            var col = UnityEngine.Object.FindFirstObjectByType<MoonCleaners.MoonCollector>();
            if (col == null) return Fail(out text, "no collector (base) found");
            // The radial up direction at the collector, or world up when no MoonWorld exists.
            UnityEngine.Vector3 up = SurfaceUp(col.transform.position);
            // The landing spot is 2.5 m along the surface's up and 5 m along the collector's own
            // forward direction from its position.
            UnityEngine.Vector3 spot = col.transform.position + up * 2.5f + col.transform.forward * 5f;
            var w0 = w.transform.position;
            w.Teleport(spot, false);
            float moved = UnityEngine.Vector3.Distance(w0, w.transform.position);
            text = "Teleport to the collector: moved " + F(moved) + " m";
            // Success means the walker actually moved more than 1 m. A teleport that did not take
            // effect, or a walker already within 1 m of the spot, reports false while still
            // returning the measured distance in the text.
            return moved > 1f;
        }

        // ---- tool, dust bag and vehicles ------------------------------------
        // The brush picks up a changed cleaningWidth through ApplyUpgrades.
        private static MoonCleaners.MoonToolDefinition HeldTool(out string why)
        {
            why = null;
            var belt = UnityEngine.Object.FindFirstObjectByType<MoonCleaners.MoonToolbelt>();
            if (belt == null) { why = "no toolbelt"; return null; }
            var def = belt.SelectedTool;
            if (def == null) { why = "no tool selected"; return null; }
            return def;
        }
        /// <summary>
        /// The change is made on the tool definition itself, and the first MoonBrush found is asked
        /// to apply it.
        /// </summary>
        internal static bool ToolWidth(float factor, float seconds, out string text)
        {
            string why = PlayerFx.Precondition(out var w, needWalker: false);
            if (why != null) return Fail(out text, why);
            var def = HeldTool(out why);
            if (def == null) return Fail(out text, why);
            var brush = UnityEngine.Object.FindFirstObjectByType<MoonCleaners.MoonBrush>();
            if (brush == null) return Fail(out text, "no brush (MoonBrush) in the scene");
            // The factor is clamped to 0.2..6, and the resulting width is then clamped to 0.03..8.
            // For example, a width of 0.5 at factor 10 becomes 0.5 × 6 = 3, while a width of 2 at
            // factor 6 gives 12, which is cut to 8.
            float f = UnityEngine.Mathf.Clamp(factor, 0.2f, 6f);
            float orig = def.cleaningWidth;
            float target = UnityEngine.Mathf.Clamp(orig * f, 0.03f, 8f);
            // The second step writes the width back and calls ApplyUpgrades again only while the
            // brush still has this definition equipped and the width has drifted. The restore step
            // writes the original width and calls ApplyUpgrades so the brush picks it up.
            return Timed.Start("tool.width", def.displayName + " width x" + F(f), seconds,
                () => { def.cleaningWidth = target; brush.ApplyUpgrades(); return null; },
                () => { if (brush != null && brush.EquippedDefinition == def
                              && UnityEngine.Mathf.Abs(def.cleaningWidth - target) > 0.0001f)
                        { def.cleaningWidth = target; brush.ApplyUpgrades(); } },
                () => { def.cleaningWidth = orig; if (brush != null) brush.ApplyUpgrades(); },
                out text, () => def.displayName + " cleaningWidth " + F(def.cleaningWidth)
                                + " (orig " + F(orig) + ")")
                && Note(ref text, def.displayName + " cleaningWidth " + F(orig) + " -> "
                                  + F(def.cleaningWidth) + ", ApplyUpgrades called");
        }
        /// <summary>
        /// The capacity change is made on the selected tool's definition; the inventory is looked
        /// up only for reporting.
        /// </summary>
        internal static bool BagCapacity(float factor, float seconds, out string text)
        {
            string why = PlayerFx.Precondition(out var w, needWalker: false);
            if (why != null) return Fail(out text, why);
            var def = HeldTool(out why);
            if (def == null) return Fail(out text, why);
            // Written as !(x > 0), so a zero, negative or NaN container size is refused.
            if (!(def.containerKg > 0f)) return Fail(out text, def.displayName + " has no dust container");
            var inv = UnityEngine.Object.FindFirstObjectByType<MoonCleaners.MoonDustInventory>();
            // The factor is clamped to 1.5..1000: a 20 kg container at factor 3 becomes 60 kg.
            float f = UnityEngine.Mathf.Clamp(factor, 1.5f, 1000f);
            float orig = def.containerKg;
            float target = orig * f;
            // The value is -1 when no MoonDustInventory exists, and it is reported as -1.0 in the
            // note.
            double capBefore = inv != null ? inv.CapacityKg : -1;
            return Timed.Start("bag.capacity", def.displayName + " container x" + F(f), seconds,
                () => { def.containerKg = target; return null; },
                () => { if (UnityEngine.Mathf.Abs(def.containerKg - target) > 0.01f) def.containerKg = target; },
                () => def.containerKg = orig,
                out text, () => "containerKg " + F(def.containerKg) + " (orig " + F(orig) + ") CapacityKg "
                                + (inv != null ? inv.CapacityKg.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) : "NA"))
                && Note(ref text, "containerKg " + F(orig) + " -> " + F(def.containerKg)
                                  + ", CapacityKg " + capBefore.ToString("F1",
                                        System.Globalization.CultureInfo.InvariantCulture) + " -> "
                                  + (inv != null ? inv.CapacityKg.ToString("F1",
                                        System.Globalization.CultureInfo.InvariantCulture) : "NA"));
        }
        /// <summary>
        /// The player's own vehicle: the one it is driving if any, otherwise the first one.
        /// Also returns the dust-source key that names it.
        /// </summary>
        private static MoonCleaners.MoonPrototypeVehicle MyVehicle(MoonCleaners.MoonWorld world, out string key)
        {
            key = null;
            string mine = MoonCleaners.MoonCrew.LocalPlayerId;
            MoonCleaners.MoonPrototypeVehicle mineVehicle = null;
            foreach (var m in Vehicles.MyVehicles(world, out _))
            {
                if (m.Instance == null) continue;
                if (m.Instance.IsDriven) { key = m.Key; return m.Instance; }
                if (mineVehicle == null) { mineVehicle = m.Instance; key = m.Key; }
            }
            return mineVehicle;
        }
        /// <summary>
        /// Scales the SpeedFactor of the vehicle chosen by MyVehicle. The lambdas check v for null,
        /// so a vehicle that has been destroyed is skipped rather than written to.
        /// </summary>
        internal static bool VehicleSpeed(float factor, float seconds, out string text)
        {
            string why = PlayerFx.Precondition(out var w, needWalker: false);
            if (why != null) return Fail(out text, why);
            var world = UnityEngine.Object.FindFirstObjectByType<MoonCleaners.MoonWorld>();
            var v = world == null ? null : MyVehicle(world, out _);
            if (v == null) return Fail(out text, "you have no vehicle out in the world");
            // The factor is clamped to 0.2..4: an original SpeedFactor of 1.5 at factor 2 gives 3,
            // and the restore step writes 1.5 back.
            float f = UnityEngine.Mathf.Clamp(factor, 0.2f, 4f);
            float orig = v.SpeedFactor;
            float target = orig * f;
            return Timed.Start("veh.speed", "vehicle speed x" + F(f), seconds,
                () => { v.SpeedFactor = target; return null; },
                () => { if (v != null && UnityEngine.Mathf.Abs(v.SpeedFactor - target) > 0.001f) v.SpeedFactor = target; },
                () => { if (v != null) v.SpeedFactor = orig; },
                out text, () => v == null ? "vehicle gone"
                              : "SpeedFactor " + F(v.SpeedFactor) + " (orig " + F(orig) + ") max "
                                + F(v.MaximumSpeed) + " speed " + F(v.Speed))
                && Note(ref text, "SpeedFactor " + F(orig) + " -> " + F(v.SpeedFactor)
                                  + " (driven " + v.IsDriven + ")");
        }
        /// <summary>
        /// Runs once: it asks the world to take all the dust held under the vehicle's key.
        /// </summary>
        internal static bool EmptyHopper(out string text)
        {
            string why = PlayerFx.Precondition(out var w, needWalker: false);
            if (why != null) return Fail(out text, why);
            var world = UnityEngine.Object.FindFirstObjectByType<MoonCleaners.MoonWorld>();
            string key = null;
            var v = world == null ? null : MyVehicle(world, out key);
            if (v == null) return Fail(out text, "you have no vehicle out in the world");
            double kgBefore = world.VehicleDustKilograms(key);
            // Written as !(x > 0.001), so amounts up to 0.001 kg, and NaN, count as already empty.
            if (!(kgBefore > 0.001)) return Fail(out text, "the hopper is already empty");
            // Asks for the whole amount read just before, then reads the amount again so the text
            // reports what the world actually holds afterwards.
            double taken = world.TakeVehicleDust(key, kgBefore);
            double kgAfter = world.VehicleDustKilograms(key);
            text = "TakeVehicleDust(" + key + ", " + kgBefore.ToString("F2",
                       System.Globalization.CultureInfo.InvariantCulture) + " kg) returned "
                   + taken.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                   + "; hopper " + kgBefore.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)
                   + " -> " + kgAfter.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " kg";
            // Any reduction of more than 0.001 kg counts as success, even if some dust remains.
            return kgAfter < kgBefore - 0.001;
        }

        // ---- lighting --------------------------------------------------------
        // A global volume is added; the camera's post-processing switch is turned on for the
        // effect's lifetime and turned back afterwards.
        private static UnityEngine.GameObject _volGo;
        /// <summary>
        /// The profile that each screen effect adds its components to; it exists only while
        /// _volUsers is above zero.
        /// </summary>
        private static UnityEngine.Rendering.VolumeProfile _profile;
        /// <summary>
        /// The number of screen effects currently holding the volume. The volume is created at the
        /// first acquire and destroyed at the last release.
        /// </summary>
        private static int _volUsers;
        /// <summary>
        /// The camera's post-processing switch as the first acquirer found it; it is written back
        /// at the last release.
        /// </summary>
        private static bool _origPost;
        /// <summary>
        /// The URP camera data whose switch was changed; it is cleared at the last release.
        /// </summary>
        private static UnityEngine.Rendering.Universal.UniversalAdditionalCameraData _camData;
        // The list the running build records its added component types in (null outside a build).
        private static System.Collections.Generic.List<Il2CppSystem.Type> _adding;

        /// <summary>
        /// Returns null on success or a reason. Camera.main is checked on every call, but only the
        /// first user reads the camera data and builds the volume; later users just add to the
        /// count.
        /// </summary>
        private static string AcquireVolume()
        {
            var cam = UnityEngine.Camera.main;
            if (cam == null) return "Camera.main not available";
            if (_volUsers == 0)
            {
                _camData = cam.GetComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
                // On this failure the count is not raised, so the caller must not call
                // ReleaseVolume for it.
                if (_camData == null) return "the camera has no URP data (post-processing is not available)";
                _origPost = _camData.renderPostProcessing;
                _camData.renderPostProcessing = true;
                _volGo = new UnityEngine.GameObject("ZenraNo screen effect");
                var vol = _volGo.AddComponent<UnityEngine.Rendering.Volume>();
                vol.isGlobal = true;
                // A global volume with priority 1000 and full weight, so its overrides take
                // precedence over any volume in the scene with a lower priority.
                vol.priority = 1000f;
                vol.weight = 1f;
                _profile = UnityEngine.ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
                vol.sharedProfile = _profile;
            }
            _volUsers++;
            return null;
        }
        /// <summary>
        /// Never lets the count go below zero. Only the last release restores the camera switch and
        /// destroys the volume's GameObject and profile, each in its own try so that one failure
        /// does not skip the others.
        /// </summary>
        private static void ReleaseVolume()
        {
            if (_volUsers > 0) _volUsers--;
            if (_volUsers > 0) return;
            try { if (_camData != null) _camData.renderPostProcessing = _origPost; } catch { }
            try { if (_volGo != null) UnityEngine.Object.Destroy(_volGo); } catch { }
            try { if (_profile != null) UnityEngine.Object.Destroy(_profile); } catch { }
            _volGo = null; _profile = null; _camData = null;
        }

        /// <summary>One screen effect: add a URP volume, run an optional per-frame animation,
        /// and remove cleanly when the time runs out. <paramref name="late"/> runs after the
        /// animation every frame the effect is active, to keep a value (a camera FOV) against
        /// a writer that re-applies its own.</summary>
        private static bool Screen(string key, string label, float seconds,
                                   System.Action<UnityEngine.Rendering.VolumeProfile, float> build,
                                   System.Action<UnityEngine.Rendering.VolumeProfile, float> animate,
                                   out string text, System.Action extraRestore = null,
                                   System.Action late = null)
        {
            // Builds a timed effect on the shared volume: the start step acquires the volume and
            // builds this effect's components into it, the animation step animates them, and the
            // restore step removes them and releases the volume.
            string why = PlayerFx.Precondition(out var w, needWalker: false);
            if (why != null) return Fail(out text, why);
            // Uses real time, so the animation clock keeps running even when Time.timeScale is
            // changed or zero.
            float start = UnityEngine.Time.realtimeSinceStartup;
            // The components this effect's build adds: the shared profile gives back just these.
            var mine = new System.Collections.Generic.List<Il2CppSystem.Type>();
            return Timed.Start(key, label, seconds,
                () =>
                {
                    var e = AcquireVolume();
                    if (e != null) return e;
                    // While build runs, Add<T> records each type it adds into this effect's list;
                    // finally clears _adding again so that later adds by other code are not
                    // recorded here.
                    _adding = mine;
                    // If build throws, the components it already added are removed and the
                    // acquired count is released, so the volume count stays balanced. URP's
                    // VolumeProfile.Add throws when the profile already has a component of that
                    // type, so an effect whose components overlap with those of a running effect
                    // is refused through this path.
                    try { build(_profile, 0f); }
                    catch (System.Exception ex) { foreach (var t in mine) _profile.Remove(t); ReleaseVolume(); return "could not build the effect: " + ex.GetType().Name + ": " + ex.Message; }
                    finally { _adding = null; }
                    return null;
                },
                animate == null ? (System.Action)null : () =>
                {
                    // animate receives the seconds elapsed since Screen was called. It is skipped
                    // once the profile is gone.
                    if (_profile != null) animate(_profile, UnityEngine.Time.realtimeSinceStartup - start);
                },
                () => { extraRestore?.Invoke(); foreach (var t in mine) _profile.Remove(t); ReleaseVolume(); },
                out text,
                () => "post-processing on camera " + (_camData != null && _camData.renderPostProcessing)
                        + " volumes " + _volUsers,
                late) && Note(ref text, "global volume added (camera post-processing was " + _origPost + ")");
        }
        /// <summary>
        /// Adds a component of type T to the profile with all of its parameters marked as
        /// overridden (the true argument). It records the Il2Cpp type for the running build and
        /// returns it cast to the managed wrapper.
        /// </summary>
        private static T Add<T>(UnityEngine.Rendering.VolumeProfile p)
            where T : UnityEngine.Rendering.VolumeComponent
        {
            var type = Il2CppInterop.Runtime.Il2CppType.Of<T>();
            var c = p.Add(type, true).Cast<T>();
            _adding?.Add(type);
            return c;
        }
        internal static bool Night(float seconds, out string text)
        {
            return Screen("world.night", "nightfall", seconds, (p, t) =>
            {
                var ca = Add<UnityEngine.Rendering.Universal.ColorAdjustments>(p);
                // An exposure of -3.2 EV darkens the picture by a factor of about 2^3.2 ≈ 9.
                ca.postExposure.Override(-3.2f);
                // A blue night: the warm half is pulled back and the whole picture cooled.
                ca.colorFilter.Override(new UnityEngine.Color(0.55f, 0.7f, 1f));
                ca.saturation.Override(-35f);
                ca.contrast.Override(15f);
                Add<UnityEngine.Rendering.Universal.Vignette>(p).intensity.Override(0.3f);
            }, null, out text);
        }
        internal static bool Noon(float seconds, out string text)
        {
            return Screen("world.noon", "high noon", seconds, (p, t) =>
            {
                var ca = Add<UnityEngine.Rendering.Universal.ColorAdjustments>(p);
                // An exposure of +1.3 EV brightens the picture by a factor of about 2^1.3 ≈ 2.5,
                // with a warm filter and more contrast.
                ca.postExposure.Override(1.3f);
                ca.colorFilter.Override(new UnityEngine.Color(1f, 0.96f, 0.85f));
                ca.contrast.Override(35f);
                ca.saturation.Override(12f);
            }, null, out text);
        }
        internal static bool Storm(float strength, float seconds, out string text)
        {
            // The strength is clamped to 0.2..1. The fog settings are read when Storm is called,
            // before the build changes them, and the final callback writes them back.
            float s = UnityEngine.Mathf.Clamp(strength, 0.2f, 1f);
            bool fog0 = UnityEngine.RenderSettings.fog;
            var fogColor0 = UnityEngine.RenderSettings.fogColor;
            var mode0 = UnityEngine.RenderSettings.fogMode;
            float dens0 = UnityEngine.RenderSettings.fogDensity;
            return Screen("world.storm", "dust storm", seconds, (p, t) =>
            {
                var ca = Add<UnityEngine.Rendering.Universal.ColorAdjustments>(p);
                ca.postExposure.Override(0.15f);
                ca.saturation.Override(-30f * s);
                ca.contrast.Override(-30f * s);
                // At s = 1 the filter is (1, 0.74, 0.48), and at s = 0.2 it is (1, 0.82, 0.576): a
                // stronger storm is more orange.
                ca.colorFilter.Override(new UnityEngine.Color(1f, 0.84f - 0.1f * s, 0.6f - 0.12f * s));
                var grain = Add<UnityEngine.Rendering.Universal.FilmGrain>(p);
                grain.type.Override(UnityEngine.Rendering.Universal.FilmGrainLookup.Medium3);
                // Grain goes from 0.32 at s = 0.2 up to 0.8 at s = 1.
                grain.intensity.Override(0.6f * s + 0.2f);
                var vig = Add<UnityEngine.Rendering.Universal.Vignette>(p);
                vig.color.Override(new UnityEngine.Color(0.55f, 0.38f, 0.2f));
                vig.intensity.Override(0.3f * s + 0.1f);
                vig.smoothness.Override(0.9f);
                Add<UnityEngine.Rendering.Universal.ChromaticAberration>(p).intensity.Override(0.2f * s);
                // Fog is a global RenderSettings value rather than part of the profile, so it is
                // restored through the final callback and not by removing components.
                UnityEngine.RenderSettings.fog = true;
                UnityEngine.RenderSettings.fogMode = UnityEngine.FogMode.Exponential;
                UnityEngine.RenderSettings.fogColor = new UnityEngine.Color(0.62f, 0.47f, 0.3f);
                UnityEngine.RenderSettings.fogDensity = 0.012f * s;
            }, (p, t) =>
            {
                // The gusts breathe: the fog thickens and thins on slightly different cycles.
                float gust = 0.5f + 0.5f * UnityEngine.Mathf.Sin(t * 1.7f) * UnityEngine.Mathf.Sin(t * 0.63f + 1f);
                // The product of the two sines stays within -1..1, so gust stays within 0..1, and
                // the vignette swings between 0.7 and 1.3 times its built intensity.
                if (p.TryGet(out UnityEngine.Rendering.Universal.Vignette vig))
                    vig.intensity.Override((0.3f * s + 0.1f) * (0.7f + 0.6f * gust));
                if (p.TryGet(out UnityEngine.Rendering.Universal.ChromaticAberration ab))
                    ab.intensity.Override(0.15f * s + 0.35f * s * gust);
                // Fog density moves between 0.008·s and 0.02·s: at s = 1 that is 0.008..0.02.
                UnityEngine.RenderSettings.fogDensity = (0.008f + 0.012f * gust) * s;
            }, out text, () =>
            {
                UnityEngine.RenderSettings.fog = fog0;
                UnityEngine.RenderSettings.fogColor = fogColor0;
                UnityEngine.RenderSettings.fogMode = mode0;
                UnityEngine.RenderSettings.fogDensity = dens0;
            });
        }

        // ---- screen flip -----------------------------------------------------
        // Rolls the view 180 degrees about the view axis. Unlike setting the camera transform
        // from outside Update (which the rig overwrites again before the frame is drawn), the
        // roll is applied on the render pipeline's beginCameraRendering event, so it is the
        // transform that gets culled and drawn: the whole frame comes out upside down.
        internal static bool FlipScreen(float seconds, out string text)
        {
            // Takes no part in the shared volume: the roll is made from two render-pipeline
            // callbacks that share the local state below.
            string why = PlayerFx.Precondition(out var w, needWalker: false);
            if (why != null) return Fail(out text, why);
            var cam = UnityEngine.Camera.main;
            if (cam == null) return Fail(out text, "Camera.main not available");
            // The rotation before the roll, saved each frame so that the end callback can put it
            // back. rolled marks a frame that is rolled but not yet restored.
            UnityEngine.Quaternion saved = UnityEngine.Quaternion.identity;
            bool rolled = false;
            int frames = 0;
            // Multiplied on the right, this rolls 180 degrees about the camera's own view axis.
            UnityEngine.Quaternion roll = UnityEngine.Quaternion.Euler(0f, 0f, 180f);
            System.Action<UnityEngine.Rendering.ScriptableRenderContext, UnityEngine.Camera> begin =
                (ctx, c) =>
                {
                    // Acts only for the camera that was Camera.main when the effect started,
                    // compared by instance id, so other cameras render normally.
                    if (c == null || cam == null || c.GetInstanceID() != cam.GetInstanceID()) return;
                    saved = c.transform.rotation;
                    c.transform.rotation = saved * roll;
                    rolled = true;
                    frames++;
                };
            System.Action<UnityEngine.Rendering.ScriptableRenderContext, UnityEngine.Camera> end =
                (ctx, c) =>
                {
                    // Undoes only a roll this effect made in the same frame, so a rotation written
                    // by anything else is left as it is.
                    if (!rolled || c == null || cam == null || c.GetInstanceID() != cam.GetInstanceID()) return;
                    c.transform.rotation = saved;
                    rolled = false;
                };
            // Removes the stored delegates and puts the camera back if a frame was left rolled. It
            // runs at start, on failure and as the restore step.
            System.Action unhook = () =>
            {
                try
                {
                    if (_flipBegin != null) UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering -= _flipBegin;
                    if (_flipEnd != null) UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= _flipEnd;
                }
                catch { }
                _flipBegin = null; _flipEnd = null;
                if (rolled && cam != null) { cam.transform.rotation = saved; rolled = false; }
            };
            return Timed.Start("scr.flip", "flipped screen", seconds,
                () =>
                {
                    try
                    {
                        // Unhooking first removes any delegates still subscribed from an earlier
                        // flip, so two sets are never subscribed at once.
                        unhook();
                        // The managed lambdas are wrapped as Il2Cpp delegates and kept in statics,
                        // because removing a subscription with -= needs the same delegate
                        // instances that were added.
                        _flipBegin = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<
                            Il2CppSystem.Action<UnityEngine.Rendering.ScriptableRenderContext, UnityEngine.Camera>>(begin);
                        _flipEnd = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<
                            Il2CppSystem.Action<UnityEngine.Rendering.ScriptableRenderContext, UnityEngine.Camera>>(end);
                        UnityEngine.Rendering.RenderPipelineManager.beginCameraRendering += _flipBegin;
                        UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += _flipEnd;
                        return null;
                    }
                    catch (System.Exception ex) { unhook(); return "could not hook the render pipeline: " + ex.GetType().Name + ": " + ex.Message; }
                }, null, unhook,
                out text, () => "drew " + frames + " flipped frame(s)")
                && Note(ref text, "camera rolled 180 degrees just before it draws");
        }
        /// <summary>
        /// The subscribed begin delegate; it is null while no flip is active.
        /// </summary>
        private static Il2CppSystem.Action<UnityEngine.Rendering.ScriptableRenderContext, UnityEngine.Camera> _flipBegin;
        /// <summary>
        /// The subscribed end delegate, paired with _flipBegin.
        /// </summary>
        private static Il2CppSystem.Action<UnityEngine.Rendering.ScriptableRenderContext, UnityEngine.Camera> _flipEnd;

        // ---- moonquake -------------------------------------------------------
        // Field-of-view shake: the offset added last frame is taken off before a new one is
        // added, and taken off at the end, so the shake tracks whatever base FOV the camera has.
        internal static bool Quake(float strength, float seconds, out string text)
        {
            // Everything happens in the late callback, so the offset is applied after the game's
            // own writes to the FOV in that frame.
            string why = PlayerFx.Precondition(out var w, needWalker: false);
            if (why != null) return Fail(out text, why);
            var cam = UnityEngine.Camera.main;
            if (cam == null) return Fail(out text, "Camera.main not available");
            // The strength is clamped to 0.2..3, so the offset stays within ±0.8 to ±12 degrees.
            float s = UnityEngine.Mathf.Clamp(strength, 0.2f, 3f);
            // Kept only for the info text; the restore step subtracts the last offset instead of
            // writing this value back.
            float fov0 = cam.fieldOfView;
            float last = 0f;
            System.Action late = () =>
            {
                if (cam == null) return;
                // Subtracting last frame's offset recovers the base FOV. For example, a base of 60
                // with an offset of +3 shows 63, the next frame takes 60 as the base, and at s = 2
                // the new offset falls in -8..8.
                float baseFov = cam.fieldOfView - last;
                last = (UnityEngine.Random.Range(-1f, 1f)) * 4f * s;
                cam.fieldOfView = baseFov + last;
            };
            return Timed.Start("world.quake", "moonquake x" + F(s), seconds,
                () => null, null,
                () => { if (cam != null) cam.fieldOfView -= last; last = 0f; },
                out text, () => "fov offset " + F(last) + " (start " + F(fov0) + ")",
                late)
                && Note(ref text, "field of view shakes by +-" + F(4f * s) + " degrees");
        }

        // ---- robots ----------------------------------------------------------
        internal static bool RobotStrike(float seconds, out string text)
        {
            // Only robots that are enabled at call time are collected, so the restore step does
            // not enable robots that were already off.
            string why = PlayerFx.Precondition(out var w, needWalker: false);
            if (why != null) return Fail(out text, why);
            var robots = new System.Collections.Generic.List<MoonCleaners.MoonRobotVacuum>();
            foreach (var r in UnityEngine.Object.FindObjectsByType<MoonCleaners.MoonRobotVacuum>(
                UnityEngine.FindObjectsSortMode.None))
                if (r != null && r.enabled) robots.Add(r);
            // The effect is refused when no enabled robot exists.
            if (robots.Count == 0) return Fail(out text, "no working robot in the world");
            // A disabled robot does not run its Update, so it stays where it is until it is
            // enabled again.
            return Timed.Start("world.robots", "robot strike", seconds,
                () => { foreach (var r in robots) r.enabled = false; return null; },
                () => { foreach (var r in robots) if (r != null && r.enabled) r.enabled = false; },
                () => { foreach (var r in robots) if (r != null) r.enabled = true; },
                out text, () => robots.Count + " robot(s) held off")
                && Note(ref text, robots.Count + " robot(s)");
        }

        // ---- gameplay screen effects -----------------------------------------
        internal static bool Fisheye(float strength, float seconds, out string text)
        {
            // The strength is clamped to 0.1..1. The camera and its FOV are read when Fisheye is
            // called, so the added width is a share of that starting FOV.
            float s = UnityEngine.Mathf.Clamp(strength, 0.1f, 1f);
            var cam = UnityEngine.Camera.main;
            float fov0 = cam != null ? cam.fieldOfView : 0f;
            float added = 0f;
            return Screen("scr.fisheye", "fisheye", seconds, (p, t) =>
            {
                var lens = Add<UnityEngine.Rendering.Universal.LensDistortion>(p);
                lens.intensity.Override(-s);
                lens.scale.Override(0.85f);
                var vig = Add<UnityEngine.Rendering.Universal.Vignette>(p);
                vig.intensity.Override(0.25f);
                vig.smoothness.Override(0.6f);
                Add<UnityEngine.Rendering.Universal.ChromaticAberration>(p).intensity.Override(0.5f * s);
                if (cam != null)
                {
                    // The lens squeezes the frame in: the view widens the way a fisheye lens sees it.
                    added = fov0 * (0.25f + 0.6f * s);
                    cam.fieldOfView += added;
                }
            }, null, out text, () =>
            {
                // Subtracts exactly what was added, so another FOV change made during the effect
                // survives, and added is then zeroed.
                if (cam != null) cam.fieldOfView -= added;
                added = 0f;
            },
            late: () =>
            {
                // Put back if the rig's own per-frame write comes after this one, so the
                // FOV holds on whichever side the game's loop orders the two at.
                if (cam != null && added > 0f)
                {
                    // The target equals fov0 + added. It is rewritten only when the FOV drifts
                    // more than half a degree, and the added > 0 check keeps this from running
                    // before the build or after the restore.
                    float f = fov0 * (1.25f + 0.6f * s);
                    if (UnityEngine.Mathf.Abs(cam.fieldOfView - f) > 0.5f) cam.fieldOfView = f;
                }
            });
        }
        internal static bool Tunnel(float strength, float seconds, out string text)
        {
            return Screen("scr.tunnel", "tunnel vision", seconds, (p, t) =>
            {
                var vig = Add<UnityEngine.Rendering.Universal.Vignette>(p);
                // The vignette intensity is the strength clamped to 0.1..1, with a hard edge and a
                // round shape.
                vig.intensity.Override(UnityEngine.Mathf.Clamp(strength, 0.1f, 1f));
                vig.smoothness.Override(0.35f);
                vig.rounded.Override(true);
            }, null, out text);
        }
        internal static bool OldFilm(float strength, float seconds, out string text)
        {
            return Screen("scr.film", "old film", seconds, (p, t) =>
            {
                // The strength is clamped to 0.1..1 and scales the grain, loss of colour, contrast
                // and vignette together: at s = 1 saturation is -70 and the vignette 0.45.
                float s = UnityEngine.Mathf.Clamp(strength, 0.1f, 1f);
                var grain = Add<UnityEngine.Rendering.Universal.FilmGrain>(p);
                grain.type.Override(UnityEngine.Rendering.Universal.FilmGrainLookup.Medium3);
                grain.intensity.Override(s);
                var ca = Add<UnityEngine.Rendering.Universal.ColorAdjustments>(p);
                ca.saturation.Override(-70f * s);
                ca.contrast.Override(25f * s);
                ca.colorFilter.Override(new UnityEngine.Color(1f, 0.93f, 0.78f));
                Add<UnityEngine.Rendering.Universal.Vignette>(p).intensity.Override(0.35f * s + 0.1f);
            }, null, out text);
        }
        internal static bool Disco(float strength, float seconds, out string text)
        {
            return Screen("scr.disco", "disco", seconds, (p, t) =>
            {
                // Saturation is 40 times the strength clamped to 0.1..1, so it ranges from 4 to
                // 40.
                Add<UnityEngine.Rendering.Universal.ColorAdjustments>(p).saturation
                    .Override(40f * UnityEngine.Mathf.Clamp(strength, 0.1f, 1f));
                Add<UnityEngine.Rendering.Universal.ChromaticAberration>(p).intensity.Override(0.6f);
            }, (p, t) =>
            {
                // The hue turns 240 degrees a second and wraps within -180..180, so a full cycle
                // takes 1.5 s: at t = 0.5 the shift is 120 - 180 = -60.
                if (p.TryGet(out UnityEngine.Rendering.Universal.ColorAdjustments ca))
                    ca.hueShift.Override(UnityEngine.Mathf.Repeat(t * 240f, 360f) - 180f);
            }, out text);
        }
        internal static bool Blackout(float seconds, out string text)
        {
            return Screen("scr.blackout", "blackout", seconds, (p, t) =>
            {
                // A black colour filter multiplies every colour by zero, so the whole frame
                // renders black until the component is removed.
                Add<UnityEngine.Rendering.Universal.ColorAdjustments>(p).colorFilter
                    .Override(UnityEngine.Color.black);
            }, null, out text);
        }
    }
}
