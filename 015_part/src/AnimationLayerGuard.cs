/*
 * Patches both PlayAnimationOnAnimator overloads, the one taking a string state and the one taking
 * an int state, so a request for an absent layer returns before anything plays. The transpiler
 * sends the layer lookup through FindLayer and inserts a branch after the animator update that
 * jumps to the final ret when the stored index is negative. FindLayer returns the native index
 * unchanged and adds only warnings: one per animator and layer name, at most 32 in total, reset
 * when a run is destroyed or on Shutdown. A missing overload throws out of Install, because this
 * Install has no catch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

public static class AnimationLayerGuard {
    static readonly Dictionary<int, HashSet<string>> reported = new Dictionary<int, HashSet<string>>();
    static readonly MethodInfo findLayer = typeof(AnimationLayerGuard).GetMethod("FindLayer");
    static ManualLogSource log; static int reports;

    public static void Install(Harmony harmony, ManualLogSource logger) {
        log = logger;
        foreach (var stateType in new[] { typeof(string), typeof(int) }) {
            var method = AccessTools.Method(typeof(EntityStates.EntityState), "PlayAnimationOnAnimator",
                new[] { typeof(Animator), typeof(string), stateType });
            if (method == null) throw new MissingMethodException("Native animation overload changed");
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(AnimationLayerGuard), "GuardMissingLayer"));
        }
        RoR2.Run.onRunDestroyGlobal += Reset;
        log.LogInfo("Missing-layer guard installed on two native animation overloads; valid playback and native speed/update work retained.");
    }
    public static void Shutdown() { RoR2.Run.onRunDestroyGlobal -= Reset; reported.Clear(); reports = 0; }
    static void Reset(RoR2.Run run) { reported.Clear(); reports = 0; }

    public static int FindLayer(Animator animator, string layer) {
        int index = animator.GetLayerIndex(layer);
        // Found layers and lookups after the 32-warning cap return at once without touching the
        // dictionary.
        if (index >= 0 || reports >= 32) return index;
        int id = animator.GetInstanceID(); HashSet<string> set;
        // Keyed by the animator's instance ID, so separate animators are each warned once per
        // absent layer name.
        if (!reported.TryGetValue(id, out set)) reported.Add(id, set = new HashSet<string>());
        // HashSet.Add returns false for a name already seen, which keeps repeats silent.
        if (set.Add(layer)) { reports++; var controller = animator.runtimeAnimatorController;
            var body = animator.GetComponentInParent<RoR2.CharacterBody>();
            log.LogWarning("Animation request skipped for absent layer '" + layer + "'; animator=" + animator.name + "; controller=" +
                (controller ? controller.name : "none") + "; body=" + (body ? body.name : "none") +
                ". Other animation layers and state progression retained.");
        }
        return index;
    }

    public static IEnumerable<CodeInstruction> GuardMissingLayer(IEnumerable<CodeInstruction> source, ILGenerator generator) {
        var code = new List<CodeInstruction>(source);
        int lookup = -1, update = -1, playLayer = 0;
        for (int i = 0; i < code.Count; i++) { var method = code[i].operand as MethodInfo;
            if (method == null || method.DeclaringType != typeof(Animator)) continue;
            if (method.Name == "GetLayerIndex") { if (lookup >= 0) throw new InvalidOperationException("Multiple layer lookups"); lookup = i; }
            if (method.Name == "Update") { if (update >= 0) throw new InvalidOperationException("Multiple animator updates"); update = i; }
            if (method.Name == "PlayInFixedTime") playLayer++; }
        // Requires one layer lookup, an Update after it, one PlayInFixedTime, the index stored
        // straight into local 0, and a final ret. These make the inserted ldloc.0 and the skip
        // target valid.
        if (lookup < 0 || update <= lookup || playLayer != 1 || code[lookup + 1].opcode != OpCodes.Stloc_0
            || code[code.Count - 1].opcode != OpCodes.Ret) throw new InvalidOperationException("Native short animation layout changed; refusing patch");
        code[lookup].opcode = OpCodes.Call; code[lookup].operand = findLayer;
        // The skip label sits on the final ret, so a negative index leaves the method without
        // playing.
        var skip = generator.DefineLabel(); code[code.Count - 1].labels.Add(skip);
        // Labels move onto the inserted load so branches that targeted the instruction after
        // Update also pass through the check.
        var load = new CodeInstruction(OpCodes.Ldloc_0); load.labels.AddRange(code[update + 1].labels);
        code[update + 1].labels.Clear();
        // Blt branches when local 0 is less than 0, i.e. when the layer was not found; Update has
        // already run by then.
        code.InsertRange(update + 1, new[] { load, new CodeInstruction(OpCodes.Ldc_I4_0), new CodeInstruction(OpCodes.Blt, skip) });
        return code;
    }
}
