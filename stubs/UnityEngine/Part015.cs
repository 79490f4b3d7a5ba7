// Stand-in for the engine members that 015 RunVisualSupport guards (not the real engine): an
// animator with named layers, per-renderer property blocks, mesh triangles, a particle system's
// shape module, raycast hits, asset bundles and network spawning.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class RuntimeAnimatorController : Object { }

    public partial class Animator : Behaviour
    {
        public readonly List<string> layers = new List<string>();
        /// <summary>Stand-in only: the state last played on each layer, by layer index.</summary>
        public readonly Dictionary<int, object> playing = new Dictionary<int, object>();
        public readonly Dictionary<string, bool> parameters = new Dictionary<string, bool>();
        public float updatedTime;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public int GetLayerIndex(string layerName) { return layers.IndexOf(layerName); }
        public void Update(float deltaTime) { updatedTime += deltaTime; }
        public void PlayInFixedTime(string stateName, int layer, float fixedTime) { playing[layer] = stateName; }
        public void PlayInFixedTime(int stateNameHash, int layer, float fixedTime) { playing[layer] = stateNameHash; }
        public void SetBool(string name, bool value) { parameters[name] = value; }
    }

    public sealed partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void Clear() { colors.Clear(); }
        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) { return colors.TryGetValue(name, out Color value) ? value : default(Color); }
        internal void CopyFrom(MaterialPropertyBlock source) { colors.Clear(); foreach (var p in source.colors) colors[p.Key] = p.Value; }
    }

    public partial class Renderer
    {
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.CopyFrom(properties); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { this.properties.CopyFrom(properties); }
    }

    public partial class Mesh
    {
        public int[] triangles { get; set; } = new int[0];
        public bool isReadable { get; set; } = true;
        public int subMeshCount => 1;
        public int[] GetTriangles(int submesh) { return triangles; }
    }

    public enum ParticleSystemShapeType { Sphere = 0, Box = 5, Mesh = 6, MeshRenderer = 13, SkinnedMeshRenderer = 14 }
    public enum ParticleSystemMeshShapeType { Vertex = 0, Edge = 1, Triangle = 2 }

    public partial class ParticleSystem
    {
        private readonly ShapeModule.Settings shapeSettings = new ShapeModule.Settings();
        public bool isPlaying { get; set; } = true;
        public ShapeModule shape => new ShapeModule(shapeSettings);

        /// <summary>A view of the system's shape settings: a copy still changes the system, as in the engine.</summary>
        public partial struct ShapeModule
        {
            internal sealed class Settings
            {
                public bool enabled = true, useMeshMaterialIndex;
                public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Sphere;
                public ParticleSystemMeshShapeType meshShapeType;
                public Mesh mesh;
                public SkinnedMeshRenderer skinnedMeshRenderer;
                public MeshRenderer meshRenderer;
                public int meshMaterialIndex;
            }
            private readonly Settings s;
            internal ShapeModule(Settings settings) { s = settings; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => s.meshShapeType; set => s.meshShapeType = value; }
            public Mesh mesh { get => s.mesh; set => s.mesh = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.skinnedMeshRenderer; set => s.skinnedMeshRenderer = value; }
            public MeshRenderer meshRenderer { get => s.meshRenderer; set => s.meshRenderer = value; }
            public bool useMeshMaterialIndex { get => s.useMeshMaterialIndex; set => s.useMeshMaterialIndex = value; }
            public int meshMaterialIndex { get => s.meshMaterialIndex; set => s.meshMaterialIndex = value; }
        }
    }

    public partial struct RaycastHit
    {
        public float distance;
        public Collider collider { get; set; }
    }

    public partial class AssetBundle : Object
    {
        /// <summary>Stand-in only: the bundle's assets by name.</summary>
        public readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public T LoadAsset<T>(string name) where T : Object { return assets.TryGetValue(name, out Object asset) ? asset as T : null; }
    }
}

namespace UnityEngine.Networking
{
    public partial class NetworkIdentity : Behaviour { public uint netId { get; internal set; } }

    public static partial class NetworkServer
    {
        private static uint lastNetId;
        /// <summary>Gives the object a network id; an object without a NetworkIdentity is refused with an error, as the engine does.</summary>
        public static void Spawn(GameObject obj)
        {
            NetworkIdentity identity = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (!identity) { Debug.LogError("SpawnObject " + obj + " has no NetworkIdentity"); return; }
            identity.netId = ++lastNetId;
        }
    }
}
