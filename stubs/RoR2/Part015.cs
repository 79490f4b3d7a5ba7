// Stand-in for the game members that 015 RunVisualSupport guards (not the real game): on-hit
// stats, notification queues, the log book, drone targeting, scenes and seer stations, collider
// blocking, the Meridian head reset, "new" markers, projectiles, and the character, totem,
// recharge-drone and animation states.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody
    {
        /// <summary>
        /// Keeps buffs in a plain list, so a buff added twice is stored twice and nothing removes
        /// it, whereas the game's body keeps a count for each buff index.
        /// </summary>
        private readonly List<BuffDef> buffs = new List<BuffDef>();
        public float bleedChance, crit;
        public Inventory inventory => master ? master.GetComponent<Inventory>() : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public void AddBuff(BuffDef buffDef) { buffs.Add(buffDef); }
        public bool HasBuff(BuffDef buffDef) { return buffs.Contains(buffDef); }
    }

    public partial class CharacterMaster { public float luck; }
    public partial class HealthComponent : MonoBehaviour { public float shield; }
    public partial class BuffDef : ScriptableObject { }

    public static partial class RoR2Content
    {
        public static partial class Items
        {
            public static ItemDef BleedOnHitAndExplode = Catalog.Item(), Missile = Catalog.Item(), StickyBomb = Catalog.Item(),
                ChainLightning = Catalog.Item(), LightningStrikeOnHit = Catalog.Item(), IgniteOnKill = Catalog.Item();
        }
    }

    public static partial class DLC1Content
    {
        public static partial class Items { public static ItemDef BleedOnHitVoid = Catalog.Item(), MissileVoid = Catalog.Item(), ChainLightningVoid = Catalog.Item(); }
        public static partial class Buffs { public static BuffDef EliteVoid = ScriptableObject.CreateInstance<BuffDef>(); }
    }

    internal static class Catalog
    {
        /// <summary>Stand-in only: what the content load does for each item def, which then joins the item catalog.</summary>
        internal static ItemDef Item() { ItemDef def = ScriptableObject.CreateInstance<ItemDef>(); ItemCatalog.Register(def); return def; }
    }

    public partial class CharacterMasterNotificationQueue
    {
        public static CharacterMasterNotificationQueue GetNotificationQueueForMaster(CharacterMaster master) { return master.GetComponent<CharacterMasterNotificationQueue>(); }
    }

    public partial class UserProfile { public readonly List<SurvivorDef> unlockedSurvivors = new List<SurvivorDef>(); }

    public static partial class SurvivorCatalog
    {
        public static SurvivorDef FindSurvivorDefFromBody(GameObject characterBodyObject)
        {
            foreach (SurvivorDef def in survivorDefs) if (def.bodyPrefab && characterBodyObject.name.StartsWith(def.bodyPrefab.name, StringComparison.Ordinal)) return def;
            return null;
        }
    }

    public enum SceneIndex { Invalid = -1 }
    public enum SceneType { Invalid = -1, Stage, Intermission, Menu, Cutscene }
    public partial class SceneDef { public SceneType sceneType; public string cachedName; }

    public static partial class SceneCatalog
    {
        private static readonly List<SceneDef> sceneDefs = new List<SceneDef>();
        public static SceneDef mostRecentSceneDef { get; private set; }
        public static SceneDef GetSceneDef(SceneIndex sceneIndex) { return sceneIndex >= 0 && (int)sceneIndex < sceneDefs.Count ? sceneDefs[(int)sceneIndex] : null; }
        /// <summary>Stand-in only: what the catalog init does for one scene.</summary>
        public static void Register(SceneDef def) { def.sceneDefIndex = sceneDefs.Count; sceneDefs.Add(def); }
        /// <summary>Stand-in only: what a scene load does.</summary>
        public static void OnSceneLoaded(SceneDef def) { mostRecentSceneDef = def; }
    }

    public partial class SeerStationController : MonoBehaviour { public int NetworktargetSceneDefIndex { get; set; } = -1; }

    public partial class Run
    {
        /// <summary>
        /// Only onRunStartGlobal is raised here, from Start; nothing in this stub raises
        /// onRunDestroyGlobal, which the game's run raises when it is destroyed.
        /// </summary>
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        void Start() { onRunStartGlobal?.Invoke(this); }
    }

    public partial class PickupPickerPanel : MonoBehaviour { }
    public partial class PickupPickerController { public PickupPickerPanel panelInstance; }

    public partial class EntityLocator : MonoBehaviour { public GameObject entity; }
    public partial class ChestBehavior : MonoBehaviour { }
    public partial class SpecialObjectAttributes : MonoBehaviour { }

    public partial class DroneCommandReceiver : MonoBehaviour
    {
        /// <summary>Stand-in only: what the aim raycast hit this frame.</summary>
        public RaycastHit[] aimHits = new RaycastHit[0];
        public GameObject targetObject;
        public bool targetIsChest, targetIsSpecial;

        /// <summary>Keeps the hits on a body, and on a chest through its entity locator; a hit at distance 0 starts inside the collider and is dropped.</summary>
        public List<RaycastHit> FilterHits(RaycastHit[] hits)
        {
            List<RaycastHit> kept = new List<RaycastHit>();
            foreach (RaycastHit hit in hits)
            {
                if (Mathf.Approximately(hit.distance, 0f)) continue;
                HurtBox hurtBox = hit.collider.GetComponent<HurtBox>();
                EntityLocator locator = hurtBox ? null : hit.collider.GetComponent<EntityLocator>();
                if (hurtBox || (locator && locator.entity.GetComponent<ChestBehavior>())) kept.Add(hit);
            }
            return kept;
        }

        /// <summary>Takes the first kept hit whose entity is a chest or a special object, else the first kept hit.</summary>
        public void DoTargetInfoSearch()
        {
            targetObject = null; targetIsChest = targetIsSpecial = false;
            foreach (RaycastHit hit in FilterHits(aimHits))
            {
                GameObject candidate = hit.collider.TryGetComponent(out EntityLocator locator) ? locator.entity : hit.collider.gameObject;
                targetIsChest = candidate.TryGetComponent(out ChestBehavior chest);
                targetIsSpecial = candidate.TryGetComponent(out SpecialObjectAttributes attributes);
                if (!targetObject || targetIsChest || targetIsSpecial) targetObject = candidate;
                if (targetIsChest || targetIsSpecial) return;
            }
        }
    }

    public partial class HurtBox
    {
        public Collider collider;

        public partial struct HurtBoxAttackHitProcessorArgs { public HurtBox hitHurtBox; public Vector3 origin; }

        /// <summary>Whether the blocker's collider stands nearer the attack's origin than the hit's collider.</summary>
        public static bool SimpleColliderBlockFilter(HurtBoxAttackHitProcessorArgs args, HurtBox blocker, bool requireEnabled, bool allowSameCollider)
        {
            if (!allowSameCollider && blocker.collider == args.hitHurtBox.collider) return false;
            if (requireEnabled && !blocker.collider.enabled) return false;
            return Vector3.Distance(args.origin, blocker.collider.transform.position) < Vector3.Distance(args.origin, args.hitHurtBox.collider.transform.position);
        }
    }

    public partial class EntityStateMachine
    {
        public bool destroying;
        void FixedUpdate() { if (state != null) state.FixedUpdate(); }
        void Update() { if (state != null) state.Update(); }
    }

    public partial class MeridianEventTriggerInteraction : MonoBehaviour
    {
        private EntityStateMachine colossusHeadStateMachine;
        public void ResetPMHeadState() { colossusHeadStateMachine.SetNextStateToMain(); }
    }
}

