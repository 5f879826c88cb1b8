using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZenraNo.MoonSweepers
{
    /// <summary>
    /// The GUID is the identity BepInEx keys this plugin by; changing it makes it a different
    /// plugin to the loader.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class Plugin : BasePlugin
    {
        public const string PluginGuid = "com.zenrano.moonsweepers.testplugin";
        public const string PluginName = "ZenraNo Moon Sweepers Test Plugin";
        public const string PluginVersion = "0.0.64";

        internal static ManualLogSource Logger { get; private set; }

        // No game calls are made at Load(): it only subscribes to scene events and builds the host
        // when the menu's sceneLoaded fires.
        internal const string HostScene = "MainMenu";
        /// <summary>
        /// Set before the creation attempt, so a failed creation is not retried on later menu
        /// loads.
        /// </summary>
        private static bool _hostRequested;
        private static GameObject _host;
        private static NoticeProbe _probe;
        private static int _reports;

        public override void Load()
        {
            // Set first: the diagnostics below read Plugin.Logger and would log nothing without
            // it.
            Logger = Log;
            Log.LogInfo("ZenraNo Moon Sweeper adapter loaded");

            // Edge-condition logging only; nothing on the decision path depends on it.
            SceneDiagnostics.Snapshot("Load start");
            SceneDiagnostics.Subscribe();
            Log.LogInfo("No host is created in Load(); waiting for sceneLoaded \"" + HostScene + "\"");
        }

        /// <summary>
        /// One structured log line of the host's current state, for the first few reports only, and
        /// only once the host has been requested.
        /// </summary>
        internal static void ReportHost(string tag)
        {
            var log = Logger;
            if (log == null || !_hostRequested) return;      // nothing to report, and never "host dead" before creation
            // At most four reports per session; later calls return without logging.
            if (_reports >= 4) return;
            _reports++;
            try
            {
                bool goAlive = _host != null;
                bool compAlive = _probe != null;
                string line = "HostReport[" + tag + "] frame=" + Time.frameCount
                    + " t=" + Time.realtimeSinceStartup.ToString("F1") + "s"
                    + " gameObjectAlive=" + goAlive + " componentAlive=" + compAlive;
                if (goAlive)
                {
                    line += " name=" + _host.name
                        + " activeSelf=" + _host.activeSelf
                        + " activeInHierarchy=" + _host.activeInHierarchy
                        + " components=" + _host.GetComponentCount()
                        + " scene=" + SceneDiagnostics.Describe(_host.scene);
                }
                if (compAlive)
                    line += " enabled=" + _probe.enabled
                        + " didAwake=" + _probe.didAwake + " didStart=" + _probe.didStart;
                log.LogInfo(line);

                // What is rooted in the host's own scene at this point.
                if (goAlive) SceneDiagnostics.LogRoots("HostReport " + tag + " host scene", _host.scene);
            }
            catch (Exception ex) { log.LogWarning("HostReport[" + tag + "] failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        internal static void CreateHostOnce(string trigger)
        {
            if (_hostRequested)
            {
                Logger?.LogInfo("Host already requested; ignoring trigger \"" + trigger + "\"");
                return;
            }
            // Flagged before the try, so an exception below still counts as the one request.
            _hostRequested = true;
            Logger?.LogInfo("Creating the persistent host (trigger: " + trigger + ")");
            try
            {
                // The injected type must be registered in IL2CPP before AddComponent can create
                // it; the check avoids registering it twice.
                if (!ClassInjector.IsTypeRegisteredInIl2Cpp<NoticeProbe>())
                    ClassInjector.RegisterTypeInIl2Cpp<NoticeProbe>();

                _host = new GameObject("ZenraNo_Host");
                // Hidden from the hierarchy and never saved with a scene.
                _host.hideFlags = HideFlags.HideAndDontSave;
                // The host's scene is logged on both sides of DontDestroyOnLoad.
                SceneDiagnostics.LogHostScene("Host before DontDestroyOnLoad", _host);
                // Keeps the host across scene loads by moving it into the DontDestroyOnLoad scene,
                // which is why its scene is logged on both sides.
                UnityEngine.Object.DontDestroyOnLoad(_host);
                SceneDiagnostics.LogHostScene("Host after DontDestroyOnLoad", _host);
                _probe = _host.AddComponent<NoticeProbe>();
                NoticeProbe.Describe("Host", _probe);
                SceneDiagnostics.Snapshot("host created");
                // Started only once the host and probe exist; OnQuitting stops it.
                GameBridge.Start();

                // What is rooted in the host's scene, and in the active scene, at creation.
                SceneDiagnostics.LogRoots("DDOL scene at creation", _host.scene);
                SceneDiagnostics.LogRoots("active scene at creation", SceneManager.GetActiveScene());
            }
            catch (Exception ex) { Logger?.LogError("Could not create the host: " + ex); }
        }
    }
}
