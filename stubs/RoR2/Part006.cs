// Stand-in for the game members that 006's rules retarget mods to (not the real game): the
// Engineer laser that takes its aim by reference, the model's invisibility count behind its
// accessors, and the scene index.
using UnityEngine;

namespace RoR2
{
    public partial class InputBankTest
    {
        public partial struct AimRayInfo { public Ray ray; }
    }

    public partial class CharacterModel
    {
        /// <summary>What a mod built against the older game reads and writes directly; the game's
        /// own code goes through the accessors, which also show or hide the model.</summary>
        public int invisibilityCount;
        public bool visible = true;
        public int get_invisibilityCount() { return invisibilityCount; }
        public void set_invisibilityCount(int value) { invisibilityCount = value; visible = value <= 0; }
    }

    public partial class SceneDef : ScriptableObject
    {
        public int sceneDefIndex { get; set; }
    }
}

namespace EntityStates.Engi.EngiWeapon
{
    public partial class EngiLaserCutter : EntityState
    {
        public Ray aim;
        /// <summary>Lengthens the aim to the laser's reach.</summary>
        public void UpdateLaser(ref RoR2.InputBankTest.AimRayInfo aimRayInfo) { aimRayInfo.ray = new Ray(aimRayInfo.ray.origin, aimRayInfo.ray.direction * 10f); }
    }
}
