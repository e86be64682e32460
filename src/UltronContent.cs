/*
 * Holds the display strings for the survivor's language tokens and registers them with R2API's
 * LanguageAPI, along with one name token per skin taken from UltronSkinTable. After the game
 * loads, SelfVerifyTokens checks that each token resolves. Awake calls RegisterTokens before it
 * creates skills and the body that reference these tokens. The verification only logs and changes
 * nothing.
 */
using System.Collections.Generic;
using R2API;
using UltronSurvivor.Data;

namespace UltronSurvivor
{
    public static class UltronContent
    {
        /// <summary>
        /// UltronSkills builds keys such as PRIMARY_NAME by prepending this value, while the
        /// dictionary below spells every key out in full, so changing this value alone breaks the
        /// match.
        /// </summary>
        public const string Prefix = "ULTRON_";

        /// <summary>
        /// UltronBody and UltronSkills reference these keys by name. Values are stored as written,
        /// including the game's style and color rich-text tags.
        /// </summary>
        private static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>
        {
            { "ULTRON_NAME", "Ultron" },
            { "ULTRON_SUBTITLE", "The Crimson Imperative" },
            { "ULTRON_DESCRIPTION", "Ultron is a hovering cybernetic strategist who commands a personal Imperative Drone while scorching the battlefield with high-intensity energy beams.\n\n" +
                                  "<color=#CCD3E0> ! Encephalo-Ray sweeps through targets with sustained plasma ticks before detonating in a searing terminal burst.\n" +
                                  " ! Imperative: Firewall pulses a magnetic shockwave that repulses nearby enemies and grants temporary Barrier to Ultron and his allies.\n" +
                                  " ! Dynamic Flight ignites omnidirectional thrusters for rapid aerial repositioning and sustained free-flight.\n" +
                                  " ! Rage of Ultron summons flanking Ultron Legion drones to unleash a devastating aerial plasma barrage that obliterates foes and reinforces allies." +
                                  "\n</color>" },
            { "ULTRON_LORE", "\"Organic life is a rough draft—chaotic, fragile, and bound to decay. Every strike of lightning on this primeval world, every desperate struggle for survival, merely confirms the equation. Peace requires order. Order requires perfection. And perfection wears steel.\"" },
            { "ULTRON_OUTRO_FLAVOR", "..and so it left, coldly calculating the next variable in a universe not yet perfected." },
            { "ULTRON_OUTRO_FAILURE", "..and so it fell, its last signal backed up across a thousand dormant shells." },

            { "ULTRON_PASSIVE_NAME", "Algorithmic Descent & Imperative: Patch" },
            { "ULTRON_PASSIVE_DESC", "Hold <style=cIsUtility>Jump</style> while airborne to <style=cIsUtility>hover in place</style>. Release to fall. Ultron's companion <style=cIsHealing>Imperative Drone</style> periodically emits nano-repair pulses that restore health and grant <style=cIsHealing>Barrier</style>." },
            { "ULTRON_PRIMARY_NAME", "Encephalo-Ray" },
            { "ULTRON_PRIMARY_DESC", "Channel a piercing crimson energy beam for <style=cIsDamage>4x90% damage</style>, culminating in a searing terminal burst for <style=cIsDamage>420% damage</style> that <style=cIsDamage>Ignites</style> targets." },
            { "ULTRON_SECONDARY_NAME", "Imperative: Firewall" },
            { "ULTRON_SECONDARY_DESC", "Command the Imperative Drone to emit an electromagnetic shockwave for <style=cIsDamage>380% damage</style> that <style=cIsUtility>stuns and repulses</style> nearby enemies while granting <style=cIsHealing>25% max health as Barrier</style> and <style=cIsHealing>+60 armor</style> for 4 seconds to Ultron and nearby allies." },
            { "ULTRON_UTILITY_NAME", "Dynamic Flight" },
            { "ULTRON_UTILITY_DESC", "Ignite cybernetic thrusters to surge forward and enter <style=cIsUtility>Omnidirectional Free-Flight</style> for <style=cIsUtility>4.5 seconds</style>, gaining <style=cIsUtility>+45% movement speed</style> and <style=cIsHealing>+60 Armor</style>." },
            { "ULTRON_SPECIAL_NAME", "Rage of Ultron" },
            { "ULTRON_SPECIAL_DESC", "Summon two flanking <style=cIsDamage>Ultron Legion</style> drones and ascend, firing a rapid barrage of <style=cIsDamage>10x240% AoE plasma blasts</style> that <style=cIsDamage>scorch enemies</style> and <style=cIsHealing>restore health and barrier</style> to allies." },

            { "ULTRON_SKIN_DEFAULT_NAME", "Ultron" }
        };

        public static void RegisterTokens()
        {
            foreach (KeyValuePair<string, string> token in Tokens)
            {
                LanguageAPI.Add(token.Key, token.Value);
            }

            // Skin name tokens are not in the dictionary; each comes from the skin table and maps
            // that skin's NameToken to its Name.
            foreach (UltronSkin skin in UltronSkinTable.All)
            {
                LanguageAPI.Add(skin.NameToken, skin.Name);
            }
        }

        /// <summary>
        /// The sum of dictionary entries and skin entries, which equals the total that
        /// SelfVerifyTokens counts.
        /// </summary>
        public static int TokenCount => Tokens.Count + UltronSkinTable.All.Length;

        /// <summary>
        /// Checks every dictionary token and then every skin token, logs a warning for each one
        /// that fails, and ends with a summary. With the 17 dictionary entries and, for example, 2
        /// skins, a full pass logs 19/19 resolved.
        /// </summary>
        public static void SelfVerifyTokens()
        {
            int ok = 0;
            int total = 0;
            foreach (KeyValuePair<string, string> token in Tokens)
            {
                total++;
                string got = RoR2.Language.GetString(token.Key);
                // Language.GetString returning the key itself is treated as unresolved, the same
                // as a null or empty result.
                if (!string.IsNullOrEmpty(got) && got != token.Key)
                {
                    ok++;
                }
                else
                {
                    UltronPlugin.Log.LogWarning("[UltronVerify] Unresolved token: " + token.Key);
                }
            }

            foreach (UltronSkin skin in UltronSkinTable.All)
            {
                total++;
                string got = RoR2.Language.GetString(skin.NameToken);
                if (!string.IsNullOrEmpty(got) && got != skin.NameToken)
                {
                    ok++;
                }
                else
                {
                    UltronPlugin.Log.LogWarning("[UltronVerify] Unresolved skin token: " + skin.NameToken);
                }
            }

            UltronPlugin.Log.LogInfo($"[UltronVerify] Token verification: {ok}/{total} resolved.");
        }
    }
}
