// Stand-in for the engine members that 009 SharedRunSupport uses (not the real engine): an audio
// source that plays a sound id, a particle system, and the lighting colour conversion.
namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        public uint lastPlayed;
        public uint Play(uint soundId) { lastPlayed = soundId; return soundId; }
    }

    public partial class ParticleSystem : Component { }
}

namespace UnityEngine.Experimental.GlobalIllumination
{
    public partial struct LinearColor
    {
        public float red, green, blue, intensity;

        public static LinearColor Convert(Color color, float intensity)
        {
            return new LinearColor { red = color.r * intensity, green = color.g * intensity, blue = color.b * intensity, intensity = intensity };
        }
    }
}
