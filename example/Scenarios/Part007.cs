// The game's part for 007 JunkDroneRandomItems: a junk drone, a dispenser or any other source
// drops a pickup on the host or a client, with the Command artifact on or off.
using System;
using EntityStates.Drone.DroneJunk;
using RoR2;
using RoR2.Artifacts;
using UnityEngine;
using UnityEngine.Networking;

namespace Example.Scenarios
{
    public static class Part007
    {
        /// <summary>Drops pickup 3 from "drone", "temp dispenser", "dispenser" or "other"; returns what
        /// was made: "item", "command" (a Command choice) or "nothing".</summary>
        public static string Drop(string source, bool command, bool host)
        {
            CommandArtifactManager.IsCommandArtifactEnabled = command;
            NetworkServer.active = host;
            PickupDropletController.created.Clear();
            PickupIndex pickup = new PickupIndex(3);
            if (source == "drone") new Surprise { tempItem = pickup }.DropTempItemServer(Vector3.zero);
            else if (source == "other") PickupDropletController.CreatePickupDroplet(new UniquePickup(pickup), Vector3.zero, Vector3.up);
            else
            {
                GameObject dispenser = new GameObject("Dispenser");
                dispenser.AddComponent<PickupDistributorBehavior>().pickup = new UniquePickup(pickup) { decayValue = source == "temp dispenser" ? 1f : 0f };
                dispenser.GetComponent<PickupDistributorBehavior>().Drop();
                UnityEngine.Object.Destroy(dispenser);
            }
            CommandArtifactManager.IsCommandArtifactEnabled = false;
            NetworkServer.active = false;
            return PickupDropletController.created.Count == 0 ? "nothing" : PickupDropletController.created[0].command ? "command" : "item";
        }

        public static void Run()
        {
            foreach (string source in new[] { "drone", "temp dispenser", "dispenser", "other" })
                Console.WriteLine("Command on, host, " + source + " drop: " + Drop(source, true, true));
            Console.WriteLine("Command on, client, drone drop: " + Drop("drone", true, false));
        }
    }
}
