/*
 * Draws the storm effect around a character: a ground-following ring and scrolling wall that grow
 * to full radius, an opening halo and sky bolt, sparks along the ring, flickering static on four
 * bones, and beams to up to eight nearby targets. Create builds every part once, using static
 * materials made on first use, and activates the object only afterwards so the per-camera
 * billboard hook is registered once everything exists. Update follows the body's feet, resamples
 * ground heights when the centre or radius moves, and drives every part from the shared age and
 * Fade. End starts a 0.55 s fade and destroys the object shortly after, and Cleanup frees the
 * allocated meshes and the world-space parts.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace GalbeZa
{
    /// <summary>
    /// The storm visual: a lightning cloud that follows the player's feet, with a ground-hugging ring and wall,
    /// crackling arcs, static on the caster's body and electric tethers to the enemies inside it.
    /// </summary>
    public sealed class SevenStormVisual : MonoBehaviour
    {
        /// <summary>
        /// Point count of the ring line and of the ground-height samples; the wall's 64 columns are
        /// mapped onto these 96 samples.
        /// </summary>
        private const int Segments = 96;
        private const int WallSegments = 64;
        /// <summary>
        /// The top of the wall sits this far above the sampled ground under each column.
        /// </summary>
        private const float WallHeight = 3.6f;
        private const float OpenTime = 0.8f;      // expands from a small ring to full size over this
        /// <summary>
        /// Period of the beam pulse: beams are brightest whenever age crosses a whole multiple of
        /// this value.
        /// </summary>
        private const float TickInterval = 0.5f;

        private static readonly Color Ring = new Color(0.47f, 0.62f, 0.95f);
        private static readonly Color Draw = new Color(0.42f, 0.70f, 1f);
        private static readonly Color Static = new Color(0.53f, 0.81f, 0.92f);
        private static readonly Color Arc = new Color(0.85f, 0.88f, 0.93f);

        /// <summary>
        /// Shared by every storm. Materials sets them only after the whole set is built.
        /// </summary>
        private static Material ringMat, wallMat, boltMat, haloMat, glowMat;
        private static Material[] arcWhite, arcStatic;

        private CharacterBody body;
        private float radius;
        private float age;
        private bool initialized;
        private bool cleaned;
        private LineRenderer ring;
        private Mesh wall;
        private Vector3[] wallVerts;
        private Vector2[] wallUv, wallUvBase;
        private Color[] wallColors;
        private float nextSample;
        private Transform halo;
        private Mesh haloMesh;
        private LineRenderer skyBolt;
        private Light light;
        private float arcSpawn;
        private Transform[] staticAnchors;
        private float[] staticRoll;
        private float staticFlip;
        private float nextTargets;
        /// <summary>
        /// One ground height per ring segment, written by SampleGround and read by the ring, the
        /// wall and the spark spawns.
        /// </summary>
        private float[] groundHeights = new float[Segments];
        /// <summary>
        /// Starts far off so the first Update always samples the ground.
        /// </summary>
        private Vector3 sampledAt = new Vector3(1e9f, 0f, 0f);
        private float sampledRadius = -1f;

        /// <summary>
        /// The object is inactive while the component is added and built. OnEnable therefore first
        /// runs after initialized is set, and FaceCamera is hooked only once the parts exist. If
        /// any step throws, the half-built parts and the object are destroyed and the exception is
        /// passed on.
        /// </summary>
        internal static SevenStormVisual Create(CharacterBody body, float radius)
        {
            Materials();
            GameObject go = new GameObject("SevenStormCloud");
            go.SetActive(false);
            SevenStormVisual visual = go.AddComponent<SevenStormVisual>();
            try
            {
                visual.body = body;
                visual.radius = radius;
                visual.transform.position = Feet(body);
                SevenSkinFx.Attach(visual.gameObject, SevenSkins.SkinOf(body), 0f);
                visual.Build();
                visual.initialized = true;
                go.SetActive(true);
                return visual;
            }
            catch
            {
                visual.Cleanup();
                Destroy(go);
                throw;
            }
        }

        private static Vector3 Feet(CharacterBody body) => body ? body.footPosition : Vector3.zero;

        /// <summary>
        /// Only the first call acts. endAt marks the start of the fade, and the 0.6 s destroy delay
        /// lets the 0.55 s fade reach zero first.
        /// </summary>
        internal void End()
        {
            if (endAt >= 0f) return;
            endAt = age;
            if (body) SevenAssets.Play("storm_end", body.gameObject, false,
                SevenPlugin.SoundVolume * 0.6f, true);
            Destroy(gameObject, 0.6f);
        }

        private float endAt = -1f;
        /// <summary>
        /// Linear fade from End. For example, after End at age 2, fade is 0.5 at age 2.275 and 0
        /// from 2.55 on.
        /// </summary>
        private float Fade => endAt < 0f ? 1f : Mathf.Clamp01(1f - (age - endAt) / 0.55f);

        private void OnEnable()
        {
            if (initialized) Camera.onPreCull += FaceCamera;
        }

        private void OnDisable() => Camera.onPreCull -= FaceCamera;
        private void OnDestroy() => Cleanup();

        /// <summary>
        /// Runs once, from OnDestroy or from Create's failure path, where some parts may still be
        /// null. Parts moved out by Detach are not destroyed with this object, so they are
        /// destroyed here. They are deactivated first because Destroy takes effect only at the end
        /// of the frame.
        /// </summary>
        private void Cleanup()
        {
            if (cleaned) return;
            cleaned = true;
            Camera.onPreCull -= FaceCamera;
            foreach (Mesh mesh in meshes) if (mesh) Destroy(mesh);
            meshes.Clear();
            if (halo) { halo.gameObject.SetActive(false); Destroy(halo.gameObject); }
            foreach (Spark spark in ringArcs) if (spark.t) { spark.t.gameObject.SetActive(false); Destroy(spark.t.gameObject); }
            foreach (Tether tether in tethers) if (tether.end) { tether.end.gameObject.SetActive(false); Destroy(tether.end.gameObject); }
        }

        /// <summary>
        /// Smoothly grows from 35% to 100% of radius over OpenTime. For example, with radius 10 it
        /// is 3.5 at age 0, 6.75 at 0.4 and 10 from 0.8 on.
        /// </summary>
        private float CurrentRadius => Mathf.Lerp(radius * 0.35f, radius, Mathf.SmoothStep(0f, 1f, age / OpenTime));

        private void Update()
        {
            if (!initialized) return;
            float dt = Time.deltaTime;
            age += dt;
            float fade = Fade;
            // A lost body starts the fade once, and from then on the storm stays where the body
            // was last.
            if (!body && endAt < 0f) End();
            if (body) transform.position = Feet(body);
            float r = CurrentRadius;
            Vector3 center = transform.position;
            // Raycasts run at most every 0.1 s, and only after the centre has moved more than 0.2
            // units (0.04 squared) or the radius has changed by more than 0.05.
            if (age >= nextSample && ((center - sampledAt).sqrMagnitude > 0.04f
                || Mathf.Abs(r - sampledRadius) > 0.05f))
            {
                SampleGround(center, r);
                nextSample = age + 0.1f;
            }
            // Alpha pulse between 0.7 and 1.0 at 6 radians per second.
            float ringPulse = 0.85f + Mathf.Sin(age * 6f) * 0.15f;
            ring.startColor = ring.endColor = new Color(Ring.r, Ring.g, Ring.b, 0.85f * ringPulse * fade);
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                // The 0.08 lift keeps the ring just above the sampled ground.
                ring.SetPosition(i, new Vector3(center.x + Mathf.Cos(angle) * r,
                    groundHeights[i] + 0.08f, center.z + Mathf.Sin(angle) * r));
            }

            UpdateWall(center, r, fade);

            // The halo lasts 0.55 s. Its size grows from 2 to 2.1 × r while its alpha drops from
            // 0.45 to 0; with r = 10 it ends 21 units wide.
            float haloAge = Mathf.Clamp01(age / 0.55f);
            halo.gameObject.SetActive(haloAge < 1f);
            if (haloAge < 1f)
            {
                halo.position = center + Vector3.up * 0.12f;
                // Points the quad's forward axis straight down; the world-space rotation works
                // because Build detached the halo.
                halo.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
                halo.localScale = Vector3.one * Mathf.Lerp(2f, r * 2.1f, haloAge);
                SevenBallVisual.Tint(haloMesh, new Color(0.35f, 0.65f, 1f, (1f - haloAge) * 0.45f));
            }

            // The opening lightning strike: one big bolt from the sky down to the caster.
            float flash = 1f - Mathf.Clamp01(age / 0.35f);
            // flash falls from 1 to 0 over 0.35 s. The bolt runs 30 units straight up from the
            // chest in six points, with the first pinned to the chest and the other five jittered
            // up to 0.6 sideways. The jitter is re-rolled every frame.
            skyBolt.enabled = flash > 0f;
            if (flash > 0f)
            {
                Vector3 axis = Chest();
                Vector3 upward = Vector3.up * 30f;
                for (int i = 0; i < 6; i++)
                {
                    float f = i / 5f;
                    skyBolt.SetPosition(i, axis + upward * f + (i == 0 ? Vector3.zero :
                        new Vector3(Random.Range(-0.6f, 0.6f), 0f, Random.Range(-0.6f, 0.6f))));
                }
                skyBolt.endColor = skyBolt.startColor = new Color(0.5f, 0.75f, 1f, flash);
            }

            UpdateRingArcs(center, r, dt, fade);
            UpdateStatic(fade);
            UpdateTethers(r, fade);

            // Perlin noise flickers the light between 0.8 and 1.2 times 1.1, scaled by fade. This
            // replaces the 1.6 set in Build from the first frame on.
            light.intensity = 1.1f * fade * (0.8f + Mathf.PerlinNoise(age * 7f, 0.4f) * 0.4f);
            light.transform.position = Chest();
        }

        /// <summary>
        /// Prefers the spine_2 bone found in Build (anchor 2), then the body's core position, then
        /// this object's own position once the body is gone.
        /// </summary>
        private Vector3 Chest()
        {
            if (staticAnchors != null && staticAnchors[2]) return staticAnchors[2].position;
            return body ? body.corePosition : transform.position;
        }

        /// <summary>
        /// Every mesh this visual allocates, so Cleanup can destroy them.
        /// </summary>
        private readonly List<Mesh> meshes = new List<Mesh>();

        // Construct-time failures must not leak GPU resources just because the visual never became
        // attached to its owner. Track exactly the meshes we alloc so only those are destroyed.
        private Transform Quad(string name, Material mat, float size, out Mesh mesh, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent ? parent : transform, false);
            go.transform.localScale = Vector3.one * size;
            // Each part gets its own mesh because SevenBallVisual.Tint colours a mesh, and parts
            // are tinted independently.
            mesh = SevenBallVisual.NewQuad();
            meshes.Add(mesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// Unparents a part into world space. The SevenSkinFx on this object reaches only its
        /// children, so the part gets its own.
        /// </summary>
        private void Detach(Transform part)
        {
            part.SetParent(null, true);
            SevenSkinFx.Attach(part.gameObject, SevenSkins.SkinOf(body), 0f);
        }

        /// <summary>
        /// Positions are world-space, so callers write absolute points. View alignment keeps the
        /// strip facing the camera.
        /// </summary>
        private LineRenderer Line(string name, Material mat, int points, bool loop)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = mat;
            line.useWorldSpace = true;
            line.positionCount = points;
            line.loop = loop;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Uses the tracer effect material when SevenGunMaterials.Tracer is set, otherwise the ball
        /// material. _Cull 0 turns off back-face culling, and Clamp wrap stops single-image
        /// textures from repeating at their edges.
        /// </summary>
        private static Material Additive(string tex, float boost)
        {
            Material mat = SevenGunMaterials.Tracer
                ? SevenGunMaterials.Effect(tex, Color.white, boost)
                : SevenBallMaterials.Create(tex, Color.white);
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);
            if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", 1f);
            if (mat.mainTexture) mat.mainTexture.wrapMode = TextureWrapMode.Clamp;
            return mat;
        }

        private static void Materials()
        {
            // A non-null ringMat means the whole set was built, since it is assigned last.
            if (ringMat) return;

            // ATOMIC INIT: these are static, so a throw mid-construction would leave ringMat null and
            // every later SevenStormVisual.Create dies on a null material — for the whole session. Track
            // what we made and destroy it if we don't finish; leave the statics null so it can RETRY.
            List<Material> made = new List<Material>();
            Material Track(Material m) { made.Add(m); return m; }
            try
            {
            Material ring = Track(Additive("storm/band.png", 0.9f));
            Material bolt = Track(Additive("storm/bolt_long.png", 1f));
            Material halo = Track(SevenBallMaterials.Create("storm/ring_blur.png", Color.white));
            if (halo.mainTexture) halo.mainTexture.wrapMode = TextureWrapMode.Clamp;
            Material glow = Track(Additive("ball/glow.png", 0.7f));
            Material wall = Track(SevenBallMaterials.Create("storm/wall.png", Color.white));
            // Repeat wrap is needed because the wall's U runs from 0 to 10 and keeps scrolling.
            if (wall.mainTexture) wall.mainTexture.wrapMode = TextureWrapMode.Repeat;
            // Places the wall just after the default transparent queue (3000).
            wall.renderQueue = 3001;
            // Four variants of each arc kind; spark indexes use i % 4 and static re-rolls use
            // Random.Range(0, 4), both matching this count.
            Material[] white = new Material[4], stat = new Material[4];
            for (int i = 0; i < 4; i++)
            {
                white[i] = Track(Additive("storm/arcw_" + i + ".png", 0.9f));
                stat[i] = Track(Additive("storm/arc2_" + i + ".png", 0.9f));
            }
            boltMat = bolt;
            haloMat = halo;
            glowMat = glow;
            wallMat = wall;
            arcWhite = white;
            arcStatic = stat;
            SevenStormVisual.ringMat = ring; // published AFTER every Track(), so the null check above
                                             // means "fully built" and never hides a partial array.
            }
            catch
            {
                foreach (Material m in made) if (m) Destroy(m);
                throw;
            }
        }

        /// <summary>
        /// Builds the ring, wall, halo, sky bolt, spark pool, static quads and light. The halo and
        /// the sparks are detached into world space, and the rest stay children of this object.
        /// </summary>
        private void Build()
        {
            ring = Line("SevenStormRing", ringMat, Segments, true);
            ring.widthMultiplier = 0.45f;
            BuildWall();

            halo = Quad("SevenStormHalo", haloMat, 1f, out haloMesh);
            Detach(halo); // orientation is driven in world space

            skyBolt = Line("SevenStormSkyBolt", boltMat, 6, false);
            skyBolt.widthMultiplier = 0.5f;

            // Spark slots: billboarded arc frags that ride the ring and flicker on the ground patch.
            for (int i = 0; i < ringArcs.Length; i++)
            {
                // The twelve sparks cycle through the four white arc materials. Each starts hidden
                // with life -1, which marks a free slot for UpdateRingArcs.
                Transform t = Quad("SevenStormRingArc" + i, arcWhite[i % 4], 1f, out Mesh mesh);
                Detach(t);
                t.gameObject.SetActive(false);
                ringArcs[i] = new Spark { t = t, mesh = mesh, life = -1f, index = i % 4 };
            }

            // Static patches pinned to the caster's own body.
            GalbeZaelAnimator anim = GalbeZaelAccess.Find(body ? body.gameObject : null);
            GalbeZaelData data = GalbeZaelData.Instance;
            string[] names = { "hand_L", "hand_R", "spine_2", "head" };
            float[] sizes = { 0.4f, 0.4f, 0.6f, 0.35f };
            staticAnchors = new Transform[names.Length];
            staticRoll = new float[names.Length];
            staticQuads = new Transform[names.Length];
            staticMeshes = new Mesh[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // The bone index is found by name in the shared data's node list and then used in
                // the animator's node array. A missing animator, data or node array, or an
                // out-of-range index, leaves that anchor null, and UpdateStatic then keeps its
                // quad hidden.
                int bone = data == null || anim == null || anim.nodes == null ? -1
                    : System.Array.FindIndex(data.nodes, x => x.name == names[i]);
                staticAnchors[i] = bone >= 0 && bone < anim.nodes.Length ? anim.nodes[bone] : null;
                // Static quads stay children. UpdateStatic moves them onto their bones each frame.
                staticQuads[i] = Quad("SevenStormStatic" + i, arcStatic[i % 4], sizes[i], out staticMeshes[i]);
            }

            GameObject lg = new GameObject("SevenStormLight");
            lg.transform.SetParent(transform, false);
            light = lg.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.8f, 0.86f, 1f);
            light.range = 14f;
            light.intensity = 1.6f;
            light.shadows = LightShadows.None;
        }

        // References kept so Update() can drive their materials per frame.
        private Transform[] staticQuads;
        private Mesh[] staticMeshes;

        /// <summary>
        /// 65 columns bound 64 gaps, so the last column repeats the first angle and closes the seam
        /// while carrying its own U of 10. Even vertices are the top and odd vertices the bottom.
        /// Each gap gets two triangles; for example, gap 0 uses vertices 0, 1, 2 and 2, 1, 3.
        /// </summary>
        private void BuildWall()
        {
            int rings = WallSegments + 1;
            wallVerts = new Vector3[rings * 2];
            wallUvBase = new Vector2[rings * 2];
            wallColors = new Color[rings * 2];
            List<int> tris = new List<int>();
            for (int i = 0; i < rings; i++)
            {
                // U runs from 0 to 10 around the circle, so the wall texture repeats ten times.
                float u = i / (float)WallSegments * 10f;
                wallUvBase[i * 2] = new Vector2(u, 0f);
                wallUvBase[i * 2 + 1] = new Vector2(u, 1f);
                if (i < WallSegments)
                {
                    int o = i * 2;
                    tris.Add(o); tris.Add(o + 1); tris.Add(o + 2);
                    tris.Add(o + 2); tris.Add(o + 1); tris.Add(o + 3);
                }
            }
            wall = new Mesh { name = "SevenStormWall" };
            // Marked dynamic because UpdateWall rewrites vertices, UVs and colours every frame.
            wall.MarkDynamic();
            meshes.Add(wall);
            wall.vertices = wallVerts;
            // wallUv is a separate copy, so scrolling writes never change the base U values.
            wall.uv = wallUv = (Vector2[])wallUvBase.Clone();
            wall.colors = wallColors;
            wall.triangles = tris.ToArray();
            GameObject wg = new GameObject("SevenStormWall");
            wg.transform.SetParent(transform, false);
            wg.AddComponent<MeshFilter>().sharedMesh = wall;
            MeshRenderer mr = wg.AddComponent<MeshRenderer>();
            mr.sharedMaterial = wallMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        /// <summary>Cast a ray down at each ring segment so the ring and wall follow the ground.</summary>
        private void SampleGround(Vector3 centre, float r)
        {
            sampledAt = centre;
            sampledRadius = r;
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * Mathf.PI * 2f / Segments;
                Vector3 p = new Vector3(centre.x + Mathf.Cos(angle) * r, centre.y, centre.z + Mathf.Sin(angle) * r);
                groundHeights[i] = Physics.Raycast(p + Vector3.up * 8f, Vector3.down, out RaycastHit hit, 20f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    ? hit.point.y : centre.y;
            }
        }

        /// <summary>
        /// Column i reads ring sample i × 96 / 64 in integer math: column 1 reads 1, column 2 reads
        /// 3, and column 64 wraps to 96 % 96 = 0, matching column 0 at the seam. Points are
        /// converted to this object's local space because the wall mesh is a child with no offset.
        /// U scrolls at 0.25 per second, and RecalculateBounds keeps culling in step with the moved
        /// vertices.
        /// </summary>
        private void UpdateWall(Vector3 centre, float r, float fade)
        {
            for (int i = 0; i <= WallSegments; i++)
            {
                float angle = i * Mathf.PI * 2f / WallSegments;
                float ground = groundHeights[i * Segments / WallSegments % Segments];
                Vector3 feet = new Vector3(centre.x + Mathf.Cos(angle) * r, ground,
                    centre.z + Mathf.Sin(angle) * r);
                wallVerts[i * 2] = transform.InverseTransformPoint(feet + Vector3.up * WallHeight);
                wallVerts[i * 2 + 1] = transform.InverseTransformPoint(feet);
                wallUv[i * 2] = new Vector2(wallUvBase[i * 2].x + age * 0.25f, 0f);
                wallUv[i * 2 + 1] = new Vector2(wallUvBase[i * 2 + 1].x + age * 0.25f, 1f);
                Color c = new Color(0.45f, 0.62f, 1f, 0.55f * fade);
                wallColors[i * 2] = c;
                wallColors[i * 2 + 1] = c;
            }
            wall.vertices = wallVerts;
            wall.uv = wallUv;
            wall.colors = wallColors;
            wall.RecalculateBounds();
        }

        /// <summary>
        /// Every 0.045 s, and only while fade is still 1 (before End), the first free slot gets a
        /// new spark. It sits on a random ring segment 0.6 above that segment's ground, with a
        /// scale of 1.4 to 2.4 and a life of 0.14 to 0.30 s. At most one spark spawns per interval,
        /// and none spawns when all twelve are busy.
        /// </summary>
        private void UpdateRingArcs(Vector3 centre, float r, float dt, float fade)
        {
            arcSpawn -= dt;
            if (arcSpawn <= 0f && fade >= 1f)
            {
                arcSpawn = 0.045f;
                for (int i = 0; i < ringArcs.Length; i++)
                {
                    if (ringArcs[i].life >= 0f) continue;
                    int seg = UnityEngine.Random.Range(0, Segments);
                    float angle = seg * Mathf.PI * 2f / Segments;
                    // Spark is a struct, so the slot is replaced whole, carrying over its
                    // transform, mesh and material index.
                    ringArcs[i] = new Spark
                    {
                        t = ringArcs[i].t, mesh = ringArcs[i].mesh, born = age,
                        life = UnityEngine.Random.Range(0.14f, 0.30f), roll = UnityEngine.Random.Range(0f, 360f),
                        index = ringArcs[i].index
                    };
                    ringArcs[i].t.position = new Vector3(centre.x + Mathf.Cos(angle) * r,
                        groundHeights[seg] + 0.6f, centre.z + Mathf.Sin(angle) * r);
                    ringArcs[i].t.localScale = Vector3.one * UnityEngine.Random.Range(1.4f, 2.4f);
                    ringArcs[i].t.gameObject.SetActive(true);
                    break;
                }
            }
            for (int i = 0; i < ringArcs.Length; i++)
            {
                if (ringArcs[i].life < 0f) continue;
                float t = (age - ringArcs[i].born) / ringArcs[i].life;
                if (t >= 1f)
                {
                    ringArcs[i].life = -1f;
                    ringArcs[i].t.gameObject.SetActive(false);
                    continue;
                }
                // Alpha rises over the first sixth of the spark's life and falls to zero at its
                // end. For example, t = 0.1 gives 0.6 × 0.9 × 0.9 ≈ 0.49, and t = 0.5 gives 0.5 ×
                // 0.9 = 0.45, both before fade.
                Color c = new Color(Arc.r, Arc.g, Arc.b, Mathf.Min(1f, t * 6f) * (1f - t) * 0.9f * fade);
                SevenBallVisual.Tint(ringArcs[i].mesh, c);
            }
        }

        /// <summary>
        /// Each frame every quad follows its bone. Every 0.06 s each quad is re-rolled: it is shown
        /// with 75% chance and gets a random static material, spin and tint. The tint picks up fade
        /// only at these re-rolls.
        /// </summary>
        private void UpdateStatic(float fade)
        {
            staticFlip -= Time.deltaTime;
            bool reflip = staticFlip <= 0f;
            if (reflip) staticFlip = 0.06f;
            for (int i = 0; i < staticQuads.Length; i++)
            {
                Transform anchor = staticAnchors[i];
                Transform t = staticQuads[i];
                if (!anchor) { t.gameObject.SetActive(false); continue; }
                t.position = anchor.position;
                if (reflip)
                {
                    bool on = UnityEngine.Random.value < 0.75f;
                    t.gameObject.SetActive(on);
                    t.GetComponent<MeshRenderer>().sharedMaterial = arcStatic[UnityEngine.Random.Range(0, 4)];
                    staticRoll[i] = UnityEngine.Random.Range(0f, 360f);
                    SevenBallVisual.Tint(staticMeshes[i], new Color(Static.r, Static.g, Static.b, 0.55f * fade));
                }
            }
        }

        /// <summary>
        /// Targets within r of the body's core are refreshed every 0.2 s while the body exists and
        /// End has not been called, keeping only the first eight. The beam pool only grows, and
        /// beams without a live target are hidden.
        /// </summary>
        private void UpdateTethers(float r, float fade)
        {
            if (body && age >= nextTargets && endAt < 0f)
            {
                nextTargets = age + 0.2f;
                targets = Electricity.Targets(body, body.corePosition, r);
                if (targets.Count > 8)
                    targets.RemoveRange(8, targets.Count - 8);
            }
            while (tethers.Count < targets.Count)
            {
                Tether t = new Tether { line = Line("SevenStormDraw" + tethers.Count, boltMat, 6, false) };
                t.end = Quad("SevenStormDrawEnd", glowMat, 0.5f, out t.endMesh, null);
                Detach(t.end);
                tethers.Add(t);
            }
            // Beams from the chest to each target, pulsing brighter at every tick.
            float pulse = Mathf.Exp(-(age % TickInterval) * 10f);
            Vector3 from = Chest();
            for (int i = 0; i < tethers.Count; i++)
            {
                Tether tether = tethers[i];
                HurtBox hurtBox = i < targets.Count ? targets[i] : null;
                bool visible = hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive && fade > 0f;
                tether.line.enabled = visible;
                tether.end.gameObject.SetActive(visible);
                if (visible)
                {
                    Vector3 to = hurtBox.transform.position;
                    Vector3 delta = to - from;
                    float length = delta.magnitude;
                    // A random direction perpendicular to the beam, re-rolled each frame, gives
                    // the crackle.
                    Vector3 across = Vector3.Cross(delta.normalized, Random.onUnitSphere).normalized;
                    for (int p = 0; p < 6; p++)
                    {
                        float f = p / 5f;
                        // The end points stay fixed, and the four inner points shift up to 6% of
                        // the length along that direction; a 10-unit beam wobbles up to 0.6.
                        tether.line.SetPosition(p, Vector3.Lerp(from, to, f) + across
                            * (p == 0 || p == 5 ? 0f : UnityEngine.Random.Range(-0.06f, 0.06f) * length));
                    }
                    // Width is 0.34 right at a tick and about 0.23 0.1 s later.
                    tether.line.widthMultiplier = 0.16f + pulse * 0.18f;
                    tether.line.startColor = new Color(Draw.r, Draw.g, Draw.b, (0.4f + pulse * 0.3f) * fade);
                    tether.line.endColor = new Color(0.75f, 0.88f, 1f, (0.45f + pulse * 0.25f) * fade);
                    tether.end.position = to;
                    tether.end.localScale = Vector3.one * (0.5f + pulse * 0.25f);
                    SevenBallVisual.Tint(tether.endMesh, new Color(0.42f, 0.7f, 1f, (0.3f + pulse * 0.2f) * fade));
                }
            }
        }

        /// <summary>
        /// Hooked to Camera.onPreCull, so the billboards turn toward each camera just before it
        /// renders, even when several cameras render in one frame. Only live sparks, shown static
        /// quads and shown beam ends are turned, and the stored roll keeps each spark's and static
        /// quad's random spin.
        /// </summary>
        private void FaceCamera(Camera cam)
        {
            if (!cam) return;
            Quaternion faceCam = Quaternion.LookRotation(cam.transform.forward, cam.transform.up);
            foreach (Spark spark in ringArcs)
                if (spark.t && spark.life >= 0f) spark.t.rotation = faceCam * Quaternion.Euler(0f, 0f, spark.roll);
            if (staticQuads != null)
                for (int i = 0; i < staticQuads.Length; i++)
                    if (staticQuads[i] && staticQuads[i].gameObject.activeSelf)
                        staticQuads[i].rotation = faceCam * Quaternion.Euler(0f, 0f, staticRoll[i]);
            foreach (Tether tether in tethers)
                if (tether.end && tether.end.gameObject.activeSelf) tether.end.rotation = faceCam;
        }

        /// <summary>
        /// One beam: a six-point line plus a detached glow quad at the target.
        /// </summary>
        private sealed class Tether { public LineRenderer line; public Transform end; public Mesh endMesh; }

        /// <summary>
        /// Fixed pool of twelve spark slots; a life below 0 marks a free slot.
        /// </summary>
        private readonly Spark[] ringArcs = new Spark[12];
        private struct Spark { public Transform t; public Mesh mesh; public float born, life, roll; public int index; }

        /// <summary>
        /// Grows to the largest target count seen so far, which is at most eight.
        /// </summary>
        private readonly List<Tether> tethers = new List<Tether>();
        /// <summary>
        /// Result of the last target refresh, kept between the 0.2 s refreshes.
        /// </summary>
        private List<HurtBox> targets = new List<HurtBox>();
    }
}
