using System.Collections.Generic;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;

namespace GalbeZa;

/// <summary>
/// Seven's recolour skins: the SkinDefs the loadout lists after the base skin, the colour mapping
/// that SevenSkinFx and SevenSkinModel apply, and the skin on the character-select display.
/// </summary>
internal static class SevenSkins
{
    /// <summary>
    /// One entry per recolour, in skin order after the base skin. Every colour takes the skin's
    /// hue, so mapping a mapped colour changes nothing.
    /// </summary>
    static readonly (string token, string name, float hue)[] Recolours = { ("BRILAVIK_SEVEN_SKIN_VIOLET", "Violet", 0.76f) };
    static readonly string[] ColorProperties = { "_Color", "_TintColor", "_EmColor" };
    static readonly Dictionary<(int, int, float), Material> materials = new();
    static readonly Dictionary<(int, int), Texture2D> textures = new();
    /// <summary>Instance ids of the mapped copies, which SevenSkinFx must not map again.</summary>
    internal static readonly HashSet<int> fxMaterialsSet = new();

    internal static void AddSkinDefs(GameObject model, SkinDef baseSkin)
    {
        var controller = model.GetComponent<ModelSkinController>();
        if (!controller) return;
        var skins = new List<SkinDef>(controller.skins);
        foreach (var (token, name, _) in Recolours)
        {
            // The base skin's renderers and materials: SevenSkinModel recolours them by the
            // body's skin index, so the copy differs only in name.
            var skin = Object.Instantiate(baseSkin);
            skin.name = "SevenSkin" + name;
            skin.nameToken = token;
            LanguageAPI.Add(token, name);
            skins.Add(skin);
        }
        controller.skins = skins.ToArray();
    }

    /// <summary>A destroyed body reads as the base skin, since effects poll this after it is gone.</summary>
    internal static int SkinOf(CharacterBody body) => body ? (int)body.skinIndex : 0;

    internal static Color Map(Color c, int skin, float minSat)
    {
        if (skin <= 0) return c;
        Color.RGBToHSV(c, out _, out float s, out float v);
        // HDR keeps emission brighter than 1 as bright as it was.
        Color mapped = Color.HSVToRGB(Recolours[(skin - 1) % Recolours.Length].hue, Mathf.Max(s, minSat), v, true);
        mapped.a = c.a;
        return mapped;
    }

    /// <summary>One copy per material, skin and minimum saturation, shared by every effect.</summary>
    internal static Material MapMaterial(Material m, int skin, float minSat)
    {
        if (!m || skin <= 0) return m;
        var key = (m.GetInstanceID(), skin, minSat);
        if (materials.TryGetValue(key, out var copy) && copy) return copy;
        copy = new Material(m) { name = m.name + " (skin " + skin + ")" };
        foreach (string property in ColorProperties)
            if (m.HasProperty(property)) copy.SetColor(property, Map(m.GetColor(property), skin, minSat));
        fxMaterialsSet.Add(copy.GetInstanceID());
        return materials[key] = copy;
    }

    /// <summary>One copy per texture and skin, every pixel mapped as Map maps a colour.</summary>
    internal static Texture2D MapTexture(Texture2D t, int skin)
    {
        if (!t || skin <= 0) return t;
        var key = (t.GetInstanceID(), skin);
        if (textures.TryGetValue(key, out var copy) && copy) return copy;
        copy = new Texture2D(t.width, t.height) { name = t.name + " (skin " + skin + ")", wrapMode = t.wrapMode };
        Color[] pixels = t.GetPixels();
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Map(pixels[i], skin, 0f);
        copy.SetPixels(pixels);
        copy.Apply();
        return textures[key] = copy;
    }

    internal static void Install(string harmonyId)
    {
        var target = AccessTools.Method(typeof(SurvivorMannequinSlotController), "ApplyLoadoutToMannequinInstance");
        if (target == null) { SevenAssets.Log.LogWarning("Seven skins: no character-select display hook; the display keeps the base skin."); return; }
        new Harmony(harmonyId).Patch(target, postfix: new HarmonyMethod(typeof(SevenSkins), nameof(DisplayPostfix)));
    }

    /// <summary>
    /// SevenContent switches the display's ModelSkinController off, so the skin picked in the
    /// loadout reaches Seven's parts only from here.
    /// </summary>
    static void DisplayPostfix(Transform ___mannequinInstanceTransform, SurvivorDef ___currentSurvivorDef, Loadout ___currentLoadout)
    {
        var display = ___mannequinInstanceTransform ? ___mannequinInstanceTransform.GetComponentInChildren<SevenSkinModel>(true) : null;
        if (display && ___currentLoadout != null)
            display.Apply((int)___currentLoadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(___currentSurvivorDef.bodyPrefab.name)));
    }
}
