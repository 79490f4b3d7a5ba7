// The game's and the mods' part for 009 SharedRunSupport: each guarded method is called as the game
// or its mod calls it, once with the object it lacks and once whole; each helper returns what
// happened, or the name of the exception that escaped.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Audio;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Experimental.GlobalIllumination;
using UnityEngine.Networking;

namespace Example.Scenarios
{
    public static class Part009
    {

        /// <summary>
        /// Builds a body, adds a master only when asked, and runs the crab behaviour's FixedUpdate
        /// by name. It returns allySummons, so the false case probes a body whose master field was
        /// never set.
        /// </summary>
        public static string CrabUpdate(bool withMaster)
        {
            CharacterBody body = new GameObject("CrabOwner").AddComponent<CharacterBody>();
            // The Inventory goes on the master's own object, not the body, so a body with a master
            // also has an inventory to reach through it.
            if (withMaster) { body.master = new GameObject("Master").AddComponent<CharacterMaster>(); body.master.gameObject.AddComponent<Inventory>(); }
            VoidMegaCrabItemBehavior crab = body.gameObject.AddComponent<VoidMegaCrabItemBehavior>();
            crab.body = body;
            // Calling inside Try means an exception thrown by FixedUpdate is reported instead of
            // ending Run; when nothing escapes, the summons value is what comes back.
            return Mods.Try(() => { Mods.Call(crab, crab.GetType(), "FixedUpdate"); return crab.allySummons; });
        }

        /// <summary>
        /// Sets the presence plugin's Client to a new Discord object or to null, then runs the
        /// battery hook with the game's OnBatteryCharged as orig. The result joins batteriesCharged
        /// with the client's activity field.
        /// </summary>
        public static string BatteryCharged(bool discordRunning)
        {
            Type plugin = Mods.Type("DiscordRichPresence.DiscordRichPresencePlugin");
            object client = discordRunning ? Activator.CreateInstance(Mods.Type("Discord.Discord")) : null;
            // The null target writes a static property, so the value set here is what the hook
            // reads.
            plugin.GetProperty("Client").SetValue(null, client);
            MoonBatteryMissionController battery = new GameObject("MoonBattery").AddComponent<MoonBatteryMissionController>();
            Action<MoonBatteryMissionController> orig = b => b.OnBatteryCharged();
            // With no client, client?. yields null and only the charged count and a trailing space
            // remain; the activity field is read only when a client exists.
            return Mods.Try(() => { Mods.Call(null, Mods.Type("DiscordRichPresence.Hooks.RoR2Hooks"), "MoonBatteryMissionController_OnBatteryCharged", orig, battery); return battery.batteriesCharged + " " + client?.GetType().GetField("activity").GetValue(client); });
        }

        /// <summary>
        /// Takes the running plugin instance from the chainloader by its GUID, sets or clears the
        /// static Client, then calls the instance's Dispose.
        /// </summary>
        public static string DisposeDiscord(bool discordRunning)
        {
            object plugin = Chainloader.PluginInfos["com.cuno.discord"].Instance;
            object client = discordRunning ? Activator.CreateInstance(Mods.Type("Discord.Discord")) : null;
            plugin.GetType().GetProperty("Client").SetValue(null, client);
            // With no client, ?? turns the null into "no client"; otherwise the client's own
            // disposed field shows whether Dispose reached it.
            return Mods.Try(() => { Mods.Call(plugin, plugin.GetType(), "Dispose"); return client?.GetType().GetField("disposed").GetValue(client) ?? "no client"; });
        }

        /// <summary>
        /// Calls ManagedUpdate once on a fresh slot while NetworkServer.active is true, as it would
        /// be on the host, and counts the activations.
        /// </summary>
        public static int KeyItemActivations()
        {
            KeyItemSlot slot = new GameObject("KeyItemSlot").AddComponent<KeyItemSlot>();
            NetworkServer.active = true;
            slot.ManagedUpdate();
            // The flag is set back to false so the host state does not carry into the calls that
            // follow.
            NetworkServer.active = false;
            return slot.activations;
        }

        /// <summary>
        /// Passes color and intensity straight through; Run feeds it a red of -0.2 and an intensity
        /// of -3 to show how out-of-range input comes out.
        /// </summary>
        public static LinearColor Lighting(Color color, float intensity) => LinearColor.Convert(color, intensity);

