/*
 * Replaces the command menu with an automatic pick when a queued pickup matches exactly one
 * available option on the opened picker. Queue access goes through delegates bound in Awake, and
 * Update runs a one-time catalog identity audit; until that audit passes, every command menu is
 * shown manually. An auto-pick waits one frame, rechecks the queue head, then submits while a
 * thread-static Request marks the call so both submit prefixes can recheck the option index. The
 * queue is popped only after the native prefix accepts the index; any failure keeps the queue and
 * opens the menu through the original handler.
 */
using BepInEx;
using HarmonyLib;
using RoR2;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
public static class ExactQueueChoice {
 // Pure identity rule: exact wanted integer, one native/filtered option, available.
 public static int Resolve(int wanted,int[] ids,bool[] available){
  // Any bad input yields -1, which every caller treats as "do not auto-pick".
  if(wanted<0||ids==null||available==null||ids.Length!=available.Length)return -1;
  // A second match rejects at once: ids {4,7,4} with wanted 4 sets n=0, then fails at p=2; ids
  // {4,7} gives 0 only if available[0] is true.
  int n=-1; for(int p=0;p<ids.Length;p++)if(ids[p]==wanted){if(n>=0)return -1;n=p;}
  return n>=0&&available[n]?n:-1;
 }
}
[BepInPlugin("ClientSideRepairs.CommandQueueSelectionGuard","Command Queue Exact Item Guard","1.0.0")]
[BepInDependency("com.kuberoot.commandqueue"),BepInDependency("droppod.lookingglass")]
public sealed class CommandQueueSelectionGuard:BaseUnityPlugin {
 static CommandQueueSelectionGuard instance;
 /// <summary>
 /// Delegates bound to the queue manager's static methods; prefab is the static field whose value
 /// identifies the command menu panel.
 /// </summary>
 static Func<IEnumerable<(ItemTier,PickupIndex)>> heads; static Func<ItemTier,PickupIndex> peek,pop; static FieldInfo prefab;
 static bool audited,validCatalog;
 /// <summary>
 /// Keeps a second coroutine from starting for a picker that is already waiting its frame.
 /// </summary>
 readonly HashSet<PickupPickerController> pending=new HashSet<PickupPickerController>();
 /// <summary>
 /// Set only around the synchronous SubmitChoice call, so the prefixes can tell an auto-submission
 /// from a player click.
 /// </summary>
 [ThreadStatic] static Request active;
 /// <summary>
 /// reached becomes true only when the native submit prefix approves the index.
 /// </summary>
 sealed class Request{public PickupPickerController picker;public PickupIndex wanted;public bool reached;}
 void Awake(){
  instance=this; var q=AccessTools.TypeByName("CommandQueue.QueueManager");
  heads=(Func<IEnumerable<(ItemTier,PickupIndex)>>)Delegate.CreateDelegate(typeof(Func<IEnumerable<(ItemTier,PickupIndex)>>),AccessTools.Method(q,"PeekAll"));
  peek=(Func<ItemTier,PickupIndex>)Delegate.CreateDelegate(typeof(Func<ItemTier,PickupIndex>),AccessTools.Method(q,"Peek"));
  pop=(Func<ItemTier,PickupIndex>)Delegate.CreateDelegate(typeof(Func<ItemTier,PickupIndex>),AccessTools.Method(q,"Pop"));
  prefab=AccessTools.Field(AccessTools.TypeByName("CommandQueue.CommandQueue"),"commandUIPrefab");
  var h=new Harmony("ClientSideRepairs.CommandQueueSelectionGuard");
  h.Patch(AccessTools.Method(AccessTools.TypeByName("CommandQueue.CommandQueue"),"HandleCommandDisplayBegin"),new HarmonyMethod(typeof(CommandQueueSelectionGuard),nameof(BeforeQueue)));
  h.Patch(AccessTools.Method(AccessTools.TypeByName("LookingGlass.CommandItemCount.CommandItemCountClass"),"SubmitChoice"),new HarmonyMethod(typeof(CommandQueueSelectionGuard),nameof(BeforeRemap)));
  h.Patch(AccessTools.Method(typeof(PickupPickerController),nameof(PickupPickerController.SubmitChoice),new[]{typeof(int)}),new HarmonyMethod(typeof(CommandQueueSelectionGuard),nameof(BeforeNativeSubmit)));
  Logger.LogInfo("Exact-item queue guard installed. Queued choices bypass display-only sorting; every submission is revalidated. Catalog audit waits for catalogs.");
 }
 void Update(){
  // The audit runs once, after both catalogs report available.
  if(audited||!PickupCatalog.availability.available||!ItemCatalog.availability.available)return;
  audited=true;validCatalog=true;int items=0,equip=0;
  // Every item that has a pickup must map back to the same item index; one mismatch disables
  // auto-picks.
  foreach(ItemIndex i in ItemCatalog.allItems){var d=ItemCatalog.GetItemDef(i);if(!d)continue;var p=PickupCatalog.FindPickupIndex(i);if(p==PickupIndex.none)continue;var pd=PickupCatalog.GetPickupDef(p);if(pd==null||pd.itemIndex!=i)validCatalog=false;items++;}
  foreach(EquipmentIndex i in EquipmentCatalog.allEquipment){var d=EquipmentCatalog.GetEquipmentDef(i);if(!d)continue;var p=PickupCatalog.FindPickupIndex(i);if(p==PickupIndex.none)continue;var pd=PickupCatalog.GetPickupDef(p);if(pd==null||pd.equipmentIndex!=i)validCatalog=false;equip++;}
  Logger.LogInfo("Full pickup catalog identity audit: "+items+" items, "+equip+" equipment; valid="+validCatalog+". No hard-coded item IDs.");
  if(!validCatalog)Logger.LogError("Catalog identities disagree; queued auto-picks disabled. Use manual menus.");
 }
 static int Resolve(PickupPickerController picker,PickupIndex wanted){
  // An unknown pickup definition also gives -1.
  if(!picker||picker.options==null||PickupCatalog.GetPickupDef(wanted)==null)return -1;
  return ExactQueueChoice.Resolve(wanted.value,picker.options.Select(o=>o.pickup.pickupIndex.value).ToArray(),picker.options.Select(o=>o.available).ToArray());
 }
 /// <summary>
 /// a[0] is the original display handler, and the remaining entries are its arguments, so this
 /// shows the normal menu.
 /// </summary>
 static void Manual(object[] a)=>((Delegate)a[0]).DynamicInvoke(a.Skip(1).ToArray());
 static bool BeforeQueue(object[] __args){
  var picker=(PickupPickerController)__args[1];
  // Pickers with other panels go to the original method unchanged.
  if(!picker||picker.panelPrefab!=(GameObject)prefab.GetValue(null))return true;
  if(!audited||!validCatalog){Manual(__args);return false;}
  // The first resolvable head wins and the arguments are cloned for later use; the menu is
  // suppressed even if the picker was already pending.
  foreach(var head in heads()){if(Resolve(picker,head.Item2)>=0){if(instance.pending.Add(picker))instance.StartCoroutine(instance.PickLater((object[])__args.Clone(),head.Item1,head.Item2));return false;}}
  Manual(__args);return false;
 }
 IEnumerator PickLater(object[] args,ItemTier tier,PickupIndex wanted){
  // The picker may be destroyed during the frame wait.
  var picker=(PickupPickerController)args[1];yield return null;pending.Remove(picker);
  if(!picker)yield break;int choice=Resolve(picker,wanted);
  // The tier's head must still be the same pickup, or the queue is left untouched.
  if(choice<0||peek(tier)!=wanted){Logger.LogWarning("Queued item unavailable or queue changed; opening manual menu without consuming the queue.");Manual(args);yield break;}
  var request=new Request{picker=picker,wanted=wanted}; active=request;
  // finally clears active even if SubmitChoice throws, so later player clicks are not intercepted.
  try{picker.SubmitChoice(choice);}finally{active=null;}
  if(request.reached){if(peek(tier)==wanted)pop(tier);Logger.LogInfo("Verified queued choice: "+PickupCatalog.GetPickupDef(wanted).internalName+"; native option "+choice+".");}
  else {Logger.LogWarning("Auto-pick blocked before native submission; queue retained.");if(picker)Manual(args);}
 }
 static bool BeforeRemap(object[] __args){
  if(active==null||(PickupPickerController)__args[1]!=active.picker)return true;
  // Bypasses the display-order remap: index o is passed straight to the original delegate only
  // when it equals the resolved native index; otherwise the submission is dropped.
  int o=(int)__args[2];if(Resolve(active.picker,active.wanted)!=o)return false;
  ((Action<PickupPickerController,int>)__args[0])(active.picker,o);return false;
 }
 static bool BeforeNativeSubmit(PickupPickerController __instance,int __0){
  if(active==null||__instance!=active.picker)return true;
  // A rejected index leaves reached false, so PickLater keeps the queue and reopens the manual
  // menu.
  if(Resolve(__instance,active.wanted)!=__0){instance.Logger.LogError("Refused wrong queued choice. Queue retained; no selection submitted.");return false;}
  active.reached=true;return true;
 }
}
