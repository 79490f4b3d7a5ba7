// The game's and the mods' part for 015 RunVisualSupport: each guarded method is called as the game
// or its mod calls it, once with the object it lacks and once whole; each helper returns what
// happened, or the name of the exception that escaped.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.Drone.DroneWeapon;
using EntityStates.Totem;
using RoR2;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.UI;
using RoR2.UI.LogBook;
using UnityEngine;
using UnityEngine.Networking;

namespace Example.Scenarios
{
    public static class Part015
    {
        /// <summary>How many lines of the log so far begin with the text.</summary>
        public static int Logged(string start)
        {
            lock (BepInEx.Logging.Logger.History) return BepInEx.Logging.Logger.History.Count(e => e.Data.ToString().StartsWith(start, StringComparison.Ordinal));
        }

        private static GameObject Child(string name, GameObject parent)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        /// <summary>LookingGlass shows the command window, with or without its panel; returns the menus opened and whether the blur shows.</summary>
        public static string CommandWindow(bool withPanel)
        {
            PickupPickerController picker = new GameObject("CommandPicker").AddComponent<PickupPickerController>();
            GameObject blur = Child("Blur", new GameObject("CommandPanel"));
            if (withPanel) picker.panelInstance = blur.transform.parent.gameObject.AddComponent<PickupPickerPanel>();
            Action<PickupPickerController> orig = p => p.OnDisplayBegin();
            return Mods.Try(() => { Mods.Call(null, "LookingGlass.CommandWindowBlur.NoWindowBlur", "OnDisplayBegin", orig, picker); return picker.menusOpened + " blur=" + blur.activeSelf; });
        }

        /// <summary>LookingGlass puts a master's newest notification first; returns the queue's pickups in order.</summary>
        public static string NewestNotificationFirst(params int[] pickups)
        {
            CharacterMaster master = new GameObject("Master").AddComponent<CharacterMaster>();
            foreach (int pickup in pickups) CharacterMasterNotificationQueue.PushPickupNotification(master, new UniquePickup { pickupIndex = new PickupIndex(pickup) });
            if (pickups.Length == 0) master.gameObject.AddComponent<CharacterMasterNotificationQueue>();
            return Mods.Try(() =>
            {
                Mods.Call(null, "LookingGlass.ItemStatsNameSpace.ItemStats", "PutLastNotificationFirst", master);
                return string.Join(",", CharacterMasterNotificationQueue.GetNotificationQueueForMaster(master).notifications.Select(n => n.pickupIndex.value));
            });
        }

        /// <summary>The log book asks a monster entry's status, and a survivor entry's for a viewer.</summary>
        public static string LogBookStatus(bool withBody, bool withViewer)
        {
            GameObject bodyPrefab = new GameObject("LogBookToolbotBody");
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDefFromBody(bodyPrefab);
            if (!survivor) { survivor = ScriptableObject.CreateInstance<SurvivorDef>(); survivor.bodyPrefab = bodyPrefab; SurvivorCatalog.Register(survivor); }
            UserProfile viewer = withViewer ? new UserProfile() : null;
            viewer?.unlockedSurvivors.Add(survivor);
            Entry entry = new Entry { extraData = withBody ? new GameObject("LogBookToolbotBody(Clone)").AddComponent<CharacterBody>() : null };
            return Mods.Try(() => LogBookController.GetMonsterStatus(entry)) + " " + Mods.Try(() => LogBookController.GetSurvivorStatus(entry, viewer));
        }

        /// <summary>A character lands in its main state for a frame; returns its landings and what its animator played and was told.</summary>
        public static string CharacterLands(bool withAnimator, bool solusMine = false)
        {
            GameObject body = new GameObject("LandingBody");
            Animator animator = withAnimator ? Child("mdlLanding", body).AddComponent<Animator>() : null;
            animator?.layers.AddRange(new[] { "Body", "Impact" });
            BaseCharacterMain main = solusMine ? new EntityStates.SolusMine.SolusMineMain() : new BaseCharacterMain();
            main.isGrounded = true;
            body.AddComponent<EntityStateMachine>().SetState(main);
            EngineLoop.Step();
            UnityEngine.Object.Destroy(body);
            return main.landings + (animator ? " " + animator.playing[1] + " grounded=" + animator.parameters["isGrounded"] : "");
        }

