// The game's part for 011 ClientFPS: the language's font loads, a HUD with its camera is shown,
// frames run in real time with the upscaler presenting frames, the player switches the upscaler's
// frame generation off, and presses the counter's toggle key.
using System;
using System.Diagnostics;
using System.Reflection;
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
        static TextMeshProUGUI Text => (TextMeshProUGUI)Plugin.GetType().GetField("text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin);
        static FieldInfo Api(string field) => Mods.Type("RiskOfRainUpscaling.NativeApi").GetField(field);

        /// <summary>Steps frames in real time until the counter draws again; returns the frames
        /// stepped and the seconds they took.</summary>
        static (int frames, double seconds) UntilRefresh()
        {
            if (!HGTextMeshProUGUI.defaultLanguageFont) HGTextMeshProUGUI.defaultLanguageFont = new TMP_FontAsset();
            // Each refresh draws a newly built label, so a new string marks it even when it reads the same.
            string before = Text?.text;
            Stopwatch clock = Stopwatch.StartNew();
            int frames = 0;
            do { Thread.Sleep(15); GameHost.Step(1); frames++; } while (Text == null || ReferenceEquals(Text.text, before));
            return (frames, clock.Elapsed.TotalSeconds);
        }

        /// <summary>Shows a HUD over one refresh window; returns the counter's text, its canvas, the
        /// HUD camera, and the frames stepped, frames presented and seconds taken over the window.</summary>
        public static (string text, Canvas canvas, Camera camera, int frames, int presented, double seconds) ShowCounter()
        {
            GameObject hudObject = new GameObject("HUDSimple");
            Camera camera = new GameObject("UICamera").AddComponent<Camera>();
            hudObject.AddComponent<Canvas>().worldCamera = camera;
            hudObject.AddComponent<HUD>().canvas = hudObject.GetComponent<Canvas>();
            Func<int> presented = () => ((Func<int>)Api("FrameGenerationPresentedFrames").GetValue(null))();
            UntilRefresh();
            int before = presented();
            var window = UntilRefresh();
            int after = presented();
            TextMeshProUGUI text = Text;
            UnityEngine.Object.Destroy(hudObject);
            GameHost.Step(1);
            return (text.text, text.transform.parent.GetComponent<Canvas>(), camera, window.frames, after - before, window.seconds);
        }

        /// <summary>Refreshes the counter with frame generation switched off in the upscaler's config,
        /// then with the upscaler's state getter gone; returns the counter's second line each time.</summary>
        public static (string off, string missing) FrameGenerationOffThenMissing()
        {
            ConfigEntry<bool> enabled = (ConfigEntry<bool>)Chainloader.PluginInfos["RiskOfRainUpscaling"].Instance.Config[new ConfigDefinition("FrameGeneration", "Enabled")];
            object getter = Api("FrameGenerationState").GetValue(null);
            enabled.Value = false;
            UntilRefresh();
            string off = Text.text.Split('\n')[1];
            enabled.Value = true;
            Api("FrameGenerationState").SetValue(null, null);
            UntilRefresh();
            string missing = Text.text.Split('\n')[1];
            Api("FrameGenerationState").SetValue(null, getter);
            return (off, missing);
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
            Console.WriteLine("Over its window: " + shown.frames + " frames stepped, " + shown.presented + " presented, in " + shown.seconds.ToString("0.000") + " s");
            var fg = FrameGenerationOffThenMissing();
            Console.WriteLine("Frame generation switched off: " + fg.off + "; upscaler API missing: " + fg.missing);
            Console.WriteLine("F9 pressed, counter enabled: " + PressToggle(KeyCode.F9));
            Console.WriteLine("F9 pressed again, counter enabled: " + PressToggle(KeyCode.F9));
        }
    }
}
