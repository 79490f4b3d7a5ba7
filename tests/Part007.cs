/*
 * Tests for the JunkDroneRandomItems plugin, which makes the drone and the temporary dispenser
 * drop a plain item where a command choice would otherwise appear. Most checks go through
 * Part007.Drop scenarios, which report "item", "command" or "nothing". Other checks call the
 * plugin's static UseCommand and ReplaceOne by reflection. The teardown test needs OnDestroy and
 * then Awake to be callable on the loaded plugin instance: the first restores native drops and the
 * second installs the change again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Example.Scenarios;
using HarmonyLib;
using Xunit;

namespace Pack.Tests
{
    public class Part007JunkDroneRandomItems
    {
        [Fact]
        public void JunkDroneAndTemporaryDispenserDropTheItemUnderCommand()
        {
            // Game.Instance is read only for its side effect before the scenario runs; the pure
            // policy test below does not need it.
            _ = Game.Instance;
            Assert.Equal("item", Part007.Drop("drone", true, true));
            Assert.Equal("item", Part007.Drop("temp dispenser", true, true));
        }

        [Fact]
        public void OtherDropsKeepCommandAndAClientDroneDropsNothing()
        {
            _ = Game.Instance;
            Assert.Equal("command", Part007.Drop("dispenser", true, true));
            Assert.Equal("command", Part007.Drop("other", true, true));
            // When the third argument is false the drone drop yields "nothing". The test name ties
            // that case to a client.
            Assert.Equal("nothing", Part007.Drop("drone", true, false));
        }

        [Fact]
        public void DestroyingThePluginRestoresNativeDropsAndAwakeReinstalls()
        {
            _ = Game.Instance;
            // The live plugin is taken from BepInEx's Chainloader registry by its identifier, so
            // the test tears down and reinstalls the instance the game is actually using.
            object plugin = BepInEx.Bootstrap.Chainloader.PluginInfos["LocalMods.JunkDroneRandomItems"].Instance;
            Game.Call(plugin, "OnDestroy");
            Assert.Equal("command", Part007.Drop("drone", true, true));
            Game.Call(plugin, "Awake");
            Assert.Equal("item", Part007.Drop("drone", true, true));
        }

        [Fact]
        public void CommandRuleAndLayoutRefusal()
        {
            Type plugin = Game.Type("JunkDroneRandomItems");
            // UseCommand truth table: (true,false,1) and (true,true,0) keep the command, while
            // (true,true,1) and (false,false,0) do not. With the first flag set, the second flag
            // turns the command off only when the count is non-zero.
            Assert.True((bool)Game.Call(plugin, "UseCommand", true, false, 1));
            Assert.True((bool)Game.Call(plugin, "UseCommand", true, true, 0));
            Assert.False((bool)Game.Call(plugin, "UseCommand", true, true, 1));
            Assert.False((bool)Game.Call(plugin, "UseCommand", false, false, 0));
            MethodInfo any = typeof(object).GetMethod("ToString");
            // With an empty instruction list no call can match, so any two methods will do here;
            // ReplaceOne must throw InvalidOperationException rather than return the list
            // unchanged.
            Assert.Throws<InvalidOperationException>(() => Game.Call(plugin, "ReplaceOne", new List<CodeInstruction>(), any, any));
        }
    }
}
