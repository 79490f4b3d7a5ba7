// Stand-in for the item-stats mod LookingGlass (not the real mod): a pinged item pushes a pickup
// notification with its stats to the pinging player's master.
using BepInEx;
using RoR2;

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public partial class LookingGlassPlugin : BaseUnityPlugin { }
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
