// The game's and the mods' part for 013 MapIconResources: the minimap asks for an icon the legacy
// resources lack, projectiles, frozen states, earth elites, the lobby, the void raid ramps, the
// director, chip animators, trades and the storm text run as the game or mod runs them. Assets are
// registered in the Addressables stand-in only, as in a game that moved them there.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using KinematicCharacterController;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Example.Scenarios
{
    public static class Part013
    {

        /// <summary>
        /// Registers the shrine texture under its Addressables key first, so the lookup below can
        /// find it there; the plugin is then taken from BepInEx's loaded-plugin table by the key
        /// "MiniMap", and its public SpriteManager field's GetOrCache is called with the legacy
        /// path.
        /// </summary>
        public static Sprite MinimapIcon(string path)
        {
            Addressables.Register("RoR2/Base/Common/MiscIcons/texShrineIconOutlined.png", new Texture2D(4, 4) { name = "texShrineIconOutlined" });
            object minimap = Chainloader.PluginInfos["MiniMap"].Instance;
            object sprites = minimap.GetType().GetField("SpriteManager").GetValue(minimap);
            // The cast lets a null result through, which is why Run reads the name with "?.".
            return (Sprite)Mods.Call(sprites, sprites.GetType(), "GetOrCache", path);
        }

        public static string Boomerang(bool withGhost)
        {
            GameObject projectile = new GameObject("Boomerang");
            ProjectileController controller = projectile.AddComponent<ProjectileController>();
            // Only the ghost case gives the controller a ghost, so the returned text is either the
            // ghost's local scale or "no ghost".
            if (withGhost) controller.ghost = new GameObject("BoomerangGhost").AddComponent<ProjectileGhostController>();
            BoomerangProjectile boomerang = projectile.AddComponent<BoomerangProjectile>();
            // The charge is set before Start is called, so Start runs with a charge of 2.
            boomerang.charge = 2f;
            return Mods.Try(() => { Mods.Call(boomerang, boomerang.GetType(), "Start"); return withGhost ? controller.ghost.transform.localScale.ToString() : "no ghost"; });
        }

        public static Material FrozenOverlay()
        {
            // The frozen overlay material must be registered before SetState below, because the
            // state is entered there and its overlay is then read back.
            Addressables.Register("RoR2/Base/Common/VFX/Ice/matIsFrozen.mat", new Material { name = "matIsFrozen" });
            EntityStates.FrozenState frozen = new EntityStates.FrozenState();
            new GameObject("FrozenBody").AddComponent<EntityStateMachine>().SetState(frozen);
            return frozen.overlay;
        }

        public static GameObject EarthAttachment()
        {
            GameObject prefab = new GameObject("AffixEarthBodyAttachment");
            prefab.AddComponent<NetworkedBodyAttachment>();
            // The attachment prefab carries a NetworkedBodyAttachment and exists only under this
            // Addressables key.
            Addressables.Register("RoR2/DLC1/Elites/EliteEarth/AffixEarthBodyAttachment.prefab", prefab);
            AffixEarthBehavior earth = new GameObject("EarthElite").AddComponent<AffixEarthBehavior>();
            // Start is called by reflection on a bare elite object; the method returns whatever
            // attachment it set, or null.
            Mods.Call(earth, earth.GetType(), "Start");
            return earth.attachment;
        }

        public static GameObject LobbyButtonPrefab()
        {
            Addressables.Register("RoR2/Base/UI/Loadout/LoadoutButton.prefab", new GameObject("LoadoutButton"));
            Component grid = new GameObject("LoadoutGrid").AddComponent(Mods.Type("ScrollableLobbyUI.LoadoutSkillGridController"));
            Mods.Call(grid, grid.GetType(), "MakeButtonPrefab");
            // The button prefab is read back from the controller's public buttonPrefab field after
            // MakeButtonPrefab has run.
            return (GameObject)grid.GetType().GetField("buttonPrefab").GetValue(grid);
        }

        public static BaseMoverController VoidRamp(string scene, string name)
        {
            // The object's scene name is set so the same setup can be tried in "voidraid" and in
            // "moon"; Run prints "none" when the mover controller comes back null.
            GameObject ramp = new GameObject(name) { scene = new UnityEngine.Scene { name = scene } };
            ramp.AddComponent<BobObject>().bobDistance = Vector3.up;
            ramp.AddComponent<Rigidbody>();
            return ramp.AddComponent<PhysicsMover>().MoverController;
        }

        public static string AddInteractable(bool withSelection)
        {
            // Without a selection, null is passed to AddCustomInteractable for the "Chests"
            // category.
            DirectorCardCategorySelection selection = withSelection ? ScriptableObject.CreateInstance<DirectorCardCategorySelection>() : null;
            return Mods.Try(() => Mods.Call(null, Mods.Type("MSU.InteractableModule"), "AddCustomInteractable", "Chests", selection));
        }

        /// <summary>Destroys a chip animator whose chips have a missing entry, or that has no chips.</summary>
        public static string DestroyChips(bool withChips)
        {
            RoR2.SolusWeb.ChipAnimator animator = new GameObject("ChipAnimator").AddComponent<RoR2.SolusWeb.ChipAnimator>();
            // With chips, the array ends in a null entry; without, the array itself is null.
            animator.chips = withChips ? new[] { new GameObject("Chip").transform, null } : null;
            return Mods.Try(() => { Mods.Call(animator, animator.GetType(), "OnDestroy"); return "done"; });
        }

        public static PickupIndex[] TradeOffers(params int[] pool)
        {
            object trade = Activator.CreateInstance(Mods.Type("SS2.TradeDef"));
            // Each int becomes a PickupIndex, so Run's pool 1, -1, 2 holds two real indices and
            // one -1 entry.
            trade.GetType().GetField("pool").SetValue(trade, pool.Select(p => new PickupIndex(p)).ToArray());
            // Asks for as many unique pickups as the pool has entries (3 for Run's pool), with a
            // fixed seed of 1 so the output repeats across runs.
            return (PickupIndex[])Mods.Call(trade, trade.GetType(), "GenerateUniquePickups", pool.Length, new Xoroshiro128Plus(1));
        }

        public static string StormText(bool storming)
        {
            Type storm = Mods.Type("SS2.Components.StormController");
            object controller = storming ? new GameObject("Storm").AddComponent(storm) : null;
            // The storm level of 2 is set only on a real controller; the no-storm case has nothing
            // to set it on.
            if (storming) storm.GetField("stormLevel").SetValue(controller, 2);
            // The static instance is always overwritten, so the no-storm call clears any
            // controller left by an earlier call.
            storm.GetField("instance").SetValue(null, controller);
            object tracker = Activator.CreateInstance(storm.GetNestedType("StormObjectiveTracker"));
            // The text is quoted so that an empty string still shows in the output.
            return Mods.Try(() => "\"" + Mods.Call(tracker, tracker.GetType(), "GenerateString") + "\"");
        }

        public static void Run()
        {
            Console.WriteLine("Minimap shrine icon: " + MinimapIcon("Textures/MiscIcons/texShrineIconOutlined")?.name);
            Console.WriteLine("Boomerang without a ghost: " + Boomerang(false) + "; with one, ghost scale " + Boomerang(true));
            Console.WriteLine("Frozen overlay: " + FrozenOverlay()?.name);
            Console.WriteLine("Earth elite attachment: " + EarthAttachment()?.name);
            Console.WriteLine("Lobby loadout button prefab: " + LobbyButtonPrefab()?.name);
            // The first ramp is named as in the void raid scene and placed there; the second is
            // placed in "moon", to compare the mover controller in both cases.
            Console.WriteLine("Void raid ramp mover: " + VoidRamp("voidraid", "mdlGTLRampLeft (1)")?.GetType().Name + "; elsewhere: " + (VoidRamp("moon", "mdlGTLRampLeft") == null ? "none" : "set"));
            Console.WriteLine("Interactable added to a stage without categories: " + AddInteractable(true) + "; without a selection: " + AddInteractable(false));
            Console.WriteLine("Chip animator with a missing chip: " + DestroyChips(true) + "; with no chips: " + DestroyChips(false));
            // Prints each offered pickup's raw index value, comma-separated.
            Console.WriteLine("Trade offers from 1, none, 2: " + string.Join(",", TradeOffers(1, -1, 2).Select(p => p.value)));
            Console.WriteLine("Storm text with no storm: " + StormText(false) + "; storming: " + StormText(true));
        }
    }
}
