/*
 * Rewrites two game methods with Harmony transpilers so that visual updates are skipped once their
 * targets are gone. In SacrificeSuccess.FixedUpdate, the first truthiness test of
 * tetherEffectInstance is replaced by TetherReady. That method also requires the tether root, the
 * end transform and a live first rapture target, and it reads these through fields reflected once.
 * In DroneBallShootableController.OnTakeDamageServer, the single radius call and the single
 * lifetime store are redirected to static helpers that skip the write when the component is null
 * or destroyed. Each transpiler throws when the instruction layout does not match, and Install
 * catches this and logs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using EntityStates.Totem;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

// Guards only actual stale visuals. Healthy tether and drone-ball sacrifices,
// state progression, ownership and numeric defaults remain native.
public static class ShrineDroneGuards
{
    /// <summary>
    /// Resolved once when the type initializes; the value is null if the field is absent, and
    /// Install checks for that before patching.
    /// </summary>
    static readonly FieldInfo root = typeof(SacrificeSuccess).GetField("tetherRootTransform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    static readonly FieldInfo end = typeof(SacrificeSuccess).GetField("tetherEffectEndTransform", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    static readonly FieldInfo allies = typeof(SacrificeSuccess).GetField("alliesToRapture", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    static ManualLogSource log;
    static bool reportedTether, reportedExplosion;

    public static void Install(Harmony harmony, ManualLogSource logger)
    {
        log = logger;
        try
        {
            if (root == null || end == null || allies == null) throw new MissingFieldException("Sacrifice tether layout changed.");
            harmony.Patch(AccessTools.Method(typeof(SacrificeSuccess), "FixedUpdate"),
                transpiler: new HarmonyMethod(typeof(ShrineDroneGuards), nameof(GuardTether)));
            log.LogInfo("Sacrifice tether guard installed: missing visual endpoints skip only tether positioning; native sacrifice and state progression retained.");
        }
        catch (Exception e) { log.LogError("Sacrifice tether guard unavailable: " + e.Message); }

        try
        {
            // There is no pre-check here; if the method lookup returns null, Patch throws and the
            // catch below logs the failure.
            harmony.Patch(AccessTools.Method(typeof(DroneBallShootableController), "OnTakeDamageServer"),
                transpiler: new HarmonyMethod(typeof(ShrineDroneGuards), nameof(GuardExplosion)));
            log.LogInfo("Drone ball explosion guard installed: stale explosion components no longer receive radius/lifetime writes; healthy values and damage storage unchanged.");
        }
        catch (Exception e) { log.LogError("Drone ball explosion guard unavailable: " + e.Message); }
    }

    public static IEnumerable<CodeInstruction> GuardTether(IEnumerable<CodeInstruction> source)
    {
        List<CodeInstruction> code = source.ToList();
        int gated = 0;
        // The loop stops one instruction early because each match also inspects the next
        // instruction.
        for (int i = 0; i < code.Count - 1; i++)
        {
            FieldInfo f = code[i].operand as FieldInfo; MethodInfo m = code[i + 1].operand as MethodInfo;
            // The pattern is ldfld tetherEffectInstance followed by a call to UnityEngine.Object's
            // implicit bool conversion.
            if (code[i].opcode != OpCodes.Ldfld || f == null || f.DeclaringType != typeof(SacrificeSuccess) ||
                f.Name != "tetherEffectInstance" || m == null || m.Name != "op_Implicit") continue;
            gated++;
            // Only the first match is rewritten; the second is just counted for the layout check
            // at the end.
            if (gated != 1) continue;
            // At this point the effect GameObject is on the stack; pushing this lets the call
            // consume (effect, state) and leave a bool, just as op_Implicit did.
            CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels and exception blocks move to the inserted load, so branches that targeted the
            // original call now land at the start of the new sequence.
            load.labels.AddRange(code[i + 1].labels); code[i + 1].labels.Clear();
            load.blocks.AddRange(code[i + 1].blocks); code[i + 1].blocks.Clear();
            code[i + 1].opcode = OpCodes.Call; code[i + 1].operand = typeof(ShrineDroneGuards).GetMethod(nameof(TetherReady));
            // After the insert, i points at the load, so the next iteration continues past the
            // rewritten call.
            code.Insert(i + 1, load); i++;
        }
        // Exactly two matches are expected; a count of 1 or 3, for example, throws, and Harmony
        // rejects the patch.
        if (gated != 2) throw new InvalidOperationException("Expected visual and cleanup tether checks, found " + gated);
        return code;
    }

    public static bool TetherReady(GameObject effect, SacrificeSuccess state)
    {
        // A missing effect returns false without logging, matching what the native check would
        // give.
        if (!effect) return false;
        var list = allies.GetValue(state) as GameObject[];
        // The casts use Unity's overloaded != on Transform, so destroyed endpoints count as
        // missing. For example, an empty allies array gives a count of 0 and firstAlive false, so
        // the result is not ready and a log is written.
        bool ready = ShrineDronePolicy.CanPositionTether(true,
            (Transform)root.GetValue(state) != null, (Transform)end.GetValue(state) != null,
            list?.Length ?? 0, list != null && list.Length > 0 && list[0]);
        if (!ready && !reportedTether) { reportedTether = true; log?.LogInfo("Skipped missing sacrifice tether endpoint; native timer and sacrifice continue."); }
        return ready;
    }

    public static IEnumerable<CodeInstruction> GuardExplosion(IEnumerable<CodeInstruction> source)
    {
        List<CodeInstruction> code = source.ToList(); int radius = 0, lifetime = 0;
        foreach (CodeInstruction i in code)
        {
            // The callvirt stack (explosion, radius) matches the static helper's parameters, so
            // only the opcode and operand change.
            if (i.opcode == OpCodes.Callvirt && i.operand is MethodInfo m && m.DeclaringType == typeof(ProjectileExplosion) && m.Name == nameof(ProjectileExplosion.SetExplosionRadius))
            { i.opcode = OpCodes.Call; i.operand = typeof(ShrineDroneGuards).GetMethod(nameof(SetRadiusIfPresent)); radius++; }
            // Stfld leaves (object, value) on the stack, which matches the parameters of
            // SetLifetimeIfPresent.
            if (i.opcode == OpCodes.Stfld && i.operand is FieldInfo f && f.Name == nameof(ProjectileImpactExplosion.lifetime) && f.DeclaringType == typeof(ProjectileImpactExplosion))
            { i.opcode = OpCodes.Call; i.operand = typeof(ShrineDroneGuards).GetMethod(nameof(SetLifetimeIfPresent)); lifetime++; }
        }
        // Exactly one radius call and one lifetime store must be found, or the patch is rejected.
        if (radius != 1 || lifetime != 1) throw new InvalidOperationException("Drone ball layout changed: radius=" + radius + ", lifetime=" + lifetime);
        return code;
    }
    public static void SetRadiusIfPresent(ProjectileExplosion explosion, float radius)
    { if (explosion) explosion.SetExplosionRadius(radius); else ReportExplosion(); }
    public static void SetLifetimeIfPresent(ProjectileImpactExplosion explosion, float lifetime)
    { if (explosion) explosion.lifetime = lifetime; else ReportExplosion(); }
    /// <summary>
    /// Logs only the first skipped write, whether it was a radius or a lifetime write.
    /// </summary>
    static void ReportExplosion()
    { if (reportedExplosion) return; reportedExplosion = true; log?.LogInfo("Skipped drone ball radius/lifetime update after its explosion component disappeared."); }
}

public static class ShrineDronePolicy
{
    /// <summary>
    /// All five conditions must hold; a positive targetCount alone is not enough if the first
    /// target is destroyed.
    /// </summary>
    public static bool CanPositionTether(bool effect, bool root, bool end, int targetCount, bool firstAlive)
       => effect && root && end && targetCount > 0 && firstAlive;
}
