/*
 * Tests for OmniSprint support. The local player may sprint backward while other bodies keep the
 * usual rule. A swinging Mercenary faces its aim while its move vector is restored. The transpiler
 * refuses a method that does not read the sprint threshold exactly once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example.Scenarios;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Pack.Tests
{
    public class Part016OmniSprintSupport
    {
        [Fact]
        public void LocalPlayerSprintsBackwardAndOthersKeepTheRule()
        {
            _ = Game.Instance;
            Assert.True(Part016.SprintBackward(true));
            Assert.False(Part016.SprintBackward(false));
        }

        [Fact]
        public void SwingingMercenaryFacesAimWhileMoveIsRestored()
        {
            _ = Game.Instance;
            // Aim (0,-0.5,1) flattens to Vector3.forward while swinging, and the move stays right.
            // Without a swing the facing follows the move. Aim (0,-1,0.005) points almost straight
            // down, and its horizontal part is too small to use, so the facing falls back to
            // right.
            var swing = Part016.Face(new Vector3(0f, -0.5f, 1f), true);
            Assert.Equal(Vector3.forward, swing.forward);
            Assert.Equal(Vector3.right, swing.move);
            Assert.Equal(Vector3.right, Part016.Face(new Vector3(0f, -0.5f, 1f), false).forward);
            Assert.Equal(Vector3.right, Part016.Face(new Vector3(0f, -1f, 0.005f), true).forward);
        }

        [Fact]
        public void TranspilerRefusesAMethodWithoutExactlyOneThresholdRead()
        {
            Type patch = Game.Type("OmniSprintSupport+Patch");
            // Transpile returns a lazy sequence, so the InvalidOperationException appears only
            // when ToList enumerates it.
            var code = (IEnumerable<CodeInstruction>)Game.Call(patch, "Transpile", new List<CodeInstruction>());
            Assert.Throws<InvalidOperationException>(() => code.ToList());
        }
    }
}
