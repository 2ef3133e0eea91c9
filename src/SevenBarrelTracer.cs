/*
 * Draws a short-lived tracer as a two-point line from a muzzle toward a fixed target, or spawns a
 * stock effect when no tracer material is loaded. LateUpdate and each camera's pre-cull both
 * re-aim the ray from the muzzle's current position and redraw it, so the line follows a moving
 * muzzle; LateUpdate also ages it and destroys it once SevenShotTiming reports expiry.
 */
using RoR2;
using UnityEngine;

namespace GalbeZa;

[DefaultExecutionOrder(200)]
public sealed class SevenBarrelTracer : MonoBehaviour
{
	Transform muzzle;
	Vector3 origin, target, direction;
	LineRenderer line;
	float age, distance;
	bool presented;

	void OnEnable() { UnityEngine.Camera.onPreCull += BeforeCameraRender; }
	void OnDisable() { UnityEngine.Camera.onPreCull -= BeforeCameraRender; }

	void BeforeCameraRender(UnityEngine.Camera camera)
	{
		if (!line || !muzzle) return;
		RefreshRay();
		DrawSegment();
	}

	void RefreshRay()
	{
		if (!muzzle) return;
		var toTarget = target - muzzle.position;
		// When the muzzle is within 0.01 units of the target, the last ray is kept, which avoids
		// dividing by a near-zero distance.
		if (toTarget.sqrMagnitude <= 0.0001f) return;
		origin = muzzle.position;
		distance = toTarget.magnitude;
		direction = toTarget / distance;
	}

	void DrawSegment()
	{
		// The head advances 300 units per second, starts at least 1.5 out and stops at the target;
		// for example, at age 0.02 it sits 6 units out.
		var end = Mathf.Min(distance, Mathf.Max(1.5f, age * 300f));
		var tail = SevenShotTiming.TracerTail(age, distance);
		line.SetPosition(0, origin + direction * tail);
		line.SetPosition(1, origin + direction * end);
	}

	internal static void Fire(Transform muzzle, Vector3 target, int skin = 0)
	{
		if (!SevenGunMaterials.Tracer)
		{
			EffectManager.SpawnEffect(
				LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/TracerCommandoDefault"),
				new EffectData { start = muzzle.position, origin = target },
				false
			);
			return;
		}
		var go = new GameObject("SevenBarrelTracer");
		var tracer = go.AddComponent<SevenBarrelTracer>();
		SevenSkinFx.Attach(go, skin, 0f);
		tracer.muzzle = muzzle;
		tracer.origin = muzzle.position;
		tracer.target = target;
		var toTarget = target - tracer.origin;
		tracer.distance = toTarget.magnitude;
		// Shots shorter than 0.01 units are discarded before a LineRenderer is added.
		if (tracer.distance < 0.01f) { Destroy(tracer.gameObject); return; }
		tracer.direction = toTarget / tracer.distance;
		tracer.line = go.AddComponent<LineRenderer>();
		tracer.line.sharedMaterial = SevenGunMaterials.Tracer;
		tracer.line.useWorldSpace = true;
		tracer.line.positionCount = 2;
		tracer.line.widthMultiplier = 0.028f;
		tracer.line.startColor = new Color(1f, 0.85f, 0.5f, 0.95f);
		tracer.line.endColor = new Color(1f, 0.6f, 0.2f, 0.7f);
		tracer.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		tracer.line.receiveShadows = false;
		tracer.line.SetPosition(0, muzzle.position);
		tracer.line.SetPosition(1, muzzle.position + tracer.direction * Mathf.Min(tracer.distance, 1.5f));
	}

	void LateUpdate()
	{
		RefreshRay();
		// The first frame only draws, without aging.
		if (!presented) { presented = true; DrawSegment(); return; }
		age += Time.deltaTime;
		if (SevenShotTiming.TracerExpired(age, distance)) { Destroy(gameObject); return; }
		DrawSegment();
	}
}
