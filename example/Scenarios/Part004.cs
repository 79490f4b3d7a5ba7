// The minimap's part for 004 MiniMapDlcSupport: a stage with two pressure plates (one pressed), a
// broken drone, a void cradle, a chest and a shrine whose ping shows its own icon loads; a user has
// given shrines an icon of their own in the minimap's config; the minimap resets and scans the
// stage, and then updates its icons each frame.
using System;
using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace Example.Scenarios
{
    public static class Part004
    {
        static BaseUnityPlugin Minimap => Chainloader.PluginInfos["MiniMap"].Instance;

        /// <summary>Resets and scans the stage, then lets the minimap draw a frame.</summary>
        public static void ScanStage()
        {
            Minimap.GetType().GetMethod("Reset").Invoke(Minimap, null);
            GameHost.Step(400);
            Minimap.GetType().GetMethod("ScanScene").Invoke(Minimap, null);
            GameHost.Step(1);
        }

        /// <summary>The minimap's marker of an object: its wrapper's type name and its map icon's image; no wrapper when untracked.</summary>
        public static (string wrapper, Image image) Marker(GameObject obj)
        {
            IList tracked = (IList)Minimap.GetType().GetField("TrackedObjects", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Minimap);
            object item = tracked.Cast<object>().FirstOrDefault(o => (GameObject)o.GetType().GetProperty("gameObject").GetValue(o) == obj);
            RectTransform icon = (RectTransform)item?.GetType().GetProperty("MinimapTransform").GetValue(item);
            return (item?.GetType().Name, icon ? icon.GetComponent<Image>() : null);
        }

        public static (GameObject root, GameObject plate, GameObject pressed, GameObject drone, GameObject cradle, GameObject chest, GameObject shrine) SpawnStage()
        {
            Transform root = new GameObject("Stage004").transform;
            GameObject plate = new GameObject("PressurePlate");
            plate.AddComponent<PressurePlateController>();
            GameObject pressed = new GameObject("PressurePlate (pressed)");
            typeof(PressurePlateController).GetField("switchDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(pressed.AddComponent<PressurePlateController>(), true);
            GameObject drone = new GameObject("BrokenDrone1(Clone)");
            drone.AddComponent<PurchaseInteraction>().contextToken = "DRONE1_CONTEXT";
            drone.AddComponent<SummonMasterBehavior>();
            GameObject cradle = new GameObject("VoidChest(Clone)");
            cradle.AddComponent<GenericInteraction>().contextToken = "VOID_CHEST_CONTEXT";
            GameObject chest = new GameObject("Chest1(Clone)");
            chest.AddComponent<PurchaseInteraction>().contextToken = "CHEST1_CONTEXT";
            GameObject shrine = new GameObject("ShrineChance(Clone)");
            shrine.AddComponent<PurchaseInteraction>().contextToken = "SHRINE_CHANCE_CONTEXT";
            shrine.AddComponent<PingInfoProvider>().pingIconOverride = new Sprite { name = "texShrineChancePing" };
            foreach (GameObject obj in new[] { plate, pressed, drone, cradle, chest, shrine }) obj.transform.SetParent(root);
            return (root.gameObject, plate, pressed, drone, cradle, chest, shrine);
        }

        static string Describe((string wrapper, Image image) marker)
        {
            Sprite sprite = marker.image.sprite;
            string shown = sprite == null ? "none" : sprite.name != "" ? sprite.name : "drawn " + sprite.rect.width + "x" + sprite.rect.height;
            return marker.wrapper + ", sprite " + shown + ", colour " + marker.image.color + ", size " + marker.image.rectTransform.sizeDelta;
        }

        public static void Run()
        {
            LegacyResourcesAPI.Register("Textures/MiscIcons/texMysteryIcon", new Sprite { name = "texMysteryIcon" });
            LegacyResourcesAPI.Register("Textures/MiscIcons/texShrineIcon", new Sprite { name = "texShrineIcon" });
            ((ConfigEntry<string>)Minimap.Config["Shrine", "IconPath"]).Value = "Textures/MiscIcons/texShrineIcon";
            var stage = SpawnStage();
            ScanStage();
            foreach (GameObject obj in new[] { stage.plate, stage.pressed, stage.drone, stage.cradle, stage.chest, stage.shrine })
                Console.WriteLine("Minimap marker of " + obj.name + ": " + Describe(Marker(obj)));
            UnityEngine.Object.Destroy(stage.root);
        }
    }
}
