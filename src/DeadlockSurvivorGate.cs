/*
 * Hides registered survivors from selection until DeadlockInstallation.Linked is true, by patching
 * five game methods through one Harmony instance. The two unlock postfixes only ever turn a true
 * result into false. The two preference hooks swap a locked survivor for
 * SurvivorCatalog.defaultSurvivor. The icon hook rewrites the tooltip on locked icons. Every one
 * of these decisions goes through Locked.
 */
using HarmonyLib;
using System;
using System.Reflection;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace GalbeZa {
internal static class DeadlockSurvivorGate {
 static Harmony harmony;
 internal static void Install(string harmonyId) {
  // A second call does nothing once a successful install has stored its Harmony instance; a failed
  // install stores nothing, so it can be retried.
  if (harmony!=null) return;
  Harmony owner=new Harmony(harmonyId);
  // Patches are applied in order, and the instance is kept only after all five succeed; any
  // failure unpatches whatever was already applied and rethrows.
  try {
   Patch(owner,typeof(SurvivorCatalog),"SurvivorIsUnlockedOnThisClient",new[]{typeof(SurvivorIndex)},"CatalogUnlockPostfix");
   Patch(owner,typeof(UserProfile),"HasSurvivorUnlocked",new[]{typeof(SurvivorIndex)},"ProfileUnlockPostfix");
   Patch(owner,typeof(UserProfile),"GetSurvivorPreference",Type.EmptyTypes,"ProfilePreferencePostfix");
   Patch(owner,typeof(NetworkUser),"SetSurvivorPreferenceClient",new[]{typeof(SurvivorDef)},"LocalPreferencePrefix",true);
   Patch(owner,typeof(SurvivorIconController),"Rebuild",Type.EmptyTypes,"IconTooltipPostfix");
   harmony=owner;
   SevenAssets.Log?.LogInfo("Deadlock installation requirement enabled for registered Deadlock survivors.");
  } catch { owner.UnpatchSelf(); throw; }
 }
 internal static void Uninstall() { harmony?.UnpatchSelf(); harmony=null; }
 /// <summary>
 /// Resolves the exact overload from the argument types; a missing method throws, which sends
 /// Install into its rollback.
 /// </summary>
 static void Patch(Harmony owner,Type type,string name,Type[] arguments,string handler,bool prefix=false) {
  MethodInfo method=AccessTools.Method(type,name,arguments);
  if(method==null) throw new MissingMethodException(type.FullName,name);
  HarmonyMethod patch=new HarmonyMethod(typeof(DeadlockSurvivorGate),handler);
  if(prefix) owner.Patch(method,prefix:patch); else owner.Patch(method,postfix:patch);
 }
 /// <summary>
 /// True only for a non-null survivor with a body prefab whose name
 /// DeadlockInstallation.IsRequiredBody accepts while the installation is unlinked; a null survivor
 /// or prefab counts as unlocked.
 /// </summary>
 static bool Locked(SurvivorDef survivor)=>(bool)survivor&&(bool)survivor.bodyPrefab&&!DeadlockInstallation.Linked&&DeadlockInstallation.IsRequiredBody(survivor.bodyPrefab.name);
 static void CatalogUnlockPostfix(SurvivorIndex __0,ref bool __result){if(__result&&Locked(SurvivorCatalog.GetSurvivorDef(__0)))__result=false;}
 static void ProfileUnlockPostfix(SurvivorIndex __0,ref bool __result){if(__result&&Locked(SurvivorCatalog.GetSurvivorDef(__0)))__result=false;}
 /// <summary>
 /// Acts only outside a run (Run.instance absent); if the default survivor is locked too, the
 /// stored preference is returned unchanged.
 /// </summary>
 static void ProfilePreferencePostfix(ref SurvivorDef __result){if((bool)Run.instance||!Locked(__result))return;SurvivorDef fallback=SurvivorCatalog.defaultSurvivor;if((bool)fallback&&!Locked(fallback))__result=fallback;}
 static bool LocalPreferencePrefix(NetworkUser __instance,ref SurvivorDef __0){
  // Passes through untouched for a null user, a user that is neither the local player nor bound to
  // a local user, or an unlocked pick.
  if(!(bool)__instance||((!__instance.isLocalPlayer&&__instance.localUser==null)||!Locked(__0)))return true;
  SurvivorDef fallback=SurvivorCatalog.defaultSurvivor;
  // Returning false skips the original, so nothing is sent when the default survivor is locked as
  // well.
  if(!(bool)fallback||Locked(fallback))return false;
  __0=fallback;return true;
 }
 static void IconTooltipPostfix(SurvivorIconController __instance){
  if(!(bool)__instance||!Locked(__instance.survivorDef)||!(bool)__instance.tooltipProvider)return;
  TooltipProvider tooltip=__instance.tooltipProvider;tooltip.enabled=true;tooltip.overrideTitleText="DEADLOCK INSTALLATION REQUIRED";tooltip.overrideBodyText="Link your Deadlock installation using the Deadlock button on the main menu to unlock this character.";tooltip.titleColor=new Color(.95f,.77f,.37f);
 }
}
}
