/*
 * Replaces a character model's look with a rig and meshes built from loaded node and part data,
 * then builds a matching skin. Attach rebuilds the node hierarchy under a new child object, gives
 * each part a renderer and its own material, swaps these into the CharacterModel's renderer list,
 * hides the model's original renderers, and attaches the skin-swapping, animation and item-display
 * helpers. Skin copies its rendererInfos from the CharacterModel, so it must run after Attach has
 * replaced them. SkinDef fields that exist only in some game builds are set through reflection and
 * skipped when absent.
 */
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace GalbeZa
{
    internal static class SevenAppearance
    {
        internal static GameObject Attach(GameObject model, CharacterBody owner = null)
        {
            GalbeZaelData data = GalbeZaelData.Load();
            CharacterModel characterModel = model.GetComponent<CharacterModel>();
            CharacterModel.RendererInfo[] baseRenderers = characterModel ? characterModel.baseRendererInfos : Array.Empty<CharacterModel.RendererInfo>();
            // Gathered before the new visual exists, so it holds only the model's original
            // renderers, including inactive ones; all of them are disabled further down.
            Renderer[] hiddenRenderers = model.GetComponentsInChildren<Renderer>(true);

            GameObject visual = new GameObject("SevenVisual");
            visual.transform.SetParent(model.transform, false);
            visual.transform.localScale = Vector3.one * 0.8f;
            visual.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            // Every transform is created before any parenting, so a node may name a parent at any
            // index, even a later one.
            Transform[] nodes = new Transform[data.nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
                nodes[i] = new GameObject(data.nodes[i].name).transform;
            for (int i = 0; i < nodes.Length; i++)
            {
                GalbeZaelData.Node node = data.nodes[i];
                // A negative parent index marks a root node, which hangs directly off the visual
                // object.
                nodes[i].SetParent(node.parent < 0 ? visual.transform : nodes[node.parent], false);
                nodes[i].localPosition = node.pos;
                nodes[i].localRotation = node.rot;
                nodes[i].localScale = node.scale;
            }

            List<CharacterModel.RendererInfo> renderers = new List<CharacterModel.RendererInfo>();
            foreach (GalbeZaelData.Part part in data.parts)
            {
                GameObject partObject = new GameObject("Seven_" + part.name);
                partObject.transform.SetParent(visual.transform, false);
                Renderer renderer;
                if (part.name.StartsWith("headgear_"))
                {
                    // headNode indexes data.nodes, while boneIndex is that node's position within
                    // this part's bone list; bindposes is indexed by the latter.
                    int headNode = Array.FindIndex(data.nodes, x => x.name == "head");
                    int boneIndex = Array.IndexOf(part.bones, headNode);
                    if (boneIndex < 0) throw new System.IO.InvalidDataException("Seven headgear has no head binding");
                    // The mesh is copied so that rewriting its vertices leaves part.mesh unchanged
                    // for other users.
                    Mesh mesh = UnityEngine.Object.Instantiate(part.mesh);
                    mesh.name = "SevenRigidHat";
                    Matrix4x4 bindPose = part.mesh.bindposes[boneIndex];
                    Vector3[] vertices = mesh.vertices;
                    Vector3[] normals = mesh.normals;
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        // The head bind pose moves each vertex from mesh space into the head
                        // bone's local space, so the mesh follows the head when parented to it
                        // without skinning.
                        vertices[i] = bindPose.MultiplyPoint3x4(vertices[i]);
                        // Normals go through MultiplyVector and are renormalised, since any scale
                        // in the bind pose changes their length.
                        normals[i] = bindPose.MultiplyVector(normals[i]).normalized;
                    }
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    // Vertices have moved, so the stored bounds would otherwise be stale.
                    mesh.RecalculateBounds();
                    partObject.transform.SetParent(nodes[headNode], false);
                    partObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    renderer = partObject.AddComponent<MeshRenderer>();
                }
                else
                {
                    SkinnedMeshRenderer skinned = partObject.AddComponent<SkinnedMeshRenderer>();
                    skinned.sharedMesh = part.mesh;
                    // part.bones holds indices into nodes, which map straight to the rebuilt
                    // transforms.
                    skinned.bones = part.bones.Select(x => nodes[x]).ToArray();
                    skinned.rootBone = nodes[0];
                    // Fixed bounds are set instead of computed ones: a 5-unit cube centred 1.3
                    // units up in root-bone space.
                    skinned.localBounds = new Bounds(new Vector3(0f, 1.3f, 0f), Vector3.one * 5f);
                    renderer = skinned;
                }
                // Each part gets its own material instance, so per-part texture and emission
                // settings don't leak between parts.
                Material material = new Material(LegacyResourcesAPI.Load<Shader>("Shaders/Deferred/HGStandard"));
                material.name = "Seven_" + part.name;
                // Cull mode Off together with the NOCULL keyword draws both faces of every
                // triangle.
                material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                material.EnableKeyword("NOCULL");
                material.EnableKeyword("DITHER");
                Texture2D color = SevenAssets.Texture(part.color);
                // With no colour texture found, the shader's default main texture stays.
                if (color) material.mainTexture = color;
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                Texture2D emission = SevenAssets.Texture(part.emission);
                // Emission is turned on only when a texture exists and the shader exposes _EmTex;
                // in every other case _EmPower is zeroed where present.
                if (emission && material.HasProperty("_EmTex"))
                {
                    material.SetTexture("_EmTex", emission);
                    material.SetColor("_EmColor", new Color(1f, 0.5f, 0.08f));
                    material.SetFloat("_EmPower", 0.65f);
                }
                else if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
                renderer.sharedMaterial = material;
                renderers.Add(new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = material,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false
                });
            }
            // This replaces rather than extends the list, so the original renderers leave the
            // CharacterModel entirely.
            if (characterModel) characterModel.baseRendererInfos = renderers.ToArray();

            SevenSkinModel skin = visual.AddComponent<SevenSkinModel>();
            skin.model = characterModel;
            // These arrays run parallel to data.parts, because exactly one renderer was added per
            // part, in order.
            skin.renderers = renderers.Select(x => x.renderer).ToArray();
            skin.baseMaterials = renderers.Select(x => x.defaultMaterial).ToArray();
            skin.colorNames = data.parts.Select(x => x.color).ToArray();
            skin.emissionNames = data.parts.Select(x => x.emission).ToArray();
            foreach (Renderer r in hiddenRenderers) r.enabled = false;
            GalbeZaelAnimator animator = visual.AddComponent<GalbeZaelAnimator>();
            animator.nodes = nodes;
            animator.hiddenRenderers = hiddenRenderers;
            animator.ownerBody = owner;
            // The muzzle exists only if a node named weapon_hand_R is present; otherwise it stays
            // unset and no ChildLocator entry is added.
            animator.barrelBase = nodes.FirstOrDefault(x => x.name == "weapon_hand_R");
            if (animator.barrelBase)
            {
                animator.muzzle = new GameObject("SevenBarrelTip").transform;
                animator.muzzle.SetParent(animator.barrelBase, false);
                animator.muzzle.localPosition = new Vector3(0f, 0.21316f, -1.49200f);
            }
            ChildLocator childLocator = model.GetComponent<ChildLocator>();
            if (childLocator && animator.muzzle) childLocator.AddChild("SevenMuzzle", animator.muzzle);
            // Item displays are bound to the rebuilt nodes rather than the original skeleton.
            SevenItemDisplays.Attach(model, nodes);
            return visual;
        }

        internal static SkinDef Skin(GameObject model)
        {
            ModelSkinController controller = model.GetComponent<ModelSkinController>();
            // The model's first existing skin serves as a template when present; otherwise a blank
            // SkinDef is created.
            SkinDef baseSkin = controller && controller.skins.Length > 0 ? controller.skins[0] : null;
            SkinDef skin = baseSkin ? UnityEngine.Object.Instantiate(baseSkin) : ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "SevenDefaultSkin";
            skin.nameToken = "BRILAVIK_SEVEN_SKIN";
            // The unlock requirement, base skins and every replacement list are cleared, so the
            // copy keeps nothing from the template but what is reassigned here.
            skin.unlockableDef = null;
            skin.unlockableName = "";
            skin.baseSkins = Array.Empty<SkinDef>();
            skin.rootObject = model;
            skin.rendererInfos = model.GetComponent<CharacterModel>().baseRendererInfos;
            skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>();
            skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
            skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
            skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
            // Looked up by reflection because the field may be absent; when found, an instance of
            // its type is created, every public array field is emptied, and rendererInfos is
            // copied over.
            FieldInfo paramsField = typeof(SkinDef).GetField("skinDefParams");
            if (paramsField != null)
            {
                ScriptableObject parameters = ScriptableObject.CreateInstance(paramsField.FieldType);
                foreach (FieldInfo f in paramsField.FieldType.GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (f.FieldType.IsArray)
                        f.SetValue(parameters, Array.CreateInstance(f.FieldType.GetElementType(), 0));
                }
                paramsField.FieldType.GetField("rendererInfos").SetValue(parameters, skin.rendererInfos);
                paramsField.SetValue(skin, parameters);
                foreach (string name in new[] { "skinDefParamsAddress", "optimizedSkinDefParamsAddress" })
                {
                    FieldInfo assetField = typeof(SkinDef).GetField(name);
                    // Any address field that exists gets a fresh instance built from an empty
                    // string argument.
                    if (assetField != null) assetField.SetValue(skin, Activator.CreateInstance(assetField.FieldType, ""));
                }
                // Cached optimized and runtime skin data are nulled, so no precomputed state
                // carries over from the cloned template.
                typeof(SkinDef).GetField("optimizedSkinDefParams")?.SetValue(skin, null);
            }
            typeof(SkinDef).GetField("_runtimeSkin", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(skin, null);
            // The controller's list becomes this single skin, dropping the template and any other
            // skins.
            if (controller) controller.skins = new[] { skin };
            return skin;
        }
    }
}
