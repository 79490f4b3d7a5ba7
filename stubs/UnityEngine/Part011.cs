// Stand-in for the engine's UI canvas, TextMeshPro text and colliders (not the real engine): plain state
// holders that a test can read back; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public partial class Camera { public int targetDisplay { get; set; } }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int targetDisplay { get; set; }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        public bool raycastTarget { get; set; } = true;
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }
}

namespace TMPro
{
    /// <summary>
    /// Only four alignment values exist in this stub; the real TextMeshPro enum defines many more.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Center = 514 }

    public partial class TMP_FontAsset : Object { }

    public partial class TMP_Text : MaskableGraphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine
{
    public partial class Collider : Component { public bool enabled { get; set; } = true; }
}
