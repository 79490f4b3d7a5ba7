// Stand-in for the sprint mod AutoSprint (not the real mod): each frame it holds sprint down for
// every local player's body.
using BepInEx;
using RoR2;

namespace AutoSprint
{
    [BepInPlugin("com.score.AutoSprint", "AutoSprint", "1.0.0")]
    public partial class AutoSprint : BaseUnityPlugin
    {
        void Update()
        {
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user.cachedBody && user.cachedBody.inputBank) user.cachedBody.inputBank.sprintDown = true;
        }
    }
}
