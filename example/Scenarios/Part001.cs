// The game's and the mods' part for 001 CombinedRuntimeSupport: each patched add-on method is
// called as its mod calls it (Thiccify, MSU, LookingGlass, Starstorm2) or as the lobby does
// (mannequin preview), and what it did is returned.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Orbs;
using RoR2.SurvivorMannequins;
using UnityEngine;

namespace Example.Scenarios
{
    /// <summary>
    /// Each scenario builds the smallest set of objects the mod method reads, calls that method by
    /// reflection on the loaded mod, turns the outcome into a value and destroys what it built.
    /// Some scenarios restore the mod state they change, and one measures it as a difference.
    /// </summary>
    public static class Part001
    {

        /// <summary>Thiccify widens a body's model; returns "widened", "unchanged", "no mesh" or the exception's name.</summary>
        public static string MakeThicc(bool huntress, bool hasMesh, bool hasScarf, bool removeScarf)
        {
            // The body's ModelLocator points at a child model. That model holds the optional
            // armature, the optional scarf and the mesh object, so the mod finds them under it.
            GameObject bodyObject = new GameObject("Body");
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            GameObject model = new GameObject("mdlBody");
            model.transform.SetParent(bodyObject.transform);
            bodyObject.AddComponent<ModelLocator>().modelTransform = model.transform;
            if (huntress) new GameObject("HuntressArmature").transform.SetParent(model.transform);
            if (hasScarf) new GameObject("HuntressScarfMesh").transform.SetParent(model.transform);
            GameObject meshObject = new GameObject(huntress ? "HuntressMesh" : "BodyMesh");
            meshObject.transform.SetParent(model.transform);
            // Two vertices spanning x from -1 to 1 give bounds 2 wide, so the result is "widened"
            // only if the call grows that width past 2.1.
            Mesh mesh = hasMesh ? new Mesh { vertices = new[] { new Vector3(-1, 0, 0), new Vector3(1, 2, 0) } } : null;
            meshObject.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
            // The indexer throws KeyNotFoundException, outside the try, when Thiccify is not
            // loaded.
            object mod = Chainloader.PluginInfos["com.Lodington.Thiccify"].Instance;
            // The mod's removeScarfAndSkirt setting is saved, overridden for this call and
            // restored in finally, so later calls see the original value.
            FieldInfo option = mod.GetType().GetField("removeScarfAndSkirt");
            object was = option.GetValue(mod);
            option.SetValue(mod, removeScarf);
            // The finally also destroys the body when the call throws.
            try
            {
                // Mods.Call rethrows the target's own exception, so the catch reports its real
                // type name.
                Mods.Call(mod, "Thiccify.ThiccMod", "MakeThicc", body);
                // The missing mesh is checked first because no bounds can be read from null.
                return mesh == null ? "no mesh" : mesh.bounds.size.x > 2.1f ? "widened" : "unchanged";
            }
            catch (Exception e) { return e.GetType().Name; }
            finally { option.SetValue(mod, was); UnityEngine.Object.DestroyImmediate(bodyObject); }
        }

        /// <summary>MSU drops a pickup display's custom model; returns the helpers on the display afterwards
        /// and whether the custom model was destroyed.</summary>
        public static (int helpers, bool modelDestroyed) DestroyDisplayModel(bool withHelper)
        {
            // The custom model is a separate root object, not a child of the display.
            GameObject display = new GameObject("PickupDisplay"), custom = new GameObject("CustomTierModel");
            Type helperType = Mods.Type("MSU.ItemTierPickupDisplayHelper");
            // With a helper, its customModel field points at the custom model; without one, the
            // display has no helper component at all.
            if (withHelper) helperType.GetField("customModel").SetValue(display.AddComponent(helperType), custom);
            Mods.Call(null, "MSU.ItemTierModule", "DestroyCustomModel", display);
            // A frame passes before the results are read, so a UnityEngine.Object.Destroy issued
            // by the call has taken effect.
            EngineLoop.Step();
            // Unity's bool conversion is false for a destroyed object, so !custom becomes true
            // once the model is gone.
            var result = (display.GetComponents(helperType).Length, !custom);
            UnityEngine.Object.DestroyImmediate(display); UnityEngine.Object.DestroyImmediate(custom);
            return result;
        }

