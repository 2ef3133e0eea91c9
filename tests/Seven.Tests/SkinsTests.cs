/*
 * Checks how skin 1 recolours Seven's model materials, textures and effects through
 * SevenSkins.Map, and how MapMaterial caches its recoloured copies. It also checks that a Skins
 * module reapplying a skin keeps the recolour. Parts reads the SevenSkinModel under the model,
 * which holds the untouched baseMaterials beside the renderers that show the mapped ones. The last
 * test fakes the skins plugin being loaded, then removes the fake entry and its Harmony patches so
 * that later tests run unpatched.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GalbeZa;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Xunit;

namespace Seven.Tests;

[Collection("Game")]
public class SkinsTests
{
    /// <summary>
    /// A reference orange with 0.4 alpha whose hue is compared after mapping.
    /// </summary>
    static readonly Color Orange = new Color(1f, 0.5f, 0.08f, 0.4f);

    static SevenSkinModel Parts(CharacterBody body) => body.modelLocator.modelTransform.GetComponentInChildren<SevenSkinModel>();

    [Fact]
    public void SkinRecoloursSevensPartsAndEffects()
    {
        var body = Game.PlaySeven(1);
        Assert.Equal(1, SevenSkins.SkinOf(body));
        var parts = Parts(body);
        var glow = parts.baseMaterials[0].GetColor("_EmColor");
        var shown = parts.renderers[0].sharedMaterial.GetColor("_EmColor");
        Assert.NotEqual(glow, shown);
        // The shown emission is exactly Map of the base emission for skin 1 with no minimum
        // saturation, and that material is also the model's default, so reapplying renderer infos
        // keeps it.
        Assert.Equal(SevenSkins.Map(glow, 1, 0f), shown);
        Assert.Same(parts.renderers[0].sharedMaterial, parts.model.baseRendererInfos[0].defaultMaterial);
        var source = (Texture2D)parts.baseMaterials[0].mainTexture;
        var texture = (Texture2D)parts.renderers[0].sharedMaterial.mainTexture;
        Assert.NotSame(source, texture);
        // The texture is a copy in which every pixel is Map of the matching source pixel.
        Assert.Equal(source.GetPixels().Select(c => SevenSkins.Map(c, 1, 0f)), texture.GetPixels());
        Assert.Equal(Game.Hue(SevenSkins.Map(Orange, 1, 0f)), Game.Hue(texture.GetPixels()[0]), 3);
        Assert.NotSame(parts.baseMaterials[0].GetTexture("_EmTex"), parts.renderers[0].sharedMaterial.GetTexture("_EmTex"));

        Input.Hold(KeyCode.Mouse0);
        Engine.Seconds(0.1f);
        Input.Release(KeyCode.Mouse0);
        // The first shot's tracer gets the same mapped hue as the textures.
        var tracer = Object.FindObjectsOfType<LineRenderer>().First(l => l.name.StartsWith("SevenBarrelTracer"));
        Assert.Equal(Game.Hue(SevenSkins.Map(Orange, 1, 0f)), Game.Hue(tracer.startColor), 3);

        // Effects poll the skin after the body is gone.
        Object.Destroy(body.gameObject);
        Engine.Frame();
        // Once the body is destroyed SkinOf reports 0, a new skin-0 body shows the source texture
        // itself, and no errors are logged.
        Assert.Equal(0, SevenSkins.SkinOf(body));
        Assert.Same(source, Parts(Game.PlaySeven(0)).renderers[0].sharedMaterial.mainTexture);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void MapKeepsBaseSkinAlphaAndIsIdempotentWithMinimumSaturation()
    {
        // Skin 0 returns the colour unchanged even with a minimum saturation given.
        Assert.Equal(Orange, SevenSkins.Map(Orange, 0, 0.55f));
        var mapped = SevenSkins.Map(Orange, 1, 0f);
        Assert.NotEqual(Orange, mapped);
        Assert.Equal(0.4f, mapped.a);
        // Mapping keeps alpha, and mapping an already mapped colour returns it unchanged.
        Assert.Equal(mapped, SevenSkins.Map(mapped, 1, 0f));

        var grey = new Color(0.5f, 0.5f, 0.5f, 1f);
        // Grey has no saturation: with a minimum of 0 it stays grey; with 0.55 it is raised to
        // saturation 0.55 and keeps its value of 0.5.
        Assert.Equal(grey, SevenSkins.Map(grey, 1, 0f));
        var tinted = SevenSkins.Map(grey, 1, 0.55f);
        Color.RGBToHSV(tinted, out _, out float s, out float v);
        Assert.Equal(0.55f, s, 4);
        Assert.Equal(0.5f, v, 4);
        Assert.Equal(tinted, SevenSkins.Map(tinted, 1, 0.55f));
    }

    [Fact]
    public void MapMaterialCachesOneMarkedCopyPerSkinAndSaturation()
    {
        var effect = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap"));
        effect.SetColor("_TintColor", Orange);
        // Skin 0 returns the same material; skin 1 returns one cached copy per skin and
        // saturation, recolours only the copy and records its instance ID in fxMaterialsSet.
        Assert.Same(effect, SevenSkins.MapMaterial(effect, 0, 0f));
        var copy = SevenSkins.MapMaterial(effect, 1, 0f);
        Assert.NotSame(effect, copy);
        Assert.Same(copy, SevenSkins.MapMaterial(effect, 1, 0f));
        Assert.Equal(SevenSkins.Map(Orange, 1, 0f), copy.GetColor("_TintColor"));
        Assert.Equal(Orange, effect.GetColor("_TintColor"));
        Assert.Contains(copy.GetInstanceID(), SevenSkins.fxMaterialsSet);
        Assert.NotSame(copy, SevenSkins.MapMaterial(effect, 1, 0.55f));
    }

    [Fact]
    public void SkinsModuleReapplyingASkinKeepsTheRecolour()
    {
        const string guid = "com.bepis.r2api.skins", id = "test.skinscompat";
        // An empty PluginInfo under the skins GUID is enough for Install to treat the module as
        // loaded.
        Chainloader.PluginInfos[guid] = new PluginInfo();
        try
        {
            SkinsCompat.Install(id);
            var body = Game.PlaySeven(1);
            var parts = Parts(body);
            var recoloured = parts.renderers[0].sharedMaterial;
            // Reapplying skin 0 through ModelSkinController must leave the recoloured material in
            // place.
            body.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(0);
            Assert.Same(recoloured, parts.renderers[0].sharedMaterial);
        }
        finally { Chainloader.PluginInfos.Remove(guid); new Harmony(id).UnpatchSelf(); }
    }
}
