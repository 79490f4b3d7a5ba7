// Stand-in for the game's survivor and body catalogs and the skin data a skin binds renderers
// with (not the real game): survivors with body and display prefabs, body index lookup by prefab.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class SurvivorDef { public GameObject bodyPrefab; public GameObject displayPrefab; }

    public static partial class SurvivorCatalog
    {
        private static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static ResourceAvailability availability = new ResourceAvailability();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
        /// <summary>Stand-in only: what the game's catalog init does for one survivor.</summary>
        public static void Register(SurvivorDef def) { survivorDefs.Add(def); }
    }

    public static partial class BodyCatalog
    {
        public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
        {
            CharacterBody body = bodyPrefab ? bodyPrefab.GetComponent<CharacterBody>() : null;
            return body ? body.bodyIndex : BodyIndex.None;
        }
    }

    public partial class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo { public Renderer renderer; }
    }

    public partial class SkinDefParams : ScriptableObject
    {
        public SkinDef.MeshReplacement[] meshReplacements;
        public CharacterModel.RendererInfo[] rendererInfos;
    }

    public partial class SkinDef
    {
        public struct MeshReplacement { public Renderer renderer; }
        public partial class RuntimeSkin { }

        public SkinDefParams skinDefParams;
        public GameObject rootObject;
        public MeshReplacement[] meshReplacements;
        public CharacterModel.RendererInfo[] rendererInfos;
        private RuntimeSkin _runtimeSkin;
    }
}
