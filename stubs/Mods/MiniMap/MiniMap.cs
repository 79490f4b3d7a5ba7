// Stand-in for the minimap mod and its MiniMapLibrary (not the real mod): icon sprites are loaded
// from the game's resource paths once and cached by path.
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;

namespace MiniMapMod
{
    [BepInPlugin("MiniMap", "MiniMap", "1.0.0")]
    public partial class MiniMapPlugin : BaseUnityPlugin
    {
        public MiniMapLibrary.SpriteManager SpriteManager = new MiniMapLibrary.SpriteManager();
    }
}

namespace MiniMapLibrary
{
    public partial class SpriteManager
    {
        private readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>();

        public Sprite GetOrCache(string path)
        {
            if (SpriteCache.TryGetValue(path, out Sprite cached)) return cached;
            Sprite sprite = LegacyResourcesAPI.Load<Sprite>(path);
            SpriteCache[path] = sprite;
            return sprite;
        }
    }
}
