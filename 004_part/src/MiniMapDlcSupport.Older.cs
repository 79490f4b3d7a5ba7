/*
 * Extends a minimap plugin (a soft dependency) through Harmony postfixes on its private scan,
 * reset and icon-update methods, reading and editing its tracked-object list through injected
 * fields. After a static scan, at most every five seconds, UpdateMarkers adds markers for
 * interactables and ping targets that the list lacks, and wraps entries with empty or mystery
 * icons in UniqueMarker, which draws generated art. After a scene scan, RefreshRepairDrones
 * replaces the entries for broken drones and turrets with RepairMarker wrappers. On each icon
 * update, ApplyPingMapIcons copies the game's ping icon onto eligible markers. All state is
 * static: scan deadlines, a per-object icon cache and a per-key sprite cache, and a reset clears
 * the deadlines and the icon cache.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using BepInEx;
using RoR2;
using UnityEngine;
using HarmonyLib;
using MiniMapLibrary;
using BepInEx.Configuration;
using UnityEngine.UI;

[BepInPlugin("ClientSideRepairs.MiniMapDlcSupport", "Mini Map Ping Icons", "1.3.0")]
[BepInDependency("MiniMap", BepInDependency.DependencyFlags.SoftDependency)]
public class MiniMapDlcSupport : BaseUnityPlugin {
	/// <summary>
	/// These are static because the Harmony postfixes that read them are static methods.
	/// </summary>
	static ConfigEntry<bool> stationEnabled, fallbackEnabled, uniqueEnabled;
	static ConfigEntry<float> markerSize;
	/// <summary>
	/// These are deadlines in unscaled seconds, and a postfix does its work once the current time
	/// reaches one. Zero makes the next call run at once.
	/// </summary>
	static float nextScan, nextRepairScan;
	/// <summary>
	/// Keyed by KeyFor strings and never emptied, so each distinct key is rendered only once.
	/// </summary>
	static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
	/// <summary>
	/// Per-object eligibility and last ping sprite. It is wiped every ten seconds and on reset, so
	/// entries for destroyed objects do not stay keyed forever.
	/// </summary>
	static readonly Dictionary<GameObject, PingMapIcon> pingMapIcons = new Dictionary<GameObject, PingMapIcon>();
	static Func<GameObject, Sprite> getPingIcon;
	static float nextIconCacheClear;
	/// <summary>
	/// Private busy flag of the drone combiner. If the field is not found this is null, and
	/// IsAvailable then treats a station as available.
	/// </summary>
	static readonly System.Reflection.FieldInfo stationBusy = AccessTools.Field(typeof(DroneCombinerController), "_isBusy");
	/// <summary>
	/// Matched against GetType().Name, so only these exact class names are skipped by the fallback
	/// scan.
	/// </summary>
	static readonly HashSet<string> ignored = new HashSet<string> { "GenericPickupController","PickupPickerController","TieredPickupPickerController","DummyPingableInteraction","ProxyInteraction","VehicleSeat","GatewayProjectileController" };
	void Awake() {
		stationEnabled = Config.Bind("Icons", "Drone station", true, "Show drone combining/upgrade station markers.");
		fallbackEnabled = Config.Bind("Icons", "Missing interactable markers", true, "Track world interactables omitted by the original scanners.");
		uniqueEnabled = Config.Bind("Icons", "Custom missing icons", true, "Add vanilla-style icons only for missing or mystery markers. Existing icons remain unchanged.");
		markerSize = Config.Bind("Icons", "Missing icon size", 9f, new ConfigDescription("Size of added missing-interactable markers; existing markers keep their original size.", new AcceptableValueRange<float>(6f, 24f)));
		Config.Bind("Icons", "Drone station size", 9f, "Legacy station-size setting retained for compatibility.");
		Harmony harmony = new Harmony("ClientSideRepairs.MiniMapDlcSupport");
		Type mapType = AccessTools.TypeByName("MiniMapMod.MiniMapPlugin");
		// Each triple-underscore parameter in the postfixes is Harmony's injection of the patched
		// instance's private field with that name.
		harmony.Patch(AccessTools.Method(mapType, "ScanStaticTypes"), postfix: new HarmonyMethod(typeof(MiniMapDlcSupport), nameof(UpdateMarkers)));
		harmony.Patch(AccessTools.Method(mapType, "Reset"), postfix: new HarmonyMethod(typeof(MiniMapDlcSupport), nameof(ResetScan)));
		harmony.Patch(AccessTools.Method(mapType, "ScanScene"), postfix: new HarmonyMethod(typeof(MiniMapDlcSupport), nameof(RefreshRepairDrones)));
		// Binds the static method directly as a delegate, so each lookup is a plain call rather
		// than a reflection invoke. CreateDelegate throws if the signature does not match.
		getPingIcon = (Func<GameObject, Sprite>)Delegate.CreateDelegate(typeof(Func<GameObject, Sprite>), AccessTools.Method(typeof(RoR2.UI.PingIndicator), "GetInteractableIcon", new Type[] { typeof(GameObject) }));
		harmony.Patch(AccessTools.Method(mapType, "UpdateIconPositions"), postfix: new HarmonyMethod(typeof(MiniMapDlcSupport), nameof(ApplyPingMapIcons)));
		Logger.LogInfo("Minimap world-object icons follow native and modded ping icons; repairable drone markers retained.");
	}
	/// <summary>
	/// Zeroed deadlines make all three scanning postfixes do their full work on their next call.
	/// </summary>
	static void ResetScan() { nextIconCacheClear = nextRepairScan = nextScan = 0; pingMapIcons.Clear(); }
	sealed class PingMapIcon { public Image Image; public Sprite Sprite; public float RefreshAt; public bool Eligible; }
	/// <summary>
	/// Cached eligibility is computed once per object, the Image is re-fetched when the icon
	/// transform changes, and the sprite is looked up again every half second. A null ping sprite
	/// leaves the current image untouched.
	/// </summary>
	static void ApplyPingMapIcons(List<MiniMapLibrary.Scanner.ITrackedObject> ___TrackedObjects, bool ___Enable) {
		if (!___Enable || getPingIcon == null) return;
		float now = Time.unscaledTime;
		if (now >= nextIconCacheClear) { pingMapIcons.Clear(); nextIconCacheClear = now + 10f; }
		foreach (var tracked in ___TrackedObjects) {
			GameObject obj = tracked.gameObject;
			if (!obj || !tracked.MinimapTransform) continue;
			PingMapIcon icon;
			if (!pingMapIcons.TryGetValue(obj, out icon)) {
				string kind = tracked.InteractableType.ToString();
				// The enum name is compared as a string against the actor kinds that
				// ShouldMatchPing excludes.
				icon = new PingMapIcon { Eligible = MiniMapIconPolicy.ShouldMatchPing(kind, obj.GetComponentInParent<CharacterBody>() != null, IsRepairPoint(obj.GetComponent<PurchaseInteraction>())) };
				pingMapIcons.Add(obj, icon);
			}
			if (!icon.Eligible) continue;
			// The minimap can give the same object a new icon transform, so the cached Image is
			// rebound whenever the transforms differ.
			if (!icon.Image || icon.Image.transform != tracked.MinimapTransform) icon.Image = tracked.MinimapTransform.GetComponent<Image>();
			if (!icon.Image) continue;
			// Example: a lookup at 3.2 sets RefreshAt to 3.7, and frames in between reuse the
			// cached sprite.
			if (now >= icon.RefreshAt) { icon.Sprite = getPingIcon(obj); icon.RefreshAt = now + .5f; }
			if (icon.Sprite) icon.Image.sprite = icon.Sprite;
		}
	}
	/// <summary>
	/// Unity's null check on p comes first, so a missing or destroyed component yields false.
	/// </summary>
	static bool IsRepairPoint(PurchaseInteraction p) { return p && MiniMapIconPolicy.IsRepairDrone(p.gameObject.name, p.contextToken, p.GetComponent<SummonMasterBehavior>() != null, p.GetComponent<DronePurchaseRepair>() != null); }
	/// <summary>
	/// Forwards every member to the wrapped entry. CheckActive then restyles the icon: it uses the
	/// object's ping override sprite if one is set, otherwise the drone-combiner sprite, applies
	/// drone-combiner colouring, and hides the icon while inactive.
	/// </summary>
	class RepairMarker : MiniMapLibrary.Scanner.ITrackedObject {
		readonly MiniMapLibrary.Scanner.ITrackedObject backing; readonly Sprite fallback;
		public RepairMarker(MiniMapLibrary.Scanner.ITrackedObject b, Sprite s) { backing = b; fallback = s; }
		public GameObject gameObject { get { return backing.gameObject; } set { backing.gameObject = value; } }
		public RectTransform MinimapTransform { get { return backing.MinimapTransform; } set { backing.MinimapTransform = value; } }
		public MiniMapLibrary.InteractableKind InteractableType { get { return backing.InteractableType; } set { backing.InteractableType = value; } }
		public bool DynamicObject { get { return backing.DynamicObject; } set { backing.DynamicObject = value; } }
		public bool Active { get { return backing.Active; } }
		public void Destroy() { backing.Destroy(); }
		public void CheckActive() {
			backing.CheckActive();
			Image icon = MinimapTransform ? MinimapTransform.GetComponent<Image>() : null;
			if (!icon) return;
			PingInfoProvider ping = gameObject ? gameObject.GetComponent<PingInfoProvider>() : null;
			icon.sprite = ping && ping.pingIconOverride ? ping.pingIconOverride : fallback;
			icon.color = MiniMapLibrary.Settings.GetColor(MiniMapLibrary.InteractableKind.DroneCombiner, Active);
			icon.enabled = Active;
		}
	}
	/// <summary>
	/// The cleanup phase runs on every call. Discovery of new repair points is throttled to one
	/// pass every two seconds.
	/// </summary>
	static void RefreshRepairDrones(List<MiniMapLibrary.Scanner.ITrackedObject> ___TrackedObjects, Range3D ___TrackedDimensions, bool ___Enable, MiniMapLibrary.ISpriteManager ___SpriteManager) {
		if (!___Enable || !fallbackEnabled.Value) return;
		var setting = MiniMapLibrary.Settings.GetSetting(MiniMapLibrary.InteractableKind.DroneCombiner);
		if (setting.Config == null || !setting.Config.Enabled.Value) return;
		var existing = new Dictionary<GameObject, RepairMarker>();
		foreach (var tracked in ___TrackedObjects) if (tracked is RepairMarker && tracked.gameObject) existing[tracked.gameObject] = (RepairMarker)tracked;
		// Walks backwards so RemoveAt never shifts unvisited entries. It drops plain entries that
		// the minimap's own scan re-added for an object that already has a RepairMarker, leaving
		// one marker per repair point.
		for (int i = ___TrackedObjects.Count - 1; i >= 0; i--) {
			var tracked = ___TrackedObjects[i];
			if (tracked is RepairMarker || !tracked.gameObject || !existing.ContainsKey(tracked.gameObject)) continue;
			tracked.Destroy(); ___TrackedObjects.RemoveAt(i);
		}
		if (Time.unscaledTime < nextRepairScan) return;
		nextRepairScan = Time.unscaledTime + 2f;
		foreach (PurchaseInteraction p in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>()) {
			if (!IsRepairPoint(p) || !p.isActiveAndEnabled || !p.available) continue;
			GameObject obj = p.gameObject;
			if (existing.ContainsKey(obj)) continue;
			RectTransform reused = null;
			// Removes earlier entries for this object. The first icon transform found, scanning
			// from the end, is removed without Destroy and handed to the new marker; the others
			// are destroyed.
			for (int i = ___TrackedObjects.Count - 1; i >= 0; i--) {
				var tracked = ___TrackedObjects[i];
				if (tracked.gameObject != obj) continue;
				if (!reused && tracked.MinimapTransform) reused = tracked.MinimapTransform; else tracked.Destroy();
				___TrackedObjects.RemoveAt(i);
			}
			// The checker turns the marker inactive once the purchase stops being available or the
			// component is disabled.
			var marker = new MiniMapLibrary.Scanner.TrackedObject<PurchaseInteraction>(MiniMapLibrary.InteractableKind.DroneCombiner, obj, reused) {
				BackingObject = p, DynamicObject = false, ActiveChecker = (Func<PurchaseInteraction, bool>)(pp => pp && pp.isActiveAndEnabled && pp.available)
			};
			var item = new RepairMarker(marker, ___SpriteManager.GetSprite(MiniMapLibrary.InteractableKind.DroneCombiner));
			// CheckValue widens the tracked bounds so they include the new point.
			___TrackedObjects.Add(item); existing[obj] = item; ___TrackedDimensions.CheckValue(obj.transform.position);
		}
	}
	/// <summary>
	/// Three passes: untracked IInteractable components, then untracked ping targets, then
	/// re-skinning existing entries whose icon is empty or a mystery icon.
	/// </summary>
	static void UpdateMarkers(List<MiniMapLibrary.Scanner.ITrackedObject> ___TrackedObjects, Range3D ___TrackedDimensions, bool ___Enable) {
		if (!___Enable || Time.unscaledTime < nextScan) return;
		nextScan = Time.unscaledTime + 5f;
		// Canonical objects make every part of a scrapper or combiner count as one tracked object.
		var present = new HashSet<GameObject>(); foreach (var t in ___TrackedObjects) if (t.gameObject) present.Add(CanonicalObject(t.gameObject));
		if (fallbackEnabled.Value)
		foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) {
			if (!behaviour || !(behaviour is IInteractable) || ignored.Contains(behaviour.GetType().Name)) continue;
			GameObject obj = CanonicalObject(behaviour.gameObject);
			if (!obj || obj.GetComponentInParent<CharacterBody>() || present.Contains(obj)) continue;
			var key = KeyFor(obj);
			// With station markers turned off, any interactable whose key names a drone station is
			// skipped.
			if (!stationEnabled.Value && MiniMapIconPolicy.IsDroneStation(key, "")) continue;
			// The key goes in as the token argument, and FallbackKind matches words in it together
			// with the name.
			var kind = MiniMapIconPolicy.FallbackKind(key, obj.name);
			var setting = MiniMapLibrary.Settings.GetSetting(kind); if (setting.Config == null || !setting.Config.Enabled.Value) continue;
			var marker = new MiniMapLibrary.Scanner.TrackedObject<MonoBehaviour>(kind, obj, null) { BackingObject = behaviour, ActiveChecker = (Func<MonoBehaviour, bool>)IsAvailable, DynamicObject = false };
			MiniMapLibrary.Scanner.ITrackedObject backing = marker;
			___TrackedObjects.Add(uniqueEnabled.Value ? (MiniMapLibrary.Scanner.ITrackedObject)new UniqueMarker(marker, key, SpriteFor(key)) : backing);
			// Adding to present stops a second interactable component on the same object from
			// adding another marker.
			___TrackedDimensions.CheckValue(obj.transform.position); present.Add(obj);
		}
		if (fallbackEnabled.Value)
		foreach (PingInfoProvider provider in UnityEngine.Object.FindObjectsOfType<PingInfoProvider>()) {
			GameObject obj = CanonicalObject(provider.gameObject);
			// Layer 5 is Unity's built-in UI layer. Actors, canvas elements, pickups and objects
			// without any collider are skipped as well.
			if (!provider.isActiveAndEnabled || present.Contains(obj) || obj.layer == 5 || obj.GetComponentInParent<CharacterBody>() || obj.GetComponentInParent<Canvas>() || obj.GetComponent<GenericPickupController>() || obj.GetComponent<PickupPickerController>() || !obj.GetComponentInChildren<Collider>()) continue;
			bool nested = false;
			// Skips objects whose ancestor already has a marker, so a child does not get a second
			// icon.
			for (Transform parent = obj.transform.parent; parent; parent = parent.parent) if (present.Contains(parent.gameObject)) { nested = true; break; }
			if (nested) continue;
			var kind = MiniMapIconPolicy.FallbackKind(KeyFor(obj), obj.name);
			var setting = MiniMapLibrary.Settings.GetSetting(kind); if (setting.Config == null || !setting.Config.Enabled.Value) continue;
			// Unlike the first pass, this test uses the bare object name with an empty token
			// rather than the key.
			if (!stationEnabled.Value && MiniMapIconPolicy.IsDroneStation(obj.name, "")) continue;
			var marker = new MiniMapLibrary.Scanner.TrackedObject<PingInfoProvider>(kind, obj, null) { BackingObject = provider, DynamicObject = false, ActiveChecker = (Func<PingInfoProvider, bool>)(p => p && p.isActiveAndEnabled && ProviderAvailable(p)) };
			___TrackedObjects.Add(marker); present.Add(obj); ___TrackedDimensions.CheckValue(obj.transform.position);
		}
		if (!uniqueEnabled.Value) return;
		for (int i = 0; i < ___TrackedObjects.Count; i++) {
			var old = ___TrackedObjects[i];
			// Skipping both wrapper types keeps an entry from being wrapped twice over repeated
			// scans.
			if (old is UniqueMarker || old is RepairMarker || old.DynamicObject || !old.gameObject || old.gameObject.GetComponentInParent<CharacterBody>()) continue;
			// These four kinds always keep their existing icons.
			if (old.InteractableType == MiniMapLibrary.InteractableKind.PrinterVoid || old.InteractableType == MiniMapLibrary.InteractableKind.EquipmentShrine || old.InteractableType == MiniMapLibrary.InteractableKind.PrinterChance || old.InteractableType == MiniMapLibrary.InteractableKind.Recycler) continue;
			var setting = MiniMapLibrary.Settings.GetSetting(old.InteractableType); string path = setting.Config == null ? null : setting.Config.IconPath.Value;
			// Replacement happens only for parts of a scrapper or combiner, kinds with no icon
			// path, or paths containing texMysteryIcon.
			if (!MiniMapIconPolicy.ShouldReplaceExisting(path, old.gameObject.GetComponentInParent<RoR2.DroneScrapperController>() || old.gameObject.GetComponentInParent<RoR2.DroneCombinerController>())) continue;
			string key = KeyFor(old.gameObject);
			// Replacing in place leaves the count unchanged, so the forward loop stays valid.
			___TrackedObjects[i] = new UniqueMarker(old, key, SpriteFor(key));
		}
	}
	/// <summary>
	/// The first matching component type decides the result. Components of any other type count as
	/// available whenever they are active.
	/// </summary>
	static bool IsAvailable(MonoBehaviour c) {
		if (!c || !c.isActiveAndEnabled) return false;
		PurchaseInteraction purchase = c as PurchaseInteraction; if (purchase) return purchase.available;
		GenericInteraction generic = c as GenericInteraction; if (generic) return generic.interactability == Interactability.Available;
		DroneScrapperPickerController scrapper = c as DroneScrapperPickerController; if (scrapper) return scrapper.available;
		if (c is DroneCombinerController && stationBusy != null) return !(bool)stationBusy.GetValue(c);
		return true;
	}
	/// <summary>
	/// Looks only at components on the provider's own object. A GenericInteraction goes through
	/// IsAvailable, so a disabled one reads as unavailable.
	/// </summary>
	static bool ProviderAvailable(PingInfoProvider provider) {
		PurchaseInteraction purchase = provider.GetComponent<PurchaseInteraction>(); if (purchase) return purchase.available;
		GenericInteraction generic = provider.GetComponent<GenericInteraction>(); if (generic) return IsAvailable(generic);
		return true;
	}
	/// <summary>
	/// Example: an object named "Foo(Clone) " with context token "bar" gives "FOO|BAR". Parts of a
	/// scrapper or combiner take that controller's fixed token instead.
	/// </summary>
	static string KeyFor(GameObject obj) {
		obj = CanonicalObject(obj);
		PurchaseInteraction purchase = obj.GetComponent<PurchaseInteraction>(); GenericInteraction generic = obj.GetComponent<GenericInteraction>();
		string token = purchase ? purchase.contextToken : generic ? generic.contextToken : "";
		if (obj.GetComponentInParent<DroneScrapperController>()) token = "DRONE_SCRAPPER_CONTEXT"; else if (obj.GetComponentInParent<DroneCombinerController>()) token = "DRONE_COMBINER_CONTEXT";
		return (obj.name.Replace("(Clone)", "").Trim() + "|" + token).ToUpperInvariant();
	}
	/// <summary>
	/// A scrapper ancestor takes precedence over a combiner ancestor. A null or destroyed object is
	/// returned as it is.
	/// </summary>
	static GameObject CanonicalObject(GameObject obj) {
		if (!obj) return obj;
		DroneScrapperController scrapper = obj.GetComponentInParent<DroneScrapperController>(); if (scrapper) return scrapper.gameObject;
		DroneCombinerController combiner = obj.GetComponentInParent<DroneCombinerController>(); return combiner ? combiner.gameObject : obj;
	}
	static Sprite SpriteFor(string key) {
		Sprite sprite;
		if (sprites.TryGetValue(key, out sprite)) return sprite;
		// Each int packs alpha, red, green and blue from the high byte down, as the shifts below
		// unpack them.
		int[] pixels = InteractableIconArt.Render(key);
		Color32[] colors = new Color32[pixels.Length];
		// Flips the rows, because SetPixels32 fills from the bottom row. Source index 0 goes to
		// 4032 (row 63), and index 65 (row 1, column 1) goes to 62*64+1 = 3969.
		for (int i = 0; i < pixels.Length; i++) colors[(63 - i / 64) * 64 + i % 64] = new Color32((byte)(pixels[i] >> 16), (byte)(pixels[i] >> 8), (byte)pixels[i], (byte)(pixels[i] >> 24));
		Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
		// Apply(false, true) builds no mipmaps and releases the CPU-side copy, so the texture is
		// no longer readable afterwards.
		texture.SetPixels32(colors); texture.Apply(false, true); texture.filterMode = FilterMode.Bilinear;
		sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f));
		sprites.Add(key, sprite); return sprite;
	}
	/// <summary>
	/// Forwards every member to the wrapped entry and restyles its icon on every CheckActive with
	/// the generated sprite.
	/// </summary>
	class UniqueMarker : MiniMapLibrary.Scanner.ITrackedObject {
		readonly MiniMapLibrary.Scanner.ITrackedObject backing; readonly Sprite sprite; readonly string symbol;
		public UniqueMarker(MiniMapLibrary.Scanner.ITrackedObject b, string key, Sprite s) { backing = b; sprite = s; symbol = InteractableIconArt.SymbolFor(key); }
		public GameObject gameObject { get { return backing.gameObject; } set { backing.gameObject = value; } }
		public RectTransform MinimapTransform { get { return backing.MinimapTransform; } set { backing.MinimapTransform = value; } }
		public MiniMapLibrary.InteractableKind InteractableType { get { return backing.InteractableType; } set { backing.InteractableType = value; } }
		public bool DynamicObject { get { return backing.DynamicObject; } set { backing.DynamicObject = value; } }
		public bool Active { get { return backing.Active; } }
		public void Destroy() { backing.Destroy(); }
		/// <summary>
		/// While inactive, alpha is capped at 0.25: 0.8 becomes 0.25 and 0.1 stays 0.1. The size is
		/// reapplied on every check, so changes to the config take effect live.
		/// </summary>
		public void CheckActive() { backing.CheckActive(); Image icon = MinimapTransform ? MinimapTransform.GetComponent<Image>() : null; if (!icon) return; icon.sprite = sprite; Color color = MiniMapLibrary.Settings.GetColor(InteractableType, Active); if (!Active) color.a = Math.Min(color.a, .25f); icon.color = color; MinimapTransform.sizeDelta = new Vector2(markerSize.Value, markerSize.Value); }
	}
}

public static class MiniMapIconPolicy {
	public static bool ShouldMatchPing(string kind, bool hasBody, bool isRepairPoint) {
		// Do not allow an actor to be dragged to a station/chest/shrine marker that intersects it.
		return (!hasBody || isRepairPoint) && kind != "Player" && kind != "Minion" && kind != "Neutral" && kind != "EnemyMonster" && kind != "EnemyLunar" && kind != "EnemyVoid";
	}
	/// <summary>
	/// Example: name "BrokenTurretX", token "turret_use" and a summon component give true. Without
	/// both components it is false whatever the strings are.
	/// </summary>
	public static bool IsRepairDrone(string name, string token, bool hasSummon, bool hasRepair) {
		string objectName = (name ?? "").ToUpperInvariant(), context = (token ?? "").ToUpperInvariant();
		return (hasSummon || hasRepair) && objectName.Contains("BROKEN") && (objectName.Contains("DRONE") || objectName.Contains("TURRET")) && (context.Contains("DRONE") || context.Contains("TURRET"));
	}
	/// <summary>
	/// Matching texMysteryIcon ignores case, and a null path counts as empty.
	/// </summary>
	public static bool ShouldReplaceExisting(string path, bool missingStation) { return missingStation || string.IsNullOrEmpty(path) || path.IndexOf("texMysteryIcon", StringComparison.OrdinalIgnoreCase) >= 0; }
	/// <summary>
	/// Callers that pass a full key with an empty token produce "NAME|TOKEN|" here.
	/// </summary>
	public static bool IsDroneStation(string name, string token) { string symbol = InteractableIconArt.SymbolFor(name + "|" + token); return symbol == "DroneCombine" || symbol == "DroneUpgrade"; }
	/// <summary>
	/// Checks run in order, so "SHRINE CHEST" maps to Shrine. Example: "SMALLCHEST|OPEN" contains
	/// CHEST and maps to PrinterUncommon. Anything unmatched maps to PrinterLegendary.
	/// </summary>
	public static MiniMapLibrary.InteractableKind FallbackKind(string token, string name) { string identity = (token + " " + name).ToUpperInvariant(); if (identity.Contains("SHRINE") || identity.Contains("HALCYON")) return MiniMapLibrary.InteractableKind.Shrine; if (identity.Contains("CHEST") || identity.Contains("LOCKBOX")) return MiniMapLibrary.InteractableKind.PrinterUncommon; if (identity.Contains("DRONE")) return MiniMapLibrary.InteractableKind.DroneCombiner; return MiniMapLibrary.InteractableKind.PrinterLegendary; }
}
