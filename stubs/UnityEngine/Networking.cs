// Stand-in for the engine's networking (not the real engine): whether this game is the host.
namespace UnityEngine.Networking
{
    public static partial class NetworkServer
    {
        /// <summary>Stand-in: set by the host when it starts a server.</summary>
        public static bool active { get; set; }
    }
}
