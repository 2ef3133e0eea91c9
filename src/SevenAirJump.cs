/*
 * Gives thresholds for recognizing an air jump from vertical motion, and plays a random air-jump
 * sound along with a burst effect at the body's feet. The effect is a short-lived object with two
 * one-shot particle systems and a point light that fades out over 0.2 seconds. The whole object is
 * destroyed after 1.2 seconds. The two materials are created on the first burst and shared by
 * every later one.
 */
using UnityEngine;
using System;
using System.Linq;

namespace GalbeZa {
internal static class SevenAirJump {
 internal const string Clip="jump_air";
 internal const float MinAirborneSeconds=0.05f;
 internal const float MinRemoteAirborneSeconds=0.35f;
 internal const float HistorySeconds=0.25f;
 internal const float MinRise=6f;
 internal const float MinUpwardSpeed=4f;
 internal const float MaxUpwardSpeed=24f;
 internal const float MinSecondsBetween=0.25f;
 /// <summary>
 /// Produces the names airjump_01 through airjump_13.
 /// </summary>
 internal static readonly string[] Sounds=Enumerable.Range(1,13).Select(i=>"airjump_"+i.ToString("00")).ToArray();
 internal static string Key(string name){return "airjump/"+name;}
 internal static bool IsAirClip(string clip){return clip=="jump_ground"||clip==Clip;}
 /// <summary>
 /// For example, an upward speed of 10 after a recent low of -2 is a rise of 12, so with 0.3 s
 /// since the last jump it passes. A speed of 5 after a low of 0 fails the 6-unit rise.
 /// </summary>
 internal static bool LooksLikeAirJump(float upwardSpeed,float lowestRecent,float sinceLast){
  return sinceLast>=MinSecondsBetween&&upwardSpeed>=MinUpwardSpeed&&upwardSpeed<=MaxUpwardSpeed&&upwardSpeed-lowestRecent>=MinRise;
 }
 /// <summary>
 /// Converts decibels to linear amplitude; -1 dB gives about 0.891.
 /// </summary>
 static float Db(float db){return Mathf.Pow(10f,db/20f);}
 internal static void Present(RoR2.CharacterBody body){
  if(!body)return;
  // The integer Range excludes its upper bound, so any of the 13 names can be chosen.
  string name=Sounds[UnityEngine.Random.Range(0,Sounds.Length)];
  SevenAssets.Play(Key(name),body.gameObject,false,SevenPlugin.SoundVolume*Db(-1f),true);
  SevenAirJumpEffect.Spawn(body.footPosition,SevenSkins.SkinOf(body));
 }
}
/// <summary>Local two-layer air-jump burst: a dust ring and sparks, with a short light flash.</summary>
public sealed class SevenAirJumpEffect:MonoBehaviour {
 static Material dustMaterial,sparkMaterial;
 Light flash;float age;
 internal static void Spawn(Vector3 position,int skin=0){
  var go=new GameObject("SevenAirJumpEffect");var burst=go.AddComponent<SevenAirJumpEffect>();SevenSkinFx.Attach(go,skin,0f);
  burst.transform.position=position;burst.Build();Destroy(go,1.2f);
 }
 void Build(){
  // Only dustMaterial is checked, so both materials are set together; the sparks prefer
  // SevenGunMaterials.Electric when it exists.
  if(!dustMaterial){dustMaterial=SevenBallMaterials.Create("slide_dust.png",Color.white);sparkMaterial=SevenGunMaterials.Electric?SevenGunMaterials.Electric:SevenBallMaterials.Create("ball_arc.png",Color.white);}
  var dust=System("AirJumpDust",dustMaterial,24,.35f,.6f,new Color(.75f,.74f,.72f,.5f));var dustMain=dust.main;
  dustMain.startSize=new ParticleSystem.MinMaxCurve(.35f,.7f);dustMain.startSpeed=new ParticleSystem.MinMaxCurve(3f,5f);dustMain.startRotation=new ParticleSystem.MinMaxCurve(0,Mathf.PI*2);dustMain.gravityModifier=0;
  // Damps the dust's outward speed so the ring spreads quickly and then hangs.
  var limit=dust.limitVelocityOverLifetime;limit.enabled=true;limit.dampen=.25f;limit.limit=.5f;
  var growth=dust.sizeOverLifetime;growth.enabled=true;growth.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,.7f,1,1.8f));
  // The circle is rotated 90 degrees on X so the ring lies flat around the feet.
  var shape=dust.shape;shape.enabled=true;shape.shapeType=ParticleSystemShapeType.Circle;shape.radius=.2f;shape.radiusThickness=0;shape.rotation=new Vector3(90,0,0);
  // The emission rate is zero, so the particles come only from these explicit bursts.
  dust.Emit(18);
  var spark=System("AirJumpSparks",sparkMaterial,12,.08f,.16f,new Color(.38f,.6f,1f,1));var sparkMain=spark.main;
  sparkMain.startSize=new ParticleSystem.MinMaxCurve(.3f,.55f);sparkMain.startSpeed=new ParticleSystem.MinMaxCurve(0,1f);sparkMain.startRotation=new ParticleSystem.MinMaxCurve(0,Mathf.PI*2);
  var sparkShape=spark.shape;sparkShape.enabled=true;sparkShape.shapeType=ParticleSystemShapeType.Sphere;sparkShape.radius=.35f;
  spark.Emit(8);
  var light=new GameObject("AirJumpLight").transform;light.SetParent(transform,false);light.localPosition=Vector3.up*.3f;flash=light.gameObject.AddComponent<Light>();flash.type=LightType.Point;flash.color=new Color(.33333334f,.6666667f,.9607843f);flash.range=3.5f;flash.intensity=2.5f;
 }
 ParticleSystem System(string name,Material material,int max,float lifeMin,float lifeMax,Color start){
  // The new system is stopped and cleared at once, so its settings are in place before the Play
  // call at the end.
  var go=new GameObject(name);go.transform.SetParent(transform,false);var system=go.AddComponent<ParticleSystem>();system.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
  var main=system.main;main.loop=false;main.playOnAwake=false;main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=max;main.startLifetime=new ParticleSystem.MinMaxCurve(lifeMin,lifeMax);main.startColor=start;
  var emit=system.emission;emit.enabled=true;emit.rateOverTime=0f;
  // Alpha falls from 1 to 0 over each particle's life while the color stays white, so particles
  // fade out.
  var fade=system.colorOverLifetime;fade.enabled=true;var gradient=new Gradient();gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(0,1)});fade.color=gradient;
  var render=system.GetComponent<ParticleSystemRenderer>();render.sharedMaterial=material;render.renderMode=ParticleSystemRenderMode.Billboard;render.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;render.receiveShadows=false;system.Play();return system;
 }
 /// <summary>
 /// Intensity drops linearly from 2.5 to 0 over the first 0.2 s, for example to 1.25 at 0.1 s, and
 /// stays at 0 afterward.
 /// </summary>
 void Update(){age+=Time.deltaTime;if(flash)flash.intensity=Mathf. Max(0,2.5f*(1-age/.2f));}
}
}
