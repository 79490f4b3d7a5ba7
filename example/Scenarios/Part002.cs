// The game's part for 002 SkinPortraits: an ally card for a player wearing a skin refreshes
// (UpdateInfo), then frames pass; the card's portrait image shows what the plugin put there.
using System;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Example.Scenarios
{
    /// <summary>
    /// Builds a player's ally card around a skinned body, then steps frames so the portrait the
    /// card receives can be read back from its image.
    /// </summary>
    public static class Part002
    {
        /// <summary>A player's body with a 1.8 high model wearing the given skin, and its ally card after UpdateInfo.</summary>
        public static AllyCardController MakeCard(BodyIndex bodyIndex, uint skin, bool withMesh = true)
        {
            GameObject bodyObject = new GameObject("PlayerBody");
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            // A 4x4 portrait named StandardPortrait makes the body's own portrait recognisable in
            // the printed names.
            body.bodyIndex = bodyIndex; body.skinIndex = skin; body.portraitIcon = new Texture2D(4, 4) { name = "StandardPortrait" };
            GameObject model = new GameObject("mdlPlayer");
            model.transform.SetParent(bodyObject.transform);
            bodyObject.AddComponent<ModelLocator>().modelTransform = model.transform;
            GameObject meshObject = new GameObject("PlayerMesh");
            meshObject.transform.SetParent(model.transform);
            // Bounds run from y 0 to 1.8, with x spanning 0.8 and z 0.2; withMesh false leaves the
            // renderer without a mesh.
            meshObject.AddComponent<SkinnedMeshRenderer>().sharedMesh = withMesh ? new Mesh { vertices = new[] { new Vector3(-0.4f, 0, 0), new Vector3(0.4f, 1.8f, 0.2f) } } : null;
            GameObject masterObject = new GameObject("PlayerMaster");
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            // PlayerCharacterMasterController marks the master as a player's, and
            // bodyInstanceObject links it to the body the card reads.
            masterObject.AddComponent<PlayerCharacterMasterController>();
            master.bodyInstanceObject = bodyObject;
            GameObject cardObject = new GameObject("AllyCard");
            AllyCardController card = cardObject.AddComponent<AllyCardController>();
            card.sourceMaster = master;
            card.portraitIconImage = cardObject.AddComponent<RawImage>();
            // UpdateInfo runs twice so that Run can check a second refresh still leaves three
            // components (card, image, portrait) and adds no extra one.
            card.UpdateInfo();
            card.UpdateInfo();
            return card;
        }

        /// <summary>Lets the given seconds of frames pass; returns the texture the card shows.</summary>
        public static Texture After(AllyCardController card, float seconds)
        {
            // seconds * 60 is truncated to whole frames: 1 s is 60 frames, 1.5 s is 90 and 0.1 s
            // is 6.
            EngineLoop.Step((int)(seconds * 60), 1f / 60f);
            return card.portraitIconImage.texture;
        }

        public static void Destroy(AllyCardController card)
        {
            // The body is reached through the master, so it has to be destroyed before the master.
            UnityEngine.Object.DestroyImmediate(card.sourceMaster.bodyInstanceObject);
            UnityEngine.Object.DestroyImmediate(card.sourceMaster.gameObject);
            UnityEngine.Object.DestroyImmediate(card.gameObject);
        }

        public static void Run()
        {
            AllyCardController card = MakeCard((BodyIndex)3, 2);
            Console.WriteLine("Ally card portrait components after two refreshes: " + card.GetComponents<MonoBehaviour>().Length + " (card, image, portrait)");
            // The waits add up: 1 s here, then 1.5 s more for 2.5 s in total.
            Console.WriteLine("Skinned ally portrait at 1 s: " + After(card, 1f).name);
            Texture shot = After(card, 1.5f);
            Console.WriteLine("Skinned ally portrait at 2.5 s: " + shot.name + " " + shot.width + "x" + shot.height);
            // Skin index 0 is the default skin. Only 0.1 s passes before the portrait is read
            // again.
            card.sourceMaster.GetBody().skinIndex = 0;
            Console.WriteLine("After switching to the default skin: " + After(card, 0.1f).name);
            Destroy(card);
        }
    }
}
