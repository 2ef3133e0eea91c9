/*
 * Builds sphere materials from a copy of the default SpriteRenderer material. The copy is taken
 * once from a throwaway GameObject and cached in source. Each Create call returns a new clone with
 * its own texture and tint, placed in render queue 3000.
 */
using UnityEngine;

namespace GalbeZa
{
    /// Materials for the sphere, copied from the default sprite material.
    internal static class SevenBallMaterials
    {
        static Material source;

        internal static Material Create(string texture, Color tint)
        {
            if (!source)
            {
                GameObject holder = new GameObject("SevenSpriteMaterialSource");
                // The holder is inactive, so its SpriteRenderer never draws before the holder is
                // destroyed.
                holder.SetActive(false);
                source = new Material(holder.AddComponent<SpriteRenderer>().sharedMaterial);
                Object.Destroy(holder);
                SevenAssets.Log.LogInfo("Seven sphere uses explicit premultiplied transparency; shader=" +
                    source.shader.name);
            }
            Material material = new Material(source);
            material.name = "SevenBall_" + (texture ?? "AmberSurface");
            material.renderQueue = 3000;
            material.mainTexture = texture == null ? Texture2D.whiteTexture : SevenAssets.Texture(texture);
            material.SetColor("_Color", tint);
            return material;
        }
    }
}