        /// <summary>A state plays an animation on a named layer; returns what played on which layer.</summary>
        public static string PlayOnLayer(string layer)
        {
            Animator animator = new GameObject("mdlPlayer").AddComponent<Animator>();
            animator.layers.Add("Gesture");
            foreach (object state in new object[] { "FireArrow", 7 })
                typeof(EntityState).GetMethod("PlayAnimationOnAnimator", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(Animator), typeof(string), state.GetType() }, null).Invoke(null, new[] { animator, layer, state });
            return string.Join(",", animator.playing.Select(p => p.Key + ":" + p.Value)) + " updated=" + animator.updatedTime;
        }

        /// <summary>A drone command aims at a chest, or a body's hurtbox, through its entity locator (first hit starts inside a collider); returns the target found.</summary>
        public static string DroneTarget(bool entityLive, bool colliderLive, bool hurtBox = false)
        {
            DroneCommandReceiver receiver = new GameObject("DroneCommander").AddComponent<DroneCommandReceiver>();
            GameObject chest = new GameObject("Chest1");
            chest.AddComponent<ChestBehavior>();
            Collider collider = new GameObject("ChestCollider").AddComponent<Collider>();
            collider.gameObject.AddComponent<EntityLocator>().entity = chest;
            if (hurtBox) collider.gameObject.AddComponent<HurtBox>();
            if (!entityLive) UnityEngine.Object.DestroyImmediate(chest);
            Collider inside = new GameObject("Inside").AddComponent<Collider>();
            receiver.aimHits = new[] { new RaycastHit { distance = 0f, collider = inside }, new RaycastHit { distance = 4f, collider = colliderLive ? collider : null } };
            return Mods.Try(() => { receiver.DoTargetInfoSearch(); return (receiver.targetObject ? receiver.targetObject.name : "none") + " chest=" + receiver.targetIsChest; });
        }

        /// <summary>A DreamDemon projectile grows to level 1; returns its renderer's tint and which growth objects show.</summary>
        public static string DreamDemonGrows(bool rendererLive, bool objectLive)
        {
            DreamDemonProjectileController projectile = new GameObject("DreamDemonProjectile").AddComponent<DreamDemonProjectileController>();
            Renderer renderer = Child("Orb", projectile.gameObject).AddComponent<MeshRenderer>();
            GameObject first = Child("Growth0", projectile.gameObject), second = Child("Growth1", projectile.gameObject);
            first.SetActive(false); second.SetActive(false);
            projectile.colorRenderers = new[] { rendererLive ? renderer : null };
            projectile.growthColors = new[] { Color.white, Color.red };
            projectile.growthThresholds = new[] { new DreamDemonProjectileController.GrowthThresholdInfo { objects = new[] { objectLive ? first : null } },
                new DreamDemonProjectileController.GrowthThresholdInfo { objects = new[] { second } } };
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            return Mods.Try(() => { projectile.SetGrowthLevel(1); renderer.GetPropertyBlock(block); return block.GetColor("_TintColor").r + " " + first.activeSelf + " " + second.activeSelf; });
        }

        /// <summary>A skin applies to a model that has, or lacks, one of the parts it switches on; returns the objects left active.</summary>
        public static string SkinActivations(bool partPresent)
        {
            GameObject model = new GameObject("mdlSkinned");
            Child("Cape", model).SetActive(false);
            if (partPresent) Child("Hood", model).SetActive(false);
            SkinDef.RuntimeSkin skin = new SkinDef.RuntimeSkin();
            skin.gameObjectActivationTemplates.Add(new SkinDef.RuntimeSkin.GameObjectActivationTemplate { path = "Hood", shouldActivate = true });
            skin.gameObjectActivationTemplates.Add(new SkinDef.RuntimeSkin.GameObjectActivationTemplate { path = "Cape", shouldActivate = true });
            System.Collections.IEnumerator apply = skin.ApplyAsync(model);
            return Mods.Try(() => { while (apply.MoveNext()) { } return string.Join(",", skin.activeObjects.Select(o => o.name)); });
        }

        /// <summary>SeerPing names a ping: a seer station leading to a known stage, one not yet set, or nothing.</summary>
        public static string SeerPingName(string target, int sceneIndex)
        {
            SceneDef scene = ScriptableObject.CreateInstance<SceneDef>();
            scene.cachedName = "village";
            SceneCatalog.Register(scene);
            GameObject pinged = target == null ? null : new GameObject(target);
            if (pinged && target.Contains("SeerStation")) pinged.AddComponent<SeerStationController>().NetworktargetSceneDefIndex = sceneIndex < 0 ? sceneIndex : scene.sceneDefIndex;
            return Mods.Try(() => PingIndicator.GetPingName(pinged));
        }

