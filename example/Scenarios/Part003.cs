// The command queue's part for 003 QueueIconSupport: it shows a pickup's icon in one of its queue
// slots (through QueueIconSupport once 006 has patched it); the asset system completes icon loads now (held icons) or later (loaded ones).
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace Example.Scenarios
{
    public static class Part003
    {
        /// <summary>The command queue shows the pickup in a slot; 006's command-icons rule makes it call
        /// QueueIconSupport.SetPickupIcon.</summary>
        public static void SetPickupIcon(Image image, PickupDef pickup)
        {
            PickupIndex index = pickup.pickupIndex != PickupIndex.none ? pickup.pickupIndex : PickupCatalog.Register(pickup);
            Type display = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("CommandQueue.QueueDisplay", false)).First(t => t != null);
            try { display.GetMethod("SetIcon").Invoke(null, new object[] { image, index }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static Image MakeSlot() { return new GameObject("QueueSlot").AddComponent<Image>(); }
        public static PickupDef HeldIcon(string name) { return new PickupDef { iconSprite = new Sprite { name = name } }; }

        /// <summary>A slot asks for a loaded icon, then for a held one; the first load finishes last.
        /// Returns what the slot shows.</summary>
        public static (Sprite sprite, bool enabled) StaleLoad()
        {
            Image slot = MakeSlot();
            PickupDef loaded = new PickupDef(), held = HeldIcon("HeldIcon");
            SetPickupIcon(slot, loaded);
            SetPickupIcon(slot, held);
            loaded.iconRequests[0].Complete(new Sprite { name = "LateIcon" });
            UnityEngine.Object.DestroyImmediate(slot.gameObject);
            return (slot.sprite, slot.enabled);
        }

        public static void Run()
        {
            Image slot = MakeSlot();
            SetPickupIcon(slot, HeldIcon("SyringeIcon"));
            Console.WriteLine("Queue slot icon: " + slot.sprite.name + ", shown=" + slot.enabled);
            var stale = StaleLoad();
            Console.WriteLine("Queue slot after a stale load finished: " + stale.sprite.name + ", shown=" + stale.enabled);
            UnityEngine.Object.DestroyImmediate(slot.gameObject);
        }
    }
}
