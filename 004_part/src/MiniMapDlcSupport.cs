/*
 * Adds minimap markers for interactables the minimap plugin's own scans leave out, and restyles
 * marker icons to follow the game's ping icons. Awake binds the settings and hooks the plugin's
 * static scan, scene scan, reset, icon-position and dynamic-clear methods through Harmony. The
 * scan, icon and clear hooks edit the plugin's private tracked-object list in place. Added markers
 * wrap a library TrackedObject in PlateMarker, RepairMarker or UniqueMarker, which forward to it
 * and restyle the map image whenever CheckActive runs. Static caches, scratch sets and throttle
 * times are shared across hooks, and ResetScan clears them together so the next scan runs at once.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MiniMapLibrary;
using MiniMapLibrary.Scanner;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

[BepInPlugin("ClientSideRepairs.MiniMapDlcSupport", "Mini Map Ping Icons", "1.4.4")]
[BepInDependency("MiniMap", BepInDependency.DependencyFlags.HardDependency)]
public class MiniMapDlcSupport : BaseUnityPlugin
{
    Harmony harmony;
    /// <summary>
    /// Maps an object to its repair marker while one RefreshRepairDrones call runs; it is cleared
    /// before and after use, so it holds nothing between calls.
    /// </summary>
    static readonly Dictionary<GameObject, RepairMarker> repairScratch = new Dictionary<GameObject, RepairMarker>();
    /// <summary>
    /// Objects already on the map during one UpdateMarkers pass, stored in canonical form so that
    /// any child part of a drone scrapper or combiner counts as the station itself.
    /// </summary>
    static readonly HashSet<GameObject> knownScratch = new HashSet<GameObject>();
    static readonly IComparer<MonoBehaviour> instanceOrder = Comparer<MonoBehaviour>.Create((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
    static ConfigEntry<bool> stationEnabled, fallbackEnabled, uniqueEnabled;
    static ConfigEntry<float> markerSize;
    /// <summary>
    /// Repair-drone purchases found during one throttled RefreshRepairDrones scan; emptied in that
    /// method's finally block.
    /// </summary>
    static readonly List<PurchaseInteraction> repairCandidates = new List<PurchaseInteraction>();
    /// <summary>
    /// Unscaled-time thresholds for the five-second UpdateMarkers scan and the two-second repair
    /// scan; zero, as set by ResetScan, lets the next call run at once.
    /// </summary>
    static float nextScan;
    static float nextRepairScan;
    /// <summary>
    /// Generated sprites keyed by InteractableIconArt.CacheKey; ResetScan leaves this alone, so
    /// each texture is built once per key for the plugin's lifetime.
    /// </summary>
    static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
    /// <summary>
    /// Per-object state for ApplyPingMapIcons: Eligible is decided once when the entry is created,
    /// Image is the marker's cached UI image, and Sprite is the last ping icon, fetched again when
    /// RefreshAt passes.
    /// </summary>
    sealed class PingMapIcon
    {
        public Image Image;
        public Sprite Sprite;
        public float RefreshAt;
        public bool Eligible;
    }
    /// <summary>
    /// Both caches are keyed by game object and flushed every ten seconds by ApplyPingMapIcons,
    /// which drops entries for destroyed objects and makes eligibility be worked out again.
    /// </summary>
    static readonly Dictionary<GameObject, PingMapIcon> pingMapIcons = new Dictionary<GameObject, PingMapIcon>();
    static readonly Dictionary<GameObject, bool> explosiveCache = new Dictionary<GameObject, bool>();
    /// <summary>
    /// Bound once in Awake to PingIndicator's GetInteractableIcon found by reflection, so the
    /// frequent icon hook calls it directly.
    /// </summary>
    static Func<GameObject, Sprite> getPingIcon;
    static float nextIconCacheClear;

    /// <summary>
    /// Harmony field references to private fields, read for a combiner's busy flag and whether a
    /// plate is pressed; callers check them for null before use.
    /// </summary>
    static readonly AccessTools.FieldRef<DroneCombinerController, bool> stationBusy = AccessTools.FieldRefAccess<DroneCombinerController, bool>("_isBusy");
    static readonly AccessTools.FieldRef<PressurePlateController, bool> plateDown = AccessTools.FieldRefAccess<PressurePlateController, bool>("switchDown");

    static readonly HashSet<string> ignored = new HashSet<string>
    {
        "GenericPickupController",
        "PickupPickerController",
        "TieredPickupPickerController",
        "DummyPingableInteraction",
        "ProxyInteraction",
        "VehicleSeat",
        "GatewayProjectileController",
    };
    /// <summary>
    /// Collector shared by UpdateMarkers: Collect fills its Plates, Interactables and Providers
    /// lists, which stay usable until Clear runs in UpdateMarkers' finally block or in ResetScan.
    /// </summary>
    static readonly MinimapScanCandidates scanCandidates = new MinimapScanCandidates(ignored, instanceOrder);

    /// <summary>
    /// Per-marker cache of GetComponent lookups: the Image is tied to a map transform, the plate
    /// and ping provider to an owner object, so each is looked up again only when its target
    /// changes or the cached component is destroyed.
    /// </summary>
    sealed class MarkerComponents
    {
        Image image;
        GameObject owner;
        PressurePlateController plate;
        PingInfoProvider provider;
        public Image Image(RectTransform transform)
        {
            if (!transform) return null;
            // Unity's null test is also true for destroyed components, so a destroyed image or a
            // marker moved to another transform makes this fetch again.
            if (!image || image.transform != transform) image = transform.GetComponent<Image>();
            return image;
        }
        void SetOwner(GameObject value)
        {
            // A new owner drops both cached components, so a following Plate or Provider call on
            // the new object fetches fresh.
            if (owner == value) return;
            owner = value;
            plate = null;
            provider = null;
        }
        public PressurePlateController Plate(GameObject value)
        {
            SetOwner(value);
            // When the owner has no PressurePlateController, plate stays null and the lookup
            // repeats on each call.
            if (!plate && owner) plate = owner.GetComponent<PressurePlateController>();
            return plate;
        }
        public PingInfoProvider Provider(GameObject value)
        {
            SetOwner(value);
            if (!provider && owner) provider = owner.GetComponent<PingInfoProvider>();
            return provider;
        }
    }

    /// <summary>
    /// Wrapper for pressure plate markers that forwards the tracking members to the library object
    /// and, on each CheckActive, sets sprite, pressed tint, visibility and size.
    /// </summary>
    sealed class PlateMarker : ITrackedObject
    {
        readonly ITrackedObject backing;
        readonly MarkerComponents components = new MarkerComponents();
        public PlateMarker(ITrackedObject item) { backing = item; }
        public GameObject gameObject { get => backing.gameObject; set => backing.gameObject = value; }
        public RectTransform MinimapTransform { get => backing.MinimapTransform; set => backing.MinimapTransform = value; }
        public MiniMapLibrary.InteractableKind InteractableType { get => backing.InteractableType; set => backing.InteractableType = value; }
        public bool DynamicObject { get => backing.DynamicObject; set => backing.DynamicObject = value; }
        public bool Active => backing.Active;
        public void Destroy() => backing.Destroy();
        public void CheckActive()
        {
            // The backing check runs first so Active reflects the current state before it drives
            // the image.
            backing.CheckActive();
            if (!gameObject || !MinimapTransform) return;
            var image = components.Image(MinimapTransform);
            if (!image) return;
            var plate = components.Plate(gameObject);
            var info = components.Provider(gameObject);
            // A ping icon override on the plate's PingInfoProvider takes precedence over the
            // generated plate sprite.
            image.sprite = info && info.pingIconOverride ? info.pingIconOverride : SpriteFor("PRESSUREPLATE");
            // Tinted green while the plate's private switchDown flag is set; white otherwise, or
            // when the field reference is missing.
            image.color = plate && plateDown != null && plateDown(plate) ? new Color(.35f, 1f, .45f) : Color.white;
            image.enabled = Active;
            // Plates are drawn two units larger than other added markers: the default size 9 gives
            // an 11 by 11 marker.
            MinimapTransform.sizeDelta = new Vector2(markerSize.Value + 2f, markerSize.Value + 2f);
        }
    }

    /// <summary>
    /// Wrapper for repairable drone markers; fallback is the minimap's own DroneRepair sprite,
    /// passed in by RefreshRepairDrones and used when the object has no ping icon override.
    /// </summary>
    class RepairMarker : ITrackedObject
    {
        readonly ITrackedObject backing;
        readonly Sprite fallback;
        readonly MarkerComponents components = new MarkerComponents();

        public RepairMarker(ITrackedObject b, Sprite s) { backing = b; fallback = s; }
        public GameObject gameObject { get => backing.gameObject; set => backing.gameObject = value; }
        public RectTransform MinimapTransform { get => backing.MinimapTransform; set => backing.MinimapTransform = value; }
        public MiniMapLibrary.InteractableKind InteractableType { get => backing.InteractableType; set => backing.InteractableType = value; }
        public bool DynamicObject { get => backing.DynamicObject; set => backing.DynamicObject = value; }
        public bool Active => backing.Active;
        public void Destroy() => backing.Destroy();

        public void CheckActive()
        {
            backing.CheckActive();
            var image = components.Image(MinimapTransform);
            if (!image) return;
            var info = components.Provider(gameObject);
            image.sprite = info && info.pingIconOverride ? info.pingIconOverride : fallback;
            // Colour follows the DroneRepair setting for the active or inactive state; size is
            // left as the minimap set it.
            image.color = Settings.GetColor(MiniMapLibrary.InteractableKind.DroneRepair, Active);
            image.enabled = Active;
        }
    }

    /// <summary>
    /// Wrapper for added or replaced markers that shows a generated icon, dims it when inactive and
    /// applies the configured marker size.
    /// </summary>
    class UniqueMarker : ITrackedObject
    {
        readonly ITrackedObject backing;
        readonly Sprite sprite;
        readonly string symbol;
        readonly MarkerComponents components = new MarkerComponents();
        public UniqueMarker(ITrackedObject b, string key, Sprite s)
        {
            backing = b;
            sprite = s;
            symbol = InteractableIconArt.SymbolFor(key);
        }
        public GameObject gameObject { get => backing.gameObject; set => backing.gameObject = value; }
        public RectTransform MinimapTransform { get => backing.MinimapTransform; set => backing.MinimapTransform = value; }
        public MiniMapLibrary.InteractableKind InteractableType { get => backing.InteractableType; set => backing.InteractableType = value; }
        public bool DynamicObject { get => backing.DynamicObject; set => backing.DynamicObject = value; }
        public bool Active => backing.Active;
        public void Destroy() => backing.Destroy();
        public void CheckActive()
        {
            backing.CheckActive();
            var image = components.Image(MinimapTransform);
            if (!image) return;
            image.sprite = sprite;
            var colour = Settings.GetColor(InteractableType, Active);
            // Inactive markers are capped at a quarter alpha: a setting alpha of 0.8 becomes 0.25,
            // while 0.1 stays 0.1.
            if (!Active) colour.a = Math.Min(colour.a, .25f);
            image.color = colour;
            // markerSize is read on each check, so changing the setting resizes markers on their
            // next check.
            MinimapTransform.sizeDelta = new Vector2(markerSize.Value, markerSize.Value);
        }
    }

    void Awake()
    {
        stationEnabled = Config.Bind("Icons", "Drone station", true, "Show drone combining/upgrade station markers.");
        fallbackEnabled = Config.Bind("Icons", "Missing interactable markers", true, "Track world interactables omitted by the original scanners.");
        uniqueEnabled = Config.Bind("Icons", "Custom missing icons", true, "Add vanilla-style icons only for missing or mystery markers. Existing icons remain unchanged.");
        // BepInEx clamps this value to the range 6 through 24.
        markerSize = Config.Bind("Icons", "Missing icon size", 9f, new ConfigDescription("Size of added missing-interactable markers; existing markers keep their original size.", new AcceptableValueRange<float>(6f, 24f)));
        // Bound, but the returned entry is discarded and no code here reads it.
        Config.Bind("Icons", "Drone station size", 9f, "Legacy station-size setting retained for compatibility.");
        harmony = new Harmony("ClientSideRepairs.MiniMapDlcSupport");
        var plugin = AccessTools.TypeByName("MiniMapMod.MiniMapPlugin");
        // The arguments after the target are prefix, postfix, transpiler, finalizer and IL
        // manipulator; this is the only prefix, and the other hooks run as postfixes.
        harmony.Patch(
            AccessTools.Method(plugin, "ClearDynamicTrackedObjects"),
            new HarmonyMethod(typeof(MiniMapDlcSupport), nameof(ClearDynamicMarkers)), null, null, null, null);
        harmony.Patch(
            AccessTools.Method(plugin, "ScanStaticTypes"), null,
            new HarmonyMethod(typeof(MiniMapDlcSupport), nameof(UpdateMarkers)), null, null, null);
        harmony.Patch(
            AccessTools.Method(plugin, "Reset"), null,
            new HarmonyMethod(typeof(MiniMapDlcSupport), nameof(ResetScan)), null, null, null);
        harmony.Patch(
            AccessTools.Method(plugin, "ScanScene"), null,
            new HarmonyMethod(typeof(MiniMapDlcSupport), nameof(RefreshRepairDrones)), null, null, null);
        // Creating the delegate this way needs a static method with exactly this signature; the
        // lookup happens once here.
        getPingIcon = (Func<GameObject, Sprite>)Delegate.CreateDelegate(typeof(Func<GameObject, Sprite>), AccessTools.Method(typeof(PingIndicator), "GetInteractableIcon", new[] { typeof(GameObject) }));
        harmony.Patch(
            AccessTools.Method(plugin, "UpdateIconPositions"), null,
            new HarmonyMethod(typeof(MiniMapDlcSupport), nameof(ApplyPingMapIcons)), null, null, null);
        Logger.LogInfo("Minimap world-object icons follow native and modded ping icons; repairable drone markers retained.");
        Logger.LogInfo("Pressure plates have dedicated markers; explosive pots/barrels are omitted from the map. Loot barrels retained.");
    }

    void OnDestroy() { harmony?.UnpatchSelf(); ResetScan(); }
    /// <summary>
    /// Clears every per-scene cache and scratch collection and zeroes all throttle times; the
    /// sprite cache survives.
    /// </summary>
    static void ResetScan()
    {
        repairCandidates.Clear();
        repairScratch.Clear();
        knownScratch.Clear();
        scanCandidates.Clear();
        nextIconCacheClear = nextRepairScan = nextScan = 0f;
        pingMapIcons.Clear();
        explosiveCache.Clear();
    }

    /// <summary>
    /// Postfix on the plugin's icon-position update; Harmony fills the triple-underscore parameters
    /// from the plugin's private fields of the same names.
    /// </summary>
    static void ApplyPingMapIcons(List<ITrackedObject> ___TrackedObjects, bool ___Enable)
    {
        if (!___Enable || getPingIcon == null) return;
        // Explosive markers are pruned on every position update as well as on the five-second
        // scan.
        RemoveExplosiveMarkers(___TrackedObjects);
        float now = Time.unscaledTime;
        // Every ten seconds both caches are flushed, so stale keys vanish and eligibility is
        // recomputed for objects that changed.
        if (now >= nextIconCacheClear)
        {
            pingMapIcons.Clear();
            explosiveCache.Clear();
            nextIconCacheClear = now + 10f;
        }
        foreach (var item in ___TrackedObjects)
        {
            var obj = item.gameObject;
            // Plate markers set their own sprite in PlateMarker.CheckActive, so they are left out
            // here.
            if (!obj || !item.MinimapTransform || item is PlateMarker) continue;
            if (!pingMapIcons.TryGetValue(obj, out var cached))
            {
                // Eligibility uses the marker kind's name, whether the object belongs to a
                // character body and whether it is a repair point.
                string key = item.InteractableType.ToString();
                cached = new PingMapIcon
                {
                    Eligible = MiniMapIconPolicy.ShouldMatchPing(key,
                        obj.GetComponentInParent<CharacterBody>() != null,
                        IsRepairPoint(obj.GetComponent<PurchaseInteraction>()))
                };
                pingMapIcons.Add(obj, cached);
            }
            if (!cached.Eligible) continue;
            // Rebind when the cached image was destroyed or the marker now uses another map
            // transform.
            if (!cached.Image || cached.Image.transform != item.MinimapTransform) cached.Image = item.MinimapTransform.GetComponent<Image>();
            if (!cached.Image) continue;
            // The ping icon is fetched at most every half second per object; a null result keeps
            // the image's current sprite.
            if (now >= cached.RefreshAt)
            {
                cached.Sprite = getPingIcon(obj);
                cached.RefreshAt = now + .5f;
            }
            if (cached.Sprite) cached.Image.sprite = cached.Sprite;
        }
    }

    /// <summary>
    /// A missing or destroyed purchase counts as no repair point without consulting the policy.
    /// </summary>
    static bool IsRepairPoint(PurchaseInteraction p)
    {
        return p && MiniMapIconPolicy.IsRepairDrone(p.gameObject.name, p.contextToken,
            p.GetComponent<SummonMasterBehavior>() != null,
            p.GetComponent<DronePurchaseRepair>() != null);
    }

    /// <summary>
    /// Postfix on the plugin's scene scan that puts repairable drones under RepairMarker wrappers.
    /// Every call removes other entries for objects already wrapped; at most every two seconds it
    /// also looks for new available repair purchases, takes over the map transform of any existing
    /// marker for each object and adds a wrapper.
    /// </summary>
    static void RefreshRepairDrones(List<ITrackedObject> ___TrackedObjects, Range3D ___TrackedDimensions, bool ___Enable, ISpriteManager ___SpriteManager)
    {
        if (!___Enable || !fallbackEnabled.Value) return;
        var setting = Settings.GetSetting(MiniMapLibrary.InteractableKind.DroneRepair);
        if (setting.Config == null || !setting.Config.Enabled.Value) return;
        var existing = repairScratch;
        existing.Clear();
        try
        {
            // Indexes current repair markers by object; a later duplicate for the same object
            // overwrites the earlier one.
            foreach (var item in ___TrackedObjects) if (item is RepairMarker repair && item.gameObject) existing[item.gameObject] = repair;
            // Backward iteration keeps RemoveAt from skipping items; any other entry sharing an
            // object with a RepairMarker is destroyed so the drone shows one marker.
            for (int i = ___TrackedObjects.Count - 1; i >= 0; --i)
            {
                var item = ___TrackedObjects[i];
                if (item is RepairMarker || !item.gameObject || !existing.ContainsKey(item.gameObject)) continue;
                item.Destroy();
                ___TrackedObjects.RemoveAt(i);
            }
            // This return still runs the finally block, so the scratch map is cleared on the
            // throttled path too.
            if (Time.unscaledTime < nextRepairScan) return;
            nextRepairScan = Time.unscaledTime + 2f;
            var instances = InstanceTracker.GetInstancesList<PurchaseInteraction>();
            for (int i = 0; i < instances.Count; i++)
            {
                var p = instances[i];
                if (p && p.isActiveAndEnabled && p.available && !existing.ContainsKey(p.gameObject) && IsRepairPoint(p)) repairCandidates.Add(p);
            }
            // Sorting by instance ID gives a fixed processing order whatever the order of the
            // tracker's list.
            repairCandidates.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            foreach (var p in repairCandidates)
            {
                var obj = p.gameObject;
                // Guards against two purchase components on one object: the first adds a marker
                // and records it below, the second is skipped.
                if (existing.ContainsKey(obj)) continue;
                RectTransform transform = null;
                // Walking from the end, the first old entry with a map transform gives it to the
                // new marker, the others are destroyed, and every old entry for the object is
                // removed; with no old entry the transform stays null.
                for (int j = ___TrackedObjects.Count - 1; j >= 0; --j)
                {
                    var old = ___TrackedObjects[j];
                    if (old.gameObject != obj) continue;
                    if (!transform && old.MinimapTransform) transform = old.MinimapTransform;
                    else old.Destroy();
                    ___TrackedObjects.RemoveAt(j);
                }
                // The active check repeats the candidate filter, so a repaired or disabled drone
                // reads inactive.
                var tracked = new TrackedObject<PurchaseInteraction>(MiniMapLibrary.InteractableKind.DroneRepair, obj, transform)
                {
                    BackingObject = p,
                    DynamicObject = false,
                    ActiveChecker = q => q && q.isActiveAndEnabled && q.available
                };
                var marker = new RepairMarker(tracked, ___SpriteManager.GetSprite(MiniMapLibrary.InteractableKind.DroneRepair));
                ___TrackedObjects.Add(marker);
                existing[obj] = marker;
                ___TrackedDimensions.CheckValue(obj.transform.position);
            }
        }
        finally
        {
            // Clearing in finally means an exception mid-scan leaves no candidates or index
            // entries for the next call.
            existing.Clear();
            repairCandidates.Clear();
        }
    }

    /// <summary>
    /// Postfix on the plugin's static-type scan, run at most every five seconds. It drops explosive
    /// markers, records objects already on the map, then adds plate markers, missing interactables
    /// and ping-info providers in that order, each pass adding to known so later passes skip its
    /// objects; with custom icons on, it then may swap existing markers for UniqueMarker wrappers.
    /// </summary>
    static void UpdateMarkers(List<ITrackedObject> ___TrackedObjects, Range3D ___TrackedDimensions, bool ___Enable)
    {
        if (!___Enable || Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 5f;
        RemoveExplosiveMarkers(___TrackedObjects);
        // The finally block clears the scratch set and the collector even when the method returns
        // early at the custom-icon check or throws.
        try
        {
            var known = knownScratch;
            known.Clear();
            // Known objects are canonical, so a station's child parts match the station root.
            foreach (var item in ___TrackedObjects) if (item.gameObject) known.Add(CanonicalObject(item.gameObject));
            var plateSetting = Settings.GetSetting(MiniMapLibrary.InteractableKind.PressurePlate);
            bool plateMarkersEnabled = plateSetting.Config != null && plateSetting.Config.Enabled.Value;
            scanCandidates.Collect(fallbackEnabled.Value, plateMarkersEnabled);
            if (plateMarkersEnabled) foreach (var plate in scanCandidates.Plates)
            {
                if (!plate || !plate.isActiveAndEnabled) continue;
                bool exists = false;
                // A linear search of the list; an existing PlateMarker for this plate means
                // nothing is added.
                foreach (var item in ___TrackedObjects) if (item is PlateMarker && item.gameObject == plate.gameObject) { exists = true; break; }
                if (exists) continue;
                RectTransform transform = null;
                // As in RefreshRepairDrones, the first old marker with a transform hands it over
                // and the rest are destroyed, so the new plate marker takes the place of any
                // earlier entry.
                for (int i = ___TrackedObjects.Count - 1; i >= 0; --i)
                {
                    var old = ___TrackedObjects[i];
                    if (old.gameObject != plate.gameObject) continue;
                    if (!transform && old.MinimapTransform) transform = old.MinimapTransform; else old.Destroy();
                    ___TrackedObjects.RemoveAt(i);
                }
                var tracked = new TrackedObject<PressurePlateController>(MiniMapLibrary.InteractableKind.PressurePlate, plate.gameObject, transform)
                {
                    BackingObject = plate, DynamicObject = false,
                    ActiveChecker = p => p && p.isActiveAndEnabled
                };
                ___TrackedObjects.Add(new PlateMarker(tracked));
                known.Add(plate.gameObject);
                ___TrackedDimensions.CheckValue(plate.transform.position);
            }

            if (fallbackEnabled.Value) {
                foreach (var found in FindInteractables())
                {
                    var obj = CanonicalObject(found.gameObject);
                    // Skipped when destroyed, explosive, part of a character body, or already
                    // known.
                    if (!obj || IsExplosive(obj) || obj.GetComponentInParent<CharacterBody>() || known.Contains(obj)) continue;
                    string key = KeyFor(obj);
                    // With the station option off, objects whose whole key names a drone station are
                    // dropped here; the provider pass tests the name alone.
                    if (!stationEnabled.Value && MiniMapIconPolicy.IsDroneStation(key, "")) continue;
                    var kind = MiniMapIconPolicy.FallbackKind(key, obj.name);
                    var setting = Settings.GetSetting(kind);
                    if (setting.Config == null || !setting.Config.Enabled.Value) continue;
                    ITrackedObject tracked = new TrackedObject<MonoBehaviour>(kind, obj, null)
                    {
                        BackingObject = found, ActiveChecker = IsAvailable, DynamicObject = false,
                    };
                    // The plain tracked object is added when custom icons are off, so it keeps the
                    // minimap's styling.
                    ___TrackedObjects.Add(uniqueEnabled.Value ? new UniqueMarker(tracked, key, SpriteFor(key)) : tracked);
                    ___TrackedDimensions.CheckValue(obj.transform.position);
                    known.Add(obj);
                }
            }
            if (fallbackEnabled.Value) foreach (var provider in scanCandidates.Providers)
            {
                var obj = CanonicalObject(provider.gameObject);
                // Rejects disabled providers, explosives, known objects, Unity's UI layer 5,
                // characters, anything under a Canvas, pickups, and objects with no collider on
                // themselves or a child.
                if (!provider.isActiveAndEnabled || IsExplosive(obj) ||
                    known.Contains(obj) || obj.layer == 5 || obj.GetComponentInParent<CharacterBody>() ||
                    obj.GetComponentInParent<Canvas>() || obj.GetComponent<GenericPickupController>() ||
                    obj.GetComponent<PickupPickerController>() || !obj.GetComponentInChildren<Collider>()) continue;
                bool nested=false;
                // A provider below an already known object is skipped; for example, a provider on
                // a child of a marked chest adds no second marker.
                for(var parent=obj.transform.parent; parent; parent=parent.parent)
                    if(known.Contains(parent.gameObject)){ nested=true; break; }
                if(nested) continue;
                var kind = MiniMapIconPolicy.FallbackKind(KeyFor(obj), obj.name);
                var setting = Settings.GetSetting(kind);
                if (setting.Config == null || !setting.Config.Enabled.Value) continue;
                // The station test gets an empty context, so only the object's name decides it.
                if (!stationEnabled.Value && MiniMapIconPolicy.IsDroneStation(obj.name, "")) continue;
                ___TrackedObjects.Add(new TrackedObject<PingInfoProvider>(kind, obj, null)
                {
                    BackingObject = provider, DynamicObject = false,
                    ActiveChecker = p => p && p.isActiveAndEnabled && ProviderAvailable(p)
                });
                known.Add(obj);
                ___TrackedDimensions.CheckValue(obj.transform.position);
            }
            if (!uniqueEnabled.Value) return;
            // Index-based so an entry can be swapped in place without disturbing iteration.
            for (int i = 0; i < ___TrackedObjects.Count; ++i)
            {
                var item = ___TrackedObjects[i];
                // Own wrappers, dynamic markers, missing objects and objects under a character
                // body are not replaced.
                if (item is UniqueMarker || item is RepairMarker || item is PlateMarker || item.DynamicObject || !item.gameObject || item.gameObject.GetComponentInParent<CharacterBody>()) continue;
                // In this pass these four kinds keep the minimap's own markers.
                if (item.InteractableType != MiniMapLibrary.InteractableKind.ChestPickup &&
                        item.InteractableType != MiniMapLibrary.InteractableKind.BrokenChest &&
                        item.InteractableType != MiniMapLibrary.InteractableKind.BrokenBarrel &&
                        item.InteractableType != MiniMapLibrary.InteractableKind.PingableInteraction) {
                    var setting = Settings.GetSetting(item.InteractableType);
                    string icon = setting.Config == null ? null : setting.Config.IconPath.Value;
                    bool droneStation = item.gameObject.GetComponentInParent<DroneScrapperController>() || item.gameObject.GetComponentInParent<DroneCombinerController>();
                    // Whether to swap is decided from the kind's configured icon path and whether
                    // the object sits under a drone scrapper or combiner.
                    if (!MiniMapIconPolicy.ShouldReplaceExisting(icon, droneStation)) continue;
                    string key = KeyFor(item.gameObject);
                    ___TrackedObjects[i] = new UniqueMarker(item, key, SpriteFor(key));
                }
            }
        }
        finally { knownScratch.Clear(); scanCandidates.Clear(); }
    }

    /// <summary>
    /// Prefix on the plugin's dynamic-marker clear. It returns false on both paths, so the original
    /// body never runs; before the static scan nothing is cleared. Dynamic entries are destroyed
    /// and the list compacted in one pass: [S, D, S] ends as [S, S], with RemoveRange(2, 1)
    /// trimming the tail.
    /// </summary>
    static bool ClearDynamicMarkers(List<ITrackedObject> ___TrackedObjects, bool ___ScannedStaticObjects)
    {
        if (!___ScannedStaticObjects) return false;
        int write = 0;
        for (int read = 0; read < ___TrackedObjects.Count; ++read) {
            var item = ___TrackedObjects[read];
            if (item.DynamicObject) item.Destroy(); else ___TrackedObjects[write++] = item;
        }
        if (write < ___TrackedObjects.Count) ___TrackedObjects.RemoveRange(write, ___TrackedObjects.Count - write);
        return false;
    }

    /// <summary>
    /// Returns the collector's own list, usable only between Collect and Clear within
    /// UpdateMarkers.
    /// </summary>
    static List<MonoBehaviour> FindInteractables()
    {
        return scanCandidates.Interactables;
    }

    /// <summary>
    /// Results are cached per object until the next ten-second flush; the owning character body's
    /// name is tested when there is one. A null or destroyed object returns false and is not
    /// cached.
    /// </summary>
    static bool IsExplosive(GameObject obj)
    {
        if (!obj) return false;
        if (explosiveCache.TryGetValue(obj, out bool hidden)) return hidden;
        var body = obj.GetComponentInParent<CharacterBody>();
        hidden = MiniMapIconPolicy.HideDestructible(body ? body.name : obj.name);
        explosiveCache[obj] = hidden;
        return hidden;
    }

    static void RemoveExplosiveMarkers(List<ITrackedObject> tracked)
    {
        // Iterates backward so removal does not shift unvisited items.
        for (int i = tracked.Count - 1; i >= 0; --i) if (IsExplosive(tracked[i].gameObject)) { tracked[i].Destroy(); tracked.RemoveAt(i); }
    }

    /// <summary>
    /// Availability per component type: purchases and drone pickers use their available flag,
    /// generic interactions need Available, combiners need the busy flag clear; any other enabled
    /// component counts as available.
    /// </summary>
    static bool IsAvailable(MonoBehaviour c)
    {
        if (!c || !c.isActiveAndEnabled) return false;
        if (c is PurchaseInteraction p) return p.available;
        if (c is GenericInteraction g) return g.interactability == Interactability.Available;
        if (c is DroneScrapperPickerController s) return s.available;
        if (c is DroneCombinerController combiner && stationBusy != null) return !stationBusy(combiner);
        return true;
    }

    /// <summary>
    /// A purchase on the provider's object decides first; a generic interaction goes through
    /// IsAvailable; with neither, the provider counts as available.
    /// </summary>
    static bool ProviderAvailable(PingInfoProvider provider)
    {
        var purchase = provider.GetComponent<PurchaseInteraction>();
        if (purchase) return purchase.available;
        var generic = provider.GetComponent<GenericInteraction>();
        if (generic) return IsAvailable(generic);
        return true;
    }

    /// <summary>
    /// Builds an upper-case NAME|CONTEXT key: an object named Foo(Clone) with context token bar
    /// gives FOO|BAR. Station parents override the context token, and an object with no interaction
    /// component gets an empty context, as in FOO|.
    /// </summary>
    static string KeyFor(GameObject obj) {
        obj = CanonicalObject(obj);
        var purchase = obj.GetComponent<PurchaseInteraction>();
        var generic = obj.GetComponent<GenericInteraction>();
        string context = purchase ? purchase.contextToken : generic ? generic.contextToken : "";
        if (obj.GetComponentInParent<DroneScrapperController>()) context = "DRONE_SCRAPPER_CONTEXT";
        else if (obj.GetComponentInParent<DroneCombinerController>()) context = "DRONE_COMBINER_CONTEXT";
        return (obj.name.Replace("(Clone)", "").Trim() + "|" + context).ToUpperInvariant();
    }

    /// <summary>
    /// Maps any part of a drone scrapper or combiner to the controller's object, scrapper checked
    /// first; other objects map to themselves.
    /// </summary>
    static GameObject CanonicalObject(GameObject obj)
    {
        if (!obj) return obj;
        var scrapper = obj.GetComponentInParent<DroneScrapperController>();
        if (scrapper) return scrapper.gameObject;
        var combiner = obj.GetComponentInParent<DroneCombinerController>();
        if (combiner) return combiner.gameObject;
        return obj;
    }
    /// <summary>
    /// Builds and caches a 64 by 64 sprite from the rendered pixel array; keys that share a cache
    /// key share one sprite.
    /// </summary>
    static Sprite SpriteFor(string key)
    {
        string cacheKey = InteractableIconArt.CacheKey(key);
        if (sprites.TryGetValue(cacheKey, out var cached)) return cached;
        int[] pixels = InteractableIconArt.Render(key);
        var colours = new Color32[pixels.Length];
        // Each int is unpacked with alpha in the top byte, then red, green and blue; rows are
        // flipped because Texture2D row zero is the bottom, so index 0 lands at 63*64 = 4032.
        for(int i=0;i<pixels.Length;++i)colours[(63-i/64)*64+i%64]=new Color32((byte)(pixels[i]>>16),(byte)(pixels[i]>>8),(byte)pixels[i],(byte)(pixels[i]>>24));
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        texture.SetPixels32(colours);
        // Uploads without mipmaps and drops the CPU copy, so the texture can no longer be read or
        // edited from script.
        texture.Apply(false, true);
        texture.filterMode = FilterMode.Bilinear;
        var sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
        sprites.Add(cacheKey, sprite);
        return sprite;
    }
}
