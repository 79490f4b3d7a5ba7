/*
 * Rewrites the IL of other plugin DLLs on disk so they work together, driven by a tab-separated
 * rules file beside this assembly. Initialize passes this assembly's folder and the plugin folder
 * to Apply. Apply finds the DLLs each rule names, checks their SHA-256 against the rule's expected
 * hash, and hands matching ones to Transform. Transform widens short branches, applies one named
 * IL edit and uses Require to check how many sites changed. Apply keeps a one-time backup of each
 * DLL and a marker file holding the patched hash, so later runs skip it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Mono.Cecil;
using Mono.Cecil.Cil;
public static class Patcher {
static BepInEx.Logging.ManualLogSource log;
/// <summary>
/// With no target names, BepInEx hands Patch no assemblies, so all the work runs from Initialize.
/// </summary>
public static IEnumerable<string> TargetDLLs{get{return new string[0];}}
public static void Patch(AssemblyDefinition ignored){}
public static void Initialize(){Apply(Path.GetDirectoryName(typeof(Patcher).Assembly.Location),BepInEx.Paths.PluginPath);}
public static void Apply(string own,string plugins){
log=BepInEx.Logging.Logger.CreateLogSource("Parlay Compatibility Installer");
foreach(var line in File.ReadAllLines(Path.Combine(own,"compatibility-rules.tsv")) ){
// Every non-blank line not starting with # needs exactly four tab-separated fields: rule name,
// file search pattern and expected hash are read from the first three. One malformed line throws
// and stops the whole run.
if(string.IsNullOrWhiteSpace(line)||line.StartsWith("#")) continue;var p=line.Split('\t');if(p.Length!=4) throw new InvalidDataException("Invalid compatibility rule");
var files=Directory.GetFiles(plugins,p[1],SearchOption.AllDirectories);
foreach(var dll in files){
// BitConverter gives uppercase hex, and the comparisons below are ordinal, so hashes in the rules
// file must be uppercase without dashes.
string hash;using(var sha=SHA256.Create())using(var s=File.OpenRead(dll))hash=BitConverter.ToString(sha.ComputeHash(s)).Replace("-","");
// The marker holds the hash of the file as last written here. An already patched DLL is therefore
// skipped here instead of failing the expected-hash check.
var marker=dll+".parlay-patch-source";if(File.Exists(marker)&&File.ReadAllText(marker).Trim()==hash) continue;
if(hash!=p[2]){log.LogWarning("Unreviewed "+p[1]+"; compatibility change skipped. Recheck its official update.");continue;}
// Cecil resolves referenced game, BepInEx core and other plugin assemblies from these folders
// while reading and writing; the resolver is disposed at the end of each file.
using var resolver=new DefaultAssemblyResolver();resolver.AddSearchDirectory(BepInEx.Paths.ManagedPath);resolver.AddSearchDirectory(BepInEx.Paths.BepInExRootPath+"/core");foreach(var d in Directory.GetDirectories(plugins,"*",SearchOption.AllDirectories))resolver.AddSearchDirectory(d);
// InMemory reading frees the file so it can be overwritten. Transform runs before any write, so a
// throw leaves the DLL untouched. The backup is made only once, keeping the first unpatched copy.
var tempDll=dll;var readerParameters=new ReaderParameters{AssemblyResolver=resolver,InMemory=true};using(var asm=AssemblyDefinition.ReadAssembly(tempDll,readerParameters)){Transform(asm,p[0]);var tmp=dll+".parlay-new";asm.Write(tmp);if(!File.Exists(dll+".parlay-original"))File.Copy(dll,dll+".parlay-original");File.Copy(tmp,dll,true);File.Delete(tmp);}using(var sha=SHA256.Create())using(var s=File.OpenRead(dll))File.WriteAllText(marker,BitConverter.ToString(sha.ComputeHash(s)).Replace("-",""));log.LogInfo("Applied reviewed compatibility change: "+p[0]+" to "+p[1]);
}
}
}
static IEnumerable<MethodDefinition>Methods(ModuleDefinition m){return m.GetTypes().SelectMany(t=>t.Methods);}
/// <summary>
/// HasThis stays false here, so callers set it for instance methods.
/// </summary>
static MethodReference Method(TypeReference t,string name,TypeReference ret,params TypeReference[] args){var r=new MethodReference(name,ret,t);foreach(var a in args)r.Parameters.Add(new ParameterDefinition(a));return r;}
public static void Transform(AssemblyDefinition a,string rule){var m=a.MainModule;int changes=0;
// Inserted code can push a target beyond a short branch's -128..127 byte reach. Each short branch
// is therefore widened by dropping ".s", e.g. brtrue.s to brtrue, found by name among the OpCodes
// fields.
foreach(var method in Methods(m).Where(x=>x.HasBody)){foreach(var ins in method.Body.Instructions){if(ins.OpCode.OperandType!=OperandType.ShortInlineBrTarget)continue;var longName=ins.OpCode.Name.Substring(0,ins.OpCode.Name.Length-2);ins.OpCode=(OpCode)typeof(OpCodes).GetFields().Single(f=>f.FieldType==typeof(OpCode)&&((OpCode)f.GetValue(null)).Name==longName).GetValue(null);}}
if(rule=="operator-invisibility"){
// Each ldfld or stfld of the field becomes a callvirt on its getter or setter. The receiver and
// stored value already on the stack fit the instance call, and any other opcode throws.
foreach(var method in Methods(m).Where(x=>x.HasBody)){foreach(var ins in method.Body.Instructions){var f=ins.Operand as FieldReference;if(f==null||f.DeclaringType.FullName!="RoR2.CharacterModel"||f.Name!="invisibilityCount")continue;bool store=ins.OpCode==OpCodes.Stfld;if(!store&&ins.OpCode!=OpCodes.Ldfld)throw new InvalidDataException("Unexpected invisibility opcode");var replacement=Method(f.DeclaringType,store?"set_invisibilityCount":"get_invisibilityCount",store?m.TypeSystem.Void:f.FieldType,store?new[]{f.FieldType}:new TypeReference[0]);replacement.HasThis=true;ins.OpCode=OpCodes.Callvirt;ins.Operand=replacement;changes++;}}
Require(changes==5,rule);
}else if(rule=="command-icons"){
// Matches the iconSprite field operand directly followed by a set_sprite call.
foreach(var method in Methods(m).Where(x=>x.HasBody)){var ins=method.Body.Instructions;for(int i=0;i<ins.Count-1;i++){var field=ins[i].Operand as FieldReference;var set=ins[i+1].Operand as MethodReference;if(field==null||field.DeclaringType.FullName!="RoR2.PickupDef"||field.Name!="iconSprite"||set==null||set.Name!="set_sprite")continue;
// The field load becomes nop, leaving the PickupDef on the stack. The setter call becomes a static
// call taking the setter's owner and that PickupDef.
var asmRef=new AssemblyNameReference("QueueIconSupport",new Version(0,0,0,0));m.AssemblyReferences.Add(asmRef);var helperType=new TypeReference("", "QueueIconSupport", m, asmRef);ins[i].OpCode=OpCodes.Nop;ins[i].Operand=null;ins[i+1].OpCode=OpCodes.Call;ins[i+1].Operand=Method(helperType,"SetPickupIcon",m.TypeSystem.Void,set.DeclaringType,field.DeclaringType);changes++;}}
Require(changes==1,rule);
}else if(rule=="beam-prefab"){
// The matched instruction is reused as ldc.i4.0, so branches into it stay valid, and the
// three-argument call is inserted after it. Iterating a snapshot keeps the new call from being
// matched again.
foreach(var method in Methods(m).Where(x=>x.HasBody)){foreach(var ins in method.Body.Instructions.ToArray()){var c=ins.Operand as MethodReference;if(c==null||c.DeclaringType.FullName!="R2API.PrefabAPI"||c.Name!="InstantiateClone"||c.Parameters.Count!=2)continue;var call=Method(c.DeclaringType,c.Name,c.ReturnType,c.Parameters.Select(p=>p.ParameterType).Concat(new TypeReference[]{m.TypeSystem.Boolean}).ToArray());ins.OpCode=OpCodes.Ldc_I4_0;ins.Operand=null;method.Body.GetILProcessor().InsertAfter(ins,Instruction.Create(OpCodes.Call,call));changes++;}}
Require(changes==1,rule);
}else if(rule=="fast-delay-name"){
// Single throws unless exactly one Update(float) exists; every one-argument Update call on the
// type is renamed along with it.
foreach(var type in m.GetTypes().Where(t=>t.FullName=="BalancedFasterInteractables.Plugin/PurchaseDelay")){var helper=type.Methods.Single(x=>x.Name=="Update"&&x.Parameters.Count==1&&x.Parameters[0].ParameterType.FullName=="System.Single");
foreach(var method in Methods(m).Where(x=>x.HasBody)){foreach(var ins in method.Body.Instructions){var c=ins.Operand as MethodReference;if(c!=null&&c.DeclaringType.FullName==type.FullName&&c.Name=="Update"&&c.Parameters.Count==1)c.Name="ApplyDelayScale";}}
helper.Name="ApplyDelayScale";changes++;}
Require(changes==1,rule);
}else if(rule=="music-scene"){
// Becomes dup, brtrue to the real call, then pop, ldc.i4.m1, br past. A null SceneDef yields -1,
// and a non-null one reaches the original callvirt. next is read before inserting.
foreach(var method in Methods(m).Where(x=>x.HasBody)){foreach(var ins in method.Body.Instructions.ToArray()){var c=ins.Operand as MethodReference;if(c==null||c.DeclaringType.FullName!="RoR2.SceneDef"||c.Name!="get_sceneDefIndex")continue;var il=method.Body.GetILProcessor();var next=ins.Next;var hasScene=Instruction.Create(OpCodes.Callvirt,c);ins.OpCode=OpCodes.Dup;ins.Operand=null;var last=ins;foreach(var newIns in new[]{Instruction.Create(OpCodes.Brtrue,hasScene),Instruction.Create(OpCodes.Pop),Instruction.Create(OpCodes.Ldc_I4_M1),Instruction.Create(OpCodes.Br,next),hasScene}){il.InsertAfter(last,newIns);last=newIns;}changes++;}}
Require(changes==1,rule);
}else if(rule=="quality-temp"){
// The four-instruction check makes sure the edits below land on the expected lambda body.
var type=m.GetType("ItemQualities.Equipments.PassiveHealing/<>c");var original=type.Methods.Single(x=>x.Name=="<Surprise_DropTempItemServer>b__9_3");Require(original.Body.Instructions.Count==4,rule);
// References reuse the module's existing Mono.Cecil reference; Single throws if it is absent.
var asm=m.AssemblyReferences.Single(x=>x.Name=="Mono.Cecil");var instructionType=new TypeReference("Mono.Cecil.Cil","Instruction",m,asm);var methodRefType=new TypeReference("Mono.Cecil","MethodReference",m,asm);var memberType=new TypeReference("Mono.Cecil","MemberReference",m,asm);var typeType=new TypeReference("Mono.Cecil","TypeReference",m,asm);var opOperand=Method(instructionType,"get_Operand",m.TypeSystem.Object);opOperand.HasThis=true;var opName=Method(memberType,"get_Name",m.TypeSystem.String);opName.HasThis=true;var declaring=Method(memberType,"get_DeclaringType",typeType);declaring.HasThis=true;var full=Method(typeType,"get_FullName",m.TypeSystem.String);full.HasThis=true;var stringEquals=Method(m.TypeSystem.String,"op_Equality",m.TypeSystem.Boolean,m.TypeSystem.String,m.TypeSystem.String);
// Removing the final ret leaves the original result on the stack for the appended code to test.
var il=original.Body.GetILProcessor();var ret=original.Body.Instructions.Last();original.Body.Instructions.Remove(ret);var otherwise=Instruction.Create(OpCodes.Ldc_I4_1);var endFalse=Instruction.Create(OpCodes.Ldc_I4_0);
var local=new VariableDefinition(methodRefType);original.Body.Variables.Add(local);original.Body.InitLocals=true;
// If the original result is true, returns true. Otherwise returns true only when argument 1's
// operand is a MethodReference named SpawnJunkDrop on a type whose full name is
// JunkDroneRandomItems.
il.Emit(OpCodes.Brtrue,otherwise);il.Emit(OpCodes.Ldarg_1);il.Emit(OpCodes.Callvirt,opOperand);il.Emit(OpCodes.Isinst,methodRefType);il.Emit(OpCodes.Stloc,local);il.Emit(OpCodes.Ldloc,local);il.Emit(OpCodes.Brfalse,endFalse);il.Emit(OpCodes.Ldloc,local);il.Emit(OpCodes.Callvirt,opName);il.Emit(OpCodes.Ldstr,"SpawnJunkDrop");il.Emit(OpCodes.Call,stringEquals);il.Emit(OpCodes.Brfalse,endFalse);il.Emit(OpCodes.Ldloc,local);il.Emit(OpCodes.Callvirt,declaring);il.Emit(OpCodes.Callvirt,full);il.Emit(OpCodes.Ldstr,"JunkDroneRandomItems");il.Emit(OpCodes.Call,stringEquals);il.Emit(OpCodes.Ret);il.Append(endFalse);il.Emit(OpCodes.Ret);il.Append(otherwise);il.Emit(OpCodes.Ret);
} else throw new InvalidDataException("Unknown compatibility rule "+rule);
}
/// <summary>
/// The exception escapes Apply, so no later file or rule is processed in that run.
/// </summary>
static void Require(bool ok,string rule){if(!ok)throw new InvalidDataException("Unexpected official method layout: "+rule);}
}
