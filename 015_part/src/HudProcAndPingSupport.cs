/*
 * Installs two other guard sets, then two optional integrations found by type name through
 * reflection, each in its own try block so that a failure in one is logged without stopping the
 * other. The first adds a "conditionalProcs" entry to an external stat dictionary and adds it
 * again after that dictionary's setup runs. The entry formats luck-adjusted on-hit chances through
 * ProcHudPolicy. The second loads sprites from an external ping-icon bundle after its Start runs.
 * It then overrides PingIndicator.GetInteractableIcon by matching names up the target's transform
 * hierarchy with PingVariantPolicy. The icons, keys and resolvedNames fields are shared between
 * loading and resolving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

public static class HudProcAndPingSupport {
    static ManualLogSource log;
    static FieldInfo definitions;
    static Func<float, float, float> lucky;
    static Func<CharacterBody, float> luckOf;
    /// <summary>
    /// Maps a mapping key to its loaded sprite; keys whose art failed to load are left out.
    /// </summary>
    static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
    /// <summary>
    /// Caches the result for each transform name, null included, so repeated pings skip the prefix
    /// scan.
    /// </summary>
    static readonly Dictionary<string, Sprite> resolvedNames = new Dictionary<string, Sprite>(StringComparer.Ordinal);
    /// <summary>
    /// Holds the keys of icons, longest first; an empty array disables the icon override.
    /// </summary>
    static string[] keys = new string[0];

    public static void Install(Harmony harmony, ManualLogSource logger) {
        log = logger;
        // These run outside the try blocks, so an exception from them propagates out of Install.
        CleanupLifecycleGuards.Install(harmony, logger);
        ShrineDroneGuards.Install(harmony, logger);
        try {
            var owner = AccessTools.TypeByName("LookingGlass.StatsDisplay.StatsDisplayClass");
            definitions = AccessTools.Field(owner, "statDictionary");
            var utils = AccessTools.TypeByName("LookingGlass.Utils");
            lucky = (Func<float, float, float>)Delegate.CreateDelegate(typeof(Func<float, float, float>),
                AccessTools.Method(utils, "CalculateChanceWithLuck", new Type[] { typeof(float), typeof(float) }));
            luckOf = (Func<CharacterBody, float>)Delegate.CreateDelegate(typeof(Func<CharacterBody, float>),
                AccessTools.Method(utils, "GetLuckFromCachedUserBody", new Type[] { typeof(CharacterBody) }));
            // Registering now and again as a postfix on SetupDefs keeps the entry present if the
            // dictionary is filled or rebuilt later; the assignment overwrites, so repeats are
            // harmless.
            RegisterStats();
            harmony.Patch(AccessTools.Method(AccessTools.TypeByName("LookingGlass.StatsDisplay.StatsDisplayDefinitions"),
                "SetupDefs"), postfix: new HarmonyMethod(typeof(HudProcAndPingSupport), "RegisterStats"));
            log.LogInfo("Conditional on-hit chance stats registered: zero-chance rows omitted; 1.0-proc hit values with current luck.");
        } catch (Exception e) { log.LogError("Conditional stat extension unavailable: " + e.Message); }

        try {
            var pingType = AccessTools.TypeByName("PingIconsOverhaul.PingIconsOverhaul");
            // Without the ping type, the ping integration is skipped without logging anything.
            if (pingType == null) return;
            harmony.Patch(AccessTools.Method(pingType, "Start"),
                postfix: new HarmonyMethod(typeof(HudProcAndPingSupport), "LoadPingMappings"));
            // Priority.Last places this postfix after the other postfixes, so a match found here
            // decides the final icon.
            harmony.Patch(AccessTools.Method(typeof(PingIndicator), "GetInteractableIcon", new Type[] { typeof(GameObject) }),
                postfix: new HarmonyMethod(typeof(HudProcAndPingSupport), "ResolvePingIcon") { priority = Priority.Last });
            log.LogInfo("Custom ping icon resolver installed for prefab variants and child targets; minimap shares the same native resolver.");
        } catch (Exception e) { log.LogError("Custom ping resolver unavailable: " + e.Message); }
    }

    static void RegisterStats() {
        // The field is static, so it is read with a null instance; a value of another type aborts
        // registration.
        var defs = definitions.GetValue(null) as Dictionary<string, Func<CharacterBody, string>>;
        if (defs == null) throw new InvalidOperationException("LookingGlass stat dictionary changed.");
        defs["conditionalProcs"] = ProcText;
    }

    /// <summary>
    /// A null item definition counts as zero stacks.
    /// </summary>
    static int Count(Inventory inventory, ItemDef item) { return item ? inventory.GetItemCountEffective(item) : 0; }
    /// <summary>
    /// The percent is turned into a 0..1 chance, passed through the luck function and scaled back.
    /// For example, a bleed chance of 150 is clamped to 1.0 before luck is applied.
    /// </summary>
    static float Roll(float percent, float luck) { return lucky(Mathf.Clamp01(percent / 100f), luck) * 100f; }

    static string ProcText(CharacterBody body) {
        if (!body || !body.inventory) return "";
        var inventory = body.inventory;
        float luck = luckOf(body);
        // With the item that lets crits bleed, bleed and crit are combined as independent chances.
        // For example, 20 and 50 give 60.
        float bleed = Roll(body.bleedChance, luck);
        if (Count(inventory, RoR2Content.Items.BleedOnHitAndExplode) > 0)
            bleed = ProcHudPolicy.UnionPercent(bleed, Roll(body.crit, luck));
        int collapse = Count(inventory, DLC1Content.Items.BleedOnHitVoid);
        // The buff adds ten stacks' worth, so two stacks plus the buff give 12 × 10 = 120, which
        // Roll clamps to 100%.
        if (body.HasBuff(DLC1Content.Buffs.EliteVoid)) collapse += 10;
        int missiles = Count(inventory, RoR2Content.Items.Missile);
        // Chances are fixed per item, except sticky bomb, which scales by 5 per stack. Plasma
        // shrimp shows 100 only with no missiles, at least one of its item and a positive shield;
        // zero rows are dropped later by Format.
        var rows = new[] {
            new KeyValuePair<string, float>("Bleed", bleed),
            new KeyValuePair<string, float>("Collapse", Roll(collapse * 10f, luck)),
            new KeyValuePair<string, float>("Sticky bomb", Roll(Count(inventory, RoR2Content.Items.StickyBomb) * 5f, luck)),
            new KeyValuePair<string, float>("Missile", missiles > 0 ? Roll(10f, luck) : 0f),
            new KeyValuePair<string, float>("Plasma shrimp", missiles == 0 && Count(inventory, DLC1Content.Items.MissileVoid) > 0 &&
                body.healthComponent && body.healthComponent.shield > 0 ? 100f : 0f),
            new KeyValuePair<string, float>("Ukulele", Count(inventory, RoR2Content.Items.ChainLightning) > 0 ? Roll(25f, luck) : 0f),
            new KeyValuePair<string, float>("Polylute", Count(inventory, DLC1Content.Items.ChainLightningVoid) > 0 ? Roll(25f, luck) : 0f),
            new KeyValuePair<string, float>("Charged perforator", Count(inventory, RoR2Content.Items.LightningStrikeOnHit) > 0 ? Roll(10f, luck) : 0f)
        };
        var all = rows.ToList();
        // This row is added only when the item is held, so it never appears as a zero row.
        if (Count(inventory, RoR2Content.Items.IgniteOnKill) > 0) all.Add(new KeyValuePair<string, float>("Burn on kill", 100f));
        return ProcHudPolicy.Format(all);
    }

    static void LoadPingMappings() {
        try {
            var type = AccessTools.TypeByName("PingIconsOverhaul.PingIconsOverhaul");
            var bundle = AccessTools.Field(type, "bundle").GetValue(null) as AssetBundle;
            var mappings = AccessTools.Field(type, "INTERACTABLES").GetValue(null) as IDictionary;
            if (!bundle || mappings == null) throw new InvalidOperationException("Ping icon assets not available.");
            // Both caches are cleared before refilling, so names resolved against an earlier
            // mapping do not persist.
            icons.Clear();
            resolvedNames.Clear();
            var missing = new List<string>();
            foreach (DictionaryEntry entry in mappings) {
                var key = entry.Key as string;
                // The value type is read through reflection; each value must have a string field
                // named texName holding the asset name.
                var texture = (string)entry.Value.GetType().GetField("texName").GetValue(entry.Value);
                var sprite = bundle.LoadAsset<Sprite>(texture);
                if (sprite) icons[key] = sprite; else missing.Add(key + "=" + texture);
            }
            // Keys are ordered longest first, with an ordinal tiebreak, so the order is
            // deterministic.
            keys = icons.Keys.OrderByDescending(k => k.Length).ThenBy(k => k, StringComparer.Ordinal).ToArray();
            log.LogInfo("Custom ping/map icon audit: " + icons.Count + " mappings available; missing=" + missing.Count +
                ". Halcyon stage variants use texShrineHalcyonIcon.");
            if (missing.Count > 0) log.LogWarning("Missing ping art: " + string.Join(", ", missing.ToArray()));
        } catch (Exception e) { log.LogError("Ping icon mapping audit failed: " + e.Message); }
    }

    /// <summary>
    /// __0 is the pinged object and __result the icon chosen before this postfix; the result is
    /// left unchanged when no transform name matches.
    /// </summary>
    static void ResolvePingIcon(GameObject __0, ref Sprite __result) {
        if (!__0 || keys.Length == 0) return;
        var transform = __0.transform;
        // Checks the object itself and up to eleven ancestors, nearest first, and stops at the
        // first transform whose name maps to a sprite.
        for (int depth = 0; transform && depth < 12; depth++, transform = transform.parent) {
            string name = transform.name;
            Sprite match;
            if (!resolvedNames.TryGetValue(name, out match)) {
                var key = PingVariantPolicy.FindKey(name, keys);
                match = key == null ? null : icons[key];
                // The cache is emptied once it holds more than 2048 names, which keeps its size
                // bounded.
                if (resolvedNames.Count > 2048) resolvedNames.Clear();
                resolvedNames[name] = match;
            }
            if (match) { __result = match; return; }
        }
    }
}

public static class PingVariantPolicy {
    // Exact and decorated variants inherit the longest matching local mapping.
    public static string FindKey(string name, IEnumerable<string> keys) {
        if (string.IsNullOrEmpty(name)) return null;
        string best = null;
        foreach (var key in keys) {
            // A key matches only as a prefix of the name, ordinal case. For example, key "Barrel"
            // matches "Barrel", "Barrel(Clone)", "Barrel_2" and "Barrel 1", but not "BarrelLarge".
            if (string.IsNullOrEmpty(key) || !name.StartsWith(key, StringComparison.Ordinal)) continue;
            if (name.Length != key.Length) {
                char next = name[key.Length];
                if (next != '(' && next != '_' && next != ' ') continue;
            }
            if (best == null || key.Length > best.Length) best = key;
        }
        return best;
    }
}

public static class ProcHudPolicy {
    /// <summary>
    /// Each input is clamped to 0..100 and the chance that at least one of two independent events
    /// happens is returned: 100 × (1 − (1 − a/100)(1 − b/100)).
    /// </summary>
    public static float UnionPercent(float first, float second) {
        return 100f * (1f - (1f - Math.Min(100f, Math.Max(0f, first)) / 100f) *
            (1f - Math.Min(100f, Math.Max(0f, second)) / 100f));
    }

    /// <summary>
    /// Labels must match the row names built in ProcText exactly; any other label gets the fallback
    /// colour.
    /// </summary>
    public static string EffectColor(string effect) {
        switch (effect) {
            case "Bleed": return "#FF6464";
            case "Collapse": return "#D291FF";
            case "Sticky bomb": return "#FFC46B";
            case "Missile": return "#A8DD83";
            case "Plasma shrimp": return "#E293FF";
            case "Ukulele": return "#78DFFF";
            case "Polylute": return "#BF9BFF";
            case "Charged perforator": return "#FFE477";
            case "Burn on kill": return "#FF9A59";
            default: return "#F5C96B";
        }
    }

    public static string Format(IEnumerable<KeyValuePair<string, float>> rows) {
        var text = new StringBuilder();
        int shown = 0;
        foreach (var row in rows) {
            // NaN, infinite and non-positive values are skipped, and the header is written only
            // before the first shown row, so input with no positive rows yields an empty string.
            if (float.IsNaN(row.Value) || float.IsInfinity(row.Value) || row.Value <= 0f) continue;
            if (shown++ == 0) text.Append("<size=80%>On-hit chances (1.0 proc, luck applied)</size>\n");
            // Values are capped at 100 and printed with invariant culture and at most two
            // decimals; for example, 33.333 prints as "33.33" and 0.004 as "<0.01".
            float cap = Math.Min(100f, row.Value);
            text.Append(row.Key).Append(": <color=").Append(EffectColor(row.Key)).Append(">")
                .Append(cap < .01f ? "<0.01" : cap.ToString("0.##", CultureInfo.InvariantCulture)).Append("%</color>\n");
        }
        return text.ToString();
    }
}