        /// <summary>LookingGlass handles an item ping by a master; returns the notifications that master got.</summary>
        public static int PingItem(bool localPinger)
        {
            GameObject masterObject = new GameObject("PlayerMaster");
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            // Only a local pinger is registered as a local user, and it is removed again straight
            // after the call.
            LocalUser user = localPinger ? LocalUserManager.AddLocalUser(master) : null;
            Mods.Call(null, "LookingGlass.ItemStatsNameSpace.ItemStats", "ItemPinged", master, new UniquePickup());
            if (user != null) LocalUserManager.RemoveLocalUser(user);
            // A master that received no notification may have no queue component, and that counts
            // as zero.
            CharacterMasterNotificationQueue queue = master.GetComponent<CharacterMasterNotificationQueue>();
            int count = queue == null ? 0 : queue.notifications.Count;
            UnityEngine.Object.DestroyImmediate(masterObject);
            return count;
        }

        /// <summary>Starstorm2 updates a health bar for an inventory holding 3 Birthright Chimeras; returns the segments shown.</summary>
        public static int HealthBarSegments(bool registered, bool withInventory)
        {
            ItemDef item = ScriptableObject.CreateInstance<ItemDef>();
            // An unregistered item carries ItemIndex.None, and GiveItem below also receives that
            // index.
            item.itemIndex = registered ? (ItemIndex)40 : ItemIndex.None;
            // The helper reads this static itemDef, so it checks the item made here. The field is
            // not reset afterwards.
            Mods.Type("SS2.Items.BirthrightChimeraHelper").GetField("itemDef").SetValue(null, item);
            GameObject holder = new GameObject("Inventory");
            // Without an inventory the helper receives null, and GiveItem is skipped.
            Inventory inventory = withInventory ? holder.AddComponent<Inventory>() : null;
            inventory?.GiveItem(item.itemIndex, 3);
            Mods.Call(null, "SS2.Items.BirthrightChimeraHelper", "HealthBarOnUpdateBarInfos", inventory);
            UnityEngine.Object.DestroyImmediate(holder);
            // barSegments is static, so it still holds the call's result after the holder is
            // destroyed.
            return (int)Mods.Type("SS2.Items.BirthrightChimeraHelper").GetField("barSegments").GetValue(null);
        }

        /// <summary>A lightning orb arrives with Erratic Gadget held; returns the orb's strikes and the gadget's extra strikes.</summary>
        public static (int strikes, int extra) StrikeOrb(bool targetAlive)
        {
            GameObject enemy = new GameObject("Enemy");
            // The orb targets a HurtBox on the enemy. In the dead case the enemy is destroyed
            // before arrival, leaving the orb pointing at a destroyed object.
            SimpleLightningStrikeOrb orb = new SimpleLightningStrikeOrb { target = enemy.AddComponent<HurtBox>() };
            if (!targetAlive) UnityEngine.Object.DestroyImmediate(enemy);
            object gadget = Activator.CreateInstance(Mods.Type("SS2.Items.ErraticGadget"));
            // The hook receives a delegate that runs the orb's own OnArrival, followed by the orb
            // itself.
            Mods.Call(gadget, "SS2.Items.ErraticGadget", "SimpleLightningStrikeOrb_OnArrival", new Action<SimpleLightningStrikeOrb>(o => o.OnArrival()), orb);
            UnityEngine.Object.DestroyImmediate(enemy);
            // extraStrikes belongs to this gadget instance, so only the strikes it queued are
            // counted.
            return (orb.strikes, ((System.Collections.IList)gadget.GetType().GetField("extraStrikes").GetValue(gadget)).Count);
        }

        /// <summary>Starstorm2 resets the difficulties Ethereal raised (1 -> 3); a lost entry may come first.
        /// Returns the registered difficulty's scaling afterwards, or the exception's name.</summary>
        public static string ResetDifficulties(bool withLostEntry)
        {
            Type ethereal = Mods.Type("SS2.EtherealDifficulty");
            // difficulties and originalScaling are parallel static lists: each position pairs a
            // difficulty with the scaling to restore.
            var defs = (System.Collections.Generic.List<DifficultyDef>)ethereal.GetField("difficulties").GetValue(null);
            var scaling = (System.Collections.Generic.List<float>)ethereal.GetField("originalScaling").GetValue(null);
            DifficultyDef def = new DifficultyDef { scalingValue = 3f };
            // The lost entry is a null difficulty with scaling 2, placed before def. A reset that
            // gets past it restores def from 3 to 1 and returns "1"; otherwise the exception's
            // name is returned.
            if (withLostEntry) { defs.Add(null); scaling.Add(2f); }
            defs.Add(def); scaling.Add(1f);
            // InvariantCulture keeps the number's text the same on any locale, and finally empties
            // both lists for the next call.
            try { Mods.Call(null, "SS2.EtherealDifficulty", "ResetAll"); return def.scalingValue.ToString(System.Globalization.CultureInfo.InvariantCulture); }
            catch (Exception e) { return e.GetType().Name; }
            finally { defs.Clear(); scaling.Clear(); }
        }

