// Stand-in for the mod CommandQueue (not the real mod): a queue of wanted pickups per item tier,
// the hook the game calls when a Command menu opens (it shows the menu), and the queue icons.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;

namespace CommandQueue
{
    [BepInPlugin("com.kuberoot.commandqueue", "CommandQueue", "1.0.0")]
    public partial class CommandQueue : BaseUnityPlugin
    {
        public static GameObject commandUIPrefab;

        void Awake() { commandUIPrefab = new GameObject("CommandPickerPanel"); }

        public static void HandleCommandDisplayBegin(Action<PickupPickerController> orig, PickupPickerController self) { orig(self); }
    }

    public static partial class QueueDisplay
    {
        /// <summary>Shows the icon of a queued pickup in its slot.</summary>
        public static void SetIcon(UnityEngine.UI.Image image, PickupIndex pickup)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickup);
            image.sprite = def.iconSprite;
        }
    }

    public static partial class QueueManager
    {
        private static readonly Dictionary<ItemTier, List<PickupIndex>> queues = new Dictionary<ItemTier, List<PickupIndex>>();

        public static void Enqueue(ItemTier tier, PickupIndex pickup)
        {
            if (!queues.TryGetValue(tier, out List<PickupIndex> queue)) queues[tier] = queue = new List<PickupIndex>();
            queue.Add(pickup);
        }

        public static IEnumerable<(ItemTier, PickupIndex)> PeekAll() { return queues.Where(q => q.Value.Count > 0).Select(q => (q.Key, q.Value[0])).ToList(); }

        public static PickupIndex Peek(ItemTier tier) { return queues.TryGetValue(tier, out List<PickupIndex> queue) && queue.Count > 0 ? queue[0] : PickupIndex.none; }

        public static PickupIndex Pop(ItemTier tier)
        {
            PickupIndex head = Peek(tier);
            if (head != PickupIndex.none) queues[tier].RemoveAt(0);
            return head;
        }
    }
}
