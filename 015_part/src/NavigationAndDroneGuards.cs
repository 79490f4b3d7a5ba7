/*
 * Keeps three native game routines from acting on bad inputs. A prefix on the compiler-generated
 * node resolver inside NodeGraph's path computation rewrites an out-of-range cached node index
 * before the resolver runs. A transpiler on RechargeBeam.OnEnter routes one NetworkServer.Spawn
 * call through SpawnChargeIfNetworked, which skips objects that lack a NetworkIdentity. A prefix
 * on HurtBox.SimpleColliderBlockFilter reports no block when a hurtbox or its collider is missing.
 * The two reported flags limit each warning to once per run; Reset clears them at each run start
 * and on Shutdown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using EntityStates.Drone.DroneWeapon;
using HarmonyLib;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

public static class NavigationAndDroneGuards {
    private static ManualLogSource log;
    /// <summary>
    /// Set once a warning is logged and cleared by Reset, so each warning appears at most once per
    /// run.
    /// </summary>
    private static bool reportedPath, reportedCharge;
    public static void Install(Harmony harmony, ManualLogSource logger) {
        log=logger; var methods=typeof(NodeGraph).GetMethods(BindingFlags.Instance|BindingFlags.NonPublic); MethodInfo pathResolver=null;
        // Matched by prefix because the generated name carries a suffix; a second match throws
        // rather than patching the wrong method.
        foreach(var m in methods) if(m.Name.StartsWith("<ComputePath>g__ResolveNodePosition|",StringComparison.Ordinal)) { if(pathResolver!=null) throw new InvalidOperationException("Multiple native path resolvers"); pathResolver=m; }
        // Requires five parameters, the first two by-ref PathRequestPosition and NodeIndex; the
        // prefix writes through that by-ref first argument.
        if(pathResolver==null||pathResolver.GetParameters().Length!=5||pathResolver.GetParameters()[0].ParameterType!=typeof(NodeGraph.PathRequestPosition).MakeByRefType()||pathResolver.GetParameters()[1].ParameterType!=typeof(NodeGraph.NodeIndex).MakeByRefType()) throw new InvalidOperationException("Native path resolver changed");
        harmony.Patch(pathResolver,prefix:new HarmonyMethod(typeof(NavigationAndDroneGuards),nameof(ValidateCachedNode)));
        var chargeTarget=typeof(RechargeBeam).GetMethod("OnEnter");
        harmony.Patch(chargeTarget,transpiler:new HarmonyMethod(typeof(NavigationAndDroneGuards),nameof(GuardChargeSpawn)));
        Run.onRunStartGlobal+=Reset;
        logger.LogInfo("Cached navigation-index validation and Recharge Drone charge-only network-spawn guard ready; valid routes and networked beams retained.");
    }
    public static void Shutdown() { Run.onRunStartGlobal-=Reset; Reset(null); }
    private static void Reset(Run run) { reportedPath=reportedCharge=false; }
    /// <summary>
    /// The unsigned cast turns a negative index into a huge value, so one comparison rejects both
    /// ends: -2 becomes 4294967294, which is at least any count. With a count of 0, every index is
    /// invalid.
    /// </summary>
    public static bool InvalidIndex(int index,int count){ return (uint)index>=(uint)count; }
    public static void ValidateCachedNode(NodeGraph __instance, ref NodeGraph.PathRequestPosition __0) {
        // An index of -1 and any in-range index pass through unchanged.
        if(!__0.nodeIndex.HasValue)return; int i=__0.nodeIndex.Value.nodeIndex; if(i==-1||!InvalidIndex(i,__instance.GetNodeCount()))return;
        // Falls back to the stored position if one exists, otherwise to the invalid index; the
        // original resolver then runs on the replaced value.
        if(__0.position.HasValue) __0=__0.position.Value; else __0=NodeGraph.NodeIndex.invalid;
        if(!reportedPath){reportedPath=true;log.LogWarning("Stale navigation node outside current graph: cleared the cached index; native position resolution/unreachable handling retained. Further repeats bounded for this run.");}
    }
    public static IEnumerable<CodeInstruction> GuardChargeSpawn(IEnumerable<CodeInstruction> source){
        var codes=new List<CodeInstruction>(source); int guards=0;
        // Looks for a call to NetworkServer.Spawn(GameObject) directly after a load of the
        // healChargeInstanceServer field.
        for(int i=1;i<codes.Count;i++){ var m=codes[i].operand as MethodInfo; var f=codes[i-1].operand as FieldInfo;
            if(m==null||m.DeclaringType!=typeof(NetworkServer)||m.Name!=nameof(NetworkServer.Spawn)||m.GetParameters().Length!=1||m.GetParameters()[0].ParameterType!=typeof(GameObject))continue;
            if(f==null||f.Name!="healChargeInstanceServer"||f.DeclaringType!=typeof(RechargeBeam))continue;
            // Call fits because the static replacement takes the same single GameObject, so the
            // stack is unchanged.
            codes[i].opcode=OpCodes.Call; codes[i].operand=typeof(NavigationAndDroneGuards).GetMethod(nameof(SpawnChargeIfNetworked)); guards++;
        }
        // Exactly one match is required; zero or several leave OnEnter unpatched.
        if(guards!=1) throw new InvalidOperationException("Recharge charge-spawn layout changed; refusing patch");
        return codes;
    }
    /// <summary>
    /// A null or destroyed object still reaches the native Spawn; only an object without a
    /// NetworkIdentity is skipped.
    /// </summary>
    public static void SpawnChargeIfNetworked(GameObject obj){ if(!obj || obj.GetComponent<NetworkIdentity>()) { NetworkServer.Spawn(obj); } else if(!reportedCharge){reportedCharge=true;log.LogInfo("Recharge Drone charge visual has no NetworkIdentity; kept local visual and skipped its invalid Spawn call. Networked healing/recharge beam is unchanged.");} }
}
public static class BlockingGuard {
    public static void Install(Harmony harmony, ManualLogSource logger){
        var target=AccessTools.Method(typeof(HurtBox),"SimpleColliderBlockFilter",new[]{typeof(HurtBox.HurtBoxAttackHitProcessorArgs),typeof(HurtBox),typeof(bool),typeof(bool)});
        if(target==null || target.ReturnType!=typeof(bool)) throw new MissingMethodException("Native collider blocking signature changed");
        harmony.Patch(target,prefix:new HarmonyMethod(typeof(BlockingGuard),nameof(HasColliderInputs)));
        logger.LogInfo("Shield collider comparison guard ready; world hits keep native bullet processing and valid shield/body comparisons are unchanged.");
    }
    public static bool HasColliderInputs(HurtBox.HurtBoxAttackHitProcessorArgs __0,HurtBox __1,ref bool __result){
        if(__0.hitHurtBox && __1 && __0.hitHurtBox.collider && __1.collider) return true;
        // Returning false skips the original filter, so the result reads as not blocked.
        __result=false; return false;
    }
}
