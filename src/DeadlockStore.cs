/*
 * Runs a second-currency shop for characters whose body name is on an allow list: kills pay a
 * hidden souls item to the killer's master, and console commands trade souls for shop items, one
 * copy of each at most. CreateItems must be enumerated to build the ItemDefs, which sets Souls and
 * each entry's def; until then balances read as zero and kills pay nothing. Install hooks the kill
 * and damage events and gives one Harmony instance to the effect installers, while Tick keeps
 * trying to register the buy and sell commands until the console exists. Clients call RequestBuy
 * or RequestSell to submit those commands, and the server-side handlers re-check the sender's
 * body, ownership and balance before changing the inventory. The damage hook here applies Bullet
 * Lifesteal and Tesla Bullets to primary-skill hits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using R2API;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Networking;

namespace GalbeZa
{
    /// <summary>
    /// A tiered item list bought with a second currency earned from kills and
    /// spent at the Curiosity Shop (B).
    /// </summary>
    internal static class DeadlockStore
    {
        // ---- the list ----------------------------------------------------

        internal static readonly List<DeadlockItem> Items = new List<DeadlockItem>
        {
            new DeadlockItem { id = "headshot_booster", name = "Headshot Booster", category = DeadlockCategory.Weapon, tier = 1,
                summary = "Critical bullets hit harder.", description = "Your <style=cIsDamage>critical</style> gun hits deal <style=cIsDamage>+30% damage</style>." },
            new DeadlockItem { id = "rapid_rounds", name = "Rapid Rounds", category = DeadlockCategory.Weapon, tier = 1,
                summary = "Faster fire rate.", description = "<style=cIsDamage>+12% attack speed</style>." },
            new DeadlockItem { id = "hollow_point", name = "Hollow Point", category = DeadlockCategory.Weapon, tier = 2,
                summary = "More gun damage against healthy enemies.", description = "Gun hits deal <style=cIsDamage>+20% damage</style> to enemies above <style=cIsHealth>65% health</style>." },
            new DeadlockItem { id = "tesla_bullets", name = "Tesla Bullets", category = DeadlockCategory.Weapon, tier = 3,
                summary = "Bullets can arc lightning.", description = "Gun hits have a <style=cIsDamage>25%</style> chance to arc lightning for <style=cIsDamage>75% damage</style>, bouncing to <style=cIsDamage>2</style> more enemies. The lightning is <style=cIsUtility>electrical</style> and fills Power Surge." },

            new DeadlockItem { id = "extra_health", name = "Extra Health", category = DeadlockCategory.Vitality, tier = 1,
                summary = "More maximum health.", description = "<style=cIsHealing>+15% maximum health</style>." },
            new DeadlockItem { id = "extra_regen", name = "Extra Regen", category = DeadlockCategory.Vitality, tier = 1,
                summary = "Constant health regeneration.", description = "<style=cIsHealing>+1 health regeneration</style> per second (+0.2 per level)." },
            new DeadlockItem { id = "sprint_boots", name = "Sprint Boots", category = DeadlockCategory.Vitality, tier = 1,
                summary = "Move faster.", description = "<style=cIsUtility>+15% movement speed</style>." },
            new DeadlockItem { id = "bullet_lifesteal", name = "Bullet Lifesteal", category = DeadlockCategory.Vitality, tier = 2,
                summary = "Gun damage heals you.", description = "Gun hits <style=cIsHealing>heal</style> you for <style=cIsHealing>15%</style> of the damage dealt." },

            new DeadlockItem { id = "extra_charge", name = "Extra Charge", category = DeadlockCategory.Spirit, tier = 1,
                summary = "An extra charge for charged abilities.", description = "<style=cIsUtility>+1 charge</style> to your Secondary and Utility skills." },
            new DeadlockItem { id = "mystic_burst", name = "Mystic Burst", category = DeadlockCategory.Spirit, tier = 1,
                summary = "Big ability hits deal bonus damage.", description = "Ability hits dealing at least <style=cIsDamage>300% damage</style> deal <style=cIsDamage>+25% damage</style>." },
            new DeadlockItem { id = "improved_cooldown", name = "Improved Cooldown", category = DeadlockCategory.Spirit, tier = 2,
                summary = "Shorter ability cooldowns.", description = "Secondary, Utility and Special cooldowns are <style=cIsUtility>20% shorter</style>." },
            new DeadlockItem { id = "improved_spirit", name = "Improved Spirit", category = DeadlockCategory.Spirit, tier = 3,
                summary = "Stronger abilities.", description = "Ability damage <style=cIsDamage>+25%</style>." },

            new DeadlockItem { id = "extended_magazine", name = "Extended Magazine", category = DeadlockCategory.Weapon, tier = 1,
                summary = "More gun damage.", description = "Gun hits deal <style=cIsDamage>+10% damage</style>." },
            new DeadlockItem { id = "monster_rounds", name = "Monster Rounds", category = DeadlockCategory.Weapon, tier = 1,
                summary = "Stronger against regular monsters.", description = "Gun hits deal <style=cIsDamage>+15% damage</style> to non-boss enemies. <style=cIsHealing>+1.5 regeneration</style> (+0.3 per level) while out of danger." },
            new DeadlockItem { id = "close_quarters", name = "Close Quarters", category = DeadlockCategory.Weapon, tier = 1,
                summary = "More gun damage up close.", description = "Gun hits deal <style=cIsDamage>+20% damage</style> to enemies within <style=cIsDamage>15 m</style>." },
            new DeadlockItem { id = "opening_rounds", name = "Opening Rounds", category = DeadlockCategory.Weapon, tier = 2,
                summary = "More gun damage against healthy enemies.", description = "Gun hits deal <style=cIsDamage>+25% damage</style> to enemies above <style=cIsHealth>50% health</style>." },
            new DeadlockItem { id = "long_range", name = "Long Range", category = DeadlockCategory.Weapon, tier = 2,
                summary = "More gun damage at range.", description = "Gun hits deal <style=cIsDamage>+25% damage</style> to enemies at least <style=cIsDamage>20 m</style> away." },
            new DeadlockItem { id = "slowing_bullets", name = "Slowing Bullets", category = DeadlockCategory.Weapon, tier = 2,
                summary = "Bullets slow enemies.", description = "Gun hits have a <style=cIsUtility>30%</style> chance to <style=cIsUtility>slow</style> the enemy by 50% for 2s." },
            new DeadlockItem { id = "weakening_headshot", name = "Weakening Headshot", category = DeadlockCategory.Weapon, tier = 2,
                summary = "Critical bullets weaken armor.", description = "Critical gun hits <style=cIsDamage>cripple</style> the enemy for 3s (-20 armor, slowed)." },
            new DeadlockItem { id = "toxic_bullets", name = "Toxic Bullets", category = DeadlockCategory.Weapon, tier = 3,
                summary = "Bullets make enemies bleed.", description = "Gun hits have a <style=cIsDamage>20%</style> chance to <style=cIsDamage>bleed</style> the enemy for 3s." },
            new DeadlockItem { id = "berserker", name = "Berserker", category = DeadlockCategory.Weapon, tier = 3,
                summary = "Taking damage boosts your gun damage.", description = "Every <style=cIsHealth>10% of your health</style> lost grants <style=cIsDamage>+6% gun damage</style> for 10s, up to 10 stacks." },
            new DeadlockItem { id = "headhunter", name = "Headhunter", category = DeadlockCategory.Weapon, tier = 3,
                summary = "Critical bullets heal and speed you up.", description = "Critical gun hits deal <style=cIsDamage>+40% damage</style>, <style=cIsHealing>heal 4%</style> of your health and grant <style=cIsUtility>+40% movement speed</style> for 3s. Cooldown 2s." },
            new DeadlockItem { id = "ricochet", name = "Ricochet", category = DeadlockCategory.Weapon, tier = 4,
                summary = "Bullets bounce to nearby enemies.", description = "Gun hits <style=cIsDamage>ricochet</style> to up to <style=cIsDamage>2</style> enemies within 13 m for <style=cIsDamage>50%</style> of the damage." },
            new DeadlockItem { id = "lucky_shot", name = "Lucky Shot", category = DeadlockCategory.Weapon, tier = 4,
                summary = "Bullets can deal double damage.", description = "Gun hits have a <style=cIsDamage>20%</style> chance to deal <style=cIsDamage>double damage</style>." },
            new DeadlockItem { id = "frenzy", name = "Frenzy", category = DeadlockCategory.Weapon, tier = 4,
                summary = "Fight harder when hurt.", description = "<style=cIsHealing>+10% maximum health</style>. Below <style=cIsHealth>50% health</style>: <style=cIsDamage>+40% attack speed</style> and <style=cIsUtility>+30% movement speed</style>." },

            new DeadlockItem { id = "extra_stamina", name = "Extra Stamina", category = DeadlockCategory.Vitality, tier = 1,
                summary = "One more jump.", description = "<style=cIsUtility>+1 jump</style>." },
            new DeadlockItem { id = "melee_lifesteal", name = "Melee Lifesteal", category = DeadlockCategory.Vitality, tier = 1,
                summary = "Punches heal you.", description = "Electric Punch hits deal <style=cIsDamage>+12% damage</style> and <style=cIsHealing>heal 10%</style> of your health. Cooldown 1s." },
            new DeadlockItem { id = "healing_booster", name = "Healing Booster", category = DeadlockCategory.Vitality, tier = 2,
                summary = "Stronger healing.", description = "All healing you receive is <style=cIsHealing>20% stronger</style>." },
            new DeadlockItem { id = "debuff_reducer", name = "Debuff Reducer", category = DeadlockCategory.Vitality, tier = 2,
                summary = "Shorter debuffs.", description = "Debuffs on you last <style=cIsUtility>25% shorter</style>. <style=cIsHealing>+10% maximum health</style>." },
            new DeadlockItem { id = "battle_vest", name = "Battle Vest", category = DeadlockCategory.Vitality, tier = 2,
                summary = "Armor, and more firepower while healthy.", description = "<style=cIsUtility>+10 armor</style>. Above <style=cIsHealth>65% health</style>: <style=cIsDamage>+18% gun damage</style> and <style=cIsDamage>+7% attack speed</style>." },
            new DeadlockItem { id = "weapon_shielding", name = "Weapon Shielding", category = DeadlockCategory.Vitality, tier = 2,
                summary = "A barrier when you take heavy damage.", description = "<style=cIsUtility>+10 armor</style>. Losing <style=cIsHealth>20% of your health</style> within 4s grants a <style=cIsHealing>barrier</style> of 25% of your health. Cooldown 15s." },
            new DeadlockItem { id = "fortitude", name = "Fortitude", category = DeadlockCategory.Vitality, tier = 3,
                summary = "Health, and fast regeneration out of danger.", description = "<style=cIsHealing>+20% maximum health</style>. While out of danger, <style=cIsHealing>regenerate 2%</style> of your health per second." },
            new DeadlockItem { id = "bullet_resilience", name = "Bullet Resilience", category = DeadlockCategory.Vitality, tier = 3,
                summary = "Armor, more when hurt.", description = "<style=cIsUtility>+15 armor</style>, and <style=cIsUtility>+15 more</style> below <style=cIsHealth>50% health</style>." },
            new DeadlockItem { id = "stamina_mastery", name = "Stamina Mastery", category = DeadlockCategory.Vitality, tier = 3,
                summary = "A jump and faster dashes.", description = "<style=cIsUtility>+1 jump</style>. Utility cooldown <style=cIsUtility>18% shorter</style>." },
            new DeadlockItem { id = "leech", name = "Leech", category = DeadlockCategory.Vitality, tier = 4,
                summary = "All damage heals you.", description = "All damage you deal <style=cIsHealing>heals 15%</style> of it. Gun hits deal <style=cIsDamage>+12% damage</style>. <style=cIsHealing>+15% maximum health</style>." },
            new DeadlockItem { id = "inhibitor", name = "Inhibitor", category = DeadlockCategory.Vitality, tier = 4,
                summary = "Bullets weaken enemy attacks.", description = "Gun hits make enemies <style=cIsUtility>deal less damage</style> for 5s (stacks 3 times). <style=cIsHealing>+15% maximum health</style>." },

            new DeadlockItem { id = "mystic_regeneration", name = "Mystic Regeneration", category = DeadlockCategory.Spirit, tier = 1,
                summary = "Ability hits grant regeneration.", description = "Ability hits grant <style=cIsHealing>+2 regeneration</style> (+0.4 per level) for 7s." },
            new DeadlockItem { id = "mystic_slow", name = "Mystic Slow", category = DeadlockCategory.Spirit, tier = 2,
                summary = "Ability hits slow enemies.", description = "Ability hits <style=cIsUtility>slow</style> enemies by 50% for 2s." },
            new DeadlockItem { id = "mystic_vulnerability", name = "Mystic Vulnerability", category = DeadlockCategory.Spirit, tier = 2,
                summary = "Ability hits make enemies fragile to abilities.", description = "Enemies hit by your abilities take <style=cIsDamage>+12% ability damage</style> for 6s." },
            new DeadlockItem { id = "superior_cooldown", name = "Superior Cooldown", category = DeadlockCategory.Spirit, tier = 3,
                summary = "Much shorter cooldowns.", description = "Secondary, Utility and Special cooldowns <style=cIsUtility>20% shorter</style> (stacks with Improved Cooldown). <style=cIsHealing>+2 regeneration</style> (+0.4 per level) while out of danger." },
            new DeadlockItem { id = "tankbuster", name = "Tankbuster", category = DeadlockCategory.Spirit, tier = 3,
                summary = "Big ability hits rip off health.", description = "Every 14s, your next ability hit of at least <style=cIsDamage>165% damage</style> also deals <style=cIsDamage>7.5% of the enemy's current health</style> (up to 1000% damage), ignoring armor." },
            new DeadlockItem { id = "rapid_recharge", name = "Rapid Recharge", category = DeadlockCategory.Spirit, tier = 3,
                summary = "Two more charges, faster recharge.", description = "<style=cIsUtility>+2 charges</style> to your Secondary and Utility skills, and their cooldowns are <style=cIsUtility>15% shorter</style>." },
            new DeadlockItem { id = "escalating_exposure", name = "Escalating Exposure", category = DeadlockCategory.Spirit, tier = 4,
                summary = "Repeated ability hits amplify each other.", description = "Each ability hit on an enemy adds <style=cIsDamage>+4.5% ability damage</style> against it, up to 12 stacks (8s)." },
            new DeadlockItem { id = "transcendent_cooldown", name = "Transcendent Cooldown", category = DeadlockCategory.Spirit, tier = 4,
                summary = "Huge cooldown reduction.", description = "Secondary, Utility and Special cooldowns <style=cIsUtility>25% shorter</style> (stacks with the other cooldown items)." },
            new DeadlockItem { id = "mystic_reverb", name = "Mystic Reverb", category = DeadlockCategory.Spirit, tier = 4,
                summary = "Ability hits echo as an explosion.", description = "Ability hits of at least <style=cIsDamage>100% damage</style> echo 3s later as an <style=cIsDamage>explosion</style> for 50% of the hit in 8 m. Once per second." },
            new DeadlockItem { id = "mystic_expansion", name = "Mystic Expansion", category = DeadlockCategory.Spirit, tier = 1,
                summary = "Greater ability range and area.", description = "Increases ability targeting range and effect radius by <style=cIsUtility>20%</style>." },
        };

        /// <summary>
        /// Souls paid per unit of the victim's gold reward, read on every kill; it is a plain
        /// static field, so a value written at runtime applies from the next kill. Example: a
        /// 15-gold reward at 4 pays 60 souls.
        /// </summary>
        internal static float SoulsPerGold = 4f;

        /// <summary>
        /// The hidden currency item, whose stack count is the player's balance; null until
        /// CreateItems is enumerated, which is why SoulCount and OnDeath test it first.
        /// </summary>
        internal static ItemDef Souls;
        /// <summary>
        /// Body names allowed to earn and spend souls, compared case-insensitively so
        /// "brilaviksevenbody" also matches. Names are only ever added, never removed.
        /// </summary>
        private static readonly HashSet<string> enabledBodies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BrilavikSevenBody",
        };
        /// <summary>
        /// Set from RegisterCommands' result so Tick stops retrying; that method returns true from
        /// its catch as well, so one attempt ends the polling either way.
        /// </summary>
        private static bool commandsRegistered;

        /// <summary>
        /// Scans the list in order with case-sensitive ordinal string equality, so the first
        /// matching id wins; an unknown id gives null, which the command handlers treat as a no-op.
        /// </summary>
        internal static DeadlockItem Find(string id)
        {
            return Items.FirstOrDefault(i => i.id == id);
        }

        /// <summary>
        /// Maps an inventory item index back to its shop entry; entries whose def has not been
        /// created are skipped by the def test, and null comes back when nothing matches.
        /// </summary>
        internal static DeadlockItem Find(ItemIndex index)
        {
            return Items.FirstOrDefault(i => i.def && i.def.itemIndex == index);
        }

        /// <summary>
        /// Soul price per tier, doubling from 800. Any tier other than 1 to 3 takes the default, so
        /// tier 4, and also 0 or 7, cost 6400.
        /// </summary>
        internal static int TierPrice(int tier)
        {
            switch (tier)
            {
                case 1: return 800;
                case 2: return 1600;
                case 3: return 3200;
                default: return 6400;
            }
        }

        /// <summary>
        /// Trims before adding; null, empty and whitespace-only names are ignored, and a name
        /// already present (in any letter case) leaves the set unchanged.
        /// </summary>
        public static void EnableForBody(string bodyName)
        {
            if (!string.IsNullOrWhiteSpace(bodyName)) enabledBodies.Add(bodyName.Trim());
        }

        /// <summary>
        /// A null list becomes empty. For "A, B,," Split gives "A", " B", "" and ""; EnableForBody
        /// trims the second and drops the blanks.
        /// </summary>
        internal static void ConfigureBodies(string list)
        {
            foreach (string name in (list ?? "").Split(','))
                EnableForBody(name);
        }

        internal static bool Enabled(CharacterBody body)
        {
            // A null or destroyed body is never enabled, which covers a dead player whose master
            // has no body.
            if (!body) return false;
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            // The body index is turned into its catalog name, and a null or empty name is refused
            // before the set lookup.
            return !string.IsNullOrEmpty(name) && enabledBodies.Contains(name);
        }

        /// <summary>
        /// The balance is the Souls stack count; with no inventory, or before Souls exists, it is
        /// zero.
        /// </summary>
        internal static int SoulCount(Inventory inventory)
        {
            if (!inventory || !Souls) return 0;
            return inventory.GetItemCount(Souls.itemIndex);
        }

        internal static bool Owns(Inventory inventory, DeadlockItem item)
        {
            // Purchases keep at most one copy, so ownership is a count above zero. item must be
            // non-null; an entry whose def was never created reads as not owned.
            return inventory && item.def && inventory.GetItemCount(item.def.itemIndex) > 0;
        }

        // ---- registration ------------------------------------------------

        internal static IEnumerable<ItemDef> CreateItems()
        {
            // This is an iterator, so nothing here runs until the caller enumerates it; the first
            // step creates Souls, and only then does the field stop being null.
            Souls = NewItem("DeadlockSouls", "DEADLOCK_SOULS", hidden: true);
            LanguageAPI.Add("DEADLOCK_SOULS_NAME", "Souls");
            LanguageAPI.Add("DEADLOCK_SOULS_PICKUP", "Spend them at the Curiosity Shop (B).");
            LanguageAPI.Add("DEADLOCK_SOULS_DESC", "Souls earned from kills. Spend them at the Curiosity Shop (press B).");
            // Souls is yielded before any shop item, so it is registered together with them and
            // already set when later code reads it.
            yield return Souls;

            foreach (DeadlockItem item in Items)
            {
                // One token per entry, e.g. id "tesla_bullets" gives
                // "DEADLOCK_ITEM_TESLA_BULLETS", from which the _NAME, _PICKUP and _DESC keys are
                // built; ToUpperInvariant keeps it the same under any culture.
                string token = "DEADLOCK_ITEM_" + item.id.ToUpperInvariant();
                // Stores the def on the shared list entry, which is how Find(ItemIndex), Owns and
                // the commands reach it later.
                item.def = NewItem("Deadlock_" + item.id, token, hidden: false);
                item.def.pickupIconSprite = SevenAssets.Icon(item.Icon);
                LanguageAPI.Add(token + "_NAME", item.name);
                LanguageAPI.Add(token + "_PICKUP", item.summary);
                // The description gets a footer with category and tier, e.g. "(Weapon, tier 3)"
                // for Tesla Bullets, since the enum value prints by its name.
                LanguageAPI.Add(token + "_DESC", item.description +
                    "\n\n<style=cStack>Curiosity Shop exclusive (" + item.category + ", tier " + item.tier + ").</style>");
                yield return item.def;
            }
        }

        /// <summary>
        /// Builds a tierless, non-removable item and gives it each blacklist tag from the list
        /// below that the game's ItemTag enum defines, so systems that honor those tags leave souls
        /// and shop items alone.
        /// </summary>
        private static ItemDef NewItem(string name, string token, bool hidden)
        {
            ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.nameToken = token + "_NAME";
            def.pickupToken = token + "_PICKUP";
            def.descriptionToken = token + "_DESC";
            // Empty lore token; no lore text is registered for these items.
            def.loreToken = "";
            // NoTier keeps the item out of every drop tier.
            def.tier = ItemTier.NoTier;
            def.hidden = hidden;
            def.canRemove = false;

            var tags = new List<ItemTag>();
            // Tags are written as names rather than enum members, so this list compiles even if
            // some names do not exist in the enum.
            foreach (string tag in new[]
            {
                "WorldUnique", "CannotSteal", "CannotCopy", "CannotDuplicate", "AIBlacklist",
                "BrotherBlacklist", "CommandArtifactBlacklist", "IgnoreForDropList", "CannotTransform",
                "AlchemyBlacklist", "SacrificeBlacklist", "RebirthBlacklist", "DevotionBlacklist",
                "ExtractorUnitBlacklist", "CannotMagnify"
            })
            {
                // Enum.TryParse skips a name the running game's ItemTag enum lacks instead of
                // failing, so the item still builds with the tags that do exist.
                if (Enum.TryParse(tag, out ItemTag t)) tags.Add(t);
            }
            // The array holds only the tags that parsed, in list order.
            def.tags = tags.ToArray();
            return def;
        }

        /// <summary>
        /// Call once: the handlers are attached with +=, and a second call would attach them again,
        /// paying souls and applying effects twice per event.
        /// </summary>
        internal static void Install(string harmonyId)
        {
            // OnDeath pays souls for kills, and OnDamageDealt applies the two damage-hook items.
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;

            // One Harmony instance under the given id is shared by both effect installers, so all
            // their patches sit under that id.
            var harmony = new Harmony(harmonyId);
            DeadlockItemEffects.Install(harmony);
            DeadlockItemsMore.Install(harmony);
        }

        /// <summary>
        /// Each call does a cheap check; once registration has run, it does nothing.
        /// </summary>
        internal static void Tick()
        {
            // Registration needs the console's command catalog, and RoR2.Console.instance stays
            // null until the game creates it.
            if (!commandsRegistered && RoR2.Console.instance != null)
                commandsRegistered = RegisterCommands();
        }

        /// <summary>
        /// Puts two commands into the console's non-public command catalog by reflection, building
        /// each entry from the console's nested command and delegate types.
        /// </summary>
        private static bool RegisterCommands()
        {
            try
            {
                RoR2.Console console = RoR2.Console.instance;
                // The catalog is read as a plain IDictionary keyed by command name, so entries can
                // be set without naming its generic types.
                var catalog = (System.Collections.IDictionary)typeof(RoR2.Console)
                    .GetField("concommandCatalog", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(console);
                // Both nested types are found by name; if either lookup gives null, the calls in
                // Add throw and the catch logs the exception.
                Type commandType = typeof(RoR2.Console).GetNestedType("ConCommand", BindingFlags.NonPublic | BindingFlags.Public);
                Type delegateType = typeof(RoR2.Console).GetNestedType("ConCommandDelegate", BindingFlags.NonPublic | BindingFlags.Public);

                // Builds one command object, fills its flags, action and help fields, and stores
                // it under its console name.
                void Add(string name, string method, string help)
                {
                    // The true argument lets a non-public constructor be used.
                    object command = Activator.CreateInstance(commandType, true);
                    // ExecuteOnServer makes a command submitted on a client run on the server,
                    // where the handlers check NetworkServer.active and the sender's master.
                    commandType.GetField("flags").SetValue(command, ConVarFlags.ExecuteOnServer);
                    // CmdBuy and CmdSell are found as private static methods by name and must
                    // match the delegate's signature, taking one ConCommandArgs.
                    commandType.GetField("action").SetValue(command,
                        Delegate.CreateDelegate(delegateType,
                            typeof(DeadlockStore).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)));
                    commandType.GetField("helpText").SetValue(command, help);
                    // Indexer assignment replaces any command already under that name instead of
                    // throwing.
                    catalog[name] = command;
                }

                // These names must match the strings RequestBuy and RequestSell submit.
                Add("deadlock_store_buy", nameof(CmdBuy), "Buy a Curiosity Shop item: deadlock_store_buy <item id>.");
                Add("deadlock_store_sell", nameof(CmdSell), "Sell a Curiosity Shop item for half price: deadlock_store_sell <item id>.");
                SevenAssets.Log.LogInfo("Curiosity Shop commands registered.");
                return true;
            }
            catch (Exception e)
            {
                SevenAssets.Log.LogError("Curiosity Shop commands could not be registered: " + e);
                // Returns true here as well, so Tick makes only one attempt and the error is
                // logged once.
                return true;
            }
        }

        /// <summary>
        /// Gives the inventory a command may change: only on the server, only for a sender with a
        /// master and inventory, and only when that master's current body is enabled, so a dead
        /// sender is refused.
        /// </summary>
        private static Inventory ServerInventory(ConCommandArgs args, out CharacterBody body)
        {
            // The out parameter needs a value on the early returns; later body is set before the
            // Enabled test, so it can be non-null even when null is returned.
            body = null;
            if (!NetworkServer.active) return null;
            CharacterMaster master = args.senderMaster;
            if (!master || !master.inventory) return null;
            body = master.GetBody();
            if (!Enabled(body)) return null;
            return master.inventory;
        }

        /// <summary>
        /// Buys the item whose id is the first argument. Each failed check returns silently with
        /// nothing sent back, so the client sees no error.
        /// </summary>
        private static void CmdBuy(ConCommandArgs args)
        {
            Inventory inventory = ServerInventory(args, out CharacterBody body);
            DeadlockItem item = args.Count > 0 ? Find(args[0]) : null;
            if (!inventory || item == null || !item.def) return;
            // Tested before the balance so an item already held is never charged again.
            if (Owns(inventory, item)) return;                 // one of each
            // Example: with a price of 1600 and a balance of 1500 the purchase is refused and the
            // inventory stays unchanged.
            if (SoulCount(inventory) < item.Price) return;
            // The balance check just above ensures the removal can take the full price before the
            // item is given.
            inventory.RemoveItem(Souls.itemIndex, item.Price);
            inventory.GiveItem(item.def.itemIndex);
            // The buyer's name comes from the body, with "?" when there is none.
            SevenAssets.Log.LogInfo("Curiosity Shop: " + (body ? body.GetUserName() : "?") + " bought " + item.name + " for " + item.Price + " souls.");
        }

        /// <summary>
        /// Sells one held item: removes its single copy and credits SellValue souls; unlike buying,
        /// nothing is logged.
        /// </summary>
        private static void CmdSell(ConCommandArgs args)
        {
            Inventory inventory = ServerInventory(args, out CharacterBody body);
            DeadlockItem item = args.Count > 0 ? Find(args[0]) : null;
            // Owns must be true, so asking to sell an item not held does nothing and credits
            // nothing.
            if (!inventory || item == null || !item.def || !Owns(inventory, item)) return;
            inventory.RemoveItem(item.def.itemIndex, 1);
            inventory.GiveItem(Souls.itemIndex, item.SellValue);
        }

        // ---- client requests --------------------------------------------

        internal static void RequestBuy(DeadlockItem item)
        {
            // Asks the server to buy by id; no result comes back here, so the caller sees the
            // outcome only as an inventory change.
            Submit("deadlock_store_buy " + item.id);
        }

        internal static void RequestSell(DeadlockItem item)
        {
            // Same route as buying, with the sell command.
            Submit("deadlock_store_sell " + item.id);
        }

        private static void Submit(string command)
        {
            // Requests are always sent as the first local user.
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            // Without a network user or a console, the request is dropped silently.
            if (user is null || !user.currentNetworkUser || !RoR2.Console.instance) return;
            RoR2.Console.instance.SubmitCmd(user.currentNetworkUser, command, false);
        }

        // ---- kills -------------------------------------------------------

        private static void OnDeath(DamageReport report)
        {
            // Only the server pays souls; every check that fails ends the handler with nothing
            // paid.
            if (!NetworkServer.active || report is null || !report.victimBody || !Souls) return;
            // A kill by an owned attacker, such as a turret, pays the owner's master instead of
            // the attacker itself.
            CharacterMaster attacker = report.attackerOwnerMaster ? report.attackerOwnerMaster : report.attackerMaster;
            // Kills of the attacker's own team pay nothing.
            if (!attacker || !attacker.inventory || report.victimTeamIndex == attacker.teamIndex) return;
            // The paid master's current body must be on the allow list; if that master has no body
            // at the time of the kill, nothing is paid.
            if (!Enabled(attacker.GetBody())) return;

            // A souls bounty read off the victim's gold reward, at least one soul per kill.
            DeathRewards rewards = report.victimBody.GetComponent<DeathRewards>();
            float gold = rewards ? rewards.goldReward : 0f;
            // Example: a goldReward of 15 gives RoundToInt(60) = 60 souls; a victim without
            // DeathRewards, or with a reward of 0.1 (0.4 rounds to 0), is raised to the one-soul
            // floor.
            int souls = Mathf.Max(1, Mathf.RoundToInt(gold * SoulsPerGold));
            attacker.inventory.GiveItem(Souls.itemIndex, souls);
        }

        // ---- the effects that hook damage -------------------------------

        private static void OnDamageDealt(DamageReport report)
        {
            // Rejected hits dealt no damage and are skipped.
            if (!NetworkServer.active || report is null || report.damageInfo is null || report.damageInfo.rejected) return;
            CharacterBody attacker = report.attackerBody;
            // Hits with no attacker body, no inventory or zero damage dealt are ignored.
            if (!attacker || !attacker.inventory || report.damageDealt <= 0f) return;
            // Only hits whose damage source includes the Primary flag count as gun hits for these
            // two items; hits from other skills return here.
            if ((report.damageInfo.damageType.damageSource & DamageSource.Primary) == 0) return;

            // Found by id on each primary hit; the entry is in the list, so Owns always gets a
            // non-null item.
            DeadlockItem lifesteal = Find("bullet_lifesteal");
            // Heals 15% of the reported damage, e.g. 200 damage heals 30, passing the hit's proc
            // chain mask along.
            if (Owns(attacker.inventory, lifesteal) && attacker.healthComponent)
                attacker.healthComponent.Heal(report.damageDealt * 0.15f, report.damageInfo.procChainMask, true);

            // Tesla Bullets: a chance to arc lightning.
            DeadlockItem tesla = Find("tesla_bullets");
            // The roll scales with the hit's proc coefficient: 25% at 1, 12.5% at 0.5, never at 0.
            // The attacker's master is passed so its luck applies.
            if (Owns(attacker.inventory, tesla) && report.victimBody && report.victimBody.mainHurtBox
                && Util.CheckRoll(25f * report.damageInfo.procCoefficient, attacker.master))
            {
                // The arc deals 75% of the attacker's damage stat, not of the triggering hit. It
                // starts at the hit position, strikes the victim, then bounces up to 2 times
                // within 15 m at full value. Its damage type sets no damage source, so the orb's
                // hits fail the Primary check above and do not cause lifesteal or another arc.
                LightningOrb orb = new LightningOrb
                {
                    attacker = attacker.gameObject,
                    origin = report.damageInfo.position,
                    target = report.victimBody.mainHurtBox,
                    damageValue = attacker.damage * 0.75f,
                    isCrit = report.damageInfo.crit,
                    teamIndex = attacker.teamComponent.teamIndex,
                    procCoefficient = 0.3f,
                    procChainMask = report.damageInfo.procChainMask,
                    damageType = new DamageTypeCombo
                    {
                        damageType = RoR2.DamageType.Generic,
                        damageTypeExtended = DamageTypeExtended.Electrical,
                    },
                    lightningType = LightningOrb.LightningType.Ukulele,
                    damageColorIndex = DamageColorIndex.Bleed,
                    bouncesRemaining = 2,
                    range = 15f,
                    targetsToFindPerBounce = 1,
                    damageCoefficientPerBounce = 1f,
                    // The orb's bounce tracking is a non-null list we must supply.
                    bouncedObjects = new List<HealthComponent>(),
                };
                // The orb manager carries the orb to its target and applies the damage when it
                // arrives, not during this call.
                OrbManager.instance.AddOrb(orb);
            }
        }
    }
}
