/*
 * Makes several optional add-ons tolerate null or destroyed game objects by patching their methods
 * with Harmony at plugin startup. Awake looks up each target type by its full name, skips add-ons
 * that are not loaded, and installs either a prefix that can veto the original call or a
 * transpiler that rewrites its IL. Each transpiler expects an exact number of matching call sites
 * and throws otherwise, so a changed target fails loudly instead of being patched wrongly. Unity's
 * implicit bool conversion, which is false for null and destroyed objects, serves as the guard
 * test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using RoR2;
using RoR2.Orbs;
using RoR2.SurvivorMannequins;
using UnityEngine;

    [BepInPlugin("LocalMods.CombinedRuntimeSupport", "Combined Content Runtime Support", "1.1.2")]
    [BepInDependency("com.TeamMoonstorm.Starstorm2", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.Lodington.Thiccify", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.TeamMoonstorm.MSU", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Miyowi.DynamicSkinsFix", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class CombinedRuntimeSupport : BaseUnityPlugin {
        /// <summary>
        /// Called from injected IL; unlike a plain null check, it also reports destroyed Unity
        /// objects as false.
        /// </summary>
        private static readonly MethodInfo Alive = AccessTools.Method(typeof(Object), "op_Implicit");
        /// <summary>
        /// Lets ResetRegisteredDifficulty write the same field as the stfld it replaces.
        /// </summary>
        private static readonly FieldInfo difficultyScaling = AccessTools.Field(typeof(DifficultyDef), "scalingValue");
        /// <summary>
        /// Filled in Awake and kept static because Harmony prefixes are static.
        /// </summary>
        private static PropertyInfo survivor; private static FieldInfo loadout;
        private void Awake(){
            var h=new Harmony("LocalMods.CombinedRuntimeSupport");
            // MakeThicc gets two patches: this transpiler guards the mesh read inside it, and the
            // prefix below can skip the call entirely.
            Patch(h,"Thiccify.ThiccMod","MakeThicc","GuardMesh");
            var thicc=FindExactType("Thiccify.ThiccMod");
            if(thicc!=null)h.Patch(AccessTools.Method(thicc,"MakeThicc"),prefix:new HarmonyMethod(typeof(CombinedRuntimeSupport),nameof(ThiccModelReady)));
            Patch(h,"MSU.ItemTierModule","DestroyCustomModel","GuardCleanup");
            Patch(h,"LookingGlass.ItemStatsNameSpace.ItemStats","ItemPinged","GuardRemotePing");
            Patch(h,"SS2.Items.BirthrightChimeraHelper","HealthBarOnUpdateBarInfos","GuardUnregisteredHealthbarItem");
            Patch(h,"SS2.Items.ErraticGadget","SimpleLightningStrikeOrb_OnArrival","GuardExpiredOrbTarget");
            Patch(h,"SS2.EtherealDifficulty","ResetAll","GuardMissingDifficultyReset");
            // The pool guard is a prefix, so it is installed here directly, because Patch only
            // installs transpilers.
            var interactableModule=FindExactType("MSU.InteractableModule");
            if(interactableModule!=null)h.Patch(
                AccessTools.Method(interactableModule,"AddCustomInteractables"),
                prefix:new HarmonyMethod(typeof(CombinedRuntimeSupport),nameof(HasInteractablePool)));
            var t=typeof(SurvivorMannequinSlotController);
            survivor=AccessTools.Property(t,"currentSurvivorDef");loadout=AccessTools.Field(t,"currentLoadout");
            // Throwing here ends Awake after the add-on patches above are installed, so only the
            // preview patch and the log lines are skipped.
            if(survivor==null||loadout==null)throw new System.MissingMemberException("Mannequin state layout changed");
            h.Patch(AccessTools.Method(t,"ApplyLoadoutToMannequinInstance"),prefix:new HarmonyMethod(typeof(CombinedRuntimeSupport),nameof(PreviewReady)));
            Logger.LogInfo("Installed mesh availability, item-display cleanup, local ping notification and lobby preview guards.");
            Logger.LogInfo("Installed Starstorm healthbar, expired orb target and absent interactable-pool guards.");
            Logger.LogInfo("Installed Starstorm missing difficulty cleanup guard; all registered difficulty resets retained.");
        }
        private static bool PreviewReady(SurvivorMannequinSlotController __instance) =>
            survivor.GetValue(__instance) != null && loadout.GetValue(__instance) != null;
        /// <summary>
        /// Returning false skips MakeThicc. A body without a model transform is skipped, and a
        /// model without a HuntressArmature child runs unchanged. A Huntress model runs only when
        /// its HuntressMesh renderer has a mesh and, if the scarf and skirt are to be removed, a
        /// HuntressScarfMesh child exists.
        /// </summary>
        private static bool ThiccModelReady(CharacterBody __0,bool ___removeScarfAndSkirt){
            if(!__0||!__0.modelLocator||!__0.modelLocator.modelTransform)return false;
            var model=__0.modelLocator.modelTransform;
            if(!model.Find("HuntressArmature"))return true;
            var huntress=model.Find("HuntressMesh");
            var renderer=huntress?huntress.GetComponent<SkinnedMeshRenderer>():null;
            return renderer&&renderer.sharedMesh&&(!___removeScarfAndSkirt||model.Find("HuntressScarfMesh"));
        }
        /// <summary>
        /// Takes the same (object, value) stack layout as the stfld it replaces. A null difficulty
        /// turns the store into a no-op where stfld would throw.
        /// </summary>
        public static void ResetRegisteredDifficulty(DifficultyDef difficulty,float value){
            if(difficulty!=null)difficultyScaling.SetValue(difficulty,value);
        }
        public static IEnumerable<CodeInstruction> GuardMissingDifficultyReset(IEnumerable<CodeInstruction> source){
            int count=0;
            foreach(var instruction in source){
                // Matches only a store to DifficultyDef.scalingValue; the opcode becomes Call
                // because the replacement is static.
                if(instruction.opcode==OpCodes.Stfld&&instruction.operand is FieldInfo field&&field.DeclaringType==typeof(DifficultyDef)&&field.Name=="scalingValue"){
                    instruction.opcode=OpCodes.Call;
                    instruction.operand=AccessTools.Method(typeof(CombinedRuntimeSupport),nameof(ResetRegisteredDifficulty));
                    count++;
                }
                yield return instruction;
            }
            // This check runs only after every instruction has been yielded, which happens once
            // Harmony has read the whole body, and the exception then fails this patch.
            if(count!=1)throw new System.InvalidOperationException("Starstorm difficulty cleanup layout changed; refusing patch.");
        }
        /// <summary>
        /// Skips AddCustomInteractables when the pool is null or destroyed, or when it has no
        /// category array.
        /// </summary>
        private static bool HasInteractablePool(DccsPool __0){
            return __0&&__0.poolCategories!=null;
        }
        public static int CountRegisteredHealthbarItem(Inventory inventory,ItemDef item){
            // Returns 0 for a null or destroyed inventory or item, or for an item whose index is
            // still ItemIndex.None, without calling into the inventory.
            return inventory&&item&&item.itemIndex!=ItemIndex.None?inventory.GetItemCountEffective(item):0;
        }
        public static IEnumerable<CodeInstruction> GuardUnregisteredHealthbarItem(IEnumerable<CodeInstruction> source){
            int count=0;
            foreach(var c in source){
                var m=c.operand as MethodInfo;
                // As an instance call, this overload leaves (inventory, item) on the stack, which
                // matches the parameter order of CountRegisteredHealthbarItem.
                if(m!=null&&m.DeclaringType==typeof(Inventory)&&m.Name=="GetItemCountEffective"&&m.GetParameters().Length==1&&m.GetParameters()[0].ParameterType==typeof(ItemDef)){
                    c.opcode=OpCodes.Call;c.operand=AccessTools.Method(typeof(CombinedRuntimeSupport),nameof(CountRegisteredHealthbarItem));count++;
                }
                yield return c;
            }
            if(count!=1)throw new System.InvalidOperationException("Starstorm healthbar layout changed; refusing patch.");
        }
        /// <summary>
        /// Inserts a check right after the single Invoke call. It reads Orb.target from the orb in
        /// argument 2, and if that target is null or destroyed the method returns, skipping the
        /// rest of the body.
        /// </summary>
        public static IEnumerable<CodeInstruction> GuardExpiredOrbTarget(IEnumerable<CodeInstruction> source,ILGenerator gen){
            var code=source.ToList();
            int invoke=code.FindIndex(c=>(c.operand as MethodInfo)?.Name=="Invoke");
            // The match is by name alone, so any second call named Invoke also rejects the patch.
            if(invoke<0||code.Count(c=>(c.operand as MethodInfo)?.Name=="Invoke")!=1)throw new System.InvalidOperationException("Starstorm orb layout changed; refusing patch.");
            // The label stays on the instruction that followed Invoke, which ends up just behind
            // the inserted block. A live target therefore resumes the original flow, and only a
            // dead target reaches the inserted ret.
            var done=gen.DefineLabel();code[invoke+1].labels.Add(done);
            code.InsertRange(invoke+1,new[]{
                new CodeInstruction(OpCodes.Ldarg_2),new CodeInstruction(OpCodes.Ldfld,AccessTools.Field(typeof(Orb),"target")),
                new CodeInstruction(OpCodes.Call,Alive),new CodeInstruction(OpCodes.Brtrue,done),new CodeInstruction(OpCodes.Ret)});
            return code;
        }
        private static void Patch(Harmony h,string type,string method,string transpiler){
            // A missing type means the add-on is not loaded and is skipped silently. A present
            // type without the method throws.
            var t=FindExactType(type);if(t==null)return;
            var x=AccessTools.Method(t,method);if(x==null)throw new System.MissingMethodException(type,method);
            h.Patch(x,transpiler:new HarmonyMethod(typeof(CombinedRuntimeSupport),transpiler));
        }
        private static System.Type FindExactType(string name){
            // Needs the namespace-qualified name. GetType with throwOnError false returns null for
            // assemblies that lack the type, and the first match wins.
            return System.AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType(name,false)).FirstOrDefault(t=>t!=null);
        }
        /// <summary>
        /// Before the local load that follows a stored SkinnedMeshRenderer.sharedMesh, inserts a
        /// check that jumps to the method's last instruction when the mesh is null or destroyed.
        /// Only the first such site is guarded.
        /// </summary>
        public static IEnumerable<CodeInstruction> GuardMesh(IEnumerable<CodeInstruction> source,ILGenerator gen){
            var code=source.ToList();int guards=0;
            for(int i=0;i<code.Count-2;i++){
                var called=code[i].operand as MethodInfo;
                if(called==null||called.DeclaringType!=typeof(SkinnedMeshRenderer)||called.Name!="get_sharedMesh")continue;
                // IsStloc and IsLdloc with null accept any local, so the pattern is any store
                // immediately followed by any load.
                if(!code[i+1].IsStloc(null))continue;var local=code[i+2];if(!local.IsLdloc(null))continue;
                var skip=gen.DefineLabel();code.Last().labels.Add(skip);
                // The load is duplicated because Alive consumes its argument, while the original
                // load must still push the mesh for the code after it.
                code.InsertRange(i+2,new[]{new CodeInstruction(local.opcode,local.operand),new CodeInstruction(OpCodes.Call,Alive),new CodeInstruction(OpCodes.Brfalse,skip)});
                guards++;break;
            }
            if(guards!=1)throw new System.InvalidOperationException("Thiccify mesh layout changed; refusing patch");
            return code;
        }
        /// <summary>
        /// Turns the first EnsureComponent call into GameObject.GetComponent for MSU's pickup
        /// display helper, so a missing helper yields null instead of being created. The result is
        /// held in a new local, and the helper's DestroyCustomModel runs only when that local is
        /// alive; otherwise control jumps to the last instruction.
        /// </summary>
        public static IEnumerable<CodeInstruction> GuardCleanup(IEnumerable<CodeInstruction> source,ILGenerator gen){
            var code=source.ToList();int guards=0;var type=FindExactType("MSU.ItemTierPickupDisplayHelper");
            var helper=gen.DeclareLocal(type);
            for(int i=0;i<code.Count;i++){
                var called=code[i].operand as MethodInfo;
                if(called==null||called.Name!="EnsureComponent")continue;
                // Single requires GameObject to declare exactly one parameterless generic
                // GetComponent.
                var generic=typeof(GameObject).GetMethods().Single(x=>x.Name=="GetComponent"&&x.IsGenericMethodDefinition&&x.GetParameters().Length==0);
                code[i].operand=generic.MakeGenericMethod(type);code[i].opcode=OpCodes.Callvirt;
                // The store takes the component off the stack; it is loaded again just before the
                // cleanup call.
                code.Insert(i+1,new CodeInstruction(OpCodes.Stloc,helper));
                int remove=code.FindIndex(i+2,x=>(x.operand as MethodInfo)?.DeclaringType==type&&(x.operand as MethodInfo)?.Name=="DestroyCustomModel");
                if(remove<0)throw new System.InvalidOperationException("MSU cleanup call missing");
                var skip=gen.DefineLabel();code.Last().labels.Add(skip);
                code.InsertRange(remove,new[]{new CodeInstruction(OpCodes.Ldloc,helper),new CodeInstruction(OpCodes.Call,Alive),new CodeInstruction(OpCodes.Brfalse,skip),new CodeInstruction(OpCodes.Ldloc,helper)});
                guards++;break;
            }
            if(guards!=1)throw new System.InvalidOperationException("MSU cleanup layout changed; refusing patch");
            return code;
        }
        public static void LocalPickupNotification(CharacterMaster master,UniquePickup pickup){
            // Notifications are pushed only for the cached master of one of this machine's local
            // users. Pings for other players' masters are dropped.
            if(master&&LocalUserManager.readOnlyLocalUsersList.Any(user=>user.cachedMaster==master))
                CharacterMasterNotificationQueue.PushPickupNotification(master,pickup);
        }
        public static IEnumerable<CodeInstruction> GuardRemotePing(IEnumerable<CodeInstruction> source){
            int count=0;
            foreach(var c in source){
                var m=c.operand as MethodInfo;
                // The opcode is kept because the matched call and LocalPickupNotification take the
                // same (master, pickup) arguments in the same order.
                if(m!=null&&m.DeclaringType==typeof(CharacterMasterNotificationQueue)&&m.Name=="PushPickupNotification"&&m.GetParameters().Length==2){
                    c.operand=AccessTools.Method(typeof(CombinedRuntimeSupport),nameof(LocalPickupNotification));count++;
                }
                yield return c;
            }
            if(count!=1)throw new System.InvalidOperationException("LookingGlass ping layout changed; refusing patch");
        }
    }
