/*
 * Tests for the ClientFPS counter. Its text must give the game frame rate, the frame time in
 * milliseconds and the output rate in a fixed format. The canvas must render in camera space on
 * the HUD camera, just past the near clip plane. Other tests cover the frame generation labels,
 * the toggle key, and PresentationRate.Measure, which turns two presentation counters and an
 * elapsed time into a rate or NaN.
 */
using System;
using System.Text.RegularExpressions;
using Example.Scenarios;
using UnityEngine;
using Xunit;

namespace Pack.Tests
{
    public class Part011ClientFPS
    {
        [Fact]
        public void CounterShowsTheRateOnTheHudCamera()
        {
            _ = Game.Instance;
            var shown = Part011.ShowCounter();
            // The pattern requires whole numbers for both rates, one decimal place for
            // milliseconds, and the literal "(FG)" suffix.
            Match text = Regex.Match(shown.text, @"^Game: (\d+) FPS  \|  (\d+\.\d) ms\nOutput: (\d+) FPS \(FG\)$");
            Assert.True(text.Success, shown.text);
            // The window is timed by the scenario, a little apart from the plugin's own clock.
            void Near(double expected, int group) => Assert.InRange(double.Parse(text.Groups[group].Value), expected * .85, expected * 1.15);
            // Each figure must fall within ±15% of the scenario's own value. For example, 600
            // frames over 10 s gives 60 FPS, so any shown value from 51 to 69 passes.
            Near(shown.frames / shown.seconds, 1);
            Near(1000 * shown.seconds / shown.frames, 2);
            Near(shown.presented / shown.seconds, 3);
            Assert.Equal(RenderMode.ScreenSpaceCamera, shown.canvas.renderMode);
            Assert.Same(shown.camera, shown.canvas.worldCamera);
            // planeDistance is the near clip plus 0.1, which keeps the canvas in front of the near
            // plane so the camera does not clip it.
            Assert.Equal(shown.camera.nearClipPlane + .1f, shown.canvas.planeDistance);
        }

        [Fact]
        public void FrameGenerationSwitchedOffOrMissingIsNamed()
        {
            _ = Game.Instance;
            Assert.Equal(("FG: off", "FG: unavailable"), Part011.FrameGenerationOffThenMissing());
        }

        [Fact]
        public void ToggleKeyFlipsTheCounterAndOtherKeysDoNot()
        {
            _ = Game.Instance;
            // Read as the state after each press: the first F9 turns the counter off, F8 leaves it
            // off, and a second F9 turns it back on.
            Assert.False(Part011.PressToggle(KeyCode.F9));
            Assert.False(Part011.PressToggle(KeyCode.F8));
            Assert.True(Part011.PressToggle(KeyCode.F9));
        }

        [Fact]
        public void PresentationRateRejectsBrokenWindowsAndSurvivesWrap()
        {
            Type rate = Game.Type("PresentationRate");
            // The start uint.MaxValue - 9 wraps to an end of 20, giving an unsigned difference of
            // 30 frames; over 0.5 s that is 60. NaN comes back when the flag is false, when
            // elapsed time is 0, when the counters are equal, or when the counter steps back from
            // 30 to 10.
            Assert.Equal(60.0, (double)Game.Call(rate, "Measure", uint.MaxValue - 9, 20u, 0.5, true), 6);
            Assert.True(double.IsNaN((double)Game.Call(rate, "Measure", 0u, 30u, 0.5, false)));
            Assert.True(double.IsNaN((double)Game.Call(rate, "Measure", 0u, 30u, 0.0, true)));
            Assert.True(double.IsNaN((double)Game.Call(rate, "Measure", 30u, 30u, 0.5, true)));
            Assert.True(double.IsNaN((double)Game.Call(rate, "Measure", 30u, 10u, 0.5, true)));
        }
    }
}
