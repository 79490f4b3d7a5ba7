/*
 * Rewrites the IL of patched game methods so that calls on Unity objects that may be null or
 * destroyed go through static wrappers, which check the object's Unity truth value before acting.
 * Each transpiler first checks that the method has the exact instruction layout it expects. If the
 * layout differs, it throws InvalidOperationException so the patch is not applied rather than
 * applied to the wrong spot. The wrappers share the Report callback and one miss counter each.
 * ParticleSurfacePolicy separately decides whether a mesh has at least one triangle with nonzero
 * area.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

public static class ClientVisualGuards {
    /// <summary>
    /// Each counter below counts misses for one wrapper; a wrapper reports only while its counter
    /// was below three before the increment, so at most the first three misses of each kind reach
    /// Report, and none do while Report is null.
    /// </summary>
    public static Action<string> Report;
    static int missingRenderers, missingObjects, missingSkinParts, missingLandingAnimators, missingFilterTargets;

    /// <summary>
    /// Finds calls to Animator.GetLayerIndex and swaps each for LandingLayer; a static call taking
    /// (Animator, string) consumes the same stack as the instance call, so no other instruction
    /// needs to change.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardLandingAnimator(IEnumerable<CodeInstruction> source) {
        var il = new List<CodeInstruction>(source);
        int replaced = 0;
        for (int i = 0; i < il.Count - 3; i++) {
            var callee = il[i].operand as MethodInfo;
            if (callee == null || callee.DeclaringType != typeof(Animator) || callee.Name != "GetLayerIndex") continue;
            // A lookup qualifies only if the name "Impact" is pushed right before it and the
            // result is later compared against 0 with a less-than branch; any other GetLayerIndex
            // call aborts the whole patch.
            bool classicLanding = il[i - 1].opcode == OpCodes.Ldstr && (string)il[i - 1].operand == "Impact" &&
                il[i + 3].opcode == OpCodes.Ldc_I4_0 && (il[i + 4].opcode == OpCodes.Blt || il[i + 4].opcode == OpCodes.Blt_S);
            if (!classicLanding) throw new InvalidOperationException("Landing animation branch changed; patch refused.");
            il[i].opcode = OpCodes.Call;
            il[i].operand = AccessTools.Method(typeof(ClientVisualGuards), "LandingLayer");
            replaced++;
        }
        // Exactly one rewritten call is accepted; zero or several means the method is not the
        // layout this patch was written for.
        if (replaced != 1) throw new InvalidOperationException("Landing Animator layout changed; patch refused.");
        return il;
    }

    /// <summary>
    /// For a missing animator it returns -1, so the caller's "index &lt; 0" branch is taken just as
    /// it would be for an absent layer, and only that layer's handling is skipped.
    /// </summary>
    public static int LandingLayer(Animator animator, string name) {
        if (animator) return animator.GetLayerIndex(name);
        if (missingLandingAnimators++ < 3) Report?.Invoke("Landing animation has no Animator; skipped only the visual impact layer. Grounding, movement and root motion continue.");
        return -1;
    }

    /// <summary>
    /// Makes two edits: GameObject.GetComponent&lt;ChestBehavior&gt; becomes FilterChest, and a
    /// liveness check is inserted before the single GetComponent&lt;HurtBox&gt; call on a collider.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardDroneFilter(IEnumerable<CodeInstruction> source, ILGenerator generator) {
        var il = new List<CodeInstruction>(source);
        int hurtIndex = -1, replacedGetComponents = 0;
        object classicTarget = null;
        for (int i = 0; i < il.Count; i++) {
            var callee = il[i].operand as MethodInfo;
            if (callee == null) continue;
            // Records the branch target of a brtrue that follows Mathf.Approximately; if there are
            // several, the last one wins, and this target is where a destroyed collider is sent.
            if (callee.DeclaringType == typeof(Mathf) && callee.Name == "Approximately"
                && i + 1 < il.Count && (il[i + 1].opcode == OpCodes.Brtrue || il[i + 1].opcode == OpCodes.Brtrue_S))
                classicTarget = il[i + 1].operand;
            if (!callee.IsGenericMethod || callee.Name != "GetComponent") continue;
            if (callee.DeclaringType == typeof(Component) && callee.GetGenericArguments()[0] == typeof(HurtBox)) {
                if (hurtIndex >= 0) throw new InvalidOperationException("Multiple drone hurtbox lookups");
                hurtIndex = i;
            }
            if (callee.DeclaringType == typeof(GameObject) && callee.GetGenericArguments()[0] == typeof(ChestBehavior)) {
                il[i].opcode = OpCodes.Call;
                il[i].operand = AccessTools.Method(typeof(ClientVisualGuards), "FilterChest");
                replacedGetComponents++;
            }
        }
        // Besides a unique hurtbox lookup, the instruction just before it must be the collider
        // getter, so the value the check duplicates is known to be a collider.
        if (hurtIndex < 1 || !(classicTarget is Label) || replacedGetComponents != 1
            || ((il[hurtIndex - 1].operand as MethodInfo)?.Name != "get_collider"))
            throw new InvalidOperationException("Drone hit filter layout changed; patch refused.");

        // The label is attached to the lookup instruction object before insertion, so it stays on
        // that instruction even though InsertRange shifts its index.
        var destroyedTarget = generator.DefineLabel();
        il[hurtIndex].labels.Add(destroyedTarget);
        // Trace: the collider is duplicated and tested; if it is alive, execution jumps to the
        // original lookup with the collider still on the stack. If it is destroyed, the copy is
        // popped and control goes to the recorded branch target.
        il.InsertRange(hurtIndex, new[] {
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnityEngine.Object), "op_Implicit")),
            new CodeInstruction(OpCodes.Brtrue, destroyedTarget),
            new CodeInstruction(OpCodes.Pop),
            new CodeInstruction(OpCodes.Br, classicTarget)
        });
        return il;
    }

    /// <summary>
    /// Returns null for a destroyed target so the caller sees "no chest" instead of a Unity
    /// exception.
    /// </summary>
    public static ChestBehavior FilterChest(GameObject target) {
        if (target) return target.GetComponent<ChestBehavior>();
        if (missingFilterTargets++ < 3) Report?.Invoke("Drone hit filter ignored a destroyed chest lookup; target search continues.");
        return null;
    }

    /// <summary>
    /// Swaps the one-argument Renderer.GetPropertyBlock and SetPropertyBlock calls for the two
    /// wrappers below, requiring exactly one of each.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardGrowthRenderers(IEnumerable<CodeInstruction> source) {
        var il = new List<CodeInstruction>(source);
        int gets = 0, sets = 0;
        foreach (var instruction in il) {
            var callee = instruction.operand as MethodInfo;
            if (callee == null || callee.DeclaringType != typeof(Renderer) || callee.GetParameters().Length != 1
                || callee.GetParameters()[0].ParameterType != typeof(MaterialPropertyBlock)) continue;
            string replacement = null;
            if (callee.Name == "GetPropertyBlock") { replacement = "ReadGrowthColour"; gets++; }
            if (callee.Name == "SetPropertyBlock") { replacement = "WriteGrowthColour"; sets++; }
            if (replacement == null) continue;
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(ClientVisualGuards), replacement);
        }
        if (gets != 1 || sets != 1) throw new InvalidOperationException("Growth renderer layout changed; patch refused.");
        return il;
    }

    public static void ReadGrowthColour(Renderer renderer, MaterialPropertyBlock block) {
        if (renderer) renderer.GetPropertyBlock(block);
        else {
            // Clearing the block leaves it with no properties left over from earlier use, so the
            // caller's later reads and its write go on from an empty block.
            block.Clear();
            if (missingRenderers++ < 3) Report?.Invoke("Skipped a missing DreamDemon colour renderer; remaining growth updates continue.");
        }
    }

    /// <summary>
    /// A missing renderer is skipped silently here, because the matching read has already reported
    /// it.
    /// </summary>
    public static void WriteGrowthColour(Renderer renderer, MaterialPropertyBlock block) {
        if (renderer) renderer.SetPropertyBlock(block);
    }

    /// <summary>
    /// Routes the single GameObject.SetActive(bool) call through SetGrowthObjectActive; any other
    /// count aborts the patch.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardGrowthObjects(IEnumerable<CodeInstruction> source) {
        var il = new List<CodeInstruction>(source);
        int count = 0;
        foreach (var instruction in il) {
            var callee = instruction.operand as MethodInfo;
            if (callee == null || callee.DeclaringType != typeof(GameObject) || callee.Name != "SetActive"
                || callee.GetParameters().Length != 1) continue;
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(ClientVisualGuards), "SetGrowthObjectActive");
            count++;
        }
        if (count != 1) throw new InvalidOperationException("Growth object layout changed; patch refused.");
        return il;
    }

    public static void SetGrowthObjectActive(GameObject obj, bool active) {
        if (obj) obj.SetActive(active);
        else if (missingObjects++ < 3) Report?.Invoke("Skipped a missing DreamDemon growth object; remaining objects and charge events continue.");
    }

    /// <summary>
    /// Works on the fields named &lt;transform&gt;5__7 and &lt;i&gt;5__6 of the patched method's
    /// class. It skips an entry whose looked-up transform is missing and makes every
    /// Component.gameObject read tolerate destroyed components.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardSkinActivations(
        IEnumerable<CodeInstruction> source, ILGenerator generator) {
        var il = new List<CodeInstruction>(source);
        int lookup = -1, branchHost = -1, indexLoad = -1, gameObjectGets = 0;
        FieldInfo partField = null;
        for (int i = 0; i < il.Count; i++) {
            var field = il[i].operand as FieldInfo;
            // Stores into the transform field are sorted by the instruction before them: a store
            // of null marks branchHost, the last such store found, and a store of a Find result
            // marks the lookup, which must be unique.
            if (il[i].opcode == OpCodes.Stfld && field != null && field.Name == "<transform>5__7" &&
                field.FieldType == typeof(Transform)) {
                if (i > 0 && il[i - 1].opcode == OpCodes.Ldnull) branchHost = i;
                else if (i > 0 && (il[i - 1].operand as MethodInfo)?.Name == "Find") {
                    if (lookup != -1) throw new InvalidOperationException("Multiple skin activation lookups");
                    lookup = i;
                    partField = field;
                }
            }
            var callee = il[i].operand as MethodInfo;
            if (callee != null && callee.DeclaringType == typeof(Component) && callee.Name == "get_gameObject")
                gameObjectGets++;
        }
        // The layout must also have exactly five gameObject reads, and the null store must come
        // after the lookup and be followed by loading this and the <i>5__6 field.
        if (lookup < 0 || branchHost <= lookup || branchHost + 2 >= il.Count || gameObjectGets != 5 ||
            il[branchHost + 1].opcode != OpCodes.Ldarg_0 || !(il[branchHost + 2].operand is FieldInfo) ||
            ((FieldInfo)il[branchHost + 2].operand).Name != "<i>5__6")
            throw new InvalidOperationException("Skin activation layout changed; patch refused.");

        // The skip label goes on the load after the null store, so a missing part jumps to the
        // code that follows it. Because the label sits on the instruction object, inserting before
        // it does not move it to the wrong instruction.
        indexLoad = branchHost + 1;
        var skipEntry = generator.DefineLabel();
        il[indexLoad].labels.Add(skipEntry);
        // Inserted right after the lookup's store: reload the stored transform, test it with
        // HasSkinPart, and branch to the skip label when it is false.
        il.InsertRange(lookup + 1, new[] {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldfld, partField),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ClientVisualGuards), "HasSkinPart")),
            new CodeInstruction(OpCodes.Brfalse, skipEntry)
        });
        // All gameObject reads are replaced, including the five counted above.
        foreach (var instruction in il) {
            var callee = instruction.operand as MethodInfo;
            if (callee == null || callee.DeclaringType != typeof(Component) || callee.Name != "get_gameObject")
                continue;
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(ClientVisualGuards), "SkinObject");
        }
        return il;
    }

    public static bool HasSkinPart(Transform part) {
        if (part) return true;
        if (missingSkinParts++ < 3) Report?.Invoke("Skin activation skipped a transform absent from this model; other skin entries continue.");
        return false;
    }

    /// <summary>
    /// Returns null for a destroyed component; callers then receive null instead of an exception.
    /// </summary>
    public static GameObject SkinObject(Component component) {
        return component ? component.gameObject : null;
    }
}

public static class ParticleSurfacePolicy {
    /// <summary>
    /// Returns false for null arrays or fewer than three vertices or indices. A trailing group of
    /// fewer than three indices is ignored.
    /// </summary>
    public static bool HasSurface(Vector3[] vertices, int[] triangles) {
        if (vertices == null || triangles == null || vertices.Length < 3 || triangles.Length < 3) return false;
        for (int i = 0; i + 2 < triangles.Length; i += 3) {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            if (a < 0 || b < 0 || c < 0 || a >= vertices.Length || b >= vertices.Length || c >= vertices.Length)
                throw new ArgumentException("Invalid mesh triangle index");
            // The cross product of two edges is zero only for a degenerate triangle. For example,
            // (0,0,0), (1,0,0) and (2,0,0) lie on one line, so they give a zero vector. The test
            // is exact, so any nonzero component counts as surface.
            var area = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
            if (area.x != 0 || area.y != 0 || area.z != 0) return true;
        }
        return false;
    }
}
