// The game's part for 012 SkinCompatibility: survivors are registered and both catalogs become
// available, as the game's catalog init does; the plugin's Start coroutine then syncs display
// skins and rebinds the AnakinMerc skin. The coroutine runs once a process, so the outcome is kept.
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace Example.Scenarios
{
    public static class Part012
    {
        /// <summary>
        /// Holds the four display controllers the checks read, the catalog array for body 120, the
        /// good and bad AnakinMerc skins, the good skin's two renderers, the two runtime-skin flags
        /// and the plugin's log lines.
        /// </summary>
        public sealed class Outcome
        {
            public ModelSkinController stale, matching, inactive, unset;
            public SkinDef[] catalog;
            public SkinDef anakin, badLayout;
            public Renderer body, sword;
            public bool runtimeSkinCleared, badLayoutKept;
            public string[] log;
        }

        /// <summary>
        /// Stays null until the first SyncOnce, then holds that call's result for every later call.
        /// </summary>
        private static Outcome outcome;

        /// <summary>
        /// Creates a named object whose CharacterBody carries the index; (BodyIndex)120 gives an
        /// object named "Body120".
        /// </summary>
        private static GameObject Body(BodyIndex index)
        {
            GameObject body = new GameObject("Body" + (int)index);
            body.AddComponent<CharacterBody>().bodyIndex = index;
            return body;
        }

        /// <summary>
        /// Builds an AnakinMerc skin whose root mdlMerc has a body mesh and an inactive sword mesh.
        /// The params arrays get `slots` empty entries, while the skin's own arrays always have
        /// two; SyncOnce passes 2 for the good layout and 3 for the bad.
        /// </summary>
        private static SkinDef Anakin(int slots, out Renderer body, out Renderer sword)
        {
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "AnakinMerc";
            skin.rootObject = new GameObject("mdlMerc");
            body = new GameObject("MercMesh").AddComponent<Renderer>();
            sword = new GameObject("MercSwordMesh").AddComponent<Renderer>();
            body.transform.SetParent(skin.rootObject.transform);
            sword.transform.SetParent(skin.rootObject.transform);
            sword.gameObject.SetActive(false);
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.meshReplacements = new SkinDef.MeshReplacement[slots];
            skin.skinDefParams.rendererInfos = new CharacterModel.RendererInfo[slots];
            skin.meshReplacements = new SkinDef.MeshReplacement[2];
            skin.rendererInfos = new CharacterModel.RendererInfo[2];
            // _runtimeSkin is private, so it is set by reflection; giving it a value here lets
            // SyncOnce tell later whether it was cleared.
            typeof(SkinDef).GetField("_runtimeSkin", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(skin, new SkinDef.RuntimeSkin());
            return skin;
        }

        /// <summary>Registers a survivor whose display prefab has a stale, an inactive and a list-less controller,
        /// one already matching, one with no display prefab, and AnakinMerc skins of a good and a
        /// bad layout; then makes the catalogs available and steps frames.</summary>
        public static Outcome SyncOnce()
        {
            // Later calls return the cached result and do not register survivors or skins a second
            // time.
            if (outcome != null) return outcome;
            Outcome o = new Outcome();
            // Marks the log position so only the entries written during this setup are collected
            // at the end.
            int logStart = BepInEx.Logging.Logger.History.Count;
            o.anakin = Anakin(2, out o.body, out o.sword);
            o.badLayout = Anakin(3, out _, out _);
            // Body 120 gets a blank skin plus AnakinMerc, body 121 gets one blank skin, and body
            // 122 gets only the bad layout.
            o.catalog = new[] { ScriptableObject.CreateInstance<SkinDef>(), o.anakin };
            SkinCatalog.SetBodySkinDefs((BodyIndex)120, o.catalog);
            SkinCatalog.SetBodySkinDefs((BodyIndex)121, new[] { ScriptableObject.CreateInstance<SkinDef>() });
            SkinCatalog.SetBodySkinDefs((BodyIndex)122, new[] { o.badLayout });

            SurvivorDef merc = ScriptableObject.CreateInstance<SurvivorDef>();
            merc.bodyPrefab = Body((BodyIndex)120);
            merc.displayPrefab = new GameObject("MercDisplay");
            o.stale = merc.displayPrefab.AddComponent<ModelSkinController>();
            // An empty array that differs from body 120's catalog makes this controller the stale
            // one.
            o.stale.skins = new SkinDef[0];
            GameObject hidden = new GameObject("mdlHidden");
            hidden.transform.SetParent(merc.displayPrefab.transform);
            hidden.SetActive(false);
            o.inactive = hidden.AddComponent<ModelSkinController>();
            // This controller sits on an inactive child and lists only the blank skin, one of the
            // catalog's two.
            o.inactive.skins = new[] { o.catalog[0] };
            GameObject unset = new GameObject("mdlUnset");
            unset.transform.SetParent(merc.displayPrefab.transform);
            // Its skins are never assigned.
            o.unset = unset.AddComponent<ModelSkinController>();
            SurvivorCatalog.Register(merc);

            SurvivorDef matching = ScriptableObject.CreateInstance<SurvivorDef>();
            matching.bodyPrefab = Body((BodyIndex)121);
            matching.displayPrefab = new GameObject("MatchingDisplay");
            o.matching = matching.displayPrefab.AddComponent<ModelSkinController>();
            // This controller already holds the catalog's own array for body 121.
            o.matching.skins = SkinCatalog.GetBodySkinDefs((BodyIndex)121);
            SurvivorCatalog.Register(matching);

            SurvivorDef noDisplay = ScriptableObject.CreateInstance<SurvivorDef>();
            // Body 121 again, but with no display prefab at all.
            noDisplay.bodyPrefab = Body((BodyIndex)121);
            SurvivorCatalog.Register(noDisplay);

            SurvivorDef bad = ScriptableObject.CreateInstance<SurvivorDef>();
            bad.bodyPrefab = Body((BodyIndex)122);
            bad.displayPrefab = new GameObject("BadDisplay");
            bad.displayPrefab.AddComponent<ModelSkinController>().skins = new[] { o.badLayout };
            SurvivorCatalog.Register(bad);

            // Both catalogs become available before any frames are stepped, and three frames run
            // before the results are read.
            SkinCatalog.availability.MakeAvailable();
            SurvivorCatalog.availability.MakeAvailable();
            GameHost.Step(3);
            FieldInfo runtimeSkin = typeof(SkinDef).GetField("_runtimeSkin", BindingFlags.Instance | BindingFlags.NonPublic);
            o.runtimeSkinCleared = runtimeSkin.GetValue(o.anakin) == null;
            // The bad layout counts as kept only if its runtime skin is still set and none of its
            // three mesh slots got a renderer.
            o.badLayoutKept = runtimeSkin.GetValue(o.badLayout) != null && o.badLayout.skinDefParams.meshReplacements.All(m => m.renderer == null);
            // Keeps only the entries logged after logStart whose source is named "Client Side Skin
            // Compatibility".
            o.log = BepInEx.Logging.Logger.History.Skip(logStart).Where(e => e.Source.SourceName == "Client Side Skin Compatibility").Select(e => e.Data.ToString()).ToArray();
            return outcome = o;
        }

        public static void Run()
        {
            Outcome o = SyncOnce();
            // Array == compares references, so each controller must hold o.catalog itself, not a
            // copy with the same skins.
            Console.WriteLine("Display skins synced: " + (o.stale.skins == o.catalog && o.inactive.skins == o.catalog && o.unset.skins == o.catalog));
            SkinDefParams p = o.anakin.skinDefParams;
            // Slot 0 of the params' meshes must point at the body renderer, and slot 1 of the
            // renderer infos and of the skin's own meshes at the sword; the runtime skin must also
            // have been cleared.
            Console.WriteLine("AnakinMerc rebound: " + (p.meshReplacements[0].renderer == o.body && p.rendererInfos[1].renderer == o.sword
                && o.anakin.meshReplacements[1].renderer == o.sword && o.runtimeSkinCleared));
        }
    }
}