namespace RoR2.UI
{
    public partial class PingIndicator
    {
        /// <summary>Stand-in for a mod's detour of the ping's display name: when set, the name goes through it, with the native name as orig.</summary>
        public static Func<Func<GameObject, string>, GameObject, string> pingNameHook;
        public static string GetPingName(GameObject target) { return pingNameHook != null ? pingNameHook(NativePingName, target) : NativePingName(target); }
        private static string NativePingName(GameObject target) { return target ? target.name : "???"; }
    }

    public partial class ViewableTag : MonoBehaviour
    {
        public GameObject tagPrefab;
        private GameObject tagInstance;
        public bool viewed;

        /// <summary>Shows the "new" marker from its prefab while unviewed, and removes it once viewed.</summary>
        public void Refresh()
        {
            if (!viewed && !tagInstance) tagInstance = Instantiate(tagPrefab, transform);
            else if (viewed && tagInstance) { Destroy(tagInstance); tagInstance = null; }
        }
    }
}

namespace RoR2.UI.LogBook
{
    public enum EntryStatus { None, Unimplemented, Locked, Unencountered, Available, New }
    public partial class Entry { public object extraData; }

    public partial class LogBookController : MonoBehaviour
    {
        public static EntryStatus GetMonsterStatus(Entry entry)
        {
            return ((CharacterBody)entry.extraData).gameObject.activeSelf ? EntryStatus.Available : EntryStatus.Unencountered;
        }

