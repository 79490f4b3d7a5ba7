/*
 * Adds compatibility on top of an existing chest-highlight mod: Awake patches three of its methods
 * with Harmony, blacklists timed or multi-step interactables, and binds a delegate to its
 * per-category highlight setting. Every three seconds, Update scans the scene for available
 * purchase interactions. It works out a category for each one and gives those without a working
 * outline a renderer list, a category marker and an AvailableHighlightFallback. That component
 * then re-checks availability four times a second and switches the outline on or off. The static
 * categoryEnabled delegate is shared by Update and the nested component, and both do nothing until
 * Awake has set it.
 */
using System;
using BepInEx;
using HarmonyLib;
using RoR2;
using Faust.QoLChests.Api;
using Faust.QoLChests.Configs;
using Faust.QoLChests.Components;
using Faust.QoLChests.Handlers;
using Faust.QoLChests.Hooks;
using UnityEngine;
using System.Collections.Generic;

[BepInPlugin("RenveNor.QoLChestSupport", "QoL Chests DLC Compatibility", "1.4.0")]
[BepInDependency("Faust.QoLChests", BepInDependency.DependencyFlags.HardDependency)]
public class QoLChestSupport : BaseUnityPlugin
{
    /// <summary>
    /// Attached by Update to an interactable's GameObject. It keeps the outline matching the
    /// purchase state, turning the Highlight off once the object is used, unavailable or its
    /// category is switched off.
    /// </summary>
    public class AvailableHighlightFallback : MonoBehaviour
    {
        public PurchaseInteraction Purchase;
        public Highlight Highlight;
        public InteractableCategory Category;
        /// <summary>
        /// Next unscaled time at which LateUpdate may refresh; it starts at zero, so the first
        /// frame refreshes at once.
        /// </summary>
        float next;

        void LateUpdate()
        {
            // Uses unscaled time so the quarter-second throttle keeps running when the game's time
            // scale is slowed or paused.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .25f;
            Refresh();
        }

        public void Refresh()
        {
            if (!Highlight) return;
            // Any failed condition turns the outline off directly, including a missing purchase or
            // a delegate that is still null.
            if (!Purchase || !Purchase.isActiveAndEnabled || !Purchase.available || GetComponent<InteractableUsed>() || categoryEnabled == null || !categoryEnabled(Category))
            { Highlight.isOn = false; return; }
            // The handler is asked to turn the highlight on, and only afterwards is the instance
            // checked for registration, so late-spawned objects that missed OnEnable still appear
            // in the highlight list.
            HighlightHandler.Enable(gameObject, false);
            EnsureRegistered(Highlight);
        }
    }

    /// <summary>
    /// Name sets that stop the same diagnostic log line from repeating; each set is also capped in
    /// Update (40, 40 and 80 entries) so logging stays bounded.
    /// </summary>
    readonly HashSet<string> reported = new HashSet<string>(), inspected = new HashSet<string>(), candidates = new HashSet<string>();
    float nextScan;
    static Func<InteractableCategory, bool> categoryEnabled;
    /// <summary>
    /// Instance ID of the run whose scan was last logged, so the scan message is written once per
    /// run.
    /// </summary>
    int scannedRun;

