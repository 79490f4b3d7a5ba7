// The game's part for 016 OmniSprintSupport: a local player's Mercenary (and another body) gathers
// its sprint input while moving against its aim, and turns while swinging its primary sword.
using System;
using EntityStates;
using RoR2;
using UnityEngine;

namespace Example.Scenarios
{
    public static class Part016
    {
        static BodyIndex merc = BodyIndex.None;

        /// <summary>A Mercenary body, of the local player or not, aiming at `aim` and moving along `move`.</summary>
        public static CharacterBody SpawnMerc(bool local, Vector3 aim, Vector3 move)
        {
            if (merc == BodyIndex.None) merc = BodyCatalog.Register(new GameObject("MercBody").AddComponent<CharacterBody>().gameObject);
            GameObject bodyObject = new GameObject("MercBody(Clone)");
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            body.bodyIndex = merc;
            bodyObject.AddComponent<CharacterDirection>().moveVector = move;
            InputBankTest input = bodyObject.AddComponent<InputBankTest>();
            input.aimDirection = aim;
            input.moveVector = move;
            bodyObject.AddComponent<EntityStateMachine>();
            CharacterMaster master = new GameObject("MercMaster").AddComponent<CharacterMaster>();
            master.bodyInstanceObject = bodyObject;
            if (local) LocalUserManager.AddLocalUser(master);
            GameHost.Step(1);
            return body;
        }

        static void Despawn(CharacterBody body)
        {
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) if (user.cachedBody == body) { LocalUserManager.RemoveLocalUser(user); break; }
            UnityEngine.Object.Destroy(body.gameObject);
        }

        /// <summary>Sprints backward (aim forward, move back); returns whether the body sprints.</summary>
        public static bool SprintBackward(bool local)
        {
            CharacterBody body = SpawnMerc(local, Vector3.forward, Vector3.back);
            body.inputBank.sprintDown = true;
            GenericCharacterMain main = new GenericCharacterMain();
            body.GetComponent<EntityStateMachine>().SetState(main);
            main.GatherInputs();
            Despawn(body);
            return body.isSprinting;
        }

        /// <summary>Simulates facing while moving right and aiming `aim`; returns the facing and the
        /// move vector left after it.</summary>
        public static (Vector3 forward, Vector3 move) Face(Vector3 aim, bool swinging)
        {
            CharacterBody body = SpawnMerc(true, aim, Vector3.right);
            body.GetComponent<EntityStateMachine>().SetState(swinging ? new EntityStates.Merc.GroundLight() : new GenericCharacterMain());
            CharacterDirection direction = body.GetComponent<CharacterDirection>();
            direction.Simulate(1f / 60f);
            Despawn(body);
            return (direction.forward, direction.moveVector);
        }

        public static void Run()
        {
            Console.WriteLine("Local Mercenary sprinting backward: " + SprintBackward(true) + "; another body: " + SprintBackward(false));
            var face = Face(new Vector3(0f, -0.5f, 1f), true);
            Console.WriteLine("Swinging Mercenary moving right faces " + face.forward + ", move kept " + face.move);
        }
    }
}
