// Stand-in for the game's HUD and effects (MoonCleaners.MoonPlayerHud, MoonHudNotice,
// MoonMoneyPopup, MoonConfetti, MoonTrickBanner, MoonMapScreen).
using System;
using System.Globalization;
using TMPro;
using UnityEngine;

namespace MoonCleaners
{
    /// <summary>The player's HUD: the notice line, the trick banner and the (closed) map.</summary>
    public class MoonPlayerHud : MonoBehaviour
    {
        internal MoonTrickBanner Banner;
        internal MoonMapScreen Map;

        public MoonHudNotice notice { get; set; }

        private void Update()
        {
            // The closed map gets no Update of its own: the HUD keeps its figures current.
            if (Map != null && !Map.IsOpen) Map.Fill();
        }
    }

    /// <summary>The HUD's notice line: shows a text for some seconds.</summary>
    public class MoonHudNotice : MonoBehaviour
    {
        internal string Text { get; private set; }
        internal float Until { get; private set; }

        public bool Showing
        {
            get { return !string.IsNullOrEmpty(Text) && Time.unscaledTime < Until; }
        }

        public void Show(string text, float seconds)
        {
            Text = text ?? "";
            Until = Time.unscaledTime + Math.Max(0f, seconds);
        }

        private void Update()
        {
            if (Text != null && Time.unscaledTime >= Until) Text = null;
        }
    }

    /// <summary>A money popup: rises along its up, fades and removes itself after Lifetime seconds.</summary>
    public class MoonMoneyPopup : MonoBehaviour
    {
        internal const float Lifetime = 1.6f;
        internal const float RiseSpeed = 0.8f;

        internal Vector3 Up;

        internal string Text { get; private set; }
        internal bool Positive { get; private set; }
        internal float Age { get; private set; }

        public static MoonMoneyPopup Spawn(Vector3 position, Vector3 up, string text, bool positive)
        {
            var go = new GameObject("MoneyPopup");
            go.transform.position = position;
            MoonMoneyPopup p = go.AddComponent<MoonMoneyPopup>();
            p.Up = up.sqrMagnitude > 1e-6f ? up.normalized : Vector3.up;
            p.Text = text ?? "";
            p.Positive = positive;
            return p;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            Age += dt;
            transform.position = transform.position + Up * (RiseSpeed * dt);
            if (Age >= Lifetime) UnityEngine.Object.Destroy(gameObject);
        }
    }

    /// <summary>A confetti burst: pieces fly out along a direction, fall back and vanish after Lifetime seconds.</summary>
    public class MoonConfetti : MonoBehaviour
    {
        internal const float Lifetime = 2.5f;
        internal const int MaxPieces = 500;

        internal Vector3[] Pieces;
        internal Vector3[] Velocities;
        internal Vector3 Down;

        internal int Count { get; private set; }
        internal float Age { get; private set; }

        public static void Burst(Vector3 position, Vector3 direction, int count)
        {
            int n = Math.Max(0, Math.Min(MaxPieces, count));
            var go = new GameObject("Confetti");
            go.transform.position = position;
            MoonConfetti c = go.AddComponent<MoonConfetti>();
            c.Count = n;
            c.Pieces = new Vector3[n];
            c.Velocities = new Vector3[n];
            c.Down = -Vector3.up;
            Vector3 dir = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.up;
            var rng = new System.Random(n * 7919 + 17);
            for (int i = 0; i < n; i++)
            {
                Vector3 jitter = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f);
                c.Pieces[i] = position;
                c.Velocities[i] = (dir + jitter) * (2f + (float)rng.NextDouble() * 2f);
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            Age += dt;
            for (int i = 0; i < Count; i++)
            {
                Velocities[i] = Velocities[i] + Down * (1.62f * dt);
                Pieces[i] = Pieces[i] + Velocities[i] * dt;
            }
            if (Age >= Lifetime) UnityEngine.Object.Destroy(gameObject);
        }
    }

    /// <summary>The trick banner across the HUD.</summary>
    public class MoonTrickBanner : MonoBehaviour
    {
        internal const float Seconds = 3f;

        internal string Title { get; private set; }
        internal string Subtitle { get; private set; }
        internal Color Tint { get; private set; }
        internal bool Celebration { get; private set; }
        internal float Until { get; private set; }

        internal bool Showing
        {
            get { return Title != null && Time.unscaledTime < Until; }
        }

        public static void Show(string title, string subtitle, Color color, bool celebration)
        {
            MoonTrickBanner b = null;
            MoonPlayerHud hud = UnityEngine.Object.FindFirstObjectByType<MoonPlayerHud>();
            if (hud != null) b = hud.Banner;
            if (b == null) b = UnityEngine.Object.FindFirstObjectByType<MoonTrickBanner>();
            if (b == null) b = new GameObject("TrickBanner").AddComponent<MoonTrickBanner>();
            b.Title = title ?? "";
            b.Subtitle = subtitle ?? "";
            b.Tint = color;
            b.Celebration = celebration;
            b.Until = Time.unscaledTime + Seconds;
            if (celebration)
            {
                Camera cam = Camera.main;
                if (cam != null)
                    MoonConfetti.Burst(cam.transform.position + cam.transform.forward * 3f, cam.transform.up, 60);
            }
        }

        private void Update()
        {
            if (Title != null && Time.unscaledTime >= Until) { Title = null; Subtitle = null; }
        }
    }

    /// <summary>
    /// The pause map. Inactive while closed; it fills its figures from the world each frame (while
    /// closed the HUD does it, so right after a scene load the texts are empty and the figures 0).
    /// </summary>
    public class MoonMapScreen : MonoBehaviour
    {
        internal MoonWorld World;

        public TextMeshProUGUI moonPercent { get; set; }
        public TextMeshProUGUI moonDetail { get; set; }
        public int statClean { get; private set; }
        public int statTouched { get; private set; }
        public int statAvailable { get; private set; }
        public int statStations { get; private set; }

        public bool IsOpen
        {
            get { return gameObject.activeSelf; }
        }

        private void OnEnable()
        {
            Fill();
        }

        private void Update()
        {
            Fill();
        }

        internal void Fill()
        {
            if (World == null || World.Regions == null) return;
            statClean = World.CompletedRegionCount;
            statTouched = World.TouchedRegionCount;
            statStations = World.StationGroundCount;
            statAvailable = World.Regions.Count - statStations;
            double pct = statAvailable > 0 ? statClean * 100.0 / statAvailable : 0.0;
            if (moonPercent != null) moonPercent.text = pct.ToString("0.0", CultureInfo.InvariantCulture) + "%";
            if (moonDetail != null)
                moonDetail.text = statClean + " of " + statAvailable + " sectors clean, " + statTouched + " touched, "
                                  + statStations + " station ground";
        }
    }
}
