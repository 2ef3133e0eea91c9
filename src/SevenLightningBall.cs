/*
 * Fits the body's native item displays onto the visible model's bones, and runs a lightning ball
 * that slows on contact and zaps nearby enemies. SevenItemDisplays.Attach builds one anchor under
 * a mapped bone for each child name the native rules use. It adds a hat anchor above the worn
 * headgear, then installs a copied rule set that points at those anchors.
 * SevenLightningBall.Launch spawns and sets up a ball; its FixedUpdate rescans targets, brakes
 * while any are in range, ends at world geometry, and strikes targets on a fixed tick. End starts
 * the fade that Fade and the delayed destroy both use.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using R2API;
using UnityEngine;
using RoR2.CharacterAI;
using UI = UnityEngine.UI;
using TMPro;
using UnityEngine.Events;
using HG;
using UnityEngine.Networking;
using EntityStates.Bandit2.Weapon;
using RoR2.UI;

namespace GalbeZa {
internal static class SevenItemDisplays {
    // Native item-display child name to visible model bone.
    private static readonly Dictionary<string, string> Bones = new Dictionary<string, string> {
        {"Base", "pelvis"}, {"Pelvis", "pelvis"}, {"Stomach", "spine_0"}, {"Chest", "spine_2"},
        {"Head", "head"}, {"UpperArmL", "arm_upper_L"}, {"UpperArmR", "arm_upper_R"}, {"LowerArmL", "arm_lower_L"},
        {"LowerArmR", "arm_lower_R"}, {"HandL", "hand_L"}, {"HandR", "hand_R"}, {"ThighL", "leg_upper_L"},
        {"ThighR", "leg_upper_R"}, {"CalfL", "leg_lower_L"}, {"CalfR", "leg_lower_R"}, {"FootL", "ankle_L"},
        {"FootR", "ankle_R"}, {"GunL", "weapon_hand_R"}, {"GunR", "weapon_hand_R"}, {"Finger22R", "finger_index_2_R"},
        {"Finger42R", "finger_ring_2_R"}, {"LeftJet", "spine_2"}, {"RightJet", "spine_2"}};
    /// <summary>
    /// Does nothing unless the model has a CharacterModel, a ChildLocator and a rule set; nodes
    /// supplies the bones by name.
    /// </summary>
    internal static void Attach(GameObject model, Transform[] nodes) {
        var display=model.GetComponent<CharacterModel>(); var locator=model.GetComponent<ChildLocator>();
        if(!display||!locator||!display.itemDisplayRuleSet)return;
        var native=display.itemDisplayRuleSet;
        // ToDictionary throws if two nodes share a name, so node names must be unique.
        var source=nodes.ToDictionary(n=>n.name,n=>n); var created=new Dictionary<string,Transform>();
        var groups=native.keyAssetRuleGroups;if(groups==null||groups.Length==0){SevenAssets.Log.LogWarning("Seven item displays: native rule set has no groups.");return;}
        // Each child name used by any rule is handled once, however many rules share it.
        foreach(var childName in groups.SelectMany(g=>g.displayRuleGroup.rules??Array.Empty<ItemDisplayRule>()).Select(r=>r.childName).Where(n=>!string.IsNullOrEmpty(n)).Distinct()){
            var anchor=locator.FindChild(childName);string bone;Transform parent;
            // A child name with no native anchor, no bone mapping or no matching node gets no
            // anchor, and its rules keep their native child name.
            if(!anchor||!Bones.TryGetValue(childName,out bone)||!source.TryGetValue(bone,out parent)){
                SevenAssets.Log.LogWarning("Seven item display anchor not mapped: "+childName);continue;}
            var node=new GameObject("SevenItem_"+childName).transform;node.SetParent(parent,false);
            node.position=parent.position; node.rotation=anchor.rotation;
            // Local scale is set so the node's world scale equals the anchor's: with an anchor
            // lossy scale of 2 and a bone lossy scale of 0.5, localScale is 4.
            var ar=anchor.lossyScale;var pr=parent.lossyScale;
            node.localScale=new Vector3(Ratio(ar.x,pr.x),Ratio(ar.y,pr.y),Ratio(ar.z,pr.z));
            if(childName=="LeftJet"||childName=="RightJet"){
                var chest=locator.FindChild("Chest");
                // Jet anchors keep their native offset from the chest, applied to the chest bone
                // they are parented to.
                if(chest)node.position=parent.position+(anchor.position-chest.position);
            }
            if(childName=="Base")node.position=model.transform.position;
            locator.AddChild(node.name,node); created.Add(childName,node);
        }
        // The hat anchor sits above the top of the worn headgear.
        Transform hatTop=null;
        Transform neck;
        if(created.TryGetValue("Head",out neck)){
            var hatMesh=model.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r=>r.name.StartsWith("Seven_headgear_"));
            // Worn height is the headgear's top minus the neck minus 0.25, floored at 0: a top of
            // 2.0 and a neck of 1.5 give 0.25. Without headgear it is 0.15.
            var wornHeight=hatMesh?Mathf.Max(0f,hatMesh.bounds.max.y-neck.position.y-.25f):.15f;
            hatTop=new GameObject("SevenItem_HatTop").transform;hatTop.SetParent(neck,false);
            hatTop.position=neck.position+model.transform.up*wornHeight;
            locator.AddChild(hatTop.name,hatTop);
        }
        var adaptedRuleSet=ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
        adaptedRuleSet.name="SevenItemDisplayRules";
        adaptedRuleSet.keyAssetRuleGroups=new ItemDisplayRuleSet.KeyAssetRuleGroup[groups.Length];
        int retargeted=0;
        // Each group and rule is copied into new arrays, and the copy replaces the model's rule
        // set.
        for(int i=0;i<groups.Length;i++){
            var group=groups[i];var rules=group.displayRuleGroup.rules??Array.Empty<ItemDisplayRule>();
            var adaptedRules=new ItemDisplayRule[rules.Length];
            for(int r=0;r<adaptedRules.Length;r++){
                var rule=rules[r];Transform anchor;
                if(!string.IsNullOrEmpty(rule.childName)&&created.TryGetValue(rule.childName,out anchor)){
                    // Head rules placed well above the head hang from the hat anchor instead.
                    var nativeAnchor=locator.FindChild(rule.childName);
                    // The rule offset is turned into a world vector by the native Head anchor, and
                    // its upward part is measured along the model's up.
                    if(rule.childName=="Head"&&hatTop&&nativeAnchor&&
                        Vector3.Dot(nativeAnchor.TransformVector(rule.localPos),model.transform.up)>0.18f)
                        anchor=hatTop;
                    // Anchor names are prefixed "SevenItem_", and the locator resolves them
                    // through the AddChild calls above.
                    rule.childName=anchor.name;retargeted++;
                }
                adaptedRules[r]=rule;
            }
            group.displayRuleGroup=new DisplayRuleGroup{rules=adaptedRules};
            adaptedRuleSet.keyAssetRuleGroups[i]=group;
        }
        display.itemDisplayRuleSet=adaptedRuleSet;
        SevenAssets.Log.LogInfo("Seven item displays: "+groups.Length+" native groups, "+retargeted+" retargeted rules, "+created.Count+" animated anchors.");
    }
    /// <summary>
    /// Falls back to 1 when the bone scale is near zero, so the division never blows up.
    /// </summary>
    static float Ratio(float value,float divisor){return Mathf.Abs(divisor)>1E-05f?value/divisor:1f;}
}
/// <summary>
/// Self-driving ball object; it moves and zaps on every peer, and damage and the braking log run
/// only where NetworkServer is active.
/// </summary>
public sealed class SevenLightningBall : MonoBehaviour {
    RoR2.CharacterBody owner; Vector3 direction; float age, speed=SevenBallRules.CruiseSpeed, scan, tick, damage, nextZapSound;
    List<RoR2.HurtBox> targets=new List<RoR2.HurtBox>(); float endAt=-1f; internal const float FadeTime=.3f; bool reportedSlow;
    internal float radius=SevenBallRules.Radius; internal int skin;
    internal bool Contact { get; private set; }
    /// <summary>
    /// Stays 1 until End runs, then falls linearly to 0 over FadeTime: 0.15 s after End it is 0.5.
    /// </summary>
    internal float Fade { get { return endAt<0f?1f:Mathf.Clamp01(1f-(Time.time-endAt)/FadeTime); } }
    internal static void Launch(RoR2.CharacterBody owner, Ray ray) {
        var ball=new GameObject("SevenLightningBall").AddComponent<SevenLightningBall>();
        ball.owner=owner; ball.direction=ray.direction.normalized; ball.damage=owner.damage;
        ball.radius=SevenBallRules.Radius*MysticExpansion.Reach(owner);
        // Direction is normalized, so the ball starts one unit ahead of the ray origin.
        ball.transform.position=ray.origin+ball.direction;
        ball.gameObject.AddComponent<SevenBallVisual>().ball=ball;
        ball.skin=SevenSkins.SkinOf(owner); SevenSkinFx.Attach(ball.gameObject,ball.skin,SevenBallRules.SkinMinSaturation);
    }
    void FixedUpdate() {
        // Once ended, the ball stays still during its fade.
        if(endAt>=0f)return;
        if(!owner||!owner.healthComponent||!owner.healthComponent.alive){End();return;}
        float dt=Time.fixedDeltaTime; age+=dt; scan-=dt; if(age>=SevenBallRules.Lifetime){End();return;}
        // Targets are refetched every 0.05 s, and the loop below prunes them every step in
        // between.
        if(scan<=0f){scan=.05f;targets=Electricity.Targets(owner,transform.position,radius);}
        for(int i=targets.Count-1;i>=0;i--){var h=targets[i];
            // Compares squared distances, so no square root is needed.
            if(!h||!h.healthComponent||!h.healthComponent.alive||(h.transform.position-transform.position).sqrMagnitude>radius*radius)targets.RemoveAt(i);}
        Contact=targets.Count>0;
        speed=SevenBallRules.Approach(speed,Contact,dt);
        float step=speed*dt;
        // If the world lies within this step, the ball ends in place instead of moving into
        // geometry.
        if(Physics.Raycast(transform.position,direction,step,RoR2.LayerIndex.world.mask,QueryTriggerInteraction.Ignore)){End();return;}
        transform.position+=direction*step;
        if(Contact&&!reportedSlow&&NetworkServer.active){reportedSlow=true;SevenAssets.Log.LogInfo("Seven Lightning Ball braking to "+SevenBallRules.ContactSpeed+" m/s: enemy inside the zap zone.");}
        // Adding the interval instead of resetting keeps leftover time, so the zap rate holds
        // steady across uneven steps.
        tick-=dt;if(tick>0f)return;tick+=SevenBallRules.TickInterval;bool zapped=false;
        foreach(var h in targets)if(h&&h.healthComponent&&h.healthComponent.alive){
            SevenBallVisual.Zap(transform.position,h.transform.position,skin);zapped=true;
            // Every peer draws the zap, but only the server deals damage.
            if(NetworkServer.active)Electricity.Strike(owner,transform.position,h,damage,SevenBallRules.ProcCoefficient,DamageSource.Secondary);
        }
        // The zap sound plays at most once per 0.45 s of ball age. The integer Random.Range
        // excludes its upper bound, so picks run from zap_01 to zap_08.
        if(zapped && age>=nextZapSound){nextZapSound=age+.45f;SevenBallVisual.Sound("zap_0"+UnityEngine.Random.Range(1,9),gameObject,-10f,false);}
    }
    void End(){
        var end=new GameObject("SevenLightningBallEnd");end.transform.position=transform.position;
        // The end sound sits on its own object, so it outlives the ball's destroy and is removed
        // after 4.5 s.
        SevenBallVisual.Sound("end",end,-18f,false);UnityEngine.Object.Destroy(end,4.5f);
        // Setting endAt stops FixedUpdate, and destroying after FadeTime lets Fade reach 0 first.
        endAt=Time.time;Contact=false;targets.Clear();UnityEngine.Object.Destroy(gameObject,FadeTime);
    }
}
}
