/*
 * Tests for shared run support patches. Each patch skips a hooked method's body when an object it
 * needs is absent and lets the body run when the object is whole. Every Part009 scenario takes a
 * flag for whether that object exists and returns a string of what ran, so each pair of asserts
 * pins down both sides. The lighting case also checks that colour and intensity are clamped at
 * zero.
 */
using Example.Scenarios;
using UnityEngine;
using Xunit;

namespace Pack.Tests
{
    public class Part009SharedRunSupport
    {
        [Fact]
        public void PrefixGuardsSkipWhatIsMissingAndRunWhatIsWhole()
        {
            _ = Game.Instance;
            // "0" and "1" count how often the update body ran, so a missing piece skips the body
            // without raising an error.
            Assert.Equal("0", Part009.CrabUpdate(false));
            Assert.Equal("1", Part009.CrabUpdate(true));
            Assert.Equal(1, Part009.KeyItemActivations());
            Assert.Equal("False", Part009.ExitAfterRun());
            // Red -0.2 is clamped to 0. With intensity -3 the intensity clamps to 0 and green, 0.5
            // times that, is 0. With intensity 2, green becomes 0.5 × 2 = 1.
            var light = Part009.Lighting(new Color(-0.2f, 0.5f, 1f), -3f);
            Assert.Equal((0f, 0f, 0f), (light.red, light.green, light.intensity));
            light = Part009.Lighting(new Color(-0.2f, 0.5f, 1f), 2f);
            Assert.Equal((0f, 0.5f * 2f), (light.red, light.green));
        }

        [Fact]
        public void DiscordHooksSkipAClosedClient()
        {
            _ = Game.Instance;
            // The leading 1 appears with or without a client, so the charge is still counted. Only
            // the message text after it depends on the client being open.
            Assert.Equal("1 ", Part009.BatteryCharged(false));
            Assert.Equal("1 Batteries charged: 1", Part009.BatteryCharged(true));
            Assert.Equal("no client", Part009.DisposeDiscord(false));
            Assert.Equal("True", Part009.DisposeDiscord(true));
        }

        [Fact]
        public void BookAndSoundTranspilersSkipMissingObjects()
        {
            _ = Game.Instance;
            Assert.Equal("no attachment", Part009.BookChanged(false));
            Assert.Equal("True", Part009.BookChanged(true));
            // The first number is non-zero only when the sound object exists; the second stays 0
            // in both runs.
            Assert.Equal("0 0", Part009.Sound(false));
            Assert.Equal("5 0", Part009.Sound(true));
        }

        [Fact]
        public void StarstormExtensionOnlyOnAFullTeleporter()
        {
            _ = Game.Instance;
            Assert.False(Part009.SpecialTeleporter(false));
            Assert.True(Part009.SpecialTeleporter(true));
        }

        [Fact]
        public void SkinsApplyPastMissingGhostsAndUnnamedSkins()
        {
            _ = Game.Instance;
            // The skin still applies with its ghost missing, giving "2 Ghost.prefab". A null skin
            // name applies nothing and "DraconicSkin" applies once.
            Assert.Equal("2 Ghost.prefab", Part009.ApplySkinWithMissingGhost());
            Assert.Equal("0", Part009.DraconicApply(null));
            Assert.Equal("1", Part009.DraconicApply("DraconicSkin"));
        }
    }
}
