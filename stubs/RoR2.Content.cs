// Stand-in for the game's content: content packs and their providers, the catalogs, defs, and the base content (Commando, a Lemurian, effects, buffs) that this plug-in clones or fights; only what it calls, in plain form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; private set; } = "";
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>(), masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray()); dest.masterPrefabs.Add(src.masterPrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray()); dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray()); dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.itemDefs.Add(src.itemDefs.ToArray()); dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
        }
    }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }
    /// <summary>
    /// ReportProgress does nothing in this stub, whereas the game passes the value on to the
    /// progress shown while content loads.
    /// </summary>
    public class ProgressArgs { public void ReportProgress(float value) { } }
    public class LoadStaticContentAsyncArgs : ProgressArgs { }
    public class GetContentPackAsyncArgs : ProgressArgs { public ContentPack output = new ContentPack(); }
    public class FinalizeAsyncArgs : ProgressArgs { }

    /// <summary>Collects the providers, runs their three steps in order, and fills the catalogs from the base content and every pack.</summary>
    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        public static bool loaded { get; private set; }
        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack>();

        public static IEnumerator LoadContent()
        {
            GameContent.EnsureBuilt();
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var p in providers) yield return p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs());
            var packs = new List<ContentPack> { GameContent.pack };
            foreach (var p in providers)
            {
                var args = new GetContentPackAsyncArgs();
                yield return p.GenerateContentPackAsync(args);
                packs.Add(args.output);
            }
            foreach (var p in providers) yield return p.FinalizeAsync(new FinalizeAsyncArgs());
            allLoadedContentPacks.Clear(); allLoadedContentPacks.AddRange(packs);
            Catalogs.Build(packs);
            loaded = true;
        }
    }
}

