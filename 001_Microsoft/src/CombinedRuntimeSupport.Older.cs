/*
 * Installs Harmony patches at plugin startup so that other mods tolerate missing or destroyed
 * Unity objects, and so that ping notifications go only to the local authority. Awake rewrites
 * three optional methods with IL transpilers and adds a prefix to the lobby mannequin's loadout
 * step. Each target is found by name, and an absent mod is skipped. Each transpiler expects one
 * exact instruction pattern and throws if it finds none, so misaligned IL is never returned. The
 * mesh and cleanup guards both call Alive and jump to the method's last instruction when the
 * object is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.SurvivorMannequins;

[BepInPlugin(Guid, Name, Version), BepInDependency("com.Lodington.Thiccify", BepInDependency.DependencyFlags.SoftDependency), BepInDependency("com.TeamMoonstorm.MSU", BepInDependency.DependencyFlags.SoftDependency), BepInDependency("Miyowi.DynamicSkinsFix", BepInDependency.DependencyFlags.SoftDependency), BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
public partial class CombinedRuntimeSupport : BaseUnityPlugin
{
    const string Guid = "LocalMods.CombinedRuntimeSupport", Name = "Combined Content Runtime Support", Version = "1.0.0";
    /// <summary>
    /// This is Unity's bool conversion, which is false for null or destroyed objects. The injected
    /// guards call it on a value that is already on the stack.
    /// </summary>
    static readonly MethodInfo Alive = AccessTools.Method(typeof(UnityEngine.Object), "op_Implicit");
    /// <summary>
    /// Both are resolved in Awake before the preview prefix is registered. If either is missing,
    /// startup throws before that patch is made.
    /// </summary>
    static PropertyInfo survivor; static FieldInfo loadout;

    void Awake()
    {
        var h = new Harmony(Guid);
        Patch(h, "Thiccify.ThiccMod", "MakeThicc", "GuardMesh");
        Patch(h, "MSU.ItemTierModule", "DestroyCustomModel", "GuardCleanup");
        Patch(h, "LookingGlass.ItemStatsNameSpace.ItemStats", "ItemPinged", "GuardRemotePing");
        var s = typeof(SurvivorMannequinSlotController);
        survivor = AccessTools.Property(s, "currentSurvivorDef");
        loadout = AccessTools.Field(s, "currentLoadout");
        if (survivor == null || loadout == null) throw new MissingMemberException("Mannequin state layout changed");
        // Registered as a prefix, so PreviewReady runs before each loadout is applied to a
        // mannequin.
        h.Patch(AccessTools.Method(s, "ApplyLoadoutToMannequinInstance"), new HarmonyMethod(typeof(CombinedRuntimeSupport), nameof(PreviewReady)));
        Logger.LogInfo("Installed mesh availability, item-display cleanup, local ping notification and lobby preview guards.");
    }

    static void Patch(Harmony h, string type, string method, string transpiler)
    {
        // A missing type means that mod isn't loaded, so it is skipped quietly. A type that exists
        // without the method throws instead.
        var t = AccessTools.TypeByName(type); if (t == null) return;
        var m = AccessTools.Method(t, method); if (m == null) throw new MissingMethodException(type, method);
        h.Patch(m, transpiler: new HarmonyMethod(typeof(CombinedRuntimeSupport), transpiler));
    }

    public static IEnumerable<CodeInstruction> GuardMesh(IEnumerable<CodeInstruction> source, ILGenerator gen)
    {
        var c = source.ToList(); int n = 0;
        // The loop stops two short of the end so that c[i + 2] is always valid.
        for (int i = 0; i < c.Count - 2; i++)
        {
            var m = c[i].operand as MethodInfo;
            if (m == null || m.DeclaringType != typeof(SkinnedMeshRenderer) || m.Name != "get_sharedMesh") continue;
            // The mesh must be stored to a local and reloaded at once. That reload is the
            // instruction that gets duplicated.
            if (!c[i + 1].IsStloc() || !c[i + 2].IsLdloc()) continue;
            var label = gen.DefineLabel(); c.Last().labels.Add(label);
            // Example: "call get_sharedMesh; stloc.0; ldloc.0" becomes "call; stloc.0; ldloc.0;
            // call op_Implicit; brfalse END; ldloc.0", so a null mesh skips to the end.
            c.InsertRange(i + 2, new[] { new CodeInstruction(c[i+2].opcode, c[i+2].operand), new CodeInstruction(OpCodes.Call, Alive), new CodeInstruction(OpCodes.Brfalse, label) });
            // Only the first match is patched, so n ends as 0 or 1.
            n++; break;
        }
        if (n != 1) throw new InvalidOperationException("Thiccify mesh layout changed; refusing patch");
        return c;
    }

    public static IEnumerable<CodeInstruction> GuardCleanup(IEnumerable<CodeInstruction> source, ILGenerator gen)
    {
        var c = source.ToList(); int n = 0; var helper = AccessTools.TypeByName("MSU.ItemTierPickupDisplayHelper");
        var temp = gen.DeclareLocal(helper);
        for (int i = 0; i < c.Count; i++)
        {
            var m = c[i].operand as MethodInfo;
            if (m == null || m.Name != "EnsureComponent") continue;
            // Swaps EnsureComponent for a plain GetComponent lookup of the helper type. No
            // component is added, so the result may be null.
            c[i].operand = typeof(GameObject).GetMethods().Single(x => x.Name == "GetComponent" && x.IsGenericMethodDefinition && x.GetParameters().Length == 0).MakeGenericMethod(helper);
            c[i].opcode = OpCodes.Callvirt;
            // Keeps the lookup result in temp so the later check can read it.
            c.Insert(i + 1, new CodeInstruction(OpCodes.Stloc, temp));
            var mi = c.FindIndex(i + 2, x => (x.operand as MethodInfo)?.DeclaringType == helper && (x.operand as MethodInfo)?.Name == "DestroyCustomModel");
            if (mi < 0) throw new InvalidOperationException("MSU cleanup call missing");
            var label = gen.DefineLabel(); c.Last().labels.Add(label);
            // Inserted before DestroyCustomModel. It tests temp and jumps to the last instruction
            // if it is null or destroyed; otherwise it pushes temp again for the call.
            c.InsertRange(mi, new[] { new CodeInstruction(OpCodes.Ldloc, temp), new CodeInstruction(OpCodes.Call, Alive), new CodeInstruction(OpCodes.Brfalse, label), new CodeInstruction(OpCodes.Ldloc, temp) });
            n++; break;
        }
        if (n != 1) throw new InvalidOperationException("MSU cleanup layout changed; refusing patch");
        return c;
    }

    public static void LocalPickupNotification(CharacterMaster master, UniquePickup pickup)
    {
        // Only a master with authority on this peer gets the notification. A null or destroyed
        // master is ignored.
        if (master && master.hasAuthority) CharacterMasterNotificationQueue.PushPickupNotification(master, pickup);
    }

    public static IEnumerable<CodeInstruction> GuardRemotePing(IEnumerable<CodeInstruction> source)
    {
        int count = 0;
        foreach (var c in source)
        {
            var m = c.operand as MethodInfo;
            if (m != null && m.DeclaringType == typeof(CharacterMasterNotificationQueue) && m.Name == "PushPickupNotification" && m.GetParameters().Length == 2)
            {
                // The replacement takes the same two arguments, so the stack needs no change.
                c.operand = AccessTools.Method(typeof(CombinedRuntimeSupport), nameof(LocalPickupNotification));
                count++;
            }
            yield return c;
        }
        // Because this is a lazy iterator, the check runs only after every instruction has been
        // enumerated. Zero matches or several matches fail the patch.
        if (count != 1) throw new InvalidOperationException("LookingGlass ping layout changed; refusing patch");
    }
}
