// Stand-in for the game's tools and catalogs (MoonCleaners.MoonToolbelt, MoonToolDefinition,
// MoonBrush, MoonDustInventory, MoonUpgradeTree, MoonUpgradeCatalog, MoonPrototypeCatalog,
// MoonDepotBuildDefinition).
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MoonCleaners
{
    /// <summary>A tool asset, shared by everything that holds the tool.</summary>
    public class MoonToolDefinition : ScriptableObject
    {
        public string displayName { get; set; }
        public float cleaningWidth { get; set; }
        public float containerKg { get; set; }
        internal float BaseWidth;
        internal float BaseContainerKg;
    }

    /// <summary>A building the base can place.</summary>
    public class MoonDepotBuildDefinition : ScriptableObject
    {
        public string displayName { get; set; }
        public Il2CppSystem.Decimal price { get; set; }
    }

    /// <summary>The upgrade catalog asset: the upgrade tree's nodes.</summary>
    public class MoonUpgradeCatalog : ScriptableObject
    {
        public string title { get; set; }
        public Il2CppReferenceArray<MoonUpgradeTree.Node> nodes { get; set; }
    }

    /// <summary>The game's prototype catalogs: tools, vehicles, containers and base buildings.</summary>
    public class MoonPrototypeCatalog : Il2CppSystem.Object
    {
        private static Il2CppReferenceArray<MoonToolDefinition> _tools;
        private static Il2CppReferenceArray<MoonDepotBuildDefinition> _base;

        // Slot order of the toolbelt: name, width (m), container (kg).
        private static readonly string[] ToolNames = { "Hand Brush", "Dust Vacuum", "Sweeper Blade", "Dust Cannon" };
        private static readonly float[] ToolWidths = { 1.3f, 2.0f, 3.0f, 4.5f };
        private static readonly float[] ToolContainers = { 20f, 40f, 60f, 0f };

        public static Il2CppReferenceArray<MoonToolDefinition> Tools
        {
            get
            {
                if (_tools == null || Gone(_tools))
                {
                    var list = new MoonToolDefinition[ToolNames.Length];
                    for (int i = 0; i < list.Length; i++)
                    {
                        MoonToolDefinition t = ScriptableObject.CreateInstance<MoonToolDefinition>();
                        t.name = ToolNames[i];
                        t.displayName = ToolNames[i];
                        t.BaseWidth = ToolWidths[i];
                        t.BaseContainerKg = ToolContainers[i];
                        t.cleaningWidth = t.BaseWidth;
                        t.containerKg = t.BaseContainerKg;
                        list[i] = t;
                    }
                    _tools = new Il2CppReferenceArray<MoonToolDefinition>(list);
                }
                return _tools;
            }
        }

        public static string[] Vehicles
        {
            get
            {
                var offers = MoonWorld.GarageOffers;
                var names = new string[offers.Length];
                for (int i = 0; i < names.Length; i++) names[i] = offers[i] != null ? offers[i].Name : null;
                return names;
            }
        }

        public static string[] Inventory
        {
            get
            {
                var tools = Tools;
                var names = new string[tools.Length];
                for (int i = 0; i < names.Length; i++)
                    names[i] = tools[i] != null && tools[i].containerKg > 0f ? tools[i].displayName + " bag" : null;
                return names;
            }
        }

        public static Il2CppReferenceArray<MoonDepotBuildDefinition> Base
        {
            get
            {
                if (_base == null || Gone(_base))
                {
                    string[] names = { "Collector", "Garage", "Robot Dock" };
                    int[] prices = { 0, 800, 600 };
                    var list = new MoonDepotBuildDefinition[names.Length];
                    for (int i = 0; i < list.Length; i++)
                    {
                        MoonDepotBuildDefinition d = ScriptableObject.CreateInstance<MoonDepotBuildDefinition>();
                        d.name = names[i];
                        d.displayName = names[i];
                        d.price = new Il2CppSystem.Decimal(prices[i]);
                        list[i] = d;
                    }
                    _base = new Il2CppReferenceArray<MoonDepotBuildDefinition>(list);
                }
                return _base;
            }
        }

        internal static MoonToolDefinition ToolForSlot(int slot)
        {
            var tools = Tools;
            return slot >= 0 && slot < tools.Length ? tools[slot] : null;
        }

        /// <summary>A new round starts with the tools as they come from the factory.</summary>
        internal static void ResetTools()
        {
            foreach (MoonToolDefinition t in Tools)
            {
                if (t == null) continue;
                t.cleaningWidth = t.BaseWidth;
                t.containerKg = t.BaseContainerKg;
            }
        }

        private static bool Gone<T>(Il2CppReferenceArray<T> arr) where T : UnityEngine.Object
        {
            foreach (T t in arr) if (t == null) return true;
            return false;
        }
    }

    /// <summary>The tool upgrade tree.</summary>
    public class MoonUpgradeTree : Il2CppSystem.Object
    {
        /// <summary>One upgrade: each level costs price and improves the tool in slot tool.</summary>
        public class Node : Il2CppSystem.Object
        {
            public string id { get; set; }
            public string title { get; set; }
            public int tool { get; set; }
            public int maxLevel { get; set; }
            public Il2CppSystem.Decimal price { get; set; }
            public string description { get; set; }
            internal bool Widens;
            internal float Step;
        }

        private static Il2CppReferenceArray<Node> _nodes;
        private static MoonUpgradeCatalog _catalog;

        public static Il2CppReferenceArray<Node> Nodes
        {
            get
            {
                if (_nodes == null)
                {
                    _nodes = new Il2CppReferenceArray<Node>(new[]
                    {
                        Make("brush.head", "Wider brush head", 0, 5, 120, true, 0.3f, "+0.3 m cleaning width for the Hand Brush"),
                        Make("brush.bag", "Bigger dust bag", 0, 5, 80, false, 10f, "+10 kg dust bag for the Hand Brush"),
                        Make("vacuum.nozzle", "Wide nozzle", 1, 4, 180, true, 0.4f, "+0.4 m cleaning width for the Dust Vacuum"),
                        Make("vacuum.tank", "Vacuum tank", 1, 4, 140, false, 15f, "+15 kg tank for the Dust Vacuum"),
                        Make("blade.edge", "Long blade", 2, 3, 260, true, 0.5f, "+0.5 m cleaning width for the Sweeper Blade"),
                    });
                }
                return _nodes;
            }
        }

        public static Il2CppReferenceArray<MoonToolDefinition> Gear
        {
            get { return MoonPrototypeCatalog.Tools; }
        }

        public static string[] BranchNames
        {
            get { return new[] { "Brush", "Vacuum", "Blade" }; }
        }

        public static string[] BranchTaglines
        {
            get { return new[] { "Sweep wider, carry more", "Suck it all up", "Cut through the dunes" }; }
        }

        internal static Node Find(string id)
        {
            if (id == null) return null;
            foreach (Node n in Nodes) if (n != null && n.id == id) return n;
            return null;
        }

        /// <summary>The catalog asset holding the nodes (made once).</summary>
        internal static MoonUpgradeCatalog Catalog()
        {
            if (_catalog == null)
            {
                _catalog = ScriptableObject.CreateInstance<MoonUpgradeCatalog>();
                _catalog.name = "Upgrades";
                _catalog.title = "Tool upgrades";
                _catalog.nodes = Nodes;
            }
            return _catalog;
        }

        private static Node Make(string id, string title, int tool, int maxLevel, int price, bool widens, float step, string description)
        {
            return new Node
            {
                id = id, title = title, tool = tool, maxLevel = maxLevel,
                price = new Il2CppSystem.Decimal(price), description = description,
                Widens = widens, Step = step,
            };
        }
    }

    /// <summary>The player's toolbelt: slots of owned tools and the one held.</summary>
    public class MoonToolbelt : MonoBehaviour
    {
        private bool[] _owned;

        internal MoonBrush Brush;

        public static int Capacity
        {
            get { return 4; }
        }

        public int SelectedIndex { get; private set; }

        internal void Init(bool[] owned, int selected)
        {
            _owned = owned;
            SelectedIndex = selected;
        }

        public bool IsOwned(int slot)
        {
            return _owned != null && slot >= 0 && slot < _owned.Length && slot < Capacity && _owned[slot];
        }

        /// <summary>Holds the tool of an owned slot; the brush takes it up at once.</summary>
        public bool SelectSlot(int slot)
        {
            if (!IsOwned(slot)) return false;
            SelectedIndex = slot;
            if (Brush != null) Brush.Equip(ToolAtSlot(slot));
            return true;
        }

        /// <summary>The tool in a slot; null for an empty slot.</summary>
        public MoonToolDefinition ToolAtSlot(int slot)
        {
            return IsOwned(slot) ? MoonPrototypeCatalog.ToolForSlot(slot) : null;
        }

        public MoonToolDefinition SelectedTool
        {
            get { return ToolAtSlot(SelectedIndex); }
        }
    }

    /// <summary>
    /// The brush: while <see cref="trigger"/> is held it cleans a stroke from where its tip was
    /// last frame to where it is now, 1.2 m ahead of the player, with the held tool's width.
    /// </summary>
    public class MoonBrush : MonoBehaviour
    {
        internal const float Reach = 1.2f;

        private bool _hasTip;
        private Vector3 _lastTip;

        internal MoonWalker Walker;
        internal float Width;

        public InputAction trigger { get; set; }
        public MoonToolDefinition EquippedDefinition { get; private set; }

        private void Awake()
        {
            if (trigger == null) trigger = new InputAction();
        }

        internal void Equip(MoonToolDefinition tool)
        {
            EquippedDefinition = tool;
            ApplyUpgrades();
        }

        /// <summary>Takes up the equipped tool's current width.</summary>
        public void ApplyUpgrades()
        {
            MoonToolDefinition t = EquippedDefinition;
            Width = t != null && t.cleaningWidth > 0f ? t.cleaningWidth : 0f;
        }

        private void Update()
        {
            MoonWalker w = Walker;
            bool on = trigger != null && trigger.IsPressed() && w != null && w.world != null
                      && !w.Knocked && w.Riding == null && Width > 0f;
            if (!on) { _hasTip = false; return; }
            Vector3 tip = w.transform.position + w.transform.forward * Reach;
            w.world.CleanStroke(_hasTip ? _lastTip : tip, tip, Width, 1f);
            _lastTip = tip;
            _hasTip = true;
        }
    }

    /// <summary>The dust bag as the inventory view shows it (the local player's).</summary>
    public class MoonDustInventory : MonoBehaviour
    {
        internal MoonWorld World;
        internal MoonToolbelt Belt;

        public MoonToolDefinition HeldTool
        {
            get { return Belt != null ? Belt.SelectedTool : null; }
        }

        public float CapacityKg
        {
            get
            {
                MoonToolDefinition t = HeldTool;
                return t != null && t.containerKg > 0f ? t.containerKg : 0f;
            }
        }

        public float Kilograms
        {
            get { return World != null ? World.InventoryKilograms(MoonCrew.LocalPlayerId) : 0f; }
        }

        public bool IsFull
        {
            get { return World == null || World.InventoryFull(MoonCrew.LocalPlayerId); }
        }

        public float HeldFill
        {
            get
            {
                float cap = CapacityKg;
                return cap > 0f ? Math.Min(1f, Kilograms / cap) : 0f;
            }
        }

        public string ContainerName
        {
            get
            {
                MoonToolDefinition t = HeldTool;
                return t != null && t.containerKg > 0f ? t.displayName + " bag" : null;
            }
        }

        public Il2CppSystem.Decimal PendingDepositKg
        {
            get { return World != null ? World.PendingDepositKilograms(MoonCrew.LocalPlayerId) : new Il2CppSystem.Decimal(0); }
        }
    }
}