namespace RoR2
{
    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden, ignoreGrowthNectar;
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
    }

    public class ItemDef : ScriptableObject
    {
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public ItemTier tier;
        public bool hidden, canRemove = true;
        public ItemTag[] tags = new ItemTag[0];
        public Sprite pickupIconSprite;
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
        public Color primaryColor;
        public UnlockableDef unlockableDef;
        public SurvivorIndex survivorIndex { get; internal set; } = SurvivorIndex.None;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef Slow50, Cripple, BeetleJuice, CloakSpeed, HiddenInvincibility, Immune, Shocked, Bleeding;
        }
    }

    public static class BodyCatalog
    {
        internal static GameObject[] bodies = new GameObject[0];
        public static string GetBodyName(BodyIndex bodyIndex) => bodyIndex >= 0 && (int)bodyIndex < bodies.Length ? bodies[(int)bodyIndex].name : null;
        public static GameObject GetBodyPrefab(BodyIndex bodyIndex) => bodyIndex >= 0 && (int)bodyIndex < bodies.Length ? bodies[(int)bodyIndex] : null;
        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(bodies, b => b.name == bodyName);
        public static GameObject FindBodyPrefab(string bodyName) => bodies.FirstOrDefault(b => b.name == bodyName);
    }

    public static class MasterCatalog
    {
        internal static GameObject[] masters = new GameObject[0];
        public static GameObject FindMasterPrefab(string name) => masters.FirstOrDefault(m => m.name == name);
    }

    public static class SurvivorCatalog
    {
        internal static SurvivorDef[] survivors = new SurvivorDef[0];
        public static SurvivorDef defaultSurvivor { get; internal set; }
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivors;
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => survivors.OrderBy(s => s.desiredSortPosition);
        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex) => survivorIndex >= 0 && (int)survivorIndex < survivors.Length ? survivors[(int)survivorIndex] : null;
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => survivors.FirstOrDefault(s => s.bodyPrefab == body);
        /// <summary>A survivor without an unlockable is unlocked.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool SurvivorIsUnlockedOnThisClient(SurvivorIndex survivorIndex)
        {
            var def = GetSurvivorDef(survivorIndex);
            // Having any unlockableDef makes a survivor count as locked, whether it was earned or
            // not; the game instead checks whether a local user's profile holds that unlockable.
            return def && !def.unlockableDef;
        }
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] items = new ItemDef[0];
        public static int itemCount => items.Length;
        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < items.Length ? items[(int)itemIndex] : null;
        public static ItemIndex FindItemIndex(string name) => (ItemIndex)Array.FindIndex(items, i => i.name == name);
    }

    public static class BuffCatalog
    {
        internal static BuffDef[] buffs = new BuffDef[0];
        public static int buffCount => buffs.Length;
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffs.Length ? buffs[(int)buffIndex] : null;
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => value < 0 ? "None" : "ItemIndex." + ItemCatalog.GetItemDef((ItemIndex)value)?.name;
    }

    /// <summary>One pickup per item, in item order.</summary>
    public static class PickupCatalog
    {
        /// <summary>
        /// A pickup index here is just the item index, so item 3 gives pickup 3 and an index
        /// outside the catalog gives none; the game's pickup catalog also holds equipment and other
        /// pickups, so its pickup and item indices differ.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < ItemCatalog.itemCount ? new PickupIndex((int)itemIndex) : PickupIndex.none;
    }

    static class Catalogs
    {
        internal static void Build(List<ContentManagement.ContentPack> packs)
        {
            BodyCatalog.bodies = packs.SelectMany(p => p.bodyPrefabs).ToArray();
            for (int i = 0; i < BodyCatalog.bodies.Length; i++) BodyCatalog.bodies[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
            MasterCatalog.masters = packs.SelectMany(p => p.masterPrefabs).ToArray();
            BuffCatalog.buffs = packs.SelectMany(p => p.buffDefs).ToArray();
            for (int i = 0; i < BuffCatalog.buffs.Length; i++) BuffCatalog.buffs[i].buffIndex = (BuffIndex)i;
            ItemCatalog.items = packs.SelectMany(p => p.itemDefs).OrderBy(i => i.name, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < ItemCatalog.items.Length; i++) ItemCatalog.items[i].itemIndex = (ItemIndex)i;
            SurvivorCatalog.survivors = packs.SelectMany(p => p.survivorDefs).ToArray();
            for (int i = 0; i < SurvivorCatalog.survivors.Length; i++) SurvivorCatalog.survivors[i].survivorIndex = (SurvivorIndex)i;
            SurvivorCatalog.defaultSurvivor = SurvivorCatalog.survivors.FirstOrDefault(s => s.cachedName == "Commando");
        }
    }

    /// <summary>The base game's own content, built once: the prefabs, defs and assets this plug-in loads by path or fights.</summary>
    public static class GameContent
    {
        internal static ContentManagement.ContentPack pack;
        static GameObject holder;

        internal static void EnsureBuilt()
        {
            if (pack != null) return;
            pack = new ContentManagement.ContentPack();
            holder = GameObject.Asset("GameContent");
            var buffs = RoR2Content.Buffs.Slow50 = Buff("bdSlow50", false, true);
            RoR2Content.Buffs.Cripple = Buff("bdCripple", false, true);
            RoR2Content.Buffs.BeetleJuice = Buff("bdBeetleJuice", true, true);
            RoR2Content.Buffs.CloakSpeed = Buff("bdCloakSpeed", false, false);
            RoR2Content.Buffs.HiddenInvincibility = Buff("bdHiddenInvincibility", false, false);
            RoR2Content.Buffs.Immune = Buff("bdImmune", false, false);
            RoR2Content.Buffs.Shocked = Buff("bdShocked", false, true);
            RoR2Content.Buffs.Bleeding = Buff("bdBleeding", true, true);

            var shader = Shader.Find("Hopoo Games/Deferred/Standard");
            LegacyResourcesAPI.assets["Shaders/Deferred/HGStandard"] = shader;
            var bullet = new Material(shader) { name = "matCommandoBaseBullet" };
            UnityEngine.AddressableAssets.Addressables.assets["RoR2/Base/Commando/matCommandoBaseBullet.mat"] = bullet;
            foreach (var effect in new[] { "Prefabs/Effects/ImpactEffects/LightningStrikeImpact", "Prefabs/Effects/ImpactEffects/HitsparkCommando", "Prefabs/Effects/Tracers/TracerCommandoDefault" })
            {
                var go = Child(holder, effect.Substring(effect.LastIndexOf('/') + 1));
                go.AddComponent<EffectComponent>().duration = 0.5f;
                EffectCatalog.effects.Add(go);
                LegacyResourcesAPI.assets[effect] = go;
            }

            var commando = Body("CommandoBody", "COMMANDO_BODY_NAME", 110f, 33f, 7f, true);
            var lemurian = Body("LemurianBody", "LEMURIAN_BODY_NAME", 80f, 24f, 6f, false);
            // A fixed reward in this stub; in the game the combat director sets a spawned
            // monster's gold reward from its spawn cost and the run's difficulty.
            lemurian.GetComponent<DeathRewards>().goldReward = 15;
            LegacyResourcesAPI.assets["Prefabs/CharacterBodies/CommandoBody"] = commando;
            LegacyResourcesAPI.assets["Prefabs/CharacterBodies/LemurianBody"] = lemurian;
            pack.bodyPrefabs.Add(new[] { commando, lemurian });

            var playerMaster = Master("PlayerMaster", commando);
            playerMaster.AddComponent<PlayerCharacterMasterController>();
            var commandoMaster = Master("CommandoMonsterMaster", commando);
            var lemurianMaster = Master("LemurianMaster", lemurian);
            LegacyResourcesAPI.assets["Prefabs/CharacterMasters/CommandoMonsterMaster"] = commandoMaster;
            LegacyResourcesAPI.assets["Prefabs/CharacterMasters/LemurianMaster"] = lemurianMaster;
            LegacyResourcesAPI.assets["Prefabs/CharacterMasters/PlayerMaster"] = playerMaster;
            pack.masterPrefabs.Add(new[] { playerMaster, commandoMaster, lemurianMaster });

            var display = Child(holder, "CommandoDisplay");
            var displayModel = Model(display, "mdlCommando");
            displayModel.AddComponent<Animator>();
            displayModel.AddComponent<CharacterSelectSurvivorPreviewDisplayController>();
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.name = "Commando"; survivor.cachedName = "Commando"; survivor.bodyPrefab = commando; survivor.displayPrefab = display;
            survivor.displayNameToken = "COMMANDO_BODY_NAME"; survivor.desiredSortPosition = 1f;
            LegacyResourcesAPI.assets["SurvivorDefs/Commando"] = survivor;
            pack.survivorDefs.Add(new[] { survivor });

            Language.english["COMMANDO_BODY_NAME"] = "Commando";
            Language.english["LEMURIAN_BODY_NAME"] = "Lemurian";
            Language.english["TITLE_LOGBOOK"] = "Logbook";
        }

        static BuffDef Buff(string name, bool stack, bool debuff)
        {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name; b.canStack = stack; b.isDebuff = debuff;
            pack.buffDefs.Add(new[] { b });
            return b;
        }

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name, false);
            go.transform.AttachTo(parent.transform);
            return go;
        }

        static GameObject Model(GameObject parent, string name)
        {
            var model = Child(parent, name);
            var mesh = new Mesh { name = name + "Mesh", vertices = new[] { new Vector3(-0.4f, 0f, 0f), new Vector3(0.4f, 0f, 0f), new Vector3(0f, 1.8f, 0f) }, triangles = new[] { 0, 1, 2 } };
            var part = Child(model, name + "Mesh");
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            var material = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "mat" + name };
            renderer.sharedMaterial = material;
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material } };
            var locator = model.AddComponent<ChildLocator>();
            foreach (var (childName, y) in new[] { ("Base", 0f), ("Pelvis", 0.9f), ("Stomach", 1.1f), ("Chest", 1.35f), ("Head", 1.65f), ("HandL", 1f), ("HandR", 1f), ("MuzzleLeft", 1.3f), ("MuzzleRight", 1.3f), ("UpperArmL", 1.4f), ("UpperArmR", 1.4f), ("ThighL", 0.8f), ("ThighR", 0.8f) })
            {
                var anchor = Child(model, childName);
                anchor.transform.localPosition = new Vector3(childName.EndsWith("L") ? -0.25f : childName.EndsWith("R") || childName == "MuzzleRight" ? 0.25f : 0f, y, 0f);
                locator.AddChild(childName, anchor.transform);
            }
            var rules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            rules.name = "idrs" + name;
            rules.keyAssetRuleGroups = new[]
            {
                new ItemDisplayRuleSet.KeyAssetRuleGroup { displayRuleGroup = new DisplayRuleGroup { rules = new[] { new ItemDisplayRule { childName = "Head", localPos = new Vector3(0f, 0.3f, 0f) } } } },
                new ItemDisplayRuleSet.KeyAssetRuleGroup { displayRuleGroup = new DisplayRuleGroup { rules = new[] { new ItemDisplayRule { childName = "Chest" }, new ItemDisplayRule { childName = "HandR" } } } },
            };
            characterModel.itemDisplayRuleSet = rules;
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + name + "Default"; skin.rootObject = model; skin.rendererInfos = characterModel.baseRendererInfos;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return model;
        }

        static GameObject Body(string name, string token, float health, float levelHealth, float speed, bool player)
        {
            var body = Child(holder, name);
            var b = body.AddComponent<CharacterBody>();
            b.baseNameToken = token; b.baseMaxHealth = health; b.levelMaxHealth = levelHealth; b.baseMoveSpeed = speed;
            b.portraitIcon = new Texture2D(8, 8) { name = "tex" + name };
            body.AddComponent<TeamComponent>();
            body.AddComponent<HealthComponent>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<CharacterDirection>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<EquipmentSlot>();
            body.AddComponent<DeathRewards>();
            body.AddComponent<CharacterDeathBehavior>();
            var bodyMachine = body.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = body.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            var locator = body.AddComponent<SkillLocator>();
            // Every body built here, the Lemurian included, gets these same four slots with
            // cooldowns of 0, 3, 4 and 9 seconds, but the secondary and special only fire the
            // plain pistol and the utility just enters Idle, unlike the game's distinct Commando
            // skills and the Lemurian's own attacks.
            locator.primary = Slot(body, name, "Primary", typeof(FirePistol), "Weapon", 0f, false);
            locator.secondary = Slot(body, name, "Secondary", typeof(FirePistol), "Weapon", 3f, true);
            locator.utility = Slot(body, name, "Utility", typeof(Idle), "Body", 4f, true);
            locator.special = Slot(body, name, "Special", typeof(FirePistol), "Weapon", 9f, true);
            var modelBase = Child(body, "ModelBase");
            var model = Model(modelBase, "mdl" + name.Replace("Body", ""));
            model.GetComponent<CharacterModel>().body = b;
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            var hurtBoxObject = Child(model, "HurtBox");
            hurtBoxObject.transform.localPosition = Vector3.up;
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = body.GetComponent<HealthComponent>();
            var group = model.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { hurtBox }; hurtBox.hurtBoxGroup = group;
            b.mainHurtBox = hurtBox;
            b.coreTransform = hurtBoxObject.transform;
            return body;
        }

        static GenericSkill Slot(GameObject body, string bodyName, string slotName, Type state, string machine, float cooldown, bool press)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = def.skillName = bodyName + slotName;
            def.skillNameToken = bodyName.ToUpperInvariant() + "_" + slotName.ToUpperInvariant() + "_NAME";
            Language.english[def.skillNameToken] = slotName;
            def.activationState = new SerializableEntityStateType(state);
            def.activationStateMachineName = machine;
            def.baseRechargeInterval = cooldown;
            def.mustKeyPress = press;
            def.icon = Sprite.Create(new Texture2D(8, 8) { name = "tex" + def.name }, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = def.name + "Family";
            family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false) } };
            pack.skillDefs.Add(new[] { def });
            pack.skillFamilies.Add(new[] { family });
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = slotName;
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(slot, family);
            return slot;
        }

        static GameObject Master(string name, GameObject bodyPrefab)
        {
            var go = Child(holder, name);
            go.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            go.AddComponent<Inventory>();
            go.AddComponent<MinionOwnership>();
            return go;
        }
    }

    /// <summary>A plain shot: one bullet along the aim for the body's damage.</summary>
    public class FirePistol : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var ray = GetAimRay();
            new BulletAttack { owner = gameObject, origin = ray.origin, aimVector = ray.direction, damage = damageStat, isCrit = RollCrit(), radius = 0.3f,
                damageType = new DamageTypeCombo { damageSource = DamageSource.Primary } }.Fire();
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.2f) outer.SetNextStateToMain();
        }
    }

    public class CharacterSelectSurvivorPreviewDisplayController : MonoBehaviour { }
}
