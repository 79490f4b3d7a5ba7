// Stand-in for the game's skin types (not the real game): a body with its index, the skin
// catalog keyed by body, and a model skin controller whose ApplySkinAsync applies skins[index].
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public partial class ResourceAvailability
    {
        public bool available { get; private set; }
        public void MakeAvailable() { available = true; }
    }

    public partial class CharacterBody : MonoBehaviour
    {
        public BodyIndex bodyIndex = BodyIndex.None;
    }

    public partial class SkinDef : ScriptableObject
    {
        /// <summary>Stand-in only: the models this skin was applied to.</summary>
        public readonly List<GameObject> appliedTo = new List<GameObject>();
        public IEnumerator ApplyAsync(GameObject model) { appliedTo.Add(model); yield return null; }
    }

    public static partial class SkinCatalog
    {
        private static readonly Dictionary<BodyIndex, SkinDef[]> bodySkins = new Dictionary<BodyIndex, SkinDef[]>();
        public static ResourceAvailability availability = new ResourceAvailability();
        public static SkinDef[] GetBodySkinDefs(BodyIndex bodyIndex) { return bodySkins.TryGetValue(bodyIndex, out SkinDef[] skins) ? skins : new SkinDef[0]; }
        /// <summary>Stand-in only: what the game's catalog init does for one body.</summary>
        public static void SetBodySkinDefs(BodyIndex bodyIndex, SkinDef[] skins) { bodySkins[bodyIndex] = skins; }
    }

    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        public int currentSkinIndex = -1;
        public IEnumerator ApplySkinAsync(int skinIndex)
        {
            currentSkinIndex = skinIndex;
            return skins[skinIndex].ApplyAsync(gameObject);
        }
    }
}
