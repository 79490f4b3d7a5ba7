// Stand-in for the Discord presence mod DiscordRichPresence (not the real mod): a client that is
// there only while Discord runs, the presence update on a charged Moon battery, and the cleanup.
using System;
using BepInEx;
using RoR2;

namespace Discord
{
    public partial class Discord
    {
        public string activity;
        public bool disposed;
        public void UpdateActivity(string state) { activity = state; }
        public void Dispose() { disposed = true; }
    }
}

namespace DiscordRichPresence
{
    [BepInPlugin("com.cuno.discord", "DiscordRichPresence", "1.0.0")]
    public partial class DiscordRichPresencePlugin : BaseUnityPlugin
    {
        /// <summary>The Discord client, null while Discord is not running.</summary>
        public static Discord.Discord Client { get; set; }
        public void Dispose() { Client.Dispose(); }
    }
}

namespace DiscordRichPresence.Hooks
{
    public static partial class RoR2Hooks
    {
        public static void MoonBatteryMissionController_OnBatteryCharged(Action<MoonBatteryMissionController> orig, MoonBatteryMissionController self)
        {
            orig(self);
            DiscordRichPresencePlugin.Client.UpdateActivity("Batteries charged: " + self.batteriesCharged);
        }
    }
}
