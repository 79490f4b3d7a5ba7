// Stand-in for the survivor mod DraconicOperator (not the real mod): its dynamic skin manager
// applies a skin's accessories, found by the skin's name.
using System.Collections.Generic;
using BepInEx;
using RoR2;

namespace RuneFoxMods
{
    [BepInPlugin("com.Mika-TailLover.DraconicOperator", "DraconicOperator", "1.0.0")]
    public partial class DraconicOperatorPlugin : BaseUnityPlugin { }
}

namespace RuneFoxMods.DynamicSkins
{
    public partial class DynamicSkinManager
    {
        public readonly Dictionary<string, SkinDef> accessorySkins = new Dictionary<string, SkinDef>();
        public readonly List<SkinDef> applied = new List<SkinDef>();

        public void SkinDefApply(SkinDef skin)
        {
            if (accessorySkins.TryGetValue(skin.name, out SkinDef accessories)) applied.Add(accessories);
        }
    }
}
