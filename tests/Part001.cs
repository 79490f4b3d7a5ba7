using Example.Scenarios;
using Xunit;

namespace Pack.Tests
{
    public class Part001CombinedRuntimeSupport
    {
        public Part001CombinedRuntimeSupport() { _ = Game.Instance; }

        [Fact]
        public void AwakeInstallsEveryGuardAndLogsIt()
        {
            Assert.Contains(BepInEx.Logging.Logger.History, e => e.Data.ToString() == "Installed Starstorm missing difficulty cleanup guard; all registered difficulty resets retained.");
        }

        [Theory]
        [InlineData(false, false, false, false, "no mesh")]    // GuardMesh: a missing mesh ends MakeThicc quietly
        [InlineData(false, true, false, false, "widened")]
        [InlineData(true, true, false, true, "unchanged")]     // ThiccModelReady: scarf to remove is missing
        [InlineData(true, true, true, true, "widened")]
        public void ThiccifyRunsOnlyOnReadyModels(bool huntress, bool mesh, bool scarf, bool removeScarf, string seen)
        {
            Assert.Equal(seen, Part001.MakeThicc(huntress, mesh, scarf, removeScarf));
        }

        [Fact]
        public void MsuCleanupAddsNoHelperAndStillDestroysAnExistingModel()
        {
            Assert.Equal(0, Part001.DestroyDisplayModel(false).helpers);
            Assert.Equal((1, true), Part001.DestroyDisplayModel(true));
        }

        [Fact]
        public void PingNotifiesOnlyLocalMasters()
        {
            Assert.Equal(0, Part001.PingItem(false));
            Assert.Equal(1, Part001.PingItem(true));
        }

        [Theory]
        [InlineData(false, true, 0)]
        [InlineData(true, false, 0)]
        [InlineData(true, true, 3)]
        public void ChimeraBarCountsOnlyRegisteredItemsInAnInventory(bool registered, bool inventory, int segments)
        {
            Assert.Equal(segments, Part001.HealthBarSegments(registered, inventory));
        }

        [Fact]
        public void OrbArrivalSkipsTheExtraStrikeOnADeadTarget()
        {
            Assert.Equal((1, 0), Part001.StrikeOrb(false));
            Assert.Equal((1, 1), Part001.StrikeOrb(true));
        }

        [Fact]
        public void DifficultyResetSkipsALostEntryAndResetsTheRest()
        {
            Assert.Equal("1", Part001.ResetDifficulties(true));
        }

        [Theory]
        [InlineData(false, false, 0)]
        [InlineData(true, false, 0)]
        [InlineData(true, true, 1)]
        public void InteractablesNeedAPoolWithCategories(bool pool, bool categories, int added)
        {
            Assert.Equal(added, Part001.AddInteractables(pool, categories));
        }

        [Theory]
        [InlineData(false, true, "")]
        [InlineData(true, false, "")]
        [InlineData(true, true, "Commando:default")]
        public void MannequinPreviewWaitsForSurvivorAndLoadout(bool survivor, bool loadout, string shown)
        {
            Assert.Equal(shown, Part001.ApplyMannequin(survivor, loadout));
        }
    }
}
