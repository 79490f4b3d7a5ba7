// Stand-in for the item mod ItemQualities (not the real mod): its IL hook on the junk drone's temp
// item drop finds the drop call by a Cecil instruction predicate.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace ItemQualities
{
    [BepInPlugin("com.Gorakh.ItemQualities", "ItemQualities", "1.0.0")]
    public partial class ItemQualitiesPlugin : BaseUnityPlugin { }
}

namespace ItemQualities.Equipments
{
    public static partial class PassiveHealing
    {
        static bool Calls(Instruction instruction, string name) { return instruction.Operand is MethodReference method && method.Name == name; }
        static bool Loads(Instruction instruction, OpCode opCode) { return instruction.OpCode == opCode; }
        static int Count(IEnumerable<Instruction> body, System.Func<Instruction, bool> match) { return body.Count(match); }
        static void Unused3() { }
        static void Unused4() { }
        static void Unused5() { }
        static void Unused6() { }
        static void Unused7() { }
        static void Unused8() { }

        /// <summary>The hook's search over DropTempItemServer's body: how many drop calls it finds
        /// (each gets the item's quality).</summary>
        public static int Surprise_DropTempItemServer(IEnumerable<Instruction> body)
        {
            List<Instruction> code = body.ToList();
            int loads = Count(code, x => Loads(x, OpCodes.Ldarg_0)) + Count(code, x => Loads(x, OpCodes.Ldarg_1)) + Count(code, x => Loads(x, OpCodes.Ldarg_2));
            return loads >= 0 ? Count(code, x => Calls(x, "CreatePickupDroplet")) : 0;
        }
    }
}
