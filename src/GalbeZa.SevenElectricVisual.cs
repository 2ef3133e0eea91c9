/*
 * Spawns self-running lightning effects. Each static entry point creates a GameObject carrying
 * this component, a set of looping LineRenderer rings and a point light; all instances share one
 * lazily built material. Every Update ages the effect and destroys it when its lifetime ends or
 * when its followed transform is gone. It then moves the effect: the ball flies forward and stops
 * at world geometry, while the mark and storm track their target. Finally it redraws every ring
 * with rotation and flicker. A mark that lasts its full lifetime also plays an impact sound from a
 * separate, short-lived object.
 */
using RoR2;
using UnityEngine;

namespace GalbeZa
{
    /// Crackling rings of lightning: a flying ball, a static charge on a target,
    /// or a storm cloud around Seven.
    public sealed class SevenElectricVisual : MonoBehaviour
    {
        /// <summary>
        /// The mode chooses the motion, the ring count, the line width, the light and the ring
        /// layout in both Create and Update.
        /// </summary>
        const int ModeBall = 0;
        const int ModeMark = 1;
        const int ModeStorm = 2;
        /// <summary>
        /// Each ring is a closed loop of 48 local-space vertices.
        /// </summary>
        const int Points = 48;

        /// <summary>
        /// Shared by every instance and built only when missing.
        /// </summary>
        static Material material;
        LineRenderer[] lines;
        float age;
        float lifetime;
        float radius;
        Vector3 direction;
        Transform follow;
        int mode;

        internal static void Ball(Ray ray)
        {
            // A ball lasts 4 seconds with radius 1 and starts one unit along the ray.
            SevenElectricVisual visual = Create("SevenLightningBall", 4f, 1f, ModeBall);
            visual.transform.position = ray.origin + ray.direction;
            visual.direction = ray.direction;
        }

        internal static void Mark(Transform target, int skin = 0)
        {
            SevenElectricVisual visual = Create("SevenStaticCharge", 2f, 1.1f, ModeMark);
            visual.follow = target;
            SevenSkinFx.Attach(visual.gameObject, skin, 0f);
        }

        internal static GameObject Storm(Transform owner)
        {
            SevenElectricVisual visual = Create("SevenStormCloud", StormCloud.Duration, StormCloud.Radius, ModeStorm);
            visual.follow = owner;
            return visual.gameObject;
        }

        static SevenElectricVisual Create(string name, float duration, float size, int mode)
        {
            if (!material)
            {
                material = new Material(LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard"));
                material.mainTexture = Texture2D.whiteTexture;
                material.SetColor("_Color", new Color(0.25f, 0.55f, 1f));
                material.SetColor("_EmColor", new Color(0.3f, 0.65f, 1f));
                material.SetFloat("_EmPower", 5f);
                material.SetInt("_Cull", 0);
            }
            SevenElectricVisual visual = new GameObject(name).AddComponent<SevenElectricVisual>();
            visual.lifetime = duration;
            visual.radius = size;
            visual.mode = mode;
            // The storm draws four rings; the ball and the mark draw three. The ball's layout in
            // Update turns rings 1 and 2 onto other planes.
            visual.lines = new LineRenderer[mode == ModeStorm ? 4 : 3];
            for (int i = 0; i < visual.lines.Length; i++)
            {
                LineRenderer line = new GameObject("Arc" + i).AddComponent<LineRenderer>();
                line.transform.SetParent(visual.transform, false);
                // Positions are local, so the rings move and turn with the effect's transform.
                line.useWorldSpace = false;
                line.loop = true;
                line.positionCount = Points;
                line.sharedMaterial = material;
                line.widthMultiplier = mode == ModeStorm ? 0.075f : 0.045f;
                line.startColor = new Color(0.55f, 0.8f, 1f, 0.9f);
                line.endColor = new Color(0.15f, 0.4f, 1f, 0.65f);
                visual.lines[i] = line;
            }
            Light light = visual.gameObject.AddComponent<Light>();
            light.color = new Color(0.3f, 0.6f, 1f);
            light.range = mode == ModeStorm ? 15f : 5f;
            light.intensity = mode == ModeStorm ? 1.5f : 2f;
            return visual;
        }

        void Update()
        {
            age += Time.deltaTime;
            // The ball never has a follow target, so only its lifetime ends it. The mark and the
            // storm also end as soon as their target is destroyed.
            if (age >= lifetime || (mode != ModeBall && !follow))
            {
                /// A charge that runs its course ends with the impact sound.
                if (mode == ModeMark && age >= lifetime)
                {
                    GameObject sound = new GameObject("SevenStaticImpactSound");
                    sound.transform.position = transform.position;
                    SevenAssets.Play("static_impact", sound, false);
                    // The sound object is kept for 3 seconds after the visual is gone.
                    Destroy(sound, 3f);
                }
                Destroy(gameObject);
                return;
            }

            if (mode == ModeBall)
            {
                // The ball moves 12 units per second. The raycast covers exactly this frame's
                // step, so the ball is removed before it would pass into world geometry.
                float step = 12f * Time.deltaTime;
                if (Physics.Raycast(transform.position, direction, step, LayerIndex.world.mask,
                    QueryTriggerInteraction.Ignore))
                {
                    Destroy(gameObject);
                    return;
                }
                transform.position += direction * step;
            }
            else
            {
                // The storm sits 0.15 above the followed position; the mark sits a full unit
                // above.
                transform.position = follow.position + (mode == ModeStorm ? Vector3.up * 0.15f : Vector3.up);
            }

            /// The storm grows out from three metres over its first second and a half.
            float size = mode == ModeStorm
                ? Mathf.Lerp(3f, radius, Mathf.Clamp01(age / 1.5f))
                : radius;
            for (int ring = 0; ring < lines.Length; ring++)
            {
                // Inner rings shrink: for example, the fourth storm ring is at 82% of the size and
                // the third ball or mark ring is at 76%.
                float ringRadius = size * (mode == ModeStorm ? 1f - ring * 0.06f : 1f - ring * 0.12f);
                for (int point = 0; point < Points; point++)
                {
                    // Ring n spins at 0.8 times (n + 1) radians per second, so each ring turns
                    // faster than the one before it.
                    float angle = point * Mathf.PI * 2f / Points + age * (ring + 1) * 0.8f;
                    // Floor(age * 18) changes 18 times a second, so the ±0.07 jitter jumps between
                    // shapes instead of drifting smoothly.
                    float jitter = Mathf.Sin(point * 17.31f + Mathf.Floor(age * 18f) * 4.7f + ring) * 0.07f;
                    Vector3 position = new Vector3(Mathf.Cos(angle) * (ringRadius + jitter), 0f,
                        Mathf.Sin(angle) * (ringRadius + jitter));
                    if (mode == ModeBall)
                    {
                        /// The ball's three rings sit on three different planes.
                        if (ring == 1) position = new Vector3(position.x, position.z, 0f);
                        if (ring == 2) position = new Vector3(0f, position.x, position.z);
                    }
                    else
                    {
                        // Mark and storm rings are stacked by index and bob in five waves around
                        // the circle, 0.12 up and down.
                        position.y = (mode == ModeStorm ? ring * 0.15f : ring * 0.2f) +
                            Mathf.Sin(angle * 5f + age * 12f) * 0.12f;
                    }
                    lines[ring].SetPosition(point, position);
                }
            }
        }
    }
}
