// Stand-in for the mod BalancedFasterInteractables (not the real mod): a purchase delay that the
// plugin scales each frame through PurchaseDelay.Update(float).
using BepInEx;
using UnityEngine;

namespace BalancedFasterInteractables
{
    [BepInPlugin("com.stand-in.BalancedFasterInteractables", "BalancedFasterInteractables", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        public PurchaseDelay delay;
        void Awake() { delay = gameObject.AddComponent<PurchaseDelay>(); }
        void LateUpdate() { delay.Update(0.5f); }

        public partial class PurchaseDelay : MonoBehaviour
        {
            public float delay = 1f;
            public void Update(float scale) { delay = scale; }
        }
    }
}
