// Stand-in for the mod LaserCutterImprovements (not the real mod): its hook on the Engineer laser
// runs the original, then aims one step along the ray, normalized.
using BepInEx;
using EntityStates.Engi.EngiWeapon;
using UnityEngine;

namespace LaserCutterImprovements
{
    [BepInPlugin("com.stand-in.LaserCutterImprovements", "LaserCutterImprovements", "1.0.0")]
    public partial class LaserCutterPlugin : BaseUnityPlugin { }

    public static partial class LaserHooks
    {
        public delegate void orig_UpdateLaser(EngiLaserCutter self, Ray ray);

        public static void EngiLaserCutter_UpdateLaser(orig_UpdateLaser orig, EngiLaserCutter self, Ray ray)
        {
            orig(self, ray);
            ShiftForward(ref ray);
            Normalize(ref ray);
            self.aim = ray;
        }

        static void ShiftForward(ref Ray ray) { ray.origin += ray.direction; }
        static void Normalize(ref Ray ray) { ray.direction = ray.direction.normalized; }
    }
}
