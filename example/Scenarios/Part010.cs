// The game's part for 010 EmptySkinGuard: a model under a body asks to apply its skin, as the
// game does when a character spawns; an empty skin list is refilled from the catalog or skipped.
using System;
using System.Collections;
using RoR2;
using UnityEngine;

namespace Example.Scenarios
{
    public static class Part010
    {
        /// <summary>Applies skin 0 to a model with no skins under a body; returns the skins it ends with
        /// and whether the returned enumerator had any step.</summary>
        public static (SkinDef[] skins, bool stepped) ApplyToEmptyModel(BodyIndex body, bool catalogReady, SkinDef[] catalog)
        {
            if (catalogReady) SkinCatalog.availability.MakeAvailable();
            SkinCatalog.SetBodySkinDefs(body, catalog);
            GameObject bodyObject = new GameObject("TestBody");
            bodyObject.AddComponent<CharacterBody>().bodyIndex = body;
            GameObject model = new GameObject("mdlTest");
            model.transform.SetParent(bodyObject.transform);
            ModelSkinController controller = model.AddComponent<ModelSkinController>();
            controller.skins = new SkinDef[0];
            IEnumerator routine = controller.ApplySkinAsync(0);
            bool stepped = routine.MoveNext();
            UnityEngine.Object.Destroy(bodyObject);
            return (controller.skins, stepped);
        }

        public static void Run()
        {
            var skipped = ApplyToEmptyModel((BodyIndex)7, false, new SkinDef[0]);
            Console.WriteLine("Empty model, no catalog skins: skipped=" + !skipped.stepped);
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            var restored = ApplyToEmptyModel((BodyIndex)8, true, new[] { skin });
            Console.WriteLine("Empty model, catalog skins: restored=" + (restored.skins.Length == 1 && restored.stepped && skin.appliedTo.Count == 1));
        }
    }
}
