// Stand-in for the game members that 013 MapIconResources patches (not the real game): legacy
// resource paths, the boomerang's ghost scaling, the frozen overlay, the earth elite's attachment,
// the loadout panel's button, movers, bobbing objects, director categories and chip animators.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static partial class LegacyResourcesAPI
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>Stand-in only: what the game's resources hold under a path.</summary>
        public static void Register(string path, Object asset) { assets[path] = asset; }
        public static T Load<T>(string path) where T : Object { return assets.TryGetValue(path, out Object asset) ? asset as T : null; }
    }

    public partial class NetworkedBodyAttachment : MonoBehaviour { }

    public partial class AffixEarthBehavior : MonoBehaviour
    {
        public static GameObject attachmentPrefab;
        public GameObject attachment;
        void Start() { attachment = Instantiate(attachmentPrefab); }
    }

    public partial class BobObject : MonoBehaviour
    {
        public Vector3 bobDistance;
        public float bobDelay;
    }

    public partial class Run { public float fixedTime => Time.fixedTime; }

    public partial class DirectorCardCategorySelection : ScriptableObject
    {
        public partial struct Category { public string name; }
        public Category[] categories;
    }

    public partial class Xoroshiro128Plus
    {
        private readonly System.Random random;
        /// <summary>
        /// A given seed yields System.Random's sequence here, not the xoroshiro128+ numbers the
        /// game's generator gives, and the cast to int keeps only the seed's low 32 bits.
        /// </summary>
        public Xoroshiro128Plus(ulong seed) { random = new System.Random((int)seed); }
        public int RangeInt(int minInclusive, int maxExclusive) { return random.Next(minInclusive, maxExclusive); }
    }
}

namespace RoR2.UI
{
    public partial class LoadoutPanelController : MonoBehaviour { public static GameObject loadoutButtonPrefab; }
}

namespace RoR2.Projectile
{
    public partial class ProjectileGhostController : MonoBehaviour { }

    public partial class ProjectileController : MonoBehaviour { public ProjectileGhostController ghost { get; set; } }

    public partial class BoomerangProjectile : MonoBehaviour
    {
        public float charge = 1f;
        void Start()
        {
            Vector3 scale = Vector3.one * charge;
            GetComponent<ProjectileController>().ghost.transform.localScale = scale;
        }
    }
}

namespace RoR2.SolusWeb
{
    public partial class ChipAnimator : MonoBehaviour
    {
        public Transform[] chips;
        void OnDestroy() { foreach (Transform chip in chips) Destroy(chip.gameObject); }
    }
}

namespace EntityStates
{
    public partial class FrozenState : EntityState
    {
        public Material overlay;
        public override void OnEnter() { overlay = RoR2.LegacyResourcesAPI.Load<Material>("Materials/matIsFrozen"); }
    }
}

namespace KinematicCharacterController
{
    public abstract partial class BaseMoverController : MonoBehaviour
    {
        public abstract void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime);
    }

    public partial class PhysicsMover : MonoBehaviour
    {
        public BaseMoverController MoverController { get; set; }
        void Awake() { }
        /// <summary>Moves the body where its controller wants it.</summary>
        void FixedUpdate()
        {
            if (!MoverController) return;
            MoverController.UpdateMovement(out Vector3 position, out Quaternion rotation, Time.fixedDeltaTime);
            transform.position = position;
            transform.rotation = rotation;
        }
    }
}

namespace RoR2
{
    public partial class PingInfoProvider : MonoBehaviour { public Sprite pingIconOverride; }
    public partial class PressurePlateController : MonoBehaviour { private bool switchDown; }
    public partial class DroneCombinerController : MonoBehaviour { private bool _isBusy; }
    public partial class DroneScrapperController : MonoBehaviour { }
}

namespace RoR2
{
    public enum Interactability { Disabled, ConditionsNotMet, Available }
    public partial interface IInteractable { }

    public partial class GenericInteraction : MonoBehaviour, IInteractable
    {
        public Interactability interactability = Interactability.Available;
        public string contextToken;
    }

    public partial class PurchaseInteraction : IInteractable { }
    public partial class DroneScrapperPickerController : MonoBehaviour { public bool available = true; }

    public static partial class InstanceTracker
    {
        /// <summary>
        /// Builds a new list on each call from FindObjectsOfType, which in Unity leaves out
        /// inactive objects, whereas the game's tracker hands back its own list of registered
        /// instances.
        /// </summary>
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour { return new List<T>(Object.FindObjectsOfType<T>()); }
    }
}

namespace RoR2.UI
{
    public partial class PingIndicator : MonoBehaviour
    {
        /// <summary>The icon a ping on this object shows: its own override, else none.</summary>
        public static Sprite GetInteractableIcon(GameObject gameObject)
        {
            PingInfoProvider info = gameObject ? gameObject.GetComponent<PingInfoProvider>() : null;
            return info ? info.pingIconOverride : null;
        }
    }
}
