// Stand-in for the engine's Addressables and scenes (not the real engine): assets registered under
// a key load at once through handles that a Release invalidates; each object knows its scene.
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine
{
    public partial struct Scene { public string name; }
    public partial class GameObject { public Scene scene; }
    public partial class Rigidbody : Component { }

    public partial class Sprite
    {
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture, rect = rect }; }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation { string PrimaryKey { get; } }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public partial struct AsyncOperationHandle<T>
    {
        internal sealed class Operation { public T result; public bool released; }
        internal Operation operation;
        public T Result => operation != null ? operation.result : default;
        public bool IsValid() { return operation != null && !operation.released; }
        public T WaitForCompletion() { return Result; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator { bool Locate(object key, Type type, out IList<IResourceLocation> locations); }
}

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        private sealed class Location : IResourceLocation { public string PrimaryKey { get; set; } }
        private sealed class Catalog : IResourceLocator
        {
            public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
            {
                bool found = key is string k && assets.TryGetValue(k, out Object asset) && type.IsInstanceOfType(asset);
                locations = found ? new List<IResourceLocation> { new Location { PrimaryKey = (string)key } } : null;
                return found;
            }
        }

        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        public static IEnumerable<IResourceLocator> ResourceLocators { get; } = new IResourceLocator[] { new Catalog() };

        /// <summary>Stand-in only: what the game's content catalog holds under a key.</summary>
        public static void Register(string key, Object asset) { assets[key] = asset; }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            string address = key is IResourceLocation location ? location.PrimaryKey : (string)key;
            assets.TryGetValue(address, out Object asset);
            return new AsyncOperationHandle<T> { operation = new AsyncOperationHandle<T>.Operation { result = asset is T t ? t : default } };
        }

        public static void Release<T>(AsyncOperationHandle<T> handle) { if (handle.operation != null) handle.operation.released = true; }
    }
}

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Texture { public FilterMode filterMode { get; set; } }

    public partial class Texture2D
    {
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length; i++) SetPixel(i % width, i / width, colors[i]); }
    }

    public partial class Object
    {
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) { return FindObjectsOfType(type); }
    }
}
