/*
 * Load is a coroutine that fetches the Commando bullet material through Addressables and derives
 * the tracer, gas and electric materials from it. Until it finishes, or if the load fails, all
 * three getters return null, and Effect cannot build anything without the tracer. Create clones a
 * source material and rewrites its keywords and shader properties for an additive look. It touches
 * each property only where the shader has it. Effect layers a caller's tint and boost onto a clone
 * of the tracer.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace GalbeZa
{
    /// Additive gun effect materials built from the game's own Commando bullet
    /// material.
    internal static class SevenGunMaterials
    {
        static Material gas;
        static Material electric;
        static Material tracer;

        internal static Material Gas => gas;
        internal static Material Electric => electric;
        internal static Material Tracer => tracer;

        internal static Material Effect(string texture, Color color, float boost)
        {
            Material material = Create(tracer, texture);
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_Boost")) material.SetFloat("_Boost", boost);
            return material;
        }

        internal static IEnumerator Load()
        {
            AsyncOperationHandle<Material> handle =
                Addressables.LoadAssetAsync<Material>("RoR2/Base/Commando/matCommandoBaseBullet.mat");
            // Waits until the asynchronous load completes before reading Result.
            yield return handle;
            Material native = handle.Result;
            // On failure none of the three fields are assigned.
            if (!native)
            {
                SevenAssets.Log.LogError("Seven gun material failed to load; native shot effects will remain available.");
                yield break;
            }
            tracer = Create(native, null);
            gas = Create(native, "muzzle_gas.png");
            electric = Create(native, "muzzle_electric.png");
            SevenAssets.Log.LogInfo("Seven gun materials loaded from native Commando material; shader=" +
                native.shader.name);
        }

        static Material Create(Material source, string texture)
        {
            Material material = new Material(source);
            material.name = "SevenGun_" + (texture ?? "Tracer");
            // Each keyword here is turned off, and its matching toggle property below is set to 0,
            // so the shader variant and its properties agree.
            foreach (string keyword in new[] { "FRESNEL", "USE_CLOUDS", "FADECLOSE", "SOFTPARTICLES_ON" })
                material.DisableKeyword(keyword);
            foreach (string keyword in new[] { "DISABLEREMAP", "VERTEXCOLOR", "VERTEXALPHA" })
                material.EnableKeyword(keyword);
            // _ZWrite 0 keeps the effect out of the depth buffer, so it does not hide transparent
            // things drawn after it.
            foreach (string property in new[] { "_FresnelOn", "_CloudsOn", "_FadeCloseOn", "_ZWrite", "_AlphaBias", "_Cutoff" })
                if (material.HasProperty(property)) material.SetFloat(property, 0f);
            foreach (string property in new[] { "_DisableRemapOn", "_VertexColorOn", "_VertexAlphaOn", "_AlphaBoost", "_ExternalAlpha", "_Fade" })
                if (material.HasProperty(property)) material.SetFloat(property, 1f);
            /// One/One blending: the effect only ever adds light.
            if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", 1);
            if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", 1);
            if (material.HasProperty("_Boost")) material.SetFloat("_Boost", 3f);
            // Queue 3000 draws the effect with transparent geometry, after opaque objects.
            material.renderQueue = 3000;
            // With no texture, the material uses plain white, so only the colours tint the tracer.
            material.mainTexture = texture != null ? SevenAssets.Texture(texture) : Texture2D.whiteTexture;
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", Color.white);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 2f);
            if (material.HasProperty("_EmissivePower")) material.SetFloat("_EmissivePower", 2f);
            return material;
        }
    }
}
