// Stand-in for UnityEngine.SceneManagement (scenes, SceneManager and its events) and UnityEngine.Events (the
// UnityAction delegate wrappers, classes converted from System delegates as in an interop assembly).
// LoadScene works synchronously, in single mode: the previous scene's objects are destroyed, sceneUnloaded fires,
// the new empty scene becomes active, then sceneLoaded and activeSceneChanged fire. DontDestroyOnLoad moves a root
// object into the "DontDestroyOnLoad" scene, which is never unloaded.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
    }

    /// <summary>The engine-side record of one scene.</summary>
    internal sealed class SceneData
    {
        internal SceneData(string name, int buildIndex)
        {
            Name = name;
            BuildIndex = buildIndex;
            Loaded = true;
        }

        internal readonly string Name;
        internal readonly int BuildIndex;
        internal bool Loaded;
        internal readonly List<GameObject> Roots = new List<GameObject>();
    }

    /// <summary>A handle to a scene. default(Scene) is no scene: no name, not loaded.</summary>
    public struct Scene
    {
        private readonly SceneData _data;

        internal Scene(SceneData data)
        {
            _data = data;
        }

        public string name => _data?.Name;

        /// <summary>The scene's index in the build (the order scenes were first loaded), -1 for the
        /// DontDestroyOnLoad scene.</summary>
        public int buildIndex => _data?.BuildIndex ?? -1;

        public bool isLoaded => _data != null && _data.Loaded;

        public int rootCount => _data != null && _data.Loaded ? _data.Roots.Count : 0;

        public Il2CppReferenceArray<GameObject> GetRootGameObjects()
        {
            if (_data == null) throw new System.ArgumentException("The scene is invalid.");
            if (!_data.Loaded) throw new System.ArgumentException("The scene is not loaded.");
            return new Il2CppReferenceArray<GameObject>(_data.Roots.ToArray());
        }
    }

    public static class SceneManager
    {
        private static readonly List<SceneData> s_loaded = new List<SceneData>();
        private static readonly Dictionary<string, int> s_buildIndex = new Dictionary<string, int>();
        private static SceneData s_active;
        private static SceneData s_dontDestroyOnLoad;

        public static UnityAction<Scene, LoadSceneMode> sceneLoaded { get; set; }

        public static UnityAction<Scene> sceneUnloaded { get; set; }

        public static UnityAction<Scene, Scene> activeSceneChanged { get; set; }

        /// <summary>The scene new objects go into (default(Scene) before any scene was loaded).</summary>
        public static Scene GetActiveScene() => new Scene(s_active);

        /// <summary>Loaded scenes, not counting the DontDestroyOnLoad scene.</summary>
        public static int sceneCount => s_loaded.Count;

        public static int loadedSceneCount
        {
            get
            {
                int n = 0;
                foreach (SceneData s in s_loaded) if (s.Loaded) n++;
                return n;
            }
        }

        /// <summary>Loads an empty scene of that name in place of every loaded scene.</summary>
        public static void LoadScene(string sceneName)
        {
            if (string.IsNullOrEmpty(sceneName))
            {
                Engine.LogError("Cannot load scene: invalid scene name (empty string)");
                return;
            }
            Scene previous = new Scene(s_active);
            if (!s_buildIndex.TryGetValue(sceneName, out int index))
            {
                index = s_buildIndex.Count;
                s_buildIndex.Add(sceneName, index);
            }
            // Objects made while the old scenes go away (by OnDisable, OnDestroy or sceneUnloaded handlers) end up
            // in the new scene.
            var incoming = new SceneData(sceneName, index);
            var unloaded = new List<SceneData>(s_loaded);
            Application.isLoadingLevel = true;
            try
            {
                foreach (SceneData s in unloaded)
                {
                    foreach (GameObject root in s.Roots.ToArray())
                        if (!root.Destroyed) Engine.DestroyGameObject(root);
                    foreach (GameObject left in s.Roots.ToArray())
                        AddRoot(left, incoming);
                    s.Roots.Clear();
                    s.Loaded = false;
                    s_loaded.Remove(s);
                }
                s_active = incoming;
                s_loaded.Add(incoming);
                foreach (SceneData s in unloaded)
                {
                    UnityAction<Scene> handlers = sceneUnloaded;
                    Engine.Invoke("SceneManager.sceneUnloaded", () => handlers?.Invoke(new Scene(s)));
                }
            }
            finally
            {
                Application.isLoadingLevel = false;
            }
            Scene now = new Scene(s_active);
            UnityAction<Scene, LoadSceneMode> onLoaded = sceneLoaded;
            Engine.Invoke("SceneManager.sceneLoaded", () => onLoaded?.Invoke(now, LoadSceneMode.Single));
            UnityAction<Scene, Scene> onChanged = activeSceneChanged;
            Engine.Invoke("SceneManager.activeSceneChanged", () => onChanged?.Invoke(previous, now));
        }

        // ---- engine side ----

        /// <summary>A new root object goes into the active scene (an unnamed one is made if none is loaded).</summary>
        internal static void PlaceNewRoot(GameObject go)
        {
            if (s_active == null)
            {
                s_active = new SceneData("", -1);
                s_loaded.Add(s_active);
            }
            AddRoot(go, s_active);
        }

        internal static void AddRoot(GameObject go, SceneData scene)
        {
            SetSceneOfTree(go, scene);
            if (scene != null && !scene.Roots.Contains(go)) scene.Roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            go.SceneData?.Roots.Remove(go);
        }

        internal static void SetSceneOfTree(GameObject go, SceneData scene)
        {
            go.SceneData = scene;
            foreach (Transform child in go.transform.Children) SetSceneOfTree(child.Owner, scene);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject go)
        {
            if (s_dontDestroyOnLoad == null) s_dontDestroyOnLoad = new SceneData("DontDestroyOnLoad", -1);
            if (go.SceneData == s_dontDestroyOnLoad) return;
            RemoveRoot(go);
            AddRoot(go, s_dontDestroyOnLoad);
        }
    }
}

namespace UnityEngine.Events
{
    public sealed class UnityAction<T0> : Il2CppSystem.Delegate
    {
        private UnityAction() { }

        public void Invoke(T0 arg0) => ((System.Action<T0>)Managed).Invoke(arg0);

        public static implicit operator UnityAction<T0>(System.Action<T0> d) => Wrap<UnityAction<T0>>(d);

        public static UnityAction<T0> operator +(UnityAction<T0> a, UnityAction<T0> b) => Combine(a, b);

        public static UnityAction<T0> operator -(UnityAction<T0> a, UnityAction<T0> b) => Remove(a, b);
    }

    public sealed class UnityAction<T0, T1> : Il2CppSystem.Delegate
    {
        private UnityAction() { }

        public void Invoke(T0 arg0, T1 arg1) => ((System.Action<T0, T1>)Managed).Invoke(arg0, arg1);

        public static implicit operator UnityAction<T0, T1>(System.Action<T0, T1> d) => Wrap<UnityAction<T0, T1>>(d);

        public static UnityAction<T0, T1> operator +(UnityAction<T0, T1> a, UnityAction<T0, T1> b) => Combine(a, b);

        public static UnityAction<T0, T1> operator -(UnityAction<T0, T1> a, UnityAction<T0, T1> b) => Remove(a, b);
    }
}
