/*
 * Guards skin application on models with no skins: a Harmony prefix on ApplySkinAsync runs the
 * original when skins exist, refills them from SkinCatalog for the parent body when available, and
 * otherwise substitutes an empty coroutine.
 */
using System.Collections;
using BepInEx;
using HarmonyLib;
using RoR2;
using UnityEngine;

[BepInPlugin("RenveNor.EmptySkinGuard", "Empty Model Skin Compatibility", "1.0.0")]
public class EmptySkinGuard : BaseUnityPlugin {
    internal static BepInEx.Logging.ManualLogSource Log;
    void Awake(){Log=Logger;new Harmony("RenveNor.EmptySkinGuard").PatchAll(typeof(EmptySkinGuard).Assembly);}
    /// <summary>
    /// Stands in as the coroutine result when the original is skipped, so anything iterating it
    /// finishes at once.
    /// </summary>
    static IEnumerator Empty(){yield break;}
    [HarmonyPatch(typeof(ModelSkinController),nameof(ModelSkinController.ApplySkinAsync))]
    class Patch {
        [HarmonyPrefix] static bool Before(ModelSkinController __instance, ref IEnumerator __result){
            if(__instance.skins!=null && __instance.skins.Length>0) return true;
            var body=__instance.GetComponentInParent<CharacterBody>();
            if(body && SkinCatalog.availability.available){var catalogSkins=SkinCatalog.GetBodySkinDefs(body.bodyIndex);if(catalogSkins!=null&&catalogSkins.Length>0){__instance.skins=catalogSkins;Log.LogInfo("Restored catalog skins for "+body.name);return true;}}
            Log.LogWarning("Skipped skin loading on model with no skin definitions: "+__instance.name);
            // Returning false skips the original method, so __result supplies its return value.
            __result=Empty();return false;
        }
    }
}
