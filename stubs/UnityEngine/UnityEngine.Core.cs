// Stand-in for UnityEngine's core module (the engine's object model and player loop, not a renderer):
// Object / Component / Behaviour / MonoBehaviour / GameObject / Transform / ScriptableObject, Resources,
// Application, Time, and Engine.Frame(), which the host calls once per frame.
// Objects live in scenes; AddComponent calls Awake then OnEnable; each frame calls Start once, then Update and
// LateUpdate on enabled components of active objects (private methods found by name, as Unity does); Destroy calls
// OnDisable/OnDestroy and the object then compares equal to null.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        // HideInHierarchy | DontSaveInEditor | NotEditable | DontSaveInBuild | DontUnloadUnusedAsset
        HideAndDontSave = 61,
    }

    public enum PrimitiveType
    {
        Cylinder = 2,
        Cube = 3,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
    }

    /// <summary>Base of every engine object. A destroyed object compares equal to null, and reading its
    /// engine state throws.</summary>
    public class Object : Il2CppObjectBase
    {
        private static int s_nextInstanceId;
        private readonly int _instanceId;
        private string _name = "";

        protected Object() : base(IntPtr.Zero)
        {
            _instanceId = System.Threading.Interlocked.Increment(ref s_nextInstanceId);
        }

        public Object(IntPtr pointer) : base(pointer)
        {
            _instanceId = System.Threading.Interlocked.Increment(ref s_nextInstanceId);
        }

        /// <summary>Set once the object is gone; from then on it is "null".</summary>
        internal bool Destroyed;
        /// <summary>Set while OnDisable/OnDestroy run for it, so a second Destroy does nothing.</summary>
        internal bool Dying;

        public string name
        {
            get { ThrowIfDestroyed(); return NameCore; }
            set { ThrowIfDestroyed(); NameCore = value ?? ""; }
        }

        internal virtual string NameCore
        {
            get => _name;
            set => _name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        internal void ThrowIfDestroyed()
        {
            if (Destroyed)
                throw new NullReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (Object o in Engine.LiveObjects())
                if (o is T t && Engine.IsFindable(o)) return t;
            return null;
        }

        public static Il2CppArrayBase<T> FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Engine.LiveObjects())
                if (o is T t && Engine.IsFindable(o)) found.Add(t);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        public static void Destroy(Object obj) => Engine.Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            if (target == null) return;
            GameObject go = target as GameObject ?? (target as Component)?.Owner;
            if (go == null) return; // assets are not in a scene
            if (go.transform.ParentTransform != null)
            {
                Engine.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            SceneManager.MoveToDontDestroyOnLoad(go);
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.Destroyed;
            bool yNull = (object)y == null || y.Destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other == null) return this == null;
            return other is Object o && this == o;
        }

        public override int GetHashCode() => _instanceId;

        public override string ToString() => Destroyed ? "null" : NameCore + " (" + GetType().FullName + ")";
    }

    /// <summary>Something attached to a GameObject. Created only by GameObject.AddComponent.</summary>
    public class Component : Object
    {
        protected Component() { }

        public Component(IntPtr pointer) : base(pointer) { }

        internal GameObject Owner;

        internal override string NameCore
        {
            get => Owner != null ? Owner.NameCore : base.NameCore;
            set { if (Owner != null) Owner.NameCore = value; else base.NameCore = value; }
        }

        public GameObject gameObject
        {
            get { ThrowIfDestroyed(); return Owner; }
        }

        public Transform transform
        {
            get { ThrowIfDestroyed(); return Owner?.transform; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component =>
            gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>A component that can be switched on and off.</summary>
    public class Behaviour : Component
    {
        private bool _enabled = true;

        protected Behaviour() { }

        public Behaviour(IntPtr pointer) : base(pointer) { }

        internal bool EnabledRaw => _enabled;

        /// <summary>Switching a MonoBehaviour on an active object calls its OnEnable / OnDisable.</summary>
        public bool enabled
        {
            get { ThrowIfDestroyed(); return _enabled; }
            set
            {
                ThrowIfDestroyed();
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb) Engine.Refresh(mb);
            }
        }

        public bool isActiveAndEnabled => !Destroyed && _enabled && Owner != null && Owner.activeInHierarchy;
    }

    /// <summary>Base of scripts. The engine calls the script's own (usually private) Awake, OnEnable, Start,
    /// Update, LateUpdate, OnDisable and OnDestroy methods, found by name; this class declares none of them.</summary>
    public class MonoBehaviour : Behaviour
    {
        protected MonoBehaviour() { }

        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        internal bool Awoken;
        internal bool Started;
        /// <summary>True between OnEnable and OnDisable.</summary>
        internal bool Running;

        public bool didAwake => Awoken;

        public bool didStart => Started;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal SceneData SceneData;
        private readonly Transform _transform;
        private bool _activeSelf = true;
        private int _layer;
        private string _tag = "Untagged";

        /// <summary>A new active root object, with its Transform, in the active scene.</summary>
        public GameObject(string name)
        {
            NameCore = name ?? "";
            _transform = new Transform { Owner = this };
            Components.Add(_transform);
            Engine.Register(this);
            Engine.Register(_transform);
            SceneManager.PlaceNewRoot(this);
        }

        public Transform transform
        {
            get { ThrowIfDestroyed(); return _transform; }
        }

        public int layer
        {
            get { ThrowIfDestroyed(); return _layer; }
            set
            {
                ThrowIfDestroyed();
                if (value < 0 || value > 31) { Engine.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]"); return; }
                _layer = value;
            }
        }

        public string tag
        {
            get { ThrowIfDestroyed(); return _tag; }
            set { ThrowIfDestroyed(); _tag = value ?? "Untagged"; }
        }

        public bool activeSelf
        {
            get { ThrowIfDestroyed(); return _activeSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                ThrowIfDestroyed();
                for (Transform t = _transform; t != null; t = t.ParentTransform)
                    if (!t.Owner._activeSelf) return false;
                return true;
            }
        }

        public Scene scene
        {
            get { ThrowIfDestroyed(); return new Scene(SceneData); }
        }

        public void SetActive(bool value)
        {
            ThrowIfDestroyed();
            if (_activeSelf == value) return;
            _activeSelf = value;
            Engine.RefreshTree(this);
        }

        public int GetComponentCount()
        {
            ThrowIfDestroyed();
            return Components.Count;
        }

        public T AddComponent<T>() where T : Component
        {
            ThrowIfDestroyed();
            return (T)Engine.AddComponent(this, typeof(T));
        }

        public T GetComponent<T>()
        {
            ThrowIfDestroyed();
            foreach (Component c in Components)
                if (c is T t) return t;
            return default;
        }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            ThrowIfDestroyed();
            var found = new List<T>();
            Collect(_transform, includeInactive, found);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !t.Owner.activeInHierarchy) return;
            foreach (Component c in t.Owner.Components)
                if (c is T tc) found.Add(tc);
            foreach (Transform child in t.Children)
                Collect(child, includeInactive, found);
        }

        /// <summary>A named primitive with a renderer (default material) and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var renderer = (Renderer)Engine.AddComponent(go, typeof(Renderer));
            renderer.sharedMaterial = Material.Default;
            Engine.AddComponent(go, typeof(Collider));
            return go;
        }
    }

    /// <summary>Position, rotation and scale, relative to the parent. World values are composed up the
    /// hierarchy.</summary>
    public class Transform : Component
    {
        internal Transform() { }

        internal Transform ParentTransform;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = new Vector3(1f, 1f, 1f);

        public Vector3 localPosition
        {
            get { ThrowIfDestroyed(); return _localPosition; }
            set { ThrowIfDestroyed(); _localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { ThrowIfDestroyed(); return _localRotation; }
            set { ThrowIfDestroyed(); _localRotation = Quaternion.Normalized(value); }
        }

        public Vector3 localScale
        {
            get { ThrowIfDestroyed(); return _localScale; }
            set { ThrowIfDestroyed(); _localScale = value; }
        }

        public Vector3 position
        {
            get { ThrowIfDestroyed(); return ParentTransform == null ? _localPosition : ParentTransform.LocalToWorld(_localPosition); }
            set { ThrowIfDestroyed(); _localPosition = ParentTransform == null ? value : ParentTransform.WorldToLocal(value); }
        }

        public Quaternion rotation
        {
            get { ThrowIfDestroyed(); return ParentTransform == null ? _localRotation : ParentTransform.rotation * _localRotation; }
            set
            {
                ThrowIfDestroyed();
                _localRotation = Quaternion.Normalized(ParentTransform == null ? value : Quaternion.Inverse(ParentTransform.rotation) * value);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 right => rotation * Vector3.right;

        public Transform parent
        {
            get { ThrowIfDestroyed(); return ParentTransform; }
            set => SetParent(value, true);
        }

        public int childCount
        {
            get { ThrowIfDestroyed(); return Children.Count; }
        }

        /// <summary>Moves this object under <paramref name="parent"/> (null: to the root of its scene). With
        /// worldPositionStays the world position, rotation and scale are kept; otherwise the local ones.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            ThrowIfDestroyed();
            if (parent != null) parent.ThrowIfDestroyed();
            if (parent == ParentTransform) return;
            for (Transform p = parent; p != null; p = p.ParentTransform)
            {
                if (p == this)
                {
                    Engine.LogError("Cannot make '" + NameCore + "' a child of itself or of one of its children.");
                    return;
                }
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = LossyScale();

            if (ParentTransform != null) ParentTransform.Children.Remove(this);
            else SceneManager.RemoveRoot(Owner);
            ParentTransform = parent;
            if (parent != null)
            {
                parent.Children.Add(this);
                SceneManager.SetSceneOfTree(Owner, parent.Owner.SceneData);
            }
            else SceneManager.AddRoot(Owner, Owner.SceneData);

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 ps = parent != null ? parent.LossyScale() : new Vector3(1f, 1f, 1f);
                _localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
            }
            Engine.RefreshTree(Owner);
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        internal Vector3 LossyScale()
        {
            Vector3 s = _localScale;
            for (Transform p = ParentTransform; p != null; p = p.ParentTransform)
                s = Vector3.Scale(s, p._localScale);
            return s;
        }

        /// <summary>A point in this transform's local space, in world space.</summary>
        internal Vector3 LocalToWorld(Vector3 p)
        {
            for (Transform t = this; t != null; t = t.ParentTransform)
                p = t._localRotation * Vector3.Scale(t._localScale, p) + t._localPosition;
            return p;
        }

        /// <summary>A world point, in this transform's local space.</summary>
        internal Vector3 WorldToLocal(Vector3 p)
        {
            if (ParentTransform != null) p = ParentTransform.WorldToLocal(p);
            Vector3 q = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(Div(q.x, _localScale.x), Div(q.y, _localScale.y), Div(q.z, _localScale.z));
        }
    }

    /// <summary>A data asset, not in any scene. Created with CreateInstance (Awake and OnEnable are called).</summary>
    public class ScriptableObject : Object
    {
        protected ScriptableObject() { }

        public ScriptableObject(IntPtr pointer) : base(pointer) { }

        /// <summary>True between OnEnable and OnDisable.</summary>
        internal bool Running;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)Engine.CreateScriptableObject(typeof(T));
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Engine.LiveObjects())
                if (o is T t) found.Add(t);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }
    }

    public static class Application
    {
        private static bool s_quitRequested;

        /// <summary>The game's build version.</summary>
        public static string version => "1.0";

        /// <summary>Always true in a player.</summary>
        public static bool isPlaying => true;

        /// <summary>True while SceneManager.LoadScene is unloading the previous scene and making the new one.</summary>
        public static bool isLoadingLevel { get; internal set; }

        public static Il2CppSystem.Action quitting { get; set; }

        /// <summary>Fires <see cref="quitting"/> (once).</summary>
        public static void Quit()
        {
            if (s_quitRequested) return;
            s_quitRequested = true;
            Engine.Invoke("Application.quitting", () => quitting?.Invoke());
        }
    }

    /// <summary>Frame time from a real clock. Time.time advances by the scaled frame delta.</summary>
    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        // The longest frame delta the engine accepts (Unity's default maximumDeltaTime).
        private const double MaximumDeltaTime = 1.0 / 3.0;
        private static double s_lastFrameAt = -1;
        private static double s_time;
        private static double s_unscaledTime;
        private static float s_timeScale = 1f;

        /// <summary>Real seconds since the engine started, read live (not per frame).</summary>
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;

        public static int frameCount { get; private set; }

        /// <summary>Scaled seconds at the start of this frame.</summary>
        public static float time => (float)s_time;

        /// <summary>Real seconds at the start of this frame.</summary>
        public static float unscaledTime => (float)s_unscaledTime;

        /// <summary>Scaled seconds the last frame took (capped at 1/3 s before scaling).</summary>
        public static float deltaTime { get; private set; }

        public static float timeScale
        {
            get => s_timeScale;
            set
            {
                if (!(value >= 0f && value <= 100f)) { Engine.LogError("Time.timeScale is out of range. The value must be between 0 and 100."); return; }
                s_timeScale = value;
            }
        }

        internal static void Advance()
        {
            double now = s_clock.Elapsed.TotalSeconds;
            double real = s_lastFrameAt < 0 ? 0 : now - s_lastFrameAt;
            s_lastFrameAt = now;
            double delta = Math.Min(real, MaximumDeltaTime) * s_timeScale;
            deltaTime = (float)delta;
            s_time += delta;
            s_unscaledTime = now;
            frameCount++;
        }
    }

    /// <summary>The player loop. The host calls <see cref="Frame"/> once per frame, on its main thread.</summary>
    public static class Engine
    {
        // Live objects in creation order (the instance id increases).
        private static readonly SortedDictionary<int, Object> s_live = new SortedDictionary<int, Object>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static readonly object s_logGate = new object();
        private static bool s_inFrame;

        /// <summary>One frame: advance Time; Start (once) then Update on enabled scripts of active objects; move
        /// Rigidbodies; LateUpdate; then the render pipeline's begin/endCameraRendering around each enabled camera.
        /// An exception in a script is logged and the frame goes on.</summary>
        public static void Frame()
        {
            if (s_inFrame) throw new InvalidOperationException("Engine.Frame() called from inside a frame");
            s_inFrame = true;
            try
            {
                Time.Advance();
                List<Object> objects = LiveObjects();
                foreach (Object o in objects)
                {
                    if (o is MonoBehaviour mb && !mb.Destroyed && mb.Running && !mb.Started)
                    {
                        mb.Started = true;
                        Send(mb, "Start");
                    }
                }
                foreach (Object o in objects)
                    if (o is MonoBehaviour mb && !mb.Destroyed && mb.Running && mb.Started) Send(mb, "Update");
                float dt = Time.deltaTime;
                foreach (Object o in objects)
                    if (o is Rigidbody rb && !rb.Destroyed && rb.Owner.activeInHierarchy) rb.Step(dt);
                foreach (Object o in objects)
                    if (o is MonoBehaviour mb && !mb.Destroyed && mb.Running && mb.Started) Send(mb, "LateUpdate");
                foreach (Object o in LiveObjects())
                    if (o is Camera cam && cam.isActiveAndEnabled) RenderPipelineManager.RenderCamera(cam);
            }
            finally
            {
                s_inFrame = false;
            }
        }

        // ---- registry ----

        internal static void Register(Object o)
        {
            s_live[o.GetInstanceID()] = o;
        }

        internal static List<Object> LiveObjects() => new List<Object>(s_live.Values);

        /// <summary>What Find*ByType returns: scene objects on active GameObjects (disabled components
        /// included), and assets.</summary>
        internal static bool IsFindable(Object o)
        {
            if (o is GameObject go) return go.activeInHierarchy;
            if (o is Component c) return c.Owner != null && c.Owner.activeInHierarchy;
            return true;
        }

        // ---- creation ----

        /// <summary>Types defined outside the engine that have a public (IntPtr) constructor are injected
        /// types: IL2CPP can create them only once ClassInjector has registered them.</summary>
        private static bool CanCreate(Type t)
        {
            if (t.IsAbstract || t.IsGenericTypeDefinition)
            {
                LogError("Cannot create an instance of the abstract or open type " + t.FullName);
                return false;
            }
            if (t.Assembly != typeof(Object).Assembly && t.GetConstructor(new[] { typeof(IntPtr) }) != null && !ClassInjector.IsRegistered(t))
            {
                LogError("Cannot create " + t.FullName + ": the type is not registered in IL2CPP (ClassInjector.RegisterTypeInIl2Cpp)");
                return false;
            }
            return true;
        }

        private static Object Construct(Type t)
        {
            try
            {
                ConstructorInfo withPointer = t.GetConstructor(new[] { typeof(IntPtr) });
                if (withPointer != null) return (Object)withPointer.Invoke(new object[] { IntPtr.Zero });
                return (Object)Activator.CreateInstance(t, nonPublic: true);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
                return null;
            }
            catch (Exception e)
            {
                LogException(e);
                return null;
            }
        }

        /// <summary>Creates the component (null, logged, if it cannot be), then Awake and OnEnable if the object
        /// is active.</summary>
        internal static Component AddComponent(GameObject go, Type t)
        {
            if (typeof(Transform).IsAssignableFrom(t))
            {
                LogError("Cannot add a Transform: every GameObject has exactly one");
                return null;
            }
            if (!CanCreate(t)) return null;
            var c = (Component)Construct(t);
            if (c == null) return null;
            c.Owner = go;
            go.Components.Add(c);
            Register(c);
            if (c is MonoBehaviour mb) Refresh(mb);
            return c;
        }

        internal static ScriptableObject CreateScriptableObject(Type t)
        {
            if (!CanCreate(t)) return null;
            var so = (ScriptableObject)Construct(t);
            if (so == null) return null;
            Register(so);
            Send(so, "Awake");
            if (!so.Destroyed && !so.Dying)
            {
                so.Running = true;
                Send(so, "OnEnable");
            }
            return so;
        }

        // ---- activation ----

        /// <summary>Brings a script's Awake / OnEnable / OnDisable state in line with its enabled flag and its
        /// object's activity.</summary>
        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb.Destroyed || mb.Dying || mb.Owner == null || mb.Owner.Dying) return;
            if (!mb.Awoken)
            {
                if (!mb.Owner.activeInHierarchy) return;
                mb.Awoken = true;
                Send(mb, "Awake");
                if (mb.Destroyed || mb.Dying) return;
            }
            bool run = mb.EnabledRaw && mb.Owner.activeInHierarchy;
            if (run == mb.Running) return;
            mb.Running = run;
            Send(mb, run ? "OnEnable" : "OnDisable");
        }

        internal static void RefreshTree(GameObject go)
        {
            if (go.Destroyed || go.Dying) return;
            foreach (Component c in go.Components.ToArray())
                if (c is MonoBehaviour mb) Refresh(mb);
            foreach (Transform child in go.transform.Children.ToArray())
                RefreshTree(child.Owner);
        }

        // ---- destruction ----

        internal static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.Destroyed || obj.Dying) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    c.Dying = true;
                    if (c is MonoBehaviour mb)
                    {
                        if (mb.Running) { mb.Running = false; Send(mb, "OnDisable"); }
                        if (mb.Awoken) Send(mb, "OnDestroy");
                    }
                    c.Owner?.Components.Remove(c);
                    Forget(c);
                    break;
                case ScriptableObject so:
                    so.Dying = true;
                    if (so.Running) { so.Running = false; Send(so, "OnDisable"); }
                    Send(so, "OnDestroy");
                    Forget(so);
                    break;
                default:
                    Forget(obj);
                    break;
            }
        }

        /// <summary>OnDisable for every running script of the tree, then OnDestroy for every awoken one; then
        /// the tree leaves its parent or scene and is gone.</summary>
        internal static void DestroyGameObject(GameObject root)
        {
            var tree = new List<GameObject>();
            Gather(root.transform, tree);
            foreach (GameObject g in tree) g.Dying = true;
            foreach (GameObject g in tree)
                foreach (Component c in g.Components.ToArray())
                    if (c is MonoBehaviour mb && mb.Running) { mb.Running = false; Send(mb, "OnDisable"); }
            foreach (GameObject g in tree)
                foreach (Component c in g.Components.ToArray())
                    if (c is MonoBehaviour mb && mb.Awoken && !mb.Destroyed) { mb.Dying = true; Send(mb, "OnDestroy"); }
            Transform rt = root.transform;
            if (rt.ParentTransform != null) rt.ParentTransform.Children.Remove(rt);
            else SceneManager.RemoveRoot(root);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.Components) Forget(c);
                Forget(g);
            }
        }

        private static void Gather(Transform t, List<GameObject> into)
        {
            into.Add(t.Owner);
            foreach (Transform child in t.Children) Gather(child, into);
        }

        private static void Forget(Object o)
        {
            o.Destroyed = true;
            s_live.Remove(o.GetInstanceID());
        }

        // ---- messages ----

        /// <summary>Calls the parameterless instance method of that name, public or not, declared on the
        /// object's type or a base type. Lookups are cached per type. An exception is logged.</summary>
        internal static void Send(Object target, string message)
        {
            MethodInfo m = FindMessage(target.GetType(), message);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (!s_messages.TryGetValue(type, out Dictionary<string, MethodInfo> byName))
            {
                byName = new Dictionary<string, MethodInfo>();
                s_messages.Add(type, byName);
            }
            if (byName.TryGetValue(message, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            byName.Add(message, found);
            return found;
        }

        /// <summary>Runs an engine callback (an event's handlers); an exception is logged, not thrown.</summary>
        internal static void Invoke(string what, Action call)
        {
            try { call(); }
            catch (Exception e) { LogError(what + " handler threw: " + e); }
        }

        // ---- the engine's own log, in the loader's console format ----

        internal static void LogError(string text) => Log("Error", text);

        internal static void LogWarning(string text) => Log("Warning", text);

        internal static void LogException(Exception e) => Log("Error", e.ToString());

        private static void Log(string level, string text)
        {
            string line = "[" + level.PadRight(7) + ":" + "Unity".PadLeft(10) + "] " + text;
            lock (s_logGate) Console.Out.WriteLine(line);
        }
    }
}
