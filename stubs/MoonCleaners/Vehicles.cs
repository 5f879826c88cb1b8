// Stand-in for the game's vehicles (MoonCleaners.MoonPrototypeVehicle, MoonOwnedVehicle) and
// garages (MoonCleaners.MoonGarage).
using System;
using UnityEngine;

namespace MoonCleaners
{
    /// <summary>A player's vehicle record; the key in MoonWorld.ownedVehicles names it.</summary>
    public class MoonOwnedVehicle : Il2CppSystem.Object
    {
        public string owner { get; set; }
        public int vehicle { get; set; }
        public int garage { get; set; }
        public bool inWorld { get; set; }
        internal string Key;
        internal double HopperKg;
    }

    /// <summary>A garage building; vehicles are put away and brought out at its bay.</summary>
    public class MoonGarage : MonoBehaviour
    {
        internal const float BayDistance = 5f;

        public int Id { get; set; }

        /// <summary>The point on the ground in front of the garage.</summary>
        internal Vector3 BayPoint(MoonWorld world)
        {
            Vector3 centre = world.transform.position;
            Vector3 p = transform.position + transform.forward * BayDistance;
            return centre + MoonWalker.Up(p, centre) * MoonWorld.Radius;
        }
    }

    /// <summary>
    /// A vehicle out in the world. Its body Rigidbody carries velocity and spin; each Update adds
    /// gravity, ground contact, drag on the spin, driving, and keeps an upright vehicle level with
    /// the ground. It counts as flipped when its up is more than 70 degrees off the radial up.
    /// </summary>
    public class MoonPrototypeVehicle : MonoBehaviour
    {
        internal const float RideHeight = 0.6f;
        internal const float BaseMaximumSpeed = 8f;
        internal const float FlipDegrees = 70f;
        internal const float SpinDrag = 1.5f;
        internal const float TurnDegreesPerSecond = 60f;

        internal MoonWorld World;
        internal string Key;
        internal MoonWalker Driver;

        public Rigidbody body { get; set; }
        public float SpeedFactor { get; set; }
        public string DriverId { get; private set; }

        public bool IsDriven
        {
            get { return Driver != null; }
        }

        public float MaximumSpeed
        {
            get { return BaseMaximumSpeed * SpeedFactor; }
        }

        public float Speed
        {
            get { return body != null ? body.velocity.magnitude : 0f; }
        }

        public bool Flipped
        {
            get { return Tilt() > FlipDegrees; }
        }

        internal void Init(MoonWorld world, string key)
        {
            World = world;
            Key = key;
            SpeedFactor = 1f;
            DriverId = "";
        }

        internal float Tilt()
        {
            if (World == null) return 0f;
            Vector3 up = MoonWalker.Up(transform.position, World.transform.position);
            return Vector3.Angle(transform.up, up);
        }

        /// <summary>Sets the vehicle upright and at rest on the ground at a point.</summary>
        internal void PlaceAt(Vector3 point, Vector3 forward)
        {
            Vector3 centre = World.transform.position;
            Vector3 up = MoonWalker.Up(point, centre);
            transform.position = centre + up * (MoonWorld.Radius + RideHeight);
            transform.rotation = Quaternion.LookRotation(MoonWalker.Tangent(forward, up), up);
            if (body != null)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        internal Vector3 Seat()
        {
            return transform.position + transform.up * 0.8f;
        }

        internal bool Enter(MoonWalker walker)
        {
            if (Driver != null || walker == null) return false;
            Driver = walker;
            DriverId = MoonCrew.LocalPlayerId ?? "";
            walker.Riding = this;
            return true;
        }

        /// <summary>The driver steps out beside the vehicle.</summary>
        public bool Exit()
        {
            MoonWalker w = Driver;
            if (w == null) return false;
            Driver = null;
            DriverId = "";
            w.Riding = null;
            if (World != null)
            {
                Vector3 centre = World.transform.position;
                Vector3 side = transform.position + transform.right * 2.5f;
                w.transform.position = centre + MoonWalker.Up(side, centre) * (MoonWorld.Radius + MoonWalker.BodyHeight);
            }
            return true;
        }

        /// <summary>Turns the vehicle back onto its wheels where it stands.</summary>
        public bool FlipUpright()
        {
            if (World == null) return false;
            PlaceAt(transform.position, transform.forward);
            return true;
        }

        private void Update()
        {
            if (World == null || body == null) return;
            float dt = Time.deltaTime;
            Vector3 centre = World.transform.position;
            Vector3 pos = transform.position;
            Vector3 up = MoonWalker.Up(pos, centre);
            Vector3 v = body.velocity;
            Vector3 spin = body.angularVelocity;
            float ground = MoonWorld.Radius + RideHeight;
            float r = (pos - centre).magnitude;
            float radial = Vector3.Dot(v, up);
            // On the ground unless lifted clear of it or moving up fast: then the wheels hold it
            // to the surface (the moon is small, so driving would otherwise lift it off).
            bool grounded = r <= ground + 0.3f && radial <= 0.5f;
            bool flipped = Flipped;

            spin = spin * (float)Math.Exp(-SpinDrag * dt);
            float g = World.settings != null ? World.settings.gravity : 1.62f;
            if (!grounded) v = v - up * (g * dt);
            else
            {
                transform.position = centre + up * ground;
                v = v - up * radial;
                Vector3 flat = v - up * Vector3.Dot(v, up);
                if (flipped)
                {
                    // Resting on its roof or side.
                    spin = Vector3.zero;
                    v = v - flat + flat * (float)Math.Exp(-5f * dt);
                }
                else if (Driver != null)
                {
                    Vector2 m = Driver.movement;
                    Vector3 fwd = MoonWalker.Tangent(transform.forward, up);
                    if (Math.Abs(m.x) > 0.01f)
                    {
                        Quaternion turn = Quaternion.LookRotation(
                            MoonWalker.Tangent(fwd + Vector3.Cross(up, fwd) * (m.x * TurnDegreesPerSecond * dt * Mathf.Deg2Rad), up), up);
                        transform.rotation = turn;
                        fwd = MoonWalker.Tangent(transform.forward, up);
                    }
                    Vector3 target = fwd * (m.y * MaximumSpeed);
                    float k = 1f - (float)Math.Exp(-3f * dt);
                    v = v - flat + (flat + (target - flat) * k);
                }
                else v = v - flat + flat * (float)Math.Exp(-3f * dt);

                if (!flipped && spin.magnitude < 0.5f)
                {
                    spin = Vector3.zero;
                    transform.rotation = Quaternion.LookRotation(MoonWalker.Tangent(transform.forward, up), up);
                }
            }
            body.velocity = v;
            body.angularVelocity = spin;
        }
    }
}
