// Stand-in for the survivor mod Ultron (not the real mod): it clones its display prefab.
using BepInEx;
using R2API;
using UnityEngine;

namespace Ultron
{
    [BepInPlugin("com.stand-in.Ultron", "Ultron", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        public static GameObject display;
        void Awake() { CreateUltronBody(); }
        void CreateUltronBody() { display = PrefabAPI.InstantiateClone(new GameObject("mdlUltron"), "RobUltronDisplay", true); }
    }
}
