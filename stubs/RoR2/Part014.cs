// Stand-in for the game's purchasable interactables and outline highlights (not the real game): a
// purchase with its availability and token, and a Highlight that lists itself while enabled.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public partial class PurchaseInteraction : MonoBehaviour
    {
        public bool available = true;
        public bool isDrone;
        public string contextToken;
    }

    public partial class SummonMasterBehavior : MonoBehaviour { }
    public partial class DronePurchaseRepair : MonoBehaviour { }

    public partial class Highlight : MonoBehaviour
    {
        public enum HighlightColor { interactive, teleporter, active, pickup, unavailable, custom }
        private static readonly List<Highlight> highlightList = new List<Highlight>();
        public static readonly ReadOnlyCollection<Highlight> readonlyHighlightList = highlightList.AsReadOnly();
        public bool isOn;
        public HighlightColor highlightColor;
        public Color CustomColor;
        public Renderer targetRenderer;
        private List<Renderer> targetRendererList;

        public void SetTargetRendererList(List<Renderer> renderers) { targetRendererList = renderers; }
        public List<Renderer> GetTargetRendererList() { return targetRendererList; }
        void OnEnable() { highlightList.Add(this); }
        void OnDisable() { highlightList.Remove(this); }
    }
}