    void Awake()
    {
        var harmony = new Harmony("RenveNor.QoLChestSupport");
        // Replaces the collider-disabling routine, so used interactables are hidden only visually
        // and stay solid.
        harmony.Patch(AccessTools.Method(AccessTools.TypeByName("Faust.QoLChests.Utils"), "DisableColliders"), prefix: new HarmonyMethod(typeof(QoLChestSupport), nameof(KeepColliders)));
        // Runs before the handler that starts a purchase interaction, so a timed interactable is
        // blacklisted before that handler acts on it.
        harmony.Patch(AccessTools.Method(AccessTools.TypeByName("Faust.QoLChests.Hooks.ShopHooks"), "PurchaseInteractionOnInteractionBegin"), prefix: new HarmonyMethod(typeof(QoLChestSupport), nameof(ProtectTimedInteraction)));
        harmony.Patch(AccessTools.Method(typeof(HighlightHandler), nameof(HighlightHandler.Enable), new[] { typeof(GameObject), typeof(bool) }), postfix: new HarmonyMethod(typeof(QoLChestSupport), nameof(ProtectOutlineColour)));
        // Blacklists these names by their base prefab name up front; ProtectTimedInteraction
        // catches spawned variants by substring.
        foreach (var name in new[] { "DroneCombiner", "DroneCombinerStation", "DroneUpgradeStation", "HollowChest", "ShrineHalcyonite", "ShrineRebirth" })
            QoLChestsApi.BlackListInteractable(name);
        Logger.LogInfo("QoLChests 1.3.6 API support installed. Official barrel and multi-renderer handling retained; visual-only hiding and timed-interaction safeguards preserved.");

        var configType = AccessTools.TypeByName("Faust.QoLChests.Configs.ModConfig");
        var config = AccessTools.Property(configType, "Instance").GetValue(null, null);
        // Binds IsCategoryHighlightEnabled to the config singleton, found by reflection, so checks
        // read the live config without reflection per call.
        categoryEnabled = (Func<InteractableCategory, bool>)Delegate.CreateDelegate(typeof(Func<InteractableCategory, bool>), config,
            AccessTools.Method(configType, "IsCategoryHighlightEnabled"));
        Logger.LogInfo("Available-interactable highlight fallback enabled; includes late-spawned repair drones and missing renderer targets. Existing category colours retained.");
        Logger.LogInfo("QoL outline colour guard installed: low-red cyan/blue/green colours receive a small visibility-channel floor.");
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips the original method, and the empty array becomes
    /// its result, so callers find no colliders to disable.
    /// </summary>
    static bool KeepColliders(ref Collider[] __result)
    {
        __result = Array.Empty<Collider>();
        return false;
    }

    static void ProtectOutlineColour(GameObject __0)
    {
        if (!__0) return;
        var highlight = __0.GetComponent<Highlight>();
        // Only custom colours are changed; preset highlight colours and outlines that are off are
        // left as they are.
        if (!highlight || !highlight.isOn || highlight.highlightColor != Highlight.HighlightColor.custom) return;
        var color = highlight.CustomColor;
        // Example: a colour of (0, 0.6, 1) gets red raised to 0.1, while (0.05, 0, 0) stays the
        // same because green and blue are both zero.
        color.r = OutlineColourPolicy.SafeRed(color.r, color.g, color.b);
        highlight.CustomColor = color;
    }

    /// <summary>
    /// Harmony matches __1 to the patched method's second argument. With no bool return, the
    /// original always runs after this.
    /// </summary>
    static void ProtectTimedInteraction(PurchaseInteraction __1)
    {
        if (!__1 || !__1.gameObject) return;
        var name = __1.gameObject.name;
        var upper = name.ToUpperInvariant();
        if (upper.Contains("HOLLOW") || upper.Contains("DRONECOMBIN") ||
            upper.Contains("DRONEUPGRADE") || upper.Contains("HALCYON") ||
            upper.Contains("SHRINEREBIRTH")) QoLChestsApi.BlackListInteractable(name);
    }

    void Update()
    {
        // Scans run at most every three seconds of unscaled time, only during a run, and only
        // after Awake has bound the category delegate.
        if (!Run.instance || categoryEnabled == null || Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 3f;
        var purchases = FindObjectsOfType<PurchaseInteraction>();
        if (purchases.Length > 0 && scannedRun != Run.instance.GetInstanceID())
        {
            scannedRun = Run.instance.GetInstanceID();
            Logger.LogInfo("Highlight scene scan active; purchase interactions=" + purchases.Length);
        }
        foreach (var purchase in purchases)
        {
            // Logs diagnostics for up to 40 distinct drone-like names, without "(Clone)", before
            // any filtering, so unavailable drones are logged too.
            if (purchase && (purchase.isDrone || purchase.gameObject.name.IndexOf("Drone", StringComparison.OrdinalIgnoreCase) >= 0) &&
                candidates.Count < 40 && candidates.Add(purchase.gameObject.name.Replace("(Clone)",
                    "")))
                Logger.LogInfo("Drone highlight candidate: " + purchase.gameObject.name + "; active=" +
                    purchase.isActiveAndEnabled + "; available=" + purchase.available + "; token=" +
                    purchase.contextToken + "; body=" + (purchase.GetComponentInParent<CharacterBody>() != null) +
                    "; used=" + (purchase.GetComponent<InteractableUsed>() != null));
            if (!purchase || !purchase.isActiveAndEnabled || !purchase.available) continue;
            var go = purchase.gameObject;
            var repairDrone = GroundHighlightPolicy.IsRepairDrone(go.name, purchase.contextToken,
                go.GetComponent<SummonMasterBehavior>() || go.GetComponent<DronePurchaseRepair>());
            // Interactables parented to a character body are skipped unless they are repair
            // drones.
            if (go.GetComponentInParent<CharacterBody>() && !repairDrone) continue;
            InteractableCategory category;
            var marker = go.GetComponent<InteractableHighlightCategoryMarker>();
            // The category comes first from an existing marker, then from the registry, and last
            // from the name-based policy; a result of -1 means the object is skipped.
            if (marker) category = marker.Category;
            else if (!InteractableRegistry.IsRegistered(go.name, out category))
            {
                var fallback = GroundHighlightPolicy.Category(go.name, purchase.contextToken, repairDrone);
                if (fallback < 0) continue;
                category = (InteractableCategory)fallback;
            }
            if (!categoryEnabled(category) || go.GetComponent<InteractableUsed>()) continue;
            var highlight = go.GetComponent<Highlight>();
            var name = go.name.Replace("(Clone)", "");
            var targetsActive = HasActiveTarget(highlight);
            var registered = highlight && Highlight.readonlyHighlightList.Contains(highlight);
            if (repairDrone && inspected.Count < 40 && inspected.Add(name)) Logger.LogInfo("Repair drone outline audit: " + name + "; category=" + category + "; on=" + (highlight && highlight.isOn) + "; enabled=" + (highlight && highlight.enabled) + "; activeTarget=" + targetsActive + "; registered=" + registered);
            // A non-drone that already has a marker and an outline that is on, enabled, registered
            // and pointing at an active renderer is left untouched.
            if (!repairDrone && marker && highlight && highlight.isOn && highlight.enabled &&
                targetsActive && registered) continue;
            if (!marker) marker = go.AddComponent<InteractableHighlightCategoryMarker>().SetCategory(category);
            if (!highlight) highlight = go.AddComponent<Highlight>();
            var fallbackOwner = go.GetComponent<AvailableHighlightFallback>();
            // Renderers are rebuilt when no target is active, and for a repair drone the first
            // time it gets a fallback, because its renderers may be swapped after spawn.
            if (!targetsActive || repairDrone && !fallbackOwner)
            {
                var renderers = new List<Renderer>();
                var model = go.GetComponent<ModelLocator>();
                var root = model && model.modelTransform ? model.modelTransform : go.transform;
                foreach (var renderer in root.GetComponentsInChildren<Renderer>())
                    if (renderer && renderer.enabled && (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)) renderers.Add(renderer);
                // With no enabled mesh renderer under the model, the object gets no outline this
                // scan, and the next scan tries again.
                if (renderers.Count == 0) continue;
                highlight.SetTargetRendererList(renderers);
            }
            if (!fallbackOwner) fallbackOwner = go.AddComponent<AvailableHighlightFallback>();
            fallbackOwner.Purchase = purchase; fallbackOwner.Highlight = highlight; fallbackOwner.Category = category;
            fallbackOwner.Refresh();
            if (reported.Count < 80 && reported.Add(name))
                Logger.LogInfo("Repaired available-interactable highlight: " + name + "; category=" + category);
        }
    }

    static bool ActiveRenderer(Renderer renderer)
    {
        return renderer && renderer.enabled && renderer.gameObject.activeInHierarchy &&
               (renderer is MeshRenderer || renderer is SkinnedMeshRenderer);
    }
    static bool HasActiveTarget(Highlight highlight)
    {
        if (!highlight) return false;
        // A single targetRenderer takes precedence; the renderer list is consulted only when it is
        // absent.
        if (highlight.targetRenderer) return ActiveRenderer(highlight.targetRenderer);
        var targets = highlight.GetTargetRendererList();
        if (targets != null) foreach (var target in targets) if (ActiveRenderer(target)) return true;
        return false;
    }
    static void EnsureRegistered(Highlight highlight)
    {
        if (!highlight || Highlight.readonlyHighlightList.Contains(highlight)) return;
        // Highlight registers itself in OnEnable. Re-enabling only an
        // unregistered instance recovers missed late-spawn lifecycle events.
        highlight.enabled = false; highlight.enabled = true;
    }
}

public static class OutlineColourPolicy
{
    /// <summary>
    /// Floors red at 0.1 whenever green or blue is above zero; a pure red or black colour passes
    /// through unchanged.
    /// </summary>
    public static float SafeRed(float red, float green, float blue)
        => green > 0f || blue > 0f ? Math.Max(red, 0.1f) : red;
}

public static class GroundHighlightPolicy
{
    public static bool IsRepairDrone(string name, string token, bool hasRepairComponent)
    {
        var upper = (name ?? "").ToUpperInvariant();
        var tok = (token ?? "").ToUpperInvariant();
        // All three must hold: a repair component, a "BROKEN" name naming a drone or turret, and a
        // context token naming a drone or turret.
        return hasRepairComponent && upper.Contains("BROKEN") && (upper.Contains("DRONE") || upper.Contains("TURRET")) && (tok.Contains("DRONE") || tok.Contains("TURRET"));
    }
    public static int Category(string name, string token, bool repair)
    {
        // Matching is case-insensitive and ignores "(Clone)", so "Barrel1(Clone)" equals "BARREL1"
        // below.
        var upper = (name ?? "").Replace("(Clone)", "").ToUpperInvariant();
        if (repair) return upper.Contains("TURRET") ? 5 : 4;
        if (upper.Contains("TRIPLEDRONESHOP") || upper.Contains("SHOPTERMINAL")) return 1;
        if (upper.Contains("DRONESCRAPPER") || upper == "SCRAPPER") return 2;
        if (upper.Contains("DRONECOMBIN") || upper.Contains("DRONEUPGRADE") ||
            upper.Contains("DRONEASSEMBLY") || upper.Contains("DUPLICATOR")) return 3;
        if (upper.Contains("LOCKBOX")) return 8;
        if (upper.Contains("EQUIPMENTBARREL")) return 12;
        // Exact matches keep names such as "EQUIPMENTBARREL1", checked just above, from falling
        // into this case.
        if (upper == "BARREL1" || upper == "BARREL2") return 9;
        if (upper.Contains("VOIDCHEST") || upper.Contains("VOIDCRADLE")) return 14;
        if (upper.Contains("LUNARCHEST") || upper.Contains("LUNARPOD")) return 13;
        // The order of checks matters: void, lunar and stealth chests must be tested before the
        // general "CHEST" case, which would otherwise claim them.
        if (upper.Contains("CHEST") && upper.Contains("STEALTH")) return 6;
        if (upper.Contains("CHEST")) return 0;
        if (upper.StartsWith("NEWTSTATUE")) return 10;
        if (upper.Contains("PRESSUREPLATE")) return 11;
        if (upper.StartsWith("SHRINE") || upper.Contains("HALLOWINGSHRINE")) return 7;
        return -1;
    }
}
