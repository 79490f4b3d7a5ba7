// Stand-in for the item-stats mod LookingGlass (not the real mod): a pinged item pushes a pickup
// notification with its stats to the pinging player's master; a Command menu, shown sorted, maps
// the chosen place back to the native option.
using BepInEx;
using RoR2;

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public partial class LookingGlassPlugin : BaseUnityPlugin
    {
        void Awake() { PickupPickerController.submitChoiceHook = CommandItemCount.CommandItemCountClass.SubmitChoice; }
    }
}

namespace LookingGlass.ItemStatsNameSpace
{
    public static partial class ItemStats
    {
        private static void ItemPinged(CharacterMaster pinger, UniquePickup pickup)
        {
            CharacterMasterNotificationQueue.PushPickupNotification(pinger, pickup);
        }
    }
}

namespace LookingGlass.CommandItemCount
{
    public partial class CommandItemCountClass
    {
        /// <summary>The menu's shown order: displayOrder[place] is the native option (none: native order).</summary>
        public static int[] displayOrder;

        public static void SubmitChoice(System.Action<PickupPickerController, int> orig, PickupPickerController self, int index)
        {
            orig(self, displayOrder != null && index < displayOrder.Length ? displayOrder[index] : index);
        }
    }
}
