/*
 * Patches methods of the base game and its add-ons at load time. The patched code then gets assets
 * that a direct resource lookup may not return, and it skips work on objects that are null or
 * destroyed. Awake installs all the hooks on one Harmony instance. The hooks on the lobby grid,
 * interactable module and SS2 types go in only when their types resolve by name. The fallback
 * loads through Addressables block until they finish, and their handles and created sprites sit in
 * static fields. OnDestroy unpatches and releases them. A custom mover controller makes two ramp
 * models in the voidraid scene follow their bob component.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using UnityEngine.ResourceManagement.AsyncOperations;
using Addressables = UnityEngine.AddressableAssets.Addressables;

[BepInPlugin("RenteRix.MapIconResources", "Map and stage compatibility", "1.0.3")]
[BepInDependency("MiniMap", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("com.TeamMoonstorm.Starstorm2", BepInDependency.DependencyFlags.SoftDependency)]
public class MapIconResources : BaseUnityPlugin
{
    /// <summary>
    /// Resolve redirects only icon paths that start with this prefix. It cuts the prefix off to
    /// build the Addressables key, so "Textures/MiscIcons/texFoo" becomes
    /// "RoR2/Base/Common/MiscIcons/texFoo.png".
    /// </summary>
    private const string Prefix = "Textures/MiscIcons/";
    /// <summary>
    /// Both fields are read and written with a null target, which succeeds only for static fields.
    /// </summary>
    private static readonly FieldInfo nativeLoadoutButton = AccessTools.Field(
        typeof(RoR2.UI.LoadoutPanelController), "loadoutButtonPrefab");
    private static readonly FieldInfo nativeMendingPrefab = AccessTools.Field(
        typeof(RoR2.AffixEarthBehavior), "attachmentPrefab");
    private readonly Harmony hooks = new Harmony("RenteRix.MapIconResources");

    /// <summary>
    /// Records each path that reached an Addressables search, even when the sprite is null, so a
    /// path is searched only once. OnDestroy destroys the sprites.
    /// </summary>
    private static readonly Dictionary<string, UnityEngine.Sprite> mapped =
        new Dictionary<string, UnityEngine.Sprite>();
    /// <summary>
    /// Keeps the handles of textures that back created sprites, so those textures stay loaded while
    /// the sprites use them.
    /// </summary>
    private static readonly List<AsyncOperationHandle<UnityEngine.Texture2D>> handles =
        new List<AsyncOperationHandle<UnityEngine.Texture2D>>();
    /// <summary>
    /// A handle is valid only after its first load. OnDestroy releases it only if it is still
    /// valid.
    /// </summary>
    private static AsyncOperationHandle<UnityEngine.Material> frozenMaterial;
    private static AsyncOperationHandle<UnityEngine.GameObject> loadoutButton;
    private static AsyncOperationHandle<UnityEngine.GameObject> mendingAttachment;

    /// <summary>
    /// Prefix on the lobby grid's MakeButtonPrefab. Unity's bool test treats a destroyed button as
    /// missing, so the prefab is loaded through the handle and written to the static field. A null
    /// result leaves the field as it was.
    /// </summary>
    private static void EnsureLoadoutButton()
    {
        if (nativeLoadoutButton.GetValue(null) is UnityEngine.GameObject button &&
            button)
            return;
        if (!loadoutButton.IsValid())
        {
            loadoutButton = Addressables.LoadAssetAsync<UnityEngine.GameObject>(
                "RoR2/Base/UI/Loadout/LoadoutButton.prefab");
            // Blocks so the result exists before the patched method goes on.
            loadoutButton.WaitForCompletion();
        }
        if (loadoutButton.Result)
            nativeLoadoutButton.SetValue(null, loadoutButton.Result);
    }

    /// <summary>
    /// Prefix on AffixEarthBehavior.Start. It refills the attachment field the same way
    /// EnsureLoadoutButton refills the button field.
    /// </summary>
    private static void EnsureMendingPrefab()
    {
        if (nativeMendingPrefab.GetValue(null) is UnityEngine.GameObject prefab &&
            prefab)
            return;
        if (!mendingAttachment.IsValid())
        {
            mendingAttachment = Addressables.LoadAssetAsync<UnityEngine.GameObject>(
                "RoR2/DLC1/Elites/EliteEarth/AffixEarthBodyAttachment.prefab");
            mendingAttachment.WaitForCompletion();
        }
        UnityEngine.GameObject result = mendingAttachment.Result;
        // The loaded object is assigned only if it carries NetworkedBodyAttachment. Otherwise the
        // field keeps its old value.
        if (result && result.GetComponent<NetworkedBodyAttachment>())
            nativeMendingPrefab.SetValue(null, result);
    }

    private void Awake()
    {
        // The second positional argument makes Resolve a prefix.
        hooks.Patch(AccessTools.Method(
                "MiniMapLibrary.SpriteManager:GetOrCache"),
            new HarmonyMethod(typeof(MapIconResources), nameof(Resolve)));
        hooks.Patch(
            AccessTools.Method(typeof(BoomerangProjectile), "Start"),
            transpiler:
            new HarmonyMethod(typeof(MapIconResources), nameof(GuardGhostScale)));
        hooks.Patch(
            AccessTools.Method(typeof(EntityStates.FrozenState), "OnEnter"),
            transpiler:
            new HarmonyMethod(typeof(MapIconResources), nameof(ResolveFrozenOverlay)));
        hooks.Patch(
            AccessTools.Method(typeof(AffixEarthBehavior), "Start"),
            new HarmonyMethod(typeof(MapIconResources), nameof(EnsureMendingPrefab)));
        // Runs for every PhysicsMover. ConnectVoidRamp does the filtering.
        hooks.Patch(AccessTools.Method(typeof(PhysicsMover), "Awake"),
            new HarmonyMethod(
                typeof(MapIconResources), nameof(ConnectVoidRamp)));
        // TypeByName returns null when the add-on is absent, and then the patch is skipped.
        Type loadoutGrid = AccessTools.TypeByName(
            "ScrollableLobbyUI.LoadoutSkillGridController");
        if (loadoutGrid != null)
            hooks.Patch(
                AccessTools.Method(loadoutGrid, "MakeButtonPrefab"),
                new HarmonyMethod(
                    typeof(MapIconResources), nameof(EnsureLoadoutButton)));
        Type interactables = AccessTools.TypeByName(
            "MSU.InteractableModule");
        if (interactables != null)
            hooks.Patch(AccessTools.Method(interactables, "AddCustomInteractable"),
                new HarmonyMethod(
                    typeof(MapIconResources), nameof(PrepareSelection)));
        // The prefix skips OnDestroy when the chips array is null. The transpiler covers destroyed
        // entries inside a non-null array.
        hooks.Patch(AccessTools.Method(typeof(RoR2.SolusWeb.ChipAnimator), "OnDestroy"),
            new HarmonyMethod(typeof(MapIconResources), nameof(HasChipArray)),
            transpiler:
            new HarmonyMethod(typeof(MapIconResources), nameof(GuardDestroyedChip)));
        // Picks the GenerateUniquePickups overload that takes an int and a Xoroshiro128Plus.
        Type tradeDef = AccessTools.TypeByName("SS2.TradeDef");
        if (tradeDef != null)
            hooks.Patch(AccessTools.Method(tradeDef, "GenerateUniquePickups",
                    new[] { typeof(int), typeof(Xoroshiro128Plus) }),
                postfix: new HarmonyMethod(
                    typeof(MapIconResources),
                    nameof(KeepRegisteredTradeOffers)));
        Type stormTracker = AccessTools.TypeByName(
            "SS2.Components.StormController+StormObjectiveTracker");
        if (stormTracker != null)
            hooks.Patch(AccessTools.Method(stormTracker, "GenerateString"),
                transpiler: new HarmonyMethod(
                    typeof(MapIconResources), nameof(StormText)));
    }

    /// <summary>
    /// Adds a controller only when none is set, the scene is voidraid, the name starts with one of
    /// the two ramp prefixes, and an enabled BobObject and a Rigidbody are present. As a prefix, it
    /// assigns MoverController before the original Awake body runs.
    /// </summary>
    private static void ConnectVoidRamp(PhysicsMover __instance)
    {
        if (__instance.MoverController ||
            __instance.gameObject.scene.name != "voidraid")
            return;

        string name = __instance.gameObject.name;
        if (!name.StartsWith("mdlGTLRampLeft",
                StringComparison.Ordinal) &&
            !name.StartsWith("mdlGTLRampRight",
                StringComparison.Ordinal))
            return;
        BobObject bob = __instance.GetComponent<BobObject>();
        if (!bob || !bob.enabled || !__instance.GetComponent<UnityEngine.Rigidbody>())
            return;

        VoidRampController controller = __instance.gameObject
            .AddComponent<VoidRampController>();
        controller.Initialize(bob);
        __instance.MoverController = controller;
    }

    /// <summary>
    /// Postfix that drops PickupIndex.none entries, so the offers [a, none, b] become [a, b]. The
    /// array is replaced only when a none entry exists, so any other result keeps its instance.
    /// </summary>
    private static void KeepRegisteredTradeOffers(ref PickupIndex[] __result)
    {
        if (__result == null ||
            Array.IndexOf(__result, PickupIndex.none) < 0)
            return;
        __result = Array.FindAll(__result,
            index => index != PickupIndex.none);
    }

    /// <summary>
    /// Prefix that reads the second argument of AddCustomInteractable. Returning false skips the
    /// original for a null or destroyed selection. A null categories array is replaced with an
    /// empty one before the original runs.
    /// </summary>
    private static bool PrepareSelection(DirectorCardCategorySelection __1)
    {
        if (!__1)
            return false;
        if (__1.categories == null)
            __1.categories = Array.Empty<
                DirectorCardCategorySelection.Category>();
        return true;
    }

    private static bool HasChipArray(UnityEngine.Transform[] ___chips) =>
        ___chips != null;

    /// <summary>
    /// Stands in for Component.gameObject and returns null for a null or destroyed chip, using
    /// Unity's bool test.
    /// </summary>
    private static UnityEngine.GameObject ChipObject(UnityEngine.Component chip) =>
        chip ? chip.gameObject : null;

    private static IEnumerable<CodeInstruction> GuardDestroyedChip(
        IEnumerable<CodeInstruction> source)
    {
        MethodInfo getter = AccessTools.PropertyGetter(
            typeof(UnityEngine.Component), nameof(UnityEngine.Component.gameObject));
        foreach (CodeInstruction instruction in source)
        {
            // Swaps every gameObject getter call in the method, not only those on chips. The
            // static helper pops a Component and pushes a GameObject, so the stack keeps its
            // shape, and call replaces callvirt because the helper is static.
            if (instruction.Calls(getter))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(MapIconResources),
                    nameof(ChipObject));
            }
            yield return instruction;
        }
    }

    /// <summary>
    /// Prefix on GetOrCache, where __0 is the path and ___SpriteCache is the library's cache.
    /// Returning false hands back __result and skips the original, while returning true lets the
    /// original load the sprite.
    /// </summary>
    private static bool Resolve(string __0,
        Dictionary<string, UnityEngine.Sprite> ___SpriteCache,
        ref UnityEngine.Sprite __result)
    {
        if (__0 == null)
            return true;
        // Cached sprites return before any lookup, including sprites this prefix stored earlier.
        if (___SpriteCache.TryGetValue(__0, out __result))
            return false;
        if (!__0.StartsWith(Prefix, StringComparison.Ordinal))
            return true;

        if (!mapped.TryGetValue(__0, out UnityEngine.Sprite sprite))
        {
            // When the legacy resource system finds the sprite, the original loads it. Nothing
            // goes into mapped, so this check runs again on the next cache miss.
            if (LegacyResourcesAPI.Load<UnityEngine.Sprite>(__0))
                return true;
            string key = "RoR2/Base/Common/MiscIcons/" +
                __0.Substring(Prefix.Length) + ".png";
            // Uses only the first locator that has a location, and breaks after it whether or not
            // a texture came back.
            foreach (var locator in Addressables.ResourceLocators)
            {
                if (!locator.Locate(key, typeof(UnityEngine.Texture2D),
                        out var locations) || locations.Count == 0)
                    continue;
                var handle = Addressables.LoadAssetAsync<UnityEngine.Texture2D>(
                    locations[0]);
                UnityEngine.Texture2D texture = handle.WaitForCompletion();
                if (texture)
                {
                    // Builds the sprite from the whole texture with a centred pivot.
                    sprite = UnityEngine.Sprite.Create(texture,
                        new UnityEngine.Rect(0f, 0f,
                            texture.width, texture.height),
                        new UnityEngine.Vector2(0.5f, 0.5f));
                    sprite.name = texture.name;
                    handles.Add(handle);
                }
                else
                    Addressables.Release(handle);
                break;
            }
            // A null sprite is stored too. Later calls then hit the !sprite check and fall back to
            // the original without searching again.
            mapped.Add(__0, sprite);
        }
        if (!sprite)
            return true;
        // Writing into the library cache lets later calls return at the TryGetValue step above.
        ___SpriteCache[__0] = __result = sprite;
        return false;
    }

    /// <summary>
    /// Replaces the frozen-material Load call and takes the same path string. It tries a material
    /// this method loaded before, then the legacy path, then a blocking Addressables load.
    /// </summary>
    private static UnityEngine.Material LoadFrozenMaterial(string original)
    {
        if (frozenMaterial.IsValid() && frozenMaterial.Result)
            return frozenMaterial.Result;

        UnityEngine.Material material = LegacyResourcesAPI
            .Load<UnityEngine.Material>(original);
        if (material)
            return material;

        frozenMaterial = Addressables.LoadAssetAsync<UnityEngine.Material>(
            "RoR2/Base/Common/VFX/Ice/matIsFrozen.mat");
        UnityEngine.Material replacement = frozenMaterial.WaitForCompletion();
        // A failed load releases the handle right away. The check at the top needs a non-null
        // Result, so the next call loads again.
        if (!replacement)
            Addressables.Release(frozenMaterial);
        return replacement;
    }

    /// <summary>
    /// Rewrites only the first call to a LegacyResourcesAPI.Load that returns a Material and comes
    /// right after ldstr "Materials/matIsFrozen". The loop starts at 1 so index - 1 is always in
    /// range. With no match it throws instead of returning the instructions unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> ResolveFrozenOverlay(
        IEnumerable<CodeInstruction> source)
    {
        List<CodeInstruction> instructions = new List<CodeInstruction>(source);
        for (int index = 1; index < instructions.Count; index++)
        {
            MethodInfo method = instructions[index].operand as MethodInfo;
            if (instructions[index - 1].opcode != OpCodes.Ldstr ||
                !object.Equals(instructions[index - 1].operand,
                    "Materials/matIsFrozen") ||
                method == null ||
                method.DeclaringType != typeof(LegacyResourcesAPI) ||
                method.Name != "Load" ||
                method.ReturnType != typeof(UnityEngine.Material))
                continue;

            // Keeps the opcode and the pushed string. The replacement takes that string and
            // returns a Material, like the call it replaces.
            instructions[index].operand =
                AccessTools.Method(typeof(MapIconResources),
                    nameof(LoadFrozenMaterial));
            return instructions;
        }
        throw new InvalidOperationException(
            "Unexpected frozen overlay asset lookup");
    }

    /// <summary>
    /// Takes the ghost itself rather than its transform, so a null or destroyed ghost is skipped
    /// before any transform is read.
    /// </summary>
    private static void ScaleGhost(UnityEngine.Component ghost,
        UnityEngine.Vector3 scale)
    {
        if (ghost)
            ghost.transform.localScale = scale;
    }

    /// <summary>
    /// Matches the ghost getter, the transform getter and, three slots later, the localScale
    /// setter. The instruction at index + 2 is not checked and must push the scale. The loop bound
    /// keeps index + 3 in range, only the first match is rewritten, and no match throws.
    /// </summary>
    private static IEnumerable<CodeInstruction> GuardGhostScale(
        IEnumerable<CodeInstruction> source)
    {
        var instructions = new List<CodeInstruction>(source);
        for (int index = 0; index + 3 < instructions.Count; index++)
        {
            if (!instructions[index].Calls(AccessTools.PropertyGetter(
                    typeof(ProjectileController),
                    nameof(ProjectileController.ghost))) ||
                !instructions[index + 1].Calls(AccessTools.PropertyGetter(
                    typeof(UnityEngine.Component), nameof(
                        UnityEngine.Component.transform))) ||
                !instructions[index + 3].Calls(AccessTools.PropertySetter(
                    typeof(UnityEngine.Transform),
                    nameof(UnityEngine.Transform.localScale))))
                continue;
            // With the transform getter as a nop, the ghost stays on the stack for ScaleGhost,
            // which pops the ghost and the scale as the setter did.
            instructions[index + 1].opcode = OpCodes.Nop;
            instructions[index + 1].operand = null;
            instructions[index + 3].opcode = OpCodes.Call;
            instructions[index + 3].operand = AccessTools.Method(
                typeof(MapIconResources), nameof(ScaleGhost));
            return instructions;
        }
        throw new InvalidOperationException(
            "Unexpected boomerang ghost scaling instructions");
    }

    /// <summary>
    /// After each load of StormController.instance, duplicates it and tests the copy with Unity's
    /// implicit bool. A null or destroyed instance pops the copy and returns an empty string.
    /// Otherwise execution goes on with the instance on the stack.
    /// </summary>
    private static IEnumerable<CodeInstruction> StormText(
        IEnumerable<CodeInstruction> source, ILGenerator generator)
    {
        foreach (CodeInstruction instruction in source)
        {
            yield return instruction;
            if (instruction.opcode != OpCodes.Ldsfld ||
                instruction.operand is not FieldInfo field ||
                field.Name != "instance" ||
                field.DeclaringType.FullName !=
                "SS2.Components.StormController")
                continue;
            Label valid = generator.DefineLabel();
            yield return new CodeInstruction(OpCodes.Dup);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(
                typeof(UnityEngine.Object), "op_Implicit"));
            yield return new CodeInstruction(OpCodes.Brtrue, valid);
            yield return new CodeInstruction(OpCodes.Pop);
            yield return new CodeInstruction(OpCodes.Ldstr, string.Empty);
            yield return new CodeInstruction(OpCodes.Ret);
            // The label sits on a nop so the branch lands just past the inserted guard, before the
            // next original instruction.
            var resume = new CodeInstruction(OpCodes.Nop);
            resume.labels.Add(valid);
            yield return resume;
        }
    }

    /// <summary>
    /// Unpatches first so no hook adds sprites or handles during cleanup. It then destroys the
    /// sprites before releasing the textures under them.
    /// </summary>
    private void OnDestroy()
    {
        hooks.UnpatchSelf();
        foreach (UnityEngine.Sprite sprite in mapped.Values)
            if (sprite)
                Destroy(sprite);
        mapped.Clear();
        foreach (var handle in handles)
            Addressables.Release(handle);
        handles.Clear();
        if (frozenMaterial.IsValid())
            Addressables.Release(frozenMaterial);
        if (mendingAttachment.IsValid())
            Addressables.Release(mendingAttachment);
        if (loadoutButton.IsValid())
            Addressables.Release(loadoutButton);
    }
}

/// <summary>
/// Supplies the PhysicsMover's goal pose each update. Rotation is held, and position moves in a
/// sine bob around the local position taken at attach time.
/// </summary>
public sealed class VoidRampController : BaseMoverController
{
    private BobObject bob;
    private UnityEngine.Vector3 origin;

    internal void Initialize(BobObject source)
    {
        bob = source;
        // origin is local, so the bob stays relative to the parent if the parent moves.
        origin = transform.localPosition;
    }

    public override void UpdateMovement(out UnityEngine.Vector3 goalPosition,
        out UnityEngine.Quaternion goalRotation, float deltaTime)
    {
        goalRotation = transform.rotation;
        // Without an active bob or a run, the ramp holds its current position.
        if (!bob || !bob.isActiveAndEnabled || !Run.instance)
        {
            goalPosition = transform.position;
            return;
        }

        // Scales the bobDistance vector by the sine of run time minus bobDelay, in radians. For
        // origin (0,10,0), bobDistance (0,2,0) and a sine of 0.5, the local goal is (0,11,0).
        UnityEngine.Vector3 offset = origin +
            bob.bobDistance * UnityEngine.Mathf.Sin(Run.instance.fixedTime - bob.bobDelay);
        UnityEngine.Transform parent = transform.parent;
        // Converts the local offset to world space through the parent. With no parent, local and
        // world positions match.
        goalPosition = parent ? parent.TransformPoint(offset) : offset;
    }
}
