// Stand-in for the game types parts 001-003 touch (not the real game): bodies, models, masters,
// local users, pickup notifications, inventories, difficulties, director pools, orbs, the lobby
// mannequin slot, ally cards and pickup icons. Called members only.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2
{
    public enum ItemIndex { None = -1 }

    public partial class CharacterBody : MonoBehaviour
    {
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public uint skinIndex;
        public Texture portraitIcon;
    }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public partial class PlayerCharacterMasterController : MonoBehaviour { }

    public partial class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyInstanceObject;
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() { return bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null; }
    }

    public partial class LocalUser
    {
        public CharacterMaster cachedMaster;
    }

    public static partial class LocalUserManager
    {
        private static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();
        /// <summary>Stand-in only: a player signing in on this machine.</summary>
        public static LocalUser AddLocalUser(CharacterMaster master) { LocalUser user = new LocalUser { cachedMaster = master }; localUsersList.Add(user); return user; }
        public static void RemoveLocalUser(LocalUser user) { localUsersList.Remove(user); }
    }

    public partial struct UniquePickup { }

    /// <summary>The notifications waiting to be shown to one master's player.</summary>
    public partial class CharacterMasterNotificationQueue : MonoBehaviour
    {
        public readonly List<UniquePickup> notifications = new List<UniquePickup>();
        public static void PushPickupNotification(CharacterMaster master, UniquePickup pickup)
        {
            CharacterMasterNotificationQueue queue = master.GetComponent<CharacterMasterNotificationQueue>();
            if (!queue) queue = master.gameObject.AddComponent<CharacterMasterNotificationQueue>();
            queue.notifications.Add(pickup);
        }
    }

    public partial class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public partial class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();
        /// <summary>
        /// This stub adds count to the stack on whichever machine calls it, whereas the game's
        /// GiveItem runs only on the server and, called on a client, logs a warning and leaves the
        /// inventory unchanged.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1) { itemStacks[itemIndex] = GetItemCount(itemIndex) + count; }
        public int GetItemCount(ItemIndex itemIndex) { return itemStacks.TryGetValue(itemIndex, out int n) ? n : 0; }
        public int GetItemCountEffective(ItemDef itemDef) { return GetItemCount(itemDef.itemIndex); }
    }

    public partial class DifficultyDef
    {
        public float scalingValue;
    }

    public partial class DccsPool : ScriptableObject
    {
        public Category[] poolCategories;
        public partial class Category { public string name; }
    }

    public partial class HurtBox : MonoBehaviour { }

    public partial class PickupDef
    {
        public Sprite iconSprite;
        /// <summary>Stand-in only: the icon requests made, which the asset system completes later
        /// (at once when the icon is held directly).</summary>
        public readonly List<AssetOrDirectReference<Sprite>> iconRequests = new List<AssetOrDirectReference<Sprite>>();
        public AssetOrDirectReference<Sprite> GetIconAODR(bool loadAsync, Action<Sprite> onValidReference, Action<Sprite> onInvalidReference)
        {
            AssetOrDirectReference<Sprite> reference = new AssetOrDirectReference<Sprite>(onValidReference, onInvalidReference);
            iconRequests.Add(reference);
            if (iconSprite) reference.Complete(iconSprite);
            return reference;
        }
    }
}

namespace RoR2.ContentManagement
{
    public enum AsyncReferenceHandleUnloadType { AtWill, OnSceneUnload, NeverUnload }

    public partial class AssetOrDirectReference<T> where T : UnityEngine.Object
    {
        private readonly Action<T> onValid, onInvalid;
        public AssetOrDirectReference(Action<T> onValid, Action<T> onInvalid) { this.onValid = onValid; this.onInvalid = onInvalid; }
        public T Result { get; private set; }
        public bool IsDone { get; private set; }
        public AsyncReferenceHandleUnloadType unloadType { get; private set; }
        public void SetUnloadType(AsyncReferenceHandleUnloadType type) { unloadType = type; }
        /// <summary>Stand-in only: the asset system finishing the load (null: the load failed).</summary>
        public void Complete(T asset)
        {
            IsDone = true; Result = asset;
            if (asset) onValid?.Invoke(asset); else onInvalid?.Invoke(asset);
        }
    }
}

namespace RoR2.Orbs
{
    public partial class Orb
    {
        public HurtBox target;
        public virtual void OnArrival() { }
    }

    public partial class SimpleLightningStrikeOrb : Orb
    {
        /// <summary>Stand-in only: how many strikes this orb has landed.</summary>
        public int strikes;
        public override void OnArrival() { strikes++; }
    }
}

namespace RoR2.SurvivorMannequins
{
    public partial class SurvivorMannequinSlotController : MonoBehaviour
    {
        public SurvivorDef currentSurvivorDef { get; set; }
        public Loadout currentLoadout;
        /// <summary>Stand-in only: the survivor and loadout last shown on the mannequin.</summary>
        public string shown;
        private void ApplyLoadoutToMannequinInstance() { shown = currentSurvivorDef.cachedName + ":" + currentLoadout.name; }
    }
}

namespace RoR2
{
    public partial class SurvivorDef : ScriptableObject { public string cachedName; }
    public partial class Loadout { public string name; }
}

namespace RoR2.UI
{
    public partial class AllyCardController : MonoBehaviour
    {
        public CharacterMaster sourceMaster;
        public RawImage portraitIconImage;
        /// <summary>Shows the ally's standard portrait, as the game does on each refresh.</summary>
        public void UpdateInfo()
        {
            CharacterBody body = sourceMaster ? sourceMaster.GetBody() : null;
            if (portraitIconImage && body) portraitIconImage.texture = body.portraitIcon;
        }
    }
}
