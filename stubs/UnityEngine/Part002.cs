// Stand-in for the Unity engine's meshes, renderers, textures, cameras, lights and UI images
// (not the real engine): plain data. A camera "renders" by clearing its target to its background
// colour; Texture2D.ReadPixels copies the active render texture.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 = 5, RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public partial class Transform
    {
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { rotation = Quaternion.LookRotation(worldPosition - position, worldUp); }
    }

    public partial class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int vertexCount => vertices.Length;
        public Bounds bounds
        {
            get
            {
                if (vertices.Length == 0) return new Bounds();
                Bounds b = new Bounds(vertices[0], Vector3.zero);
                foreach (Vector3 v in vertices) b.Encapsulate(v);
                return b;
            }
        }
    }

    public partial class Material : Object { }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public bool receiveShadows { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        internal virtual Mesh DrawnMesh => null;
        /// <summary>The drawn mesh's bounds, scaled and moved into world space (rotation ignored).</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Bounds b = mesh.bounds;
                return new Bounds(transform.position + Vector3.Scale(transform.lossyScale, b.center), Vector3.Scale(transform.lossyScale, b.size));
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;
        /// <summary>
        /// Copies the shared mesh's vertices unchanged, so no bone or blend-shape deformation is
        /// applied; Unity bakes the skinned pose as it currently appears.
        /// </summary>
        public void BakeMesh(Mesh mesh) { mesh.vertices = (Vector3[])sharedMesh.vertices.Clone(); mesh.triangles = sharedMesh.triangles; }
    }
    public partial class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public partial class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh { get { MeshFilter f = GetComponent<MeshFilter>(); return f ? f.sharedMesh : null; } }
    }
    public partial class ParticleSystemRenderer : Renderer { }
    public partial class TrailRenderer : Renderer { }
    public partial class LineRenderer : Renderer { }

    public partial class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public partial class Texture2D : Texture
    {
        private Color[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat; pixels = new Color[width * height];
        }
        /// <summary>
        /// An out-of-range x or y indexes past the array, or into another row, and can throw here;
        /// Unity clamps or repeats such coordinates according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { return pixels[y * width + x]; }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture this stub throws, while Unity reads from the screen
            // instead.
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels without an active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, from.pixels[((int)source.y + y) * from.width + (int)source.x + x]);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public partial class RenderTexture : Texture
    {
        internal readonly Color[] pixels;
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Builds a fresh texture on every call and ignores the format; Unity hands out pooled
        /// textures and may reuse one released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return new RenderTexture(width, height, depthBuffer); }
        public static void ReleaseTemporary(RenderTexture temp) { DestroyImmediate(temp); }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; set; }
    }

    public partial class Camera : Behaviour
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public void Render()
        {
            // Only a solid-colour clear is imitated, so the target ends up as a flat background
            // colour; no scene objects are drawn into it, unlike Unity's Render.
            if (targetTexture && clearFlags == CameraClearFlags.SolidColor) for (int i = 0; i < targetTexture.pixels.Length; i++) targetTexture.pixels[i] = backgroundColor;
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightShadows shadows { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour { }
    public partial class MaskableGraphic : Graphic { }
    public partial class Image : MaskableGraphic { public Sprite sprite { get; set; } }
    public partial class RawImage : MaskableGraphic { public Texture texture { get; set; } }
}