        /// <summary>MSU adds its interactables to a director pool; returns how many categories got them.</summary>
        public static int AddInteractables(bool withPool, bool withCategories)
        {
            // addedTo persists across calls, so the result is only the growth during this call.
            var added = (System.Collections.Generic.List<string>)Mods.Type("MSU.InteractableModule").GetField("addedTo").GetValue(null);
            int before = added.Count;
            DccsPool pool = withPool ? ScriptableObject.CreateInstance<DccsPool>() : null;
            // The pool is named and has either no category array (null) or a single Standard
            // category.
            if (pool != null) { pool.name = "dpTest"; pool.poolCategories = withCategories ? new[] { new DccsPool.Category { name = "Standard" } } : null; }
            Mods.Call(null, "MSU.InteractableModule", "AddCustomInteractables", pool);
            return added.Count - before;
        }

        /// <summary>The lobby shows a slot's loadout on its mannequin; returns what the mannequin shows, or "" if nothing.</summary>
        public static string ApplyMannequin(bool survivorReady, bool loadoutReady)
        {
            GameObject slot = new GameObject("MannequinSlot");
            SurvivorMannequinSlotController controller = slot.AddComponent<SurvivorMannequinSlotController>();
            // Each readiness flag fills one controller field; a field that is not ready stays
            // unset.
            if (survivorReady) { SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>(); survivor.cachedName = "Commando"; controller.currentSurvivorDef = survivor; }
            if (loadoutReady) controller.currentLoadout = new Loadout { name = "default" };
            // The private method is invoked directly. An exception from it returns the exception's
            // type name, and finally destroys the slot in every case.
            try { typeof(SurvivorMannequinSlotController).GetMethod("ApplyLoadoutToMannequinInstance", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(controller, null); }
            catch (TargetInvocationException e) { return e.InnerException.GetType().Name; }
            finally { UnityEngine.Object.DestroyImmediate(slot); }
            // shown is a plain field, read after the slot is destroyed; null becomes the empty
            // string.
            return controller.shown ?? "";
        }

        /// <summary>
        /// Each line sets an edge case beside the normal case. For the display and orb scenarios,
        /// only one member of each result tuple is printed per case.
        /// </summary>
        public static void Run()
        {
            Console.WriteLine("Thiccify body without a mesh: " + MakeThicc(false, false, false, false) + "; with a mesh: " + MakeThicc(false, true, false, false));
            Console.WriteLine("Thiccify Huntress without her scarf (scarf removal on): " + MakeThicc(true, true, false, true) + "; with it: " + MakeThicc(true, true, true, true));
            Console.WriteLine("MSU display cleanup without a helper: helpers=" + DestroyDisplayModel(false).helpers + "; with one: model destroyed=" + DestroyDisplayModel(true).modelDestroyed);
            Console.WriteLine("LookingGlass ping notifications: remote pinger=" + PingItem(false) + ", local pinger=" + PingItem(true));
            Console.WriteLine("Starstorm Chimera bar segments: unregistered item=" + HealthBarSegments(false, true) + ", registered=" + HealthBarSegments(true, true));
            Console.WriteLine("Starstorm Erratic Gadget extra strikes: dead target=" + StrikeOrb(false).extra + ", live target=" + StrikeOrb(true).extra);
            Console.WriteLine("Starstorm Ethereal reset with a lost entry: scaling=" + ResetDifficulties(true));
            Console.WriteLine("MSU interactables: pool without categories=" + AddInteractables(true, false) + ", with one=" + AddInteractables(true, true));
            Console.WriteLine("Mannequin preview without a loadout: '" + ApplyMannequin(true, false) + "'; ready: '" + ApplyMannequin(true, true) + "'");
        }
    }
}