        public static EntryStatus GetSurvivorStatus(Entry entry, UserProfile viewerProfile)
        {
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDefFromBody(((CharacterBody)entry.extraData).gameObject);
            return viewerProfile.unlockedSurvivors.Contains(survivor) ? EntryStatus.Available : EntryStatus.Locked;
        }
    }
}

namespace RoR2.Projectile
{
    public partial class ProjectileExplosion : MonoBehaviour
    {
        public float blastRadius;
        public void SetExplosionRadius(float newRadius) { blastRadius = newRadius; }
    }

    public partial class ProjectileImpactExplosion : ProjectileExplosion { public float lifetime; }

    public partial class DroneBallShootableController : MonoBehaviour
    {
        public ProjectileImpactExplosion impactExplosion;
        public float storedDamage, radiusPerDamage = 0.1f, lifetimePerDamage = 0.01f;

        /// <summary>Each hit stores damage, which widens the ball's blast and lengthens its fuse.</summary>
        public void OnTakeDamageServer(float damage)
        {
            storedDamage += damage;
            impactExplosion.SetExplosionRadius(1f + storedDamage * radiusPerDamage);
            impactExplosion.lifetime = 1f + storedDamage * lifetimePerDamage;
        }
    }

    public partial class DreamDemonProjectileController : MonoBehaviour
    {
        [Serializable]
        public partial class GrowthThresholdInfo
        {
            public GameObject[] objects = new GameObject[0];
            public void SetActive(bool active) { foreach (GameObject obj in objects) obj.SetActive(active); }
        }

        private readonly MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();
        public Renderer[] colorRenderers = new Renderer[0];
        public Color[] growthColors = new Color[0];
        public GrowthThresholdInfo[] growthThresholds = new GrowthThresholdInfo[0];

        /// <summary>Tints every renderer with the level's colour and shows the objects of each threshold reached.</summary>
        public void SetGrowthLevel(int level)
        {
            foreach (Renderer renderer in colorRenderers)
            {
                renderer.GetPropertyBlock(propertyBlock);
                propertyBlock.SetColor("_TintColor", growthColors[level]);
                renderer.SetPropertyBlock(propertyBlock);
            }
            for (int i = 0; i < growthThresholds.Length; i++) growthThresholds[i].SetActive(i <= level);
        }
    }
}

namespace EntityStates
{
    public partial class EntityState
    {
        public virtual void OnEnter() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }

        protected static void PlayAnimationOnAnimator(Animator modelAnimator, string layerName, string animationStateName)
        {
            int layerIndex = modelAnimator.GetLayerIndex(layerName);
            modelAnimator.Update(0f);
            modelAnimator.PlayInFixedTime(animationStateName, layerIndex, 0f);
        }

        protected static void PlayAnimationOnAnimator(Animator modelAnimator, string layerName, int animationStateHash)
        {
            int layerIndex = modelAnimator.GetLayerIndex(layerName);
            modelAnimator.Update(0f);
            modelAnimator.PlayInFixedTime(animationStateHash, layerIndex, 0f);
        }
    }

    public partial class BaseCharacterMain : EntityState
    {
        protected Animator modelAnimator { get; private set; }
        public bool isGrounded;
        private bool wasGrounded;
        public int landings;

        public override void OnEnter() { modelAnimator = outer.GetComponentInChildren<Animator>(); }

        /// <summary>On touching ground, counts the landing and plays the light impact on the "Impact" layer.</summary>
        public override void FixedUpdate()
        {
            if (isGrounded && !wasGrounded)
            {
                landings++;
                int layerIndex = modelAnimator.GetLayerIndex("Impact");
                if (layerIndex >= 0) modelAnimator.PlayInFixedTime("LightImpact", layerIndex, 0f);
            }
            wasGrounded = isGrounded;
        }

        public override void Update() { UpdateAnimationParameters(); }

        protected virtual void UpdateAnimationParameters() { modelAnimator.SetBool("isGrounded", isGrounded); }
    }
}

