using System;
using System.Collections.Generic;
using RoR2;
using RoR2.ConVar;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Events;

namespace GalbeZa
{
    /// <summary>
    /// One Deadlock-flavored playable hero: its body prefab and its Deadlock portrait strips.
    /// The rects are the face areas inside the strips, in normalized coordinates.
    /// </summary>
    internal sealed class DeadlockHero
    {
        internal string bodyName;  // body prefab name; a body matches by this name prefix
        internal string card;      // resting portrait strip
        internal string critical;  // low-health portrait strip
        internal string gloat;     // gloat portrait strip
        internal string dead;      // downed portrait strip
        internal string badge;     // badge overlay
        /// <summary>
        /// Unity Rect values as x, y, width, height, each a fraction of the strip size.
        /// </summary>
        internal Rect cardFace = new Rect(0.23214285714285715f, 0.19736842105263158f,
                                          0.6071428571428571f, 0.4473684210526316f);
        internal Rect gloatFace = new Rect(0.2857142857142857f, 0.3157894736842105f,
                                           0.6071428571428571f, 0.4473684210526316f);

        /// <summary>Whether the hero uses the Deadlock health bar.</summary>
        internal bool DeadlockHealthHud = true;
        /// <summary>Whether Auto Sprint applies to this hero.</summary>
        internal bool autoSprint = true;
        /// <summary>Optional hero-specific check for an extra active state.</summary>
        internal Func<CharacterBody, bool> extraOnFire;
    }

    /// <summary>Registry of Deadlock heroes, looked up by body name prefix.</summary>
    internal static class DeadlockHeroes
    {
        /// <summary>
        /// Order matters. Get returns the first hero whose prefix matches, so a shorter prefix
        /// registered earlier hides longer ones.
        /// </summary>
        private static readonly List<DeadlockHero> heroes = new List<DeadlockHero>();

        internal static void Register(DeadlockHero hero)
        {
            // An empty prefix would match every body, so heroes without a name are dropped.
            // Duplicates are not checked.
            if (hero != null && !string.IsNullOrEmpty(hero.bodyName))
            {
                heroes.Add(hero);
            }
        }

        /// <summary>Seven's Deadlock entry.</summary>
        internal static void RegisterBuiltIn()
        {
            Register(new DeadlockHero
            {
                bodyName = "BrilavikSevenBody",
                DeadlockHealthHud = true,
                card = "portrait_card",
                critical = "portrait_card_critical",
                gloat = "portrait_card_gloat",
                dead = "portrait_card_dead",
                badge = "badge_gigawatt",
                extraOnFire = delegate (CharacterBody b) { return SevenSurgeBuffs.IsActive(b); }
            });
        }

        internal static DeadlockHero Get(string bodyName)
        {
            if (string.IsNullOrEmpty(bodyName))
            {
                return null;
            }
            for (int i = 0; i < heroes.Count; i++)
            {
                // Ordinal and case-sensitive. The prefix match lets instance names like
                // "BrilavikSevenBody(Clone)" resolve.
                if (bodyName.StartsWith(heroes[i].bodyName, StringComparison.Ordinal))
                {
                    return heroes[i];
                }
            }
            return null;
        }

        internal static DeadlockHero Get(CharacterBody body)
        {
            // Unity's bool conversion also treats a destroyed body as absent.
            return body ? Get(body.name) : null;
        }

        internal static DeadlockHero Get(CharacterMaster master)
        {
            if (!master)
            {
                return null;
            }
            CharacterBody body = master.GetBody();
            if (body)
            {
                return Get(body.name);
            }
            // Between bodies (respawn delay) the prefab still names the hero.
            return master.bodyPrefab ? Get(master.bodyPrefab.name) : null;
        }

        /// <summary>Enabled spec for the client HUD takeover (null leaves the bar as it is).</summary>
        internal static DeadlockHero HudHero(string bodyName)
        {
            DeadlockHero spec = Get(bodyName);
            // Null when no hero matches or the hero has the Deadlock health bar turned off.
            return spec != null && spec.DeadlockHealthHud ? spec : null;
        }
    }
}
