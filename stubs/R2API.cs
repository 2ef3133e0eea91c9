// Stand-in for R2API (PrefabAPI, LanguageAPI, network compatibility attribute, and the module plug-ins): only what this plug-in calls, in plain form.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";
        static GameObject holder;

        /// <summary>A copy under a hidden inactive holder, so nothing on it wakes, named exactly <paramref name="nameToSet"/>.
        /// There is no network here to register it with.</summary>
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!holder)
            {
                holder = new GameObject("PrefabAPI Holder");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            var clone = UnityEngine.Object.Instantiate(g, holder.transform);
            clone.name = nameToSet;
            return clone;
        }
    }

    public static class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        /// <summary>Added texts by token, for every language; RoR2.Language consults it.</summary>
        internal static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        public static void Add(string key, string value) => tokens[key] = value;
    }

    [BepInPlugin(PrefabAPI.PluginGUID, "R2API.Prefab", "1.0.0")] public sealed class PrefabPlugin : BaseUnityPlugin { }
    [BepInPlugin(LanguageAPI.PluginGUID, "R2API.Language", "1.0.0")] public sealed class LanguagePlugin : BaseUnityPlugin { }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { }
    }
}
