// The minimap's part for 004 MiniMapDlcSupport: a stage with a pressure plate and a broken drone
// loads, the minimap resets and scans it, and then updates its icons each frame.
using System;
using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;

namespace Example.Scenarios
{
    public static class Part004
    {
        static BaseUnityPlugin Minimap => Chainloader.PluginInfos["MiniMap"].Instance;

        /// <summary>Turns the minimap's markers for these kinds on (its config does this at start).</summary>
        public static void EnableKinds(params string[] kinds)
        {
            ConfigFile settings = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, "MiniMap.kinds.cfg"), true);
            Type kindType = Mods.Type("MiniMapLibrary.InteractableKind"), settingType = Mods.Type("MiniMapLibrary.InteractableSetting"), configType = Mods.Type("MiniMapLibrary.InteractableConfig");
            foreach (string kind in kinds)
            {
                object config = Activator.CreateInstance(configType), setting = Activator.CreateInstance(settingType);
                configType.GetField("Enabled").SetValue(config, settings.Bind(kind, "Enabled", true, ""));
                configType.GetField("IconPath").SetValue(config, settings.Bind(kind, "IconPath", "Textures/MiscIcons/texMysteryIcon", ""));
                settingType.GetField("Config").SetValue(setting, config);
                Mods.Type("MiniMapLibrary.Settings").GetMethod("Register").Invoke(null, new[] { Enum.Parse(kindType, kind), setting });
            }
        }

        /// <summary>Resets and scans the stage; returns each tracked marker as "wrapper:object:active".</summary>
        public static string[] ScanStage()
        {
            EnableKinds("PressurePlate", "DroneRepair");
            Minimap.GetType().GetMethod("Reset").Invoke(Minimap, null);
            GameHost.Step(400);
            Minimap.GetType().GetMethod("ScanScene").Invoke(Minimap, null);
            GameHost.Step(1);
            IList tracked = (IList)Minimap.GetType().GetField("TrackedObjects", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Minimap);
            return tracked.Cast<object>().Select(o => o.GetType().Name + ":" + ((GameObject)o.GetType().GetProperty("gameObject").GetValue(o)).name + ":" + o.GetType().GetProperty("Active").GetValue(o)).ToArray();
        }

        public static (GameObject plate, GameObject drone) SpawnStage()
        {
            GameObject plate = new GameObject("PressurePlate");
            plate.AddComponent<PressurePlateController>();
            GameObject drone = new GameObject("BrokenDrone1(Clone)");
            drone.AddComponent<PurchaseInteraction>().contextToken = "DRONE1_CONTEXT";
            drone.AddComponent<SummonMasterBehavior>();
            return (plate, drone);
        }

        public static void Run()
        {
            var stage = SpawnStage();
            Console.WriteLine("Minimap markers: " + string.Join(", ", ScanStage()));
            UnityEngine.Object.Destroy(stage.plate);
            UnityEngine.Object.Destroy(stage.drone);
        }
    }
}
