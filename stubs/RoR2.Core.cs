// Stand-in for the game's shared RoR2 types (indices, damage types, teams, language, assets, utilities): only what this plug-in calls, in plain form.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Count = 5 }
    public enum ItemIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum SurvivorIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum EffectIndex { Invalid = -1 }
    public enum ItemTier { NoTier = 5 }
    public enum ItemTag
    {
        AIBlacklist = 7, WorldUnique = 9, BrotherBlacklist, CannotSteal, CannotCopy, CannotDuplicate,
        CommandArtifactBlacklist = 18, IgnoreForDropList, CannotTransform, AlchemyBlacklist, SacrificeBlacklist, RebirthBlacklist,
        DevotionBlacklist, ExtractorUnitBlacklist, CannotMagnify
    }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, SlowOnHit = 8, DoT = 2048, Shock5s = 16777216
    }
    [Flags] public enum DamageTypeExtended : uint { Generic = 0, Electrical = 8192 }
    [Flags] public enum DamageSource : uint { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Hazard = 32, DOT = 64 }
    public enum DamageColorIndex : byte { Default, Bleed = 2, WeakPoint = 4, Item }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo { damageType = type };
    }

    public enum ProcType { ChainLightning = 1 }
    public struct ProcChainMask
    {
        /// <summary>
        /// Empty here, so the mask never records a proc. In the game, AddProc sets the proc's bit,
        /// which HasProc then reports.
        /// </summary>
        public void AddProc(ProcType procType) { }
    }

    public struct TeamMask
    {
        public byte a;
        public bool HasTeam(TeamIndex team) => team >= 0 && (a & 1 << (int)team) != 0;
        public void AddTeam(TeamIndex team) { if (team >= 0) a |= (byte)(1 << (int)team); }
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var m = new TeamMask();
            for (var t = TeamIndex.Neutral; t < TeamIndex.Count; t++) if (t != team) m.AddTeam(t);
            return m;
        }
    }

    public enum AttackerFiltering { AlwaysHit = 1, NeverHitSelf, AlwaysHitSelf }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex ragdoll = new LayerIndex { intVal = 8 };
        public static class CommonMasks { public static readonly LayerMask bullet = 1 << 11 | 1 << 12; }
    }

    public static class Util
    {
        static readonly System.Random random = new System.Random(7);
        /// <summary>True with the given percent chance; the master's luck is not modelled.</summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster = null)
            => percentChance > 0f && (percentChance >= 100f || random.NextDouble() * 100.0 < percentChance);
        /// <summary>Rays hit world geometry only, and there is none: nothing is hit.</summary>
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Physics.Raycast(ray, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static string GetBestMasterName(CharacterMaster master)
        {
            if (!master) return "";
            var user = master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
            if (user) return user.userName;
            var body = master.GetBody();
            return body ? Language.GetString(body.baseNameToken) : master.name;
        }
    }

    /// <summary>Tokens added by mods win over the game's own English strings; an unknown token reads as itself.</summary>
    public static class Language
    {
        internal static readonly Dictionary<string, string> english = new Dictionary<string, string>();
        public static string GetString(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            if (R2API.LanguageAPI.tokens.TryGetValue(token, out var text)) return text;
            return english.TryGetValue(token, out text) ? text : token;
        }
    }

    /// <summary>The game's resource folders: assets registered by path when the game builds its base content.</summary>
    public static class LegacyResourcesAPI
    {
        internal static readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            GameContent.EnsureBuilt();
            return assets.TryGetValue(path, out var asset) ? asset as T : null;
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public Vector3 start;
    }

    public class EffectComponent : MonoBehaviour
    {
        public float duration = 1f;
        void Start() { Destroy(gameObject, duration); }
    }

    public static class EffectManager
    {
        /// <summary>Puts a copy of the effect at the data's origin, scaled; it removes itself after its duration.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            // The transmit argument is ignored, so the effect exists only on this machine. In the
            // game, EffectManager also sends the effect to clients when it is called on the server
            // with transmit true.
            var effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            effect.transform.localScale = Vector3.one * effectData.scale;
            if (!effect.GetComponent<EffectComponent>()) UnityEngine.Object.Destroy(effect, 1f);
        }
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit) => SpawnEffect(EffectCatalog.GetEffectPrefab(effectIndex), effectData, transmit);
    }

    public static class EffectCatalog
    {
        internal static readonly List<GameObject> effects = new List<GameObject>();
        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            int i = effects.IndexOf(prefab);
            return i < 0 ? EffectIndex.Invalid : (EffectIndex)i;
        }
        public static GameObject GetEffectPrefab(EffectIndex index) => index >= 0 && (int)index < effects.Count ? effects[(int)index] : null;
    }
}
