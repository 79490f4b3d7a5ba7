/*
 * Tests for the command queue guard. When a command menu opens, a queued pickup is chosen
 * automatically only if exactly one available entry matches it, and the queue head is then popped
 * once. OpenCommandMenu returns the chosen pickups, how many menus opened for manual choice, and
 * the queue head left afterwards. ExactQueueChoice.Resolve holds the pure rule and returns the
 * matching index or -1.
 */
using System.Linq;
using BepInEx.Logging;
using Example.Scenarios;
using RoR2;
using Xunit;

namespace Pack.Tests
{
    public class Part008CommandQueueSelectionGuard
    {
        [Fact]
        public void QueuedItemIsPickedPastTheSortedMenuAndPoppedOnce()
        {
            _ = Game.Instance;
            // Options 1,2,3 are all available and 3 is queued, so the match sits at the end of the
            // menu. It is chosen once, no manual menu opens, and the head becomes
            // PickupIndex.none.
            var result = Part008.OpenCommandMenu(new[] { 1, 2, 3 }, new[] { true, true, true }, 3);
            Assert.Equal(3, Assert.Single(result.chosen).value);
            Assert.Equal(0, result.menus);
            Assert.Equal(PickupIndex.none, result.head);
            // The run must also log a catalog identity audit that counts 4 items and reports
            // valid=True.
            Assert.Contains(Logger.History, e => e.Data.ToString().StartsWith("Full pickup catalog identity audit: 4 items") && e.Data.ToString().Contains("valid=True"));
        }

        [Fact]
        public void UnavailableOrForeignMenusOpenManuallyAndKeepTheQueue()
        {
            _ = Game.Instance;
            // In each case the queued 2 cannot be taken: it is absent from the options, present
            // but unavailable, or queuePrefab is false. Each must open one manual menu and keep 2
            // at the head.
            foreach (var result in new[] {
                Part008.OpenCommandMenu(new[] { 1, 3 }, new[] { true, true }, 2),
                Part008.OpenCommandMenu(new[] { 1, 2 }, new[] { true, false }, 2),
                Part008.OpenCommandMenu(new[] { 1, 2 }, new[] { true, true }, 2, queuePrefab: false) })
            {
                Assert.Empty(result.chosen);
                Assert.Equal(1, result.menus);
                Assert.Equal(2, result.head.value);
            }
        }

        [Fact]
        public void ResolveRefusesAmbiguousUnavailableAndMalformedChoices()
        {
            var type = Game.Type("ExactQueueChoice");
            // Resolve(queued, options, available): 7 appears once, at index 1, and is available,
            // so the result is 1. A duplicated 5, an unavailable 7 and a queued -1 all give -1.
            // Arrays of different lengths also give -1 instead of throwing.
            Assert.Equal(1, (int)Game.Call(type, "Resolve", 7, new[] { 3, 7 }, new[] { true, true }));
            Assert.Equal(-1, (int)Game.Call(type, "Resolve", 5, new[] { 5, 7, 5 }, new[] { true, true, true }));
            Assert.Equal(-1, (int)Game.Call(type, "Resolve", 7, new[] { 3, 7 }, new[] { true, false }));
            Assert.Equal(-1, (int)Game.Call(type, "Resolve", -1, new[] { -1 }, new[] { true }));
            Assert.Equal(-1, (int)Game.Call(type, "Resolve", 3, new[] { 3 }, new[] { true, true }));
        }
    }
}
