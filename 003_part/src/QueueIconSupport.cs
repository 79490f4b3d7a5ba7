/*
 * Shows a pickup's icon on any UI Image by giving the image's GameObject one loader component that
 * requests the sprite asynchronously. SetPickupIcon reuses that loader or adds it, then calls Set,
 * which hides the image until the load callback supplies a sprite.
 */
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.UI;

// The generation check ignores icon loads that finish after the icon has been
// requested again or the loader has been destroyed.
[BepInPlugin("ClientSideRepairs.CommandQueueIcons",
             "Command Queue Icon Compatibility",
             "1.0.0")]
public class QueueIconSupport : BaseUnityPlugin
{
    public static void SetPickupIcon(Image image, PickupDef pickup)
    {
        // Unity's bool test also rejects destroyed images.
        if (!image || pickup == null) return;
        var loader = image.gameObject.GetComponent<QueueIconLoader>();
        if (!loader) loader = image.gameObject.AddComponent<QueueIconLoader>();
        loader.Set(image, pickup);
    }
}

public class QueueIconLoader : MonoBehaviour
{
    private AssetOrDirectReference<Sprite> reference;
    private int generation;

    public void Set(Image image, PickupDef pickup)
    {
        // Each request captures its own number: after two quick calls, only callbacks holding 2
        // may touch the image.
        int current = ++generation;
        // Hiding first stops the previous sprite from showing while loading.
        image.enabled = false;
        reference = pickup.GetIconAODR(true, sprite =>
        {
            if (image && current == generation)
            {
                image.sprite = sprite;
                // A null sprite leaves the image disabled.
                image.enabled = sprite;
            }
        }, sprite =>
        {
            if (image && current == generation) image.enabled = false;
        });
        reference.SetUnloadType(AsyncReferenceHandleUnloadType.NeverUnload);
    }

    private void OnDestroy()
    {
        // Pending callbacks from any earlier Set now fail their check.
        generation++;
        reference = null;
    }
}
