/*
 * Tests that legacy asset paths resolve through Addressables, that patches skip objects which are
 * absent, and that void ramp and trade rules apply only in their narrow cases. Returned objects
 * are checked by name: a "(Clone)" suffix shows an instantiated prefab rather than the bare asset.
 */
using System.Linq;
using Example.Scenarios;
using KinematicCharacterController;
using Xunit;

namespace Pack.Tests
{
    public class Part013MapIconResources
    {
        [Fact]
        public void MissingLegacyAssetsComeFromAddressables()
        {
            _ = Game.Instance;
            Assert.Equal("texShrineIconOutlined", Part013.MinimapIcon("Textures/MiscIcons/texShrineIconOutlined").name);
            // Only the exact legacy path is mapped; the same file name under another folder still
            // returns null.
            Assert.Null(Part013.MinimapIcon("Textures/Other/texShrineIconOutlined"));
            Assert.Equal("matIsFrozen", Part013.FrozenOverlay().name);
            Assert.Equal("AffixEarthBodyAttachment(Clone)", Part013.EarthAttachment().name);
            Assert.Equal("LoadoutButton(Clone)", Part013.LobbyButtonPrefab().name);
        }

        [Fact]
        public void MissingObjectsAreSkipped()
        {
            _ = Game.Instance;
            Assert.Equal("no ghost", Part013.Boomerang(false));
            // With a ghost present, the boomerang's scale becomes 2 on every axis, as formatted by
            // Vector3.ToString.
            Assert.Equal("(2.00, 2.00, 2.00)", Part013.Boomerang(true));
            // AddInteractable returns "False" and DestroyChips returns "done" in both runs, so
            // these cases only require that nothing throws.
            Assert.Equal("False", Part013.AddInteractable(true));
            Assert.Equal("False", Part013.AddInteractable(false));
            Assert.Equal("done", Part013.DestroyChips(true));
            Assert.Equal("done", Part013.DestroyChips(false));
            // With no storm the text is an empty quoted string; with one it reads "Storm level 2".
            Assert.Equal("\"\"", Part013.StormText(false));
            Assert.Equal("\"Storm level 2\"", Part013.StormText(true));
        }

        [Fact]
        public void VoidRampsMoveOnlyInTheVoidRaidAndTradesDropNone()
        {
            _ = Game.Instance;
            // A VoidRampController is added only for scene "voidraid" and object
            // "mdlGTLRampRight". Any other scene or object gets null.
            Assert.IsType(Game.Type("VoidRampController"), Part013.VoidRamp("voidraid", "mdlGTLRampRight"));
            Assert.Null(Part013.VoidRamp("moon", "mdlGTLRampRight"));
            Assert.Null(Part013.VoidRamp("voidraid", "mdlGTLFloor"));
            // The -1 entry is dropped from the trade offers, and 1 and 2 keep their order.
            Assert.Equal(new[] { 1, 2 }, Part013.TradeOffers(1, -1, 2).Select(p => p.value));
        }
    }
}
