// The game's and the mod's part for 014 QoLChestSupport: during a run, interactables spawn with a
// mesh (some late, some as broken drones), the scene is scanned, and players use them through the
// QoL chests mod's interaction hook.
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace Example.Scenarios
{
    public static class Part014
    {

        public static PurchaseInteraction Spawn(string name, string token, bool repairable = false)
        {
            if (!RoR2.Run.instance) new GameObject("Run").AddComponent<RoR2.Run>();
            GameObject interactable = new GameObject(name);
            PurchaseInteraction purchase = interactable.AddComponent<PurchaseInteraction>();
            purchase.contextToken = token;
            if (repairable) interactable.AddComponent<SummonMasterBehavior>();
            interactable.AddComponent<Collider>();
            GameObject mesh = new GameObject("mdl" + name);
            mesh.transform.SetParent(interactable.transform);
            mesh.AddComponent<MeshRenderer>();
            return purchase;
        }

        /// <summary>Steps past the next scene scan; returns the object's outline (null when none).</summary>
        public static Highlight Scan(PurchaseInteraction purchase)
        {
            GameHost.Step(200);
            return purchase.GetComponent<Highlight>();
        }

        /// <summary>The category the QoL chests mod's marker holds, or null.</summary>
        public static string MarkedCategory(PurchaseInteraction purchase)
        {
            Component marker = purchase.GetComponent(Mods.Type("Faust.QoLChests.Components.InteractableHighlightCategoryMarker"));
            return marker ? marker.GetType().GetField("Category").GetValue(marker).ToString() : null;
        }

        /// <summary>A player uses the interactable; returns whether the mod marked it used and whether it stays solid.</summary>
        public static (bool used, bool solid) Use(PurchaseInteraction purchase)
        {
            MethodInfo hook = Mods.Type("Faust.QoLChests.Hooks.ShopHooks").GetMethod("PurchaseInteractionOnInteractionBegin");
            hook.Invoke(null, new object[] { new Action<PurchaseInteraction>(p => p.available = false), purchase });
            return (purchase.GetComponent(Mods.Type("Faust.QoLChests.Components.InteractableUsed")), purchase.GetComponent<Collider>().enabled);
        }

        public static void Run()
        {
            PurchaseInteraction chest = Spawn("Chest1(Clone)", "CHEST_CONTEXT");
            Highlight lit = Scan(chest);
            Console.WriteLine("Chest outline: on=" + lit.isOn + ", colour " + lit.CustomColor + ", category " + MarkedCategory(chest));
            PurchaseInteraction drone = Spawn("BrokenDrone1(Clone)", "DRONE_CONTEXT", true);
            Console.WriteLine("Broken drone outline: on=" + Scan(drone).isOn + ", category " + MarkedCategory(drone));
            var used = Use(chest);
            GameHost.Step(20);
            Console.WriteLine("Chest used: marked=" + used.used + ", solid=" + used.solid + ", outline on=" + lit.isOn);
            Console.WriteLine("Hollow chest used: marked=" + Use(Spawn("HollowChest(Clone)", "CHEST_CONTEXT")).used);
            UnityEngine.Object.Destroy(chest.gameObject);
            UnityEngine.Object.Destroy(drone.gameObject);
        }
    }
}
