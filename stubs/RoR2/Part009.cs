// Stand-in for the game members that 009 SharedRunSupport guards (not the real game): the void
// crab item, key-item slots, the cursed book, the scene exit, point sounds, the Moon battery,
// special teleporters, and the runtime skin's async apply with its projectile ghosts.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody { public CharacterMaster master; }

    public partial class VoidMegaCrabItemBehavior : MonoBehaviour
    {
        public CharacterBody body;
        public int allySummons;
        void FixedUpdate() { if (body.master.GetComponent<Inventory>()) allySummons++; }
    }

    public static partial class Util
    {
        /// <summary>
        /// This stub returns true for any live object while the server is active and false on every
        /// client, whereas the game reads the object's NetworkIdentity, so a client with authority
        /// over it gets true and the server gets false for an object a client owns.
        /// </summary>
        public static bool HasEffectiveAuthority(GameObject gameObject) { return gameObject && NetworkServer.active; }
    }

    public partial class KeyItemSlot : MonoBehaviour
    {
        private bool hasEffectiveAuthority;
        public int activations;
        public void ManagedUpdate() { if (hasEffectiveAuthority) activations++; }
    }

    public partial class EntityStateMachine
    {
        public bool nextStateIsMain;
        public void SetNextStateToMain() { nextStateIsMain = true; }
    }

    public partial class SceneExitController : MonoBehaviour
    {
        private bool hasTriggeredLoad = true;
        public bool loadTriggered => hasTriggeredLoad;
        void CleanupLoadModifiers() { Run.instance.loadModifiers.Clear(); }
    }

    public partial class Run { public readonly List<string> loadModifiers = new List<string>(); }

    public partial class MoonBatteryMissionController : MonoBehaviour
    {
        public int batteriesCharged;
        public void OnBatteryCharged() { batteriesCharged++; }
    }

    public partial class HoldoutZoneController : MonoBehaviour { public Transform radiusIndicator; }
    public partial class TeleporterInteraction : MonoBehaviour { }

    public partial class SkinDef
    {
        public partial class ProjectileGhostReplacement { public ContentManagement.AssetOrDirectReference<GameObject> ghostReference; }

        public partial class RuntimeSkin
        {
            public readonly List<ProjectileGhostReplacement> projectileGhostReplacements = new List<ProjectileGhostReplacement>();
            public readonly List<string> loadingAddresses = new List<string>();
            // The members before ApplyAsync (the property counts thrice) and the three locals ahead of its
            // last loop give the names 015 looks up: <ApplyAsync>d__9, <i>5__6 and <transform>5__7.
            public int ghostsApplied { get; private set; }
            public partial struct GameObjectActivationTemplate { public string path; public bool shouldActivate; }
            public readonly List<GameObjectActivationTemplate> gameObjectActivationTemplates = new List<GameObjectActivationTemplate>();
            /// <summary>Stand-in only: the model's objects that the skin left active.</summary>
            public readonly List<GameObject> activeObjects = new List<GameObject>();

            /// <summary>Starts loading each ghost not yet loaded, then waits a frame for each ghost not yet there.</summary>
            public IEnumerator ApplyAsync(GameObject modelObject)
            {
                foreach (ProjectileGhostReplacement replacement in projectileGhostReplacements)
                {
                    if (!replacement.ghostReference.IsDone) loadingAddresses.Add(replacement.ghostReference.address);
                    yield return null;
                }
                foreach (ProjectileGhostReplacement replacement in projectileGhostReplacements)
                {
                    if (!replacement.ghostReference.directRef) yield return null;
                    ghostsApplied++;
                }
                List<GameObjectActivationTemplate> templates = gameObjectActivationTemplates;
                Transform root = modelObject.transform;
                int count = templates.Count;
                for (int i = 0; i < count; i++)
                {
                    Transform transform = root.Find(templates[i].path);
                    bool shouldActivate = templates[i].shouldActivate;
                    if (transform.gameObject.activeSelf != shouldActivate) transform.gameObject.SetActive(shouldActivate);
                    yield return null;
                    if (transform.gameObject.activeSelf) activeObjects.Add(transform.gameObject);
                    else activeObjects.Remove(transform.gameObject);
                }
            }
        }
    }
}

namespace RoR2.ContentManagement
{
    public partial class AssetOrDirectReference<T>
    {
        public AssetOrDirectReference() { }
        public string address { get; set; }
        public T directRef { get; set; }
    }
}

namespace RoR2.Items
{
    public partial class CursedBookBodyBehavior : MonoBehaviour
    {
        public EntityStateMachine attachmentStateMachine;
        void OnInventoryChanged() { attachmentStateMachine.SetNextStateToMain(); }
    }
}

namespace RoR2.Audio
{
    public static partial class PointSoundManager
    {
        /// <summary>Stand-in only: the emitters free in the pool.</summary>
        public static readonly Stack<AudioSource> pool = new Stack<AudioSource>();
        private static AudioSource RequestEmitter() { return pool.Count > 0 ? pool.Pop() : null; }

        public static uint EmitSoundLocal(uint soundId, Vector3 position)
        {
            AudioSource emitter = RequestEmitter();
            emitter.transform.position = position;
            if (!emitter.enabled) emitter.enabled = true;
            return emitter.Play(soundId);
        }

        public static uint EmitSoundLocal(string soundName, Vector3 position)
        {
            AudioSource emitter = RequestEmitter();
            emitter.transform.position = position;
            if (!emitter.enabled) emitter.enabled = true;
            return emitter.Play((uint)soundName.GetHashCode());
        }
    }
}
