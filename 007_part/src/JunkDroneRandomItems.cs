/*
 * Keeps temporary item drops on the host random while the Command artifact is on. Harmony
 * transpilers rewrite the pickup-info droplet overload so that its Command check calls
 * CommandForThisDroplet. They also route the droplet call in the junk drone's DropTempItemServer
 * and in the distributor's Drop through wrappers that raise a per-thread depth counter. While that
 * counter is positive on the server, the rewritten check reports Command as disabled for droplets
 * created inside the wrapper. Each rewrite needs exactly one matching call, or that patch is
 * aborted.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using RoR2;
using RoR2.Artifacts;
using UnityEngine;
using UnityEngine.Networking;

[BepInPlugin(Guid, "Temp Item Fix (Host Only)", "1.1.1")]
[BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.SoftDependency)]
[R2API.Utils.NetworkCompatibility(R2API.Utils.CompatibilityLevel.NoNeedForSync)]
public sealed class JunkDroneRandomItems : BaseUnityPlugin
{
    public const string Guid = "LocalMods.JunkDroneRandomItems";
    /// <summary>
    /// Overload taking UniquePickup; its call inside DropTempItemServer is the one redirected to
    /// SpawnJunkDrop.
    /// </summary>
    static readonly MethodInfo spawn = typeof(PickupDropletController).GetMethod("CreatePickupDroplet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(UniquePickup), typeof(Vector3), typeof(Vector3) }, null);
    static readonly MethodInfo commandEnabled = typeof(CommandArtifactManager).GetProperty(nameof(CommandArtifactManager.IsCommandArtifactEnabled), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.GetGetMethod(true);
    /// <summary>
    /// Nesting count of active wrapper calls. ThreadStatic keeps a drop on one thread from changing
    /// the checks on another, and the finally blocks bring it back down even when creation throws.
    /// </summary>
    [ThreadStatic] static int junkDropDepth;
    Harmony? harmony;
    /// <summary>
    /// Overload taking CreatePickupInfo; it is both transpiled itself and redirected inside the
    /// distributor's Drop.
    /// </summary>
    static readonly MethodInfo spawnInfo = typeof(PickupDropletController).GetMethod("CreatePickupDroplet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(GenericPickupController.CreatePickupInfo), typeof(Vector3), typeof(Vector3) }, null);

    void Awake()
    {
        harmony = new Harmony(Guid);
        try
        {
            // Resolve the required methods up front; if any is missing, log
            // and restore native behavior instead of introducing a random failure.
            var method = AccessTools.Method(typeof(EntityStates.Drone.DroneJunk.Surprise), "DropTempItemServer", new[] { typeof(Vector3) });
            if (method == null || spawnInfo == null || spawn == null || commandEnabled == null) throw new MissingMethodException("Required native junk drone drop API not found.");
            // If this patch or the next one throws, the catch unpatches everything, so Command
            // filtering never stays active without the junk drone scope.
            harmony.Patch(spawnInfo, transpiler: new HarmonyMethod(typeof(JunkDroneRandomItems), nameof(FilterDropletCommand)));
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(JunkDroneRandomItems), nameof(ScopeJunkDrop)));
            Logger.LogInfo("Ready: host junk drone items stay random under Command. Client-only sessions use native behavior.");
            // The dispenser patch has its own try, so a failure here leaves the two patches above
            // in place.
            try
            {
                var dispenserDrop = AccessTools.Method(typeof(PickupDistributorBehavior), "Drop", Type.EmptyTypes);
                if (dispenserDrop == null || spawnInfo == null) throw new MissingMethodException("Dispenser drop API not found.");
                harmony.Patch(dispenserDrop, transpiler: new HarmonyMethod(typeof(JunkDroneRandomItems), nameof(ScopeDispenserDrop)));
                Logger.LogInfo("Ready: host temporary item dispensers give their displayed item under Command. Permanent-item dispensers remain unchanged.");
            }
            catch (Exception dispenserException) { Logger.LogError("Dispenser fix unavailable; junk drone fix retained. " + dispenserException); }
        }
        catch (Exception exception)
        {
            harmony.UnpatchSelf();
            Logger.LogError("Not enabled: incompatible drop hook. Native behavior restored. " + exception);
        }
    }

    /// <summary>
    /// Removes every patch registered under this plugin's Harmony id.
    /// </summary>
    void OnDestroy() { harmony?.UnpatchSelf(); }

    // Shared policy used by the patches above.
    public static bool UseCommand(bool enabled, bool isServer, int depth) => enabled && (!isServer || depth <= 0);
    /// <summary>
    /// Example: with Command on, on the host at depth 1 this returns false and the item stays
    /// random; at depth 0 it returns true. On a client the depth is ignored and the native flag is
    /// returned.
    /// </summary>
    public static bool CommandForThisDroplet() => UseCommand(CommandArtifactManager.IsCommandArtifactEnabled, NetworkServer.active, junkDropDepth);

    public static void SpawnJunkDrop(UniquePickup pickup, Vector3 position, Vector3 velocity)
    {
        // Off the server, no droplet is created at all.
        if (!NetworkServer.active) return;
        junkDropDepth++;
        try { PickupDropletController.CreatePickupDroplet(pickup, position, velocity); }
        finally { junkDropDepth--; }
    }

    public static IEnumerable<CodeInstruction> ScopeJunkDrop(IEnumerable<CodeInstruction> input) => ReplaceOne(input, spawn, typeof(JunkDroneRandomItems).GetMethod(nameof(SpawnJunkDrop))!);
    public static bool IsTemporaryDispenserDrop(bool isServer, float decayValue) => isServer && decayValue > 0f;

    public static void SpawnDispenserDrop(GenericPickupController.CreatePickupInfo info, Vector3 position, Vector3 velocity)
    {
        if (!NetworkServer.active) return;
        // A positive decayValue marks a temporary item. A value of 0 leaves the depth untouched,
        // so permanent dispenser drops still follow Command.
        bool temporaryItem = IsTemporaryDispenserDrop(true, info.pickup.decayValue);
        if (temporaryItem) junkDropDepth++;
        try { PickupDropletController.CreatePickupDroplet(info, position, velocity); }
        finally { if (temporaryItem) junkDropDepth--; }
    }

    public static IEnumerable<CodeInstruction> ScopeDispenserDrop(IEnumerable<CodeInstruction> input) => ReplaceOne(input, spawnInfo, typeof(JunkDroneRandomItems).GetMethod(nameof(SpawnDispenserDrop))!);
    public static IEnumerable<CodeInstruction> FilterDropletCommand(IEnumerable<CodeInstruction> input) => ReplaceOne(input, commandEnabled, typeof(JunkDroneRandomItems).GetMethod(nameof(CommandForThisDroplet))!);

    private static IEnumerable<CodeInstruction> ReplaceOne(IEnumerable<CodeInstruction> input, MethodInfo original, MethodInfo replacement)
    {
        // Each instruction is copied so the operand swap does not change the objects Harmony
        // passed in.
        var instructions = input.Select(i => new CodeInstruction(i)).ToList();
        // Only plain call opcodes are matched, which fits the static methods and the static
        // property getter being replaced.
        var calls = instructions.Where(i => i.opcode == OpCodes.Call && Equals(i.operand, original)).ToList();
        // exactly one known native call is safe; otherwise leave this surface as it was.
        if (original == null || replacement == null || calls.Count != 1) throw new InvalidOperationException("Expected exactly one native call; refusing an unrecognized game/mod layout.");
        // A count other than one throws above, which makes Harmony's Patch throw into Awake's
        // catch handlers.
        calls[0].operand = replacement;
        return instructions;
    }
}
