// Client-side only repair. Replace each survivor's display-prefab skin list
// with exactly what SkinCatalog resolves for its body, and rebind the
// "AnakinMerc" skin's mesh replacements and renderer infos to the Mercenary
// body and sword renderers (MercMesh, MercSwordMesh), clearing the cached
// runtime skin so it is rebuilt.
// No network effect: all changes are cosmetic on the local client.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using RoR2;
using UnityEngine;

[BepInPlugin("ClientSideRepairs.SkinCompatibility", "Client Side Skin Compatibility", "1.0.0")]
public class SkinCompatibility : BaseUnityPlugin {
	private System.Collections.IEnumerator Start() {
		// Both catalogs must be loaded before body indices and skin lists can be resolved; the
		// coroutine polls once per frame.
		while (!SkinCatalog.availability.available || !SurvivorCatalog.availability.available)
			yield return null;
		int synced = 0;
		foreach (var def in SurvivorCatalog.allSurvivorDefs) {
			if (!def || !def.bodyPrefab || !def.displayPrefab)
				continue;
			var skins = SkinCatalog.GetBodySkinDefs(BodyCatalog.FindBodyIndex(def.bodyPrefab));
			if (skins == null || skins.Length == 0)
				continue;
			// Inactive children are included because display models may be disabled when this
			// runs.
			foreach (var ctl in def.displayPrefab.GetComponentsInChildren<ModelSkinController>(true)) {
				// Counts only controllers whose list actually changed, so an already matching
				// prefab adds nothing to the logged total.
				if (ctl.skins == null || !ctl.skins.SequenceEqual(skins)) { ctl.skins = skins; synced++; }
			}
			foreach (var skin in skins) {
				if (!skin || skin.name != "AnakinMerc" || !skin.skinDefParams || !skin.rootObject)
					continue;
				var renderers = skin.rootObject.GetComponentsInChildren<Renderer>(true);
				var body = renderers.FirstOrDefault(r => r.name == "MercMesh");
				var sword = renderers.FirstOrDefault(r => r.name == "MercSwordMesh");
				if (!body || !sword) { Logger.LogError("Anakin renderer repair skipped: expected Mercenary renderers missing."); continue; }
				var p = skin.skinDefParams;
				// Index 0 is taken as the body and index 1 as the sword, so any other layout is
				// skipped rather than bound wrongly.
				if (p.meshReplacements == null || p.meshReplacements.Length != 2 || p.rendererInfos == null || p.rendererInfos.Length != 2) { Logger.LogError("Anakin repair skipped: unexpected skin layout."); continue; }
				for (int i = 0; i < 2; i++) {
					p.meshReplacements[i].renderer = i == 0 ? body : sword;
					p.rendererInfos[i].renderer = i == 0 ? body : sword;
					// The legacy arrays are patched only when they have the same two-entry layout;
					// otherwise they are left untouched.
					if (skin.meshReplacements != null && skin.meshReplacements.Length == 2) skin.meshReplacements[i].renderer = i == 0 ? body : sword;
					if (skin.rendererInfos != null && skin.rendererInfos.Length == 2) skin.rendererInfos[i].renderer = i == 0 ? body : sword;
				}
				// Clearing the cached runtime skin makes the next apply rebuild it from the
				// rebound renderers; without this the stale bindings would keep being used.
				typeof(SkinDef).GetField("_runtimeSkin", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(skin, null);
				Logger.LogInfo("Repaired Anakin body and lightsaber renderer bindings.");
			}
		}
		Logger.LogInfo("Synchronized " + synced + " survivor display skin lists with SkinCatalog. Client-side cosmetics only.");
	}
}
