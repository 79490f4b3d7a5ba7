// Stand-in for the minimap mod and its MiniMapLibrary (not the real mod): at start each kind's
// setting is bound in the plugin's config; the stage's purchases are tracked, each with a kind from
// its name or token and an active check, and every tracked object gets a map icon under the
// plugin's canvas; icon sprites are loaded from the game's resource paths once and cached by path.
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace MiniMapMod
{
    [BepInPlugin("MiniMap", "MiniMap", "1.0.0")]
    public partial class MiniMapPlugin : BaseUnityPlugin
    {
        public MiniMapLibrary.ISpriteManager SpriteManager = new MiniMapLibrary.SpriteManager();
        private readonly List<MiniMapLibrary.ITrackedObject> TrackedObjects = new List<MiniMapLibrary.ITrackedObject>();
        private MiniMapLibrary.Range3D TrackedDimensions = new MiniMapLibrary.Range3D();
        private bool Enable = true;
        private bool ScannedStaticObjects;
        private Transform canvas;

        void Awake()
        {
            foreach (MiniMapLibrary.InteractableKind kind in Enum.GetValues(typeof(MiniMapLibrary.InteractableKind)))
                MiniMapLibrary.Settings.Register(kind, new MiniMapLibrary.InteractableSetting { Config = new MiniMapLibrary.InteractableConfig
                {
                    Enabled = Config.Bind(kind.ToString(), "Enabled", true, "Show " + kind + " markers on the map."),
                    IconPath = Config.Bind(kind.ToString(), "IconPath", "Textures/MiscIcons/texMysteryIcon", "Resource path of the " + kind + " icon."),
                } });
            canvas = new GameObject("MiniMap Canvas", typeof(RectTransform), typeof(Canvas)).transform;
        }

        /// <summary>The minimap's scan of a new stage: static objects once, then the dynamic ones.</summary>
        public void ScanScene()
        {
            ClearDynamicTrackedObjects();
            if (!ScannedStaticObjects) { ScanStaticTypes(); ScannedStaticObjects = true; }
        }

        /// <summary>Tracks each purchase on the stage: shrines, chests, drones and turrets by name or token, anything else as a utility.</summary>
        private void ScanStaticTypes()
        {
            // This stub scans only PurchaseInteraction objects and picks their kind from the name
            // and token text. The real minimap also tracks other component types, such as the
            // teleporter, each with its own kind.
            foreach (PurchaseInteraction purchase in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
            {
                string n = (purchase.name + " " + purchase.contextToken).ToUpperInvariant();
                MiniMapLibrary.InteractableKind kind = n.Contains("SHRINE") ? MiniMapLibrary.InteractableKind.Shrine : n.Contains("CHEST") ? MiniMapLibrary.InteractableKind.Chest
                    : n.Contains("DRONE") || n.Contains("TURRET") ? MiniMapLibrary.InteractableKind.Drone : MiniMapLibrary.InteractableKind.Utility;
                TrackedObjects.Add(new MiniMapLibrary.Scanner.TrackedObject<PurchaseInteraction>(kind, purchase.gameObject, null) { BackingObject = purchase, ActiveChecker = p => p && p.available });
            }
        }

        private void ClearDynamicTrackedObjects()
        {
            foreach (MiniMapLibrary.ITrackedObject item in TrackedObjects) if (item.DynamicObject) item.Destroy();
            TrackedObjects.RemoveAll(item => item.DynamicObject);
        }

        public void Reset()
        {
            foreach (MiniMapLibrary.ITrackedObject item in TrackedObjects) item.Destroy();
            TrackedObjects.Clear();
            TrackedDimensions = new MiniMapLibrary.Range3D();
            ScannedStaticObjects = false;
        }

        /// <summary>Each frame: a tracked object without a map icon gets one at its place, then every tracked object checks whether it is still active.</summary>
        private void UpdateIconPositions()
        {
            foreach (MiniMapLibrary.ITrackedObject item in TrackedObjects)
            {
                if (!item.MinimapTransform && item.gameObject) item.MinimapTransform = NewIcon(item);
                item.CheckActive();
            }
        }

        private RectTransform NewIcon(MiniMapLibrary.ITrackedObject item)
        {
            GameObject icon = new GameObject(item.gameObject.name + " icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(canvas, false);
            Image image = icon.GetComponent<Image>();
            image.sprite = SpriteManager.GetSprite(item.InteractableType);
            image.color = MiniMapLibrary.Settings.GetColor(item.InteractableType, item.Active);
            RectTransform rect = (RectTransform)icon.transform;
            Vector3 position = item.gameObject.transform.position;
            // The icon takes the world x and z unscaled, and TrackedDimensions is never updated
            // here. The real minimap scales positions into its map's area from the tracked range.
            rect.anchoredPosition = new Vector2(position.x, position.z);
            rect.sizeDelta = new Vector2(10f, 10f);
            return rect;
        }
        void Update() { if (Enable) UpdateIconPositions(); }
    }
}

namespace MiniMapLibrary
{
    public enum InteractableKind { Chest, Utility, Teleporter, Shrine, Special, Printer, LunarPod, Drone, Barrel, Equipment, EnemyMonster, EnemyLunar, EnemyVoid, Minion, Player, Portal, Totem, Neutral, Item, DroneRepair, PressurePlate, ChestPickup, BrokenChest, BrokenBarrel, PingableInteraction, All }

    public partial class InteractableConfig
    {
        public BepInEx.Configuration.ConfigEntry<bool> Enabled;
        public BepInEx.Configuration.ConfigEntry<string> IconPath;
    }

    public partial class InteractableSetting { public InteractableConfig Config; public Color ActiveColor = Color.yellow, InactiveColor = Color.grey; }

    public static partial class Settings
    {
        private static readonly Dictionary<InteractableKind, InteractableSetting> settings = new Dictionary<InteractableKind, InteractableSetting>();
        /// <summary>What the minimap's config binding at its start does for one kind.</summary>
        public static void Register(InteractableKind kind, InteractableSetting setting) { settings[kind] = setting; }
        public static InteractableSetting GetSetting(InteractableKind kind) { return settings.TryGetValue(kind, out InteractableSetting s) ? s : new InteractableSetting(); }
        public static Color GetColor(InteractableKind kind, bool active) { InteractableSetting s = GetSetting(kind); return active ? s.ActiveColor : s.InactiveColor; }
    }

    public partial class Range3D
    {
        public Vector3 min, max;
        public void CheckValue(Vector3 position) { min = Vector3.Min(min, position); max = Vector3.Max(max, position); }
    }

    public interface ISpriteManager { Sprite GetSprite(InteractableKind kind); }

    public interface ITrackedObject
    {
        GameObject gameObject { get; set; }
        RectTransform MinimapTransform { get; set; }
        InteractableKind InteractableType { get; set; }
        bool DynamicObject { get; set; }
        bool Active { get; }
        void Destroy();
        void CheckActive();
    }

    public partial class SpriteManager : ISpriteManager
    {
        public Sprite GetSprite(InteractableKind kind) { return GetOrCache(Settings.GetSetting(kind).Config?.IconPath.Value ?? "Textures/MiscIcons/texMysteryIcon"); }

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

namespace MiniMapLibrary.Scanner
{
    public partial class TrackedObject<T> : ITrackedObject where T : MonoBehaviour
    {
        public TrackedObject(InteractableKind kind, GameObject gameObject, RectTransform minimapTransform) { InteractableType = kind; this.gameObject = gameObject; MinimapTransform = minimapTransform; }
        public GameObject gameObject { get; set; }
        public RectTransform MinimapTransform { get; set; }
        public InteractableKind InteractableType { get; set; }
        public bool DynamicObject { get; set; }
        public T BackingObject { get; set; }
        public Func<T, bool> ActiveChecker { get; set; }
        public bool Active { get; private set; } = true;
        public void CheckActive() { Active = ActiveChecker == null || ActiveChecker(BackingObject); }
        public void Destroy() { if (MinimapTransform) UnityEngine.Object.Destroy(MinimapTransform.gameObject); }
    }
}
