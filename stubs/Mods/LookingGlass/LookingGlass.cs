// Stand-in for the item-stats mod LookingGlass (not the real mod): a pinged item pushes a pickup
// notification with its stats to the pinging player's master; a Command menu, shown sorted, maps
// the chosen place back to the native option; its stats panel reads a table of named stats; the
// command window's panel shows without its background blur.
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public partial class LookingGlassPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            PickupPickerController.submitChoiceHook = CommandItemCount.CommandItemCountClass.SubmitChoice;
            StatsDisplay.StatsDisplayDefinitions.SetupDefs();
        }
    }
}

namespace LookingGlass.ItemStatsNameSpace
{
    public static partial class ItemStats
    {
        private static void ItemPinged(CharacterMaster pinger, UniquePickup pickup)
        {
            CharacterMasterNotificationQueue.PushPickupNotification(pinger, pickup);
            PutLastNotificationFirst(pinger);
        }

        /// <summary>Moves the newest notification to the front, so the pinged item shows at once.</summary>
        // Kept out of line, so that a patch on it holds for every caller.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void PutLastNotificationFirst(CharacterMaster characterMaster)
        {
            List<UniquePickup> notifications = CharacterMasterNotificationQueue.GetNotificationQueueForMaster(characterMaster).notifications;
            UniquePickup last = notifications[notifications.Count - 1];
            notifications.RemoveAt(notifications.Count - 1);
            notifications.Insert(0, last);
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

namespace LookingGlass.CommandWindowBlur
{
    public static partial class NoWindowBlur
    {
        /// <summary>Detour of the command window's display: shows it, then hides the blur behind its panel.</summary>
        public static void OnDisplayBegin(Action<PickupPickerController> orig, PickupPickerController self)
        {
            orig(self);
            Transform blur = self.panelInstance.gameObject.transform.Find("Blur");
            if (blur) blur.gameObject.SetActive(false);
        }
    }
}

namespace LookingGlass.StatsDisplay
{
    public static partial class StatsDisplayClass
    {
        /// <summary>The stats panel's values by the name its format text uses.</summary>
        public static Dictionary<string, Func<CharacterBody, string>> statDictionary;
    }

    public static partial class StatsDisplayDefinitions
    {
        public static void SetupDefs()
        {
            StatsDisplayClass.statDictionary = new Dictionary<string, Func<CharacterBody, string>>
            {
                ["luck"] = body => Utils.GetLuckFromCachedUserBody(body).ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["crit"] = body => Utils.CalculateChanceWithLuck(body.crit / 100f, Utils.GetLuckFromCachedUserBody(body)) * 100f + "%"
            };
        }
    }
}

namespace LookingGlass
{
    public static partial class Utils
    {
        /// <summary>The chance that a roll of chance p succeeds, rolled 1 + luck times when luck is positive (the best counts) or 1 - luck times when negative (the worst counts).</summary>
        public static float CalculateChanceWithLuck(float baseChance, float luckIn)
        {
            float p = Mathf.Clamp01(baseChance);
            int rolls = (int)Math.Round(Math.Abs(luckIn)) + 1;
            return luckIn >= 0 ? 1f - Mathf.Pow(1f - p, rolls) : Mathf.Pow(p, rolls);
        }

        public static float GetLuckFromCachedUserBody(CharacterBody cachedUserBody) { return cachedUserBody && cachedUserBody.master ? cachedUserBody.master.luck : 0f; }
    }
}
