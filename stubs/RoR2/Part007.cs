// Stand-in for the game's pickups and drops (not the real game): pickup indices, the pickup, item
// and equipment catalogs, the droplet creator with its Command check, the junk drone and the
// dispenser that drop through it, and the pickup picker menu.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss }
    public enum EquipmentIndex { None = -1 }

    public partial struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public bool Equals(PickupIndex other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is PickupIndex other && Equals(other); }
        public override int GetHashCode() { return value; }
        public static bool operator ==(PickupIndex a, PickupIndex b) { return a.value == b.value; }
        public static bool operator !=(PickupIndex a, PickupIndex b) { return a.value != b.value; }
    }

    public partial struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public float decayValue;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; decayValue = 0f; }
    }

    public partial class PickupDef
    {
        public string internalName;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public PickupIndex pickupIndex = PickupIndex.none;
    }

    public partial class EquipmentDef : ScriptableObject { public EquipmentIndex equipmentIndex = EquipmentIndex.None; }

    public static partial class ItemCatalog
    {
        private static readonly List<ItemDef> defs = new List<ItemDef>();
        public static ResourceAvailability availability = new ResourceAvailability();
        public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, defs.Count).Select(i => (ItemIndex)i);
        public static ItemDef GetItemDef(ItemIndex index) { return index >= 0 && (int)index < defs.Count ? defs[(int)index] : null; }
        /// <summary>Stand-in only: what the game's catalog init does for one item.</summary>
        public static ItemIndex Register(ItemDef def) { def.itemIndex = (ItemIndex)defs.Count; defs.Add(def); return def.itemIndex; }
    }

    public static partial class EquipmentCatalog
    {
        private static readonly List<EquipmentDef> defs = new List<EquipmentDef>();
        public static IEnumerable<EquipmentIndex> allEquipment => Enumerable.Range(0, defs.Count).Select(i => (EquipmentIndex)i);
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) { return index >= 0 && (int)index < defs.Count ? defs[(int)index] : null; }
        /// <summary>Stand-in only: what the game's catalog init does for one equipment.</summary>
        public static EquipmentIndex Register(EquipmentDef def) { def.equipmentIndex = (EquipmentIndex)defs.Count; defs.Add(def); return def.equipmentIndex; }
    }

    public static partial class PickupCatalog
    {
        private static readonly List<PickupDef> defs = new List<PickupDef>();
        public static ResourceAvailability availability = new ResourceAvailability();
        public static PickupDef GetPickupDef(PickupIndex index) { return index.value >= 0 && index.value < defs.Count ? defs[index.value] : null; }
        public static PickupIndex FindPickupIndex(ItemIndex index) { return defs.FirstOrDefault(d => d.itemIndex == index && index != ItemIndex.None)?.pickupIndex ?? PickupIndex.none; }
        public static PickupIndex FindPickupIndex(EquipmentIndex index) { return defs.FirstOrDefault(d => d.equipmentIndex == index && index != EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none; }
        /// <summary>Stand-in only: what the game's catalog init does for one pickup.</summary>
        public static PickupIndex Register(PickupDef def) { def.pickupIndex = new PickupIndex(defs.Count); defs.Add(def); return def.pickupIndex; }
    }

    public partial class GenericPickupController : MonoBehaviour
    {
        public partial struct CreatePickupInfo { public UniquePickup pickup; public Vector3 position; }
    }

    public partial class PickupDropletController : MonoBehaviour
    {
        /// <summary>Stand-in only: each droplet made, and whether it became a Command choice.</summary>
        public static readonly List<(UniquePickup pickup, bool command)> created = new List<(UniquePickup, bool)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity)
        {
            CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = position }, position, velocity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            // No droplet is spawned here: the stub only records the pickup and the Command flag
            // and ignores position and velocity, whereas the game instantiates a droplet, launches
            // it with the given velocity and spawns it on the network.
            bool command = Artifacts.CommandArtifactManager.IsCommandArtifactEnabled;
            created.Add((pickupInfo.pickup, command));
        }
    }

    public partial class PickupDistributorBehavior : MonoBehaviour
    {
        public UniquePickup pickup;
        public void Drop()
        {
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = transform.position }, transform.position, Vector3.up);
        }
    }

    public partial class PickupPickerController : MonoBehaviour
    {
        public partial struct Option { public UniquePickup pickup; public bool available; }
        public Option[] options;
        public GameObject panelPrefab;
        /// <summary>Stand-in only: the pickups chosen, and how often the menu opened.</summary>
        public readonly List<PickupIndex> chosen = new List<PickupIndex>();
        public int menusOpened;
        /// <summary>Stand-in for a mod's detour of SubmitChoice: when set, the call goes through it,
        /// with the native choice as orig.</summary>
        public static Action<Action<PickupPickerController, int>, PickupPickerController, int> submitChoiceHook;

        /// <summary>
        /// Here the call only counts openings, whereas the game instantiates panelPrefab and fills
        /// the panel with the options.
        /// </summary>
        public void OnDisplayBegin() { menusOpened++; }
        public void SubmitChoice(int choiceIndex)
        {
            if (submitChoiceHook != null) submitChoiceHook(Choose, this, choiceIndex);
            else Choose(this, choiceIndex);
        }
        /// <summary>
        /// The game ignores an index outside options and skips an option that is not available;
        /// this stub records the choice with no check, so an out-of-range index throws and an
        /// unavailable option is still chosen.
        /// </summary>
        private static void Choose(PickupPickerController self, int choiceIndex) { self.chosen.Add(self.options[choiceIndex].pickup.pickupIndex); }
    }
}

namespace RoR2.Artifacts
{
    public static partial class CommandArtifactManager
    {
        /// <summary>Stand-in: set by the run when the Command artifact is on.</summary>
        public static bool IsCommandArtifactEnabled { get; set; }
    }
}

namespace EntityStates.Drone.DroneJunk
{
    public partial class Surprise
    {
        public RoR2.PickupIndex tempItem;
        public void DropTempItemServer(Vector3 position)
        {
            RoR2.PickupDropletController.CreatePickupDroplet(new RoR2.UniquePickup(tempItem) { decayValue = 1f }, position, Vector3.up);
        }
    }
}
