using System;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace ZenraNo.MoonSweepers
{
    /// <summary>
    /// Scene-lifecycle recording: scene loads, unloads, active-scene changes and application quit,
    /// plus snapshots at known plugin points.
    ///
    /// Everything here is edge-condition logging - it runs on scene transitions or once per plugin
    /// phase - so it never sits on the decision path, and every line is capped and wrapped rather
    /// than able to fault. The scene-loaded handler is also what creates the host.
    /// </summary>
    internal static class SceneDiagnostics
    {
        /// <summary>
        /// Snapshot and LogRoots share this counter; LogHostScene and Describe are not counted.
        /// </summary>
        private const int MaxLines = 60;         // whole-session cap; scene events are a handful, not per-frame
        private static int _lines;

        // Delegates are pinned so a collected subscription cannot silently stop logging.
        private static UnityAction<Scene, LoadSceneMode> _loaded;
        private static UnityAction<Scene> _unloaded;
        private static UnityAction<Scene, Scene> _activeChanged;
        private static Action _quitting;

        /// <summary>One scene as text that survives a faulting accessor.</summary>
        internal static string Describe(Scene s)
        {
            try
            {
                // `path` is deliberately not logged, so this logging adds no accessor faults of its own.
                return "\"" + s.name + "\"(build=" + s.buildIndex
                    + " loaded=" + s.isLoaded + " roots=" + s.rootCount + ")";
            }
            catch (Exception ex) { return "<scene unreadable: " + ex.GetType().Name + ">"; }
        }

        /// <summary>Current scene state at a known point - Load(), and when the host exists.</summary>
        internal static void Snapshot(string tag)
        {
            var log = Plugin.Logger;
            // Counted before the try, so a failing snapshot still uses up a line.
            if (log == null || _lines >= MaxLines) return;
            _lines++;
            try
            {
                log.LogInfo("Scene[" + tag + "] frame=" + Time.frameCount
                    + " t=" + Time.realtimeSinceStartup.ToString("F1") + "s"
                    + " isPlaying=" + Application.isPlaying
                    + " isLoadingLevel=" + Application.isLoadingLevel
                    + " sceneCount=" + SceneManager.sceneCount
                    + " loadedSceneCount=" + SceneManager.loadedSceneCount
                    + " active=" + Describe(SceneManager.GetActiveScene()));
            }
            catch (Exception ex) { log.LogWarning("Scene[" + tag + "] snapshot failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// The host's scene and hide flags, logged where the object exists.
        /// </summary>
        internal static void LogHostScene(string label, GameObject go)
        {
            var log = Plugin.Logger;
            if (log == null || go == null) return;
            try
            {
                log.LogInfo(label + ": host scene=" + Describe(go.scene)
                    + " hideFlags=" + (int)go.hideFlags);
            }
            catch (Exception ex) { log.LogWarning(label + ": host scene unreadable: " + ex.GetType().Name); }
        }

        /// <summary>
        /// What is rooted in a scene, as one line: the first fourteen roots with their hide flags.
        /// </summary>
        internal static void LogRoots(string label, Scene s)
        {
            var log = Plugin.Logger;
            if (log == null || _lines >= MaxLines) return;
            _lines++;
            try
            {
                Il2CppReferenceArray<GameObject> roots = s.GetRootGameObjects();
                StringBuilder sb = new StringBuilder();
                int n = roots.Length;
                // Only the first 14 names are listed, while n reports the true count; ", ..."
                // marks a cut list.
                for (int i = 0; i < n && i < 14; i++)
                {
                    GameObject r = roots[i];
                    sb.Append(i == 0 ? "" : ", ").Append(r.name).Append('[').Append((int)r.hideFlags).Append(']');
                }
                if (n > 14) sb.Append(", ...");
                log.LogInfo("Roots[" + label + "] scene=" + Describe(s) + " n=" + n + ": " + sb);
            }
            catch (Exception ex) { log.LogWarning("Roots[" + label + "] unreadable: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Subscribe, each independently fenced. Called once from Plugin.Load.
        /// </summary>
        internal static void Subscribe()
        {
            var log = Plugin.Logger;
            // Each subscription has its own try so one failure does not stop the others.
            try
            {
                // The cast converts the managed delegate to the UnityAction that SceneManager
                // accepts; that converted instance is the one kept.
                _loaded = (UnityAction<Scene, LoadSceneMode>)new Action<Scene, LoadSceneMode>(OnLoaded);
                SceneManager.sceneLoaded += _loaded;
                log?.LogInfo("Subscribed to SceneManager.sceneLoaded");
            }
            catch (Exception ex) { log?.LogError("sceneLoaded subscribe failed: " + ex.GetType().Name + ": " + ex.Message); }

            try
            {
                _unloaded = (UnityAction<Scene>)new Action<Scene>(OnUnloaded);
                SceneManager.sceneUnloaded += _unloaded;
                log?.LogInfo("Subscribed to SceneManager.sceneUnloaded");
            }
            catch (Exception ex) { log?.LogError("sceneUnloaded subscribe failed: " + ex.GetType().Name + ": " + ex.Message); }

            try
            {
                _quitting = OnQuitting;
                Application.quitting += (Il2CppSystem.Action)_quitting;
                log?.LogInfo("Subscribed to Application.quitting");
            }
            catch (Exception ex) { log?.LogError("quitting subscribe failed: " + ex.GetType().Name + ": " + ex.Message); }

            try
            {
                _activeChanged = (UnityAction<Scene, Scene>)new Action<Scene, Scene>(OnActiveChanged);
                SceneManager.activeSceneChanged += _activeChanged;
                log?.LogInfo("Subscribed to SceneManager.activeSceneChanged");
            }
            catch (Exception ex) { log?.LogError("activeSceneChanged subscribe failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        // ---- handlers: invoked by Unity at scene-lifecycle points, each line-capped and wrapped ----

        private static void OnLoaded(Scene s, LoadSceneMode mode)
        {
            // Snapshot first, so the log shows the scene state the host trigger saw.
            Snapshot("sceneLoaded " + Describe(s) + " mode=" + mode);
            // On the first menu load this runs before CreateHostOnce, so it returns without
            // output; only later events report.
            Plugin.ReportHost("after sceneLoaded " + (s.name ?? ""));
            // Only the scene named HostScene creates the host; CreateHostOnce ignores repeat
            // triggers.
            if (s.name == Plugin.HostScene) Plugin.CreateHostOnce("sceneLoaded " + s.name);
        }

        private static void OnUnloaded(Scene s)
        {
            Snapshot("sceneUnloaded " + Describe(s));
            Plugin.ReportHost("after sceneUnloaded " + (s.name ?? ""));
        }

        private static void OnQuitting()
        {
            // The bridge is stopped before the final report.
            GameBridge.Stop();
            Plugin.ReportHost("Application.quitting");
        }

        private static void OnActiveChanged(Scene from, Scene to)
        {
            Snapshot("activeSceneChanged " + Describe(from) + " -> " + Describe(to));
        }
    }
}
