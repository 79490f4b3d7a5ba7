// The game's part for 011 ClientFPS: the language's font loads, a HUD with its camera is shown,
// frames run in real time, and the player presses the counter's toggle key.
using System;
using System.Diagnostics;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace Example.Scenarios
{
    public static class Part011
    {
        static BaseUnityPlugin Plugin => Chainloader.PluginInfos["LocalMods.ClientFPS"].Instance;

        /// <summary>Runs frames for about a second with a HUD on screen; returns the counter's text,
        /// its canvas and the HUD camera.</summary>
        public static (string text, Canvas canvas, Camera camera) ShowCounter()
        {
            if (!HGTextMeshProUGUI.defaultLanguageFont) HGTextMeshProUGUI.defaultLanguageFont = new TMP_FontAsset();
            GameObject hudObject = new GameObject("HUDSimple");
            Camera camera = new GameObject("UICamera").AddComponent<Camera>();
            hudObject.AddComponent<Canvas>().worldCamera = camera;
            hudObject.AddComponent<HUD>().canvas = hudObject.GetComponent<Canvas>();
            for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 1.1;) { GameHost.Step(1); Thread.Sleep(15); }
            TextMeshProUGUI text = (TextMeshProUGUI)Plugin.GetType().GetField("text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Plugin);
            UnityEngine.Object.Destroy(hudObject);
            GameHost.Step(1);
            return (text.text, text.transform.parent.GetComponent<Canvas>(), camera);
        }

        /// <summary>Presses the toggle key for one frame; returns the Enabled setting after it.</summary>
        public static bool PressToggle(KeyCode key)
        {
            Input.Press(key);
            GameHost.Step(1);
            Input.Release(key);
            return ((ConfigEntry<bool>)Plugin.Config[new ConfigDefinition("Display", "Enabled")]).Value;
        }

        public static void Run()
        {
            var shown = ShowCounter();
            Console.WriteLine("FPS counter: " + shown.text.Replace("\n", " / ") + "; drawn by the HUD camera: " + (shown.canvas.worldCamera == shown.camera));
            Console.WriteLine("F9 pressed, counter enabled: " + PressToggle(KeyCode.F9));
            Console.WriteLine("F9 pressed again, counter enabled: " + PressToggle(KeyCode.F9));
        }
    }
}
