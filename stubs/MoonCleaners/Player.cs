// Stand-in for the game's player (MoonCleaners.MoonWalker), its suit and helmet lamp
// (MoonPrototypeEquipment, MoonHelmetLamp), the world settings asset (MoonSettings) and the
// camera rig that keeps Camera.main behind the player.
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonCleaners
{
    /// <summary>Walker physics settings; the walker reads them every frame.</summary>
    public class MoonSettings : ScriptableObject
    {
        public float gravity { get; set; }
        public float jumpHeight { get; set; }
    }

    /// <summary>The suit the player wears: its jetpack allocation.</summary>
    public class MoonPrototypeEquipment : MonoBehaviour
    {
        internal string SuitName;
        internal int JetpackBoosts;
    }

    /// <summary>
    /// The astronaut. Its position is the body centre, <see cref="BodyHeight"/> above the ground.
    /// Each Update first applies last frame's <see cref="movement"/> (so a change made after the
    /// game's own update still counts), then gravity, jump and jetpack, then reads the input into
    /// <see cref="movement"/> for the next frame. Input comes from the InputActions below.
    /// </summary>
    public class MoonWalker : MonoBehaviour
    {
        internal const float BaseSpeed = 4f;
        internal const float BodyHeight = 0.9f;
        internal const float BoostSeconds = 0.8f;
        internal const float BoostAcceleration = 6f;
        internal const float RefillSeconds = 1.5f;
        internal const float EnterDistance = 4f;

        private float _vertical;
        private bool _jumpWasHeld;
        private bool _interactWasHeld;
        private bool _ready;

        internal MoonPrototypeEquipment Equipment;

        public MoonWorld world { get; set; }
        public InputAction jump { get; set; }
        public InputAction moveForward { get; set; }
        public InputAction interact { get; set; }
        public Vector2 movement { get; set; }
        public float EquipmentSpeedMultiplier { get; set; }
        public int BoostsLeft { get; set; }
        public float boostUntil { get; set; }
        public float boostRefill { get; set; }
        public bool Thrusting { get; private set; }
        public bool Knocked { get; set; }
        public bool Passenger { get; private set; }
        public MoonPrototypeVehicle Riding { get; internal set; }

        public int JetpackBoosts
        {
            get { return Equipment != null ? Equipment.JetpackBoosts : 0; }
        }

        public bool Mounted
        {
            get { return Riding != null; }
        }

        private void Awake()
        {
            if (_ready) return;
            _ready = true;
            EquipmentSpeedMultiplier = 1f;
            jump = new InputAction();
            moveForward = new InputAction();
            interact = new InputAction();
        }

        public void Knock()
        {
            Knocked = true;
        }

        public void Recover()
        {
            Knocked = false;
        }

        /// <summary>Puts the player at a position at once (stepping out of a vehicle first).</summary>
        public void Teleport(Vector3 position, bool flag)
        {
            if (Riding != null) Riding.Exit();
            transform.position = position;
            _vertical = 0f;
        }

        private void Update()
        {
            if (world == null) return;
            float dt = Time.deltaTime;
            Vector3 centre = world.transform.position;
            if (Riding != null)
            {
                // The vehicle moves; the driver sits on it and steers it with its movement.
                transform.position = Riding.Seat();
                Orient(centre);
                ReadInput();
                if (Pressed(interact, ref _interactWasHeld)) Riding.Exit();
                return;
            }

            Vector3 pos = transform.position;
            Vector3 up = Up(pos, centre);
            Vector3 fwd = Tangent(transform.forward, up);
            Vector3 right = Vector3.Cross(up, fwd);
            if (!Knocked)
            {
                Vector2 m = movement;
                float speed = BaseSpeed * EquipmentSpeedMultiplier;
                pos = pos + (right * m.x + fwd * m.y) * (speed * dt);
            }

            float g = world.settings != null ? world.settings.gravity : 1.62f;
            float jh = world.settings != null ? world.settings.jumpHeight : 1.2f;
            float ground = MoonWorld.Radius + BodyHeight;
            float alt = (pos - centre).magnitude - ground;
            bool grounded = alt <= 0.001f && _vertical <= 0f;
            bool held = jump != null && jump.IsPressed();
            bool fresh = held && !_jumpWasHeld;
            _jumpWasHeld = held;
            float now = Time.time;
            if (grounded)
            {
                _vertical = 0f;
                Thrusting = false;
                if (fresh && !Knocked) _vertical = (float)Math.Sqrt(2.0 * Math.Max(0f, g) * Math.Max(0f, jh));
                if (BoostsLeft < JetpackBoosts)
                {
                    if (boostRefill <= 0f) boostRefill = RefillSeconds;
                    else
                    {
                        boostRefill -= dt;
                        if (boostRefill <= 0f)
                        {
                            BoostsLeft++;
                            boostRefill = BoostsLeft < JetpackBoosts ? RefillSeconds : 0f;
                        }
                    }
                }
            }
            else
            {
                if (fresh && !Knocked && BoostsLeft > 0 && now >= boostUntil)
                {
                    BoostsLeft--;
                    boostUntil = now + BoostSeconds;
                }
                Thrusting = held && now < boostUntil;
                _vertical += ((Thrusting ? BoostAcceleration : 0f) - g) * dt;
            }
            up = Up(pos, centre);
            pos = pos + up * (_vertical * dt);
            float r = (pos - centre).magnitude;
            if (r < ground)
            {
                pos = centre + Up(pos, centre) * ground;
                if (_vertical < 0f) _vertical = 0f;
            }
            transform.position = pos;
            Orient(centre);
            ReadInput();
            if (Pressed(interact, ref _interactWasHeld)) TryEnterVehicle();
        }

        private void ReadInput()
        {
            movement = new Vector2(0f, Axis(moveForward));
        }

        private void TryEnterVehicle()
        {
            var all = UnityEngine.Object.FindObjectsByType<MoonPrototypeVehicle>(FindObjectsSortMode.None);
            if (all == null) return;
            MoonPrototypeVehicle best = null;
            float bestD = EnterDistance;
            foreach (MoonPrototypeVehicle v in all)
            {
                if (v == null || v.IsDriven || v.Flipped) continue;
                float d = Vector3.Distance(v.transform.position, transform.position);
                if (d <= bestD) { bestD = d; best = v; }
            }
            if (best != null) best.Enter(this);
        }

        private void Orient(Vector3 centre)
        {
            Vector3 up = Up(transform.position, centre);
            Vector3 fwd = Riding != null ? Tangent(Riding.transform.forward, up) : Tangent(transform.forward, up);
            transform.rotation = Quaternion.LookRotation(fwd, up);
        }

        private static float Axis(InputAction a)
        {
            return a != null && a.IsPressed() ? 1f : 0f;
        }

        private static bool Pressed(InputAction a, ref bool was)
        {
            bool held = a != null && a.IsPressed();
            bool fresh = held && !was;
            was = held;
            return fresh;
        }

        internal static Vector3 Up(Vector3 pos, Vector3 centre)
        {
            Vector3 d = pos - centre;
            float m = d.magnitude;
            return m > 1e-6f ? d / m : Vector3.up;
        }

        /// <summary>A direction laid flat on the ground plane (any tangent if it points straight up).</summary>
        internal static Vector3 Tangent(Vector3 dir, Vector3 up)
        {
            Vector3 t = Vector3.ProjectOnPlane(dir, up);
            if (t.sqrMagnitude < 1e-6f) t = Vector3.ProjectOnPlane(Math.Abs(up.y) < 0.9f ? Vector3.up : Vector3.right, up);
            return t.normalized;
        }
    }

    /// <summary>The helmet lamp: a point light on the player.</summary>
    public class MoonHelmetLamp : MonoBehaviour
    {
        private bool _on;

        internal Light Lamp;

        public MoonWalker walker { get; set; }

        public bool On
        {
            get { return _on; }
            set
            {
                _on = value;
                if (Lamp != null) Lamp.enabled = value;
            }
        }
    }

    /// <summary>Keeps the main camera behind and above the player, looking at the ground ahead.</summary>
    internal class MoonCameraRig : MonoBehaviour
    {
        internal const float Behind = 4f;
        internal const float Height = 3f;
        internal const float LookAhead = 4f;

        internal MoonWalker Target;

        private void LateUpdate()
        {
            Place();
        }

        internal void Place()
        {
            if (Target == null || Target.world == null) return;
            Vector3 centre = Target.world.transform.position;
            Vector3 pos = Target.transform.position;
            Vector3 up = MoonWalker.Up(pos, centre);
            Vector3 fwd = MoonWalker.Tangent(Target.transform.forward, up);
            Vector3 feet = centre + up * MoonWorld.Radius;
            Vector3 cam = feet - fwd * Behind + up * Height;
            Vector3 aheadDir = MoonWalker.Up(feet + fwd * LookAhead, centre);
            Vector3 look = centre + aheadDir * MoonWorld.Radius;
            transform.position = cam;
            transform.rotation = Quaternion.LookRotation((look - cam).normalized, up);
        }
    }
}
