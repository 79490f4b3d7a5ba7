/*
 * Tests that a model with no skins of its own takes the catalog skins for its body index and
 * applies them, while an empty catalog list yields an empty enumerator and no step. Each test uses
 * its own body index, 21 and 22.
 */
using Example.Scenarios;
using RoR2;
using UnityEngine;
using Xunit;

namespace Pack.Tests
{
    public class Part010EmptySkinGuard
    {
        [Fact]
        public void EmptyModelTakesTheCatalogSkinsAndAppliesThem()
        {
            _ = Game.Instance;
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            var result = Part010.ApplyToEmptyModel((BodyIndex)21, true, new[] { skin });
            Assert.Same(skin, Assert.Single(result.skins));
            Assert.True(result.stepped);
            // A single entry in appliedTo shows the catalog skin was applied exactly once.
            Assert.Single(skin.appliedTo);
        }

        [Fact]
        public void EmptyModelWithNoCatalogSkinsGetsAnEmptyEnumerator()
        {
            _ = Game.Instance;
            var result = Part010.ApplyToEmptyModel((BodyIndex)22, true, new SkinDef[0]);
            Assert.Empty(result.skins);
            Assert.False(result.stepped);
        }
    }
}
