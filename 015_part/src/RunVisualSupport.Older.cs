/*
 * Keeps the client's menus, logbook, drone targeting and particle effects running when the objects
 * they use are missing or destroyed. Awake installs Harmony patches on game methods and on other
 * plugins' methods. Most patches either skip the original method with a neutral result, or rewrite
 * its IL so a check runs before a lookup. A Unity log listener only sets a flag. Update reads that
 * flag at most every five seconds, scans the playing particle systems and turns off shape modules
 * whose mesh has no surface. Update also reports skipped drone lookups at most once a minute.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.UI.LogBook;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

[BepInPlugin("ClientSideRepairs.RunVisualSupport", "Client Side Menu and Particle Support", "1.7.3")]
[BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.Moonlol.SeerPing", BepInDependency.DependencyFlags.SoftDependency)]
public class RunVisualSupport : BaseUnityPlugin {
    /// <summary>
    /// Handle to the private "notifications" list, looked up once at type load and read by
    /// HasNotification.
    /// </summary>
    static readonly System.Reflection.FieldInfo notificationList =
        AccessTools.Field(typeof(CharacterMasterNotificationQueue), "notifications");

    /// <summary>
    /// Set by OnLog and cleared by Update, so one scan covers every warning seen since the last
    /// scan.
    /// </summary>
    bool particleCheckPending;
    float nextParticleCheck;
    /// <summary>
    /// Counts scans that repaired nothing; past three, Update stops logging the warning.
    /// </summary>
    int checksWithoutRepair;
    /// <summary>
    /// Static copy of the plugin logger so the static Harmony prefixes can log.
    /// </summary>
    static BepInEx.Logging.ManualLogSource log;
    /// <summary>
    /// Delegate bound to the modelAnimator getter, so HasAnimator reads the animator without a
    /// reflection call each frame.
    /// </summary>
    static readonly Func<EntityStates.BaseCharacterMain, Animator> animatorOf =
        (Func<EntityStates.BaseCharacterMain, Animator>)Delegate.CreateDelegate(
            typeof(Func<EntityStates.BaseCharacterMain, Animator>),
            AccessTools.PropertyGetter(typeof(EntityStates.BaseCharacterMain), "modelAnimator"));
    /// <summary>
    /// Instance IDs of state machines already reported as missing an Animator; HasAnimator stops
    /// adding at 64, which also caps the log lines.
    /// </summary>
    static readonly HashSet<int> missingAnimatorOwners = new HashSet<int>();
    /// <summary>
    /// Per-particle count of scans in a row where an animated mesh looked collapsed; cleared as
    /// soon as one scan finds a surface.
    /// </summary>
    readonly Dictionary<int, int> collapsedChecks = new Dictionary<int, int>();
    /// <summary>
    /// Raised by the static prefixes and lookup redirects; Update compares staleTargetLookups with
    /// reportedStaleTargets to log only new skips.
    /// </summary>
    static int staleTargetLookups, seerFallbackReports;
    int reportedStaleTargets;
    float nextTargetReport;

    void Awake() {
        log = Logger;
        var blur = AccessTools.Method(AccessTools.TypeByName(
            "LookingGlass.CommandWindowBlur.NoWindowBlur"), "OnDisplayBegin");
        // Throws before the Harmony instance exists, so a missing LookingGlass method stops the
        // plugin before it installs any patch.
        if (blur == null) throw new MissingMethodException("LookingGlass NoWindowBlur.OnDisplayBegin");
        var harmony = new Harmony("ClientSideRepairs.RunVisualSupport");
        // Set before the guards are installed so that ClientVisualGuards can log through this
        // plugin's logger.
        ClientVisualGuards.Report = (message) => Logger.LogWarning(message);
        // Each guard goes through InstallVisualGuard, which catches its own failure, so one
        // missing target leaves the others in place.
        InstallVisualGuard(harmony, AccessTools.Method(typeof(EntityStates.BaseCharacterMain), "FixedUpdate"),
            "GuardLandingAnimator");
        InstallVisualGuard(harmony, AccessTools.Method(typeof(DroneCommandReceiver), "FilterHits"),
            "GuardDroneFilter");
        InstallVisualGuard(harmony, AccessTools.Method(typeof(DreamDemonProjectileController), "SetGrowthLevel"),
            "GuardGrowthRenderers");
        var growthLevelType = typeof(DreamDemonProjectileController).GetNestedType(
            "GrowthThresholdInfo", BindingFlags.Public | BindingFlags.NonPublic);
        InstallVisualGuard(harmony, AccessTools.Method(growthLevelType, "SetActive"),
            "GuardGrowthObjects");
        var preview = AccessTools.TypeByName("RoR2.SkinDef+RuntimeSkin+<ApplyAsync>d__9");
        InstallVisualGuard(harmony, AccessTools.Method(preview, "MoveNext"), "GuardSkinActivations");
        // These patches are not wrapped in try, so an exception here ends Awake before the later
        // patches and the log listener.
        harmony.Patch(blur, transpiler: new HarmonyMethod(typeof(RunVisualSupport),
            nameof(GuardAbsentPanel)));
        var items = AccessTools.Method(AccessTools.TypeByName(
            "LookingGlass.ItemStatsNameSpace.ItemStats"), "PutLastNotificationFirst");
        harmony.Patch(items, prefix: new HarmonyMethod(typeof(RunVisualSupport),
            nameof(HasNotification)));
        harmony.Patch(AccessTools.Method(typeof(LogBookController), "GetMonsterStatus"),
            prefix: new HarmonyMethod(typeof(RunVisualSupport), nameof(ValidMonsterEntry)));
        harmony.Patch(AccessTools.Method(typeof(LogBookController), "GetSurvivorStatus"),
            prefix: new HarmonyMethod(typeof(RunVisualSupport), nameof(ValidSurvivorEntry)));
        harmony.Patch(AccessTools.Method(typeof(EntityStates.BaseCharacterMain), "UpdateAnimationParameters"),
            prefix: new HarmonyMethod(typeof(RunVisualSupport), nameof(HasAnimator)));
        // GuardDroneLookups throws when the IL does not match; the patch is then not applied, the
        // error is logged and Awake goes on.
        try {
            harmony.Patch(AccessTools.Method(typeof(DroneCommandReceiver), "DoTargetInfoSearch"),
                transpiler: new HarmonyMethod(typeof(RunVisualSupport), nameof(GuardDroneLookups)));
            Logger.LogInfo("Drone command lookup guard installed: destroyed locator targets are skipped; target filters, priorities and network commands unchanged.");
        } catch (Exception e) {
            Logger.LogError("Drone targeting patch was not installed: " + e.Message);
        }
        if (Chainloader.PluginInfos.ContainsKey("com.Moonlol.SeerPing")) {
            var seerType = AccessTools.TypeByName("SeerPing.SeerPingPlugin+<>c");
            var callback = seerType == null ? null : AccessTools.Method(seerType, "<Awake>b__4_0");
            // The prefix binds __0 and __1 by position, so it is applied only when the callback
            // still returns string and takes two parameters.
            if (callback?.ReturnType == typeof(string) && callback.GetParameters().Length == 2) {
                harmony.Patch(callback, prefix: new HarmonyMethod(typeof(RunVisualSupport),
                    nameof(GuardSeerName)));
                Logger.LogInfo("SeerPing missing-object/destination guard installed; valid destination names retained.");
            } else Logger.LogWarning("SeerPing callback layout changed; optional guard not installed.");
        }
        var trial = AccessTools.TypeByName("PingIconsOverhaul.PingIconsOverhaul");
        // Optional: the prefix runs before PingIconsOverhaul's Start, and only when that type is
        // loaded.
        if (trial != null) harmony.Patch(AccessTools.Method(trial, "Start"),
            prefix: new HarmonyMethod(typeof(RunVisualSupport), nameof(AddTrialAliases)));
        HudProcAndPingSupport.Install(harmony, Logger);
        // Unsubscribed in OnDestroy so the static log event does not keep calling a destroyed
        // plugin.
        Application.logMessageReceived += OnLog;
        Logger.LogInfo("LookingGlass absent-panel guard installed; particle shape validation waits for the specific zero-area warning. Combat and network logic unchanged.");
    }
    void OnDestroy() { Application.logMessageReceived -= OnLog; }
    void InstallVisualGuard(Harmony harmony, MethodBase target, string patch) {
        try {
            // A null target is turned into an exception so it goes down the same catch and log
            // path; the patch name is both the ClientVisualGuards method and the log label.
            if (target == null) throw new MissingMethodException(patch);
            harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ClientVisualGuards), patch));
            Logger.LogInfo("Client visual guard installed: " + patch);
        } catch (Exception e) {
            Logger.LogError("Client visual guard not installed: " + patch + ": " + e.Message);
        }
    }
    /// <summary>
    /// Returning true runs SeerPing's own callback. The input is invalid if the object is
    /// destroyed, or if it is a SeerStation with no controller or no SceneDef for its target index.
    /// In that case the result comes from invoking __0 on the object, or is "???" when __0 is null.
    /// The post-increment logs the first three fallbacks (counter 0, 1, 2).
    /// </summary>
    static bool GuardSeerName(System.Delegate __0, GameObject __1, ref string __result) {
        bool invalid = !__1;
        if (!invalid && __1.name.Contains("SeerStation")) {
            var seerStation = __1.GetComponent<SeerStationController>();
            invalid = !seerStation || !SceneCatalog.GetSceneDef(
                (SceneIndex)seerStation.NetworktargetSceneDefIndex);
        }
        if (!invalid) return true;
        __result = __0 == null ? "???" : (string)__0.DynamicInvoke(__1);
        if (seerFallbackReports++ < 3)
            log.LogInfo("SeerPing used native name fallback for a missing object or unready destination.");
        return false;
    }
    /// <summary>
    /// Returning false skips PutLastNotificationFirst when the master is gone, has no queue or has
    /// an empty list. For example, a queue holding zero notifications skips the original.
    /// </summary>
    static bool HasNotification(CharacterMaster characterMaster) {
        if (!characterMaster) return false;
        var queue = CharacterMasterNotificationQueue.GetNotificationQueueForMaster(characterMaster);
        var values = queue ? notificationList.GetValue(queue) as System.Collections.IList : null;
        return values != null && values.Count > 0;
    }
    /// <summary>
    /// The original runs only for a live CharacterBody; anything else reports EntryStatus.None and
    /// skips it.
    /// </summary>
    static bool ValidMonsterEntry(ref Entry entry, ref EntryStatus __result) {
        if (entry != null && entry.extraData is CharacterBody body && body) return true;
        __result = EntryStatus.None;
        return false;
    }
    /// <summary>
    /// Also needs a viewer profile and a body listed in SurvivorCatalog; otherwise the status is
    /// None.
    /// </summary>
    static bool ValidSurvivorEntry(ref Entry entry, UserProfile viewerProfile, ref EntryStatus __result) {
        var body = entry?.extraData as CharacterBody;
        if (body && viewerProfile != null && SurvivorCatalog.FindSurvivorDefFromBody(body.gameObject))
            return true;
        __result = EntryStatus.None;
        return false;
    }
    /// <summary>
    /// Always skips UpdateAnimationParameters when there is no Animator, and warns once per state
    /// machine for up to 64 distinct ones.
    /// </summary>
    static bool HasAnimator(EntityStates.BaseCharacterMain __instance) {
        if (__instance != null && animatorOf(__instance)) return true;
        var machine = __instance?.outer;
        if (machine && missingAnimatorOwners.Count < 64 && missingAnimatorOwners.Add(machine.GetInstanceID()))
            log.LogWarning("Animation parameter update deferred: missing Animator on " + PathOf(machine.transform)
                + "; state=" + __instance.GetType().FullName + ". Movement and skills unchanged.");
        return false;
    }
    /// <summary>
    /// Redirects exactly three generic TryGetComponent calls to static methods with the same stack
    /// shape: the instance as first argument plus the out slot. Because of that, only the opcode
    /// and the operand change. If any count is not exactly one, it throws so that no partial
    /// rewrite is applied.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardDroneLookups(IEnumerable<CodeInstruction> source) {
        var instructions = source.ToList();
        int locator = 0, chest = 0, attributes = 0;
        foreach (var instruction in instructions) {
            if (!(instruction.operand is MethodInfo method) || method.Name != "TryGetComponent"
                || !method.IsGenericMethod) continue;
            var generic = method.GetGenericArguments()[0];
            string replacement = null;
            if (method.DeclaringType == typeof(Component) && generic == typeof(EntityLocator)) { replacement = nameof(TryLocator); locator++; }
            if (method.DeclaringType == typeof(GameObject) && generic == typeof(ChestBehavior)) { replacement = nameof(TryChest); chest++; }
            if (method.DeclaringType == typeof(GameObject) && generic == typeof(SpecialObjectAttributes)) { replacement = nameof(TryAttributes); attributes++; }
            if (replacement != null) {
                // A static replacement needs call, not callvirt; the arguments already on the
                // stack stay valid.
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(RunVisualSupport), replacement);
            }
        }
        if (locator != 1 || chest != 1 || attributes != 1)
            throw new InvalidOperationException("Drone lookup layout changed; refusing partial patch.");
        return instructions;
    }
    /// <summary>
    /// A destroyed or null candidate sets a null result and false instead of calling into a dead
    /// object, and counts as stale; a live one does the normal lookup.
    /// </summary>
    static bool TryLocator(Component candidate, out EntityLocator result) {
        result = null;
        if (!candidate) { staleTargetLookups++; return false; }
        return candidate.TryGetComponent(out result);
    }
    static bool TryChest(GameObject candidate, out ChestBehavior result) {
        result = null;
        if (!candidate) { staleTargetLookups++; return false; }
        return candidate.TryGetComponent(out result);
    }
    static bool TryAttributes(GameObject candidate, out SpecialObjectAttributes result) {
        result = null;
        if (!candidate) { staleTargetLookups++; return false; }
        return candidate.TryGetComponent(out result);
    }
    /// <summary>
    /// Reuses existing icons under the trial keys, adding a key only if it is absent and its source
    /// exists, so repeated Start calls add no duplicates.
    /// </summary>
    static void AddTrialAliases() {
        var type = AccessTools.TypeByName("PingIconsOverhaul.PingIconsOverhaul");
        var dictionary = AccessTools.Field(type, "INTERACTABLES").GetValue(null) as System.Collections.IDictionary;
        if (dictionary == null) return;
        foreach (var pair in new[] {
            new[] { "TrialCategoryChestDamage", "CategoryChestDamage" },
            new[] { "TrialCategoryChest2Damage", "CategoryChest2Damage Variant" },
            new[] { "LockboxTrial", "Lockbox" },
        }) if (!dictionary.Contains(pair[0]) && dictionary.Contains(pair[1])) dictionary.Add(pair[0], dictionary[pair[1]]);
    }
    /// <summary>
    /// Finds the single "ldfld panelInstance" followed by get_gameObject. It inserts dup, a Unity
    /// bool test, brtrue to the original call, and otherwise pop and ret. A destroyed or null panel
    /// therefore makes the method return before get_gameObject is called.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardAbsentPanel(
        IEnumerable<CodeInstruction> source, ILGenerator generator) {
        var instructions = source.ToList();
        int patches = 0;
        for (int i = 0; i < instructions.Count - 1; ++i) {
            if (!(instructions[i].operand is FieldInfo field)
                || instructions[i].opcode != OpCodes.Ldfld || field.Name != "panelInstance") continue;
            if (!(instructions[i + 1].operand is MethodInfo method) || method.Name != "get_gameObject") continue;
            var doNothing = generator.DefineLabel();
            // The label sits on the get_gameObject instruction object, so it stays with it after
            // the insertion shifts its index.
            instructions[i + 1].labels.Add(doNothing);
            instructions.InsertRange(i + 1, new[] {
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnityEngine.Object), "op_Implicit")),
                new CodeInstruction(OpCodes.Brtrue, doNothing),
                new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Ret),
            });
            patches++;
            // Five instructions were inserted; with the loop's ++i, scanning resumes at
            // get_gameObject, and the inserted code is not scanned again.
            i += 5;
        }
        if (patches != 1)
            throw new InvalidOperationException("Unexpected LookingGlass panel access layout; refusing to patch.");
        return instructions;
    }
    /// <summary>
    /// Only sets a flag; the scan itself runs in Update.
    /// </summary>
    void OnLog(string message, string stack, LogType type) {
        if (type == LogType.Warning && message.Contains("Particle System is trying to spawn on a mesh with zero surface area"))
            particleCheckPending = true;
    }
    void Update() {
        // Reports only new skips, at most once per 60 unscaled seconds. Example: a total of 7 with
        // 4 already reported logs "skipped 3 … total=7".
        if (staleTargetLookups != reportedStaleTargets && Time.unscaledTime >= nextTargetReport) {
            Logger.LogInfo("Drone target search skipped " + (staleTargetLookups - reportedStaleTargets)
                + " stale component/object lookups; total=" + staleTargetLookups + ". Search continued normally.");
            reportedStaleTargets = staleTargetLookups;
            nextTargetReport = Time.unscaledTime + 60f;
        }
        if (!particleCheckPending || Time.unscaledTime < nextParticleCheck) return;
        // The flag is cleared before the scan, so warnings raised during the next five seconds
        // queue exactly one more scan.
        particleCheckPending = false; nextParticleCheck = Time.unscaledTime + 5f;
        int repaired = 0;
        foreach (ParticleSystem particle in FindObjectsOfType<ParticleSystem>()) {
            if (!particle || !particle.isPlaying) continue;
            ParticleSystem.ShapeModule shape = particle.shape;
            // Only playing emitters with an enabled Triangle mesh shape are checked; any other
            // shape type is skipped.
            if (!shape.enabled || shape.meshShapeType != ParticleSystemMeshShapeType.Triangle) continue;
            Mesh mesh = null;
            bool animated = false;
            if (shape.shapeType == ParticleSystemShapeType.Mesh) mesh = shape.mesh;
            else if (shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer
                && shape.skinnedMeshRenderer) { mesh = shape.skinnedMeshRenderer.sharedMesh; animated = true; }
            else if (shape.shapeType == ParticleSystemShapeType.MeshRenderer
                && shape.meshRenderer) {
                var filter = shape.meshRenderer.GetComponent<MeshFilter>();
                if (filter) mesh = filter.sharedMesh;
            } else continue;
            if (!mesh) continue;
            Vector3 size = mesh.bounds.size;
            // Rough test from vertex count and bounds, used as the result when the mesh cannot be
            // read.
            bool collapsed = mesh.vertexCount < 3 || (size.x == 0f && size.y == 0f && size.z == 0f);
            Mesh baked = null;
            if (animated) {
                // A skinned mesh is checked in its current pose by baking into a temporary mesh,
                // which is destroyed on failure or after the check.
                try { baked = new Mesh(); shape.skinnedMeshRenderer.BakeMesh(baked); }
                catch (Exception) { if (baked) Destroy(baked); continue; }
            }
            var inspect = baked ? baked : mesh;
            if (inspect.isReadable) {
                try {
                    int source = shape.meshMaterialIndex;
                    // An out-of-range submesh index skips this emitter; the finally block still
                    // destroys the baked mesh.
                    if (shape.useMeshMaterialIndex && (source < 0 || source >= inspect.subMeshCount)) continue;
                    var triangles = shape.useMeshMaterialIndex ? inspect.GetTriangles(source) : inspect.triangles;
                    // For a readable mesh, the triangle check replaces the rough test.
                    collapsed = !ParticleSurfacePolicy.HasSurface(inspect.vertices, triangles);
                } catch (Exception) { continue; } finally { if (baked) Destroy(baked); }
            } else if (baked) Destroy(baked);
            int id = particle.GetInstanceID();
            // A mesh with a surface clears its count, so only scans in a row count toward a
            // repair.
            if (!collapsed) { collapsedChecks.Remove(id); continue; }
            if (animated) {
                collapsedChecks.TryGetValue(id, out int seen);
                collapsedChecks[id] = ++seen;
                // The count goes 1, 2 and then 3; the shape is disabled on the third collapsed
                // scan, and scans are at least five seconds apart.
                if (seen < 3) continue; // Ignore one-frame blend pose, not persistent collapse.
            }
            // Only the shape module is turned off; the emitter itself keeps playing.
            shape.enabled = false; repaired++;
            Logger.LogInfo("Particle emitter fallback at " + PathOf(particle.transform)
                + "; zero-area mesh=" + mesh.name + ". Shape disabled; emitter and effects retained.");
        }
        // The post-increment allows three warnings over the plugin's lifetime when a scan repairs
        // nothing.
        if (repaired > 0) Logger.LogInfo("Repaired " + repaired + " invalid visual particle shapes.");
        else if (checksWithoutRepair++ < 3) Logger.LogWarning("Zero-area particle warning observed, but no provably invalid readable/static mesh found. Animated/unreadable emitters left unchanged.");
    }
    /// <summary>
    /// Walks up the parents to build a path such as "Root/Child/Leaf" for log messages.
    /// </summary>
    static string PathOf(Transform t) {
        string path = t.name;
        while (t.parent) { t = t.parent; path = t.name + "/" + path; }
        return path;
    }
}
