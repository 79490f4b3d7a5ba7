/*
 * Installs Harmony patches when the plugin starts, so that base-game code and optional add-ons
 * skip work whose objects are missing instead of throwing. Plain prefixes either return false to
 * skip a method or rewrite its arguments and private fields. IL transpilers find one exact call
 * site and either insert a null check that branches past it or returns, or swap an instance call
 * for a static helper here that takes the receiver as its first argument. Each transpiler checks
 * the expected instruction layout and throws on any mismatch, which aborts that patch and every
 * later step in Awake. The static log, reported set and discordClient getter are filled in Awake
 * and read by the patch methods afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Experimental.GlobalIllumination;

/// <summary>
/// Soft dependencies make BepInEx load these add-ons first when they are installed, so Awake can
/// find their types and plugin entries; when they are absent, the related patches are simply not
/// installed.
/// </summary>
[BepInPlugin("LocalMods.SharedRunSupport", "Shared Run Compatibility Support", "1.2.2")]
[BepInDependency("com.TeamMoonstorm.Starstorm2", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.Mika-TailLover.DraconicOperator", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.cuno.discord", BepInDependency.DependencyFlags.SoftDependency)]
public class SharedRunSupport : BaseUnityPlugin {
    /// <summary>
    /// Assigned first in Awake, because static patch methods log through it whenever the patched
    /// game code runs.
    /// </summary>
    static BepInEx.Logging.ManualLogSource log;
    /// <summary>
    /// Keys for one-time messages: key-item entries carry a "key-item authority " prefix and
    /// teleporter warnings use the bare object name; HashSet.Add returns false for a repeat key, so
    /// each message is logged once per process.
    /// </summary>
    static readonly HashSet<string> reported = new HashSet<string>();
    /// <summary>
    /// Paths below BuiltInEffects that must each hold a ParticleSystem; a slash steps down one
    /// child level, and a name with ", " is a single child name.
    /// </summary>
    static readonly string[] particlePaths = {
        "PassiveParticle, Sphere", "PassiveParticle, Center", "ChargedEffect/LightningAlongProngs", "IdleToChargingEffect/BetweenProngs/Core", "IdleToChargingEffect/3DDebris", "ChargingEffect/Ring", "ChargingEffect/BetweenProngs/Loop/Core", "ChargingEffect/BetweenProngs/Loop/Beam"
    };
    /// <summary>
    /// Paths below BuiltInEffects that must each hold a Light component.
    /// </summary>
    static readonly string[] lightPaths = {
        "ChargedEffect/LightningAlongProngs/ReferencePointLight", "IdleToChargingEffect/BetweenProngs/Point light", "ChargingEffect/BetweenProngs/Loop/Point light"
    };
    /// <summary>
    /// Getter of the presence plugin's Client property, called with no receiver by the inserted IL,
    /// so the property must be static; stays null when the plugin is absent.
    /// </summary>
    static System.Reflection.MethodInfo discordClient;

    void Awake() {
        log = Logger;
        Harmony harmony = new Harmony("LocalMods.SharedRunSupport");
        // The prefix returns bool, so a false result skips the crab item's FixedUpdate for that
        // frame.
        harmony.Patch(AccessTools.Method(typeof(VoidMegaCrabItemBehavior), "FixedUpdate"), new HarmonyMethod(typeof(SharedRunSupport), "CrabOwnerReady"));
        // GetType with throwOnError false yields null for every assembly lacking the type; the
        // first non-null result is used.
        Type discord = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("DiscordRichPresence.DiscordRichPresencePlugin", false)).FirstOrDefault(t => t != null);
        if (discord != null) {
            // Must be set before the next Patch call, since Harmony runs the transpiler during
            // Patch and GuardDiscordBattery throws when this is null.
            discordClient = AccessTools.PropertyGetter(discord, "Client");
            // throwOnError is true, so a plugin without the hooks class throws here and stops the
            // rest of Awake.
            Type hooks = discord.Assembly.GetType("DiscordRichPresence.Hooks.RoR2Hooks", true);
            // The fourth argument slot makes this a transpiler; prefix and postfix stay null.
            harmony.Patch(AccessTools.Method(hooks, "MoonBatteryMissionController_OnBatteryCharged"), null, null, new HarmonyMethod(typeof(SharedRunSupport), "GuardDiscordBattery"));
            harmony.Patch(AccessTools.Method(discord, "Dispose"), null, null, new HarmonyMethod(typeof(SharedRunSupport), "GuardDiscordDispose"));
            Logger.LogInfo("Discord presence skips unavailable clients; native battery charging and hook cleanup retained.");
        }
        // Priority.First runs this prefix ahead of other prefixes on ManagedUpdate, so they see
        // the refreshed authority flag.
        harmony.Patch(AccessTools.Method(typeof(KeyItemSlot), "ManagedUpdate"), new HarmonyMethod(typeof(SharedRunSupport), "RefreshKeyItemAuthority") { priority = Priority.First });
        // Only the (Color, float) overload of Convert is patched.
        harmony.Patch(AccessTools.Method(typeof(LinearColor), "Convert", new[] { typeof(Color), typeof(float) }), new HarmonyMethod(typeof(SharedRunSupport), "ClampInvalidLighting"));
        harmony.Patch(AccessTools.Method(typeof(RoR2.Items.CursedBookBodyBehavior), "OnInventoryChanged"), null, null, new HarmonyMethod(typeof(SharedRunSupport), "GuardBookAttachment"));
        harmony.Patch(AccessTools.Method(typeof(RoR2.SceneExitController), "CleanupLoadModifiers"), new HarmonyMethod(typeof(SharedRunSupport), "GuardRunCleanup"));
        int emitterGuards = 0;
        // Both visibility flags are needed to reach every static EmitSoundLocal overload; only
        // two-parameter overloads are taken.
        foreach (var method in typeof(PointSoundManager).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Where(m => m.Name == "EmitSoundLocal" && m.GetParameters().Length == 2)) {
            harmony.Patch(method, null, null, new HarmonyMethod(typeof(SharedRunSupport), "GuardEmitter"));
            emitterGuards++;
        }
        // Any count other than two throws; patches installed above stay active, but none below are
        // installed.
        if (emitterGuards != 2) throw new InvalidOperationException("Unexpected sound overload count; review native version.");
        Type starstorm = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("SS2.TeleporterUpgradeController", false)).FirstOrDefault(t => t != null);
        if (starstorm != null) harmony.Patch(AccessTools.Method(starstorm, "TeleporterInteractionAwakeAddFieldAcceleratorTeleporter"), null, null, new HarmonyMethod(typeof(SharedRunSupport), "GuardTeleporterAttachment"));
        Logger.LogInfo("Installed two missing-emitter guards" + (starstorm != null ? " and Starstorm special-teleporter layout guard." : "."));
        Logger.LogInfo("Installed invalid-lighting, missing book attachment and ended-run cleanup guards.");
        // Single throws unless exactly one nested type of RuntimeSkin has a name starting with
        // "<ApplyAsync>"; its MoveNext holds the body of ApplyAsync.
        Type applyAsync = typeof(SkinDef).GetNestedType("RuntimeSkin", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .GetNestedTypes(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Single(t => t.Name.StartsWith("<ApplyAsync>"));
        harmony.Patch(AccessTools.Method(applyAsync, "MoveNext"), null, null, new HarmonyMethod(typeof(SharedRunSupport), "GuardMissingGhostReference"));
        Logger.LogInfo("Installed async skin missing-projectile-ghost reference guard; valid replacements and cleanup retained.");
        Logger.LogInfo("Installed late-created key-item slot authority refresh using native ownership checks; input, cooldowns and server execution unchanged.");
        PluginInfo draconic;
        // Instance is tested as a Unity object, so a destroyed plugin instance counts as absent.
        if (Chainloader.PluginInfos.TryGetValue("com.Mika-TailLover.DraconicOperator", out draconic) && draconic.Instance) {
            Type manager = draconic.Instance.GetType().Assembly.GetType("RuneFoxMods.DynamicSkins.DynamicSkinManager", true);
            harmony.Patch(AccessTools.Method(manager, "SkinDefApply"), null, null, new HarmonyMethod(typeof(SharedRunSupport), "GuardUnnamedAccessorySkin"));
            Logger.LogInfo("Installed Draconic unnamed-skin accessory lookup guard; native skin application and accessory cleanup retained.");
        }
    }

    /// <summary>
    /// Inserts a Client check right after the single Invoke call: when Client is null the method
    /// returns at once, otherwise control goes on at the original next instruction. The label is
    /// attached before insertion, so it stays on that instruction even as it moves; for example,
    /// with Invoke at index 10 the label goes on index 11, which becomes 14 after three
    /// instructions are inserted.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardDiscordBattery(IEnumerable<CodeInstruction> source, ILGenerator gen) {
        var c = source.ToList();
        int call = c.FindIndex(x => (x.operand as System.Reflection.MethodInfo)?.Name == "Invoke");
        // Exactly one Invoke call and a known getter are required; anything else refuses the
        // patch.
        if (discordClient == null || call < 0 || c.Count(x => (x.operand as System.Reflection.MethodInfo)?.Name == "Invoke") != 1) throw new InvalidOperationException("Discord battery layout changed; refusing patch.");
        Label resume = gen.DefineLabel();
        c[call + 1].labels.Add(resume);
        c.InsertRange(call + 1, new[] { new CodeInstruction(OpCodes.Call, discordClient), new CodeInstruction(OpCodes.Brtrue, resume), new CodeInstruction(OpCodes.Ret) });
        return c;
    }

    /// <summary>
    /// Guards the call to Discord.Discord.Dispose, whose receiver is on top of the stack: Dup
    /// copies it, a non-null copy branches to the original call, and a null one is popped before
    /// returning. The labels that pointed at the call are moved onto the Dup, so every jump that
    /// reached Dispose now goes through the check first.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardDiscordDispose(IEnumerable<CodeInstruction> source, ILGenerator gen) {
        var c = source.ToList();
        int dispose = c.FindIndex(x => { var m = x.operand as System.Reflection.MethodInfo; return m != null && m.DeclaringType.FullName == "Discord.Discord" && m.Name == "Dispose"; });
        if (dispose < 0) throw new InvalidOperationException("Discord disposal layout changed; refusing patch.");
        Label resume = gen.DefineLabel();
        CodeInstruction duplicate = new CodeInstruction(OpCodes.Dup);
        duplicate.labels.AddRange(c[dispose].labels);
        c[dispose].labels.Clear();
        c[dispose].labels.Add(resume);
        c.InsertRange(dispose, new[] { duplicate, new CodeInstruction(OpCodes.Brtrue, resume), new CodeInstruction(OpCodes.Pop), new CodeInstruction(OpCodes.Ret) });
        return c;
    }

    /// <summary>
    /// Returns false, skipping FixedUpdate, when the behaviour, its body or the body's master is
    /// null or destroyed, as judged by Unity object truthiness.
    /// </summary>
    static bool CrabOwnerReady(VoidMegaCrabItemBehavior __instance) {
        return __instance && __instance.body && __instance.body.master;
    }

    /// <summary>
    /// Replaces Dictionary.TryGetValue at one call site; a null name yields false and a null skin
    /// instead of reaching the dictionary, which rejects null keys. The parameter order
    /// (dictionary, key, out value) matches the stack of the instance call.
    /// </summary>
    public static bool TryFindNamedSkin(Dictionary<string, SkinDef> skins, string name, out SkinDef skin) {
        if (name == null) {
            skin = null;
            return false;
        }
        return skins.TryGetValue(name, out skin);
    }

    /// <summary>
    /// Swaps the single TryGetValue call on the skin dictionary for TryFindNamedSkin. Being an
    /// iterator, the count check runs only after Harmony has read every instruction, and it throws
    /// unless exactly one call was swapped.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardUnnamedAccessorySkin(IEnumerable<CodeInstruction> source) {
        int count = 0;
        foreach (CodeInstruction i in source) {
            var method = i.operand as System.Reflection.MethodInfo;
            if (method != null && method.DeclaringType == typeof(Dictionary<string, SkinDef>) && method.Name == "TryGetValue") {
                i.opcode = OpCodes.Call;
                i.operand = AccessTools.Method(typeof(SharedRunSupport), "TryFindNamedSkin");
                count++;
            }
            yield return i;
        }
        if (count != 1) throw new InvalidOperationException("Draconic accessory lookup layout changed; refusing patch.");
    }

    /// <summary>
    /// On every ManagedUpdate, before other prefixes, overwrites the slot's private
    /// hasEffectiveAuthority field with the game's current ownership check. A difference is logged
    /// once per object name.
    /// </summary>
    static void RefreshKeyItemAuthority(KeyItemSlot __instance, ref bool ___hasEffectiveAuthority) {
        bool native = Util.HasEffectiveAuthority(__instance.gameObject);
        if (___hasEffectiveAuthority != native && reported.Add("key-item authority " + __instance.gameObject.name)) log.LogInfo("Refreshed late-created key-item slot for " + __instance.gameObject.name + "; nativeAuthority=" + native);
        ___hasEffectiveAuthority = native;
    }

    /// <summary>
    /// Makes the skin state machine skip null ghostReference entries at two places. First, at the
    /// single ghostReference load followed by get_IsDone, a null value is popped and control jumps
    /// past the following ghostReference, get_address, Add sequence to the ldarg.0 after Add.
    /// Second, at the ghostReference load followed by a GameObject get_directRef, a null value
    /// takes the same branch target as the brtrue that follows op_Implicit.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardMissingGhostReference(IEnumerable<CodeInstruction> source, ILGenerator gen) {
        var c = source.ToList();
        int[] used = c.Select((x,i) => new { x, i }).Where(x => (x.x.operand as System.Reflection.FieldInfo)?.Name == "ghostReference" && (c[x.i + 1].operand as System.Reflection.MethodInfo)?.Name == "get_IsDone").Select(x => x.i).ToArray();
        if (used.Length != 1) throw new InvalidOperationException("Async skin ghost-reference layout changed; refusing patch.");
        // Indices found here shift once the first insertion happens, but labels stay on their
        // instruction objects, so the later jump targets stay correct.
        int use = c.FindIndex(used[0] + 1, x => (x.operand as System.Reflection.FieldInfo)?.Name == "ghostReference");
        if (use < 0 || (c[use + 1].operand as System.Reflection.MethodInfo)?.Name != "get_address") throw new InvalidOperationException("Async skin ghost address layout changed; refusing patch.");
        int add = use + 2;
        if ((c[add].operand as System.Reflection.MethodInfo)?.Name != "Add" || c[add + 1].opcode != OpCodes.Ldarg_0) throw new InvalidOperationException("Async skin ghost loop layout changed; refusing patch.");
        Label notNull = gen.DefineLabel();
        c[used[0] + 1].labels.Add(notNull);
        Label apply = gen.DefineLabel();
        c[add + 1].labels.Add(apply);
        c.InsertRange(used[0] + 1, new[] { new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Brtrue, notNull), new CodeInstruction(OpCodes.Pop), new CodeInstruction(OpCodes.Br, apply) });
        // The index is searched again after the first insertion; c.IndexOf(x) - 1 ties the match
        // to a directly preceding ghostReference load.
        int load = c.FindIndex(x => (x.operand as System.Reflection.MethodInfo)?.Name == "get_directRef" && (x.operand as System.Reflection.MethodInfo)?.DeclaringType.IsGenericType == true && (x.operand as System.Reflection.MethodInfo)?.DeclaringType.GetGenericArguments()[0] == typeof(GameObject) && c[c.IndexOf(x) - 1].operand is System.Reflection.FieldInfo f && f.Name == "ghostReference");
        if (load < 1 || (c[load + 1].operand as System.Reflection.MethodInfo)?.Name != "op_Implicit" || (c[load + 2].opcode != OpCodes.Brtrue && c[load + 2].opcode != OpCodes.Brtrue_S)) throw new InvalidOperationException("Async skin ghost load loop changed; refusing patch.");
        Label emit = gen.DefineLabel();
        c[load].labels.Add(emit);
        // The branch target is read from c[load + 2] before InsertRange runs, so it is the
        // original brtrue's operand.
        c.InsertRange(load, new[] { new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Brtrue, emit), new CodeInstruction(OpCodes.Pop), new CodeInstruction(OpCodes.Br, c[load + 2].operand) });
        return c;
    }

    /// <summary>
    /// Prefix on the (Color, float) overload of Convert: negative red, green, blue and intensity
    /// become zero, alpha is left as is. For example, (-0.2, 0.5, 1) with intensity -3 becomes (0,
    /// 0.5, 1) with intensity 0. NaN is not below zero, so it passes unchanged.
    /// </summary>
    static void ClampInvalidLighting(ref Color __0, ref float __1) {
        if (__0.r < 0f) __0.r = 0f;
        if (__0.g < 0f) __0.g = 0f;
        if (__0.b < 0f) __0.b = 0f;
        if (__1 < 0f) __1 = 0f;
    }

    /// <summary>
    /// With no current run, the prefix clears the private hasTriggeredLoad flag and returns false,
    /// skipping CleanupLoadModifiers; otherwise the original runs.
    /// </summary>
    static bool GuardRunCleanup(ref bool ___hasTriggeredLoad) {
        if (Run.instance) return true;
        ___hasTriggeredLoad = false;
        return false;
    }

    /// <summary>
    /// Takes the place of the instance call machine.SetNextStateToMain(), consuming the same stack
    /// value; a null or destroyed machine is skipped.
    /// </summary>
    public static void ResetLiveAttachment(EntityStateMachine machine) {
        if (machine) machine.SetNextStateToMain();
    }

    /// <summary>
    /// Redirects the single SetNextStateToMain call to ResetLiveAttachment; after enumeration it
    /// throws unless exactly one call was redirected.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardBookAttachment(IEnumerable<CodeInstruction> source) {
        int count = 0;
        foreach (CodeInstruction i in source) {
            var method = i.operand as System.Reflection.MethodInfo;
            if (method != null && method.DeclaringType == typeof(EntityStateMachine) && method.Name == "SetNextStateToMain") {
                i.opcode = OpCodes.Call;
                i.operand = AccessTools.Method(typeof(SharedRunSupport), "ResetLiveAttachment");
                count++;
            }
            yield return i;
        }
        if (count != 1) throw new InvalidOperationException("Book attachment layout changed; refusing patch.");
    }

    /// <summary>
    /// In each patched EmitSoundLocal overload, finds the RequestEmitter call, whose result is
    /// stored and then reloaded. Before that reload it inserts a second load, a Unity truthiness
    /// test and a branch to the original load; a missing emitter returns zero instead. For example,
    /// with RequestEmitter at 7, the stloc at 8 and the ldloc at 9, five instructions go in at 9,
    /// and i += 5 then the loop's ++ resume the scan at 13, past the moved ldloc now at 14.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardEmitter(IEnumerable<CodeInstruction> instructions, ILGenerator gen) {
        var list = instructions.ToList(); int sites = 0;
        // The bound Count - 2 keeps i + 2 in range for the stloc and ldloc checks.
        for (int i = 0; i < list.Count - 2; i++) {
            var method = list[i].operand as System.Reflection.MethodInfo;
            if (method == null || method.Name != "RequestEmitter" || method.DeclaringType.FullName != "RoR2.Audio.PointSoundManager") continue;
            if (!list[i + 1].IsStloc() || !list[i + 2].IsLdloc()) throw new InvalidOperationException("Sound emitter local layout changed.");
            Label resume = gen.DefineLabel(); list[i + 2].labels.Add(resume);
            list.InsertRange(i + 2, new[] { new CodeInstruction(list[i + 2].opcode, list[i + 2].operand), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnityEngine.Object), "op_Implicit")), new CodeInstruction(OpCodes.Brtrue, resume), new CodeInstruction(OpCodes.Ldc_I4_0), new CodeInstruction(OpCodes.Ret) });
            sites++; i += 5;
        }
        if (sites != 1) throw new InvalidOperationException("Expected exactly one emitter request.");
        return list;
    }

    /// <summary>
    /// Replaces the single generic AddComponent&lt;SS2.TeleporterUpgradeController&gt; call with
    /// AttachCompatibleTeleporter closed over the same type; the GameObject receiver on the stack
    /// becomes its argument.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardTeleporterAttachment(IEnumerable<CodeInstruction> instructions) {
        int count = 0;
        foreach (CodeInstruction i in instructions) {
            var method = i.operand as System.Reflection.MethodInfo;
            if (method != null && method.Name == "AddComponent" && method.IsGenericMethod && method.GetGenericArguments()[0].FullName == "SS2.TeleporterUpgradeController") {
                i.opcode = OpCodes.Call;
                i.operand = AccessTools.Method(typeof(SharedRunSupport), "AttachCompatibleTeleporter").MakeGenericMethod(method.GetGenericArguments()[0]);
                count++;
            }
            yield return i;
        }
        if (count != 1) throw new InvalidOperationException("Expected exactly one Starstorm teleporter attachment.");
    }

    /// <summary>
    /// Adds T only when the object carries a holdout zone with a radius indicator, a teleporter
    /// interaction and the full mesh layout: a rendered base mesh, its BuiltInEffects, prong mesh,
    /// beacon, every particle path with a ParticleSystem and every light path with a Light.
    /// Otherwise it warns once per object name and returns null.
    /// </summary>
    public static T AttachCompatibleTeleporter<T>(GameObject go) where T : Component {
        if (!go) return null;
        HoldoutZoneController zone = go.GetComponent<HoldoutZoneController>();
        TeleporterInteraction interaction = go.GetComponent<TeleporterInteraction>();
        Transform mesh = go.transform.Find("TeleporterBaseMesh");
        Transform built = mesh ? mesh.Find("BuiltInEffects") : null;
        bool compatible = zone && interaction && mesh && mesh.GetComponent<Renderer>() && built && mesh.Find("TeleporterProngMesh") && mesh.Find("SurfaceHeight/TeleporterBeacon") && zone.radiusIndicator;
        foreach (string path in particlePaths) {
            // The loops stop at the first missing piece; compatible carries the combined result
            // through both of them.
            if (!compatible) break;
            var effect = built.Find(path);
            compatible = effect && effect.GetComponent<ParticleSystem>();
        }
        foreach (string path in lightPaths) {
            if (!compatible) break;
            var effect = built.Find(path);
            compatible = effect && effect.GetComponent<Light>();
        }
        if (!compatible) {
            if (reported.Add(go.name)) log.LogWarning("Kept native special teleporter without incompatible Starstorm model extension: " + go.name);
            return null;
        }
        return go.AddComponent<T>();
    }
}
