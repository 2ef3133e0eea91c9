/*
 * Builds and animates a ball effect from generated meshes: a dome sphere, a core sphere,
 * camera-facing glow and flare quads, a ground decal, three line-renderer tethers, a pool of six
 * arc quads and a point light. Start creates the lazily built shared static materials and then
 * every piece once. Update drives the age-based animation and places the decal by raycast. A
 * Camera.onPreCull hook turns the billboards toward each camera and recolours the dome and core
 * vertices. Zap spawns a separate short-lived bolt that jitters and fades on its own. A
 * menu-button sizing helper and an animator lookup sit alongside.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace GalbeZa
{
    /// <summary>
    /// The spell: a glowing core, an atmosphere dome, tethers and a scatter of arcs,
    /// all mesh planes and line renderers.
    /// </summary>
    public sealed class SevenBallVisual : MonoBehaviour
    {
        /// <summary>
        /// Shared palette; of these, Orange colours the point light here.
        /// </summary>
        internal static readonly Color Orange = new Color(1.000f, 0.553f, 0.255f);
        internal static readonly Color Hot    = new Color(1.000f, 0.780f, 0.500f);
        internal static readonly Color Ember  = new Color(0.900f, 0.340f, 0.075f);

        /// <summary>
        /// Clip names; Sound prefixes each with "ball/" before playing it.
        /// </summary>
        internal static readonly string[] Sounds = { "loop", "end",
            "zap_01", "zap_02", "zap_03", "zap_04", "zap_05",
            "zap_06", "zap_07", "zap_08" };

        /// <summary>
        /// May be null: every read checks it and falls back to Fade 1, skin 0, no contact and
        /// SevenBallRules.Radius.
        /// </summary>
        internal SevenLightningBall ball;

        /// <summary>
        /// Core radius in local units, and the base for other sizes: glow 4x (1.68), flare 3.2x
        /// (1.344), tether ends and arc offsets.
        /// </summary>
        const float Core = 0.42f;
        /// <summary>The ball's own radius, not a constant.</summary>
        float Dome => ball ? ball.radius : SevenBallRules.Radius;

        /// <summary>
        /// Static, so one set serves every ball and every Zap tether; Materials builds them once,
        /// using domeMat as the built flag.
        /// </summary>
        static Material domeMat, groundMat, coreMat, boltMat, glowMat, flareMat;
        static Mesh quadTemplate;
        /// <summary>
        /// Two arc materials, picked by the arc index's parity.
        /// </summary>
        static Material[] arcMats;

        /// <summary>
        /// Dome and core keep their own vertex buffers so colours and UVs can be rewritten each
        /// frame.
        /// </summary>
        SphereMesh dome, core;
        Transform glow, flare, ground;
        Mesh groundMesh, glowMesh;
        Light pointLight;
        LineRenderer[] ropes;
        /// <summary>
        /// Fixed pool of six arcs; a slot whose life is negative is free.
        /// </summary>
        readonly Arc[] arcs = new Arc[6];
        /// <summary>
        /// Per tether, the age at which it next jumps to a new shape.
        /// </summary>
        float[] ropeNext;
        /// <summary>
        /// Countdown in seconds to the next arc spawn attempt.
        /// </summary>
        float arcSpawn;
        /// <summary>
        /// Seconds since this component started updating; every timer here is measured against it.
        /// </summary>
        float age;
        /// <summary>
        /// Every mesh this instance creates, so OnDestroy can free them, because meshes are not
        /// destroyed with their GameObjects.
        /// </summary>
        readonly List<Mesh> meshes = new List<Mesh>();

        // ---------- Sound ----------
        internal static SevenAudioPlayback Sound(string name, GameObject at, float db, bool loop)
        {
            // Returns null without a target. The decibel offset becomes a linear gain, so -13 dB
            // gives about 0.224 times SoundVolume.
            if (!at) return null;
            return SevenAssets.Play("ball/" + name, at, loop,
                SevenPlugin.SoundVolume * Mathf.Pow(10f, db / 20f), true);
        }

        // ---------- Materials ----------

        internal static Material Additive(string texture, float boost, bool clamp)
        {
            // Uses the effect shader when SevenGunMaterials.Tracer is set; only that path receives
            // the boost value.
            Material m = SevenGunMaterials.Tracer
                ? SevenGunMaterials.Effect("ball/" + texture, Color.white, boost)
                : SevenBallMaterials.Create("ball/" + texture, Color.white);
            // A _Cull of 0 matches CullMode.Off, so both sides of the planes render.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", 1f);
            if (m.HasProperty("_EmissivePower")) m.SetFloat("_EmissivePower", 1f);
            // The wrap mode is set on the texture object itself, so it applies to anything else
            // sharing that texture.
            if (m.mainTexture) m.mainTexture.wrapMode = clamp ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            return m;
        }

        static Material Blended(string texture)
        {
            // A null texture name passes null on rather than a "ball/" path.
            Material m = SevenBallMaterials.Create(texture == null ? null : "ball/" + texture, Color.white);
            if (m.mainTexture) m.mainTexture.wrapMode = TextureWrapMode.Clamp;
            return m;
        }

        static void Materials()
        {
            // Makes repeated calls from Start and Zap cheap.
            if (domeMat) return;

            domeMat = Blended(null);                     // no texture: a gradient wash only
            // Queue 3001 against the decal's 3000 draws the dome after the ground decal among
            // transparents.
            domeMat.renderQueue = 3001;
            groundMat = Blended("ring_glow.png");
            groundMat.renderQueue = 3000;

            // Not clamped, because Update scrolls the core UVs far past 0..1 and relies on Repeat.
            coreMat  = Additive("shell_voronoi.png", 1f, false);
            boltMat  = Additive("bolt.png", 1f, true);
            glowMat  = Additive("glow.png", 0.8f, true);
            flareMat = Additive("flare.png", 0.9f, true);
            arcMats  = new[]
            {
                Additive("arc_0.png", 1f, true),
                Additive("arc_1.png", 1f, true),
            };

            SevenAssets.Log.LogInfo("Seven Lightning Ball materials: core " +
                (SevenGunMaterials.Tracer ? "additive (native)" : "sprite fallback") +
                ", dome alpha-blended.");
        }

        /// <summary>
        /// A unit quad, copied per caller so each copy can carry its own vertex tint.
        /// </summary>
        internal static Mesh NewQuad()
        {
            // The template is built once. Instantiate then gives each caller an independent mesh,
            // so Tint on one copy never touches another.
            if (!quadTemplate)
            {
                Mesh m = new Mesh();
                m.name = "SevenBallQuad";
                quadTemplate = m;
                // Corners at ±0.5, so a localScale of s makes the quad s units across.
                quadTemplate.vertices = new[] {
                    new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                    new Vector3(-0.5f,  0.5f, 0), new Vector3(0.5f,  0.5f, 0) };
                quadTemplate.uv = new[] {
                    new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                quadTemplate.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                quadTemplate.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                quadTemplate.RecalculateBounds();
            }
            // The caller owns the copy and must destroy it: Quad registers it in meshes, and the
            // tether destroys its copies in OnDestroy.
            return UnityEngine.Object.Instantiate(quadTemplate);
        }

        /// <summary>
        /// Colour lives on the vertices rather than the material.
        /// </summary>
        internal static void Tint(Mesh mesh, Color c) =>
            mesh.colors = new[] { c, c, c, c };

        /// <summary>
        /// Child quad whose localScale equals its edge length; its mesh is registered for cleanup.
        /// </summary>
        Transform Quad(string name, Material mat, float size, out Mesh mesh)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localScale = Vector3.one * size;
            mesh = NewQuad();
            meshes.Add(mesh);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        /// <summary>
        /// Four points in local space, so the tether follows the ball. View alignment keeps it
        /// facing the camera, and Stretch maps the texture once along its length.
        /// </summary>
        LineRenderer Rope(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = boltMat;
            lr.useWorldSpace = false;
            lr.positionCount = 4;
            lr.alignment = LineAlignment.View;
            lr.textureMode = LineTextureMode.Stretch;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        // ---------- Spherical UV mesh (for the dome) ----------

        sealed class SphereMesh
        {
            /// <summary>
            /// Unit directions kept so the per-camera colour pass can compute facing without
            /// reading the mesh back.
            /// </summary>
            internal Mesh mesh;
            internal Vector3[] normals;     // local-space unit directions
            internal Vector3[] world;
            /// <summary>
            /// uvBase holds the unscrolled UVs; uv is the working copy that Update overwrites from
            /// it.
            /// </summary>
            internal Vector2[] uvBase;
            internal Vector2[] uv;
            internal Color[] colors;
            internal float radius;
        }

        /// <summary>
        /// born is measured in age, life in seconds (negative means free), roll in degrees about
        /// the view axis, and dir is a unit direction from the centre.
        /// </summary>
        struct Arc
        {
            internal Transform t;
            internal Mesh mesh;
            internal float born;
            internal float life;
            internal float roll;
            internal float size;
            internal Vector3 dir;
        }

        /// <summary>
        /// Builds a (lat+1) by (lon+1) vertex grid with a duplicated seam column and duplicated
        /// pole vertices, so UVs stay continuous. The dome's 28 by 48 gives 29*49 = 1421 vertices
        /// and 2688 triangles.
        /// </summary>
        SphereMesh Sphere(string name, float radius, Material mat, int lat, int lon,
                          float uScale, float vScale)
        {
            List<Vector3> normals = new List<Vector3>();
            Vector3[] verts;
            List<Vector2> uvs = new List<Vector2>();
            for (int i = 0; i <= lat; i++)
            {
                float v = (float)i / lat;
                // theta runs from 0 at the top (y = 1) to π at the bottom.
                float theta = v * Mathf.PI;
                for (int j = 0; j <= lon; j++)
                {
                    float u = (float)j / lon;
                    float phi = u * Mathf.PI * 2f;
                    Vector3 n = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi),
                                            Mathf.Cos(theta),
                                            Mathf.Sin(theta) * Mathf.Sin(phi));
                    normals.Add(n);
                    uvs.Add(new Vector2(u * uScale, v * vScale));
                }
            }
            List<int> tris = new List<int>();
            // Rows are lon+1 wide because each row repeats its first vertex at u = 1.
            int stride = lon + 1;
            for (int i = 0; i < lat; i++)
                for (int j = 0; j < lon; j++)
                {
                    // a and b sit on one row, with c and d directly below them; each cell becomes
                    // two triangles.
                    int a = i * stride + j, b = a + 1, c = a + stride, d = c + 1;
                    tris.AddRange(new[] { a, c, b, b, c, d });
                }

            SphereMesh sm = new SphereMesh { radius = radius, normals = normals.ToArray() };
            verts = new Vector3[sm.normals.Length];
            for (int i = 0; i < verts.Length; i++) verts[i] = sm.normals[i] * radius;
            sm.world = new Vector3[verts.Length];
            sm.uvBase = uvs.ToArray();
            sm.uv = (Vector2[])sm.uvBase.Clone();
            sm.colors = new Color[verts.Length];
            sm.mesh = new Mesh { name = name };
            // Marked dynamic because the colours, and the UVs for the core, are reassigned every
            // frame.
            sm.mesh.MarkDynamic();
            meshes.Add(sm.mesh);
            sm.mesh.vertices = verts;
            // Mesh array setters copy, so later edits to sm.uv or sm.colors show only once they
            // are reassigned.
            sm.mesh.uv = sm.uv;
            sm.mesh.colors = sm.colors;
            sm.mesh.triangles = tris.ToArray();
            sm.mesh.RecalculateBounds();

            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = sm.mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return sm;
        }

        // ---------- Driver ----------

        void Start()
        {
            // Must run first: Sphere, Quad and Rope read the static materials it fills in.
            Materials();
            // Dome vertices are fixed at the radius read now. Later Dome reads (raycast length,
            // decal size, the facing pass) use the ball's current radius.
            dome = Sphere("SevenBallDome", Dome, domeMat, 28, 48, 1f, 1f);
            core = Sphere("SevenBallCore", Core, coreMat, 12, 18, 2f, 1f);

            glow = Quad("SevenBallCoreGlow", glowMat, Core * 4.0f, out glowMesh);
            Tint(glowMesh, new Color(1.0f, 0.60f, 0.28f, 0.55f));

            flare = Quad("SevenBallCoreFlare", flareMat, Core * 3.2f, out Mesh flareMesh);
            Tint(flareMesh, new Color(1.0f, 0.85f, 0.6f, 0.70f));

            // Unparented: a decal has to lie on the actual surface, so it rotates to its
            // own ground rather than with the ball.
            ground = Quad("SevenBallGround", groundMat, Dome * 2f, out groundMesh);
            // Passing true keeps the world pose. Because the decal is no longer a child, OnDestroy
            // has to remove it separately, and the ball's SevenSkinFx does not reach it.
            ground.SetParent(null, true);
            // Hidden right away; Ground shows it only when the ray hits the world.
            SevenSkinFx.Attach(ground.gameObject, ball ? ball.skin : 0, SevenBallRules.SkinMinSaturation);
            ground.gameObject.SetActive(false);

            // Each tether gets its shape and first hop time from ReRope immediately.
            ropes = new LineRenderer[3];
            ropeNext = new float[ropes.Length];
            for (int i = 0; i < ropes.Length; i++)
            {
                ropes[i] = Rope("SevenBallRope" + i);
                ReRope(i);
            }

            for (int i = 0; i < arcs.Length; i++)
            {
                // Arcs alternate between the two arc materials and start hidden and free.
                Transform t = Quad("SevenBallArc" + i, arcMats[i % 2], 1f, out Mesh am);
                t.gameObject.SetActive(false);
                arcs[i] = new Arc { t = t, mesh = am, life = -1f };
            }

            GameObject lg = new GameObject("SevenBallLight");
            lg.transform.SetParent(transform, false);
            pointLight = lg.AddComponent<Light>();
            pointLight.type = LightType.Point;
            pointLight.color = Orange;
            pointLight.range = 6f;
            pointLight.intensity = 1.4f;
            pointLight.shadows = LightShadows.None;

            // A looping sound at -13 dB on this object; the returned playback is not kept.
            Sound("loop", gameObject, -13f, true);
        }

        /// <summary>
        /// OnEnable runs before Start, which is why FaceCamera checks that the dome exists.
        /// </summary>
        void OnEnable() { Camera.onPreCull += FaceCamera; }
        void OnDisable() { Camera.onPreCull -= FaceCamera; }

        /// <summary>
        /// The decal is destroyed separately because it is unparented.
        /// </summary>
        void OnDestroy()
        {
            foreach (Mesh m in meshes) if (m) Destroy(m);
            if (ground) Destroy(ground.gameObject);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            age += dt;

            // Contact brightens the glow and light and speeds up arc spawning.
            bool contact = ball && ball.Contact;
            float fade = ball ? ball.Fade : 1f;

            // Caustic drift: down the V and across the U.
            for (int i = 0; i < core.uv.Length; i++)
                core.uv[i] = new Vector2(core.uvBase[i].x + age * 0.150f, core.uvBase[i].y + age);
            // Pushes the scrolled UVs to the mesh: V advances 1 per second and U 0.15, wrapped by
            // the core texture's Repeat mode.
            core.mesh.uv = core.uv;

            // Between 0.93 and 1.07, shifted up by 0.10 on contact, and then scaled by fade.
            float flick = 1f + Mathf.Sin(age * 11f) * 0.07f + (contact ? 0.10f : 0f);
            glow.localScale = Vector3.one * Core * 4.0f * flick * fade;
            // The flare pulses ±10% at a different rate and phase from the glow.
            flare.localScale = Vector3.one * Core * 3.2f * (1f + Mathf.Sin(age * 17f + 1f) * 0.1f) * fade;

            // PerlinNoise stays roughly in 0..1, so the flicker factor is about 0.85 to 1.15 on a
            // base of 1.4, or 1.8 on contact.
            pointLight.intensity = (contact ? 1.8f : 1.4f) * (0.85f + Mathf.PerlinNoise(age * 9f, 0.3f) * 0.3f) * fade;

            // Tethers hop rather than drift.
            for (int i = 0; i < ropes.Length; i++)
            {
                // Hops once age passes the scheduled time, and ReRope schedules the next hop.
                if (age >= ropeNext[i]) ReRope(i);
                // A sine pulse over the last 0.14 s before the next hop. With 0.07 s left the
                // value is 0.5 and the brightness peaks at 1; at the hop it is 0. Right after a
                // 0.10 s hop interval the value is 0.286, about 0.78 bright.
                float flash = Mathf.Sin(Mathf.Clamp01(1f - (ropeNext[i] - age) / 0.14f) * Mathf.PI) * fade;
                ropes[i].startColor = new Color(1f, 0.5f, 0.22f, 0.7f * flash);
                ropes[i].endColor = new Color(0.9f, 0.34f, 0.075f, 0.3f * flash);
            }

            // The timer keeps counting down while faded, so an arc spawns at once when fade
            // returns to 1.
            arcSpawn -= dt;
            if (arcSpawn <= 0f && fade >= 1f)
            {
                arcSpawn = contact ? 0.05f : 0.09f;
                // Does nothing if all six slots are busy.
                SpawnArc();
            }

            for (int i = 0; i < arcs.Length; i++)
            {
                // A ref, because Arc is a struct and changes must land in the array.
                ref Arc a = ref arcs[i];
                if (a.life < 0f) continue;
                float t = (age - a.born) / a.life;
                if (t >= 1f) { a.life = -1f; a.t.gameObject.SetActive(false); continue; }
                // Rises linearly over the first sixth of life, then falls with 1 - t. It peaks
                // near 0.83 at t = 1/6, and t = 0.5 gives 0.5.
                float amp = Mathf.Min(1f, t * 6f) * (1f - t);
                Tint(a.mesh, Color.Lerp(new Color(1f, 0.6f, 0.34f), new Color(0.85f, 0.39f, 0.145f), t) * new Color(1f, 1f, 1f, amp * 0.80f));
            }

            // Runs last, after the arcs, to place the ground decal.
            Ground();
        }

        void ReRope(int i)
        {
            LineRenderer lr = ropes[i];
            // The next hop comes 0.08 to 0.16 s later.
            ropeNext[i] = age + UnityEngine.Random.Range(0.08f, 0.16f);

            // Starts half a core radius (0.21) out and ends 1.6 to 2.6 core radii out (0.672 to
            // 1.092).
            Vector3 start = UnityEngine.Random.onUnitSphere * Core * 0.5f;
            Vector3 end = UnityEngine.Random.onUnitSphere * Core * UnityEngine.Random.Range(1.6f, 2.6f);
            // A random direction perpendicular to the segment for the sideways kinks.
            Vector3 across = Vector3.Cross((end - start).normalized, UnityEngine.Random.onUnitSphere).normalized;

            for (int i2 = 0; i2 < 4; i2++)
            {
                float s = i2 / 3f;
                lr.SetPosition(i2,
                    Vector3.Lerp(start, end, s) +
                    ((i2 == 0 || i2 == 3) ? Vector3.zero : across * UnityEngine.Random.Range(-0.15f, 0.15f) * (end - start).magnitude));
            }
            lr.widthMultiplier = UnityEngine.Random.Range(0.14f, 0.24f);
        }

        /// <summary>
        /// Claims the first free slot; FaceCamera sets its position and rotation.
        /// </summary>
        void SpawnArc()
        {
            for (int i = 0; i < arcs.Length; i++)
            {
                ref Arc a = ref arcs[i];
                if (a.life >= 0f) continue;
                a.born = age;
                a.life = UnityEngine.Random.Range(0.10f, 0.20f);
                a.roll = UnityEngine.Random.Range(0f, 360f);
                a.size = UnityEngine.Random.Range(0.45f, 0.7f);
                a.dir = UnityEngine.Random.onUnitSphere;
                a.t.localScale = Vector3.one * a.size;
                a.t.gameObject.SetActive(true);
                return;
            }
        }

        /// <summary>
        /// Casts down only 0.98 of the radius, so the decal goes away before the sphere's slice of
        /// the ground shrinks to nothing.
        /// </summary>
        void Ground()
        {
            if (Physics.Raycast(transform.position, Vector3.down, out RaycastHit hit,
                                Dome * 0.98f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                float y = hit.distance;
                // The radius of the circle where the sphere cuts the ground plane. With a radius
                // of 2 and a hit 1.2 below, it is sqrt(4 - 1.44) = 1.6, for a decal 3.2 across.
                float rr = Mathf.Sqrt(Mathf.Max(0f, Dome * Dome - y * y));
                ground.gameObject.SetActive(true);
                // Lifted 0.05 along the normal so it does not sit exactly in the ground surface.
                ground.position = hit.point + hit.normal * 0.05f;
                Vector3 across = Vector3.Cross(hit.normal, Vector3.right);
                // Falls back to forward when the normal lies almost along the x axis and the cross
                // product nearly vanishes.
                if (across.sqrMagnitude < 0.01f) across = Vector3.forward;
                // The quad's forward points into the surface, so its XY plane lies flat on the
                // ground.
                ground.rotation = Quaternion.LookRotation(-hit.normal, across);
                // The decal is unparented, so this local scale is its world size.
                ground.localScale = Vector3.one * rr * 2f;
                // Alpha 0.32, scaled by the ball's fade.
                Tint(groundMesh, new Color(1f, 0.5f, 0.2f, 0.32f * (ball ? ball.Fade : 1f)));
            }
            else
            {
                ground.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Runs for each camera before it culls, so billboards and vertex colours are set for the
        /// camera about to render.
        /// </summary>
        void FaceCamera(Camera cam)
        {
            if (dome == null || !cam) return;
            Quaternion cr = Quaternion.LookRotation(cam.transform.forward, cam.transform.up);
            glow.rotation = cr;
            // The flare also spins at 40 degrees per second of age.
            flare.rotation = cr * Quaternion.Euler(0, 0, age * 40f);

            Vector3 center = transform.position;
            Vector3 camPos = cam.transform.position;

            for (int i = 0; i < arcs.Length; i++)
                if (arcs[i].life >= 0f)
                {
                    // Arcs sit 1.3 core radii (0.546) from the centre, facing the camera and
                    // turned by their own roll.
                    arcs[i].t.position = center + arcs[i].dir * (Core * 1.3f);
                    arcs[i].t.rotation = cr * Quaternion.Euler(0, 0, arcs[i].roll);
                }

            float fade = ball ? ball.Fade : 1f;
            // Cameras cull after SevenSkinFx's LateUpdate, so the colours written here take the
            // skin themselves.
            int skin = ball ? ball.skin : 0;
            for (int i = 0; i < dome.normals.Length; i++)
            {
                Vector3 n = dome.normals[i];
                // Local normals are used straight as world directions, with the current Dome
                // radius.
                Vector3 vertex = center + n * Dome;
                Vector3 toCam = camPos - vertex;
                float dist = toCam.magnitude;
                // The absolute value makes front and back faces count the same; a zero distance
                // counts as fully facing.
                float facing = dist > 0.001f ? Mathf.Abs(Vector3.Dot(n, toCam / dist)) : 1f;

                // Thin where the surface faces the camera; fills down a smooth curve
                // toward the grazing edge.
                float thin = 1f - facing;
                float t = thin * thin;
                // h stays 0 until thin passes 0.55 and reaches 1 at the grazing edge. At facing
                // 0.9, alpha is about 0.037; at facing 0 it is 0.755, with the dark colour.
                float h = Mathf.SmoothStep(0f, 1f, (thin - 0.55f) / 0.45f);

                Color c = Color.Lerp(new Color(1f, 0.56f, 0.24f),
                                     new Color(0.30f, 0.10f, 0.025f), h);
                c.a = (0.035f + t * 0.22f + h * h * 0.5f) * fade;
                // Each vertex colour is mapped through the skin before upload.
                dome.colors[i] = SevenSkins.Map(c, skin, SevenBallRules.SkinMinSaturation);
            }
            dome.mesh.colors = dome.colors;

            // The core uses a single view direction from the centre rather than one per vertex.
            Vector3 viewDir = (camPos - center).normalized;
            for (int i = 0; i < core.normals.Length; i++)
            {
                // A rim factor: alpha runs from 0.45 head-on to 1.0 at the silhouette.
                float f = 1f - Mathf.Abs(Vector3.Dot(core.normals[i], viewDir));
                core.colors[i] = SevenSkins.Map(new Color(1f, 0.62f, 0.30f, (0.45f + f * 0.55f) * fade), skin, SevenBallRules.SkinMinSaturation);
            }
            core.mesh.colors = core.colors;
        }

        /// <summary>
        /// A lightning bolt between two points, on its own object.
        /// </summary>
        internal static void Zap(Vector3 start, Vector3 end, int skin = 0)
        {
            // Builds the shared materials even if no ball has started yet.
            Materials();
            // The bolt object is unparented and uses world space, so it stays where it was fired.
            SevenBallTether b = new GameObject("SevenBallTether").AddComponent<SevenBallTether>();
            SevenSkinFx.Attach(b.gameObject, skin, SevenBallRules.SkinMinSaturation);
            b.Begin(start, end, boltMat, glowMat, flareMat);
        }
    }

    /// <summary>A bolt between two specific points.</summary>
    public sealed class SevenBallTether : MonoBehaviour
    {
        /// <summary>
        /// The bolt fades over 0.16 s and its object is destroyed at 0.18 s.
        /// </summary>
        const float Life = 0.16f;
        LineRenderer line;
        Mesh glowMesh, flareMesh;
        Transform glow, flare;
        Vector3 start, end;
        float age, nextJitter;

        /// <summary>
        /// Sets up everything Update uses. Zap calls it in the same frame the component is added,
        /// before any Update runs.
        /// </summary>
        internal void Begin(Vector3 start, Vector3 end, Material bolt, Material glowMat, Material flareMat)
        {
            this.start = start;
            this.end = end;

            line = gameObject.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 5;
            line.sharedMaterial = bolt;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.widthMultiplier = 0.30f;

            // Both sprites sit at the end point with their own billboard component.
            glow = Sprite("Glow", glowMat, 0.9f, out glowMesh);
            flare = Sprite("Flare", flareMat, 1.0f, out flareMesh);

            Jitter();
            Fade(1f);
            Destroy(gameObject, Life + 0.02f);
        }

        /// <summary>
        /// Positioned in world space at the end point after parenting. Its mesh is freed by
        /// OnDestroy here, not by any list.
        /// </summary>
        Transform Sprite(string name, Material mat, float size, out Mesh mesh)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.position = end;
            go.transform.localScale = Vector3.one * size;
            mesh = SevenBallVisual.NewQuad();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.AddComponent<SevenBallBillboard>();
            return go.transform;
        }

        /// <summary>
        /// The endpoints stay fixed; the three inner points shift by up to 8% of the length. A new
        /// jitter comes every 0.05 s, about three times over a bolt's life.
        /// </summary>
        void Jitter()
        {
            Vector3 along = end - start;
            float len = along.magnitude;
            Vector3 across = Vector3.Cross(along.normalized, UnityEngine.Random.onUnitSphere).normalized;
            for (int i = 0; i < 5; i++)
            {
                float s = i / 4f;
                line.SetPosition(i,
                    Vector3.Lerp(start, end, s) +
                    ((i == 0 || i == 4) ? Vector3.zero : across * UnityEngine.Random.Range(-0.08f, 0.08f) * len));
            }
            nextJitter = age + 0.05f;
        }

        /// <summary>
        /// The line and both sprites scale their alpha by f.
        /// </summary>
        void Fade(float f)
        {
            line.startColor = new Color(0.95f, 0.69f, 0.22f, 0.75f * f);
            line.endColor = new Color(1.0f, 0.8f, 0.4f, 0.6f * f);
            SevenBallVisual.Tint(glowMesh, new Color(1f, 0.55f, 0.25f, 0.45f * f));
            SevenBallVisual.Tint(flareMesh, new Color(1f, 0.85f, 0.6f, 0.6f * f));
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age >= nextJitter) Jitter();
            // Fades linearly from 1 to 0 over Life; at age 0.08 the value is 0.5.
            Fade(Mathf.Clamp01(1f - age / Life));
        }

        void OnDestroy()
        {
            // The quads come from NewQuad and are separate copies, so they are freed here.
            if (glowMesh) Destroy(glowMesh);
            if (flareMesh) Destroy(flareMesh);
        }
    }

    /// <summary>Its own host, because sharing the ball's would spin the flare with it.</summary>
    public sealed class SevenBallBillboard : MonoBehaviour
    {
        /// <summary>
        /// Subscribed only while enabled, so disabled or destroyed sprites stop receiving the
        /// per-camera callback.
        /// </summary>
        void OnEnable() { Camera.onPreCull += FaceCamera; }
        void OnDisable() { Camera.onPreCull -= FaceCamera; }

        void FaceCamera(Camera camera)
        {
            // Takes the rendering camera's orientation, so the quad's face points back along the
            // view.
            transform.rotation = Quaternion.LookRotation(camera.transform.forward, camera.transform.up);
        }
    }

    internal static class SevenMenuButtonLayout
    {
        /// <summary>
        /// Sizes the button box without letting RoR2's menu control it.
        ///
        /// position/size are the box: centred on `position`, `size` units across.
        /// The 100 priority keeps the layout system from overriding what we wrote.
        /// </summary>
        internal static void Configure(RectTransform rect, Vector2 position, Vector2 size)
        {
            // The fitters are switched to unconstrained and disabled so they stop resizing the
            // rect.
            foreach (var fitter in rect.GetComponents<ContentSizeFitter>())
            {
                fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
                fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
                fitter.enabled = false;
            }
            foreach (var fitter in rect.GetComponents<AspectRatioFitter>()) fitter.enabled = false;

            LayoutElement layoutElement = rect.GetComponent<LayoutElement>();
            if (!layoutElement) layoutElement = rect.gameObject.AddComponent<LayoutElement>();
            // Parent layout groups skip this element, while the min and preferred sizes still
            // report the chosen box.
            layoutElement.ignoreLayout = true;
            layoutElement.layoutPriority = 100;
            layoutElement.minWidth = layoutElement.preferredWidth = size.x;
            layoutElement.flexibleWidth = 0f;
            layoutElement.minHeight = layoutElement.preferredHeight = size.y;
            layoutElement.flexibleHeight = 0f;

            // Centred anchors and pivot make anchoredPosition an offset from the parent's centre
            // and make sizeDelta the actual size.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            rect.transform.localScale = Vector3.one;
        }
    }

    internal static class GalbeZaelAccess
    {
        /// <summary>
        /// Null for a missing body. The model transform from ModelLocator is searched first,
        /// including inactive children, and then the whole body is searched.
        /// </summary>
        internal static GalbeZaelAnimator Find(GameObject body)
        {
            if (!body) return null;
            ModelLocator locator = body.GetComponent<ModelLocator>();
            if (locator && locator.modelTransform)
                return locator.modelTransform.GetComponentInChildren<GalbeZaelAnimator>(true);
            return body.GetComponentInChildren<GalbeZaelAnimator>(true);
        }
    }
}
