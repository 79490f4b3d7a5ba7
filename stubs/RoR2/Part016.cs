// Stand-in for the game's character facing, input bank and main entity state (not the real game):
// Simulate turns the body toward its move vector, and GatherInputs lets sprint through only when
// aim and move agree past sprintMinAimMoveDot.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class LocalUser
    {
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public partial class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection;
        public Vector3 moveVector;
        public bool sprintDown;
    }

    public partial class CharacterBody
    {
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public bool isSprinting;
    }

    public static partial class BodyCatalog
    {
        private static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static string GetBodyName(BodyIndex bodyIndex) { return bodyIndex >= 0 && (int)bodyIndex < bodyPrefabs.Count ? bodyPrefabs[(int)bodyIndex].name : null; }
        /// <summary>Stand-in only: what the game's catalog init does for one body prefab.</summary>
        public static BodyIndex Register(GameObject bodyPrefab)
        {
            bodyPrefab.GetComponent<CharacterBody>().bodyIndex = (BodyIndex)bodyPrefabs.Count;
            bodyPrefabs.Add(bodyPrefab);
            return (BodyIndex)(bodyPrefabs.Count - 1);
        }
    }

    public partial class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Vector3 forward = Vector3.forward;
        public void Simulate(float deltaTime)
        {
            if (moveVector.sqrMagnitude > 0f) forward = moveVector.normalized;
        }
    }

    public partial class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state;
        /// <summary>
        /// Enters the new state at once without ending the old one, whereas the game's state
        /// machine calls the old state's OnExit first.
        /// </summary>
        public void SetState(EntityStates.EntityState newState) { newState.outer = this; state = newState; newState.OnEnter(); }
    }
}

namespace EntityStates
{
    public partial class EntityState
    {
        public RoR2.EntityStateMachine outer;
    }

    public partial class GenericCharacterMain : EntityState
    {
        public static float sprintMinAimMoveDot = 0.5f;

        public void GatherInputs()
        {
            RoR2.CharacterBody body = outer.GetComponent<RoR2.CharacterBody>();
            RoR2.InputBankTest input = body.inputBank;
            body.isSprinting = input.sprintDown && Vector3.Dot(input.aimDirection, input.moveVector) >= sprintMinAimMoveDot;
        }
    }
}

namespace EntityStates.Merc
{
    public partial class GroundLight : EntityState { }
}

namespace EntityStates.Merc.Weapon
{
    public partial class GroundLight2 : EntityState { }
}
