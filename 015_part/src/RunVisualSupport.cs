/*
 * Client-side Unity plugin that patches game and companion-plugin methods with Harmony to skip
 * visual and interface work whose objects are missing, while leaving gameplay calls in place.
 * Awake installs every patch: some are prefixes that skip the original method, others are
 * transpilers that rewrite IL, and optional helper classes install their own patches under
 * separate try blocks. The drone lookup replacements count stale targets in a static counter, and
 * Update reports that count at most once a minute. A Unity log hook sets a flag when a zero-area
 * particle warning appears. Update then scans the playing particle systems, at most once every
 * five seconds, and disables the emitter shapes whose mesh surface is proven empty.
 */
using BepInEx;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using LogBook = RoR2.UI.LogBook;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Networking;

[BepInPlugin("RenveNor.RunVisualSupport", "Client Side Menu and Particle Support", "1.7.6")]
[BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.Moonlol.SeerPing", BepInDependency.DependencyFlags.SoftDependency)]
public class RunVisualSupport : BaseUnityPlugin
{
    Harmony harmony;
    /// <summary>
    /// Reflected private list inside each notification queue; HasNotification reads its Count to
    /// decide whether the patched method may run.
    /// </summary>
    static readonly FieldInfo notificationList = AccessTools.Field(typeof(CharacterMasterNotificationQueue), "notifications");
    /// <summary>
    /// Open-instance delegate bound to the modelAnimator property getter, so each HasAnimator call
    /// reads the animator without a reflection invoke.
    /// </summary>
    static readonly Func<EntityStates.BaseCharacterMain, Animator> animatorOf = (Func<EntityStates.BaseCharacterMain, Animator>)Delegate.CreateDelegate(typeof(Func<EntityStates.BaseCharacterMain, Animator>), AccessTools.PropertyGetter(typeof(EntityStates.BaseCharacterMain), "modelAnimator"));
    /// <summary>
    /// Instance IDs of state machines already reported for a missing Animator; HasAnimator stops
    /// adding at 64 entries, which caps the warnings at 64.
    /// </summary>
    static readonly HashSet<int> missingAnimatorOwners = new HashSet<int>();
    RuntimePerformanceReport performance;
    /// <summary>
    /// Set after the first mine state is reported, so all later mine states skip logging even when
    /// their owner is new.
    /// </summary>
    static bool reportedMissingMine;
    /// <summary>
    /// Raised by OnLog and cleared by Update when a scan starts; more warnings during the
    /// five-second cooldown just leave it raised for the next scan.
    /// </summary>
    bool particleCheckPending;
    float nextParticleCheck;
    int checksWithoutRepair;
    /// <summary>
    /// Consecutive degenerate results per particle system instance ID, used only for skinned
    /// emitters; a non-degenerate result removes the entry.
    /// </summary>
    readonly Dictionary<int, int> collapsedChecks = new Dictionary<int, int>();
    static BepInEx.Logging.ManualLogSource log;
    /// <summary>
    /// Static because the static Try* replacements increment it; Update compares it with
    /// reportedStaleTargets to log only new skips.
    /// </summary>
    static int staleTargetLookups;
    int reportedStaleTargets;
    float nextTargetReport;
    static int seerFallbackReports;

    void Awake()
    {
        log = Logger;
        var noWindowBlur = AccessTools.TypeByName("LookingGlass.CommandWindowBlur.NoWindowBlur");
        var original = AccessTools.Method(noWindowBlur, "OnDisplayBegin");
        // Thrown before the Harmony instance exists, so a missing required panel method stops this
        // plugin's Awake before any patch is installed.
        if (original == null) throw new MissingMethodException("LookingGlass NoWindowBlur.OnDisplayBegin");
        harmony = new Harmony("RenveNor.RunVisualSupport");
        // Lets the static transpilers in ClientVisualGuards send warnings through this plugin's
        // logger.
        ClientVisualGuards.Report = message => Logger.LogWarning(message);
        InstallVisualGuard(harmony, AccessTools.Method(typeof(EntityStates.BaseCharacterMain), "FixedUpdate"), "GuardLandingAnimator");
        InstallVisualGuard(harmony, AccessTools.Method(typeof(DroneCommandReceiver), "FilterHits"), "GuardDroneFilter");
        InstallVisualGuard(harmony, AccessTools.Method(typeof(RoR2.Projectile.DreamDemonProjectileController), "SetGrowthLevel"), "GuardGrowthRenderers");
        var growthThreshold = typeof(RoR2.Projectile.DreamDemonProjectileController).GetNestedType("GrowthThresholdInfo", BindingFlags.Public | BindingFlags.NonPublic);
        InstallVisualGuard(harmony, AccessTools.Method(growthThreshold, "SetActive"), "GuardGrowthObjects");
        var skinAsyncStateMachine = AccessTools.TypeByName("RoR2.SkinDef+RuntimeSkin+<ApplyAsync>d__9");
        InstallVisualGuard(harmony, AccessTools.Method(skinAsyncStateMachine, "MoveNext"), "GuardSkinActivations");
        // GuardAbsentPanel throws unless it finds exactly one match, so a changed method layout
        // makes this Patch call fail instead of being half-patched.
        harmony.Patch(original, transpiler: new HarmonyMethod(typeof(RunVisualSupport), nameof(GuardAbsentPanel)));
        var itemStats = AccessTools.TypeByName("LookingGlass.ItemStatsNameSpace.ItemStats");
        // Prefix returning false skips PutLastNotificationFirst when the master's queue has no
        // notifications.
        harmony.Patch(AccessTools.Method(itemStats, "PutLastNotificationFirst"), prefix: new HarmonyMethod(typeof(RunVisualSupport), nameof(HasNotification)));
        harmony.Patch(AccessTools.Method(typeof(LogBook.LogBookController), "GetMonsterStatus"), prefix: new HarmonyMethod(typeof(RunVisualSupport), nameof(ValidMonsterEntry)));
        harmony.Patch(AccessTools.Method(typeof(LogBook.LogBookController), "GetSurvivorStatus"), prefix: new HarmonyMethod(typeof(RunVisualSupport), nameof(ValidSurvivorEntry)));
        harmony.Patch(AccessTools.Method(typeof(EntityStates.BaseCharacterMain), "UpdateAnimationParameters"), prefix: new HarmonyMethod(typeof(RunVisualSupport), nameof(HasAnimator)));
        // The transpiler throws unless all three lookups are found once each; the catch keeps the
        // rest of Awake running and leaves DoTargetInfoSearch unpatched.
        try
        {
            harmony.Patch(AccessTools.Method(typeof(DroneCommandReceiver), "DoTargetInfoSearch"), transpiler: new HarmonyMethod(typeof(RunVisualSupport), nameof(GuardDroneLookups)));
            Logger.LogInfo("Drone command lookup guard installed: destroyed locator targets are skipped; target filters, priorities and network commands unchanged.");
        }
        catch (Exception patchError) { Logger.LogError("Drone targeting patch was not installed: " + patchError.Message); }
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.Moonlol.SeerPing"))
        {
            var styleCallbacks = AccessTools.TypeByName("SeerPing.SeerPingPlugin+<>c");
            var styleCallback = styleCallbacks == null ? null : AccessTools.Method(styleCallbacks, "<Awake>b__4_0");
            // The callback is found by name only, so its return type and parameter count are
            // checked before patching; GuardSeerName expects a delegate and a GameObject and
            // writes a string result.
            if (styleCallback != null && styleCallback.ReturnType == typeof(string) && styleCallback.GetParameters().Length == 2)
            {
                harmony.Patch(styleCallback, prefix: new HarmonyMethod(typeof(RunVisualSupport), nameof(GuardSeerName)));
                Logger.LogInfo("SeerPing missing-object/destination guard installed; valid destination names retained.");
            }
            else Logger.LogWarning("SeerPing callback layout changed; optional guard not installed.");
        }
        var pingIcons = AccessTools.TypeByName("PingIconsOverhaul.PingIconsOverhaul");
        if (pingIcons != null) harmony.Patch(AccessTools.Method(pingIcons, "Start"), prefix: new HarmonyMethod(typeof(RunVisualSupport), nameof(AddTrialAliases)));
        HudProcAndPingSupport.Install(harmony, Logger);
        try { BlockingGuard.Install(harmony, Logger); }
        catch (Exception blockingError) { Logger.LogError("Optional collider blocking guard unavailable: " + blockingError.Message); }
        try { NavigationAndDroneGuards.Install(harmony, Logger); }
        catch (Exception navigationError) { Logger.LogError("Optional navigation/drone guard unavailable: " + navigationError.Message); }
        try { AnimationLayerGuard.Install(harmony, Logger); }
        catch (Exception layerError) { Logger.LogError("Optional missing-layer guard unavailable: " + layerError.Message); }
        try { performance = RuntimePerformanceReport.Attach(Config, harmony, Logger); }
        catch (Exception performanceError) { Logger.LogError("Optional performance reporting unavailable: " + performanceError.Message); }
        // Subscribed last, after every patch attempt; OnDestroy removes it again.
        Application.logMessageReceived += OnLog;
        Logger.LogInfo("LookingGlass absent-panel guard installed; particle shape validation waits for the specific zero-area warning. Combat and network logic unchanged.");
    }

    void OnDestroy()
    {
        // Unsubscribing matters because the static Application event would otherwise keep calling
        // OnLog on a destroyed plugin.
        Application.logMessageReceived -= OnLog;
        if (performance != null) performance.Dispose();
        AnimationLayerGuard.Shutdown();
        NavigationAndDroneGuards.Shutdown();
        // harmony is null only if Awake threw before creating it.
        if (harmony != null) harmony.UnpatchSelf();
    }

    void OnApplicationFocus(bool focused) { if (performance != null) performance.SetFocus(focused); }

    /// <summary>
    /// Installs one ClientVisualGuards transpiler by method name, logging either way, so a missing
    /// target or a failing transpiler disables only that guard.
    /// </summary>
    void InstallVisualGuard(Harmony harmony, MethodBase target, string patch)
    {
        try
        {
            if (target == null) throw new MissingMethodException(patch);
            harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ClientVisualGuards), patch));
            Logger.LogInfo("Client visual guard installed: " + patch);
        }
        catch (Exception error) { Logger.LogError("Client visual guard not installed: " + patch + ": " + error.Message); }
    }


    /// <summary>
    /// Prefix for the ping-name callback: __0 is the callback's delegate argument and __1 the
    /// pinged object. A destroyed object, or a station object with no controller or no scene def
    /// for its target index, counts as absent. The delegate is then invoked with the object and its
    /// string is used instead, or "???" when there is no delegate. Returning false skips the
    /// callback, and only the first three fallbacks are logged.
    /// </summary>
    static bool GuardSeerName(Delegate __0, GameObject __1, ref string __result)
    {
        bool absent = !__1;
        if (!absent && __1.name.Contains("SeerStation"))
        {
            var station = __1.GetComponent<SeerStationController>();
            absent = !station || !SceneCatalog.GetSceneDef((SceneIndex)station.NetworktargetSceneDefIndex);
        }
        if (!absent) return true;
        __result = __0 == null ? "???" : (string)__0.DynamicInvoke(__1);
        if (seerFallbackReports++ < 3) log.LogInfo("SeerPing used native name fallback for a missing object or unready destination.");
        return false;
    }

    /// <summary>
    /// Returns false, which skips the patched method, for a destroyed master, a missing queue, an
    /// unreadable list or an empty list; the unchecked original runs only with at least one
    /// notification.
    /// </summary>
    static bool HasNotification(CharacterMaster characterMaster)
    {
        if (!characterMaster) return false;
        var queue = CharacterMasterNotificationQueue.GetNotificationQueueForMaster(characterMaster);
        var notifications = queue ? notificationList.GetValue(queue) as IList : null;
        return notifications != null && notifications.Count > 0;
    }

    /// <summary>
    /// Answers EntryStatus.None and skips the original unless extraData is a CharacterBody that
    /// Unity still reports alive.
    /// </summary>
    static bool ValidMonsterEntry(ref LogBook.Entry entry, ref LogBook.EntryStatus __result)
    {
        if (entry != null && entry.extraData is CharacterBody body && body) return true;
        __result = LogBook.EntryStatus.None;
        return false;
    }

    /// <summary>
    /// Lets the original run only with a live body, a non-null viewer profile and a survivor def
    /// found for the body's GameObject; otherwise it answers None.
    /// </summary>
    static bool ValidSurvivorEntry(ref LogBook.Entry entry, UserProfile viewerProfile, ref LogBook.EntryStatus __result)
    {
        var body = entry == null ? null : entry.extraData as CharacterBody;
        if (body && viewerProfile != null && SurvivorCatalog.FindSurvivorDefFromBody(body.gameObject)) return true;
        __result = LogBook.EntryStatus.None;
        return false;
    }

    /// <summary>
    /// Prefix that lets UpdateAnimationParameters run only when modelAnimator is live. When it is
    /// not, the method is skipped, and each owning state machine is reported once by instance ID.
    /// For example, three states on one machine log one warning, and a second machine logs another
    /// until 64 are recorded.
    /// </summary>
    static bool HasAnimator(EntityStates.BaseCharacterMain __instance)
    {
        if (__instance != null && animatorOf(__instance)) return true;
        var machine = __instance == null ? null : __instance.outer;
        bool mine = __instance is EntityStates.SolusMine.SolusMineMain;
        if (mine && reportedMissingMine) return false;
        if (machine && missingAnimatorOwners.Count < 64 && missingAnimatorOwners.Add(machine.GetInstanceID()))
        {
            if (mine) reportedMissingMine = true;
            log.LogWarning("Animation parameter update deferred: missing Animator on " + PathOf(machine.transform) + "; state=" + __instance.GetType().FullName + ". Movement and skills unchanged.");
        }
        return false;
    }

    /// <summary>
    /// Rewrites the three generic TryGetComponent calls in the drone search into calls to the
    /// static Try* methods below. Their first parameter takes the receiver that was on the stack,
    /// so the stack layout stays valid, and callvirt becomes call. Each of the three types must
    /// match exactly once; otherwise the transpiler throws and Awake's catch leaves the search
    /// unpatched.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardDroneLookups(IEnumerable<CodeInstruction> source)
    {
        var input = new List<CodeInstruction>(source);
        int locatorChanges = 0;
        int chestChanges = 0;
        int attributesChanges = 0;
        foreach (CodeInstruction instruction in input)
        {
            var called = instruction.operand as MethodInfo;
            if (called == null || called.Name != "TryGetComponent" || !called.IsGenericMethod) continue;
            var target = called.GetGenericArguments()[0];
            string replacement = null;
            if (called.DeclaringType == typeof(Component) && target == typeof(EntityLocator)) { replacement = nameof(TryLocator); locatorChanges++; }
            if (called.DeclaringType == typeof(GameObject) && target == typeof(ChestBehavior)) { replacement = nameof(TryChest); chestChanges++; }
            if (called.DeclaringType == typeof(GameObject) && target == typeof(SpecialObjectAttributes)) { replacement = nameof(TryAttributes); attributesChanges++; }
            if (replacement == null) continue;
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(RunVisualSupport), replacement);
        }
        if (locatorChanges != 1 || chestChanges != 1 || attributesChanges != 1) throw new InvalidOperationException("Drone lookup layout changed; refusing partial patch.");
        return input;
    }

    /// <summary>
    /// Unity's bool test treats destroyed objects as false, so a stale target returns false with a
    /// null result and is counted, instead of calling into a destroyed component.
    /// </summary>
    static bool TryLocator(Component candidate, out EntityLocator result)
    {
        result = null;
        if (!candidate) { staleTargetLookups++; return false; }
        return candidate.TryGetComponent<EntityLocator>(out result);
    }

    static bool TryChest(GameObject candidate, out ChestBehavior result)
    {
        result = null;
        if (!candidate) { staleTargetLookups++; return false; }
        return candidate.TryGetComponent<ChestBehavior>(out result);
    }

    static bool TryAttributes(GameObject candidate, out SpecialObjectAttributes result)
    {
        result = null;
        if (!candidate) { staleTargetLookups++; return false; }
        return candidate.TryGetComponent<SpecialObjectAttributes>(out result);
    }

    /// <summary>
    /// Runs before the icon plugin's Start and copies the icon entries of base keys to their
    /// trial-variant keys. A key is added only when the trial key is missing and the base key
    /// exists, so repeated calls add no duplicates.
    /// </summary>
    static void AddTrialAliases()
    {
        var type = AccessTools.TypeByName("PingIconsOverhaul.PingIconsOverhaul");
        var dictionary = AccessTools.Field(type, "INTERACTABLES").GetValue(null) as IDictionary;
        if (dictionary == null) return;
        string[][] aliases = { new[] { "TrialCategoryChestDamage", "CategoryChestDamage" }, new[] { "TrialCategoryChest2Damage", "CategoryChest2Damage Variant" }, new[] { "LockboxTrial", "Lockbox" } };
        foreach (var alias in aliases) if (!dictionary.Contains(alias[0]) && dictionary.Contains(alias[1])) dictionary.Add(alias[0], dictionary[alias[1]]);
    }

    /// <summary>
    /// Finds the single ldfld panelInstance that is directly followed by get_gameObject, and
    /// inserts dup, the UnityEngine.Object bool conversion and brtrue before that call. A destroyed
    /// or null panel is popped and the method returns early; a live panel branches to the original
    /// call, which keeps the inside label. Any match count other than one throws, so the method is
    /// left unpatched.
    /// </summary>
    public static IEnumerable<CodeInstruction> GuardAbsentPanel(IEnumerable<CodeInstruction> source, ILGenerator generator)
    {
        var input = new List<CodeInstruction>(source);
        int changed = 0;
        for (int i = 0; i < input.Count - 1; i++)
        {
            var field = input[i].operand as FieldInfo;
            var getObject = input[i + 1].operand as MethodInfo;
            if (input[i].opcode != OpCodes.Ldfld || field == null || field.Name != "panelInstance" || getObject == null || getObject.Name != "get_gameObject") continue;
            var inside = generator.DefineLabel();
            input[i + 1].labels.Add(inside);
            input.InsertRange(i + 1, new[]
            {
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnityEngine.Object), "op_Implicit")),
                new CodeInstruction(OpCodes.Brtrue, inside),
                new CodeInstruction(OpCodes.Pop),
                new CodeInstruction(OpCodes.Ret)
            });
            changed++;
            // Skips the five inserted instructions, so the loop resumes after the original
            // get_gameObject call and does not rescan them.
            i += 5;
        }
        if (changed != 1) throw new InvalidOperationException("Unexpected LookingGlass panel access layout; refusing to patch.");
        return input;
    }

    void OnLog(string message, string stack, LogType type)
    {
        // Only this exact warning text starts a particle scan; every other log message is ignored.
        if (type == LogType.Warning && message.Contains("Particle System is trying to spawn on a mesh with zero surface area")) particleCheckPending = true;
    }

    void Update()
    {
        if (performance != null) performance.SampleFrame();
        if (staleTargetLookups != reportedStaleTargets && Time.unscaledTime >= nextTargetReport)
        {
            Logger.LogInfo("Drone target search skipped " + (staleTargetLookups - reportedStaleTargets) + " stale component/object lookups; total=" + staleTargetLookups + ". Search continued normally.");
            reportedStaleTargets = staleTargetLookups;
            // Sets the next report time 60 seconds ahead, so bursts of stale lookups give one
            // summary line per minute, measured in unscaled time.
            nextTargetReport = Time.unscaledTime + 60f;
        }
        if (!particleCheckPending || Time.unscaledTime < nextParticleCheck) return;
        particleCheckPending = false;
        // Five-second cooldown in unscaled time, so repeated warnings cannot make the full
        // FindObjectsOfType scan run every frame.
        nextParticleCheck = Time.unscaledTime + 5f;
        int repaired = 0;
        foreach (var system in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
        {
            if (!system || !system.isPlaying) continue;
            var shape = system.shape;
            // Only triangle-based mesh emission is checked, since a mesh without area gives
            // triangles nothing to spawn on.
            if (!shape.enabled || shape.meshShapeType != ParticleSystemMeshShapeType.Triangle) continue;
            Mesh mesh = null;
            bool skinned = false;
            if (shape.shapeType == ParticleSystemShapeType.Mesh) mesh = shape.mesh;
            else if (shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer && shape.skinnedMeshRenderer)
            {
                mesh = shape.skinnedMeshRenderer.sharedMesh; skinned = true;
            }
            else if (shape.shapeType == ParticleSystemShapeType.MeshRenderer && shape.meshRenderer)
            {
                var filter = shape.meshRenderer.GetComponent<MeshFilter>();
                if (filter) mesh = filter.sharedMesh;
            }
            else continue;
            if (!mesh) continue;
            var extent = mesh.bounds.size;
            // First estimate, used as the final answer when the mesh cannot be read: fewer than
            // three vertices or all-zero bounds.
            bool degenerate = mesh.vertexCount < 3 || (extent.x == 0f && extent.y == 0f && extent.z == 0f);
            Mesh posedMesh = null;
            if (skinned)
            {
                try
                {
                    posedMesh = new Mesh();
                    // BakeMesh captures the current pose, since skinned vertices can collapse in a
                    // way the shared mesh does not show; the baked mesh is destroyed on each path
                    // below.
                    shape.skinnedMeshRenderer.BakeMesh(posedMesh);
                }
                catch (Exception) { if (posedMesh) UnityEngine.Object.Destroy(posedMesh); continue; }
            }
            var inspected = posedMesh ? posedMesh : mesh;
            if (inspected.isReadable)
            {
                try
                {
                    int materialIndex = shape.meshMaterialIndex;
                    // An out-of-range submesh index skips the emitter; the finally block still
                    // destroys the baked mesh on this continue.
                    if (shape.useMeshMaterialIndex && (materialIndex < 0 || materialIndex >= inspected.subMeshCount)) continue;
                    var triangles = shape.useMeshMaterialIndex ? inspected.GetTriangles(materialIndex) : inspected.triangles;
                    // For a readable mesh the surface test replaces the first estimate, so a mesh
                    // with normal bounds but zero-area triangles is still caught.
                    degenerate = !ParticleSurfacePolicy.HasSurface(inspected.vertices, triangles);
                }
                catch (Exception) { continue; }
                finally { if (posedMesh) UnityEngine.Object.Destroy(posedMesh); }
            }
            else if (posedMesh) UnityEngine.Object.Destroy(posedMesh);
            int id = system.GetInstanceID();
            if (!degenerate) { collapsedChecks.Remove(id); continue; }
            if (skinned)
            {
                // Skinned emitters need three degenerate scans in a row: the first two return
                // counts 1 and 2 and are skipped, and the third reaches 3 and falls through to
                // disabling the shape.
                int collapsed; collapsedChecks.TryGetValue(id, out collapsed); collapsedChecks[id] = ++collapsed;
                if (collapsed < 3)
                    continue;
            }
            // Only the shape module is turned off; the system keeps playing and emits from its
            // default position.
            shape.enabled = false;
            repaired++;
            Logger.LogInfo("Particle emitter fallback at " + PathOf(system.transform) + "; zero-area mesh=" + mesh.name + ". Shape disabled; emitter and effects retained.");
        }
        if (repaired > 0) Logger.LogInfo("Repaired " + repaired + " invalid visual particle shapes.");
        else if (checksWithoutRepair++ < 3) Logger.LogWarning("Zero-area particle warning observed, but no provably invalid readable/static mesh found. Animated/unreadable emitters left unchanged.");
    }

    /// <summary>
    /// Builds the full hierarchy path by walking to the root and putting each parent's name in
    /// front, for example Root/Body/Effect.
    /// </summary>
    static string PathOf(Transform t)
    {
        string path = t.name;
        while (t.parent) { t = t.parent; path = t.name + "/" + path; }
        return path;
    }



}
