using Example.Scenarios;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Pack.Tests
{
    public class Part003QueueIconSupport
    {
        public Part003QueueIconSupport() { _ = Game.Instance; }

        [Fact]
        public void SlotShowsThePickupIcon()
        {
            Image slot = Part003.MakeSlot();
            Part003.SetPickupIcon(slot, Part003.HeldIcon("SyringeIcon"));
            Assert.Equal(("SyringeIcon", true), (slot.sprite.name, slot.enabled));
            Assert.NotNull(slot.GetComponent(Game.Type("QueueIconLoader")));
            Object.DestroyImmediate(slot.gameObject);
        }

        [Fact]
        public void StaleLoadLeavesTheNewerIcon()
        {
            var seen = Part003.StaleLoad();
            Assert.Equal(("HeldIcon", true), (seen.sprite.name, seen.enabled));
        }

        [Fact]
        public void FailedLoadHidesTheSlotAndLoadsAfterDestroyAreIgnored()
        {
            Image slot = Part003.MakeSlot();
            PickupDef failing = new PickupDef(), late = new PickupDef();
            Part003.SetPickupIcon(slot, failing);
            failing.iconRequests[0].Complete(null);
            Assert.False(slot.enabled);
            Part003.SetPickupIcon(slot, late);
            Object.DestroyImmediate(slot.gameObject.GetComponent(Game.Type("QueueIconLoader")));
            late.iconRequests[0].Complete(new Sprite());
            Assert.Null(slot.sprite);
            Object.DestroyImmediate(slot.gameObject);
        }
    }
}
