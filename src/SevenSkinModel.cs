using System;
using RoR2;
using UnityEngine;

namespace GalbeZa;

/// <summary>
/// Puts a skin on Seven's own parts: each renderer gets its base material mapped by SevenSkins,
/// holding its part's colour and emission textures mapped too, or the base material itself for
/// skin 0. SevenSkinFx leaves these renderers to it. The fields are set once on the prefab by
/// SevenAppearance and are public so that copies keep them.
/// </summary>
public sealed class SevenSkinModel : MonoBehaviour
{
    public CharacterModel model;
    public Renderer[] renderers;
    public Material[] baseMaterials;
    public string[] colorNames, emissionNames;
    /// <summary>-1 until applied; not serialized, so every copy applies its own.</summary>
    [NonSerialized] internal int skin = -1;

    /// <summary>
    /// Follows the body's skin. LateUpdate comes after every Start, so after the game has put the
    /// spawn skin's base materials on. A display has no body: SevenSkins gives it the loadout's.
    /// </summary>
    void LateUpdate()
    {
        CharacterBody body = model ? model.body : null;
        if (body ? SevenSkins.SkinOf(body) != skin : skin < 0) Apply(SevenSkins.SkinOf(body));
    }

    internal void Apply(int skin)
    {
        this.skin = skin;
        var materials = new Material[renderers.Length];
        for (int i = 0; i < renderers.Length; i++)
        {
            materials[i] = SevenSkins.MapMaterial(baseMaterials[i], skin, 0f);
            if (skin > 0 && materials[i])
            {
                // The textures SevenAppearance put on the base material, in the same slots.
                Texture2D color = SevenSkins.MapTexture(SevenAssets.Texture(colorNames[i]), skin);
                if (color) materials[i].mainTexture = color;
                Texture2D emission = SevenSkins.MapTexture(SevenAssets.Texture(emissionNames[i]), skin);
                if (emission && materials[i].HasProperty("_EmTex")) materials[i].SetTexture("_EmTex", emission);
            }
            if (renderers[i]) renderers[i].sharedMaterial = materials[i];
        }
        if (!model) return;
        // The game puts each RendererInfo's default material back on its renderer, so the skin
        // goes there too, in a new array: the old one may be shared (the base SkinDef holds the
        // prefab's).
        var infos = (CharacterModel.RendererInfo[])model.baseRendererInfos.Clone();
        for (int j = 0; j < infos.Length; j++)
        {
            int i = Array.IndexOf(renderers, infos[j].renderer);
            if (i >= 0) infos[j].defaultMaterial = materials[i];
        }
        model.baseRendererInfos = infos;
    }
}
