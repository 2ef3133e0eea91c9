/*
 * Enlarges a BlastAttack's radius by 20% during Fire when the attacker's inventory holds the
 * mystic_expansion item and the blast carries a secondary, utility or special damage source. The
 * prefix scales the radius and records the old value; the finalizer restores it even if Fire
 * throws, so a reused BlastAttack is not enlarged again on a later Fire.
 */
using HarmonyLib;
using RoR2;
using System;
using System.Reflection;
using UnityEngine;

namespace GalbeZa {
internal static class MysticExpansion {
	internal const string Id="mystic_expansion";
	internal const float Bonus=1.2f;
	internal static float Reach(CharacterBody body){return body&&body.inventory&&DeadlockItemsMore.Has(body.inventory,Id)?Bonus:1f;}
	internal static void Install(Harmony harmony){MethodInfo o=AccessTools.Method(typeof(BlastAttack),"Fire");if(o==null){SevenAssets.Log.LogWarning("Mystic Expansion: BlastAttack.Fire not found; explosion radius bonus inactive.");return;}harmony.Patch(o,prefix:new HarmonyMethod(typeof(MysticExpansion),nameof(BlastPrefix)),finalizer:new HarmonyMethod(typeof(MysticExpansion),nameof(BlastFinalizer)));}
	const DamageSource AbilitySources=DamageSource.Secondary|DamageSource.Utility|DamageSource.Special;
	struct BlastState{internal float radius;internal bool changed;}
	/// <summary>
	/// A radius of 10 becomes 12 for the duration of Fire; blasts with none of the three source
	/// flags keep their radius.
	/// </summary>
	static void BlastPrefix(BlastAttack __instance,out BlastState __state){__state=default;try{if(__instance==null||!__instance.attacker||(__instance.damageType.damageSource&AbilitySources)==DamageSource.NoneSpecified)return;float reach=Reach(__instance.attacker.GetComponent<CharacterBody>());if(reach!=1){__state.radius=__instance.radius;__state.changed=true;__instance.radius*=reach;}}catch(Exception e){SevenAssets.Log.LogWarning("Mystic Expansion: "+e.Message);}}
	/// <summary>
	/// Returns the incoming exception unchanged, so errors from Fire still propagate.
	/// </summary>
	static Exception BlastFinalizer(BlastAttack __instance,BlastState __state,Exception __exception){if(__state.changed&&__instance!=null)__instance.radius=__state.radius;return __exception;}
}
}
