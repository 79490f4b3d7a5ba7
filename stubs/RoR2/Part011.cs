// Stand-in for the game's HUD, its text font and the run (not the real game): each enabled HUD is
// listed with its canvas, the font is set by the language load, and a run is current while it lives.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TMPro;
using UnityEngine;

namespace RoR2
{
    public partial class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; onRunDestroyGlobal?.Invoke(this); }
    }
}

namespace RoR2.UI
{
    public partial class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instancesList = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instancesList.AsReadOnly();
        public Canvas canvas;
        void OnEnable() { instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }
    }

    public partial class HGTextMeshProUGUI : TextMeshProUGUI
    {
        /// <summary>Stand-in: set when the language's fonts load.</summary>
        public static TMP_FontAsset defaultLanguageFont { get; set; }
    }
}
