/*
 * Recolors every effect under the object for a skin number, either fixed at attach time or polled
 * from a callback. LateUpdate rescans the hierarchy on a timer, then each frame swaps renderer
 * materials for skin-mapped ones and remaps line, light, readable mesh vertex and live particle
 * start colors through SevenSkins. Renderers listed by any SevenSkinModel below the object are
 * left alone for materials and mesh colors, but lines, lights and particles are still remapped. A
 * skin of zero or less disables all work.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalbeZa;

/// <summary>
/// Client-side recolor of every effect on the object: renderer materials
/// are swapped for their skin-mapped versions, and the mutable bits are
/// recolored in place — LineRenderer colors, light colors, readable mesh
/// vertex colors and live particle startColors.
/// Renderers listed by a SevenSkinModel in the hierarchy are excluded.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class SevenSkinFx : MonoBehaviour
{
    /// <summary>
    /// When set, this callback overrides fixedSkin, even if the fixed-skin Attach was also called.
    /// </summary>
    internal Func<int> skinSource;
    internal int fixedSkin;
    internal float minSat;

    private Renderer[] renderers;
    private LineRenderer[] lines;
    private Light[] lights;
    private MeshFilter[] meshes;
    private ParticleSystem[] systems;
    /// <summary>
    /// Rebuilt on every rescan, so renderers added to or removed from a SevenSkinModel take effect
    /// within half a second.
    /// </summary>
    private readonly HashSet<Renderer> excluded = new HashSet<Renderer>();
    private float nextScan;
    private float nextSource;
    private int cachedSkin;

    internal static void Attach(GameObject root, int skin, float minSat = 0f)
    {
        // Skin values of zero or less are ignored here, and LateUpdate also treats them as "no
        // skin".
        if (!root || skin <= 0) return;
        var fx = root.GetComponent<SevenSkinFx>(); if (!fx) fx = root.AddComponent<SevenSkinFx>();
        fx.fixedSkin = skin; fx.minSat = minSat;
    }

    /// <summary>Dynamic skin source (looked up every 0.25 s while the
    /// effect lives).</summary>
    internal static void Attach(GameObject root, Func<int> source)
    {
        if (!root) return;
        // Reuses an existing component, so calling Attach twice never stacks two recolorers;
        // minSat keeps whatever value it already had.
        var fx = root.GetComponent<SevenSkinFx>(); if (!fx) fx = root.AddComponent<SevenSkinFx>();
        fx.skinSource = source;
    }

    private ParticleSystem.Particle[] buffer;

    private void LateUpdate()
    {
        // nextSource starts at zero, so the first LateUpdate polls the callback at once instead of
        // running a frame with skin 0.
        if (skinSource != null && Time.unscaledTime >= nextSource)
        {
            nextSource = Time.unscaledTime + 0.25f;
            cachedSkin = skinSource();
        }
        int skin = skinSource != null ? cachedSkin : fixedSkin;
        if (skin <= 0) return;
        // The null check forces a scan on the first frame; after that the component lists refresh
        // every 0.5 s of unscaled time, picking up children spawned later.
        if (Time.unscaledTime >= nextScan || renderers == null)
        {
            nextScan = Time.unscaledTime + 0.5f;
            renderers = GetComponentsInChildren<Renderer>(true);
            lines = GetComponentsInChildren<LineRenderer>(true);
            lights = GetComponentsInChildren<Light>(true);
            meshes = GetComponentsInChildren<MeshFilter>(true);
            systems = GetComponentsInChildren<ParticleSystem>(true);
            excluded.Clear();
            foreach (var model in GetComponentsInChildren<SevenSkinModel>(true))
                if (model.renderers != null)
                    foreach (var r in model.renderers) if (r) excluded.Add(r);
        }
        foreach (var r in renderers)
        {
            if (!r || !r.enabled || excluded.Contains(r)) continue;
            var mats = r.sharedMaterials;
            bool dirty = false;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                // Materials whose instance ID is already in SevenSkins.fxMaterialsSet are kept as
                // they are.
                if (m && !SevenSkins.fxMaterialsSet.Contains(m.GetInstanceID()))
                { mats[i] = SevenSkins.MapMaterial(m, skin, minSat); dirty = true; }
            }
            // The array is written back only when a slot changed, to avoid reassigning unchanged
            // material lists every frame.
            if (dirty) r.sharedMaterials = mats;
        }
        foreach (var line in lines)
        {
            if (!line) continue;
            line.startColor = SevenSkins.Map(line.startColor, skin, minSat);
            line.endColor = SevenSkins.Map(line.endColor, skin, minSat);
        }
        foreach (var light in lights) if (light) light.color = SevenSkins.Map(light.color, skin, minSat);
        foreach (var mf in meshes)
        {
            if (!mf || excluded.Contains(mf.GetComponent<Renderer>())) continue;
            var mesh = mf.sharedMesh;
            // Vertex colors are only readable on meshes flagged readable, and the vertex cap grows
            // from 4096 to 20000 when minSat is positive. Writing colors changes the shared mesh
            // asset for every filter that uses it.
            if (!mesh || !mesh.isReadable || mesh.vertexCount > (minSat > 0f ? 20000 : 4096)) continue;
            var colors = mesh.colors;
            if (colors == null || colors.Length == 0) continue;
            bool dirty = false;
            for (int i = 0; i < colors.Length; i++)
            {
                var mapped = SevenSkins.Map(colors[i], skin, minSat);
                if (mapped != colors[i]) { colors[i] = mapped; dirty = true; }
            }
            if (dirty) mesh.colors = colors;
        }
        // Particle startColors: read the live particles of each system,
        // remap their startColor and write them back.
        foreach (var ps in systems)
        {
            if (!ps) continue;
            int count = ps.particleCount;
            if (count == 0) continue;
            // One buffer is shared by all systems and frames; it only grows, to at least 32
            // entries, so a system with 5 particles still allocates 32.
            if (buffer == null || buffer.Length < count)
                buffer = new ParticleSystem.Particle[Mathf.Max(count, 32)];
            ps.GetParticles(buffer, count);
            for (int i = 0; i < count; i++)
            {
                Color src = buffer[i].startColor;
                buffer[i].startColor = SevenSkins.Map(src, skin, minSat);
            }
            ps.SetParticles(buffer, count);
        }
    }
}
