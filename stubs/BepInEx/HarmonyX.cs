// Stand-in for the members of BepInEx's own Harmony build that Lib.Harmony lacks (not the real
// library): UnpatchSelf removes every patch made under this instance's id, and Patch takes an IL
// manipulator slot, which Lib.Harmony cannot run.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }

        public static System.Reflection.MethodInfo Patch(this Harmony harmony, System.Reflection.MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null) throw new System.NotSupportedException("IL manipulators need BepInEx's Harmony.");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
