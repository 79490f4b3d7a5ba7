/*
 * Rewrites the IL of two native methods. The sacrifice state's FixedUpdate is changed so its first
 * tether-effect check also requires both tether endpoints and a live first target. The drone
 * ball's damage handler is changed so its radius and lifetime writes go through helpers that skip
 * a destroyed explosion component. Reflection fields are looked up once in static initialisers,
 * and Install refuses the tether patch if any is missing. Each transpiler counts its matches and
 * throws on an unexpected count; the throw surfaces in Install's catch and leaves that method
 * unpatched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using EntityStates.Totem;
using RoR2.Projectile;
using UnityEngine;

public static class ShrineDroneGuards {
    static readonly FieldInfo root = typeof(SacrificeSuccess).GetField("tetherRootTransform", BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
    static readonly FieldInfo end = typeof(SacrificeSuccess).GetField("tetherEffectEndTransform", BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
    static readonly FieldInfo allies = typeof(SacrificeSuccess).GetField("alliesToRapture", BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
    static ManualLogSource log; static bool reportedTether, reportedExplosion;

    public static void Install(Harmony harmony, ManualLogSource logger) {
        log = logger;
        try {
            if (root == null || end == null || allies == null) throw new MissingFieldException("Sacrifice tether layout changed.");
            harmony.Patch(AccessTools.Method(typeof(SacrificeSuccess), "FixedUpdate"), transpiler: new HarmonyMethod(typeof(ShrineDroneGuards), nameof(GuardTether)));
            log.LogInfo("Sacrifice tether guard installed: missing visual endpoints skip only tether positioning; native sacrifice and state progression retained.");
        } catch (Exception e) { log.LogError("Sacrifice tether guard unavailable: " + e.Message); }
        try {
            harmony.Patch(AccessTools.Method(typeof(RoR2.Projectile.DroneBallShootableController), "OnTakeDamageServer"), transpiler: new HarmonyMethod(typeof(ShrineDroneGuards), nameof(GuardExplosion)));
            log.LogInfo("Drone ball explosion guard installed: stale explosion components no longer receive radius/lifetime writes; healthy values and damage storage unchanged.");
        } catch (Exception e) { log.LogError("Drone ball explosion guard unavailable: " + e.Message); }
    }

    /// <summary>
    /// Matches each ldfld tetherEffectInstance directly followed by an op_Implicit call. Only the
    /// first match is rewritten into TetherReady(effect, this); later matches are only counted.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardTether(IEnumerable<CodeInstruction> source) {
        var code = source.ToList(); int guards = 0;
        for (int i = 0; i < code.Count - 1; i++) {
            var field = code[i].operand as FieldInfo; var method = code[i + 1].operand as MethodInfo;
            if (code[i].opcode != OpCodes.Ldfld || field == null || field.DeclaringType != typeof(SacrificeSuccess)
                || field.Name != "tetherEffectInstance" || method == null || method.Name != "op_Implicit") continue;
            // Post-increment: the first match sees 0 and is rewritten, while later matches only
            // raise the count.
            if (guards++ != 0) continue;
            var state = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels and exception blocks move to the inserted ldarg.0, so jumps that targeted the
            // op_Implicit call now land before it, where the stack still holds just the effect.
            state.labels.AddRange(code[i + 1].labels); code[i + 1].labels.Clear(); state.blocks.AddRange(code[i + 1].blocks); code[i + 1].blocks.Clear();
            // The stack shape [effect, this] matches TetherReady's (GameObject, SacrificeSuccess)
            // signature, and the result stays a bool just as op_Implicit returned.
            code[i + 1].opcode = OpCodes.Call; code[i + 1].operand = typeof(ShrineDroneGuards).GetMethod(nameof(TetherReady));
            // i++ steps past the inserted instruction so the loop resumes after the rewritten
            // call.
            code.Insert(i + 1, state); i++;
        }
        // The second match is left native, so exactly two matches, the guarded check and the
        // untouched one, are required.
        if (guards != 2) throw new InvalidOperationException("Expected visual and cleanup tether checks, found " + guards);
        return code;
    }

    public static bool TetherReady(GameObject effect, SacrificeSuccess state) {
        // Unity's truth test is false for a null or destroyed effect, which gives the same answer
        // the replaced op_Implicit call gave.
        if (!effect) return false;
        var targets = allies.GetValue(state) as GameObject[];
        // effect is already known to be true here; targets[0] is tested only when the array is
        // non-empty. Example: an empty alliesToRapture gives targetCount 0, so the result is
        // false.
        bool ok = ShrineDronePolicy.CanPositionTether(true, ((Transform)root.GetValue(state)) != null,
            ((Transform)end.GetValue(state)) != null, targets == null ? 0 : targets.Length,
            targets != null && targets.Length != 0 && targets[0]);
        if (!ok && !reportedTether) { reportedTether = true; log?.LogInfo("Skipped missing sacrifice tether endpoint; native timer and sacrifice continue."); }
        return ok;
    }

    /// <summary>
    /// Swaps the single SetExplosionRadius call and the single lifetime store for static helpers.
    /// The stack layout [instance, value] is the same, so no other IL changes.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardExplosion(IEnumerable<CodeInstruction> source) {
        var code = source.ToList(); int radius = 0, life = 0;
        foreach (var instruction in code) {
            var method = instruction.operand as MethodInfo; var field = instruction.operand as FieldInfo;
            if (instruction.opcode == OpCodes.Callvirt && method != null && method.DeclaringType == typeof(ProjectileExplosion) && method.Name == "SetExplosionRadius") {
                instruction.opcode = OpCodes.Call; instruction.operand = typeof(ShrineDroneGuards).GetMethod(nameof(SetRadiusIfPresent)); radius++;
            }
            if (instruction.opcode == OpCodes.Stfld && field != null && field.Name == "lifetime" && field.DeclaringType == typeof(ProjectileImpactExplosion)) {
                instruction.opcode = OpCodes.Call; instruction.operand = typeof(ShrineDroneGuards).GetMethod(nameof(SetLifetimeIfPresent)); life++;
            }
        }
        // Exactly one of each is required; zero or several means the method layout is not the one
        // expected.
        if (radius != 1 || life != 1) throw new InvalidOperationException("Drone ball layout changed: radius=" + radius + ", lifetime=" + life);
        return code;
    }
    /// <summary>
    /// A destroyed component tests false, so the write is skipped instead of throwing. Both helpers
    /// share one log-once flag.
    /// </summary>
    public static void SetRadiusIfPresent(ProjectileExplosion explosion, float radius) { if (explosion) explosion.SetExplosionRadius(radius); else ReportExplosion(); }
    public static void SetLifetimeIfPresent(ProjectileImpactExplosion explosion, float lifetime) { if (explosion) explosion.lifetime = lifetime; else ReportExplosion(); }
    static void ReportExplosion() { if (reportedExplosion) return; reportedExplosion = true; log?.LogInfo("Skipped drone ball radius/lifetime update after its explosion component disappeared."); }
}

public static class ShrineDronePolicy {
    /// <summary>
    /// All five conditions must hold, and only the first target is checked for being alive.
    /// </summary>
    public static bool CanPositionTether(bool effect, bool root, bool end, int targetCount, bool firstAlive) {
        return effect && root && end && targetCount > 0 && firstAlive;
    }
}
