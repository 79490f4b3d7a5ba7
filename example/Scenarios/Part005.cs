// The game's part for 005 ModOptionsBridge: the options menu shows the pages in its collection;
// this reads them back after the bridge's Start has run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Example.Scenarios
{
    public static class Part005
    {
        /// <summary>Each options page: mod GUID, number of options and description.</summary>
        public static List<(string guid, int options, string description)> Pages()
        {
            Type manager = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("RiskOfOptions.ModSettingsManager")).First(t => t != null);
            var pages = new List<(string, int, string)>();
            foreach (object page in (IEnumerable)manager.GetField("OptionCollection", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
            {
                Type type = page.GetType();
                pages.Add(((string)type.GetProperty("ModGuid").GetValue(page), ((ICollection)type.GetProperty("Options").GetValue(page)).Count,
                    (string)type.GetProperty("Description").GetValue(page)));
            }
            return pages;
        }

        public static void Run()
        {
            foreach (var page in Pages()) Console.WriteLine("Options page " + page.guid + ": " + page.options + " options");
        }
    }
}
