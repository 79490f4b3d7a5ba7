// Stand-in for the ping mod SeerPing (not the real mod): a ping on a seer station reads the name of
// the stage it leads to; any other ping keeps its native name.
using BepInEx;
using RoR2;
using RoR2.UI;

namespace SeerPing
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class SeerPingPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = PluginAuthor + "." + PluginName;
        public const string PluginAuthor = "com.Moonlol";
        public const string PluginName = "SeerPing";
        public const string PluginVersion = "1.0.0";

        void Awake()
        {
            PingIndicator.pingNameHook = (orig, target) =>
            {
                SeerStationController station = target.GetComponent<SeerStationController>();
                return station ? "Seer: " + SceneCatalog.GetSceneDef((SceneIndex)station.NetworktargetSceneDefIndex).cachedName : orig(target);
            };
        }
    }
}
