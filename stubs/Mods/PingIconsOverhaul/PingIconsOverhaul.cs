// Stand-in for the icon mod PingIconsOverhaul (not the real mod): a table from an interactable's
// prefab name to the icon art in its bundle; Start opens the bundle, whose art is one sprite per
// name in artNames.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace PingIconsOverhaul
{
    public partial class PingIcon { public string texName; }

    [BepInPlugin("PingIconsOverhaul", "PingIconsOverhaul", "1.0.0")]
    public partial class PingIconsOverhaul : BaseUnityPlugin
    {
        public static Dictionary<string, PingIcon> INTERACTABLES = new Dictionary<string, PingIcon>
        {
            ["Chest1"] = new PingIcon { texName = "texChestIcon" },
            ["CategoryChestDamage"] = new PingIcon { texName = "texDamageChestIcon" },
            ["CategoryChest2Damage Variant"] = new PingIcon { texName = "texDamageChestIcon" },
            ["Lockbox"] = new PingIcon { texName = "texLockboxIcon" },
            ["ShrineHalcyonite"] = new PingIcon { texName = "texShrineHalcyonIcon" }
        };
        public static AssetBundle bundle;
        /// <summary>Stand-in only: the art the bundle file holds.</summary>
        public static readonly List<string> artNames = new List<string> { "texChestIcon", "texDamageChestIcon", "texLockboxIcon", "texShrineHalcyonIcon" };

        void Start()
        {
            bundle = new AssetBundle { name = "pingicons" };
            foreach (string art in artNames) bundle.assets[art] = new Sprite { name = art };
        }
    }
}
