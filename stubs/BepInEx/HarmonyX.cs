// Stand-in for the one member of BepInEx's own Harmony build that Lib.Harmony lacks (not the real
// library): UnpatchSelf removes every patch made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
