// Stand-in for UnityEngine's built-in components and their modules: Camera, Light, Rigidbody (PhysicsModule),
// Collider, Renderer, Material, Shader, Physics, RaycastHit and RenderSettings. No colliders are simulated:
// Physics.Raycast finds nothing, and a Rigidbody only turns its velocities into motion of its transform.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType
    {
        Directional = 1,
        Point = 2,
    }

    public enum ForceMode
    {
        VelocityChange = 2,
    }

    public enum FogMode
    {
        Exponential = 2,
        ExponentialSquared = 3,
    }

    public sealed class Camera : Behaviour
    {
        internal Camera() { }

        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Object o in Engine.LiveObjects())
                    if (o is Camera c && c.isActiveAndEnabled && c.Owner.tag == "MainCamera") return c;
                return null;
            }
        }
    }

    public sealed class Light : Behaviour
    {
        internal Light() { }

        public LightType type { get; set; } = LightType.Point;
    }

    /// <summary>A body moved by the engine each frame: position by velocity, rotation by angular velocity (rad/s,
    /// world axes). No gravity is applied and nothing collides.</summary>
    public sealed class Rigidbody : Component
    {
        // Unity's defaults: a little angular drag, spin capped at 7 rad/s.
        private const float AngularDrag = 0.05f;
        private const float MaxAngularVelocity = 7f;

        internal Rigidbody() { }

        public Vector3 velocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        /// <summary>VelocityChange (the mode the callers use) adds to the velocity directly.</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            ThrowIfDestroyed();
            velocity += force;
        }

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            ThrowIfDestroyed();
            angularVelocity = ClampSpin(angularVelocity + torque);
        }

        private static Vector3 ClampSpin(Vector3 w)
        {
            float m = w.magnitude;
            return m > MaxAngularVelocity ? w * (MaxAngularVelocity / m) : w;
        }

        internal void Step(float dt)
        {
            // A paused frame (timeScale 0) is no physics step.
            if (dt <= 0f) return;
            Vector3 w = ClampSpin(angularVelocity) * Math.Max(0f, 1f - AngularDrag * dt);
            angularVelocity = w;

            Transform t = Owner.transform;
            t.position = t.position + velocity * dt;
            float spin = w.magnitude;
            if (spin > 1e-6f)
                t.rotation = Quaternion.AngleAxis(spin * dt * (180f / Mathf.PI), w / spin) * t.rotation;
        }
    }

    public sealed class Collider : Component
    {
        internal Collider() { }
    }

    public sealed class Renderer : Component
    {
        internal Renderer() { }

        public Material sharedMaterial { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;
    }

    public sealed class Material : Object
    {
        private static Material s_default;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a shader");
            Engine.Register(this);
        }

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        /// <summary>The material new primitives get.</summary>
        internal static Material Default
        {
            get
            {
                if (s_default == null)
                {
                    s_default = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                    s_default.NameCore = "Default-Material";
                }
                return s_default;
            }
        }
    }

    public sealed class Shader : Object
    {
        // The shaders this game's build contains.
        private static readonly string[] s_builtIn =
        {
            "Universal Render Pipeline/Lit", "Universal Render Pipeline/Unlit", "Sprites/Default", "Hidden/Internal-Colored",
        };

        private Shader(string shaderName)
        {
            NameCore = shaderName;
            Engine.Register(this);
        }

        /// <summary>The shader of that name, or null if the build has none.</summary>
        public static Shader Find(string name)
        {
            if (Array.IndexOf(s_builtIn, name) < 0) return null;
            foreach (Object o in Engine.LiveObjects())
                if (o is Shader s && s.NameCore == name) return s;
            return new Shader(name);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }

        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>No colliders are simulated: nothing is hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }

        /// <summary>No layer pair is set to ignore the other.</summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31)
                throw new ArgumentException("Layer numbers must be between 0 and 31");
            return false;
        }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }

        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);

        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;

        public static float fogDensity { get; set; } = 0.01f;
    }
}
