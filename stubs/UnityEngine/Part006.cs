// Stand-in for the engine's Ray (not the real engine): an origin and a direction.
namespace UnityEngine
{
    public partial struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }
}
