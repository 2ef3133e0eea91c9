/*
 * A cosmetic effect that flickers short blue lightning bolts from animator bones down to points on
 * the ground around the parent. A pool of three bolts is reused: a timer picks an idle bolt and
 * Strike gives it a source bone, a landing point, a lifetime and an optional fork. Update then
 * ages each live bolt, re-randomises its zigzag every few tens of milliseconds, and Draw fills its
 * line renderers and light with a fade. Everything is sized by the parent's vertical scale, and
 * the component disables itself when no named bones are found.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using EntityStates;
using UnityEngine.SceneManagement;
using System.Runtime.CompilerServices;
#pragma warning disable

namespace GalbeZa
{
	public sealed class SevenSelectionLightning : MonoBehaviour
	{
		const int Points = 14;
		const int BranchPoints = 6;
		const int Bolts = 3;
		static readonly Color Blue = new Color(0.1803922f, 0.3529412f, 0.9882353f);
		static readonly Color CoreBlue = new Color(0.4862745f, 0.6235294f, 1f);
		/// <summary>
		/// Materials are static and built on the first Start, then shared by every instance.
		/// </summary>
		static Material beamMaterial, haloMaterial, glowMaterial, sparkMaterial;

		sealed class Bolt
		{
			public LineRenderer core, halo, branch, glow, spark;
			public Light light;
			public Vector3 from, to, branchDirection;
			public Transform source;
			public float life, nextJitter, branchAt, branchLength;
			/// <summary>
			/// Starting age above life marks a new bolt as idle, so Update skips it until it is
			/// struck.
			/// </summary>
			public float age = 1f;
			public bool hasBranch;
			public Vector3[] offsets = new Vector3[Points], branchOffsets = new Vector3[BranchPoints];
		}

		Bolt[] bolts;
		Transform[] sources;
		float nextStrike;
		System.Random random;

		void Start()
		{
			// Seeded from the tick count, so each instance gets a different strike pattern.
			random = new System.Random(System.Environment.TickCount);
			var driver = GetComponent<GalbeZaelAnimator>();
			if (driver == null || driver.nodes == null) { enabled = false; return; }
			// hand_L is listed twice, so when present it is picked twice as often as each other
			// bone; names that don't match are dropped.
			string[] names = { "hand_L", "hand_R", "hand_L", "weapon_hand_R", "spine_2", "spine_1" };
			sources = names.Select(n => driver.nodes.FirstOrDefault(t => t && t.name == n)).Where(t => t).ToArray();
			if (sources.Length == 0) { enabled = false; return; }
			if (!beamMaterial)
			{
				beamMaterial = SevenBallMaterials.Create("ball_core_lightning.png", Color.white);
				haloMaterial = SevenBallMaterials.Create(null, Color.white);
				glowMaterial = SevenBallMaterials.Create("ball_glow.png", Color.white);
				sparkMaterial = SevenBallMaterials.Create("muzzle_electric.png", Color.white);
			}
			bolts = new Bolt[Bolts];
			for (int i = 0; i < Bolts; i++)
			{
				var bolt = new Bolt
				{
					halo = Line("SelectBoltHalo" + i, haloMaterial, Points), core = Line("SelectBoltCore" + i, beamMaterial, Points),
					branch = Line("SelectBoltBranch" + i, beamMaterial, BranchPoints), glow = Line("SelectBoltGlow" + i, glowMaterial, 2),
					spark = Line("SelectBoltSpark" + i, sparkMaterial, 2)
				};
				var lightObject = new GameObject("SelectBoltLight" + i); lightObject.transform.SetParent(transform, false);
				bolt.light = lightObject.AddComponent<Light>(); bolt.light.type = LightType.Point; bolt.light.color = new Color(0.36f, 0.55f, 1f);
				bolt.light.intensity = 0f; bolt.light.enabled = false; bolts[i] = bolt; Hide(bolt);
			}
			// The first strike waits 0.4s.
			nextStrike = Time.time + 0.4f;
		}

		LineRenderer Line(string name, Material material, int points)
		{
			var o = new GameObject(name); o.transform.SetParent(transform, false);
			var line = o.AddComponent<LineRenderer>(); line.sharedMaterial = material; line.positionCount = points; line.useWorldSpace = true;
			line.alignment = LineAlignment.View; line.textureMode = LineTextureMode.Stretch; line.numCapVertices = 2;
			line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; return line;
		}
		float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
		/// <summary>
		/// Falls back to 1 without a parent and never goes below 0.01, so widths never collapse to
		/// zero.
		/// </summary>
		float Scale { get { var parent = transform.parent; return parent ? Mathf.Max(0.01f, parent.lossyScale.y) : 1f; } }

		void OnDisable()
		{
			if (bolts != null) foreach (var bolt in bolts) if (bolt != null) Hide(bolt);
		}
		/// <summary>
		/// The light is checked separately because it is a component that can be destroyed apart
		/// from the bolt.
		/// </summary>
		static void Hide(Bolt b) { b.core.enabled = b.halo.enabled = b.branch.enabled = b.glow.enabled = b.spark.enabled = false; if (b.light) { b.light.intensity = 0f; b.light.enabled = false; } }

		void Strike(Bolt b)
		{
			// Without a parent the bolt stays idle, since its age is not reset.
			var parent = transform.parent; if (!parent) return;
			float scale = Scale;
			b.source = sources[random.Next(sources.Length)];
			b.from = b.source.position;
			float angle = Range(0f, Mathf.PI * 2f), radius = Range(0.45f, 1.5f) * scale;
			// The landing point lies on a random ring 0.45–1.5 scaled units from the parent in its
			// right/forward plane, lifted slightly off the ground.
			b.to = parent.position + (parent.right * Mathf.Cos(angle) + parent.forward * Mathf.Sin(angle)) * radius + parent.up * (0.01f * scale);
			b.life = Range(0.14f, 0.24f); b.age = 0f; b.nextJitter = 0f;
			b.hasBranch = random.NextDouble() < 0.5;
			b.branchAt = Range(0.30f, 0.60f); b.branchLength = Range(0.25f, 0.40f);
			// The fork points downward with a random horizontal lean, then is normalised.
			b.branchDirection = (parent.up * -1f + (parent.right * Range(-1f, 1f) + parent.forward * Range(-1f, 1f))).normalized;
			Jitter(b);
		}
		void Jitter(Bolt b)
		{
			float gap = Vector3.Distance(b.from, b.to); var direction = (b.to - b.from).normalized;
			// c and d span the plane across the bolt; Vector3.right stands in when the bolt runs
			// almost straight up or down and the cross product vanishes.
			var c = Vector3.Cross(direction, Vector3.up); if (c.sqrMagnitude < 0.0001f) c = Vector3.right; c.Normalize(); var d = Vector3.Cross(direction, c).normalized;
			// The sine envelope pins both ends in place and lets the middle wander up to 11% of
			// the bolt length: with 14 points, index 0 and 13 get no offset.
			for (int i = 0; i < Points; i++) b.offsets[i] = (c * Range(-1f, 1f) + d * Range(-1f, 1f)) * (gap * 0.11f * Mathf.Sin(i / (Points - 1f) * Mathf.PI));
			// Fork offsets grow linearly from zero at the join to 18% of the fork length at its
			// tip.
			for (int i = 0; i < BranchPoints; i++) { float t = i / (BranchPoints - 1f); b.branchOffsets[i] = (c * Range(-1f, 1f) + d * Range(-1f, 1f)) * (gap * b.branchLength * 0.18f * t); }
			// Re-jitters 35–55ms later, which gives the flicker.
			b.nextJitter = b.age + Range(0.035f, 0.055f);
		}
		void Update()
		{
			if (bolts == null) return;
			if (Time.time >= nextStrike)
			{ var bolt = bolts.FirstOrDefault(b => b.age >= b.life); if (bolt != null) Strike(bolt); nextStrike = Time.time + (random.NextDouble() < 0.25 ? Range(0.05f, 0.12f) : Range(0.30f, 0.75f)); }
			var camera = Camera.main; float k = Scale;
			foreach (var b in bolts)
			{
				// Idle bolts are hidden once and then skipped.
				if (b.age >= b.life) { if (b.core.enabled) Hide(b); continue; }
				b.age += Time.deltaTime; if (b.age >= b.life) { Hide(b); continue; }
				// The start follows the moving bone each frame, while the landing point stays
				// fixed for the bolt's life.
				if (b.age >= b.nextJitter) Jitter(b); if (b.source) b.from = b.source.position;
				// The fade is quadratic: halfway through life the alpha is 1 − 0.25 = 0.75.
				float t = b.age / b.life; float fade = 1f - t * t; Draw(b, fade, k, camera);
			}
		}

		void Draw(Bolt b, float fade, float k, Camera camera)
		{
			b.core.enabled = b.halo.enabled = b.glow.enabled = b.spark.enabled = true;
			for (int i = 0; i < Points; i++)
			{
				var position = Vector3.Lerp(b.from, b.to, i / (Points - 1f)) + b.offsets[i];
				b.core.SetPosition(i, position); b.halo.SetPosition(i, position);
			}
			b.core.widthMultiplier = 0.05f * k; b.core.widthCurve = AnimationCurve.Linear(0f, 0.6f, 1f, 1f);
			b.core.startColor = new Color(CoreBlue.r, CoreBlue.g, CoreBlue.b, fade); b.core.endColor = new Color(0.85f, 0.9f, 1f, fade);
			b.halo.widthMultiplier = 0.16f * k; b.halo.widthCurve = AnimationCurve.Linear(0f, 0.5f, 1f, 1f);
			b.halo.startColor = new Color(Blue.r, Blue.g, Blue.b, 0.18f * fade); b.halo.endColor = new Color(Blue.r, Blue.g, Blue.b, 0.32f * fade);

			// Optional short fork from the middle third of the bolt.
			b.branch.enabled = b.hasBranch;
			if (b.hasBranch)
			{
				// The join is kept off both ends: branchAt 0.45 gives 0.45·13 ≈ 5.85, rounded to
				// point 6.
				int join = Mathf.Clamp(Mathf.RoundToInt(b.branchAt * (Points - 1f)), 1, Points - 2);
				// The fork starts from the jittered core point just written, so it stays attached
				// to the visible bolt.
				var origin = b.core.GetPosition(join); float length = Vector3.Distance(b.from, b.to) * b.branchLength;
				for (int i = 0; i < BranchPoints; i++)
				{
					float t = i / (BranchPoints - 1f);
					b.branch.SetPosition(i, origin + b.branchDirection * (length * t) + b.branchOffsets[i]);
				}
				b.branch.widthMultiplier = 0.03f * k; b.branch.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.2f);
				b.branch.startColor = new Color(CoreBlue.r, CoreBlue.g, CoreBlue.b, 0.85f * fade); b.branch.endColor = new Color(Blue.r, Blue.g, Blue.b, 0f);
			}

			var right = camera ? camera.transform.right : Vector3.right; var up = camera ? camera.transform.up : Vector3.up;
			float ballSize = 0.55f * k * (0.8f + 0.2f * fade);
			// A two-point line along the camera's right axis, with a width equal to its length,
			// draws a square billboard ball at the landing point.
			b.glow.SetPosition(0, b.to - right * ballSize * 0.5f); b.glow.SetPosition(1, b.to + right * ballSize * 0.5f); b.glow.widthMultiplier = ballSize;
			b.glow.startColor = b.glow.endColor = new Color(0.55f, 0.7f, 1f, 0.8f * fade);
			// The spark bar spins in the camera plane at 40 radians per second of bolt age.
			float crossSize = 0.42f * k; var crossing = (right * Mathf.Cos(b.age * 40f) + up * Mathf.Sin(b.age * 40f)).normalized;
			b.spark.SetPosition(0, b.to - crossing * crossSize * 0.5f); b.spark.SetPosition(1, b.to + crossing * crossSize * 0.5f); b.spark.widthMultiplier = crossSize;
			b.spark.startColor = b.spark.endColor = new Color(CoreBlue.r, CoreBlue.g, CoreBlue.b, fade);
			// Small source light follows the ball.
			if (b.light){b.light.enabled=true;b.light.transform.position=b.to+Vector3.up*(0.25f*k);b.light.range=3f*k;b.light.intensity=2.5f*fade;}
		}
	}
}