        public static string BookChanged(bool withAttachment)
        {
            var book = new GameObject("CursedBook").AddComponent<RoR2.Items.CursedBookBodyBehavior>();
            if (withAttachment) book.attachmentStateMachine = book.gameObject.AddComponent<EntityStateMachine>();
            // When there is no attachment, the state machine is never read and the string is
            // returned instead; the object cast gives the conditional's two branches one type.
            return Mods.Try(() => { Mods.Call(book, book.GetType(), "OnInventoryChanged"); return withAttachment ? book.attachmentStateMachine.nextStateIsMain : (object)"no attachment"; });
        }

        /// <summary>The scene exit cleans up after the run ended; returns whether a load still counts as triggered.</summary>
        public static string ExitAfterRun()
        {
            // DestroyImmediate removes the run at once; Destroy would wait for the end of the
            // frame, and the run would still exist when the cleanup below runs.
            if (RoR2.Run.instance) UnityEngine.Object.DestroyImmediate(RoR2.Run.instance.gameObject);
            SceneExitController exit = new GameObject("SceneExit").AddComponent<SceneExitController>();
            return Mods.Try(() => { Mods.Call(exit, exit.GetType(), "CleanupLoadModifiers"); return exit.loadTriggered; });
        }

        /// <summary>
        /// Puts an AudioSource in the pool only when emitterFree, then emits one sound by numeric
        /// id and one by name and joins both results.
        /// </summary>
        public static string Sound(bool emitterFree)
        {
            if (emitterFree) PointSoundManager.pool.Push(new GameObject("Emitter").AddComponent<AudioSource>());
            return Mods.Try(() => PointSoundManager.EmitSoundLocal(5u, Vector3.zero) + " " + PointSoundManager.EmitSoundLocal("Play_moon", Vector3.zero));
        }

        /// <summary>Starstorm's hook runs on a teleporter; returns whether its model extension was added.</summary>
        public static bool SpecialTeleporter(bool fullLayout)
        {
            // A bare teleporter has only the interaction and a holdout zone with its radius
            // indicator; the full layout adds the mesh and effect tree the hook may look up.
            GameObject teleporter = new GameObject("LunarTeleporter");
            TeleporterInteraction interaction = teleporter.AddComponent<TeleporterInteraction>();
            teleporter.AddComponent<HoldoutZoneController>().radiusIndicator = new GameObject("Radius").transform;
            if (fullLayout)
            {
                Transform mesh = Child(teleporter.transform, "TeleporterBaseMesh");
                mesh.gameObject.AddComponent<MeshRenderer>();
                // SurfaceHeight/TeleporterBeacon makes two levels, with the beacon under a new
                // SurfaceHeight node.
                Child(mesh, "TeleporterProngMesh"); Child(mesh, "SurfaceHeight/TeleporterBeacon");
                Transform built = Child(mesh, "BuiltInEffects");
                // Particles are added before lights, so the light paths below reuse nodes this
                // loop created, e.g. ChargedEffect/LightningAlongProngs.
                foreach (string path in particlePaths) Child(built, path).gameObject.AddComponent<ParticleSystem>();
                foreach (string path in lightPaths) Child(built, path).gameObject.AddComponent<Light>();
            }
            // The no-op orig stands in for the game's Awake, so only the hook's own work runs.
            Mods.Call(null, Mods.Type("SS2.TeleporterUpgradeController"), "TeleporterInteractionAwakeAddFieldAcceleratorTeleporter", new Action<TeleporterInteraction>(t => { }), interaction);
            // GetComponent returns a Component; Unity's conversion to bool turns it into true when
            // the extension is present and false when it is absent.
            return teleporter.GetComponent(Mods.Type("SS2.TeleporterUpgradeController"));
        }

        /// <summary>
        /// Paths are relative to BuiltInEffects. A comma, as in "PassiveParticle, Sphere", is part
        /// of the name, because Child splits only on '/'.
        /// </summary>
        static readonly string[] particlePaths = { "PassiveParticle, Sphere", "PassiveParticle, Center", "ChargedEffect/LightningAlongProngs", "IdleToChargingEffect/BetweenProngs/Core", "IdleToChargingEffect/3DDebris", "ChargingEffect/Ring", "ChargingEffect/BetweenProngs/Loop/Core", "ChargingEffect/BetweenProngs/Loop/Beam" };
        static readonly string[] lightPaths = { "ChargedEffect/LightningAlongProngs/ReferencePointLight", "IdleToChargingEffect/BetweenProngs/Point light", "ChargingEffect/BetweenProngs/Loop/Point light" };

