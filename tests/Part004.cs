using System;
using Example.Scenarios;
using Xunit;

namespace Pack.Tests
{
    public class Part004MiniMapDlcSupport
    {
        [Fact]
        public void ScanTracksActivePlatesAndRepairDronesOnly()
        {
            _ = Game.Instance;
            var stage = Part004.SpawnStage();
            Assert.Equal(new[] { "PlateMarker:PressurePlate:True", "RepairMarker:BrokenDrone1(Clone):True" }, Part004.ScanStage());
            stage.plate.SetActive(false);
            UnityEngine.Object.Destroy(stage.drone);
            Assert.Empty(Part004.ScanStage());
            UnityEngine.Object.Destroy(stage.plate);
        }

        [Fact]
        public void IconPoliciesKeepTheirRules()
        {
            Type policy = Game.Type("MiniMapIconPolicy");
            Assert.True((bool)Game.Call(policy, "HideDestructible", "ExplosivePotDestructibleBody"));
            Assert.False((bool)Game.Call(policy, "HideDestructible", "Barrel1"));
            Assert.False((bool)Game.Call(policy, "ShouldMatchPing", "Chest", true, false));
            Assert.True((bool)Game.Call(policy, "ShouldMatchPing", "Chest", true, true));
            Assert.False((bool)Game.Call(policy, "ShouldMatchPing", "Minion", false, false));
            Assert.True((bool)Game.Call(policy, "IsRepairDrone", "BrokenTurret", "TURRET_CONTEXT", false, true));
            Assert.False((bool)Game.Call(policy, "IsRepairDrone", "Drone1", "DRONE_CONTEXT", true, true));
            Assert.True((bool)Game.Call(policy, "ShouldReplaceExisting", "Textures/MiscIcons/TEXMYSTERYICON", false));
            Assert.False((bool)Game.Call(policy, "ShouldReplaceExisting", "Textures/MiscIcons/texChest", false));
        }
    }
}