        /// <summary>The ping icon for an object by name, with an optional parent; the icon's art name or none.</summary>
        public static string PingIcon(string name, string parent = null)
        {
            GameObject target = parent == null ? new GameObject(name) : Child(name, new GameObject(parent));
            Sprite icon = PingIndicator.GetInteractableIcon(target);
            return icon ? icon.name : "none";
        }

        /// <summary>The icon mod's table, after its Start: the art each trial key maps to.</summary>
        public static string TrialIcons()
        {
            var table = (System.Collections.IDictionary)Mods.Type("PingIconsOverhaul.PingIconsOverhaul").GetField("INTERACTABLES").GetValue(null);
            return string.Join(",", new[] { "TrialCategoryChestDamage", "TrialCategoryChest2Damage", "LockboxTrial" }.Select(k => table.Contains(k) ? table[k].GetType().GetField("texName").GetValue(table[k]) : "none"));
        }

        /// <summary>The particle warning is logged while a flat-mesh emitter and a solid one play; returns whether each shape stays enabled.</summary>
        public static string ZeroAreaParticles()
        {
            Mesh flat = new Mesh { name = "FlatMesh", vertices = new[] { Vector3.zero, Vector3.right, new Vector3(2f, 0f, 0f) }, triangles = new[] { 0, 1, 2 } };
            Mesh solid = new Mesh { name = "SolidMesh", vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
            ParticleSystem[] systems = new[] { flat, solid }.Select(mesh =>
            {
                ParticleSystem system = new GameObject("Sparks" + mesh.name).AddComponent<ParticleSystem>();
                ParticleSystem.ShapeModule shape = system.shape;
                shape.shapeType = ParticleSystemShapeType.Mesh; shape.meshShapeType = ParticleSystemMeshShapeType.Triangle; shape.mesh = mesh;
                return system;
            }).ToArray();
            EngineLoop.Step(301, 1f / 60f);
            Debug.LogWarning("Particle System is trying to spawn on a mesh with zero surface area");
            EngineLoop.Step();
            foreach (ParticleSystem system in systems) UnityEngine.Object.Destroy(system.gameObject);
            return string.Join(" ", systems.Select(s => s.shape.enabled));
        }

        /// <summary>The Meridian event resets the colossus head: with no head machine, one being destroyed, or a live one.</summary>
        public static string HeadReset(bool withMachine, bool destroying)
        {
            MeridianEventTriggerInteraction trigger = new GameObject("MeridianEvent").AddComponent<MeridianEventTriggerInteraction>();
            EntityStateMachine head = withMachine ? new GameObject("ColossusHead").AddComponent<EntityStateMachine>() : null;
            if (head) { head.SetState(new EntityState()); head.destroying = destroying; }
            typeof(MeridianEventTriggerInteraction).GetField("colossusHeadStateMachine", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(trigger, head);
            return Mods.Try(() => { trigger.ResetPMHeadState(); return head ? head.nextStateIsMain.ToString() : "no head"; });
        }

        /// <summary>A "new" marker refreshes with or without its prefab, once unviewed and once viewed; returns the marker children.</summary>
        public static string NewMarker(bool withPrefab)
        {
            ViewableTag tag = new GameObject("ItemIcon").AddComponent<ViewableTag>();
            tag.tagPrefab = withPrefab ? new GameObject("NewTag") : null;
            return Mods.Try(() => { tag.Refresh(); int shown = tag.transform.childCount; tag.viewed = true; tag.Refresh(); EngineLoop.Step(); return shown + "," + tag.transform.childCount; });
        }

        /// <summary>A totem's sacrifice holds its tether to the allies given, then completes; returns where the tether ends and whether the state moved on.</summary>
        public static string Sacrifice(int allies)
        {
            GameObject totem = new GameObject("Totem");
            totem.AddComponent<EntityStateMachine>();
            GameObject ally = new GameObject("Ally");
            ally.transform.position = new Vector3(3f, 0f, 0f);
            GameObject prefab = new GameObject("TetherEffect");
            SacrificeSuccess sacrifice = new SacrificeSuccess { tetherRootTransform = totem.transform, tetherEffectPrefab = prefab, alliesToRapture = Enumerable.Repeat(ally, allies).ToArray() };
            totem.GetComponent<EntityStateMachine>().SetState(sacrifice);
            sacrifice.tetherEffectEndTransform = Child("End", prefab).transform;
            return Mods.Try(() =>
            {
                sacrifice.FixedUpdate(); sacrifice.age = sacrifice.duration; sacrifice.FixedUpdate();
                return sacrifice.tetherEffectEndTransform.position.x + " " + totem.GetComponent<EntityStateMachine>().nextStateIsMain;
            });
        }

        /// <summary>A drone ball is shot for 10 damage, with or without its explosion; returns its stored damage, radius and fuse.</summary>
        public static string DroneBallShot(bool withExplosion)
        {
            DroneBallShootableController ball = new GameObject("DroneBall").AddComponent<DroneBallShootableController>();
            ball.impactExplosion = withExplosion ? ball.gameObject.AddComponent<ProjectileImpactExplosion>() : null;
            return Mods.Try(() => { ball.OnTakeDamageServer(10f); return ball.storedDamage + (withExplosion ? " " + ball.impactExplosion.blastRadius + " " + ball.impactExplosion.lifetime : ""); });
        }

        /// <summary>A path is asked from a node index cached on an older, larger graph (with or without its position) to the last node.</summary>
        public static string PathFromCachedNode(int cachedIndex, bool withPosition)
        {
            NodeGraph graph = ScriptableObject.CreateInstance<NodeGraph>();
            graph.nodes = new[] { new NodeGraph.Node { position = Vector3.zero }, new NodeGraph.Node { position = new Vector3(5f, 0f, 0f) }, new NodeGraph.Node { position = new Vector3(9f, 0f, 0f) } };
            NodeGraph.PathRequestPosition start = new NodeGraph.NodeIndex(cachedIndex);
            if (withPosition) start.position = new Vector3(4f, 0f, 0f);
            List<Vector3> path = new List<Vector3>();
            return Mods.Try(() => graph.ComputePath(start, new NodeGraph.NodeIndex(2), path) + " " + string.Join(",", path.Select(p => p.x)));
        }

        /// <summary>The host's recharge drone starts its beam with a networked or a local-only charge visual; returns the visual's network id.</summary>
        public static string RechargeBeamStarts(bool networkedVisual)
        {
            GameObject drone = new GameObject("RechargeDrone");
            drone.AddComponent<EntityStateMachine>();
            GameObject charge = new GameObject("HealCharge");
            if (networkedVisual) charge.AddComponent<NetworkIdentity>();
            RechargeBeam beam = new RechargeBeam { healChargePrefab = charge };
            bool wasActive = NetworkServer.active;
            NetworkServer.active = true;
            string result = Mods.Try(() => { drone.GetComponent<EntityStateMachine>().SetState(beam); NetworkIdentity id = beam.healChargeInstanceServer.GetComponent<NetworkIdentity>(); return id ? "netId>0=" + (id.netId > 0) : "local"; });
            NetworkServer.active = wasActive;
            return result;
        }

        /// <summary>A shield hurtbox is tested as blocking a hit on a body behind it, with or without the hit's collider.</summary>
        public static string ShieldBlocks(bool hitCollider)
        {
            HurtBox shield = new GameObject("Shield").AddComponent<HurtBox>();
            shield.collider = shield.gameObject.AddComponent<Collider>();
            shield.transform.position = new Vector3(1f, 0f, 0f);
            HurtBox body = new GameObject("Body").AddComponent<HurtBox>();
            body.collider = hitCollider ? body.gameObject.AddComponent<Collider>() : null;
            body.transform.position = new Vector3(5f, 0f, 0f);
            var args = new HurtBox.HurtBoxAttackHitProcessorArgs { hitHurtBox = body, origin = Vector3.zero };
            return Mods.Try(() => HurtBox.SimpleColliderBlockFilter(args, shield, true, false));
        }

        /// <summary>LookingGlass's stats table asks the conditional proc text for a body with the given items and luck.</summary>
        public static string ProcStats(float luck, params ItemDef[] items)
        {
            CharacterMaster master = new GameObject("StatsMaster").AddComponent<CharacterMaster>();
            master.luck = luck;
            Inventory inventory = master.gameObject.AddComponent<Inventory>();
            foreach (ItemDef item in items) inventory.GiveItem(item.itemIndex);
            CharacterBody body = new GameObject("StatsBody").AddComponent<CharacterBody>();
            body.master = master;
            body.bleedChance = 10f;
            var stats = (Dictionary<string, Func<CharacterBody, string>>)Mods.Type("LookingGlass.StatsDisplay.StatsDisplayClass").GetField("statDictionary").GetValue(null);
            return stats["conditionalProcs"](body);
        }

        /// <summary>A run plays frames on a scene of the given type with a minimap scan each, then ends; returns the report lines logged.</summary>
        public static int PerformanceReport(SceneType sceneType)
        {
            int before = Logged("Performance ");
            SceneDef scene = ScriptableObject.CreateInstance<SceneDef>();
            scene.sceneType = sceneType;
            SceneCatalog.OnSceneLoaded(scene);
            GameObject run = new GameObject("Run");
            run.AddComponent<Run>();
            object minimap = UnityEngine.Object.FindObjectOfType(Mods.Type("MiniMapMod.MiniMapPlugin"));
            for (int i = 0; i < 5; i++) { Mods.Call(minimap, minimap.GetType(), "ScanScene"); EngineLoop.Step(); }
            UnityEngine.Object.DestroyImmediate(run);
            return Logged("Performance ") - before;
        }

        public static void Run()
        {
            Console.WriteLine("Command window without a panel: " + CommandWindow(false) + "; with one: " + CommandWindow(true));
            Console.WriteLine("Newest notification first, empty queue: " + NewestNotificationFirst() + "; queue 1,2,3: " + NewestNotificationFirst(1, 2, 3));
            Console.WriteLine("Log book entry without a body: " + LogBookStatus(false, true) + "; without a viewer: " + LogBookStatus(true, false) + "; whole: " + LogBookStatus(true, true));
            Console.WriteLine("Landing without an animator: " + CharacterLands(false) + "; with one: " + CharacterLands(true));
            Console.WriteLine("Animation on an absent layer: " + PlayOnLayer("Impact") + "; on a present one: " + PlayOnLayer("Gesture"));
            Console.WriteLine("Drone aims at a chest whose entity is gone: " + DroneTarget(false, true) + "; whose collider is gone: " + DroneTarget(true, false) + "; a hurtbox whose body is gone: " + DroneTarget(false, true, true) + "; whole: " + DroneTarget(true, true));
            Console.WriteLine("DreamDemon growth without its renderer and object: " + DreamDemonGrows(false, false) + "; whole: " + DreamDemonGrows(true, true));
            Console.WriteLine("Skin on a model without its hood: " + SkinActivations(false) + "; with its cape: " + SkinActivations(true));
            Console.WriteLine("SeerPing name for nothing: " + SeerPingName(null, 0) + "; an unset station: " + SeerPingName("SeerStation(Clone)", -1) + "; a set one: " + SeerPingName("SeerStation(Clone)", 0));
            Console.WriteLine("Ping icons: Chest1 (Clone)=" + PingIcon("Chest1 (Clone)") + ", Chest10=" + PingIcon("Chest10") + ", lid of Lockbox=" + PingIcon("Lid", "Lockbox") + "; trial keys: " + TrialIcons());
            Console.WriteLine("Zero-area particle warning, flat and solid emitters enabled: " + ZeroAreaParticles());
            Console.WriteLine("Meridian head reset without a machine: " + HeadReset(false, false) + "; while destroying: " + HeadReset(true, true) + "; live: " + HeadReset(true, false));
            Console.WriteLine("New marker without a prefab: " + NewMarker(false) + "; with one: " + NewMarker(true));
            Console.WriteLine("Sacrifice without allies: " + Sacrifice(0) + "; with one: " + Sacrifice(1));
            Console.WriteLine("Drone ball shot without its explosion: " + DroneBallShot(false) + "; with it: " + DroneBallShot(true));
            Console.WriteLine("Path from stale node 7 with a position: " + PathFromCachedNode(7, true) + "; without: " + PathFromCachedNode(7, false) + "; from node 1: " + PathFromCachedNode(1, false));
            Console.WriteLine("Recharge beam with a local-only visual: " + RechargeBeamStarts(false) + "; networked: " + RechargeBeamStarts(true));
            Console.WriteLine("Shield blocks a hit without a collider: " + ShieldBlocks(false) + "; with one: " + ShieldBlocks(true));
            Console.WriteLine("Proc stats for 10% bleed and a missile launcher, luck 1: " + ProcStats(1f, RoR2Content.Items.Missile).Replace("\n", " | "));
            Console.WriteLine("Performance report lines after a stage run: " + PerformanceReport(SceneType.Stage));
        }
    }
}
