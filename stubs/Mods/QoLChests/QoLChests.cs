// Stand-in for the mod QoLChests (not the real mod): interactables are sorted into categories
// whose outline can be switched on in its config; a used interactable is marked and its colliders
// switched off, unless its name is blacklisted.
using System;
using System.Collections.Generic;
using BepInEx;
using Faust.QoLChests.Api;
using Faust.QoLChests.Components;
using Faust.QoLChests.Configs;
using RoR2;
using UnityEngine;

namespace Faust.QoLChests
{
    [BepInPlugin("Faust.QoLChests", "QoLChests", "1.3.6")]
    public partial class QoLChestsPlugin : BaseUnityPlugin { }

    public static partial class Utils
    {
        public static Collider[] DisableColliders(GameObject gameObject)
        {
            Collider[] colliders = gameObject.GetComponentsInChildren<Collider>();
            foreach (Collider collider in colliders) collider.enabled = false;
            return colliders;
        }
    }
}

namespace Faust.QoLChests.Configs
{
    public enum InteractableCategory { Chest, Shop, Scrapper, Duplicator, Drone, Turret, StealthChest, Shrine, Lockbox, Barrel, NewtStatue, PressurePlate, EquipmentBarrel, LunarChest, VoidChest }

    public partial class ModConfig
    {
        public static ModConfig Instance { get; } = new ModConfig();
        public readonly HashSet<InteractableCategory> disabledCategories = new HashSet<InteractableCategory>();
        public Color HighlightColor = new Color(0f, 0.8f, 1f);
        public bool IsCategoryHighlightEnabled(InteractableCategory category) { return !disabledCategories.Contains(category); }
    }
}

namespace Faust.QoLChests.Api
{
    public static partial class QoLChestsApi
    {
        private static readonly HashSet<string> blackList = new HashSet<string>();
        public static void BlackListInteractable(string name) { blackList.Add(name); }
        public static bool IsBlackListed(string name) { return blackList.Contains(name); }
    }
}

namespace Faust.QoLChests.Components
{
    public partial class InteractableUsed : MonoBehaviour { }

    public partial class InteractableHighlightCategoryMarker : MonoBehaviour
    {
        public InteractableCategory Category;
        public InteractableHighlightCategoryMarker SetCategory(InteractableCategory category) { Category = category; return this; }
    }
}

namespace Faust.QoLChests.Handlers
{
    public static partial class HighlightHandler
    {
        /// <summary>Lights the object's outline in the configured colour.</summary>
        public static void Enable(GameObject gameObject, bool refresh)
        {
            Highlight highlight = gameObject.GetComponent<Highlight>();
            if (!highlight) return;
            highlight.isOn = true;
            highlight.highlightColor = Highlight.HighlightColor.custom;
            highlight.CustomColor = ModConfig.Instance.HighlightColor;
        }
    }

    public static partial class InteractableRegistry
    {
        private static readonly Dictionary<string, InteractableCategory> registered = new Dictionary<string, InteractableCategory>();
        public static void Register(string name, InteractableCategory category) { registered[name] = category; }
        public static bool IsRegistered(string name, out InteractableCategory category) { return registered.TryGetValue(name.Replace("(Clone)", ""), out category); }
    }
}

namespace Faust.QoLChests.Hooks
{
    public static partial class ShopHooks
    {
        /// <summary>The hook on a purchase's interaction: a used interactable is marked, unlit and made
        /// intangible, unless blacklisted.</summary>
        public static void PurchaseInteractionOnInteractionBegin(Action<PurchaseInteraction> orig, PurchaseInteraction self)
        {
            orig(self);
            if (QoLChestsApi.IsBlackListed(self.gameObject.name)) return;
            self.gameObject.AddComponent<InteractableUsed>();
            Highlight highlight = self.GetComponent<Highlight>();
            if (highlight) highlight.isOn = false;
            Faust.QoLChests.Utils.DisableColliders(self.gameObject);
        }
    }
}