        /// <summary>
        /// Walks the path one '/' segment at a time, finding each direct child by name or creating
        /// it, and returns the deepest node. Child(mesh, "SurfaceHeight/TeleporterBeacon") creates
        /// SurfaceHeight under mesh and then TeleporterBeacon under it; a second call finds both.
        /// </summary>
        static Transform Child(Transform root, string path)
        {
            foreach (string name in path.Split('/'))
            {
                Transform next = root.Find(name);
                // !next is Unity's null check, so a missing child is created and parented instead
                // of being dereferenced.
                if (!next) { next = new GameObject(name).transform; next.SetParent(root); }
                root = next;
            }
            return root;
        }

        /// <summary>Applies a skin whose second projectile ghost reference is missing; returns the ghosts applied.</summary>
        public static string ApplySkinWithMissingGhost()
        {
            SkinDef.RuntimeSkin skin = new SkinDef.RuntimeSkin();
            skin.projectileGhostReplacements.Add(new SkinDef.ProjectileGhostReplacement { ghostReference = new AssetOrDirectReference<GameObject> { address = "Ghost.prefab", directRef = new GameObject("Ghost") } });
            // The second replacement is left at its defaults, so it has no ghost reference at all.
            skin.projectileGhostReplacements.Add(new SkinDef.ProjectileGhostReplacement());
            IEnumerator apply = skin.ApplyAsync(new GameObject("mdlSkin"));
            // Stepping the enumerator to its end inside Try catches an exception thrown at any
            // step. The result joins ghostsApplied with the loading addresses, separated by
            // commas.
            return Mods.Try(() => { while (apply.MoveNext()) { } return skin.ghostsApplied + " " + string.Join(",", skin.loadingAddresses); });
        }

        public static string DraconicApply(string skinName)
        {
            object manager = Activator.CreateInstance(Mods.Type("RuneFoxMods.DynamicSkins.DynamicSkinManager"));
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = skinName;
            ((System.Collections.Generic.Dictionary<string, SkinDef>)manager.GetType().GetField("accessorySkins").GetValue(manager))["DraconicSkin"] = skin;
            // The skin is stored under the key "DraconicSkin" whatever its name, so the null and
            // named cases differ only in skin.name; the count of the applied list is returned.
            return Mods.Try(() => { Mods.Call(manager, manager.GetType(), "SkinDefApply", skin); return ((IList)manager.GetType().GetField("applied").GetValue(manager)).Count; });
        }

        public static void Run()
        {
            // Each helper runs first with the object missing and then with it present, so both
            // outcomes appear side by side.
            Console.WriteLine("Void crab without a master: " + CrabUpdate(false) + "; with one: " + CrabUpdate(true));
            Console.WriteLine("Moon battery charged, Discord closed: " + BatteryCharged(false) + "; running: " + BatteryCharged(true));
            Console.WriteLine("Presence disposed, Discord closed: " + DisposeDiscord(false) + "; running: " + DisposeDiscord(true));
            Console.WriteLine("Late key-item slot used on the host: " + KeyItemActivations() + " activation(s)");
            LinearColor light = Lighting(new Color(-0.2f, 0.5f, 1f), -3f);
            Console.WriteLine("Invalid lighting converted: red " + light.red + ", intensity " + light.intensity);
            Console.WriteLine("Cursed book without attachment: " + BookChanged(false) + "; with one: " + BookChanged(true));
            Console.WriteLine("Scene exit after the run ended, load triggered: " + ExitAfterRun());
            Console.WriteLine("Sounds with no free emitter: " + Sound(false) + "; with one: " + Sound(true));
            Console.WriteLine("Starstorm extension on a bare teleporter: " + SpecialTeleporter(false) + "; on a full one: " + SpecialTeleporter(true));
            Console.WriteLine("Skin with a missing projectile ghost: " + ApplySkinWithMissingGhost());
            Console.WriteLine("Draconic accessories for an unnamed skin: " + DraconicApply(null) + "; named: " + DraconicApply("DraconicSkin"));
        }
    }
}
