using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GalbeZa
{
    /// <summary>The key that opens and closes the Curiosity Shop window.</summary>
    internal static class ShopKey
    {
        private static ConfigEntry<KeyCode> entry;

        /// <summary>
        /// Read from the entry on every call, so a key changed in the config takes effect at once.
        /// B before Bind, the key the Souls item's text names.
        /// </summary>
        internal static KeyCode Current => entry != null ? entry.Value : KeyCode.B;

        internal static void Bind(ConfigFile config)
        {
            entry = config.Bind("Curiosity Shop", "ShopKey", KeyCode.B,
                "Key that opens and closes the Curiosity Shop window (a Unity KeyCode name, e.g. B, F, Alpha5).");
        }

        /// <summary>
        /// Unity runs the words of a key's name together and calls the top-row digits Alpha1 and so
        /// on; the hint reads as the keycap does: "B", "5", "Left Shift", "Mouse 2".
        /// </summary>
        internal static string Label(KeyCode key)
        {
            string name = key.ToString();
            if (name.StartsWith("Alpha")) name = name.Substring(5);
            return Regex.Replace(name, "(?<=[a-z])(?=[A-Z0-9])", " ");
        }

        /// <summary>
        /// Patches nothing: the key is polled with Input in DeadlockStoreUI.Tick and the game binds
        /// nothing to B, so no game method stands between the key and the window. The id is the
        /// shop key's own, kept apart from the other installers' ids.
        /// </summary>
        internal static void Install(Harmony harmony) { }
    }
}
