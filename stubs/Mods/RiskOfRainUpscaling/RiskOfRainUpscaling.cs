// Stand-in for the optional upscaler mod (not the real mod; its frame generator is a renderer part
// and is not rebuilt): NativeApi offers frame generation's state (3 while on) and its count of
// presented frames as the static delegates ClientFPS reads. Frame generation is switched in the
// config; while it is on, each frame the engine steps presents one rendered and one generated frame.
using System;
using BepInEx;
using BepInEx.Configuration;

namespace RiskOfRainUpscaling
{
    public static class NativeApi
    {
        public static Func<int> FrameGenerationState;
        public static Func<int> FrameGenerationPresentedFrames;
    }

    [BepInPlugin("RiskOfRainUpscaling", "RiskOfRainUpscaling", "1.0.0")]
    public class RiskOfRainUpscaling : BaseUnityPlugin
    {
        ConfigEntry<bool> frameGeneration;
        int presentedFrames;

        void Awake()
        {
            frameGeneration = Config.Bind("FrameGeneration", "Enabled", true, "Generate a frame between each two rendered frames.");
            NativeApi.FrameGenerationState = () => frameGeneration.Value ? 3 : 0;
            NativeApi.FrameGenerationPresentedFrames = () => presentedFrames;
        }

        void Update()
        {
            if (frameGeneration.Value) presentedFrames += 2;
        }
    }
}
