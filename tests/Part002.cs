using Example.Scenarios;
using RoR2;
using RoR2.UI;
using Xunit;

namespace Pack.Tests
{
    public class Part002SkinPortraits
    {
        public Part002SkinPortraits() { _ = Game.Instance; }

        [Fact]
        public void RefreshedCardGetsOnePortraitCard()
        {
            AllyCardController card = Part002.MakeCard((BodyIndex)50, 1);
            Assert.Single(card.gameObject.GetComponents(Game.Type("PortraitCard")));
            Part002.Destroy(card);
        }

        [Fact]
        public void SkinnedAllyShowsASnapshotAfterTwoSecondsAndTheStandardPortraitOnDefaultSkin()
        {
            AllyCardController card = Part002.MakeCard((BodyIndex)51, 2);
            Assert.Equal("StandardPortrait", Part002.After(card, 1f).name);
            var shot = Part002.After(card, 1.5f);
            Assert.Equal(("SkinPortrait_51:2", 192, 192), (shot.name, shot.width, shot.height));
            card.sourceMaster.GetBody().skinIndex = 0;
            Assert.Equal("StandardPortrait", Part002.After(card, 0.1f).name);
            Part002.Destroy(card);
        }

        [Fact]
        public void ModelWithoutMeshKeepsTheStandardPortraitAfterEveryRetry()
        {
            AllyCardController card = Part002.MakeCard((BodyIndex)52, 1, withMesh: false);
            Assert.Equal("StandardPortrait", Part002.After(card, 9f).name);
            Part002.Destroy(card);
        }
    }
}
