/*
 * Lets the local player sprint in any direction and keeps a local Mercenary facing the camera aim
 * during its primary sword attack. A Harmony transpiler rewrites GenericCharacterMain.GatherInputs
 * so that its single read of sprintMinAimMoveDot passes through Adjust, which lowers the threshold
 * only for a local user's body. A prefix and finalizer on CharacterDirection.Simulate point the
 * move vector along the flattened aim and then restore the old vector. Awake binds both config
 * entries before PatchAll, and the patches read them on every call.
 */
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;

[BepInPlugin("ClientSideRepairs.OmniSprint", "Client Side OmniSprint Support", "1.0.0")]
[BepInDependency("com.score.AutoSprint")]
public class OmniSprintSupport : BaseUnityPlugin
{
    static ConfigEntry<bool> enableOmni;
    static ConfigEntry<bool> cameraMelee;
    /// <summary>
    /// Counts the inserted Adjust calls. It grows as Harmony enumerates the transpiler output, so
    /// Awake can log it after PatchAll.
    /// </summary>
    public static int PatchedReads;

    [HarmonyPatch(typeof(CharacterDirection), "Simulate")]
    class MercFacing
    {
        /// <summary>
        /// A default Saved has changed set to false, so Restore does nothing when the prefix
        /// returned early.
        /// </summary>
        struct Saved { public bool changed; public Vector3 move; }
        [HarmonyPrefix]
        static void Before(CharacterDirection __instance, ref Saved __state)
        {
            if (!cameraMelee.Value)
                return;
            // Only a body cached by a local user matches, so other characters keep their normal
            // facing.
            CharacterBody body = null;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                CharacterBody candidate = user.cachedBody;
                if (candidate && candidate.GetComponent<CharacterDirection>() == __instance)
                {
                    body = candidate;
                    break;
                }
            }
            if (!body || BodyCatalog.GetBodyName(body.bodyIndex) != "MercBody")
                return;
            bool attacking = false;
            foreach (var machine in body.GetComponents<EntityStateMachine>())
                if (machine.state is EntityStates.Merc.GroundLight || machine.state is EntityStates.Merc.Weapon.GroundLight2)
                    attacking = true;
            if (!attacking || !body.inputBank)
                return;
            Vector3 aim = HorizontalAim(body.inputBank.aimDirection);
            if (aim == Vector3.zero)
                return;
            __state.changed = true;
            __state.move = __instance.moveVector;
            __instance.moveVector = aim;
            __instance.forward = aim;
        }
        /// <summary>
        /// A finalizer runs after Simulate even if Simulate throws, so moveVector is put back
        /// whenever the prefix replaced it; forward keeps the aim.
        /// </summary>
        [HarmonyFinalizer]
        static void Restore(CharacterDirection __instance, Saved __state)
        {
            if (__state.changed)
                __instance.moveVector = __state.move;
        }
    }

    /// <summary>
    /// Drops the vertical part and normalizes. For example, (0.6, 0.8, 0) becomes (0.6, 0, 0), with
    /// squared length 0.36, and returns (1, 0, 0). A straight-up aim becomes zero, and the prefix
    /// then skips it.
    /// </summary>
    public static Vector3 HorizontalAim(Vector3 aim)
    {
        aim.y = 0f;
        return aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector3.zero;
    }

    /// <summary>
    /// The dot product of two unit vectors is never below -1, so -1.001 sits under every direction.
    /// </summary>
    public static float SelectThreshold(float original, bool enable, bool local)
    {
        return enable && local ? -1.001f : original;
    }

    void Awake()
    {
        enableOmni = Config.Bind("General", "Enable OmniSprint", true,
            "Allow the local player's sprint in every direction. AutoSprint still controls skill delays and hold-to-walk.");
        cameraMelee = Config.Bind("General", "Camera Facing Mercenary Primary", true,
            "Face camera aim during the local Mercenary primary sword attack, including while sprinting sideways.");
        new Harmony("ClientSideRepairs.OmniSprint").PatchAll(typeof(OmniSprintSupport).Assembly);
        Logger.LogInfo("Patched local sprint direction checks: " + PatchedReads);
    }

    /// <summary>
    /// Takes the value just loaded from sprintMinAimMoveDot and the instance pushed by the inserted
    /// Ldarg_0. A state without an outer machine or body counts as not local.
    /// </summary>
    static float Adjust(float original, GenericCharacterMain state)
    {
        CharacterBody body = state.outer ? state.outer.GetComponent<CharacterBody>() : null;
        bool local = false;
        if (body)
        {
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user.cachedBody == body)
                {
                    local = true;
                    break;
                }
            }
        }
        return SelectThreshold(original, enableOmni.Value, local);
    }

    [HarmonyPatch(typeof(GenericCharacterMain), "GatherInputs")]
    class Patch
    {
        [HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpile(System.Collections.Generic.IEnumerable<CodeInstruction> source)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(source);
            var field = AccessTools.Field(typeof(GenericCharacterMain), "sprintMinAimMoveDot");
            int count = 0;
            // Exactly one read must exist, so the injected call can't be missed or duplicated.
            foreach (var i in code)
                if (i.opcode == System.Reflection.Emit.OpCodes.Ldsfld && object.Equals(i.operand, field))
                    count++;
            // The throw happens on first enumeration, before any instruction is yielded.
            if (count != 1)
                throw new System.InvalidOperationException("Unexpected sprint-direction implementation; no compatibility change applied.");
            foreach (var i in code)
            {
                yield return i;
                // After the load, pushing this and calling Adjust replaces the threshold on the
                // stack with Adjust's result.
                if (i.opcode == System.Reflection.Emit.OpCodes.Ldsfld && object.Equals(i.operand, field))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                        AccessTools.Method(typeof(OmniSprintSupport), "Adjust"));
                    PatchedReads++;
                }
            }
        }
    }
}
