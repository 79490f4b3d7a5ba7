// The mods' and the game's part for 006, the preloader patcher: each mod that a rule rewrote runs
// the rewritten method as it would in the game; Apply is also run again over a plugins folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using EntityStates.Engi.EngiWeapon;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;

namespace Example.Scenarios
{
    public static class Part006
    {
        static object Get(string type, string field) => Mods.Type(type).GetField(field).GetValue(null);

        /// <summary>Which of the prefab clones (Ultron display, void shell effect, beam) R2API registered for the network.</summary>
        public static bool[] NetworkedClones()
        {
            IList networked = (IList)Get("R2API.PrefabAPI", "networkedPrefabs");
            return new[] { Get("Ultron.Plugin", "display"), Get("vanillaVoid.Items.VoidShell", "effect"), Get("BeamMod.BeamPlugin", "beam") }.Select(networked.Contains).ToArray();
        }

        /// <summary>The game runs the laser hook with its own UpdateLaser as orig; returns the aim the hook set.</summary>
        public static Ray LaserAim(Ray ray)
        {
            Type hooks = Mods.Type("LaserCutterImprovements.LaserHooks");
            Type origType = hooks.GetNestedType("orig_UpdateLaser");
            Delegate orig = Delegate.CreateDelegate(origType, typeof(EngiLaserCutter).GetMethod("UpdateLaser"));
            EngiLaserCutter cutter = new EngiLaserCutter();
            Mods.Call(null, "LaserCutterImprovements.LaserHooks", "EngiLaserCutter_UpdateLaser", orig, cutter, new InputBankTest.AimRayInfo { ray = ray });
            return cutter.aim;
        }

        /// <summary>The operator mod hides a model; returns whether the model is still shown.</summary>
        public static bool HiddenModelVisible()
        {
            CharacterModel model = new GameObject("mdlOperator").AddComponent<CharacterModel>();
            Mods.Call(null, "OperatorMod.OperatorPlugin", "Hide", model);
            UnityEngine.Object.Destroy(model.gameObject);
            return model.visible;
        }

        /// <summary>The purchase delay the faster-interactables plugin set, and whether its type still has an Update message.</summary>
        public static (float delay, bool hasUpdate) PurchaseDelay()
        {
            Type plugin = Mods.Type("BalancedFasterInteractables.Plugin");
            Component instance = (Component)BepInEx.Bootstrap.Chainloader.PluginInfos["com.stand-in.BalancedFasterInteractables"].Instance;
            MonoBehaviour delay = (MonoBehaviour)plugin.GetField("delay").GetValue(instance);
            return ((float)delay.GetType().GetField("delay").GetValue(delay), delay.GetType().GetMethod("Update") != null);
        }

        public static string TrackFor(SceneDef scene) => (string)Mods.Call(null, "MusicMod.MusicPlugin", "TrackFor", scene);

        /// <summary>How many drop calls ItemQualities' hook finds in a body that calls `method` on `owner`.</summary>
        public static int QualityDropSites(string owner, string method)
        {
            ModuleDefinition module = ModuleDefinition.CreateModule("Body", ModuleKind.Dll);
            MethodReference call = new MethodReference(method, module.TypeSystem.Void, new TypeReference("", owner, module, module.TypeSystem.CoreLibrary));
            return (int)Mods.Call(null, "ItemQualities.Equipments.PassiveHealing", "Surprise_DropTempItemServer", new List<Instruction> { Instruction.Create(OpCodes.Ldarg_0), Instruction.Create(OpCodes.Call, call) });
        }

        /// <summary>Runs the patcher's Apply over `plugins` with the shipped rules; returns what it logged.</summary>
        public static List<string> Apply(string plugins)
        {
            int before = BepInEx.Logging.Logger.History.Count;
            Mods.Call(null, "Patcher", "Apply", Path.Combine(Paths.PatcherPluginPath, "Patcher"), plugins);
            return BepInEx.Logging.Logger.History.Skip(before).Select(e => e.Data.ToString()).ToList();
        }

        public static void Run()
        {
            Console.WriteLine("Networked clones (display, shell effect, beam): " + string.Join(", ", NetworkedClones()));
            Console.WriteLine("Laser aim after the hook: " + LaserAim(new Ray(Vector3.zero, Vector3.forward)).origin);
            Console.WriteLine("Operator model visible after hiding: " + HiddenModelVisible());
            Console.WriteLine("Purchase delay scaled: " + PurchaseDelay());
            Console.WriteLine("Music track with no scene: " + TrackFor(null));
            Console.WriteLine("ItemQualities finds the junk drone drop: " + QualityDropSites("JunkDroneRandomItems", "SpawnJunkDrop"));
            Console.WriteLine("Patcher run again over the plugins: " + Apply(Paths.PluginPath).Count + " message(s)");
        }
    }
}
