// Stand-in for a mod that clones a beam prefab (not a real mod).
using BepInEx;
using R2API;
using UnityEngine;

namespace BeamMod
{
    [BepInPlugin("com.stand-in.BeamMod", "BeamMod", "1.0.0")]
    public partial class BeamPlugin : BaseUnityPlugin
    {
        public static GameObject beam;
        void Awake() { beam = PrefabAPI.InstantiateClone(new GameObject("Beam"), "BeamPrefab"); }
    }
}
