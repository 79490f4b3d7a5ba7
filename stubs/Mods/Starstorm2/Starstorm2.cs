// Stand-in for the content mod Starstorm2 (not the real mod): the Birthright Chimera health-bar
// segments, Erratic Gadget's extra lightning strike, the Ethereal difficulty reset, and the special
// teleporters' model extension, trade offers and the storm objective text.
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace SS2
{
    [BepInPlugin("com.TeamMoonstorm.Starstorm2", "Starstorm 2", "1.0.0")]
    public partial class SS2Main : BaseUnityPlugin { }

    public static partial class EtherealDifficulty
    {
        /// <summary>Stand-in only: the difficulties Ethereal raised, and the scaling each had before.</summary>
        public static readonly List<DifficultyDef> difficulties = new List<DifficultyDef>();
        public static readonly List<float> originalScaling = new List<float>();
        public static void ResetAll()
        {
            for (int i = 0; i < difficulties.Count; i++) difficulties[i].scalingValue = originalScaling[i];
        }
    }
}

namespace SS2.Items
{
    public static partial class BirthrightChimeraHelper
    {
        public static ItemDef itemDef;
        /// <summary>Stand-in only: the health-bar segments shown after the last update.</summary>
        public static int barSegments;
        private static void HealthBarOnUpdateBarInfos(Inventory inventory)
        {
            barSegments = inventory.GetItemCountEffective(itemDef);
        }
    }

    public partial class ErraticGadget
    {
        /// <summary>Stand-in only: where the gadget's second strikes landed.</summary>
        public readonly List<Vector3> extraStrikes = new List<Vector3>();
        private void SimpleLightningStrikeOrb_OnArrival(Action<SimpleLightningStrikeOrb> orig, SimpleLightningStrikeOrb self)
        {
            orig(self);
            extraStrikes.Add(self.target.transform.position);
        }
    }
}

namespace SS2
{
    /// <summary>The model extension Starstorm adds to special teleporters.</summary>
    public partial class TeleporterUpgradeController : UnityEngine.MonoBehaviour
    {
        public static void TeleporterInteractionAwakeAddFieldAcceleratorTeleporter(System.Action<RoR2.TeleporterInteraction> orig, RoR2.TeleporterInteraction self)
        {
            orig(self);
            self.gameObject.AddComponent<TeleporterUpgradeController>();
        }
    }
}

namespace SS2
{
    /// <summary>A trader's offer: distinct pickups drawn from its pool.</summary>
    public partial class TradeDef
    {
        public RoR2.PickupIndex[] pool = new RoR2.PickupIndex[0];
        public RoR2.PickupIndex[] GenerateUniquePickups(int count, RoR2.Xoroshiro128Plus rng)
        {
            var offers = new System.Collections.Generic.List<RoR2.PickupIndex>(pool);
            while (offers.Count > count) offers.RemoveAt(rng.RangeInt(0, offers.Count));
            return offers.ToArray();
        }
    }
}

namespace SS2.Components
{
    public partial class StormController : UnityEngine.MonoBehaviour
    {
        public static StormController instance;
        public int stormLevel;

        public partial class StormObjectiveTracker
        {
            public string GenerateString()
            {
                StormController storm = instance;
                return "Storm level " + storm.stormLevel;
            }
        }
    }
}
