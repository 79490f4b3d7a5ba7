// Stand-in for the item mod vanillaVoid (not the real mod): its void shell clones an effect prefab.
using BepInEx;
using R2API;
using UnityEngine;

namespace vanillaVoid
{
    [BepInPlugin("com.stand-in.vanillaVoid", "vanillaVoid", "1.0.0")]
    public partial class VanillaVoidPlugin : BaseUnityPlugin
    {
        void Awake() { new Items.VoidShell().CreateInteractable(); }
    }
}

namespace vanillaVoid.Items
{
    public partial class VoidShell
    {
        public static GameObject effect;
        public void CreateInteractable() { effect = PrefabAPI.InstantiateClone(new GameObject("VoidShellEffect"), "VoidShellVFX"); }
    }
}
