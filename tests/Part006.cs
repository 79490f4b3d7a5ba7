using System;
using System.IO;
using System.Linq;
using Example.Scenarios;
using RoR2;
using UnityEngine;
using Xunit;

namespace Pack.Tests
{
    public class Part006Patcher
    {
        [Fact]
        public void PrefabClonesOfTheThreeCloneRulesStayLocal()
        {
            _ = Game.Instance;
            Assert.Equal(new[] { false, false, false }, Part006.NetworkedClones());
        }

        [Fact]
        public void LaserHookAimsAlongTheRayTheGameLeft()
        {
            _ = Game.Instance;
            Ray aim = Part006.LaserAim(new Ray(Vector3.zero, Vector3.forward));
            Assert.Equal(new Vector3(0f, 0f, 10f), aim.origin);
            Assert.Equal(Vector3.forward, aim.direction);
        }

        [Fact]
        public void InvisibilityGoesThroughTheAccessors()
        {
            _ = Game.Instance;
            Assert.False(Part006.HiddenModelVisible());
        }

        [Fact]
        public void CommandQueueIconsLoadThroughQueueIconSupport()
        {
            _ = Game.Instance;
            var slot = Part003.MakeSlot();
            Part003.SetPickupIcon(slot, Part003.HeldIcon("QueuedIcon"));
            Assert.NotNull(slot.GetComponent(Game.Type("QueueIconLoader")));
            Assert.Equal("QueuedIcon", slot.sprite.name);
        }

        [Fact]
        public void PurchaseDelayIsNoLongerAnUpdateMessage()
        {
            _ = Game.Instance;
            Assert.Equal((0.5f, false), Part006.PurchaseDelay());
        }

        [Fact]
        public void MusicTrackOfAMissingSceneIsMinusOne()
        {
            _ = Game.Instance;
            Assert.Equal("track-1", Part006.TrackFor(null));
            SceneDef scene = ScriptableObject.CreateInstance<SceneDef>();
            scene.sceneDefIndex = 4;
            Assert.Equal("track4", Part006.TrackFor(scene));
        }

        [Fact]
        public void QualityHookAlsoFindsTheJunkDroneDrop()
        {
            _ = Game.Instance;
            Assert.Equal(1, Part006.QualityDropSites("JunkDroneRandomItems", "SpawnJunkDrop"));
            Assert.Equal(1, Part006.QualityDropSites("RoR2.PickupDropletController", "CreatePickupDroplet"));
            Assert.Equal(0, Part006.QualityDropSites("OtherMod", "SpawnJunkDrop"));
        }

        [Fact]
        public void ReviewedDllIsPatchedOnceAndAnUnreviewedOneOnlyWarns()
        {
            string plugins = Path.Combine(Game.Instance.Root, "scratch-" + Guid.NewGuid().ToString("N"));
            string reviewed = Path.Combine(plugins, "Ultron", "Ultron.dll"), other = Path.Combine(plugins, "Music", "MusicMod.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(reviewed));
            Directory.CreateDirectory(Path.GetDirectoryName(other));
            File.Copy(Path.Combine(Game.Instance.Root, "BepInEx", "plugins", "Ultron", "Ultron.dll.parlay-original"), reviewed);
            File.Copy(reviewed, other);
            var first = Part006.Apply(plugins);
            Assert.Contains("Applied reviewed compatibility change: local-display to Ultron.dll", first);
            Assert.Contains("Unreviewed MusicMod.dll; compatibility change skipped. Recheck its official update.", first);
            Assert.True(File.Exists(reviewed + ".parlay-original") && File.Exists(reviewed + ".parlay-patch-source"));
            Assert.Equal(new[] { "Unreviewed MusicMod.dll; compatibility change skipped. Recheck its official update." }, Part006.Apply(plugins));
        }
    }
}
