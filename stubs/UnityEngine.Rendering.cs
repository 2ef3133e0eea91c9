// Stand-in for UnityEngine's rendering types (materials, textures, meshes, renderers, lights, cameras, particles, animators): only what this plug-in calls, in plain form.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum CullMode { Off = 0 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }
    public enum LineAlignment { View = 0 }
    public enum LineTextureMode { Stretch = 0 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Circle = 10 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }

    /// <summary>A shader is a name, a render queue and the property names it declares (which Material.HasProperty answers from).</summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal static readonly string[] HGStandardProperties =
        {
            "_Color", "_MainTex", "_NormalStrength", "_NormalTex", "_EmTex", "_EmColor", "_EmPower", "_Smoothness", "_ForceSpecOn",
            "_RampInfo", "_DecalLayer", "_SpecularStrength", "_SpecularExponent", "_Cull", "_DitherOn", "_FadeBias", "_FEON",
            "_FresnelRamp", "_FresnelPower", "_FresnelMask", "_FresnelBoost", "_PrintOn", "_SliceHeight", "_PrintBias", "_PrintBoost",
            "_EliteIndex", "_EliteBrightnessMin", "_EliteBrightnessMax", "_FlowmapOn", "_SplatmapOn", "_ColorsOn", "_LimbRemovalOn", "_Fade",
        };
        internal static readonly string[] CloudRemapProperties =
        {
            "_TintColor", "_DisableRemapOn", "_MainTex", "_RemapTex", "_InvFade", "_Boost", "_AlphaBoost", "_AlphaBias", "_UseUV1On",
            "_FadeCloseOn", "_FadeCloseDistance", "_Cull", "_ZTest", "_DepthOffset", "_CloudsOn", "_CloudOffsetOn", "_Cloud1Tex",
            "_Cloud2Tex", "_CutoffScroll", "_VertexColorOn", "_VertexAlphaOn", "_CalcTextureAlphaOn", "_VertexOffsetOn", "_FresnelOn",
            "_SkyboxOnly", "_FresnelPower", "_OffsetAmount", "_SrcBlend", "_DstBlend", "_ZWrite", "_ExternalAlpha", "_Fade",
        };
        internal static readonly string[] SpriteProperties = { "_MainTex", "_Color", "_RendererColor", "_Flip", "_AlphaTex", "_EnableExternalAlpha", "PixelSnap" };
        internal static readonly string[] CommonProperties = { "_Color", "_MainTex", "_Cutoff", "_Cull", "_SrcBlend", "_DstBlend", "_ZWrite" };

        internal string[] properties;
        internal int renderQueue;
        internal Shader(string name, int renderQueue, params string[] properties) { this.name = name; this.renderQueue = renderQueue; this.properties = properties; }
        internal bool Declares(string property) => Array.IndexOf(properties, property) >= 0;

        /// <summary>The same shader object for the same name; the game's shaders and the built-in sprite shader declare their own properties, any other name the common ones.</summary>
        public static Shader Find(string name)
        {
            lock (found)
            {
                if (found.TryGetValue(name, out var s) && s) return s;
                if (name == "Hopoo Games/Deferred/Standard" || name.EndsWith("HGStandard")) s = new Shader(name, 2000, HGStandardProperties);
                else if (name == "Hopoo Games/FX/Cloud Remap" || name.EndsWith("HGCloudRemap")) s = new Shader(name, 3000, CloudRemapProperties);
                else if (name == "Sprites/Default" || name == "UI/Default") s = new Shader(name, 3000, SpriteProperties);
                else s = new Shader(name, 2000, CommonProperties);
                return found[name] = s;
            }
        }
    }

    /// <summary>A material: a shader and the values set on it. Unset colours read as the shader's default (white for declared colours, clear otherwise).</summary>
    public class Material : Object
    {
        internal struct Value { public string name; public int kind; public Vector4 vector; public Texture texture; }
        const int KindColor = 0, KindTexture = 2;
        List<Value> values = new List<Value>();
        List<string> keywords = new List<string>();
        int queue = -1;
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            values = new List<Value>(source.values); keywords = new List<string>(source.keywords);
        }

        int Index(string property, int kind) { for (int i = 0; i < values.Count; i++) if (values[i].name == property && values[i].kind == kind) return i; return -1; }
        void Set(Value v) { int i = Index(v.name, v.kind); if (i >= 0) values[i] = v; else values.Add(v); }

        public bool HasProperty(string name) => shader && shader.Declares(name);
        public void SetColor(string name, Color value) => Set(new Value { name = name, kind = KindColor, vector = value });
        public Color GetColor(string name) { int i = Index(name, KindColor); return i >= 0 ? (Color)values[i].vector : HasProperty(name) ? Color.white : Color.clear; }
        /// <summary>
        /// Has an empty body, so the value is dropped, and SetInt goes through it as well. Unity
        /// stores float and int values on the material.
        /// </summary>
        public void SetFloat(string name, float value) { }
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetTexture(string name, Texture value) => Set(new Value { name = name, kind = KindTexture, texture = value });
        public Texture GetTexture(string name) { int i = Index(name, KindTexture); return i >= 0 ? values[i].texture : null; }
        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>-1 until set: reads as the shader's queue.</summary>
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
    }

    public class Texture : Object
    {
        internal int widthField, heightField;
        public int width => widthField;
        public int height => heightField;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>Pixels as plain data; a new or resized texture holds clear pixels.</summary>
    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { name = ""; Resize(width, height); }
        internal void Resize(int w, int h) { widthField = w; heightField = h; pixels = new Color[w * h]; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);
        /// <summary>Uploads to the graphics card: nothing to do here.</summary>
        public void Apply() { }
        /// <summary>
        /// Its pixels are clear because a new Texture2D holds clear pixels, unlike Unity's
        /// whiteTexture, whose pixels are white.
        /// </summary>
        public static Texture2D whiteTexture => white ? white : white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
    }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG's IHDR chunk and resizes the texture to it, leaving its pixels clear (they are not decoded); anything that is not a PNG fails and leaves the texture as it was.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// Takes no data from the texture: rect, pivot and pixelsPerUnit are ignored, and the
        /// sprite keeps nothing of them. Unity builds the sprite from that part of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (!texture) return null;
            return new Sprite { name = "" };
        }
    }

    /// <summary>Vertex data with Unity's copy-in, copy-out arrays; assigning triangles recalculates the bounds, assigning vertices does not.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        Color[] cols = new Color[0];
        int[] tris = new int[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] binds = new Matrix4x4[0];
        public Mesh() { name = ""; }
        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here. In Unity a mesh whose CPU copy has been released reads false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => verts.Length;
        public Vector3[] vertices { get => Copy(verts); set => verts = Copy(value); }
        /// <summary>
        /// Here and in the setters below, the length is not checked against vertexCount, unlike
        /// Unity, which rejects an array of the wrong size with an error.
        /// </summary>
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Vector2[] uv { get => Copy(uvs); set => uvs = Copy(value); }
        public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(binds); set => binds = Copy(value); }
        public int[] triangles
        {
            get => Copy(tris);
            set
            {
                var t = Copy(value);
                if (t.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
                if (t.Any(i => i < 0 || i >= verts.Length)) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                if (indexFormat == IndexFormat.UInt16 && verts.Length > 65535) { Debug.LogError("Failed setting triangles: 16-bit index format holds at most 65535 vertices."); return; }
                tris = t; RecalculateBounds();
            }
        }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    /// <summary>What a renderer draws with; bounds are the world box around what it draws.</summary>
    public class Renderer : Component
    {
        bool enabledField = true;
        Material[] shared = new Material[0];
        public bool enabled { get => enabledField; set => enabledField = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { if (shared.Length == 0) shared = new Material[1]; else shared = (Material[])shared.Clone(); shared[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = value == null ? new Material[0] : (Material[])value.Clone(); }

        /// <summary>The box in the given space (null: the renderer draws nothing of its own) that bounds turns into a world box.</summary>
        internal virtual Bounds? LocalBox(out Matrix4x4 toWorld) { toWorld = transform.localToWorldMatrix; return null; }
        public Bounds bounds
        {
            get
            {
                var box = LocalBox(out var m);
                if (box == null) return new Bounds(transform.position, Vector3.zero);
                return TransformBox(box.Value, m);
            }
        }
        internal static Bounds TransformBox(Bounds b, Matrix4x4 m)
        {
            Vector3 lo = b.min, hi = b.max;
            var result = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
            return result;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh shared;
        public Mesh sharedMesh { get => shared; set => shared = value; }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds? LocalBox(out Matrix4x4 toWorld)
        {
            toWorld = transform.localToWorldMatrix;
            var filter = GetComponent<MeshFilter>();
            return filter && filter.sharedMesh ? filter.sharedMesh.bounds : (Bounds?)null;
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        Bounds local; bool localSet;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        /// <summary>Relative to the root bone; the mesh's own bounds until set.</summary>
        public Bounds localBounds
        {
            get => localSet ? local : sharedMesh ? sharedMesh.bounds : default;
            set { local = value; localSet = true; }
        }
        internal override Bounds? LocalBox(out Matrix4x4 toWorld)
        {
            toWorld = (rootBone ? rootBone : transform).localToWorldMatrix;
            return localSet || sharedMesh ? localBounds : (Bounds?)null;
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        static Material spritesDefault;
        /// <summary>Starts with Unity's default sprite material.</summary>
        public SpriteRenderer() { sharedMaterial = spritesDefault ? spritesDefault : spritesDefault = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" }; }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[2] { Vector3.zero, new Vector3(0f, 0f, 1f) };
        Gradient gradient = new Gradient();
        AnimationCurve width = new AnimationCurve(new Keyframe(0f, 1f));
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => points.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(points, p, Math.Min(p.Length, points.Length)); points = p; }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            points[index] = position;
        }
        public Vector3 GetPosition(int index) => index >= 0 && index < points.Length ? points[index] : Vector3.zero;

        /// <summary>The colour of the gradient's first (start) or last (end) keys; setting it rewrites those keys.</summary>
        public Color startColor { get => gradient.Evaluate(0f); set => SetEnd(value, true); }
        public Color endColor { get => gradient.Evaluate(1f); set => SetEnd(value, false); }
        void SetEnd(Color c, bool start)
        {
            Color first = gradient.Evaluate(0f), last = gradient.Evaluate(1f);
            var ck = gradient.colorKeys; var ak = gradient.alphaKeys;
            if (ck.Length < 2) ck = new[] { new GradientColorKey(first, 0f), new GradientColorKey(last, 1f) };
            if (ak.Length < 2) ak = new[] { new GradientAlphaKey(first.a, 0f), new GradientAlphaKey(last.a, 1f) };
            int i = start ? 0 : ck.Length - 1, j = start ? 0 : ak.Length - 1;
            ck[i].color = new Color(c.r, c.g, c.b, 1f); ak[j].alpha = c.a;
            gradient.SetKeys(ck, ak);
        }
        public AnimationCurve widthCurve { get => new AnimationCurve(width.keys); set => width = new AnimationCurve((value ?? new AnimationCurve(new Keyframe(0f, 1f))).keys); }
        public float startWidth { get => width.Evaluate(0f); set => width = AnimationCurve.Linear(0f, value, 1f, endWidth); }
        public float endWidth { get => width.Evaluate(1f); set => width = AnimationCurve.Linear(0f, startWidth, 1f, value); }

        internal override Bounds? LocalBox(out Matrix4x4 toWorld)
        {
            toWorld = useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
            if (points.Length == 0) return null;
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            b.extents += Vector3.one * (Math.Max(startWidth, endWidth) * widthMultiplier / 2f);
            return b;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    /// <summary>Cameras: main and allCameras found among the enabled cameras of active objects; each frame's render step invokes onPreCull once per enabled camera.</summary>
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        static Camera() { Engine.RenderStep += Render; }
        static void Render()
        {
            foreach (var cam in allCameras)
                if (cam && cam.isActiveAndEnabled) onPreCull?.Invoke(cam);
        }

        public bool orthographic { get; set; }

        public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
    }

    public class RuntimeAnimatorController : Object { }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public sealed class Animation : Behaviour
    {
        /// <summary>
        /// Has an empty body. In this stub nothing plays, but Unity's Stop halts every playing clip
        /// on the object.
        /// </summary>
        public void Stop() { }
    }

    /// <summary>Particles are what Emit made; one whose lifetime has run out (in game time) is gone when the particles are next read. There is no other simulation.</summary>
    public sealed class ParticleSystem : Component
    {
        internal sealed class MainData
        {
            public bool loop = true, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
        }
        internal sealed class EmissionData { public bool enabled = true; public MinMaxCurve rateOverTime = 10f; }
        internal sealed class ShapeData { public bool enabled = true; public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public float radius = 1f, radiusThickness = 1f; public Vector3 rotation; }
        internal sealed class ColorData { public bool enabled; public MinMaxGradient color = Color.white; }
        internal sealed class SizeData { public bool enabled; public MinMaxCurve size = 1f; }
        internal sealed class LimitData { public bool enabled; public MinMaxCurve limit = 1f; public float dampen; }
        internal sealed class SheetData
        {
            public bool enabled; public int numTilesX = 1, numTilesY = 1, cycleCount = 1;
            public ParticleSystemAnimationType animation; public MinMaxCurve frameOverTime = 1f, startFrame = 0f;
        }

        MainData mainData = new MainData();
        EmissionData emissionData = new EmissionData();
        ShapeData shapeData = new ShapeData();
        ColorData colorData = new ColorData();
        SizeData sizeData = new SizeData();
        LimitData limitData = new LimitData();
        SheetData sheetData = new SheetData();
        List<Particle> particles = new List<Particle>();
        [NonSerialized] bool rendererChecked;
        /// <summary>
        /// A fixed seed gives the same samples every run. Unity, by default, picks a new random
        /// seed each time the system plays.
        /// </summary>
        [NonSerialized] System.Random random = new System.Random(1);

        /// <summary>Unity adds a ParticleSystemRenderer with every ParticleSystem; the first use of the system makes sure it is there.</summary>
        ParticleSystem Ready()
        {
            if (!rendererChecked && gameObject)
            {
                rendererChecked = true;
                if (!gameObject.GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
            }
            return this;
        }

        public MainModule main => new MainModule { d = Ready().mainData };
        public EmissionModule emission => new EmissionModule { d = Ready().emissionData };
        public ShapeModule shape => new ShapeModule { d = Ready().shapeData };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = Ready().colorData };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { d = Ready().sizeData };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { d = Ready().limitData };
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule { d = Ready().sheetData };

        public int particleCount => Ready().Alive().Count;

        ParticleSystem[] Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        /// <summary>
        /// Only makes sure the renderer is there. Unity starts emitting at rateOverTime, but here
        /// emission, shape and the other modules are only stored.
        /// </summary>
        public void Play(bool withChildren = true) { foreach (var s in Family(withChildren)) s.Ready(); }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Family(withChildren))
            {
                s.Ready();
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.particles.Clear();
            }
        }

        List<Particle> Alive()
        {
            float now = Time.time;
            particles.RemoveAll(p => now - p.birth >= p.lifetime);
            return particles;
        }
        float Sample(MinMaxCurve c) => c.Evaluate(0f, (float)random.NextDouble());

        public void Emit(int count) => Emit(new EmitParams(), count);
        /// <summary>Adds up to count particles (never past maxParticles); values not set in emitParams come from the main module.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Ready();
            var alive = Alive();
            var m = mainData;
            bool world = m.simulationSpace == ParticleSystemSimulationSpace.World;
            // Each particle starts at the system's origin and moves straight along its forward
            // axis, ignoring the shape module. Unity places and aims emitted particles by that
            // shape, such as a cone.
            for (int i = 0; i < count && alive.Count < m.maxParticles; i++)
            {
                alive.Add(new Particle
                {
                    position = emitParams.positionSet ? emitParams.position : world ? transform.position : Vector3.zero,
                    velocity = emitParams.velocitySet ? emitParams.velocity : (world ? transform.forward : Vector3.forward) * Sample(m.startSpeed),
                    lifetime = emitParams.startLifetimeSet ? emitParams.startLifetime : Sample(m.startLifetime),
                    size = emitParams.startSizeSet ? emitParams.startSize : Sample(m.startSize),
                    startColor = emitParams.startColorSet ? emitParams.startColor : (Color32)m.startColor.Evaluate(0f, (float)random.NextDouble()),
                    rotation = emitParams.rotationSet ? emitParams.rotation : Sample(m.startRotation) * 57.29578f,
                    birth = Time.time,
                });
            }
        }
        public int GetParticles(Particle[] particles, int size)
        {
            var alive = Ready().Alive();
            int n = Math.Min(Math.Min(size, particles.Length), alive.Count);
            for (int i = 0; i < n; i++) particles[i] = alive[i];
            return n;
        }
        /// <summary>Replaces the live particles with the first size entries.</summary>
        public void SetParticles(Particle[] particles, int size) { Ready(); this.particles = particles.Take(Math.Min(size, particles.Length)).ToList(); }

        public struct Particle
        {
            internal Vector3 position, velocity;
            internal float lifetime, size, rotation, birth;
            public Color32 startColor { get; set; }
        }

        /// <summary>Only the values set are used; the rest come from the system's main module.</summary>
        public struct EmitParams
        {
            Vector3 p, v; float life, size, rot; Color32 color;
            internal bool positionSet, velocitySet, startLifetimeSet, startSizeSet, startColorSet, rotationSet;
            public Vector3 position { get => p; set { p = value; positionSet = true; } }
            public Vector3 velocity { get => v; set { v = value; velocitySet = true; } }
            public float startLifetime { get => life; set { life = value; startLifetimeSet = true; } }
            public float startSize { get => size; set { size = value; startSizeSet = true; } }
            public Color32 startColor { get => color; set { color = value; startColorSet = true; } }
            /// <summary>In degrees.</summary>
            public float rotation { get => rot; set { rot = value; rotationSet = true; } }
        }

        /// <summary>A constant, a range between two constants, or a curve times a multiplier.</summary>
        public struct MinMaxCurve
        {
            float min, max, multiplier; AnimationCurve curve; int mode;
            public MinMaxCurve(float constant) : this() { max = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = 1; this.min = min; this.max = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = 2; this.multiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Evaluate(float time, float lerp) => mode == 1 ? min + (max - min) * lerp : mode == 2 ? (curve?.Evaluate(time) ?? 0f) * multiplier : max;
        }

        /// <summary>A colour or a gradient.</summary>
        public struct MinMaxGradient
        {
            Color color; Gradient gradient;
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            internal Color Evaluate(float time, float lerp) => gradient != null ? gradient.Evaluate(time) : color;
        }

        public struct MainModule
        {
            internal MainData d;
            public bool loop { get => d.loop; set => d.loop = value; }
            public bool playOnAwake { get => d.playOnAwake; set => d.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => d.simulationSpace; set => d.simulationSpace = value; }
            public int maxParticles { get => d.maxParticles; set => d.maxParticles = Math.Max(0, value); }
            public MinMaxCurve startLifetime { get => d.startLifetime; set => d.startLifetime = value; }
            public MinMaxCurve startSpeed { get => d.startSpeed; set => d.startSpeed = value; }
            public MinMaxCurve startSize { get => d.startSize; set => d.startSize = value; }
            public MinMaxCurve startRotation { get => d.startRotation; set => d.startRotation = value; }
            public MinMaxCurve gravityModifier { get => d.gravityModifier; set => d.gravityModifier = value; }
            public MinMaxGradient startColor { get => d.startColor; set => d.startColor = value; }
        }
        public struct EmissionModule
        {
            internal EmissionData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.rateOverTime; set => d.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            internal ShapeData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
            public float radiusThickness { get => d.radiusThickness; set => d.radiusThickness = value; }
            public Vector3 rotation { get => d.rotation; set => d.rotation = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ColorData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxGradient color { get => d.color; set => d.color = value; }
        }
        public struct SizeOverLifetimeModule
        {
            internal SizeData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
        }
        public struct LimitVelocityOverLifetimeModule
        {
            internal LimitData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve limit { get => d.limit; set => d.limit = value; }
            public float dampen { get => d.dampen; set => d.dampen = value; }
        }
        public struct TextureSheetAnimationModule
        {
            internal SheetData d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public int numTilesX { get => d.numTilesX; set => d.numTilesX = value; }
            public int numTilesY { get => d.numTilesY; set => d.numTilesY = value; }
            public ParticleSystemAnimationType animation { get => d.animation; set => d.animation = value; }
            public MinMaxCurve frameOverTime { get => d.frameOverTime; set => d.frameOverTime = value; }
            public MinMaxCurve startFrame { get => d.startFrame; set => d.startFrame = value; }
            public int cycleCount { get => d.cycleCount; set => d.cycleCount = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        /// <summary>The box around the live particles, in the system's simulation space.</summary>
        internal override Bounds? LocalBox(out Matrix4x4 toWorld)
        {
            var system = GetComponent<ParticleSystem>();
            toWorld = system && system.main.simulationSpace == ParticleSystemSimulationSpace.Local ? transform.localToWorldMatrix : Matrix4x4.identity;
            if (!system || system.particleCount == 0) return null;
            var list = new ParticleSystem.Particle[system.particleCount];
            int n = system.GetParticles(list, list.Length);
            var b = new Bounds(list[0].position, Vector3.zero);
            for (int i = 0; i < n; i++) { var half = Vector3.one * (list[i].size / 2f); b.Encapsulate(list[i].position - half); b.Encapsulate(list[i].position + half); }
            return b;
        }
    }
}
