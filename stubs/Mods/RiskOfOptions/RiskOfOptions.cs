// Stand-in for the options-menu mod (not the real mod): it keeps one page per mod GUID, each with
// its options and description, in the private static OptionCollection that callers read.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "Options Menu", "2.8.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }

    public class ModPage
    {
        public ModPage(string guid, string name) { ModGuid = guid; ModName = name; }
        public string ModGuid { get; }
        public string ModName { get; }
        public string Description { get; set; } = "";
        public List<Options.BaseOption> Options { get; } = new List<Options.BaseOption>();
    }

    public static class ModSettingsManager
    {
        private static readonly List<ModPage> OptionCollection = new List<ModPage>();

        private static ModPage Page(string guid, string name)
        {
            ModPage page = OptionCollection.Find(p => p.ModGuid == guid);
            if (page == null) OptionCollection.Add(page = new ModPage(guid, name));
            return page;
        }
        /// <summary>
        /// The option is only stored on its page in this stub. The real Risk of Options also lists
        /// it in its in-game settings menu.
        /// </summary>
        public static void AddOption(Options.BaseOption option, string modGuid, string modName) { Page(modGuid, modName).Options.Add(option); }
        public static void SetModDescription(string description, string modGuid, string modName) { Page(modGuid, modName).Description = description; }
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, bool restartRequired) { Entry = entry; RestartRequired = restartRequired; }
        public ConfigEntryBase Entry { get; }
        public bool RestartRequired { get; }
    }
    public class CheckBoxOption : BaseOption { public CheckBoxOption(ConfigEntry<bool> e, bool restartRequired) : base(e, restartRequired) { } }
    public class IntFieldOption : BaseOption { public IntFieldOption(ConfigEntry<int> e, bool restartRequired) : base(e, restartRequired) { } }
    public class FloatFieldOption : BaseOption { public FloatFieldOption(ConfigEntry<float> e, bool restartRequired) : base(e, restartRequired) { } }
    public class StringInputFieldOption : BaseOption { public StringInputFieldOption(ConfigEntry<string> e, bool restartRequired) : base(e, restartRequired) { } }
    public class KeyBindOption : BaseOption { public KeyBindOption(ConfigEntry<KeyboardShortcut> e, bool restartRequired) : base(e, restartRequired) { } }
    public class ChoiceOption : BaseOption { public ChoiceOption(ConfigEntryBase e, bool restartRequired) : base(e, restartRequired) { } }
}
