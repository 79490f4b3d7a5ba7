// The game's and the mods' part for 008 CommandQueueSelectionGuard: the catalogs load, a player
// queues an item in the command queue, and a Command menu opens through the queue's display hook
// while LookingGlass shows the menu sorted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace Example.Scenarios
{
    public static class Part008
    {

        /// <summary>Registers items 0..3 with their pickups (once) and lets the audit run.</summary>
        public static void LoadCatalogs()
        {
            if (PickupCatalog.availability.available) return;
            for (int i = 0; i < 4; i++)
            {
                ItemDef item = ScriptableObject.CreateInstance<ItemDef>();
                PickupCatalog.Register(new PickupDef { internalName = "Item" + i, itemIndex = ItemCatalog.Register(item) });
            }
            PickupCatalog.availability.MakeAvailable();
            ItemCatalog.availability.MakeAvailable();
            GameHost.Step(1);
        }

        /// <summary>Queues pickup `queued` and opens a Command menu of `options` (LookingGlass showing it
        /// reversed); returns the pickups chosen, how often the manual menu opened and the queue's head after.</summary>
        public static (List<PickupIndex> chosen, int menus, PickupIndex head) OpenCommandMenu(int[] options, bool[] available, int queued, bool queuePrefab = true)
        {
            LoadCatalogs();
            while ((PickupIndex)Mods.Call(null, "CommandQueue.QueueManager", "Pop", ItemTier.Tier1) != PickupIndex.none) { }
            Mods.Call(null, "CommandQueue.QueueManager", "Enqueue", ItemTier.Tier1, new PickupIndex(queued));
            Mods.Type("LookingGlass.CommandItemCount.CommandItemCountClass").GetField("displayOrder").SetValue(null, Enumerable.Range(0, options.Length).Reverse().ToArray());
            GameObject menu = new GameObject("CommandCube");
            PickupPickerController picker = menu.AddComponent<PickupPickerController>();
            picker.panelPrefab = queuePrefab ? (GameObject)Mods.Type("CommandQueue.CommandQueue").GetField("commandUIPrefab").GetValue(null) : new GameObject("OtherPanel");
            picker.options = options.Select((p, i) => new PickupPickerController.Option { pickup = new UniquePickup(new PickupIndex(p)), available = available[i] }).ToArray();
            Mods.Call(null, "CommandQueue.CommandQueue", "HandleCommandDisplayBegin", new Action<PickupPickerController>(p => p.OnDisplayBegin()), picker);
            GameHost.Step(2);
            UnityEngine.Object.Destroy(menu);
            return (picker.chosen, picker.menusOpened, (PickupIndex)Mods.Call(null, "CommandQueue.QueueManager", "Peek", ItemTier.Tier1));
        }

        public static void Run()
        {
            var picked = OpenCommandMenu(new[] { 1, 2, 3 }, new[] { true, true, true }, 3);
            Console.WriteLine("Queued item 3 of 1,2,3: chosen " + string.Join(",", picked.chosen.Select(p => p.value)) + ", menus " + picked.menus + ", queue head " + picked.head.value);
            var manual = OpenCommandMenu(new[] { 1, 3 }, new[] { true, true }, 2);
            Console.WriteLine("Queued item 2 of 1,3: chosen " + manual.chosen.Count + ", menus " + manual.menus + ", queue head " + manual.head.value);
        }
    }
}
