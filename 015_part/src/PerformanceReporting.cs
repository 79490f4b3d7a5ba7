/*
 * Collects frame intervals, optional minimap scan timings and GC figures for each run and writes
 * three log lines when the run ends. Frame intervals go into a fixed 1 ms histogram, so memory
 * does not grow with run length. Run start and destroy events reset and flush the data, while
 * SampleFrame and SetFocus depend on a caller outside this class. Scan timings come from a Harmony
 * prefix and finalizer pair on another mod's methods, found by name and skipped if absent; they
 * reach the report through the static instance. A four-slot ring of recent scan frames lets a slow
 * interval be matched with a scan in the previous frame.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

public sealed class FrameIntervalHistogram {
    /// <summary>
    /// Buckets 0 to 999 hold whole milliseconds; bucket 1000 holds every interval of 1000 ms or
    /// more.
    /// </summary>
    readonly int[] buckets = new int[1001];
    public int Count { get; private set; }
    public int Over50 { get; private set; }
    public int Over100 { get; private set; }
    public float Maximum { get; private set; }
    public void Clear() { Array.Clear(buckets, 0, buckets.Length); Count = Over50 = Over100 = 0; Maximum = 0; }
    /// <summary>
    /// !(ms &gt; 0f) rejects zero, negatives and NaN. Example: 16.7 ms truncates to bucket 16.
    /// </summary>
    public void Add(float ms) { if (!(ms > 0f) || float.IsInfinity(ms)) return; int bucket = ms >= 1000f ? 1000 : (int)ms;
        buckets[bucket]++; Count++; if (ms > 50f) Over50++; if (ms > 100f) Over100++; if (ms > Maximum) Maximum = ms; }
    /// <summary>
    /// Returns the first bucket whose running total reaches ceil(Count × quantile), with a minimum
    /// of 1. Example: 200 samples at 0.95 give a target of 190.
    /// </summary>
    public int PercentileBucket(double quantile) { if (Count == 0) return -1; int target = Math.Max(1, (int)Math.Ceiling(Count *
        Math.Min(1, Math.Max(0, quantile)))); int seen = 0; for (int i = 0; i < buckets.Length; i++) { seen += buckets[i]; if (seen >= target) return i; } return 1000; }
}

public sealed class RuntimePerformanceReport : IDisposable {
    static RuntimePerformanceReport instance;
    readonly ConfigEntry<bool> enabled;
    readonly ManualLogSource log;
    readonly FrameIntervalHistogram frames = new FrameIntervalHistogram();
    /// <summary>
    /// Slot is frame &amp; 3; the stored frame number shows whether a slot's cost belongs to the
    /// frame being checked, and -1 means empty.
    /// </summary>
    readonly int[] scanFrames = new[] { -1, -1, -1, -1 };
    readonly double[] scanCosts = new double[4];
    Run run; SceneDef scene; int gcStart, scans, staticScans, correlated; long heapStart; double scanTotal, scanMax, staticTotal, staticMax;
    bool focused = true;

    RuntimePerformanceReport(ConfigFile config, ManualLogSource logger) {
        log = logger;
        enabled = config.Bind("Diagnostics", "Performance report", true,
            "Write one bounded frame-interval, GC and minimap scan report at run end to investigate stutters. No per-frame logging or gameplay changes. Disable after testing if desired.");
        focused = Application.isFocused;
        Run.onRunStartGlobal += StartRun;
        Run.onRunDestroyGlobal += EndRun;
    }
    public static RuntimePerformanceReport Attach(ConfigFile config, Harmony harmony, ManualLogSource logger) {
        var report = new RuntimePerformanceReport(config, logger); instance = report;
        Type target = AccessTools.TypeByName("MiniMapMod.MiniMapPlugin");
        if (target != null) {
            foreach (var name in new[] { "ScanScene", "ScanStaticTypes" }) { var method = AccessTools.Method(target, name, Type.EmptyTypes);
                if (method == null) { logger.LogWarning("Optional scan timing unavailable: " + name); continue; }
                try { harmony.Patch(method, prefix: new HarmonyMethod(typeof(RuntimePerformanceReport), nameof(BeginScan)), finalizer: new HarmonyMethod(typeof(RuntimePerformanceReport), nameof(EndScan))); }
                catch (Exception e) { logger.LogWarning("Optional scan timing unavailable: " + name + ": " + e.Message); }
            }
        }
        logger.LogInfo("Bounded performance reporting ready: one summary per run, game-frame intervals rather than generated-frame FPS.");
        return report;
    }
    /// <summary>
    /// Run uses Unity's truth test, so a destroyed run stops recording.
    /// </summary>
    bool Recording { get { return enabled.Value && run; } }
    void StartRun(Run value) {
        run = value; scene = null; frames.Clear(); scans = staticScans = correlated = 0; scanTotal = scanMax = staticTotal = staticMax = 0;
        for (int i = 0; i < scanFrames.Length; i++) { scanFrames[i] = -1; scanCosts[i] = 0; }
        // The heap is sampled only when the report is enabled; otherwise the start value is 0.
        gcStart = GC.CollectionCount(0); heapStart = enabled.Value ? GC.GetTotalMemory(false) : 0;
    }
    /// <summary>
    /// Clearing scene makes the next sample only re-baseline, so the first interval after a focus
    /// change is dropped.
    /// </summary>
    public void SetFocus(bool value) { focused = value; scene = null; }
    public void SampleFrame() {
        if (!Recording || !focused || Time.timeScale == 0f) { scene = null; return; }
        var current = SceneCatalog.mostRecentSceneDef;
        // Only scenes whose type is Stage are sampled; any other scene clears the baseline.
        if (!current || current.sceneType != SceneType.Stage) { scene = null; return; }
        // The first frame of a new scene only records the scene, so the interval spanning the load
        // is excluded.
        if (scene != current) { scene = current; return; }
        float ms = Time.unscaledDeltaTime * 1000f; frames.Add(ms);
        // This interval began in the previous frame, so a scan counts only if its slot still
        // records exactly frame - 1 with a cost of at least 2 ms.
        int frame = Time.frameCount - 1, slot = frame & 3;
        if (ms > 50f && scanFrames[slot] == frame && scanCosts[slot] >= 2) correlated++;
    }
    static void BeginScan(out long __state) {
        // A state of 0 marks an untimed call, and EndScan ignores it.
        __state = instance != null && instance.Recording ? Stopwatch.GetTimestamp() : 0;
    }
    /// <summary>
    /// As a finalizer, this also runs when the scan throws, so such calls are still timed.
    /// </summary>
    static void EndScan(long __state, MethodBase __originalMethod) {
        var report = instance; if (__state == 0 || report == null || !report.Recording) return;
        // Converts Stopwatch ticks to milliseconds using the timer's frequency.
        double cost = (Stopwatch.GetTimestamp() - __state) * (1000.0 / Stopwatch.Frequency);
        if (__originalMethod.Name == "ScanScene") { report.scans++; report.scanTotal += cost; report.scanMax = Math.Max(report.scanMax, cost); }
        else { report.staticScans++; report.staticTotal += cost; report.staticMax = Math.Max(report.staticMax, cost); }
        int frame = Time.frameCount, slot = frame & 3;
        // A slot from an older frame is reset before use; several scans in one frame keep only the
        // largest cost.
        if (report.scanFrames[slot] != frame) { report.scanFrames[slot] = frame; report.scanCosts[slot] = 0; }
        report.scanCosts[slot] = Math.Max(report.scanCosts[slot], cost);
    }
    /// <summary>
    /// Example: bucket 16 prints "&lt;17ms"; the top bucket prints "&gt;=1000ms".
    /// </summary>
    string Bound(double quantile) { int value = frames.PercentileBucket(quantile); return value < 0 ? "n/a" : value == 1000 ? ">=1000ms" : "<" + (value + 1) + "ms"; }
    void EndRun(Run value) {
        // Ignores the destruction of any run other than the one being recorded.
        if (run != value) return;
        if (enabled.Value && frames.Count > 0) {
            log.LogInfo("Performance report: stage frames=" + frames.Count + "; median=" + Bound(0.5) + "; p95=" + Bound(0.95) + "; p99=" + Bound(0.99) + "; max=" + frames.Maximum.ToString("F1") + "ms; over50ms=" + frames.Over50 + "; over100ms=" + frames.Over100 + ". Includes stage initialization; paused/unfocused frames and first intervals after context changes excluded.");
            log.LogInfo("Performance scan report (inclusive timings, overlapping counters): ScanScene count=" + scans + "; mean=" + (scans == 0 ? 0 : scanTotal / scans).ToString("F3") + "ms; max=" + scanMax.ToString("F3") + "ms; ScanStaticTypes count=" + staticScans + "; mean=" + (staticScans == 0 ? 0 : staticTotal / staticScans).ToString("F3") + "ms; max=" + staticMax.ToString("F3") + "ms; >50ms intervals with preceding >=2ms scan=" + correlated + ". Correlation does not prove causation.");
            log.LogInfo("Performance memory report: gen0 collections during run=" + (GC.CollectionCount(0) - gcStart) + "; managed used heap at start=" + (heapStart / 1048576.0).ToString("F1") + "MiB; at end=" + (GC.GetTotalMemory(false) / 1048576.0).ToString("F1") + "MiB. Heap snapshots are not allocation rates, peak process memory or proof of a leak; no forced GC was requested.");
        }
        run = null; scene = null;
    }
    /// <summary>
    /// Unsubscribes both run events and clears the static instance only if it still points to this
    /// report.
    /// </summary>
    public void Dispose() { Run.onRunStartGlobal -= StartRun; Run.onRunDestroyGlobal -= EndRun; if (instance == this) instance = null; run = null; scene = null; }
}
