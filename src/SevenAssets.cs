/*
 * Loads textures, PCM audio and a skinned character model through SevenAssetFiles, so each works
 * from the encrypted archive or loose files alike. Textures are decoded on first request and
 * cached by name; a coroutine parses WAV data into an in-memory sound table, yielding after each
 * optional clip, and Play attaches a SevenAudioPlayback component to a target object.
 * GalbeZaelData reads a gzipped binary model of nodes, mesh parts and animation clips once,
 * appends clips from supplemental files when present, and keeps the result in a static instance.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

namespace GalbeZa;

internal static class SevenAssets
{
    /// <summary>
    /// LoadAudio, LoadWav and GalbeZaelData.Load log through this without a null check, so it has
    /// to be assigned before they run.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Keyed by the exact string passed in, so two spellings of one path create two textures.
    /// </summary>
    static readonly Dictionary<string, Texture2D> textures = new();
    static readonly Dictionary<string, Sound> sounds = new();

    /// <summary>
    /// Loose-file root; LoadWav also uses it to turn full WAV paths back into relative asset names.
    /// </summary>
    internal static string Folder => Path.Combine(Path.GetDirectoryName(typeof(SevenPlugin).Assembly.Location), "assets");

    /// <summary>
    /// Returns null for an empty name or a missing asset and throws if the bytes are not an image
    /// LoadImage accepts; only successes are cached, so a missing name is looked up again on every
    /// call.
    /// </summary>
    internal static Texture2D Texture(string file)
    {
        if (string.IsNullOrEmpty(file)) return null;
        if (textures.TryGetValue(file, out var t)) return t;
        if (!SevenAssetFiles.Exists(file)) return null;
        // LoadImage resizes the texture to the image's own dimensions, so the initial 2x2 size
        // does not carry over.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Seven_" + file };
        if (!ImageConversion.LoadImage(texture, SevenAssetFiles.ReadAllBytes(file))) throw new InvalidDataException(file);
        texture.wrapMode = TextureWrapMode.Repeat;
        textures[file] = texture;
        return texture;
    }

    /// <summary>
    /// Creates a new sprite covering the whole texture with a centred pivot on every call; only the
    /// texture is cached.
    /// </summary>
    internal static Sprite Icon(string file)
    {
        var t = Texture(file);
        return t ? Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f)) : null;
    }

    /// <summary>
    /// The fixed effect sounds load in one frame and are logged individually; each later group
    /// yields a frame after every file and logs a loaded/total count.
    /// </summary>
    internal static IEnumerator LoadAudio()
    {
        var required = new[] { "gun", "ball_cast", "static_impact", "storm_cast", "storm_loop", "storm_end", "surge" };
        // The result is not checked here, so a missing effect sound only produces a warning, and
        // Play later returns null for that key.
        foreach (var key in required) LoadWav(key, Path.Combine(Folder, key + ".wav"), true);

        int voices = 0;
        foreach (var key in SevenVoice.AllLines)
        {
            if (LoadWav(SevenVoice.Key(key), Path.Combine(Folder, "vo", key + ".wav"), false)) voices++;
            yield return null;
        }
        Log.LogInfo($"Seven voice lines loaded: {voices}/{SevenVoice.AllLines.Count()}.");

        int slide = 0;
        foreach (var key in SevenSlideSounds.All())
        {
            if (LoadWav(SevenSlideSounds.Key(key), Path.Combine(Folder, "slide", key + ".wav"), false)) slide++;
            yield return null;
        }
        Log.LogInfo($"Seven slide sounds loaded: {slide}/{SevenSlideSounds.All().Count()}.");

        int air = 0;
        foreach (var key in SevenAirJump.Sounds)
        {
            if (LoadWav(SevenAirJump.Key(key), Path.Combine(Folder, "airjump", key + ".wav"), false)) air++;
            yield return null;
        }
        Log.LogInfo($"Seven double jump sounds loaded: {air}/{SevenAirJump.Sounds.Length}.");

        int punch = 0;
        foreach (var key in SevenPunch.AllSounds)
        {
            if (LoadWav(SevenPunch.Key(key), Path.Combine(Folder, "punch", key + ".wav"), false)) punch++;
            yield return null;
        }
        Log.LogInfo($"Seven punch sounds loaded: {punch}/{SevenPunch.AllSounds.Length}.");

        int store = 0;
        foreach (var key in DeadlockStoreUI.Sounds)
        {
            if (LoadWav(DeadlockStoreUI.Key(key), Path.Combine(Folder, "store", key + ".wav"), false)) store++;
            yield return null;
        }

        int death = 0;
        foreach (var key in SevenRagdoll.Sounds)
        {
            // Death and Lightning Ball sounds are keyed by a literal folder prefix plus the name
            // instead of through a Key helper.
            if (LoadWav("death/" + key, Path.Combine(Folder, "death", key + ".wav"), false)) death++;
            yield return null;
        }
        Log.LogInfo($"Seven death sounds loaded: {death}/{SevenRagdoll.Sounds.Length}.");

        int ball = 0;
        foreach (var key in SevenBallVisual.Sounds)
        {
            if (LoadWav("ball/" + key, Path.Combine(Folder, "ball", key + ".wav"), false)) ball++;
            yield return null;
        }
        Log.LogInfo($"Seven Lightning Ball sounds loaded: {ball}/{SevenBallVisual.Sounds.Length}.");
        // The shop total is logged last, after the death and ball groups, although those shop
        // sounds loaded earlier.
        Log.LogInfo($"Curiosity Shop sounds loaded: {store}/{DeadlockStoreUI.Sounds.Length}.");
    }

    /// <summary>
    /// Walks the RIFF chunks, taking format fields from "fmt " and samples from "data" and skipping
    /// the rest; any exception, including a missing file or non-PCM format, is logged with the key
    /// and reported as false.
    /// </summary>
    static bool LoadWav(string key, string path, bool verbose)
    {
        try
        {
            // A path such as Folder/vo/x.wav becomes "vo/x.wav", the slash-separated relative name
            // SevenAssetFiles expects.
            using var r = new BinaryReader(SevenAssetFiles.OpenRead(Path.GetRelativePath(Folder, path).Replace('\\', '/')));
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not RIFF");
            // Skips the RIFF size and the four-character form type.
            r.ReadInt32(); r.ReadChars(4);
            // These defaults remain if no "fmt " chunk appears, so a file with only a data chunk
            // is taken as 16-bit mono at 44.1 kHz.
            int channels = 1, rate = 44100, bits = 16;
            byte[] pcm = null;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                var id = new string(r.ReadChars(4));
                int len = r.ReadInt32();
                // Chunks are padded to even length, so a 7-byte chunk advances 8 bytes; seeking to
                // next also skips any extra fmt bytes beyond the fields read.
                long next = r.BaseStream.Position + len + (len & 1);
                if (id == "fmt ")
                {
                    if (r.ReadInt16() != 1) throw new InvalidDataException("Expected PCM");
                    channels = r.ReadInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16();
                }
                else if (id == "data") pcm = r.ReadBytes(len);
                r.BaseStream.Position = next;
            }
            if (pcm == null || bits != 16) throw new InvalidDataException("Missing PCM16 samples");
            sounds[key] = new Sound { pcm = pcm, channels = channels, rate = rate };
            // Duration is bytes over channels × rate × 2; 176400 bytes of stereo 44.1 kHz gives
            // 1.00s.
            if (verbose) Log.LogInfo($"Seven sound loaded: {key}, {pcm.Length / (float)(channels * rate * 2):F2}s PCM.");
            return true;
        }
        catch (Exception e)
        {
            Log.LogWarning($"Seven sound {key}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Uses the plugin-wide sound volume with spatial panning.
    /// </summary>
    internal static SevenAudioPlayback Play(string key, GameObject target, bool loop = false)
        => Play(key, target, loop, SevenPlugin.SoundVolume);

    /// <summary>
    /// Returns null without playing when the target is missing or destroyed, the key was never
    /// loaded, 12 or more voices are active, or a one-shot spatial sound has both gains below
    /// 0.005; looping sounds start even at that level.
    /// </summary>
    internal static SevenAudioPlayback Play(string key, GameObject target, bool loop, float volume, bool spatial = true)
    {
        if (!target || !sounds.TryGetValue(key, out var sound)) return null;
        if (SevenAudioPlayback.ActiveVoices >= 12) return null;
        float left = 1f, right = 1f;
        if (spatial)
        {
            SevenSpatialAudio.Gains(target.transform.position, out left, out right);
            if (!loop && left < 0.005f && right < 0.005f) return null;
        }
        var playback = target.AddComponent<SevenAudioPlayback>();
        playback.Begin(sound, volume, loop, spatial, left, right);
        return playback;
    }

    /// <summary>
    /// Raw interleaved 16-bit samples as read from the data chunk, with their channel count and
    /// sample rate.
    /// </summary>
    internal sealed class Sound { internal byte[] pcm; internal int channels, rate; }
}

internal sealed class GalbeZaelData
{
    /// <summary>
    /// Expected as the first Int32 of the model file and of each supplemental clip file, each
    /// followed by format version 1.
    /// </summary>
    const int MagicModel = 1397053006, MagicClips = 1397047634;
    internal Node[] nodes; internal Part[] parts; internal Clip[] clips;
    /// <summary>
    /// Set only after a load completes, so an exception leaves it null and the next Load call
    /// starts over.
    /// </summary>
    internal static GalbeZaelData Instance;
    internal sealed class Part { internal string name, color, emission; internal int[] bones; internal Mesh mesh; }
    internal sealed class Node { internal int parent; internal string name; internal Vector3 pos, scale; internal Quaternion rot; }
    internal sealed class Clip { internal string name; internal float duration; internal Track[] tracks; }
    /// <summary>
    /// When path is 1 each keyframe carries four floats; otherwise three, with w left at 0.
    /// </summary>
    internal sealed class Track { internal int node, path; internal float[] times; internal Vector4[] values; }
    /// <summary>
    /// Strings are an Int32 byte count followed by that many UTF-8 bytes.
    /// </summary>
    static string Text(BinaryReader r) => System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
    static Vector3 V3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    static Quaternion Q4(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    /// <summary>
    /// The stream has no section markers and is read strictly in order: nodes, then parts with
    /// bones, bind poses, vertices and triangles, then clips, so any change to the field order on
    /// the writing side must be mirrored here.
    /// </summary>
    internal static GalbeZaelData Load()
    {
        if (Instance != null) return Instance;
        using var file = SevenAssetFiles.OpenRead("seven.model.gz");
        using var g = new GZipStream(file, CompressionMode.Decompress);
        using var r = new BinaryReader(g);
        if (r.ReadInt32() != MagicModel || r.ReadInt32() != 1) throw new InvalidDataException("Seven model format");
        var m = new GalbeZaelData();
        m.nodes = new Node[r.ReadInt32()];
        for (int i = 0; i < m.nodes.Length; i++) m.nodes[i] = new Node { parent = r.ReadInt32(), name = Text(r), pos = V3(r), rot = Q4(r), scale = V3(r) };
        m.parts = new Part[r.ReadInt32()];
        for (int i = 0; i < m.parts.Length; i++)
        {
            var p = new Part { name = Text(r), color = Text(r), emission = Text(r) };
            int bones = r.ReadInt32(); p.bones = new int[bones]; var binds = new Matrix4x4[bones];
            // Each bind pose is 16 floats written through Matrix4x4's single-index setter, which
            // Unity orders column by column.
            for (int b = 0; b < bones; b++) { p.bones[b] = r.ReadInt32(); var mat = new Matrix4x4(); for (int c = 0; c < 16; c++) mat[c] = r.ReadSingle(); binds[b] = mat; }
            int n = r.ReadInt32(); var verts = new Vector3[n]; var normals = new Vector3[n]; var uvs = new Vector2[n]; var weights = new BoneWeight[n];
            for (int v = 0; v < n; v++)
            {
                verts[v] = V3(r); normals[v] = V3(r); uvs[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                weights[v] = new BoneWeight { weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle(), boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32() };
            }
            int tx = r.ReadInt32(); var tris = new int[tx]; for (int t = 0; t < tx; t++) tris[t] = r.ReadInt32();
            // 32-bit indices let a part exceed 65535 vertices.
            p.mesh = new Mesh { name = "Seven_" + p.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            p.mesh.vertices = verts; p.mesh.normals = normals; p.mesh.uv = uvs; p.mesh.boneWeights = weights; p.mesh.bindposes = binds; p.mesh.triangles = tris;
            p.mesh.RecalculateBounds();
            m.parts[i] = p;
        }
        m.clips = new Clip[r.ReadInt32()];
        for (int i = 0; i < m.clips.Length; i++) m.clips[i] = ReadClip(r);
        // Each present supplemental file appends its clips in this list order, so indices of clips
        // from the main file stay unchanged.
        foreach (var name in new[] { "seven.air-dodge.gz", "seven.ui-select.gz", "seven.slide.gz", "seven.jump-air.gz", "seven.melee.gz", "seven.store.gz", "seven.storm.gz" })
        {
            if (!SevenAssetFiles.Exists(name)) continue;
            using var extraFile = SevenAssetFiles.OpenRead(name);
            using var gz = new GZipStream(extraFile, CompressionMode.Decompress);
            using var br = new BinaryReader(gz);
            if (br.ReadInt32() != MagicClips || br.ReadInt32() != 1) throw new InvalidDataException("Seven supplemental animation format: " + name);
            var clips = new List<Clip>(m.clips);
            int extra = br.ReadInt32();
            for (int i = 0; i < extra; i++) clips.Add(ReadClip(br));
            m.clips = clips.ToArray();
        }
        Instance = m;
        SevenAssets.Log.LogInfo($"Seven model loaded: {m.parts.Length} mesh parts, {m.nodes.Length} bones/nodes, {m.clips.Length} animations.");
        return m;
    }
    static Clip ReadClip(BinaryReader r)
    {
        var clip = new Clip { name = Text(r), duration = r.ReadSingle() };
        clip.tracks = new Track[r.ReadInt32()];
        for (int t = 0; t < clip.tracks.Length; t++)
        {
            var tr = new Track { node = r.ReadInt32(), path = r.ReadInt32() };
            int frames = r.ReadInt32();
            tr.times = new float[frames]; tr.values = new Vector4[frames];
            // Time and value are read interleaved per keyframe rather than as two separate arrays.
            for (int f = 0; f < frames; f++) { tr.times[f] = r.ReadSingle(); tr.values[f] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), tr.path == 1 ? r.ReadSingle() : 0); }
            clip.tracks[t] = tr;
        }
        return clip;
    }
}
