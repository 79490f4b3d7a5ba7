using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Example.Scenarios;
using Xunit;

namespace Pack.Tests
{
    public class Part005ModOptionsBridge
    {
        private static BaseUnityPlugin Bridge => Chainloader.PluginInfos["RenveNor.ModOptionsBridge"].Instance;

        [Fact]
        public void AnotherPluginsSettingsGetOnePageWithDescription()
        {
            _ = Game.Instance;
            var page = Assert.Single(Part005.Pages(), p => p.guid == "LocalMods.SkinPortraits");
            Assert.Equal(1, page.options);
            Assert.StartsWith("Existing mod settings", page.description);
        }

        [Fact]
        public void APluginThatAlreadyHasAPageIsSkipped()
        {
            _ = Game.Instance;
            var before = Part005.Pages();
            IEnumerator start = (IEnumerator)Game.Call(Bridge, "Start");
            while (start.MoveNext()) { }
            Assert.Equal(before, Part005.Pages());
        }

        [Fact]
        public void LongEntriesGetAnIntProxyThatWritesBackUnlessOutOfRange()
        {
            _ = Game.Instance;
            var file = new ConfigFile(System.IO.Path.Combine(Game.Instance.Root, "long-test.cfg"), true);
            ConfigEntry<long> small = file.Bind("S", "Small", 5L, "d"), big = file.Bind("S", "Big", 3000000000L, "d");
            Assert.Null(Game.Call(Bridge, "MakeOption", big, "test.long"));
            object option = Game.Call(Bridge, "MakeOption", small, "test.long");
            var proxy = (ConfigEntry<int>)option.GetType().GetProperty("Entry").GetValue(option);
            Assert.Equal(5, proxy.Value);
            proxy.Value = 9;
            Assert.Equal(9L, small.Value);
        }
    }
}
