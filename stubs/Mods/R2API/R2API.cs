// Stand-in for the modding API R2API (not the real mod): the network-compatibility attribute and
// prefab cloning.
using System;
using BepInEx;
using UnityEngine;

namespace R2API
{
    [BepInPlugin("com.bepis.r2api", "R2API", "1.0.0")]
    public partial class R2API : BaseUnityPlugin { }

    public static partial class PrefabAPI
    {
        /// <summary>The clones registered to be spawned over the network.</summary>
        public static readonly System.Collections.Generic.List<GameObject> networkedPrefabs = new System.Collections.Generic.List<GameObject>();

        public static GameObject InstantiateClone(GameObject g, string nameToSet) { return InstantiateClone(g, nameToSet, true); }

        /// <summary>
        /// Unlike R2API, which parents the clone under an inactive holder so it stays a prefab,
        /// this stub puts the clone straight into the scene.
        /// </summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork)
        {
            GameObject clone = UnityEngine.Object.Instantiate(g);
            clone.name = nameToSet;
            if (registerNetwork) networkedPrefabs.Add(clone);
            return clone;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel compatibility) { CompatibilityLevel = compatibility; }
    }
}
