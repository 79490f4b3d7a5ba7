/*
 * Reads a tab-separated rule file from the patcher's own folder and finds the plugin DLLs each
 * rule names, at any depth under the plugin folder. A DLL is rewritten only when its SHA-256
 * equals the rule's expected hash. It is then loaded with Mono.Cecil, its IL is changed by
 * Transform, written to a temporary sibling file and swapped in, with a one-time backup. A marker
 * file beside each DLL records the hash of the rewritten output, so an already-patched file is
 * skipped on later starts. Transform dispatches on the rule name and checks the expected layout
 * with Require; any mismatch throws before anything is written.
 */
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

public static class Patcher
{
    static ManualLogSource log;
    /// <summary>
    /// An empty target list means Patch receives no assemblies; all the work starts from Initialize
    /// instead.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> TargetDLLs => new string[0];
    public static void Patch(AssemblyDefinition ignored) { }
    /// <summary>
    /// The first argument is the folder holding this patcher's DLL, where compatibility-rules.tsv
    /// is read from.
    /// </summary>
    public static void Initialize() { Apply(Path.GetDirectoryName(typeof(Patcher).Assembly.Location), Paths.PluginPath); }
    public static void Apply(string own, string plugins)
    {
        log = Logger.CreateLogSource("Parlay Compatibility Installer");
        // Keyed by bare file name, case-insensitively, so a rule matches every copy of that DLL in
        // any subfolder; a name with no file yields an empty sequence and the rule does nothing.
        ILookup<string, string> files = Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories)
            .ToLookup(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase);
        string[] rules = File.ReadAllLines(Path.Combine(own, "compatibility-rules.tsv"));
        // The plugin subfolders are listed lazily, once, and only when some file actually needs
        // rewriting.
        string[] folders = null;
        foreach (string line in rules)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
            // Field 0 is the Transform rule name, field 1 the DLL file name, and field 2 the
            // expected hash of the unmodified file; field 3, a note, is not read.
            string[] fields = line.Split('\t');
            if (fields.Length != 4) throw new InvalidDataException("Invalid compatibility rule");
            foreach (string path in files[fields[1]])
            {
                string actual;
                // BitConverter.ToString gives dash-separated uppercase hex; without the dashes
                // this is 64 uppercase characters, so the rule's hash must be uppercase for the
                // ordinal comparison below to match.
                using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path))
                    actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                string marker = path + ".parlay-patch-source";
                // The marker holds the hash of the file as this patcher last wrote it; an
                // unchanged file is already patched, while an updated plugin has a new hash and
                // falls through to the check below.
                if (File.Exists(marker) && File.ReadAllText(marker).Trim() == actual) continue;
                // The file is neither this patcher's output nor the reviewed original, so it is
                // left alone.
                if (actual != fields[2]) { log.LogWarning("Unreviewed " + fields[1] + "; compatibility change skipped. Recheck its official update."); continue; }
                // References are resolved from the game's managed folder, BepInEx core and every
                // plugin folder, so types used by Transform and Write can be found.
                using DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
                resolver.AddSearchDirectory(Paths.ManagedPath);
                resolver.AddSearchDirectory(Paths.BepInExRootPath + "/core");
                if (folders == null) folders = Directory.GetDirectories(plugins, "*", SearchOption.AllDirectories);
                foreach (string folder in folders) resolver.AddSearchDirectory(folder);
                // InMemory reads the whole file up front, so no handle on the path is kept open
                // during the copy and replace below.
                using (AssemblyDefinition module = AssemblyDefinition.ReadAssembly(path, new ReaderParameters { AssemblyResolver = resolver, InMemory = true }))
                {
                    Transform(module, fields[0]);
                    // Writing to a sibling file first means a failing Write leaves the plugin
                    // untouched; File.Replace then swaps it in without making a backup of its own.
                    string output = path + ".parlay-new";
                    module.Write(output);
                    // An existing backup is kept, so it is made only the first time a file is
                    // patched.
                    if (!File.Exists(path + ".parlay-original")) File.Copy(path, path + ".parlay-original");
                    File.Replace(output, path, null);
                }
                // The hash of the new output, not of the input, goes into the marker so the check
                // at the top of the loop recognises this file on the next start.
                using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path))
                    File.WriteAllText(marker, BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""));
                log.LogInfo("Applied reviewed compatibility change: " + fields[0] + " to " + fields[1]);
            }
        }
    }
    /// <summary>
    /// Cecil's GetTypes includes nested types, so this covers every method in the module.
    /// </summary>
    static System.Collections.Generic.IEnumerable<MethodDefinition> Methods(ModuleDefinition m)
    {
        return m.GetTypes().SelectMany(t => t.Methods);
    }
    /// <summary>
    /// Builds an unresolved reference from the signature alone; HasThis stays false, so callers set
    /// it for instance methods.
    /// </summary>
    static MethodReference Method(TypeReference t, string name, TypeReference ret, params TypeReference[] args)
    {
        MethodReference method = new MethodReference(name, ret, t);
        foreach (TypeReference arg in args) method.Parameters.Add(new ParameterDefinition(arg));
        return method;
    }
    /// <summary>
    /// Each branch locates specific instructions, rewrites them, and either counts the sites in
    /// count or checks the layout directly; Require turns any unexpected layout into an exception.
    /// </summary>
    public static void Transform(AssemblyDefinition a, string rule)
    {
        ModuleDefinition m = a.MainModule;
        int count = 0;
        if (rule == "local-display" || rule == "local-shell-effect")
        {
            bool display = rule == "local-display";
            TypeDefinition owner = m.GetType(display ? "Ultron.Plugin" : "vanillaVoid.Items.VoidShell");
            MethodDefinition method = owner.Methods.Single(m2 => m2.Name == (display ? "CreateUltronBody" : "CreateInteractable"));
            Instruction marker = method.Body.Instructions.Single(i => i.OpCode == OpCodes.Ldstr && (string)i.Operand == (display ? "RobUltronDisplay" : "VoidShellVFX"));
            // For the display rule the layout is ldstr, ldc.i4.1, call, so the call is two
            // instructions after the string; for the shell rule it directly follows the string.
            Instruction call = display ? marker.Next.Next : marker.Next;
            MethodReference instantiate = call.Operand as MethodReference;
            Require((call.OpCode == OpCodes.Call) && instantiate != null && instantiate.DeclaringType.FullName == "R2API.PrefabAPI"
                && instantiate.Name == "InstantiateClone" && instantiate.Parameters.Count == (display ? 3 : 2), rule);
            if (display)
            {
                Require(marker.Next.OpCode == OpCodes.Ldc_I4_1, rule);
                // Turns the literal true passed as the third argument into false.
                marker.Next.OpCode = OpCodes.Ldc_I4_0;
            }
            else
            {
                // The two-argument call becomes a push of false and is followed by a call to the
                // three-parameter overload, so (prefab, name) on the stack becomes (prefab, name,
                // false).
                call.OpCode = OpCodes.Ldc_I4_0;
                call.Operand = null;
                method.Body.GetILProcessor().InsertAfter(call, Instruction.Create(OpCodes.Call, Method(instantiate.DeclaringType, instantiate.Name, instantiate.ReturnType,
                    instantiate.Parameters.Select(p => p.ParameterType).Concat(new TypeReference[] { m.TypeSystem.Boolean }).ToArray())));
            }
        }
        else if (rule == "laser-aim")
        {
            // The hook's third parameter is declared as a Ray, but the game's UpdateLaser takes an
            // AimRayInfo by reference; both the hook parameter and the orig delegate's Invoke
            // signature are switched to that by-ref type.
            MethodDefinition hook = m.GetType("LaserCutterImprovements.LaserHooks").Methods.Single(x => x.Name == "EngiLaserCutter_UpdateLaser");
            TypeReference rayType = hook.Parameters[2].ParameterType;
            AssemblyDefinition game = m.AssemblyResolver.Resolve(m.AssemblyReferences.Single(x => x.Name == "RoR2"));
            MethodDefinition laser = game.MainModule.GetType("EntityStates.Engi.EngiWeapon.EngiLaserCutter").Methods.Single(x => x.Name == "UpdateLaser" && x.Parameters.Count == 1);
            Require(rayType.FullName == "UnityEngine.Ray" && laser.Parameters[0].ParameterType.FullName == "RoR2.InputBankTest/AimRayInfo&", rule);
            TypeReference reference = m.ImportReference(laser.Parameters[0].ParameterType);
            FieldReference field = m.ImportReference(game.MainModule.GetType("RoR2.InputBankTest/AimRayInfo").Fields.Single(x => x.Name == "ray"));
            // Single throws unless exactly one Invoke on orig_UpdateLaser exists.
            Instruction invoke = hook.Body.Instructions.Single(x => x.Operand is MethodReference called && called.DeclaringType.Name == "orig_UpdateLaser" && called.Name == "Invoke");
            ((MethodReference)invoke.Operand).Parameters[1].ParameterType = reference;
            hook.Parameters[2].ParameterType = reference;
            VariableDefinition temp = new VariableDefinition(rayType);
            hook.Body.Variables.Add(temp);
            int loads = 0, addresses = 0;
            // Only uses after Invoke are redirected to the new local; earlier loads of argument 2
            // now pass the reference into Invoke.
            foreach (Instruction i in hook.Body.Instructions.SkipWhile(x => x != invoke).Skip(1))
            {
                if (i.OpCode == OpCodes.Ldarg_2) { i.OpCode = OpCodes.Ldloc; i.Operand = temp; loads++; }
                else if (i.OpCode == OpCodes.Ldarga_S && i.Operand == hook.Parameters[2]) { i.OpCode = OpCodes.Ldloca; i.Operand = temp; addresses++; }
            }
            // The expected body has exactly one value load and two address loads of the ray after
            // the call.
            Require(loads == 1 && addresses == 2, rule);
            ILProcessor cil = hook.Body.GetILProcessor();
            Instruction previous = invoke;
            // Inserted right after Invoke: load the reference, read its ray field through it and
            // store it in the local, so the later code sees the ray as it is after the original
            // method ran.
            foreach (Instruction i in new[] { Instruction.Create(OpCodes.Ldarg_2), Instruction.Create(OpCodes.Ldfld, field), Instruction.Create(OpCodes.Stloc, temp) })
            {
                cil.InsertAfter(previous, i); previous = i;
            }
        }
        else
        {
        // Every short-form branch becomes its long form, for example brtrue.s to brtrue, by
        // dropping the last two characters of the name; the long forms keep branch offsets valid
        // when instructions are inserted.
        foreach (MethodDefinition method in Methods(m).Where(m2 => m2.HasBody))
        {
            foreach (Instruction i in method.Body.Instructions)
            {
                if (i.OpCode.OperandType != OperandType.ShortInlineBrTarget) continue;
                string longName = i.OpCode.Name.Substring(0, i.OpCode.Name.Length - 2);
                // Looks the opcode up by name among the static OpCodes fields; Single throws if
                // none or several match.
                i.OpCode = (OpCode)typeof(OpCodes).GetFields().Single(f => f.FieldType == typeof(OpCode) && ((OpCode)f.GetValue(null)).Name == longName).GetValue(null);
            }
        }
        if (rule == "operator-invisibility")
        {
            foreach (MethodDefinition method in Methods(m).Where(m2 => m2.HasBody))
            {
                foreach (Instruction i in method.Body.Instructions)
                {
                    FieldReference f = i.Operand as FieldReference;
                    // Each read or write of CharacterModel.invisibilityCount becomes a call to its
                    // getter or setter; the stack shape is unchanged, instance for a get and
                    // instance plus value for a set.
                    if (f == null || f.DeclaringType.FullName != "RoR2.CharacterModel" || f.Name != "invisibilityCount") continue;
                    bool set = i.OpCode == OpCodes.Stfld;
                    if (!set && i.OpCode != OpCodes.Ldfld) throw new InvalidDataException("Unexpected invisibility opcode");
                    var accessor = Method(f.DeclaringType, set ? "set_invisibilityCount" : "get_invisibilityCount", set ? m.TypeSystem.Void : f.FieldType,
                        set ? new TypeReference[] { f.FieldType } : new TypeReference[0]);
                    accessor.HasThis = true;
                    i.OpCode = OpCodes.Callvirt; i.Operand = accessor; count++;
                }
            }
            // Exactly five field accesses are expected across the module.
            Require(count == 5, rule);
        }
        else if (rule == "command-icons")
        {
            foreach (MethodDefinition method in Methods(m).Where(m2 => m2.HasBody))
            {
                var instructions = method.Body.Instructions;
                for (int j = 0; j < instructions.Count - 1; j++)
                {
                    FieldReference field = instructions[j].Operand as FieldReference;
                    MethodReference setSprite = instructions[j + 1].Operand as MethodReference;
                    // Matches a load of PickupDef.iconSprite directly followed by a set_sprite
                    // call; when that load is an ldfld, turning it into nop leaves the PickupDef
                    // itself on the stack for the helper call.
                    if (field == null || field.DeclaringType.FullName != "RoR2.PickupDef" || field.Name != "iconSprite" || setSprite == null || setSprite.Name != "set_sprite") continue;
                    var support = new AssemblyNameReference("QueueIconSupport", new System.Version(0, 0, 0, 0)); m.AssemblyReferences.Add(support);
                    var helper = new TypeReference("", "QueueIconSupport", m, support);
                    instructions[j].OpCode = OpCodes.Nop;
                    instructions[j].Operand = null;
                    instructions[j + 1].OpCode = OpCodes.Call;
                    // The static helper receives the sprite setter's target and the PickupDef, in
                    // that stack order.
                    instructions[j + 1].Operand = Method(helper, "SetPickupIcon", m.TypeSystem.Void, setSprite.DeclaringType, field.DeclaringType);
                    count++;
                }
            }
            Require(count == 1, rule);
        }
        else if (rule == "beam-prefab")
        {
            foreach (MethodDefinition method in Methods(m).Where(m2 => m2.HasBody))
            {
                foreach (Instruction i in method.Body.Instructions.ToArray())
                {
                    MethodReference call = i.Operand as MethodReference;
                    // Same rewrite as the shell-effect rule but applied wherever the two-argument
                    // InstantiateClone is called; exactly one site is required.
                    if (call == null || call.DeclaringType.FullName != "R2API.PrefabAPI" || call.Name != "InstantiateClone" || call.Parameters.Count != 2) continue;
                    MethodReference callback = Method(call.DeclaringType, call.Name, call.ReturnType,
                        call.Parameters.Select(p => p.ParameterType).Concat(new TypeReference[] { m.TypeSystem.Boolean }).ToArray());
                    // The call becomes a push of false, and the inserted three-parameter call
                    // consumes the original two arguments plus that false.
                    i.OpCode = OpCodes.Ldc_I4_0; i.Operand = null;
                    method.Body.GetILProcessor().InsertAfter(i, Instruction.Create(OpCodes.Call, callback));
                    count++;
                }
            }
            Require(count == 1, rule);
        }
        else if (rule == "fast-delay-name")
        {
            // PurchaseDelay.Update(float) is renamed to ApplyDelayScale; calls bind by name, so
            // every call site in the module is renamed too or it would no longer resolve.
            foreach (TypeDefinition timer in m.GetTypes().Where(t => t.FullName == "BalancedFasterInteractables.Plugin/PurchaseDelay"))
            {
                MethodDefinition update = timer.Methods.Single(m2 => m2.Name == "Update" && m2.Parameters.Count == 1 && m2.Parameters[0].ParameterType.FullName == "System.Single");
                foreach (MethodDefinition method in Methods(m).Where(m2 => m2.HasBody))
                    foreach (Instruction i in method.Body.Instructions)
                    {
                        MethodReference call = i.Operand as MethodReference;
                        if (call != null && call.DeclaringType.FullName == timer.FullName && call.Name == "Update" && call.Parameters.Count == 1)
                            call.Name = "ApplyDelayScale";
                    }
                update.Name = "ApplyDelayScale";
                count++;
            }
            // A missing PurchaseDelay type leaves count at zero and fails here.
            Require(count == 1, rule);
        }
        else if (rule == "music-scene")
        {
            // Each get_sceneDefIndex call gets a null guard: dup; brtrue to a new call; pop; push
            // -1; br past it; call. A null SceneDef yields -1 and a non-null one takes the
            // original call.
            foreach (MethodDefinition method in Methods(m).Where(m2 => m2.HasBody))
                foreach (Instruction i in method.Body.Instructions.ToArray())
                {
                    MethodReference call = i.Operand as MethodReference;
                    if (call == null || call.DeclaringType.FullName != "RoR2.SceneDef" || call.Name != "get_sceneDefIndex") continue;
                    ILProcessor cil = method.Body.GetILProcessor();
                    Instruction next = i.Next;
                    Instruction callInstruction = Instruction.Create(OpCodes.Callvirt, call);
                    // The original instruction is reused as the dup, so existing branches that
                    // target it still land at the start of the guard.
                    i.OpCode = OpCodes.Dup; i.Operand = null;
                    Instruction previous = i;
                    foreach (Instruction x in new[] { Instruction.Create(OpCodes.Brtrue, callInstruction), Instruction.Create(OpCodes.Pop),
                        Instruction.Create(OpCodes.Ldc_I4_M1), Instruction.Create(OpCodes.Br, next), callInstruction })
                    { cil.InsertAfter(previous, x); previous = x; }
                    count++;
                }
            Require(count == 1, rule);
        }
        else if (rule == "quality-temp")
        {
            // The method is an instance method of the nested <>c type, so argument 1 is its first
            // real parameter, an Instruction.
            TypeDefinition owner = m.GetType("ItemQualities.Equipments.PassiveHealing/<>c");
            MethodDefinition method = owner.Methods.Single(x => x.Name == "<Surprise_DropTempItemServer>b__9_3");
            // The body must be exactly four instructions; its final ret is removed and the value
            // it returned becomes the input to the inserted brtrue.
            Require(method.Body.Instructions.Count == 4, rule);
            // The new references are bound to the Mono.Cecil assembly the plugin already
            // references; Single throws if there is none.
            AssemblyNameReference cecil = m.AssemblyReferences.Single(x => x.Name == "Mono.Cecil");
            TypeReference instruction = new TypeReference("Mono.Cecil.Cil", "Instruction", m, cecil);
            TypeReference methodReference = new TypeReference("Mono.Cecil", "MethodReference", m, cecil), member = new TypeReference("Mono.Cecil", "MemberReference", m, cecil),
                type = new TypeReference("Mono.Cecil", "TypeReference", m, cecil);
            var operand = Method(instruction, "get_Operand", m.TypeSystem.Object); operand.HasThis = true;
            var name = Method(member, "get_Name", m.TypeSystem.String); name.HasThis = true;
            var declaring = Method(member, "get_DeclaringType", type); declaring.HasThis = true;
            var full = Method(type, "get_FullName", m.TypeSystem.String); full.HasThis = true;
            var equal = Method(m.TypeSystem.String, "op_Equality", m.TypeSystem.Boolean, m.TypeSystem.String, m.TypeSystem.String);
            ILProcessor cil = method.Body.GetILProcessor(); Instruction ret = method.Body.Instructions.Last(); method.Body.Instructions.Remove(ret);
            Instruction allow = Instruction.Create(OpCodes.Ldc_I4_1), block = Instruction.Create(OpCodes.Ldc_I4_0);
            // InitLocals is set because a local is added to a body that may have had none.
            VariableDefinition item = new VariableDefinition(methodReference); method.Body.Variables.Add(item); method.Body.InitLocals = true;
            cil.Emit(OpCodes.Brtrue, allow);
            // If the original result was false, this checks whether the instruction's operand is a
            // MethodReference named SpawnJunkDrop declared on JunkDroneRandomItems and returns
            // that comparison; a non-method operand returns false.
            cil.Emit(OpCodes.Ldarg_1); cil.Emit(OpCodes.Callvirt, operand); cil.Emit(OpCodes.Isinst, methodReference); cil.Emit(OpCodes.Stloc, item);
            cil.Emit(OpCodes.Ldloc, item); cil.Emit(OpCodes.Brfalse, block);
            cil.Emit(OpCodes.Ldloc, item); cil.Emit(OpCodes.Callvirt, name); cil.Emit(OpCodes.Ldstr, "SpawnJunkDrop"); cil.Emit(OpCodes.Call, equal); cil.Emit(OpCodes.Brfalse, block);
            cil.Emit(OpCodes.Ldloc, item); cil.Emit(OpCodes.Callvirt, declaring); cil.Emit(OpCodes.Callvirt, full);
            cil.Emit(OpCodes.Ldstr, "JunkDroneRandomItems"); cil.Emit(OpCodes.Call, equal); cil.Emit(OpCodes.Ret);
            // The false and true exits are appended after the main return, as the branch targets
            // created above.
            cil.Append(block); cil.Emit(OpCodes.Ret); cil.Append(allow); cil.Emit(OpCodes.Ret);
        }
        else throw new InvalidDataException("Unknown compatibility rule " + rule);
        }
    }
    /// <summary>
    /// The exception leaves Transform before Write, so the file is not changed, and it also stops
    /// Apply, so later rules are not processed.
    /// </summary>
    static void Require(bool ok, string rule) { if (!ok) throw new InvalidDataException("Unexpected official method layout: " + rule); }
}
