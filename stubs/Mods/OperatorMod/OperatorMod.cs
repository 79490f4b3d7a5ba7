// Stand-in for a survivor mod that hides its model by counting CharacterModel.invisibilityCount
// (not a real mod): five reads and writes of the count.
using BepInEx;
using RoR2;

namespace OperatorMod
{
    [BepInPlugin("com.stand-in.OperatorMod", "OperatorMod", "1.0.0")]
    public partial class OperatorPlugin : BaseUnityPlugin
    {
        public static void Hide(CharacterModel model) { model.invisibilityCount = model.invisibilityCount + 1; }
        public static void Show(CharacterModel model) { if (model.invisibilityCount > 0) model.invisibilityCount = model.invisibilityCount - 1; }
    }
}
