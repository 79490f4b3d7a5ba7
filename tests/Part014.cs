/*
 * Tests for the chest QoL support. Scanning an available interactable adds a Highlight that is
 * listed in the global highlight list, has its red channel raised to 0.1, and carries a category;
 * using the chest switches the outline off a few frames later. Repair drones get an outline,
 * unknown interactables get none, and a timed station reports no use. The OutlineColourPolicy and
 * GroundHighlightPolicy rules are also checked directly.
 */
using System;
using Example;
using Example.Scenarios;
using RoR2;
using Xunit;

namespace Pack.Tests
{
    public class Part014QoLChestSupport
    {
        [Fact]
        public void AvailableChestGetsARegisteredOutlineWithARedFloorUntilUsed()
        {
            _ = Game.Instance;
            PurchaseInteraction chest = Part014.Spawn("Chest2(Clone)", "CHEST_CONTEXT");
            Highlight outline = Part014.Scan(chest);
            Assert.True(outline.isOn);
            // Red 0 is lifted to 0.1, which matches SafeRed(0, 0.8, 1) in the last test.
            Assert.Equal(0.1f, outline.CustomColor.r);
            Assert.Contains(outline, Highlight.readonlyHighlightList);
            Assert.Equal("Chest", Part014.MarkedCategory(chest));
            var used = Part014.Use(chest);
            // Stepping 20 frames gives the change after use time to land before the outline and
            // used state are checked.
            GameHost.Step(20);
            Assert.True(used.used);
            Assert.True(used.solid);
            Assert.False(outline.isOn);
            UnityEngine.Object.Destroy(chest.gameObject);
        }

        [Fact]
        public void RepairDronesAreLitAndUnknownOrTimedInteractablesAreLeftAlone()
        {
            _ = Game.Instance;
            PurchaseInteraction drone = Part014.Spawn("BrokenTurret1(Clone)", "TURRET_CONTEXT", true);
            PurchaseInteraction rock = Part014.Spawn("Rock(Clone)", "ROCK_CONTEXT");
            Assert.True(Part014.Scan(drone).isOn);
            Assert.Equal("Turret", Part014.MarkedCategory(drone));
            // The rock gets no Highlight component at all, not merely one that is switched off.
            Assert.Null(rock.GetComponent<Highlight>());
            // DroneCombinerStation2 reports itself as not used after Use.
            Assert.False(Part014.Use(Part014.Spawn("DroneCombinerStation2(Clone)", "DRONE_CONTEXT")).used);
            UnityEngine.Object.Destroy(drone.gameObject);
            UnityEngine.Object.Destroy(rock.gameObject);
        }

        [Fact]
        public void ColourAndCategoryPoliciesKeepTheirOrder()
        {
            Type colour = Game.Type("OutlineColourPolicy"), ground = Game.Type("GroundHighlightPolicy");
            // SafeRed(r,g,b): red 0 with green 0.8 and blue 1 rises to 0.1, black stays 0, and red
            // 0.5 is kept as is. So red is raised only when other channels carry colour.
            Assert.Equal(0.1f, (float)Game.Call(colour, "SafeRed", 0f, 0.8f, 1f));
            Assert.Equal(0f, (float)Game.Call(colour, "SafeRed", 0f, 0f, 0f));
            Assert.Equal(0.5f, (float)Game.Call(colour, "SafeRed", 0.5f, 0f, 0f));
            // IsRepairDrone is false for "BrokenDrone" with the flag false, and for "Drone1" even
            // with the flag true.
            Assert.False((bool)Game.Call(ground, "IsRepairDrone", "BrokenDrone", "DRONE", false));
            Assert.False((bool)Game.Call(ground, "IsRepairDrone", "Drone1", "DRONE", true));
            // Category works from the name. "EquipmentBarrel(Clone)" gives 12 despite its suffix,
            // "Barrel3" gives -1, "VoidChest" gives 14, a stealthed chest variant gives 6, and
            // "CategoryChestDamage" gives 0. Which rule is checked first decides each result.
            Assert.Equal(12, (int)Game.Call(ground, "Category", "EquipmentBarrel(Clone)", null, false));
            Assert.Equal(-1, (int)Game.Call(ground, "Category", "Barrel3", null, false));
            Assert.Equal(14, (int)Game.Call(ground, "Category", "VoidChest", null, false));
            Assert.Equal(6, (int)Game.Call(ground, "Category", "Chest1StealthedVariant", null, false));
            Assert.Equal(0, (int)Game.Call(ground, "Category", "CategoryChestDamage", null, false));
        }
    }
}
