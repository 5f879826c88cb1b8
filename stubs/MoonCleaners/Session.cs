// Stand-in for the game's session and crew state (MoonCleaners.MoonSession, MoonCrew) and for
// the loading of a solo round: the "MoonBase" scene with everything a round holds.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MoonCleaners
{
    /// <summary>The round: whether one is running or being set up.</summary>
    public class MoonSession : Il2CppSystem.Object
    {
        private static MoonWorld _world;

        public static bool InGame { get; private set; }
        public static bool Loading { get; private set; }

        /// <summary>
        /// Loads the "MoonBase" scene and builds a solo round in it: the moon, the player with its
        /// tools, the camera, the HUD, the base, robots, a garage and one owned vehicle out in the
        /// world. Afterwards InGame is true and MoonCrew.LocalPlayerId is set.
        /// </summary>
        public static void StartSoloRound()
        {
            Loading = true;
            InGame = false;
            try
            {
                SceneManager.LoadScene("MoonBase");
                MoonCrew.Reset("player-1");
                _world = Round.Build(MoonCrew.LocalPlayerId);
                InGame = _world != null;
            }
            finally
            {
                Loading = false;
            }
        }

        /// <summary>The round ends when its world goes (for example when another scene loads).</summary>
        internal static void WorldGone(MoonWorld world)
        {
            if (!ReferenceEquals(world, _world)) return;
            _world = null;
            InGame = false;
        }
    }

    /// <summary>The local player's id and co-op crew state.</summary>
    public class MoonCrew : Il2CppSystem.Object
    {
        public static string LocalPlayerId { get; private set; }
        public static bool Joined { get; private set; }
        internal static string CrewId;

        public static void Join(string crewId)
        {
            CrewId = crewId ?? "";
            Joined = true;
        }

        public static void Leave()
        {
            CrewId = null;
            Joined = false;
        }

        internal static void Reset(string localPlayerId)
        {
            LocalPlayerId = localPlayerId;
            CrewId = null;
            Joined = false;
        }
    }

    /// <summary>
    /// Builds a round. Layout on the +Y face (chunk 2) of a moon centred at (0, -40, 0): the
    /// collector at (u, v) = (0.70, 0.50), on the line between sectors 9 and 11 (the station
    /// ground); the garage beside it; the robot dock in sector 9; the player at (0.35, 0.35) in
    /// sector 8 facing -u (away from the base), the owned vehicle 3.5 m to its right.
    /// </summary>
    internal static class Round
    {
        internal const decimal StartingDollars = 1500m;
        internal const double StartingHopperKg = 35.5;
        internal const float StationRadiusMetres = 3f;

        internal static MoonWorld Build(string me)
        {
            MoonPrototypeCatalog.ResetTools();
            MoonUpgradeTree.Catalog();
            var depot = MoonPrototypeCatalog.Base;

            // The moon.
            var moonGo = new GameObject("Moon");
            moonGo.transform.position = new Vector3(0f, -MoonWorld.Radius, 0f);
            MoonWorld world = moonGo.AddComponent<MoonWorld>();
            MoonSettings settings = ScriptableObject.CreateInstance<MoonSettings>();
            settings.name = "MoonSettings";
            settings.gravity = 1.62f;
            settings.jumpHeight = 1.2f;
            world.settings = settings;
            world.AddMoney(me, StartingDollars);
            Vector3 centre = moonGo.transform.position;

            // The base: collector, garage, robot dock.
            Vector3 basePoint = Surface(world, 0.70, 0.50);
            Vector3 playerPoint = Surface(world, 0.35, 0.35);
            var collectorGo = new GameObject("Collector");
            collectorGo.transform.position = basePoint;
            collectorGo.transform.rotation = Facing(centre, basePoint, playerPoint);
            MoonCollector collector = collectorGo.AddComponent<MoonCollector>();
            collector.World = world;
            world.MarkStationGround(basePoint, StationRadiusMetres);

            Vector3 garagePoint = Surface(world, 0.64, 0.60);
            var garageGo = new GameObject("Garage");
            garageGo.transform.position = garagePoint;
            garageGo.transform.rotation = Facing(centre, garagePoint, playerPoint);
            MoonGarage garage = garageGo.AddComponent<MoonGarage>();
            garage.Id = 1;
            world.RegisterGarage(garage);

            Vector3 dockPoint = Surface(world, 0.66, 0.40);
            var dockGo = new GameObject("RobotDock");
            dockGo.transform.position = dockPoint;
            dockGo.transform.rotation = Facing(centre, dockPoint, basePoint);
            MoonRobotDock dock = dockGo.AddComponent<MoonRobotDock>();
            dock.World = world;
            for (int i = 0; i < 2; i++)
            {
                var robotGo = new GameObject("RobotVacuum " + (i + 1));
                MoonRobotVacuum robot = robotGo.AddComponent<MoonRobotVacuum>();
                robot.Dock = dock;
                robot.Angle = i * (float)Math.PI;
                robot.Place();
                dock.Robots++;
            }

            // The player, its suit, tools and lamp.
            Vector3 up = MoonWalker.Up(playerPoint, centre);
            Vector3 forward = MoonWalker.Tangent(Surface(world, 0.30, 0.35) - playerPoint, up);
            var playerGo = new GameObject("Astronaut");
            playerGo.transform.position = centre + up * (MoonWorld.Radius + MoonWalker.BodyHeight);
            playerGo.transform.rotation = Quaternion.LookRotation(forward, up);
            MoonPrototypeEquipment suit = playerGo.AddComponent<MoonPrototypeEquipment>();
            suit.SuitName = "Prototype suit";
            suit.JetpackBoosts = 3;
            MoonWalker walker = playerGo.AddComponent<MoonWalker>();
            walker.world = world;
            walker.Equipment = suit;
            walker.BoostsLeft = suit.JetpackBoosts;
            world.LocalWalker = walker;

            MoonToolbelt belt = playerGo.AddComponent<MoonToolbelt>();
            MoonBrush brush = playerGo.AddComponent<MoonBrush>();
            MoonDustInventory inventory = playerGo.AddComponent<MoonDustInventory>();
            belt.Brush = brush;
            brush.Walker = walker;
            inventory.World = world;
            inventory.Belt = belt;
            world.Belt = belt;
            world.Brush = brush;
            belt.Init(new[] { true, true, true, false }, 0);
            brush.Equip(belt.SelectedTool);

            var lampGo = new GameObject("HelmetLamp");
            lampGo.transform.SetParent(playerGo.transform, false);
            lampGo.transform.localPosition = new Vector3(0f, 0.8f, 0.2f);
            Light light = lampGo.AddComponent<Light>();
            light.type = LightType.Point;
            MoonHelmetLamp lamp = lampGo.AddComponent<MoonHelmetLamp>();
            lamp.walker = walker;
            lamp.Lamp = light;
            lamp.On = true;

            // The camera behind the player.
            var camGo = new GameObject("Main Camera");
            camGo.tag = "MainCamera";
            camGo.AddComponent<Camera>();
            camGo.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
            MoonCameraRig rig = camGo.AddComponent<MoonCameraRig>();
            rig.Target = walker;
            rig.Place();

            // The HUD and its map screen (closed).
            var hudGo = new GameObject("PlayerHud");
            MoonPlayerHud hud = hudGo.AddComponent<MoonPlayerHud>();
            var noticeGo = new GameObject("Notice");
            noticeGo.transform.SetParent(hudGo.transform, false);
            hud.notice = noticeGo.AddComponent<MoonHudNotice>();
            var bannerGo = new GameObject("TrickBanner");
            bannerGo.transform.SetParent(hudGo.transform, false);
            hud.Banner = bannerGo.AddComponent<MoonTrickBanner>();
            var mapGo = new GameObject("MapScreen");
            mapGo.transform.SetParent(hudGo.transform, false);
            MoonMapScreen map = mapGo.AddComponent<MoonMapScreen>();
            var pctGo = new GameObject("MoonPercent");
            pctGo.transform.SetParent(mapGo.transform, false);
            map.moonPercent = pctGo.AddComponent<TMPro.TextMeshProUGUI>();
            var detailGo = new GameObject("MoonDetail");
            detailGo.transform.SetParent(mapGo.transform, false);
            map.moonDetail = detailGo.AddComponent<TMPro.TextMeshProUGUI>();
            map.World = world;
            hud.Map = map;
            mapGo.SetActive(false);

            // One owned vehicle out in the world, beside the player.
            MoonOwnedVehicle rec = world.AddOwnedVehicle(me, 1, garage.Id, StartingHopperKg);
            Vector3 right = Vector3.Cross(up, forward);
            world.SpawnVehicle(rec.Key, playerGo.transform.position + right * 3.5f, forward);
            return world;
        }

        /// <summary>A point on the ground at (u, v) of the +Y face.</summary>
        private static Vector3 Surface(MoonWorld world, double u, double v)
        {
            return world.transform.position + CubeSphere.DirOfUv(2, u, v).ToVector() * MoonWorld.Radius;
        }

        /// <summary>Standing upright at a point, facing another point.</summary>
        private static Quaternion Facing(Vector3 centre, Vector3 at, Vector3 towards)
        {
            Vector3 up = MoonWalker.Up(at, centre);
            return Quaternion.LookRotation(MoonWalker.Tangent(towards - at, up), up);
        }
    }
}
