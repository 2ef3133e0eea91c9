/*
 * Draws a short lightning crackle. Spawn creates a host object at the target point, Build adds
 * three line renderers and a blue point light, and Update reshapes the bolts every 0.04 seconds
 * while fading lines and light over Life. The host is destroyed shortly after Life ends, and the
 * arc material is created once and shared by every instance.
 */
using UnityEngine;

namespace GalbeZa
{
    /// <summary>A short crackle of jagged lightning bolts from one point in the world to another.</summary>
    public sealed class SevenPunchShock : MonoBehaviour
    {
        static Material beam;
        LineRenderer[] arcs;
        Light flash;
        Vector3 from, to;
        float age;
        float nextJitter;
        const float Life = 0.28f;

        internal static void Spawn(Vector3 from, Vector3 to)
        {
            var host = new GameObject("SevenPunchShock");
            var shock = host.AddComponent<SevenPunchShock>();
            shock.from = from;
            shock.to = to;
            shock.transform.position = to;
            shock.Build();
            // Destroyed 0.05 s after the fade reaches zero, so the last frames are fully
            // transparent.
            Destroy(shock.gameObject, Life + 0.05f);
        }

        void Build()
        {
            if (!beam) beam = SevenBallMaterials.Create("ball_core_lightning.png", Color.white);
            arcs = new LineRenderer[3];
            for (int i = 0; i < arcs.Length; i++)
            {
                var arc = new GameObject("Arc" + i);
                arc.transform.SetParent(transform, false);
                var line = arc.AddComponent<LineRenderer>();
                line.sharedMaterial = beam;
                line.positionCount = 8;
                line.useWorldSpace = true;
                // View alignment turns each line's width toward the camera.
                line.alignment = LineAlignment.View;
                line.textureMode = LineTextureMode.Stretch;
                line.numCapVertices = 2;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                // The first arc is drawn wider than the other two.
                line.widthMultiplier = i == 0 ? 0.09f : 0.05f;
                arcs[i] = line;
            }
            var lightObj = new GameObject("ShockLight");
            lightObj.transform.SetParent(transform, false);
            flash = lightObj.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = new Color(0.36f, 0.55f, 1f);
            flash.range = 6f;
            flash.intensity = 4f;
            Jitter();
        }

        void Jitter()
        {
            Vector3 axis = to - from;
            // The 0.5 floor avoids dividing by zero for coincident endpoints and keeps the wobble
            // visible on short bolts.
            float len = Mathf.Max(0.5f, axis.magnitude);
            axis /= len;
            Vector3 side = Vector3.Cross(axis, Vector3.up);
            // For a vertical bolt the cross with up is near zero, so a fixed right vector is used
            // instead.
            if (side.sqrMagnitude < 0.001f) side = Vector3.right;
            side.Normalize();
            // side and third are both perpendicular to the axis, giving a plane for the random
            // offsets.
            Vector3 third = Vector3.Cross(side, axis);
            foreach (var line in arcs)
            {
                for (int i = 0; i < line.positionCount; i++)
                {
                    float t = i / (line.positionCount - 1f);
                    // A sine over t makes the wobble zero at both ends and largest mid-bolt. For a
                    // 5-unit bolt at t 0.5, each side offset reaches up to 0.9 units.
                    float wobble = Mathf.Sin(t * Mathf.PI) * len * 0.18f;
                    // Lines run 0.6 units past the target point along the axis.
                    line.SetPosition(i, Vector3.Lerp(from, to + axis * 0.6f, t) +
                        (side * UnityEngine.Random.Range(-1f, 1f) + third * UnityEngine.Random.Range(-1f, 1f)) * wobble);
                }
            }
            // Scheduled from age, so the next reshape comes after 0.04 s of effect time.
            nextJitter = age + 0.04f;
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age >= nextJitter) Jitter();
            // Linear fade from 1 to 0 over Life. At age 0.14, the fade is 0.5.
            float fade = Mathf.Clamp01(1f - age / Life);
            foreach (var line in arcs)
            {
                line.startColor = new Color(0.55f, 0.7f, 1f, fade);
                line.endColor = new Color(0.85f, 0.9f, 1f, fade);
            }
            if (flash) flash.intensity = 4f * fade;
        }
    }
}
