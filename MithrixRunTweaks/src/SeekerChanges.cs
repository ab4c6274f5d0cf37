/*
 * Rewrites two Seeker skills through config values and Harmony patches set up in Init. On the
 * server, a postfix to the Palm Blast controller's Init scales each projectile's size, heal
 * radius, healing, damage and speed, and stretches its lifetime to cover the configured range; a
 * postfix to ProjectileController.Start sizes client copies once, marking them with
 * PalmClientScaled. Unseen Hand's cooldown and damage are set once in OnGameLoaded. Prefixes on
 * its FixedUpdate and Update teleport the caster on release and can hold the cast back, tracked
 * per state in uhPending. Descriptions are rewritten by Rewrite on load and on every language
 * change.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using EntityStates.Seeker;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace MithrixRunTweaks
{
    // Changes Seeker's Palm Blast and Unseen Hand.
    //
    // Palm Blast: its size, damage, healing and travel speed. It has no separate
    // range - it travels until its lifetime runs out - so the usable range is
    // raised by lengthening its lifetime (speed x time = distance). This is
    // applied in the projectile's Init; clients' copies are sized when they
    // start.
    //
    // The Unseen Hand's cooldown is a field on its skill definition, set once
    // the game has loaded. Its damage is a static field on its state class, and
    // its description is rewritten to match both.
    //
    // With the teleport setting on, Seeker is teleported to where the hand's
    // indicator stands when the key is let go. The hand then comes out after a
    // short delay, so the camera (where sounds are heard from) has caught up
    // and the hand's sounds aren't lost.
    internal static class SeekerChanges
    {
        /// <summary>
        /// Only ApplyDescriptions reads this; when false, token text is left as the game has it.
        /// </summary>
        static ConfigEntry<bool> updateDescriptions;
        /// <summary>
        /// These are read each time a projectile is built or a description is applied, not cached.
        /// </summary>
        static ConfigEntry<float> palmSize, palmDamage, palmHealing, palmSpeed, palmRange;
        /// <summary>
        /// Read only in OnGameLoaded, which applies them once because of loadApplied.
        /// </summary>
        static ConfigEntry<float> unseenHandCooldown, unseenHandDamage;
        static ConfigEntry<bool> unseenHandTeleport;
        /// <summary>
        /// Counted down in fixed steps of Time.fixedDeltaTime; zero or less skips the hold
        /// entirely.
        /// </summary>
        static ConfigEntry<float> unseenHandFireDelay;

        // Palm Blast internals, reached through the fields the game sets when it
        // builds the projectile.
        static AccessTools.FieldRef<PalmBlastProjectileController, float> palmHealRadius;
        /// <summary>
        /// Each ref stays null if its lookup, or an earlier one in Init's try block, threw; in that
        /// case the Palm Blast patches are never installed.
        /// </summary>
        static AccessTools.FieldRef<PalmBlastProjectileController, float> palmHealingToApply;
        /// <summary>
        /// The overlap attack's damageCoefficient is what the damage multiplier scales.
        /// </summary>
        static AccessTools.FieldRef<PalmBlastProjectileController, ProjectileOverlapAttack> palmOverlap;
        /// <summary>
        /// Base and per-stack size are only read on clients to rebuild the server's scale.
        /// </summary>
        static AccessTools.FieldRef<PalmBlastProjectileController, float> palmBaseSize;
        static AccessTools.FieldRef<PalmBlastProjectileController, float> palmSizePerStack;
        /// <summary>
        /// Written back after scaling, so the controller and ProjectileSimple agree on speed.
        /// </summary>
        static AccessTools.FieldRef<PalmBlastProjectileController, float> palmFinalSpeed;
        static AccessTools.FieldRef<PalmBlastProjectileController, ProjectileSimple> palmSimple;
        /// <summary>
        /// Only the first projectile's speed and lifetime change is logged.
        /// </summary>
        static bool palmTravelLogged;

        // Unseen Hand internals, reached through the game's own fields so a
        // patch can tell whether the cast was cancelled before the hand was made.
        static AccessTools.FieldRef<UnseenHand, bool> uhReleased;
        /// <summary>
        /// Forced to true while a cast is held, so the game still sees a good placement when the
        /// hold ends.
        /// </summary>
        static AccessTools.FieldRef<UnseenHand, bool> uhGood;
        /// <summary>
        /// Read for the teleport target, and pinned in place while a cast is held.
        /// </summary>
        static AccessTools.FieldRef<UnseenHand, GameObject> uhIndicator;
        // Per-instance, so concurrent casts (each player's) don't share a timer.
        static readonly ConditionalWeakTable<UnseenHand, UnseenHandPending> uhPending =
            new ConditionalWeakTable<UnseenHand, UnseenHandPending>();

        // The original text of each rewritten token, and what was written over
        // it. While the token still reads what was written, the replacements are
        // applied to the original again; if it reads anything else, that is
        // taken as the new original.
        static readonly Dictionary<string, string> originalText = new Dictionary<string, string>();
        static readonly Dictionary<string, string> writtenText = new Dictionary<string, string>();

        // Set on the client's copy of the projectile once it has been sized, so
        // it is never scaled twice.
        class PalmClientScaled : MonoBehaviour { }

        // A freshly-cast Unseen Hand, waiting on its teleport to take effect.
        class UnseenHandPending
        {
            /// <summary>
            /// Seconds left before the game's FixedUpdate is allowed to run again.
            /// </summary>
            public float timer;
            /// <summary>
            /// The indicator's position at release, which is also where the body was teleported.
            /// </summary>
            public Vector3 position;
            /// <summary>
            /// Once true, both prefixes let the game run for this state for the rest of its life.
            /// </summary>
            public bool fired;
        }

        /// <summary>
        /// Registers config, patches and event handlers; running it again would add the patches and
        /// handlers a second time.
        /// </summary>
        internal static void Init(ConfigFile cfg, Harmony h)
        {
            // Values already in the config file take the place of these defaults.
            updateDescriptions = cfg.Bind("Seeker", "UpdateDescriptions", true,
                "Rewrite Seeker's in-game skill descriptions to match the values below (also shown by LookingGlass).");

            palmSize = cfg.Bind("Seeker", "PalmBlastSizeMultiplier", 3.5f,
                "Palm Blast size multiplier (the hand and its healing radius). 1 = vanilla.");
            palmDamage = cfg.Bind("Seeker", "PalmBlastDamageMultiplier", 3.5f,
                "Palm Blast damage multiplier. 1 = vanilla.");
            palmHealing = cfg.Bind("Seeker", "PalmBlastHealingMultiplier", 3.5f,
                "Palm Blast ally healing multiplier. 1 = vanilla.");
            palmSpeed = cfg.Bind("Seeker", "PalmBlastSpeedMultiplier", 1.5f,
                "Palm Blast travel speed multiplier. 1 = vanilla.");
            // The range is only ever used to lengthen lifetime, so a value below the vanilla range
            // has no effect.
            palmRange = cfg.Bind("Seeker", "PalmBlastRange", 1500f,
                "How far Palm Blast travels (in metres) before it disappears. "
                + "1500 is enough to cross any stage. 0 = vanilla range.");

            unseenHandCooldown = cfg.Bind("Seeker", "UnseenHandCooldown", 5f,
                "Unseen Hand cooldown in seconds. Vanilla is 6.");
            unseenHandDamage = cfg.Bind("Seeker", "UnseenHandDamage", 900f,
                "Unseen Hand damage, in %. Vanilla is 600.");
            unseenHandTeleport = cfg.Bind("Seeker", "UnseenHandTeleport", true,
                "Seeker teleports to where the Unseen Hand comes out of the ground.");
            unseenHandFireDelay = cfg.Bind("Seeker", "UnseenHandTeleportFireDelay", 0.1f,
                "With UnseenHandTeleport on: seconds between the teleport and the "
                + "hand coming out, so the camera (where sounds are heard from) has "
                + "caught up and the hand's sounds aren't lost. 0 = fire at once.");

            // Each skill has its own try block, so a failed lookup for one skill leaves the
            // other's changes in place.
            try
            {
                palmHealRadius = AccessTools.FieldRefAccess<PalmBlastProjectileController, float>("healRadius");
                palmHealingToApply = AccessTools.FieldRefAccess<PalmBlastProjectileController, float>("healingToApply");
                palmOverlap = AccessTools.FieldRefAccess<PalmBlastProjectileController, ProjectileOverlapAttack>("projectileOverlap");
                palmBaseSize = AccessTools.FieldRefAccess<PalmBlastProjectileController, float>("projectileSize");
                palmSizePerStack = AccessTools.FieldRefAccess<PalmBlastProjectileController, float>("bonusProjectileSizePerStack");
                palmFinalSpeed = AccessTools.FieldRefAccess<PalmBlastProjectileController, float>("finalProjectileSpeed");
                palmSimple = AccessTools.FieldRefAccess<PalmBlastProjectileController, ProjectileSimple>("projectileSimple");
                // Patched as a postfix so the game's Init has already filled the fields that are
                // scaled here.
                h.Patch(AccessTools.Method(typeof(PalmBlastProjectileController), "Init"),
                    postfix: new HarmonyMethod(typeof(SeekerChanges), "PalmBlastInitPostfix"));
                // Client-side copies of the projectile are sized in Start,
                // since the changes made in Init don't reach them.
                h.Patch(AccessTools.Method(typeof(ProjectileController), "Start"),
                    postfix: new HarmonyMethod(typeof(SeekerChanges), "ProjectileStartPostfix"));
            }
            catch (Exception e)
            {
                MithrixRunTweaksPlugin.Log.LogError("Palm Blast changes disabled: " + e.Message);
            }

            try
            {
                // These names must match the state's own fields; a missing one throws and leaves
                // both Unseen Hand patches uninstalled.
                uhReleased = AccessTools.FieldRefAccess<UnseenHand, bool>("skillReleased");
                uhGood = AccessTools.FieldRefAccess<UnseenHand, bool>("goodPlacement");
                uhIndicator = AccessTools.FieldRefAccess<UnseenHand, GameObject>("areaIndicatorInstance");
                // A prefix that returns false skips the game's FixedUpdate for that step.
                h.Patch(AccessTools.Method(typeof(UnseenHand), "FixedUpdate"),
                    prefix: new HarmonyMethod(typeof(SeekerChanges), "UnseenHandPrefix"));
                // Paired with the FixedUpdate prefix, so the indicator is not moved by the game
                // while a cast is held.
                h.Patch(AccessTools.Method(typeof(UnseenHand), "Update"),
                    prefix: new HarmonyMethod(typeof(SeekerChanges), "UnseenHandUpdatePrefix"));
            }
            catch (Exception e)
            {
                MithrixRunTweaksPlugin.Log.LogError("Unseen Hand teleport disabled: " + e.Message);
            }

            // The skill catalogue and body prefabs are only complete at this point.
            RoR2Application.onLoad += OnGameLoaded;
            // Re-apply the descriptions whenever the language changes.
            Language.onCurrentLanguageChanged += ApplyDescriptions;
        }

        // The Unseen Hand cooldown and damage, once the game has loaded. Then
        // the descriptions apply either way.
        static void OnGameLoaded()
        {
            // The guard keeps cooldown and damage from being set again if this handler runs more
            // than once; descriptions below are still refreshed every time.
            if (!loadApplied)
            {
                loadApplied = true;

                SetCooldown("SeekerBody", "SEEKER_SECONDARY_NAME", unseenHandCooldown.Value, "Seeker Unseen Hand");
                try
                {
                    float was = UnseenHand.fistDamageCoefficient;
                    // The config value is a percentage and the field is a coefficient: 900 becomes
                    // 9.
                    UnseenHand.fistDamageCoefficient = unseenHandDamage.Value / 100f;
                    MithrixRunTweaksPlugin.Log.LogInfo("Unseen Hand damage " + Num(was * 100f) + "% -> "
                        + Num(unseenHandDamage.Value) + "%");
                }
                catch (Exception e)
                {
                    MithrixRunTweaksPlugin.Log.LogError("Unseen Hand: " + e);
                }
            }

            // Runs even if the cooldown or damage step logged an error.
            ApplyDescriptions();
        }

        /// <summary>
        /// Set before the changes are tried, so a failure is not retried on a later call.
        /// </summary>
        static bool loadApplied;

        // The skill is found through the body's skill families, which are
        // only in the catalogue once the game has loaded.
        static void SetCooldown(string bodyName, string nameToken, float seconds, string label)
        {
            try
            {
                SkillDef def = null;
                // When the body is not found, def stays null and the warning below is logged.
                GameObject body = BodyCatalog.FindBodyPrefab(bodyName);
                if (body)
                {
                    GenericSkill[] skills = body.GetComponents<GenericSkill>();
                    // The !def test ends the outer loop once a match is found; the inner break
                    // only leaves the variant loop.
                    for (int s = 0; s < skills.Length && !def; s++)
                    {
                        // Skills without a family, or whose family has no variants, are skipped.
                        SkillFamily family = skills[s] ? skills[s].skillFamily : null;
                        if (!family || family.variants == null)
                        {
                            continue;
                        }
                        for (int v = 0; v < family.variants.Length; v++)
                        {
                            SkillDef d = family.variants[v].skillDef;
                            // The first variant whose name token matches is used.
                            if (d && d.skillNameToken == nameToken)
                            {
                                def = d;
                                break;
                            }
                        }
                    }
                }
                if (!def)
                {
                    MithrixRunTweaksPlugin.Log.LogWarning(label + " skill (" + nameToken + ") not found; its cooldown is unchanged.");
                    return;
                }
                MithrixRunTweaksPlugin.Log.LogInfo(label + " cooldown " + def.baseRechargeInterval + "s -> " + seconds + "s");
                // This changes the shared SkillDef, so every Seeker using that skill gets the new
                // cooldown.
                def.baseRechargeInterval = seconds;
            }
            catch (Exception e)
            {
                MithrixRunTweaksPlugin.Log.LogError(label + ": " + e);
            }
        }

        // On a client, the projectile's copy is sized here from its base size,
        // the owner's Chakra stacks and the size multiplier, since the server's
        // Init doesn't run on it.
        static void ProjectileStartPostfix(ProjectileController __instance)
        {
            // The server, including a host, already scaled the projectile in Init, so scaling
            // again here would double it.
            if (NetworkServer.active || !__instance || palmBaseSize == null)
            {
                return;
            }
            try
            {
                PalmBlastProjectileController palm = __instance.GetComponent<PalmBlastProjectileController>();
                // The marker check means a second Start call on the same object leaves its scale
                // alone.
                if (!palm || palm.GetComponent<PalmClientScaled>())
                {
                    return;
                }
                palm.gameObject.AddComponent<PalmClientScaled>();

                // For example, a base size of 1 with 2 Chakra stacks at 0.5 each gives 2; with a
                // multiplier of 3.5 the local scale is multiplied by 7.
                float size = palmBaseSize(palm);
                CharacterBody owner = __instance.owner ? __instance.owner.GetComponent<CharacterBody>() : null;
                // Without an owner body or the buff, only the base size is used.
                if (owner && DLC2Content.Buffs.ChakraBuff)
                {
                    size += owner.GetBuffCount(DLC2Content.Buffs.ChakraBuff) * palmSizePerStack(palm);
                }
                // A multiplier of zero or less is treated as 1, matching the server, which skips
                // scaling in that case.
                float scale = palmSize.Value > 0f ? palmSize.Value : 1f;
                // The existing local scale is multiplied, not replaced, so the prefab's own scale
                // stays a factor.
                palm.transform.localScale *= size * scale;
            }
            catch (Exception e)
            {
                MithrixRunTweaksPlugin.Log.LogWarning("Palm Blast (client size): " + e.Message);
            }
        }

        static void PalmBlastInitPostfix(PalmBlastProjectileController __instance)
        {
            try
            {
                float size = palmSize.Value;
                // Zero or negative values leave size and heal radius as the game set them.
                if (size > 0f && size != 1f)
                {
                    __instance.transform.localScale *= size;
                    // The healing radius is set from the base size before this
                    // runs, so it is scaled separately.
                    palmHealRadius(__instance) *= size;
                }
                // Applied without a range check, so 0 removes ally healing and 1 leaves it as it
                // was.
                palmHealingToApply(__instance) *= palmHealing.Value;
                ProjectileOverlapAttack overlap = palmOverlap(__instance);
                // Without an overlap attack, damage is left unchanged but travel is still
                // adjusted.
                if (overlap)
                {
                    overlap.damageCoefficient *= palmDamage.Value;
                }
                // Travel is set last and uses the controller's final speed, which size does not
                // affect.
                SetPalmTravel(__instance);
            }
            catch (Exception e)
            {
                MithrixRunTweaksPlugin.Log.LogWarning("Palm Blast: " + e.Message);
            }
        }

        // Palm Blast has no range of its own: it flies until its lifetime runs
        // out. So its speed is scaled, and its lifetime is lengthened to at least
        // the range divided by that speed; it is never shortened.
        static void SetPalmTravel(PalmBlastProjectileController palm)
        {
            // These refs are null only if their lookups failed; travel is then left unchanged.
            if (palmFinalSpeed == null || palmSimple == null)
            {
                return;
            }
            ProjectileSimple simple = palmSimple(palm);
            if (!simple)
            {
                return;
            }
            // A speed of zero leaves both speed and lifetime untouched, which also avoids dividing
            // by zero below.
            float speed = palmFinalSpeed(palm);
            float was = simple.lifetime;
            float newSpeed = speed;
            if (palmSpeed.Value > 0f && palmSpeed.Value != 1f && newSpeed > 0f)
            {
                // For example, a speed of 60 with a multiplier of 1.5 becomes 90 m/s.
                newSpeed = speed * palmSpeed.Value;
                palmFinalSpeed(palm) = newSpeed;
                simple.desiredForwardSpeed = newSpeed;
            }
            if (palmRange.Value > 0f && newSpeed > 0f)
            {
                // With a range of 1500 and a speed of 90, the lifetime needed is about 16.7
                // seconds.
                float lifetimeNeeded = palmRange.Value / newSpeed;
                // A lifetime already longer than needed is kept.
                if (lifetimeNeeded > simple.lifetime)
                {
                    simple.lifetime = lifetimeNeeded;
                }
            }
            if (!palmTravelLogged)
            {
                palmTravelLogged = true;
                MithrixRunTweaksPlugin.Log.LogInfo("Palm Blast speed " + speed + " -> " + newSpeed
                    + " m/s, lifetime " + was + "s -> " + simple.lifetime + "s.");
            }
        }

        // Once the indicator has a good spot and the key is let go, the
        // character is teleported to the indicator. With a delay set, the
        // game's FixedUpdate is held back until it runs out, with the indicator
        // kept on the spot; then the key is cleared and the game casts the hand
        // as usual.
        static bool UnseenHandPrefix(UnseenHand __instance)
        {
            try
            {
                // Only the state on the machine that controls this Seeker teleports; every other
                // copy runs the game's code unchanged.
                if (!unseenHandTeleport.Value || !__instance.isAuthority)
                {
                    return true;
                }
                UnseenHandPending pending;
                // An entry here means the release was already handled and the cast is being held.
                if (uhPending.TryGetValue(__instance, out pending))
                {
                    if (pending.fired)
                    {
                        return true;
                    }
                    GameObject ind = uhIndicator(__instance);
                    if (ind)
                    {
                        // The game's Update is skipped while holding, so the indicator is set back
                        // to the release spot here.
                        ind.transform.position = pending.position;
                    }
                    uhGood(__instance) = true;
                    // For example, a delay of 0.1 with 0.02-second fixed steps holds the cast for
                    // about five steps.
                    pending.timer -= Time.fixedDeltaTime;
                    if (pending.timer > 0f)
                    {
                        // Still counting down, so the game's FixedUpdate is skipped for this step.
                        return false;
                    }
                    pending.fired = true;
                    if (__instance.inputBank)
                    {
                        // Clearing the key lets the game's FixedUpdate treat the skill as released
                        // and cast the hand at the pinned indicator.
                        __instance.inputBank.skill2.down = false;
                    }
                    // Set again now that the camera has had time to follow the teleport.
                    UpdateSoundPosition(__instance.characterBody);
                    return true;
                }
                // Once the game has marked the skill released, nothing more is done.
                if (uhReleased(__instance))
                {
                    return true;
                }
                // Teleport only on the step where the placement is good and the key is up.
                if (!uhGood(__instance) || !__instance.inputBank || __instance.inputBank.skill2.down)
                {
                    return true;
                }
                GameObject indicator = uhIndicator(__instance);
                CharacterBody body = __instance.characterBody;
                if (!indicator || !body)
                {
                    return true;
                }
                // The spot is copied before teleporting, so moving the body does not change the
                // stored target.
                Vector3 spot = indicator.transform.position;
                TeleportHelper.TeleportBody(body, spot, false);
                UpdateSoundPosition(body);
                // With no delay, the game's FixedUpdate runs in this same step and casts the hand
                // right away.
                if (unseenHandFireDelay.Value <= 0f)
                {
                    return true;
                }
                // Add cannot meet a duplicate here because TryGetValue above found no entry; the
                // entry goes away with the state object.
                uhPending.Add(__instance, new UnseenHandPending { timer = unseenHandFireDelay.Value, position = spot });
                return false;
            }
            catch (Exception e)
            {
                MithrixRunTweaksPlugin.Log.LogWarning("Unseen Hand teleport: " + e.Message);
                // On any error, the game's own FixedUpdate still runs, so the skill keeps working
                // without the teleport.
                return true;
            }
        }

        // While the hand is held back, the game's own Update (which moves the
        // indicator) is skipped.
        static bool UnseenHandUpdatePrefix(UnseenHand __instance)
        {
            UnseenHandPending pending;
            // The game's Update runs whenever there is no held cast or the held cast has already
            // fired.
            return !uhPending.TryGetValue(__instance, out pending) || pending.fired;
        }

        // Moves the character's sound emitter to where it now stands.
        static void UpdateSoundPosition(CharacterBody body)
        {
            try
            {
                if (body)
                {
                    // Sets the sound engine's position for the body's game object to its current
                    // transform.
                    AkSoundEngine.SetObjectPosition(body.gameObject, body.transform);
                }
            }
            catch
            {
                // A failure here only leaves the sound where it was.
            }
        }

        /// <summary>
        /// Up to two decimals with invariant formatting, so 900 gives "900" and 8.333 gives "8.33",
        /// whatever the system locale.
        /// </summary>
        static string Num(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        static void ApplyDescriptions()
        {
            try
            {
                // The current language can be null early in startup; the language-change handler
                // covers a later load.
                if (!updateDescriptions.Value || Language.currentLanguage == null)
                {
                    return;
                }
                // Damage is scaled at both ends: with a multiplier of 3.5, "400%-700% damage"
                // becomes "1400%-2450% damage".
                Rewrite("SEEKER_SPECIAL_ALT1_DESCRIPTION",
                    "400%-700% damage", Num(400f * palmDamage.Value) + "%-" + Num(700f * palmDamage.Value) + "% damage",
                    "<style=cIsDamage>piercing</style>, spectral hand",
                    "<style=cIsDamage>piercing</style>, "
                    + (palmSize.Value > 1f ? "<style=cIsUtility>huge</style>, " : "")
                    + (palmSpeed.Value > 1f ? "<style=cIsUtility>fast</style>, " : "")
                    + (palmRange.Value > 0f ? "<style=cIsUtility>long-range</style> " : "")
                    + "spectral hand");
                // With teleport off, only the damage figure is replaced, and the teleport wording
                // is not added.
                Rewrite("SEEKER_SECONDARY_DESCRIPTION",
                    unseenHandTeleport.Value
                        ? new[]
                        {
                            "<style=cIsDamage>600% damage</style>", "<style=cIsDamage>" + Num(unseenHandDamage.Value) + "% damage</style>",
                            "from the ground, dealing", "from the ground and <style=cIsUtility>teleport</style> to it, dealing"
                        }
                        : new[]
                        {
                            "<style=cIsDamage>600% damage</style>", "<style=cIsDamage>" + Num(unseenHandDamage.Value) + "% damage</style>"
                        });
            }
            catch (Exception e)
            {
                MithrixRunTweaksPlugin.Log.LogWarning("Descriptions: " + e.Message);
            }
        }

        // Each pair is a piece of the token's original text and its
        // replacement. The replacements are always applied to the original text
        // (see originalText), so a changed setting is followed rather than
        // applied on top of an earlier rewrite.
        static void Rewrite(string token, params string[] pairs)
        {
            // Only the current language is rewritten; other languages are handled when they become
            // current.
            Language lang = Language.currentLanguage;
            // The key includes the language name, so each language's original text is kept
            // separately.
            string key = lang.name + "|" + token;
            string current = lang.GetLocalizedStringByToken(token);
            // A missing token comes back empty or as the token itself, and is left alone.
            if (string.IsNullOrEmpty(current) || current == token)
            {
                return;
            }
            string written;
            string source;
            // A token that reads something other than what was last written here, or that has no
            // record yet, is taken as a fresh original.
            if (!writtenText.TryGetValue(key, out written) || current != written || !originalText.TryGetValue(key, out source))
            {
                source = current;
                originalText[key] = current;
            }
            string text = source;
            // Swap the old text out for a placeholder first, so a replacement
            // that contains text a later pair looks for isn't replaced again.
            string[] tokens = new string[pairs.Length / 2];
            // Pairs are read two at a time as search and replacement; a piece not found leaves the
            // text as it was.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // The marker is a control character around the pair index, so pair 0 becomes that
                // character, 0, that character, which the game's text does not contain.
                tokens[i / 2] = "\u0001" + (i / 2) + "\u0001";
                text = text.Replace(pairs[i], tokens[i / 2]);
            }
            for (int i = 0; i < tokens.Length; i++)
            {
                // Markers are swapped for their replacements in a second pass, once every search
                // has already run.
                text = text.Replace(tokens[i], pairs[i * 2 + 1]);
            }
            // Writes only when something changed; writtenText then records the exact text, so the
            // next call can tell its own rewrite from a change made elsewhere.
            if (text != source)
            {
                lang.SetStringByToken(token, text);
                writtenText[key] = text;
            }
        }
    }
}
