// Stand-in for the mod framework MSU (not the real mod): item-tier pickup displays with a helper
// that owns a custom model, and custom interactables added to a director pool's or a stage's
// categories.
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;

namespace MSU
{
    [BepInPlugin("com.TeamMoonstorm.MSU", "MSU", "1.0.0")]
    public partial class MSUMain : BaseUnityPlugin { }

    public static partial class MSUtil
    {
        public static T EnsureComponent<T>(this GameObject gameObject) where T : Component
        {
            T found = gameObject.GetComponent<T>();
            return found ? found : gameObject.AddComponent<T>();
        }
    }

    public partial class ItemTierPickupDisplayHelper : MonoBehaviour
    {
        public GameObject customModel;
        public void DestroyCustomModel()
        {
            if (customModel) Destroy(customModel);
            customModel = null;
        }
    }

    public static partial class ItemTierModule
    {
        /// <summary>Runs when a pickup display drops its model: its tier's custom model goes too.</summary>
        private static void DestroyCustomModel(GameObject pickupDisplay)
        {
            pickupDisplay.EnsureComponent<ItemTierPickupDisplayHelper>().DestroyCustomModel();
        }
    }

    public static partial class InteractableModule
    {
        /// <summary>Stand-in only: "pool/category" for each category a custom interactable joined.</summary>
        public static readonly List<string> addedTo = new List<string>();
        private static void AddCustomInteractables(DccsPool pool)
        {
            foreach (DccsPool.Category category in pool.poolCategories) addedTo.Add(pool.name + "/" + category.name);
        }
    }
}

namespace MSU
{
    public static partial class InteractableModule
    {
        /// <summary>Adds a custom interactable's card to the category of that name in a stage's selection.</summary>
        public static bool AddCustomInteractable(string category, DirectorCardCategorySelection selection)
        {
            return System.Array.Exists(selection.categories, c => c.name == category);
        }
    }
}
