// Stand-in for a music mod that picks its track by the current scene's index (not a real mod).
using BepInEx;
using RoR2;

namespace MusicMod
{
    [BepInPlugin("com.stand-in.MusicMod", "MusicMod", "1.0.0")]
    public partial class MusicPlugin : BaseUnityPlugin
    {
        public static string TrackFor(SceneDef scene) { return "track" + scene.sceneDefIndex; }
    }
}
