/*
 * Shows an on-screen text overlay with the game's own frame rate and, when an upscaling assembly
 * exposing frame-generation telemetry is loaded, the presented output rate. Update counts frames
 * and, once per configured window, averages them, finds the telemetry fields by reflection, and
 * reads a state code and a presentation counter through their delegates. PresentationRate.Measure
 * turns the counter's change between windows into a rate. previousCount, lastState and haveCount
 * carry one window's reading into the next. Draw then builds the canvas on first use, positions
 * the label, and renders through an active HUD camera when it finds one.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using System;
using System.Diagnostics;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class PresentationRate {
    /// <summary>
    /// Returns NaN unless the previous reading is continuous with this one and the window is finite
    /// and positive; e.g. 60 presentations over 0.5 s gives 120.
    /// </summary>
    public static double Measure(uint previous, uint current, double seconds, bool continuous) {
        if (!continuous || seconds <= 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return double.NaN;
        // Unsigned subtraction wraps, so a counter passing uint.MaxValue still yields the true
        // difference: 4294967290 to 10 gives 16.
        uint frames = current - previous;
        double fps = frames / seconds;
        // A counter that reset or moved backwards wraps to a huge difference, which the 10000
        // bound rejects as NaN.
        return frames > 0 && fps < 10000.0 ? fps : double.NaN;
    }
}

[BepInPlugin("LocalMods.ClientFPS", "Client FPS", "1.0.1")]
public sealed class ClientFPS : BaseUnityPlugin {
    ConfigEntry<bool> visible;
    ConfigEntry<int> size, margin;
    ConfigEntry<float> interval;
    ConfigEntry<KeyboardShortcut> toggle;
    ConfigEntry<bool> right;
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// lastSample is the start of the current window in stopwatch seconds; nextProbe is the
    /// earliest time of the next reflection scan.
    /// </summary>
    double lastSample, nextProbe;
    /// <summary>
    /// int.MinValue in lastState marks that no valid telemetry reading precedes this window.
    /// </summary>
    int frames, lastState = int.MinValue;
    uint previousCount;
    bool haveCount, warned;
    string label = "Game: measuring...";
    FieldInfo stateField, countField;
    /// <summary>
    /// May be null if HUD has no such field; Draw then never finds a HUD camera.
    /// </summary>
    static readonly FieldInfo hudCanvasField = typeof(HUD).GetField("canvas", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    GameObject overlay;
    TextMeshProUGUI text;

    void Awake() {
        visible = Config.Bind("Display", "Enabled", true,
            "Show the FPS overlay.");
        right = Config.Bind("Display", "TopRight", false,
            "Anchor to the top right; false uses top left.");
        size = Config.Bind("Display", "FontSize", 20,
            new ConfigDescription("Text size at 1080p; scales with the screen.",
            new AcceptableValueRange<int>(12, 48)));
        margin = Config.Bind("Display", "Margin", 12,
            new ConfigDescription("Distance from screen edges.",
            new AcceptableValueRange<int>(0, 200)));
        interval = Config.Bind("Display", "RefreshSeconds", 0.5f,
            new ConfigDescription("Measurement window; lower values fluctuate more.",
            new AcceptableValueRange<float>(0.25f, 2f)));
        toggle = Config.Bind("Display", "ToggleKey", new KeyboardShortcut(KeyCode.F9),
            "Toggle this counter.");
        lastSample = clock.Elapsed.TotalSeconds;
        Logger.LogInfo("Client FPS ready. Game FPS uses real time; FG output uses SDK presentation counts, never an estimated multiplier. F9 toggles.");
    }

    void Probe(double now) {
        // Limits the assembly scan to once every 5 seconds while the fields are missing.
        if (now < nextProbe) return;
        nextProbe = now + 5.0;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            Type api = assembly.GetType("RiskOfRainUpscaling.NativeApi", false);
            if (api == null) continue;
            stateField = api.GetField("FrameGenerationState", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            countField = api.GetField("FrameGenerationPresentedFrames", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // The first assembly defining the type wins; if either field is missing, Update probes
            // again later.
            break;
        }
    }

    void Update() {
        // Draw reads this flag only once per window, so a toggle shows up when the next window
        // closes.
        if (toggle.Value.IsDown()) visible.Value = !visible.Value;
        double now = clock.Elapsed.TotalSeconds;
        frames++;
        double elapsed = now - lastSample;
        if (elapsed < interval.Value) return;
        // Average over the window, e.g. 30 frames in 0.5 s gives 60.
        double fps = frames / elapsed;
        string rate = "FG: unavailable";
        try {
            if (stateField == null || countField == null) Probe(now);
            Delegate stateGetter = stateField == null ? null : stateField.GetValue(null) as Delegate;
            Delegate countGetter = countField == null ? null : countField.GetValue(null) as Delegate;
            if (stateGetter != null && countGetter != null) {
                int state = (int)stateGetter.DynamicInvoke();
                // Unboxing needs the exact boxed type (int), so the value is unboxed as int first
                // and then reinterpreted as uint.
                uint count = (uint)(int)countGetter.DynamicInvoke();
                if (state == 3) {
                    // The first window after frame generation reaches state 3 only sets a baseline
                    // and shows "measuring".
                    double rendered = PresentationRate.Measure(previousCount, count, elapsed,
                        haveCount && lastState == 3);
                    rate = !double.IsNaN(rendered)
                        ? "Output: " + Math.Round(rendered).ToString("0") + " FPS (FG)"
                        : "Output: measuring... (FG)";
                } else {
                    rate = state == 2 ? "FG: waiting for gameplay" :
                        state == 1 ? "FG: restart/startup pending" :
                        state < 0 ? "FG: error" : "FG: off";
                }
                // Saved in every state, so the next window can measure from this count.
                previousCount = count;
                lastState = state;
                haveCount = true;
            } else {
                // Clearing these makes the next successful reading a fresh baseline instead of a
                // difference.
                haveCount = false;
                lastState = int.MinValue;
            }
        } catch (Exception exception) {
            haveCount = false;
            lastState = int.MinValue;
            rate = "FG: unavailable";
            // Logs only the first failure, so a missing API does not log every window.
            if (!warned) { Logger.LogWarning("Optional upscaler telemetry unavailable: " + exception.GetType().Name); warned = true; }
        }
        // Frame time comes from the window average: 60 FPS gives 16.7 ms.
        label = "Game: " + Math.Round(fps).ToString("0") + " FPS  |  " + (1000.0 / fps).ToString("0.0") + " ms\n" + rate;
        lastSample = now;
        frames = 0;
        Draw();
    }

    void Draw() {
        TMP_FontAsset font = HGTextMeshProUGUI.defaultLanguageFont;
        // If the game font is not loaded yet, nothing is built; the next window tries again.
        if (!font) return;
        if (!overlay) {
            overlay = new GameObject("Client FPS Overlay", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            DontDestroyOnLoad(overlay);
            Canvas c = overlay.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 32760;
            CanvasScaler s = overlay.GetComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Matching height only means FontSize is in 1080-pixel units and scales with screen
            // height.
            s.referenceResolution = new Vector2(1920f, 1080f); s.matchWidthOrHeight = 1f;
            GameObject t = new GameObject("FPS", typeof(RectTransform), typeof(TextMeshProUGUI));
            t.transform.SetParent(overlay.transform, false);
            text = t.GetComponent<TextMeshProUGUI>();
            // Rich text is off so the label's text shows literally.
            text.raycastTarget = false; text.richText = false; text.enableWordWrapping = false;
            text.color = new Color(.9f, .9f, .87f); text.font = font;
            text.outlineColor = new Color32(15, 18, 23, 255); text.outlineWidth = .18f;
        }
        overlay.SetActive(visible.Value);
        Camera worldCamera = null;
        // Uses the camera of the first HUD whose canvas camera is active and enabled.
        foreach (HUD hud in HUD.readOnlyInstanceList) {
            Canvas source = hud && hudCanvasField != null ? hudCanvasField.GetValue(hud) as Canvas : null;
            if (source && source.worldCamera && source.worldCamera.isActiveAndEnabled) {
                worldCamera = source.worldCamera;
                break;
            }
        }
        Canvas canvas = overlay.GetComponent<Canvas>();
        if (worldCamera) {
            // Layer 5 is Unity's built-in UI layer.
            overlay.layer = text.gameObject.layer = 5;
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = worldCamera;
            // Places the canvas just past the near clip plane so it is not clipped.
            canvas.planeDistance = worldCamera.nearClipPlane + .1f;
            canvas.targetDisplay = worldCamera.targetDisplay;
        } else {
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.worldCamera = null;
            // In a run with no usable HUD camera, the overlay is hidden.
            if (Run.instance) overlay.SetActive(false);
        }
        RectTransform r = text.rectTransform;
        r.anchorMin = r.anchorMax = r.pivot = new Vector2(right.Value ? 1f : 0f, 1f);
        r.anchoredPosition = new Vector2(right.Value ? -margin.Value : margin.Value, -margin.Value);
        // The height allows room for the two label lines at the chosen font size.
        r.sizeDelta = new Vector2(700f, size.Value * 3f);
        text.fontSize = size.Value;
        text.alignment = right.Value ? TextAlignmentOptions.TopRight : TextAlignmentOptions.TopLeft;
        text.text = label;
    }

    /// <summary>
    /// The overlay survives scene loads, so it must be destroyed with the plugin.
    /// </summary>
    void OnDestroy() { if (overlay) Destroy(overlay); }
}
