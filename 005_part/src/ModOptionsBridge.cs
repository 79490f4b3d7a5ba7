/*
 * After Risk of Options has registered its pages, this code walks the loaded BepInEx plugins and
 * adds a page for each plugin that has no page yet. Each page gets one option per config entry
 * whose type maps to a Risk of Options control. Start runs as a coroutine, and MakeOption picks
 * the control or returns null so that unsupported entries are skipped. Long entries are edited
 * through an int proxy stored in this plugin's own config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;

// Shows existing client config files in Risk of Options without modifying those mods
[BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.HardDependency)]
[BepInPlugin("RenveNor.ModOptionsBridge", "Client Side Settings Support", "1.0.0")]
public class ModOptionsBridge : BaseUnityPlugin
{
    private IEnumerator Start()
    {
        // Waiting two frames lets pages that other plugins register in their first frames show up
        // as existing before the scan.
        yield return null;
        yield return null;

        // Preserve built-in settings and previous pages
        HashSet<string> existing = new HashSet<string>();
        // OptionCollection is non-public and static, so it is read by reflection; if it is missing
        // or not enumerable, the coroutine stops without adding any page.
        FieldInfo field = typeof(ModSettingsManager).GetField("OptionCollection", BindingFlags.NonPublic | BindingFlags.Static);
        IEnumerable collections = field == null ? null : field.GetValue(null) as IEnumerable;
        if (collections == null) { Logger.LogWarning("Settings collection unavailable; no duplicate pages will be added."); yield break; }
        // Collections exposing ModGuid are recorded, so mods that already have pages keep them.
        foreach (object collection in collections) { PropertyInfo guid = collection.GetType().GetProperty("ModGuid"); if (guid != null) existing.Add((string)guid.GetValue(collection, null)); }

        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
        {
            // Skip self frameworks and already handled pages
            if (info.Instance == null || info.Instance == this || existing.Contains(info.Metadata.GUID)) continue;
            if (info.Metadata.GUID.StartsWith("com.bepis.r2api") || info.Metadata.GUID.IndexOf("BepInEx", StringComparison.OrdinalIgnoreCase) >= 0) continue;

            int added = 0;
            foreach (ConfigDefinition definition in info.Instance.Config.Keys)
            {
                ConfigEntryBase entry = info.Instance.Config[definition];
                // Each entry is wrapped on its own, so an exception skips only that option and the
                // rest of the page is still built.
                try
                {
                    BaseOption option = MakeOption(entry, info.Metadata.GUID);
                    if (option == null) continue;
                    ModSettingsManager.AddOption(option, info.Metadata.GUID, info.Metadata.Name);
                    added++;
                }
                catch (Exception ex) { Logger.LogWarning("Skipped option " + info.Metadata.Name + "/" + definition.Key + ": " + ex.Message); }
            }

            // Only plugins with at least one added option get a description, a log line and a
            // place in the existing set.
            if (added > 0)
            {
                existing.Add(info.Metadata.GUID);
                ModSettingsManager.SetModDescription("Existing mod settings exposed by Client Side Settings Support. Restart Risk of Rain 2 after changing these settings.", info.Metadata.GUID, info.Metadata.Name);
                Logger.LogInfo("Added settings page: " + info.Metadata.Name + " (" + added + " options)");
            }
        }
    }

    private BaseOption MakeOption(ConfigEntryBase entry, string guid)
    {
        if (entry is ConfigEntry<bool> boolEntry) return new CheckBoxOption(boolEntry, true);
        if (entry is ConfigEntry<int> intEntry) return new IntFieldOption(intEntry, true);
        if (entry is ConfigEntry<float> floatEntry) return new FloatFieldOption(floatEntry, true);
        if (entry is ConfigEntry<string> stringEntry) return new StringInputFieldOption(stringEntry, true);
        if (entry is ConfigEntry<KeyboardShortcut> shortcutEntry) return new KeyBindOption(shortcutEntry, true);
        // Enums are checked after the exact types, and any enum entry becomes a ChoiceOption over
        // the base entry.
        if (entry.SettingType.IsEnum) return new ChoiceOption(entry, true);
        if (entry is ConfigEntry<long> original)
        {
            // Out-of-range values skip the entry rather than truncate it, for example 3000000000
            // is above int.MaxValue 2147483647.
            if (original.Value < int.MinValue || original.Value > int.MaxValue) return null;
            // Bridge int-only UI back to the original long entry
            ConfigEntry<int> proxy = Config.Bind(guid + "." + entry.Definition.Section, entry.Definition.Key, (int)original.Value, entry.Description.Description);
            // Bind can return a value saved earlier in this plugin's config, so the proxy is reset
            // to the long entry's current value.
            proxy.Value = (int)original.Value;
            // Each edit in the menu is copied back to the long entry.
            proxy.SettingChanged += delegate { original.Value = proxy.Value; };
            return new IntFieldOption(proxy, true);
        }
        return null;
    }
}
