using System;
using System.Globalization;
using MoonCleaners;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZenraNo.MoonSweepers
{
    // A visible holding pen around the player on foot, for a limited time: a pad, a ring
    // of red wall segments with colliders, barrier tape, and a guard that moves the player
    // back inside when they leave it.
    internal static class Jail
    {
        /// <summary>
        /// Radius is the wall ring's radius in metres. The guard's limits below (2.8 m out, 2.4 m
        /// return, 11 m high) are set inside it and inside Height.
        /// </summary>
        private const float Radius = 3.2f;
        private const float Height = 12.0f;
        private const int Segments = 16;

        private static string F(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // A material of the given colour on the first shader of the list that exists.
        private static Material MakeMaterial(Color c, out string shaderName)
        {
            shaderName = null;
            string[] candidates = { "Sprites/Default", "Universal Render Pipeline/Unlit", "Unlit/Color", "Hidden/Internal-Colored" };
            foreach (string name in candidates)
            {
                Shader s = Shader.Find(name);
                if (s == null) continue;
                Material m = new Material(s);
                m.color = c;
                shaderName = name;
                return m;
            }
            return null;
        }

        private static GameObject Piece(Transform parent, PrimitiveType type, string name,
            Vector3 localPos, Quaternion localRot, Vector3 localScale, Material mat, bool collider)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            g.name = name;
            if (!collider)
            {
                Collider col = g.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
            }
            g.transform.SetParent(parent, false);
            g.transform.localPosition = localPos;
            g.transform.localRotation = localRot;
            g.transform.localScale = localScale;
            Renderer r = g.GetComponent<Renderer>();
            if (r != null && mat != null)
            {
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            return g;
        }

        /// <summary>
        /// Refuses with a reason when the precondition fails, the player rides or mounts anything,
        /// or no world exists. Otherwise it builds the pen through Timed and fills text with a
        /// summary.
        /// </summary>
        internal static bool Start(float seconds, out string text)
        {
            MoonWalker me;
            string refuse = PlayerFx.Precondition(out me, true);
            if (refuse != null) { text = "REFUSED: " + refuse; return false; }
            try
            {
                // A failing vehicle check is ignored and the jail is still built.
                if (me.Mounted || me.Riding != null || me.Passenger)
                {
                    text = "REFUSED: the player is in a vehicle; the jail is built for a player on foot";
                    return false;
                }
            }
            catch { }

            MoonWorld world = UnityEngine.Object.FindFirstObjectByType<MoonWorld>();
            if (world == null) { text = "REFUSED: MoonWorld not found"; return false; }

            Vector3 walker = me.transform.position;
            // Up is the world's radial direction through the player, so the pen stands upright
            // anywhere on the moon. A player at the centre gets a zero vector, and Vector3.up is
            // used instead.
            Vector3 up = (walker - world.transform.position).normalized;
            if (up.sqrMagnitude < 0.5f) up = Vector3.up;
            Vector3 fwd = Vector3.ProjectOnPlane(me.transform.forward, up);
            // When the player faces straight along up, the projection is near zero; world forward
            // is projected instead so LookRotation gets a usable direction.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.ProjectOnPlane(Vector3.forward, up);
            fwd.Normalize();

            // The ground under the player, if a collider can be found below it.
            Vector3 centre = walker - up * 0.9f;
            int groundLayer = -1;
            RaycastHit hit;
            if (Physics.Raycast(walker + up * 1.0f, -up, out hit, 4.0f))
            {
                centre = hit.point;
                groundLayer = hit.collider != null ? hit.collider.gameObject.layer : -1;
            }

            GameObject root = null;
            int clamps = 0;
            string shader = null;
            int walls = 0;
            Material[] materials = null;
            // Runs when the timer starts. It returns null on success or a reason, and builds
            // everything under one root so revert can remove it with a single Destroy, and keeps
            // the materials, which revert destroys on their own.
            Func<string> apply = () =>
            {
                Material red = MakeMaterial(new Color(0.95f, 0.08f, 0.08f, 0.38f), out shader);
                Material tapeRed = MakeMaterial(new Color(0.9f, 0.05f, 0.05f, 1.0f), out _);
                Material tapeWhite = MakeMaterial(new Color(0.96f, 0.96f, 0.96f, 1.0f), out _);
                Material floor = MakeMaterial(new Color(0.62f, 0.64f, 0.66f, 1.0f), out _);
                Material cross = MakeMaterial(new Color(1.0f, 0.8f, 0.1f, 1.0f), out _);
                materials = new[] { red, tapeRed, tapeWhite, floor, cross };

                // Tape and cross materials may be null; Piece then leaves the primitive's default
                // material in place. Only the wall and pad colours are required.
                if (red == null || floor == null) return "no shader is available for the jail's material";

                root = new GameObject("ZenraNo Jail");
                root.transform.position = centre;
                root.transform.rotation = Quaternion.LookRotation(fwd, up);
                Transform t = root.transform;

                // The pad: a low disc plus a yellow H on it.
                Piece(t, PrimitiveType.Cylinder, "pad", new Vector3(0, 0.03f, 0),
                    Quaternion.identity, new Vector3((Radius - 0.1f) * 2, 0.03f, (Radius - 0.1f) * 2),
                    floor, false);
                Piece(t, PrimitiveType.Cube, "H-left", new Vector3(-0.55f, 0.07f, 0),
                    Quaternion.identity, new Vector3(0.22f, 0.02f, 1.5f), cross, false);
                Piece(t, PrimitiveType.Cube, "H-right", new Vector3(0.55f, 0.07f, 0),
                    Quaternion.identity, new Vector3(0.22f, 0.02f, 1.5f), cross, false);
                Piece(t, PrimitiveType.Cube, "H-bar", new Vector3(0, 0.07f, 0),
                    Quaternion.identity, new Vector3(1.1f, 0.02f, 0.22f), cross, false);

                // The fence: a red wall ringing the plot, with red and white barrier tape
                // just inside it. Only the wall segments keep their colliders.
                int n = Segments;
                // One arc length per segment: 2π·3.2/16 ≈ 1.257 m. Walls are scaled 1.08 and tape
                // 1.02 times this so neighbouring segments overlap without gaps.
                float segW = (2.0f * Mathf.PI * Radius) / n;
                for (int i = 0; i < n; i++)
                {
                    float a = i * (2.0f * Mathf.PI / n);
                    Vector3 away = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                    // This direction is the tangent of the ring at angle a, so each segment's long
                    // local z axis runs along the circle.
                    Quaternion rot = Quaternion.LookRotation(new Vector3(Mathf.Cos(a), 0, -Mathf.Sin(a)), Vector3.up);
                    Piece(t, PrimitiveType.Cube, "tape" + i, away * (Radius - 0.1f) + new Vector3(0, 0.55f, 0),
                        rot, new Vector3(0.12f, 0.5f, segW * 1.02f), i % 2 == 0 ? tapeRed : tapeWhite, false);
                    Piece(t, PrimitiveType.Cube, "wall" + i, away * Radius + new Vector3(0, Height / 2, 0),
                        rot, new Vector3(0.45f, Height, segW * 1.08f), red, true);
                    walls++;
                }
                return null;
            };
            // Runs each tick while the timer is active. It does nothing once the root is gone or
            // the player object is lost.
            Action tick = () =>
            {
                if (root == null || me == null) return;
                // Split along the disc's own normal: the distance from the centre is measured
                // in the disc plane, the height above it along the normal.
                Vector3 rel = me.transform.position - centre;
                float h = Vector3.Dot(rel, up);
                Vector3 flat = rel - up * h;
                float f = flat.magnitude;
                // Outside the pen, too high or too low: move the player back inside.
                if (f > 2.8f || h > 11.0f || h < -3.0f)
                {
                    // The player goes back at no more than 2.4 m from the centre, under the 2.8 m
                    // trigger, so the next tick does not fire again at once. Height is clamped to
                    // 0.3–10 m. Example: f=5, h=0.5 → placed 2.4 m out along the same bearing at
                    // 0.5 m up.
                    Vector3 inward = f > 0.01f ? (flat / f) * Mathf.Min(f, 2.4f) : Vector3.zero;
                    me.Teleport(centre + inward + up * Mathf.Clamp(h, 0.3f, 10.0f), false);
                    clamps++;
                }
            };
            Action revert = () =>
            {
                if (root != null) UnityEngine.Object.Destroy(root);
                root = null;
                // The materials are not part of the root's hierarchy, so they are destroyed on their own.
                if (materials != null) foreach (Material m in materials) if (m != null) UnityEngine.Object.Destroy(m);
            };
            // On refusal or failure text already holds Timed's reason. The final lambda builds the
            // end summary from the counters the lambdas update.
            if (!Timed.Start("pl.jail", "jail", seconds, apply, tick, revert, out text, () => "walls " + walls + ", guard moved the player back " + clamps + " time(s)")) return false;

            // Whether the physics layers of the walker and the cage collide at all.
            int walkerLayer = me.gameObject.layer;
            // Root is set only by apply. When Timed does not run it at once, layer 0 is reported.
            int cageLayer = root != null ? root.layer : 0;
            string collides = "unknown";
            // If the two layers ignore each other, the walls stop nothing, and only the teleport
            // guard keeps the player in.
            try { collides = Physics.GetIgnoreLayerCollision(walkerLayer, cageLayer) ? "IGNORED (the cage cannot stop the walker by collision)" : "enabled"; }
            catch { }
            text += "; VISIBLE: pad + " + walls + " red wall segments + barrier tape (material '" + shader + "'); BLOCKING: wall colliders on layer " + cageLayer + " (walker layer " + walkerLayer + ", ground layer " + groundLayer + ", layer collision " + collides + ") + a guard that moves the player back inside radius " + F(Radius) + " m";
            Plugin.Logger?.LogInfo("pl.jail: " + text);
            return true;
        }
    }
}
