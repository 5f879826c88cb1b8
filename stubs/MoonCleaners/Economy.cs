// Stand-in for the game's MoonWorld money, bag, vehicle and upgrade members
// (MoonCleaners.MoonWorld): wallets in dollars, dust bags, the collector's tallies, owned
// vehicles and garages, tool upgrades.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MoonCleaners
{
    public partial class MoonWorld
    {
        /// <summary>One vehicle a garage sells.</summary>
        public class GarageOffer : Il2CppSystem.Object
        {
            public int vehicle { get; set; }
            public Il2CppSystem.Decimal price { get; set; }
            internal string Name;
        }

        /// <summary>Dollars the collector pays per kilogram of dust.</summary>
        internal const decimal DollarsPerKg = 4m;
        /// <summary>Kilograms the collector processes per second.</summary>
        internal const double DepositKgPerSecond = 2.0;
        /// <summary>Stored dust is launched in batches of this many kilograms.</summary>
        internal const double LaunchBatchKg = 50.0;

        private static Il2CppReferenceArray<GarageOffer> _offers;

        private Dictionary<string, decimal> _wallets;
        private Dictionary<string, double> _bags;
        private Dictionary<string, double> _pending;
        private Dictionary<string, int> _upgrades;
        private Dictionary<string, MoonPrototypeVehicle> _instances;
        private List<MoonGarage> _garages;
        private int _nextVehicle;

        internal MoonToolbelt Belt;
        internal MoonBrush Brush;
        internal MoonWalker LocalWalker;

        public Il2CppSystem.Collections.Generic.Dictionary<string, MoonOwnedVehicle> ownedVehicles { get; set; }
        public float DepositedDustKilograms { get; private set; }
        public float StoredStationKilograms { get; private set; }
        public float LaunchedDustKilograms { get; private set; }

        /// <summary>The vehicles the garages sell, cheapest first.</summary>
        public static Il2CppReferenceArray<GarageOffer> GarageOffers
        {
            get
            {
                if (_offers == null)
                {
                    _offers = new Il2CppReferenceArray<GarageOffer>(new[]
                    {
                        new GarageOffer { vehicle = 0, price = new Il2CppSystem.Decimal(900), Name = "Moon Buggy" },
                        new GarageOffer { vehicle = 1, price = new Il2CppSystem.Decimal(1200), Name = "Dust Hauler" },
                        new GarageOffer { vehicle = 2, price = new Il2CppSystem.Decimal(2500), Name = "Crater Crawler" },
                    });
                }
                return _offers;
            }
        }

        /// <summary>The most one trick may pay.</summary>
        public static Il2CppSystem.Decimal MaxTrickDollars
        {
            get { return new Il2CppSystem.Decimal(500); }
        }

        /// <summary>A trick payment is valid for more than $0 and at most MaxTrickDollars.</summary>
        public static bool ValidTrickPay(string playerId, Il2CppSystem.Decimal amount)
        {
            if (string.IsNullOrEmpty(playerId)) return false;
            decimal d = (decimal)amount;
            return d > 0m && d <= (decimal)MaxTrickDollars;
        }

        private void InitEconomy()
        {
            _wallets = new Dictionary<string, decimal>();
            _bags = new Dictionary<string, double>();
            _pending = new Dictionary<string, double>();
            _upgrades = new Dictionary<string, int>();
            _instances = new Dictionary<string, MoonPrototypeVehicle>();
            _garages = new List<MoonGarage>();
            ownedVehicles = new Il2CppSystem.Collections.Generic.Dictionary<string, MoonOwnedVehicle>();
            _nextVehicle = 1;
        }

        // ------------------------------------------------------------------
        // Wallets
        // ------------------------------------------------------------------

        public Il2CppSystem.Decimal WalletDollars(string playerId)
        {
            return new Il2CppSystem.Decimal(Wallet(playerId));
        }

        /// <summary>Pays a trick: the wallet rises by the amount; an invalid amount pays nothing.</summary>
        public void PayTrick(string playerId, Il2CppSystem.Decimal amount)
        {
            if (!ValidTrickPay(playerId, amount)) return;
            AddMoney(playerId, (decimal)amount);
        }

        /// <summary>Books a build charge or refund: the wallet changes by the signed amount.</summary>
        public void ChargeBuild(string playerId, Il2CppSystem.Decimal amount)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            AddMoney(playerId, (decimal)amount);
        }

        internal decimal Wallet(string playerId)
        {
            decimal d;
            return playerId != null && _wallets.TryGetValue(playerId, out d) ? d : 0m;
        }

        internal void AddMoney(string playerId, decimal amount)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            _wallets[playerId] = Wallet(playerId) + amount;
        }

        // ------------------------------------------------------------------
        // Bags and the collector
        // ------------------------------------------------------------------

        public float InventoryKilograms(string playerId)
        {
            return (float)Bag(playerId);
        }

        public float InventorySpaceKg(string playerId)
        {
            return (float)Math.Max(0.0, BagCapacity(playerId) - Bag(playerId));
        }

        public bool InventoryFull(string playerId)
        {
            return InventorySpaceKg(playerId) <= 0f;
        }

        public Il2CppSystem.Decimal PendingDepositKilograms(string playerId)
        {
            double kg;
            if (playerId == null || !_pending.TryGetValue(playerId, out kg)) kg = 0;
            return new Il2CppSystem.Decimal((decimal)Math.Round(kg, 4));
        }

        /// <summary>
        /// Sells everything the player's bag holds at the collector's price, empties the bag and
        /// pays the wallet; returns the dollars paid (0 for an empty bag).
        /// </summary>
        public Il2CppSystem.Decimal SellInventory(string playerId)
        {
            double kg = Bag(playerId);
            if (string.IsNullOrEmpty(playerId) || !(kg > 0)) return new Il2CppSystem.Decimal(0);
            decimal dollars = Math.Round((decimal)kg * DollarsPerKg, 2);
            _bags[playerId] = 0;
            AddMoney(playerId, dollars);
            DepositedDustKilograms += (float)kg;
            return new Il2CppSystem.Decimal(dollars);
        }

        internal double Bag(string playerId)
        {
            double kg;
            return playerId != null && _bags.TryGetValue(playerId, out kg) ? kg : 0.0;
        }

        /// <summary>The player's bag size: the held tool's container (only the local player holds tools).</summary>
        internal double BagCapacity(string playerId)
        {
            if (playerId == null || playerId != MoonCrew.LocalPlayerId || Belt == null) return 0.0;
            MoonToolDefinition tool = Belt.SelectedTool;
            if (tool == null || !(tool.containerKg > 0f)) return 0.0;
            return tool.containerKg;
        }

        // Dust picked up by a stroke goes into the local player's bag, up to its size.
        private void CollectDust(double kg)
        {
            string me = MoonCrew.LocalPlayerId;
            if (string.IsNullOrEmpty(me)) return;
            double have = Bag(me), cap = BagCapacity(me);
            if (have >= cap) return;
            _bags[me] = Math.Min(cap, have + kg);
        }

        /// <summary>Moves the bag into the collector's queue.</summary>
        internal void UnloadBag(string playerId)
        {
            double kg = Bag(playerId);
            if (!(kg > 0)) return;
            _bags[playerId] = 0;
            double p;
            _pending.TryGetValue(playerId, out p);
            _pending[playerId] = p + kg;
        }

        private void TickEconomy()
        {
            double budget = DepositKgPerSecond * Time.deltaTime;
            if (_pending.Count > 0 && budget > 0)
            {
                foreach (string id in new List<string>(_pending.Keys))
                {
                    double p = _pending[id];
                    if (!(p > 0) || budget <= 0) continue;
                    double take = Math.Min(p, budget);
                    budget -= take;
                    _pending[id] = p - take < 1e-9 ? 0 : p - take;
                    DepositedDustKilograms += (float)take;
                    StoredStationKilograms += (float)take;
                }
            }
            if (StoredStationKilograms >= LaunchBatchKg)
            {
                LaunchedDustKilograms += StoredStationKilograms;
                StoredStationKilograms = 0f;
            }
        }

        // ------------------------------------------------------------------
        // Vehicles and garages
        // ------------------------------------------------------------------

        internal void RegisterGarage(MoonGarage garage)
        {
            if (garage != null && !_garages.Contains(garage)) _garages.Add(garage);
        }

        internal MoonGarage Garage(int id)
        {
            foreach (MoonGarage g in _garages) if (g != null && g.Id == id) return g;
            return null;
        }

        public bool IsGarage(int garageId)
        {
            return Garage(garageId) != null;
        }

        /// <summary>The vehicle's live instance, or null while it is stored.</summary>
        public MoonPrototypeVehicle HeldVehicle(string key)
        {
            MoonPrototypeVehicle v;
            if (key == null || !_instances.TryGetValue(key, out v)) return null;
            if (v == null) { _instances.Remove(key); return null; }
            return v;
        }

        /// <summary>
        /// Calls a vehicle back: one out in the world drives to its garage bay; one already at the
        /// bay is put away; a stored one is brought out onto the bay.
        /// </summary>
        public bool RecallToGarage(string key, out string why)
        {
            why = "";
            MoonOwnedVehicle rec;
            if (key == null || !ownedVehicles.TryGetValue(key, out rec) || rec == null) { why = "no vehicle " + key; return false; }
            MoonGarage garage = Garage(rec.garage);
            if (garage == null) { why = "its garage " + rec.garage + " does not exist"; return false; }
            Vector3 bay = garage.BayPoint(this);
            MoonPrototypeVehicle inst = HeldVehicle(key);
            if (inst != null)
            {
                if (inst.IsDriven) { why = "the vehicle is being driven"; return false; }
                if (Vector3.Distance(inst.transform.position, bay) > 3f)
                {
                    inst.PlaceAt(bay, garage.transform.forward);
                    rec.inWorld = true;
                    why = "driven to the bay of garage " + garage.Id;
                    return true;
                }
                _instances.Remove(key);
                UnityEngine.Object.Destroy(inst.gameObject);
                rec.inWorld = false;
                why = "stored in garage " + garage.Id;
                return true;
            }
            SpawnVehicle(key, bay, garage.transform.forward);
            why = "brought out of garage " + garage.Id;
            return true;
        }

        /// <summary>Buys a vehicle at a garage: the wallet pays the offer's price, the vehicle waits in the garage.</summary>
        public bool TryBuyVehicle(string playerId, int garageId, int vehicleType, out string why)
        {
            why = "";
            if (string.IsNullOrEmpty(playerId)) { why = "no player"; return false; }
            if (!IsGarage(garageId)) { why = "no garage " + garageId; return false; }
            GarageOffer offer = null;
            foreach (GarageOffer o in GarageOffers) if (o != null && o.vehicle == vehicleType) { offer = o; break; }
            if (offer == null) { why = "no garage sells vehicle type " + vehicleType; return false; }
            decimal price = (decimal)offer.price;
            if (Wallet(playerId) < price) { why = "the wallet holds less than " + price; return false; }
            AddMoney(playerId, -price);
            string key = "veh-" + _nextVehicle++;
            ownedVehicles[key] = new MoonOwnedVehicle { owner = playerId, vehicle = vehicleType, garage = garageId, inWorld = false, Key = key };
            why = offer.Name + " waits in garage " + garageId;
            return true;
        }

        public double VehicleDustKilograms(string key)
        {
            MoonOwnedVehicle rec;
            return key != null && ownedVehicles.TryGetValue(key, out rec) && rec != null ? rec.HopperKg : 0.0;
        }

        /// <summary>Empties up to kg from a vehicle's hopper; returns what was taken.</summary>
        public double TakeVehicleDust(string key, double kg)
        {
            MoonOwnedVehicle rec;
            if (key == null || !ownedVehicles.TryGetValue(key, out rec) || rec == null || !(kg > 0)) return 0.0;
            double take = Math.Min(kg, rec.HopperKg);
            rec.HopperKg -= take;
            if (rec.HopperKg < 1e-9) rec.HopperKg = 0;
            return take;
        }

        /// <summary>Adds an owned vehicle record for a player (used when a round is built).</summary>
        internal MoonOwnedVehicle AddOwnedVehicle(string playerId, int vehicleType, int garageId, double hopperKg)
        {
            string key = "veh-" + _nextVehicle++;
            var rec = new MoonOwnedVehicle { owner = playerId, vehicle = vehicleType, garage = garageId, inWorld = false, Key = key, HopperKg = hopperKg };
            ownedVehicles[key] = rec;
            return rec;
        }

        /// <summary>Puts a vehicle's instance into the scene, upright on the surface at a point.</summary>
        internal MoonPrototypeVehicle SpawnVehicle(string key, Vector3 point, Vector3 forward)
        {
            MoonOwnedVehicle rec = ownedVehicles[key];
            string name = "Vehicle";
            foreach (GarageOffer o in GarageOffers) if (o != null && o.vehicle == rec.vehicle) name = o.Name;
            var go = new GameObject(name + " (" + key + ")");
            MoonPrototypeVehicle v = go.AddComponent<MoonPrototypeVehicle>();
            v.body = go.AddComponent<Rigidbody>();
            v.Init(this, key);
            v.PlaceAt(point, forward);
            _instances[key] = v;
            rec.inWorld = true;
            return v;
        }

        // ------------------------------------------------------------------
        // Tool upgrades
        // ------------------------------------------------------------------

        public int UpgradeLevel(string playerId, string nodeId)
        {
            int level;
            return playerId != null && nodeId != null && _upgrades.TryGetValue(playerId + "|" + nodeId, out level) ? level : 0;
        }

        /// <summary>
        /// Buys the next level of an upgrade: refused at the top level or when the wallet is short;
        /// otherwise the price is paid and the tool of the node's slot improves.
        /// </summary>
        public bool TryBuyUpgrade(string playerId, string nodeId, out string why)
        {
            why = "";
            if (string.IsNullOrEmpty(playerId)) { why = "no player"; return false; }
            MoonUpgradeTree.Node node = MoonUpgradeTree.Find(nodeId);
            if (node == null) { why = "no upgrade " + nodeId; return false; }
            int level = UpgradeLevel(playerId, nodeId);
            if (level >= node.maxLevel) { why = node.title + " is at its top level " + node.maxLevel; return false; }
            decimal price = (decimal)node.price;
            decimal wallet = Wallet(playerId);
            if (wallet < price) { why = "the wallet holds " + wallet + " of the " + price + " needed"; return false; }
            MoonToolDefinition tool = MoonPrototypeCatalog.ToolForSlot(node.tool);
            if (tool == null) { why = "no tool in slot " + node.tool; return false; }
            AddMoney(playerId, -price);
            _upgrades[playerId + "|" + nodeId] = level + 1;
            if (node.Widens) tool.cleaningWidth += node.Step;
            else tool.containerKg += node.Step;
            if (Brush != null) Brush.ApplyUpgrades();
            why = node.title + " level " + (level + 1) + " of " + node.maxLevel + ": " + tool.displayName
                + (node.Widens ? " cleaningWidth " + tool.cleaningWidth : " containerKg " + tool.containerKg);
            return true;
        }
    }
}
