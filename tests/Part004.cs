using System;
using Example.Scenarios;
using UnityEngine;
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
            Part004.ScanStage();
            Assert.Equal("PlateMarker", Part004.Marker(stage.plate).wrapper);
            Assert.Equal("RepairMarker", Part004.Marker(stage.drone).wrapper);
            stage.plate.SetActive(false);
            UnityEngine.Object.Destroy(stage.drone);
            Part004.ScanStage();
            Assert.Null(Part004.Marker(stage.plate).wrapper);
            Assert.Null(Part004.Marker(stage.drone).wrapper);
            UnityEngine.Object.Destroy(stage.root);
        }

        [Fact]
        public void MarkersAreRestyledShowPingIconsAndReplaceMysteryIcons()
        {
            _ = Game.Instance;
            var stage = Part004.SpawnStage();
            Part004.ScanStage();
            var image = Part004.Marker(stage.pressed).image;
            Assert.Equal(new Color(.35f, 1f, .45f), image.color);
            Assert.Equal(new Vector2(11f, 11f), image.rectTransform.sizeDelta);
            Assert.Equal("texShrineChancePing", Part004.Marker(stage.shrine).image.sprite.name);
            Assert.Equal("UniqueMarker", Part004.Marker(stage.chest).wrapper);
            UnityEngine.Object.Destroy(stage.root);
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
