/*
 * Installs two Harmony prefixes that let the game's Meridian head reset and ViewableTag refresh
 * run only while the objects they touch still exist. Install looks up each target method and the
 * private fields its prefix reads, patches it if all are found, and logs a failure for each patch
 * on its own. Each prefix turns Unity objects into bools, which are false when null or destroyed,
 * and asks CleanupLifecyclePolicy for a decision. A false result makes Harmony skip the original
 * method, and each kind of skip is logged only once through static flags.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

// Runtime-only identity/lifecycle boundary. No custom IL, no object reuse, and no
// fallback re-entry: actual-live visual work is skipped only when cleanup
// has already released the entity object or its state machine.
public static class CleanupLifecycleGuards
{
    /// <summary>
    /// Set by Install; the prefixes use log?. so they do not throw if they run before it is set.
    /// </summary>
    static ManualLogSource log;
    /// <summary>
    /// One-shot flags, so repeated skips log only the first occurrence of each kind.
    /// </summary>
    static bool reportedHead, reportedTag;

    public static void Install(Harmony harmony, ManualLogSource logger)
    {
        log = logger;
        try
        {
            MethodInfo target = AccessTools.Method(typeof(MeridianEventTriggerInteraction),
                "ResetPMHeadState", Type.EmptyTypes);
            // The field check makes sure Harmony can bind the ___colossusHeadStateMachine
            // parameter; if it is missing, the throw is caught below and the method stays
            // unpatched.
            if (target == null || AccessTools.Field(typeof(MeridianEventTriggerInteraction),
                    "colossusHeadStateMachine") == null)
                throw new MissingMemberException("Meridian head reset layout changed.");
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(CleanupLifecycleGuards),
                nameof(HeadResetReady)));
            log.LogInfo("Meridian cleanup guard installed: only missing/destroying head state machines are skipped; healthy reset behavior retained.");
        }
        catch (Exception e) { log.LogError("Meridian cleanup guard unavailable: " + e.Message); }

        // A separate try block means a failure in the first patch does not stop the second.
        try
        {
            MethodInfo target = AccessTools.Method(typeof(ViewableTag), "Refresh",
                Type.EmptyTypes);
            if (target == null || AccessTools.Field(typeof(ViewableTag), "tagPrefab") == null ||
                AccessTools.Field(typeof(ViewableTag), "tagInstance") == null)
                throw new MissingMemberException("ViewableTag layout changed.");
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(CleanupLifecycleGuards),
                nameof(ViewableRefreshReady)));
            log.LogInfo("Viewable marker guard installed: creation waits for a valid prefab; existing marker cleanup and viewed/unlock state remain native.");
        }
        catch (Exception e) { log.LogError("Viewable marker guard unavailable: " + e.Message); }
    }

    public static bool HeadResetReady(MeridianEventTriggerInteraction __instance,
        EntityStateMachine ___colossusHeadStateMachine)
    {
        // The state and destroying members are read only when the machine converts to true, which
        // avoids dereferencing a null or destroyed machine.
        bool owner = __instance, machine = ___colossusHeadStateMachine,
             stateValid = machine && ___colossusHeadStateMachine.state != null,
             tearingDown = machine && ___colossusHeadStateMachine.destroying;
        bool ready = CleanupLifecyclePolicy.AllowHeadReset(owner, machine, stateValid, tearingDown);
        if (!ready && !reportedHead)
        {
            reportedHead = true;
            log?.LogInfo("Skipped stale Meridian head reset during object/state teardown.");
        }
        return ready;
    }

    public static bool ViewableRefreshReady(ViewableTag __instance, GameObject ___tagPrefab,
        GameObject ___tagInstance)
    {
        // For example, if the prefab is gone but a tagInstance still exists, the result is true,
        // so the native refresh can still clean up the existing marker; if both are gone, the
        // result is false.
        bool ready = CleanupLifecyclePolicy.AllowViewableRefresh(__instance, ___tagPrefab,
            ___tagInstance);
        if (!ready && !reportedTag)
        {
            reportedTag = true;
            log?.LogInfo("Deferred NEW marker refresh: instance/prefab no longer available. Native OnDisable/TriggerView still run.");
        }
        return ready;
    }
}

public static class CleanupLifecyclePolicy
{
    /// <summary>
    /// All four conditions must hold; a live machine with a state that is flagged destroying still
    /// returns false.
    /// </summary>
    public static bool AllowHeadReset(bool owner, bool machine, bool state, bool destroying)
       => owner && machine && state && !destroying;
    public static bool AllowViewableRefresh(bool owner, bool prefab, bool existingTag)
       => owner && (prefab || existingTag);
}