namespace EntityStates.SolusMine
{
    public partial class SolusMineMain : BaseCharacterMain { }
}

namespace EntityStates.Totem
{
    public partial class SacrificeSuccess : EntityState
    {
        public Transform tetherRootTransform, tetherEffectEndTransform;
        public GameObject[] alliesToRapture = new GameObject[0];
        public GameObject tetherEffectPrefab;
        private GameObject tetherEffectInstance;
        public float duration = 1f, age;

        public override void OnEnter() { tetherEffectInstance = UnityEngine.Object.Instantiate(tetherEffectPrefab); }

        /// <summary>Holds the tether from the totem to the first ally until the sacrifice completes, then removes it and returns to main.</summary>
        public override void FixedUpdate()
        {
            if (tetherEffectInstance)
            {
                tetherEffectInstance.transform.position = tetherRootTransform.position;
                tetherEffectEndTransform.position = alliesToRapture[0].transform.position;
            }
            age += Time.fixedDeltaTime;
            if (age < duration) return;
            if (tetherEffectInstance) UnityEngine.Object.Destroy(tetherEffectInstance);
            outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.Drone.DroneWeapon
{
    public partial class RechargeBeam : EntityState
    {
        public GameObject healChargePrefab;
        public GameObject healChargeInstanceServer;

        /// <summary>The server creates the charge visual and spawns it on the clients.</summary>
        public override void OnEnter()
        {
            if (!NetworkServer.active) return;
            healChargeInstanceServer = UnityEngine.Object.Instantiate(healChargePrefab, outer.transform.position, Quaternion.identity);
            NetworkServer.Spawn(healChargeInstanceServer);
        }
    }
}

namespace RoR2.Navigation
{
    public partial class NodeGraph : ScriptableObject
    {
        public partial struct NodeIndex
        {
            public int nodeIndex;
            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
            public static readonly NodeIndex invalid = new NodeIndex(-1);
        }

        public partial struct Node { public Vector3 position; }

        /// <summary>A path end given as a node of this graph, a world position, or both.</summary>
        public partial struct PathRequestPosition
        {
            public NodeIndex? nodeIndex;
            public Vector3? position;
            public static implicit operator PathRequestPosition(Vector3 position) { return new PathRequestPosition { position = position }; }
            public static implicit operator PathRequestPosition(NodeIndex nodeIndex) { return new PathRequestPosition { nodeIndex = nodeIndex }; }
        }

        public Node[] nodes = new Node[0];
        public float maxSnapDistance = 10f;

        public int GetNodeCount() { return nodes.Length; }

        public NodeIndex FindClosestNode(Vector3 position, float maxDistance)
        {
            NodeIndex closest = NodeIndex.invalid;
            float best = maxDistance;
            for (int i = 0; i < nodes.Length; i++)
            {
                float distance = Vector3.Distance(position, nodes[i].position);
                if (distance <= best) { best = distance; closest = new NodeIndex(i); }
            }
            return closest;
        }

        /// <summary>Resolves both ends to nodes and gives the route between their positions; false when an end has no node.</summary>
        public bool ComputePath(PathRequestPosition start, PathRequestPosition end, List<Vector3> path)
        {
            path.Clear();
            NodeIndex startNode = NodeIndex.invalid, endNode = NodeIndex.invalid;
            return ResolveNodePosition(ref start, ref startNode, out _, maxSnapDistance, path) && ResolveNodePosition(ref end, ref endNode, out _, maxSnapDistance, path);

            bool ResolveNodePosition(ref PathRequestPosition requestPosition, ref NodeIndex nodeIndex, out Vector3 position, float snapDistance, List<Vector3> route)
            {
                position = default(Vector3);
                if (requestPosition.nodeIndex.HasValue) nodeIndex = requestPosition.nodeIndex.Value;
                else if (requestPosition.position.HasValue) nodeIndex = FindClosestNode(requestPosition.position.Value, snapDistance);
                if (nodeIndex.nodeIndex == -1) return false;
                position = nodes[nodeIndex.nodeIndex].position;
                route.Add(position);
                return true;
            }
        }
    }
}
