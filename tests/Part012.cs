/*
 * Tests for skin compatibility. Survivor display controllers whose skin list is stale, inactive or
 * unset all end up holding the catalog list itself, and the log reports 3 synchronized lists. The
 * Anakin Mercenary repair rebinds mesh replacements and renderer infos to the body and sword
 * renderers and clears the runtime skin. A skin with an unexpected layout is left as it was, with
 * a log line saying so.
 */
using Example.Scenarios;
using Xunit;

namespace Pack.Tests
{
    public class Part012SkinCompatibility
    {
        [Fact]
        public void DisplayControllersTakeTheCatalogListAndOnlyChangedOnesCount()
        {
            _ = Game.Instance;
            var o = Part012.SyncOnce();
            // Assert.Same requires the catalog's own list object, not an equal copy.
            Assert.Same(o.catalog, o.stale.skins);
            Assert.Same(o.catalog, o.inactive.skins);
            Assert.Same(o.catalog, o.unset.skins);
            Assert.Contains("Synchronized 3 survivor display skin lists with SkinCatalog. Client-side cosmetics only.", o.log);
        }

        [Fact]
        public void AnakinMercIsReboundAndABadLayoutIsSkipped()
        {
            _ = Game.Instance;
            var o = Part012.SyncOnce();
            var p = o.anakin.skinDefParams;
            Assert.Same(o.body, p.meshReplacements[0].renderer);
            Assert.Same(o.sword, p.meshReplacements[1].renderer);
            Assert.Same(o.body, p.rendererInfos[0].renderer);
            Assert.Same(o.sword, o.anakin.rendererInfos[1].renderer);
            Assert.True(o.runtimeSkinCleared);
            // The bad layout must stay unchanged, and the repair must log that it was skipped.
            Assert.True(o.badLayoutKept);
            Assert.Contains("Anakin repair skipped: unexpected skin layout.", o.log);
        }
    }
}
