/*
 * Replaces the portrait on ally cards for player survivors wearing a non-default skin with a
 * snapshot of their current model. A Harmony postfix on AllyCardController.UpdateInfo attaches one
 * PortraitCard to each card it sees. Each frame, that component asks the plugin for a cached
 * texture and, after a delay, requests a capture. Capture copies the body's visible meshes into a
 * hidden rig, renders them once into a 192x192 texture and caches the result by body and skin. The
 * cache is shared, and textures live until the plugin is destroyed.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

[BepInPlugin("LocalMods.SkinPortraits", "Skin Portraits for Ally Cards", "1.0.0")]
[BepInDependency("SampleModder.TidyAllies", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class SkinPortraits : BaseUnityPlugin
{
    internal static SkinPortraits Instance;
    internal ConfigEntry<bool> portraitsEnabled;
    /// <summary>
    /// Cached portraits are keyed by body index and skin index. Only this plugin creates them and
    /// destroys them.
    /// </summary>
    readonly Dictionary<string, Texture2D> cache = new(); Harmony harmony;

    void Awake()
    {
        Instance = this;
        portraitsEnabled = Config.Bind("General", "Enabled", true, "Use model portraits for non-default survivor skins on ally cards. No model or network changes.");
        harmony = new Harmony("LocalMods.SkinPortraits");
        // Null for the prefix argument means only the postfix is installed, so it runs after the
        // game's own card update.
        harmony.Patch(AccessTools.Method(typeof(AllyCardController), "UpdateInfo"), null,
            new HarmonyMethod(typeof(SkinPortraits), nameof(AfterCard)));
        Logger.LogInfo("Skin portraits ready. Isolated mesh snapshots only; original character renderers are never modified.");
    }
    static void AfterCard(AllyCardController __instance)
    {
        if (!Instance || !Instance.portraitsEnabled.Value || !__instance) return;
        // Only one PortraitCard is added per card, no matter how often UpdateInfo runs.
        if (!__instance.GetComponent<PortraitCard>()) __instance.gameObject.AddComponent<PortraitCard>();
    }

    internal Texture2D Get(string key) => cache.TryGetValue(key, out var t) ? t : null;
    internal Texture2D Capture(string key, CharacterBody body)
    {
        // At most 32 portraits are ever cached. After that, every capture returns null and cards
        // keep the standard icon.
        if (cache.Count >= 32) return null;
        Transform body_model = body.modelLocator ? body.modelLocator.modelTransform : null;
        if (!body_model) return null;
        Renderer[] renderers = body_model.GetComponentsInChildren<Renderer>();
        List<Mesh> temporary_meshes = new(); GameObject rig = null; RenderTexture target = null; Texture2D portrait = null;
        RenderTexture old_target = RenderTexture.active;
        try
        {
            rig = new GameObject("Temporary Skin Portrait");
            // The rig is placed 10000 units below the origin, so the copies sit away from the
            // playfield.
            rig.transform.position = new Vector3(0f, -10000f, 0f);
            Bounds bounds = new(); bool found = false;
            foreach (Renderer renderer in renderers)
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) continue;
                Mesh mesh = null;
                if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
                {
                    // Skinned meshes are baked so the snapshot shows the current pose. These baked
                    // meshes are destroyed in finally, and static meshes are only borrowed.
                    mesh = new Mesh(); temporary_meshes.Add(mesh); skinned.BakeMesh(mesh);
                }
                else { MeshFilter filter = renderer.GetComponent<MeshFilter>(); if (filter) mesh = filter.sharedMesh; }
                if (!mesh || mesh.vertexCount == 0) continue;
                GameObject copy = new("Portrait Mesh", typeof(MeshFilter), typeof(MeshRenderer));
                copy.layer = 31; copy.transform.SetParent(rig.transform, false);
                // Each copy keeps its offset from the body root, so the model is rebuilt around
                // the rig's origin.
                copy.transform.localPosition = renderer.transform.position - body.transform.position;
                copy.transform.rotation = renderer.transform.rotation; copy.transform.localScale = renderer.transform.lossyScale;
                copy.GetComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer copied = copy.GetComponent<MeshRenderer>(); copied.sharedMaterials = renderer.sharedMaterials;
                copied.shadowCastingMode = ShadowCastingMode.Off; copied.receiveShadows = false;
                if (!found) { bounds = copied.bounds; found = true; } else bounds.Encapsulate(copied.bounds);
            }
            // Returns null when nothing renderable was found, or when the model is shorter than
            // 0.05 units.
            if (!found || bounds.size.y < 0.05f) return null;
            float height = bounds.size.y;
            // The aim point sits 28% of the model's height below its top. For a model 2 units
            // tall, it is 0.56 below the top, the ortho size is 0.62 (a 1.24-unit tall view), the
            // camera stands 5 units out and the far plane is at 26.
            Vector3 chest = new(bounds.center.x, bounds.max.y - height * 0.28f, bounds.center.z);
            Vector3 front = Vector3.ProjectOnPlane(body.transform.forward, Vector3.up).normalized;
            // A near-vertical body forward projects to almost nothing, so world forward is used
            // instead.
            if (front.sqrMagnitude < 0.5f) front = Vector3.forward;
            GameObject camera_object = new("Portrait Camera", typeof(Camera));
            camera_object.transform.SetParent(rig.transform, false);
            Camera camera = camera_object.GetComponent<Camera>();
            camera.enabled = false; camera.clearFlags = CameraClearFlags.SolidColor;
            // int.MinValue sets only bit 31, so this camera and the light below see only the
            // layer-31 copies.
            camera.backgroundColor = new Color(.12f, .15f, .18f, 1f); camera.cullingMask = int.MinValue;
            camera.orthographic = true; camera.orthographicSize = height * .31f; camera.nearClipPlane = .01f;
            camera.farClipPlane = height * 8f + 10f;
            camera.transform.position = chest + front * (height * 2f + 1f);
            camera.transform.LookAt(chest, Vector3.up);
            camera.allowHDR = false; camera.allowMSAA = false;
            GameObject light_object = new("Portrait Light", typeof(Light)); light_object.transform.SetParent(rig.transform, false);
            Light light = light_object.GetComponent<Light>(); light.type = LightType.Directional; light.intensity = 1.3f;
            light.cullingMask = int.MinValue; light.shadows = LightShadows.None; light.transform.rotation = Quaternion.LookRotation(-front + Vector3.down * .5f);
            target = RenderTexture.GetTemporary(192, 192, 24, RenderTextureFormat.ARGB32); camera.targetTexture = target; camera.Render();
            RenderTexture.active = target; portrait = new Texture2D(192, 192, TextureFormat.RGB24, false);
            // Apply with makeNoLongerReadable drops the CPU-side pixel copy once the texture is
            // uploaded.
            portrait.ReadPixels(new Rect(0, 0, 192, 192), 0, 0); portrait.Apply(false, true); portrait.name = "SkinPortrait_" + key;
            // Dictionary.Add throws on a duplicate key. The catch block then destroys the new
            // texture and logs a warning.
            cache.Add(key, portrait); return portrait;
        } catch (Exception error)
        {
            if (portrait) UnityEngine.Object.Destroy(portrait);
            // Only the exception type is logged, and null tells the card to keep trying, up to its
            // own limit.
            Logger.LogWarning("Using standard portrait for " + key + ": " + error.GetType().Name);
            return null;
        } finally
        {
            // This cleanup runs on every path, including the early returns. It restores the render
            // target, removes the rig and frees the temporary buffers.
            RenderTexture.active = old_target;
            if (rig) { rig.SetActive(false); UnityEngine.Object.Destroy(rig); }
            if (target) RenderTexture.ReleaseTemporary(target);
            foreach (Mesh mesh in temporary_meshes) UnityEngine.Object.Destroy(mesh);
        }
    }
    void OnDestroy()
    {
        harmony?.UnpatchSelf();
        foreach (Texture2D texture in cache.Values) if (texture) UnityEngine.Object.Destroy(texture);
        cache.Clear(); Instance = null;
    }
}

public sealed class PortraitCard : MonoBehaviour
{
    /// <summary>
    /// lastBody and lastSkin detect a body or skin change. readyAt, nextCheck and attempts throttle
    /// captures, and applied remembers which texture this component set.
    /// </summary>
    AllyCardController card; CharacterBody lastBody; uint lastSkin; string key; float readyAt, nextCheck;
    int attempts; Texture applied;
    void Awake() => card = GetComponent<AllyCardController>();

    void LateUpdate()
    {
        SkinPortraits plugin = SkinPortraits.Instance;
        if (!card || !card.portraitIconImage) return;
        // When the plugin is gone or disabled, the standard portrait is put back.
        if (!plugin || !plugin.portraitsEnabled.Value) { Restore(); return; }
        CharacterMaster master = card.sourceMaster;
        if (!master || !master.playerCharacterMasterController) return;
        CharacterBody body = master.GetBody();
        if (!body) return;
        // Skin 0 is the default and keeps the standard icon. Clearing lastBody makes a later
        // change to another skin start a fresh delay.
        if (body.skinIndex == 0) { Restore(); lastBody = null; return; }
        if (body != lastBody || body.skinIndex != lastSkin)
        {
            // After a change, the first capture waits 2 unscaled seconds, giving the model time to
            // load.
            lastBody = body; lastSkin = body.skinIndex; attempts = 0; readyAt = Time.unscaledTime + 2f;
            key = body.bodyIndex + ":" + lastSkin;
        }
        Texture2D portrait = plugin.Get(key);
        // There are at most three attempts per body and skin, two seconds apart. After that, the
        // standard icon stays until the body or skin changes.
        if (!portrait && Time.unscaledTime >= readyAt && Time.unscaledTime >= nextCheck && attempts < 3)
        {
            nextCheck = Time.unscaledTime + 2f; attempts++;
            portrait = plugin.Capture(key, body);
        }
        if (portrait) { card.portraitIconImage.texture = portrait; card.portraitIconImage.enabled = true; applied = portrait; }
    }

    void Restore()
    {
        if (!card || !card.portraitIconImage || !applied) return;
        CharacterBody body = card.sourceMaster ? card.sourceMaster.GetBody() : null;
        // The body's icon is restored only if the image still shows our texture, so a texture set
        // by other code is left alone.
        if (body && card.portraitIconImage.texture == applied) card.portraitIconImage.texture = body.portraitIcon;
        applied = null;
    }
    void OnDestroy() => Restore();
}
