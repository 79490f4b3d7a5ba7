/*
 * Tests for run visual support guards, plus the pure policy types behind them. Each guard skips
 * only the missing piece of a menu, log book, animation, drone target, projectile, skin, ping,
 * particle, cleanup, navigation or HUD path. Part015 scenarios return short strings of what ran,
 * and Part015.Logged counts matching log lines. Comparing GameHost.Exceptions before and after a
 * call proves a skipped path threw nothing. The last test requires every transpiler guard to
 * refuse an empty instruction list with InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Example.Scenarios;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Xunit;

namespace Pack.Tests
{
    public class Part015RunVisualSupport
    {
        [Fact]
        public void MenuAndLogBookGuardsSkipWhatIsMissing()
        {
            _ = Game.Instance;
            // One command window opens each time; the blur flag is the inverse of the argument.
            Assert.Equal("1 blur=True", Part015.CommandWindow(false));
            Assert.Equal("1 blur=False", Part015.CommandWindow(true));
            // With no notifications the result is empty. For 1,2,3 the newest, 3, moves to the
            // front and the others keep their order.
            Assert.Equal("", Part015.NewestNotificationFirst());
            Assert.Equal("3,1,2", Part015.NewestNotificationFirst(1, 2, 3));
            // A false first flag gives "None None" whatever the second flag is; only both flags
            // true make both entries Available.
            Assert.Equal("None None", Part015.LogBookStatus(false, true));
            Assert.Equal("Available None", Part015.LogBookStatus(true, false));
            Assert.Equal("Available Available", Part015.LogBookStatus(true, true));
        }

        [Fact]
        public void AnimationGuardsSkipOnlyTheMissingAnimatorOrLayer()
        {
            _ = Game.Instance;
            // This count is compared again after the missing-animator cases, to show they were
            // logged rather than thrown.
            int errors = GameHost.Exceptions.Count;
            Assert.Equal("1", Part015.CharacterLands(false));
            Assert.True(Part015.Logged("Animation parameter update deferred: missing Animator on LandingBody") >= 1);
            Assert.Equal("1 LightImpact grounded=True", Part015.CharacterLands(true));
            Assert.Equal("1", Part015.CharacterLands(false, true));
            Assert.Equal("1", Part015.CharacterLands(false, true));
            Assert.Equal(1, Part015.Logged("Animation parameter update deferred: missing Animator on LandingBody; state=EntityStates.SolusMine.SolusMineMain"));
            Assert.Equal(errors, GameHost.Exceptions.Count);
            // Counting before the call lets the next assert expect exactly one new warning for the
            // absent "Impact" layer. The "Gesture" layer exists and plays as "0:7".
            int warned = Part015.Logged("Animation request skipped for absent layer 'Impact'");
            Assert.Equal(" updated=0", Part015.PlayOnLayer("Impact"));
            Assert.Equal(warned + 1, Part015.Logged("Animation request skipped for absent layer 'Impact'"));
            Assert.Equal("0:7 updated=0", Part015.PlayOnLayer("Gesture"));
        }

        [Fact]
        public void DroneTargetingSkipsDestroyedCollidersChestsAndEntities()
        {
            _ = Game.Instance;
            // Chest1 is targeted only when both flags are true; dropping either one gives "none"
            // and chest=False.
            Assert.Equal("Chest1 chest=True", Part015.DroneTarget(true, true));
            Assert.Equal("none chest=False", Part015.DroneTarget(false, true));
            Assert.Equal("none chest=False", Part015.DroneTarget(true, false));
            // The line reporting 2 stale skips is checked only after stepping 3700 frames, which
            // gives a deferred report time to appear. Exactly one new line is expected.
            int reports = Part015.Logged("Drone target search skipped 2 stale");
            Assert.Equal("none chest=False", Part015.DroneTarget(false, true, true));
            GameHost.Step(3700);
            Assert.Equal(reports + 1, Part015.Logged("Drone target search skipped 2 stale"));
        }

        [Fact]
        public void ProjectileAndSkinGuardsSkipMissingParts()
        {
            _ = Game.Instance;
            // With both parts missing nothing grows ("0 False True"). With both present one growth
            // runs and both flags read True.
            Assert.Equal("0 False True", Part015.DreamDemonGrows(false, false));
            Assert.Equal("1 True True", Part015.DreamDemonGrows(true, true));
            // Without the hood only the cape activates. With it, hood and cape activate in that
            // order.
            Assert.Equal("Cape", Part015.SkinActivations(false));
            Assert.Equal("Hood,Cape", Part015.SkinActivations(true));
            // The shot count 10 holds either way; the extra fields appear only when the part
            // exists.
            Assert.Equal("10", Part015.DroneBallShot(false));
            Assert.Equal("10 2 1.1", Part015.DroneBallShot(true));
            // Sacrifice(0) gives "0 True" and Sacrifice(1) gives "3 True".
            Assert.Equal("0 True", Part015.Sacrifice(0));
            Assert.Equal("3 True", Part015.Sacrifice(1));
        }

        [Fact]
        public void PingNamesAndIconsResolveVariantsAndFallBack()
        {
            _ = Game.Instance;
            // A null name shows "???". Index -1 keeps the raw object name, and index 0 resolves to
            // "Seer: village".
            Assert.Equal("???", Part015.SeerPingName(null, 0));
            Assert.Equal("SeerStation(Clone)", Part015.SeerPingName("SeerStation(Clone)", -1));
            Assert.Equal("Seer: village", Part015.SeerPingName("SeerStation(Clone)", 0));
            Assert.Equal("texDamageChestIcon,texDamageChestIcon,texLockboxIcon", Part015.TrialIcons());
            // The " (Clone)" suffix is stripped, a "Lid" takes its parent "Lockbox" icon, and
            // "Chest10" gets no icon even though it begins with "Chest1".
            Assert.Equal("texChestIcon", Part015.PingIcon("Chest1 (Clone)"));
            Assert.Equal("texLockboxIcon", Part015.PingIcon("Lid", "Lockbox"));
            Assert.Equal("none", Part015.PingIcon("Chest10"));
            Type policy = Game.Type("PingVariantPolicy");
            string[] keys = { "Chest1", "Chest1_Big", "Lockbox" };
            // FindKey picks "Chest1_Big" over "Chest1" for "Chest1_Big (Clone)". "Chest1_Small"
            // has no own key and falls back to "Chest1". An empty name gives null.
            Assert.Equal("Chest1_Big", Game.Call(policy, "FindKey", "Chest1_Big (Clone)", keys));
            Assert.Equal("Chest1", Game.Call(policy, "FindKey", "Chest1_Small", keys));
            Assert.Null(Game.Call(policy, "FindKey", "", keys));
        }

        [Fact]
        public void ZeroAreaMeshShapesAreDisabledOnTheWarning()
        {
            _ = Game.Instance;
            // Particle systems whose mesh shape has zero area are switched off when the warning
            // comes; the scenario reports "False True".
            Assert.Equal("False True", Part015.ZeroAreaParticles());
            Type policy = Game.Type("ParticleSurfacePolicy");
            Vector3[] line = { Vector3.zero, Vector3.right, new Vector3(2f, 0f, 0f), Vector3.up };
            // Points 0,1,2 all lie on the x axis, so that triangle has no area. Adding triangle
            // 0,1,3 reaches up and gives a surface. Two indices do not make a triangle, and index
            // 9 is outside the 4 vertices, so it throws ArgumentException.
            Assert.False((bool)Game.Call(policy, "HasSurface", line, new[] { 0, 1, 2 }));
            Assert.True((bool)Game.Call(policy, "HasSurface", line, new[] { 0, 1, 2, 0, 1, 3 }));
            Assert.False((bool)Game.Call(policy, "HasSurface", line, new[] { 0, 1 }));
            Assert.Throws<ArgumentException>(() => Game.Call(policy, "HasSurface", line, new[] { 0, 1, 9 }));
        }

        [Fact]
        public void CleanupGuardsSkipStaleHeadsAndPrefablessMarkers()
        {
            _ = Game.Instance;
            // With no head there is nothing to reset. When the head is present, the second flag
            // decides the result: true gives "False" and false gives "True".
            Assert.Equal("no head", Part015.HeadReset(false, false));
            Assert.Equal("False", Part015.HeadReset(true, true));
            Assert.Equal("True", Part015.HeadReset(true, false));
            // Without a prefab, no marker is counted ("0,0"); with one, a single marker is counted
            // ("1,0").
            Assert.Equal("0,0", Part015.NewMarker(false));
            Assert.Equal("1,0", Part015.NewMarker(true));
            Type policy = Game.Type("CleanupLifecyclePolicy");
            // AllowViewableRefresh(true,false,true) is true, and
            // AllowHeadReset(true,true,false,false) is false.
            Assert.True((bool)Game.Call(policy, "AllowViewableRefresh", true, false, true));
            Assert.False((bool)Game.Call(policy, "AllowHeadReset", true, true, false, false));
        }

        [Fact]
        public void NavigationChargeAndBlockingGuardsKeepValidInput()
        {
            _ = Game.Instance;
            // Node 7 yields the path 5,9 only when the flag is true. Node 1 yields the same path
            // with the flag false, and -2 never yields a path.
            Assert.Equal("True 5,9", Part015.PathFromCachedNode(7, true));
            Assert.Equal("False ", Part015.PathFromCachedNode(7, false));
            Assert.Equal("False ", Part015.PathFromCachedNode(-2, false));
            Assert.Equal("True 5,9", Part015.PathFromCachedNode(1, false));
            // Starting the beam locally must not add to GameHost.Exceptions. The networked start
            // must get a positive netId.
            int errors = GameHost.Exceptions.Count;
            Assert.Equal("local", Part015.RechargeBeamStarts(false));
            Assert.Equal(errors, GameHost.Exceptions.Count);
            Assert.Equal("netId>0=True", Part015.RechargeBeamStarts(true));
            // The shield blocks only when the second scenario's object is present.
            Assert.Equal("False", Part015.ShieldBlocks(false));
            Assert.Equal("True", Part015.ShieldBlocks(true));
        }

        [Fact]
        public void ProcStatsListOnlyPositiveChancesWithLuck()
        {
            _ = Game.Instance;
            // With luck 0 only Bleed shows, at 10%, under a header that reads "1.0 proc, luck
            // applied". With luck 1, Missile shows at 19%.
            Assert.Equal("<size=80%>On-hit chances (1.0 proc, luck applied)</size>\nBleed: <color=#FF6464>10%</color>\n", Part015.ProcStats(0f));
            Assert.Contains("Missile: <color=#A8DD83>19%</color>", Part015.ProcStats(1f, RoR2Content.Items.Missile));
            Type policy = Game.Type("ProcHudPolicy");
            var rows = new[] { new KeyValuePair<string, float>("Other", 0.001f), new KeyValuePair<string, float>("Bleed", float.NaN), new KeyValuePair<string, float>("Ukulele", 150f) };
            // Format writes 0.001 as "<0.01%", drops the NaN Bleed row, and caps Ukulele's 150 at
            // 100%; each row gets its own colour. UnionPercent(50, 200) is likewise capped at 100.
            Assert.Equal("<size=80%>On-hit chances (1.0 proc, luck applied)</size>\nOther: <color=#F5C96B><0.01%</color>\nUkulele: <color=#78DFFF>100%</color>\n", Game.Call(policy, "Format", rows));
            Assert.Equal(100f, (float)Game.Call(policy, "UnionPercent", 50f, 200f));
        }

        [Fact]
        public void PerformanceReportCoversStageRunsOnly()
        {
            _ = Game.Instance;
            // A stage run produces 3 report entries and an intermission produces none.
            Assert.Equal(3, Part015.PerformanceReport(SceneType.Stage));
            Assert.Equal(0, Part015.PerformanceReport(SceneType.Intermission));
            // An empty histogram answers -1. Of the six added values, 0, NaN and infinity are
            // rejected, which leaves 3. The median bucket is 16, holding 16.7 and 16.2. A fraction
            // of 2.0 returns the top bucket, 1000, where 1500 ms is counted.
            object histogram = Activator.CreateInstance(Game.Type("FrameIntervalHistogram"));
            Assert.Equal(-1, Game.Call(histogram, "PercentileBucket", 0.5));
            foreach (float ms in new[] { 16.7f, 16.2f, 0f, float.NaN, float.PositiveInfinity, 1500f }) Game.Call(histogram, "Add", ms);
            Assert.Equal(3, histogram.GetType().GetProperty("Count").GetValue(histogram));
            Assert.Equal(16, Game.Call(histogram, "PercentileBucket", 0.5));
            Assert.Equal(1000, Game.Call(histogram, "PercentileBucket", 2.0));
        }

        [Fact]
        public void TranspilersRefuseUnexpectedLayouts()
        {
            _ = Game.Instance;
            var none = new List<CodeInstruction>();
            foreach (string guard in new[] { "GuardLandingAnimator", "GuardGrowthRenderers", "GuardGrowthObjects" })
                Assert.Throws<InvalidOperationException>(() => Game.Call(Game.Type("ClientVisualGuards"), guard, none));
            Assert.Throws<InvalidOperationException>(() => Game.Call(Game.Type("ShrineDroneGuards"), "GuardExplosion", none));
            Assert.Throws<InvalidOperationException>(() => Game.Call(Game.Type("NavigationAndDroneGuards"), "GuardChargeSpawn", none));
            // GuardDroneLookups returns its instructions lazily, so ToList is needed to reach the
            // throw.
            Assert.Throws<InvalidOperationException>(() => ((IEnumerable<CodeInstruction>)Game.Call(Game.Type("RunVisualSupport"), "GuardDroneLookups", none)).ToList());
        }
    }
}
