/*
 * Installs two Harmony prefixes that let a native head-state reset and a "new" marker refresh run
 * only while the objects they touch still exist. Install first checks each target method and each
 * private field its prefix reads. A missing member is logged as an error and that method stays
 * unpatched, but the other patch is still tried. Each prefix passes its null checks to
 * CleanupLifecyclePolicy and returns the verdict, so false skips the native method. Only the first
 * skip of each kind is logged.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

public static class CleanupLifecycleGuards {
    static ManualLogSource log;
    static bool reportedHead, reportedTag;

    public static void Install(Harmony harmony, ManualLogSource logger) {
        log = logger;
        try {
            var head = AccessTools.Method(typeof(MeridianEventTriggerInteraction), "ResetPMHeadState", Type.EmptyTypes);
            // The field check confirms that the prefix's ___colossusHeadStateMachine parameter,
            // which Harmony binds by name, has a field to bind to.
            if (head == null || AccessTools.Field(typeof(MeridianEventTriggerInteraction), "colossusHeadStateMachine") == null)
                throw new MissingMemberException("Meridian head reset layout changed.");
            harmony.Patch(head, prefix: new HarmonyMethod(typeof(CleanupLifecycleGuards), nameof(HeadResetReady)));
            log.LogInfo("Meridian cleanup guard installed: only missing/destroying head state machines are skipped; healthy reset behavior retained.");
        } catch (Exception e) { log.LogError("Meridian cleanup guard unavailable: " + e.Message); }

        try {
            var refresh = AccessTools.Method(typeof(ViewableTag), "Refresh", Type.EmptyTypes);
            if (refresh == null || AccessTools.Field(typeof(ViewableTag), "tagPrefab") == null
                || AccessTools.Field(typeof(ViewableTag), "tagInstance") == null)
                throw new MissingMemberException("ViewableTag layout changed.");
            harmony.Patch(refresh, prefix: new HarmonyMethod(typeof(CleanupLifecycleGuards), nameof(ViewableRefreshReady)));
            log.LogInfo("Viewable marker guard installed: creation waits for a valid prefab; existing marker cleanup and viewed/unlock state remain native.");
        } catch (Exception e) { log.LogError("Viewable marker guard unavailable: " + e.Message); }
    }

    // The head reset runs only when the owner and its head state machine exist,
    // the machine has a state and is not being destroyed.
    public static bool HeadResetReady(MeridianEventTriggerInteraction __instance,
                                      EntityStateMachine ___colossusHeadStateMachine) {
        // state and destroying are read only when machine is true, so a missing machine cannot
        // cause a null dereference here.
        bool owner = __instance != null, machine = ___colossusHeadStateMachine != null;
        bool ok = CleanupLifecyclePolicy.AllowHeadReset(
            owner, machine, machine && ___colossusHeadStateMachine.state != null,
            machine && ___colossusHeadStateMachine.destroying);
        // reportedHead is never cleared in this code, so every skip after the first one is silent.
        if (!ok && !reportedHead) { reportedHead = true; log?.LogInfo("Skipped stale Meridian head reset during object/state teardown."); }
        return ok;
    }

    // Refresh is deferred only when neither a prefab nor an existing tag is
    // available, so cleanup of an already shown tag still runs natively.
    public static bool ViewableRefreshReady(ViewableTag __instance, GameObject ___tagPrefab, GameObject ___tagInstance) {
        bool ok = CleanupLifecyclePolicy.AllowViewableRefresh(__instance != null, ___tagPrefab != null, ___tagInstance != null);
        if (!ok && !reportedTag) { reportedTag = true; log?.LogInfo("Deferred NEW marker refresh: instance/prefab no longer available. Native OnDisable/TriggerView still run."); }
        return ok;
    }
}

/// <summary>
/// Pure boolean rules, kept apart from the Unity objects so the decisions can be reasoned about on
/// their own.
/// </summary>
public static class CleanupLifecyclePolicy {
    public static bool AllowHeadReset(bool owner, bool machine, bool state, bool destroying) { return owner && machine && state && !destroying; }
    /// <summary>
    /// Example: the prefab is gone but a tag is already shown, so true &amp;&amp; (false || true)
    /// gives true and the native refresh still runs and can remove the tag.
    /// </summary>
    public static bool AllowViewableRefresh(bool owner, bool prefab, bool existingTag) { return owner && (prefab || existingTag); }
}
