// Stand-in for the game's base buildings (MoonCleaners.MoonCollector, MoonRobotDock,
// MoonRobotVacuum).
using System;
using UnityEngine;

namespace MoonCleaners
{
    /// <summary>The base (the collector). A player who comes within UnloadDistance empties the bag into it.</summary>
    public class MoonCollector : MonoBehaviour
    {
        internal const float UnloadDistance = 4f;

        internal MoonWorld World;

        private void Update()
        {
            if (World == null) return;
            MoonWalker w = World.LocalWalker;
            string me = MoonCrew.LocalPlayerId;
            if (w == null || string.IsNullOrEmpty(me)) return;
            if (Vector3.Distance(w.transform.position, transform.position) <= UnloadDistance) World.UnloadBag(me);
        }
    }

    /// <summary>The robots' dock.</summary>
    public class MoonRobotDock : MonoBehaviour
    {
        internal MoonWorld World;
        internal int Robots;
    }

    /// <summary>A robot vacuum: circles its dock on the ground while enabled.</summary>
    public class MoonRobotVacuum : MonoBehaviour
    {
        internal const float OrbitMetres = 3f;
        internal const float MetresPerSecond = 0.8f;

        internal MoonRobotDock Dock;
        internal float Angle;

        internal float Travelled;

        private void Update()
        {
            if (Dock == null || Dock.World == null) return;
            float dt = Time.deltaTime;
            Angle += MetresPerSecond / OrbitMetres * dt;
            Travelled += MetresPerSecond * dt;
            Place();
        }

        internal void Place()
        {
            Vector3 centre = Dock.World.transform.position;
            Vector3 up = MoonWalker.Up(Dock.transform.position, centre);
            Vector3 e1 = MoonWalker.Tangent(Dock.transform.forward, up);
            Vector3 e2 = Vector3.Cross(up, e1);
            Vector3 off = e1 * ((float)Math.Cos(Angle) * OrbitMetres) + e2 * ((float)Math.Sin(Angle) * OrbitMetres);
            Vector3 dir = MoonWalker.Up(Dock.transform.position + off, centre);
            transform.position = centre + dir * (MoonWorld.Radius + 0.15f);
            Vector3 heading = MoonWalker.Tangent(e2 * (float)Math.Cos(Angle) - e1 * (float)Math.Sin(Angle), dir);
            transform.rotation = Quaternion.LookRotation(heading, dir);
        }
    }
}
