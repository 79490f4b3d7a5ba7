// Stand-in for the body-shape mod Thiccify (not the real mod): MakeThicc widens the first skinned
// mesh of a body's model and, for a Huntress model, can hide her scarf. Its IL keeps one
// `get_sharedMesh; stloc; ldloc` site, as the guard in 001 expects.
using BepInEx;
using RoR2;
using UnityEngine;

namespace Thiccify
{
    [BepInPlugin("com.Lodington.Thiccify", "Thiccify", "1.0.0")]
    public partial class ThiccMod : BaseUnityPlugin
    {
        public bool removeScarfAndSkirt;

        public void MakeThicc(CharacterBody body)
        {
            Transform model = body.modelLocator.modelTransform;
            SkinnedMeshRenderer renderer = model.GetComponentInChildren<SkinnedMeshRenderer>();
            Mesh mesh = renderer.sharedMesh;
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++) vertices[i] = new Vector3(vertices[i].x * 1.25f, vertices[i].y, vertices[i].z * 1.25f);
            mesh.vertices = vertices;
            if (removeScarfAndSkirt && model.Find("HuntressArmature")) model.Find("HuntressScarfMesh").gameObject.SetActive(false);
        }
    }
}
