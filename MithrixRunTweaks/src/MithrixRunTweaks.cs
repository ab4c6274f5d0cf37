/*
 * Adds independent server-side tweaks, and each section is skipped when a plugin with the matching
 * soft-dependency GUID is loaded. The Mithrix section hooks the health component's damage method
 * with two prefix/postfix pairs. One pair counts damage toward a per-phase threshold and, when it
 * is reached, refunds the overflow and grants a timed armor buff. The other pair softens large
 * single hits and lets adaptive armor grow without a cap. A static phase number, set from
 * encounter state changes and cleared at each stage start, picks the per-phase rule; before any
 * such state it falls back to the body name. The shrine section adds Mountain Shrine stacks to
 * each teleporter one frame after it starts, and can take their bonus drops back off the boss
 * reward count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace MithrixRunTweaks
{
    /// <summary>
    /// Plugin entry point. The soft dependencies only make those plugins load first when they are
    /// present; Awake checks for them again to turn off the overlapping section.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("custom.BossSuperArmor", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("custom.StageMountainShrines", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("custom.MiscellaneousBuffs", BepInDependency.DependencyFlags.SoftDependency)]
    public class MithrixRunTweaksPlugin : BaseUnityPlugin
    {
        public const string GUID    = "custom.MithrixRunTweaks";
        public const string NAME    = "MithrixRunTweaks";
        public const string VERSION = "1.0.0";

        internal static ManualLogSource Log;
        internal static MithrixRunTweaksPlugin Instance;

        /// <summary>
        /// Sets the static logger and instance before any section runs, because the hooks and the
        /// shrine coroutine reach them through these statics. One Harmony instance, keyed by the
        /// GUID, is shared by all sections.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Instance = this;
            Harmony h = new Harmony(GUID);
            // Presence is checked by GUID in the chainloader's plugin table. A match turns the
            // whole Mithrix section off, so none of its hooks or config entries are created.
            if (Chainloader.PluginInfos.ContainsKey("custom.BossSuperArmor"))
            {
                Log.LogWarning("BossSuperArmor is installed and already gives Mithrix these defenses; " +
                               "the Mithrix part of this mod is off.");
            }
            else
            {
                // Wrapped so that an exception in one section is logged and the other sections
                // still initialise. Patches applied before the throw stay in place.
                Safe("Mithrix defenses", () => MithrixDefenses.Init(Config, h));
            }

            if (Chainloader.PluginInfos.ContainsKey("custom.StageMountainShrines"))
            {
                Log.LogWarning("StageMountainShrines is installed; the Mountain Shrine part of this mod is off.");
            }
            else
            {
                Safe("Mountain Shrines", () => MountainShrines.Init(Config, h));
            }

            if (Chainloader.PluginInfos.ContainsKey("custom.MiscellaneousBuffs"))
            {
                Log.LogWarning("MiscellaneousBuffs is installed and already has the Seeker changes; the Seeker part of this mod is off.");
            }
            else
            {
                Safe("Seeker", () => SeekerChanges.Init(Config, h));
            }
        }

        /// <summary>
        /// Runs the action and logs any exception with the section label. Nothing is rethrown, so
        /// Awake always continues.
        /// </summary>
        static void Safe(string what, Action a)
        {
            try { a(); } catch (Exception e) { Log.LogError(what + ": " + e); }
        }

        /// <summary>
        /// Prefers the TakeDamageProcess(DamageInfo) overload and falls back to
        /// TakeDamage(DamageInfo). If neither exists the result is null, the later Patch call
        /// throws, and Safe logs it.
        /// </summary>
        internal static System.Reflection.MethodInfo TakeDamageMethod()
        {
            return AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new Type[] { typeof(DamageInfo) })
                ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage", new Type[] { typeof(DamageInfo) });
        }
    }

    /// <summary>
    /// Mithrix-only defenses. Hooks on the damage method grant timed super armor per phase, soften
    /// big hits and extend adaptive armor. A body-start hook adds HP and Adaptive Armor stacks.
    /// </summary>
    internal static class MithrixDefenses
    {
        /// <summary>
        /// These names are resolved to indices after the catalog loads; any name missing from the
        /// catalog is skipped.
        /// </summary>
        static readonly string[] MithrixBodies =
        {
            "BrotherBody", "BrotherHurtBody", "BrotherHurtBodyP3"
        };

        static ConfigEntry<bool> requireKarma, adaptiveEnabled;
        static ConfigEntry<int> adaptiveStacks;
        static ConfigEntry<float> healthMult, capPercent, excessMult;
        static ConfigEntry<bool> softCap;
        /// <summary>
        /// Filled by ResolveBodies on application load. Until then IsMithrix is false for every
        /// body.
        /// </summary>
        static readonly HashSet<BodyIndex> mithrixIdx = new HashSet<BodyIndex>();

        /// <summary>
        /// Per-phase super armor settings; one instance exists per configured phase.
        /// </summary>
        class Rule
        {
            public ConfigEntry<bool> enabled;
            public ConfigEntry<float> thresholdPercent, duration;
            /// <summary>
            /// Converts the percent to a fraction of max HP, floored at 0.001 so a zero or negative
            /// setting still needs some damage. For example, 20 gives 0.2.
            /// </summary>
            public float Threshold { get { return Mathf.Max(0.001f, thresholdPercent.Value / 100f); } }
        }
        /// <summary>
        /// Indexed directly by phase number. Slots 0 and 2 are never filled, so RuleFor yields null
        /// for phase 2 and none of this mod's super armor logic runs there.
        /// </summary>
        static readonly Rule[] rules = new Rule[5];    // 1..4

        static int requiredKarma = 1;                  // vanilla's value, fallback if the prefab can't be read
        /// <summary>
        /// Null until the prefab read completes; ArmorPrefix does nothing while it is null.
        /// </summary>
        static BuffDef armorBuff;
        /// <summary>
        /// Optional. When it is null the buff is still granted, just without the visual.
        /// </summary>
        static GameObject applicationEffect;
        static int mithrixPhase;                       // 0 = not yet known

        /// <summary>
        /// Must run before any hook fires, because every hook reads these config entries.
        /// </summary>
        internal static void Init(ConfigFile cfg, Harmony h)
        {
            requireKarma = cfg.Bind("Mithrix Super Armor", "RequireKarma", false,
                "Off (default): Mithrix always has the super armor, whether or not Karma is on. " +
                "On: only when the run's Karma meets his vanilla requirement (Karma 1).");

            // Only phases 1, 3 and 4 get rules. The defaults are 20%, 10% and 20% of max HP, each
            // with a one-second buff.
            rules[1] = MakeRule(cfg, 1, 20f, 1f);
            rules[3] = MakeRule(cfg, 3, 10f, 1f);
            rules[4] = MakeRule(cfg, 4, 20f, 1f);

            healthMult = cfg.Bind("Mithrix Health", "Phase1And3Multiplier", 2f,
                "Mithrix's max HP multiplier in phases 1 and 3 (phase 4 is unchanged). 1 = vanilla.");
            adaptiveEnabled = cfg.Bind("Mithrix Adaptive Armor", "Enabled", true,
                "Give Mithrix adaptive armor (vanilla Adaptive Armor with extra stacks and no cap). " +
                "Each phase starts from zero.");
            adaptiveStacks = cfg.Bind("Mithrix Adaptive Armor", "Stacks", 2,
                "Adaptive Armor stacks. Every stack gives +30 armor per 1% of max HP lost, with no cap; " +
                "it all decays at 40 armor per second.");
            softCap = cfg.Bind("Mithrix Soft Damage Cap", "Enabled", true,
                "Damage from a single hit above CapPercent of Mithrix's max HP is reduced. " +
                "Checked after armor.");
            capPercent = cfg.Bind("Mithrix Soft Damage Cap", "CapPercent", 5f,
                "Soft cap threshold, percent of max HP.");
            excessMult = cfg.Bind("Mithrix Soft Damage Cap", "ExcessMultiplier", 0.5f,
                "Multiplier for the part of a hit above the cap (0.5 = halved).");

            // vanilla's super armor buff, karma value and effect, read once from the prefab
            Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Brother/BrotherBody.prefab").Completed += handle =>
            {
                // Runs when loading completes. A failed load leaves Result null, which
                // ReadMithrixArmor handles by taking the fallback buff.
                ReadMithrixArmor(handle.Result);
            };
            // Body indices exist only after the catalogs load, so resolution waits for onLoad.
            RoR2Application.onLoad += ResolveBodies;
            // Clears the encounter phase so that a new stage falls back to body-name detection
            // until a phase state starts.
            Stage.onStageStartGlobal += a => { mithrixPhase = 0; };
            CharacterBody.onBodyStartGlobal += OnBodyStart;

            // super armor, adaptive armor and the soft cap all hook the damage method
            System.Reflection.MethodInfo tdp = MithrixRunTweaksPlugin.TakeDamageMethod();
            // First pair: the per-phase super armor threshold, with an ArmorHit state shared
            // between its prefix and postfix.
            h.Patch(tdp,
                prefix:  new HarmonyMethod(typeof(MithrixDefenses), "ArmorPrefix"),
                postfix: new HarmonyMethod(typeof(MithrixDefenses), "ArmorPostfix"));

            // Second pair, with its own state. Priority.First places CapPrefix ahead of
            // default-priority prefixes on this method, ArmorPrefix included.
            h.Patch(tdp,
                prefix:  new HarmonyMethod(typeof(Cap), "CapPrefix") { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(Cap), "CapPostfix"));

            // vanilla's own super armor is skipped while a rule for the current phase is on
            h.Patch(AccessTools.Method(typeof(BrotherSuperArmorController), "OnDamageDealtServer"),
                prefix: new HarmonyMethod(typeof(MithrixDefenses), "VanillaArmorPrefix"));

            // track the encounter phase from its state transitions
            h.Patch(AccessTools.Method(typeof(EntityStateMachine), "SetState", new Type[] { typeof(EntityState) }),
                postfix: new HarmonyMethod(typeof(MithrixDefenses), "SetStatePostfix"));

            // Reads rules 1, 3 and 4 directly; they exist because MakeRule filled them above.
            MithrixRunTweaksPlugin.Log.LogInfo("Mithrix defenses on: super armor every "
                + rules[1].thresholdPercent.Value + "% / " + rules[3].thresholdPercent.Value + "% / " + rules[4].thresholdPercent.Value
                + "% of max HP (phases 1 / 3 / 4), uncapped adaptive armor, soft damage cap, HP x"
                + healthMult.Value + " in phases 1 and 3.");
        }

        /// <summary>
        /// Binds three entries under a per-phase section. The threshold and duration passed in are
        /// only the defaults written into a new config file.
        /// </summary>
        static Rule MakeRule(ConfigFile cfg, int phase, float threshold, float duration)
        {
            string s = "Mithrix Super Armor - Phase " + phase;
            return new Rule
            {
                enabled = cfg.Bind(s, "Enabled", true,
                    "Give Mithrix super armor in phase " + phase + " (replaces his vanilla super armor values)."),
                thresholdPercent = cfg.Bind(s, "HealthThresholdPercent", threshold,
                    "Super armor starts every time this percent of max HP is lost."),
                duration = cfg.Bind(s, "Duration", duration, "Super armor duration in seconds."),
            };
        }

        /// <summary>
        /// Clears the set first so a repeated load keeps no stale indices. BodyIndex.None means the
        /// name was not found.
        /// </summary>
        static void ResolveBodies()
        {
            mithrixIdx.Clear();
            foreach (string n in MithrixBodies)
            {
                BodyIndex i = BodyCatalog.FindBodyIndex(n);
                if (i != BodyIndex.None) mithrixIdx.Add(i);
            }
        }

        /// <summary>
        /// Reads the controller's private fields by name through Traverse. A missing buff leaves
        /// armorBuff unchanged, and the last line falls back to DLC4Content's DamageReduction buff
        /// when none was read.
        /// </summary>
        static void ReadMithrixArmor(GameObject brotherPrefab)
        {
            try
            {
                BrotherSuperArmorController c = brotherPrefab ? brotherPrefab.GetComponentInChildren<BrotherSuperArmorController>(true) : null;
                if (c)
                {
                    Traverse t = Traverse.Create(c);
                    BuffDef b = t.Field("buffToApply").GetValue<BuffDef>();
                    if (b) armorBuff = b;
                    requiredKarma = t.Field("requiredKarma").GetValue<int>();
                    applicationEffect = t.Field("applicationEffectPrefab").GetValue<GameObject>();
                }
                else
                {
                    MithrixRunTweaksPlugin.Log.LogWarning("Mithrix's vanilla super armor wasn't found; using defaults.");
                }
            }
            catch (Exception e) { MithrixRunTweaksPlugin.Log.LogError(e); }

            if (!armorBuff) armorBuff = DLC4Content.Buffs.DamageReduction;
        }

        /// <summary>
        /// True only for a resolved Mithrix body index whose team is not the player team. A body
        /// without a TeamComponent still counts.
        /// </summary>
        internal static bool IsMithrix(CharacterBody b)
        {
            return b && b.bodyIndex != BodyIndex.None && mithrixIdx.Contains(b.bodyIndex)
                && (!b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Player);
        }

        /// <summary>
        /// A phase number from encounter state changes takes precedence. Before any is seen, the
        /// body name decides: BrotherHurtBodyP3 gives 3, BrotherHurtBody gives 4, and every other
        /// name, BrotherBody included, gives 1.
        /// </summary>
        static int Phase(CharacterBody b)
        {
            if (mithrixPhase > 0) return mithrixPhase;
            string n = BodyCatalog.GetBodyName(b.bodyIndex);
            if (n == "BrotherHurtBodyP3") return 3;
            if (n != "BrotherHurtBody") return 1;
            return 4;
        }

        /// <summary>
        /// Returns null for phase 2, whose slot is empty, and for any phase outside 1 to 4.
        /// </summary>
        static Rule RuleFor(CharacterBody b)
        {
            int p = Phase(b);
            return (p >= 1 && p < rules.Length) ? rules[p] : null;
        }

        /// <summary>
        /// Runs after every state machine's SetState. Only states whose full type name starts with
        /// the BrotherEncounter Phase prefix count, and the last character is parsed as the phase:
        /// a name ending in Phase3 sets 3. A non-digit last character leaves the phase unchanged.
        /// </summary>
        static void SetStatePostfix(EntityState newState)
        {
            if (newState == null) return;
            string n = newState.GetType().FullName;
            int p;
            if (n != null && n.StartsWith("EntityStates.Missions.BrotherEncounter.Phase", StringComparison.Ordinal)
                && int.TryParse(n.Substring(n.Length - 1), out p))
            {
                mithrixPhase = p;
            }
        }

        /// <summary>
        /// With RequireKarma off, the armor always applies. With it on, it needs a KarmaManager
        /// with karma enabled and effective karma at least the value read from the prefab.
        /// </summary>
        static bool KarmaAllows()
        {
            if (!requireKarma.Value) return true;
            KarmaManager k = KarmaManager.instance;
            if (!k || !k.IsKarmaEnabled()) return false;
            return k.GetEffectiveKarma() >= requiredKarma;
        }

        // returns false while our rule for the current phase is on, so vanilla's super armor doesn't run
        static bool VanillaArmorPrefix(BrotherSuperArmorController __instance)
        {
            // This check does not consult KarmaAllows. Whenever the rule for the current phase is
            // enabled, vanilla's super armor is skipped, even when this mod's armor is held back
            // by karma.
            try
            {
                if (!__instance) return true;
                // Reads the controller's body field first and falls back to a CharacterBody on the
                // same object. Any exception falls through and vanilla runs.
                CharacterBody body = Traverse.Create(__instance).Field("body").GetValue<CharacterBody>();
                if (!body) body = __instance.GetComponent<CharacterBody>();
                if (IsMithrix(body))
                {
                    Rule r = RuleFor(body);
                    if (r != null && r.enabled.Value) return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Per-body count of damage taken since the last super armor trigger. The phase of -1 makes
        /// sure the first tracked hit resets the count.
        /// </summary>
        internal class ArmorTracker : MonoBehaviour
        {
            public float damageAccumulated;
            public int phase = -1;
        }

        /// <summary>
        /// Carried from ArmorPrefix to ArmorPostfix through Harmony's __state. When tracked is
        /// false, the postfix returns at once.
        /// </summary>
        struct ArmorHit
        {
            public bool tracked, addedNonLethal;
            public float preHealth, preShield, preBarrier, allowed, duration;
        }

        /// <summary>
        /// Acts only on the server, for alive Mithrix bodies with an enabled rule, a loaded buff
        /// and karma allowed.
        /// </summary>
        static void ArmorPrefix(HealthComponent __instance, DamageInfo damageInfo, out ArmorHit __state)
        {
            __state = default(ArmorHit);
            try
            {
                if (!NetworkServer.active || damageInfo == null || !__instance || !__instance.alive) return;
                CharacterBody body = __instance.body;
                if (!IsMithrix(body)) return;
                Rule rule = RuleFor(body);
                if (rule == null || !rule.enabled.Value || !armorBuff || !KarmaAllows()) return;
                // Damage taken while the buff is active is not counted toward the next trigger.
                if (body.HasBuff(armorBuff)) return;

                // Added on the first tracked hit and reused afterwards.
                ArmorTracker t = body.GetComponent<ArmorTracker>() ?? body.gameObject.AddComponent<ArmorTracker>();
                int p = Phase(body);
                // A phase change restarts the count from zero.
                if (p != t.phase) { t.phase = p; t.damageAccumulated = 0f; }

                // Threshold in absolute HP: 20% of a 10000 combined pool is 2000. The pool is
                // floored at 1.
                float threshold = rule.Threshold * Mathf.Max(1f, __instance.fullCombinedHealth);
                __state.tracked = true;
                // Remaining budget before the trigger. With 1500 already taken, allowed is 500.
                __state.allowed = Mathf.Max(0f, threshold - t.damageAccumulated);
                __state.duration = Mathf.Max(0.05f, rule.duration.Value);
                // Snapshot of each pool so the postfix can measure the loss and refund it pool by
                // pool.
                __state.preHealth = __instance.health;
                __state.preShield = __instance.shield;
                __state.preBarrier = __instance.barrier;

                // If the budget is smaller than the whole pool, the hit is made non-lethal so
                // Mithrix survives it and the postfix can refund the overflow. A NonLethal flag
                // the caller already set is left alone and is not marked as added.
                if (__state.allowed < __state.preHealth + __state.preShield + __state.preBarrier
                    && (damageInfo.damageType.damageType & DamageType.NonLethal) == 0)
                {
                    damageInfo.damageType.damageType |= DamageType.NonLethal;
                    __state.addedNonLethal = true;
                }
            }
            catch (Exception e) { MithrixRunTweaksPlugin.Log.LogError(e); }
        }

        /// <summary>
        /// Measures the damage per pool. Below the budget it only accumulates; otherwise it refunds
        /// the part above the budget, resets the count and starts the timed buff.
        /// </summary>
        static void ArmorPostfix(HealthComponent __instance, DamageInfo damageInfo, ArmorHit __state)
        {
            if (!__state.tracked) return;
            try
            {
                // Removes only the flag this mod added, so the DamageInfo returns to its incoming
                // state for code that runs after.
                if (__state.addedNonLethal)
                    damageInfo.damageType.damageType &= ~DamageType.NonLethal;

                if (!__instance) return;
                CharacterBody body = __instance.body;
                ArmorTracker t = body ? body.GetComponent<ArmorTracker>() : null;
                if (!t) return;

                // Each drop is floored at zero, so a pool that grew during the hit does not count
                // as negative damage.
                float dh = Mathf.Max(0f, __state.preHealth - __instance.health);
                float ds = Mathf.Max(0f, __state.preShield - __instance.shield);
                float db = Mathf.Max(0f, __state.preBarrier - __instance.barrier);
                float total = dh + ds + db;
                if (total <= 0f) return;

                // For example, with allowed 500 and a 300 hit, the count grows from 1500 to 1800
                // and no buff is granted.
                if (total < __state.allowed)
                {
                    t.damageAccumulated += total;
                    return;
                }

                // With allowed 500 and an 800 hit, the excess is 300. It is returned to health
                // first, then shield, then barrier, each limited to what that pool lost.
                float excess = total - __state.allowed;
                if (__instance.alive && excess > 0f)
                {
                    float refundHealth = Mathf.Min(excess, dh); excess -= refundHealth;
                    float refundShield = Mathf.Min(excess, ds); excess -= refundShield;
                    float refundBarrier = Mathf.Min(excess, db);
                    // Written through the Network setters so the restored values reach clients.
                    if (refundHealth > 0f) __instance.Networkhealth = __instance.health + refundHealth;
                    if (refundShield > 0f) __instance.Networkshield = __instance.shield + refundShield;
                    if (refundBarrier > 0f) __instance.Networkbarrier = __instance.barrier + refundBarrier;
                }

                // Reset even when Mithrix died, so any later count starts fresh.
                t.damageAccumulated = 0f;
                if (__instance.alive && body)
                {
                    // The duration was floored at 0.05 seconds in the prefix.
                    body.AddTimedBuff(armorBuff, __state.duration);
                    if (applicationEffect)
                        EffectManager.SpawnEffect(applicationEffect, new EffectData
                        {
                            origin = body.corePosition,
                            rootObject = body.gameObject,
                            scale = body.radius
                        }, true);
                }
            }
            catch (Exception e) { MithrixRunTweaksPlugin.Log.LogError(e); }
        }

        // --- uncapped adaptive armor + soft damage cap ---

        // Harmony keeps one __state per patch class, so the cap's patches have a class of their own.
        static class Cap
        {
            /// <summary>
            /// hp is the combined pool before the hit and adaptive is the adaptive armor before it.
            /// An hp of -1 marks a hit the postfix ignores.
            /// </summary>
            struct CapHit
            {
                public float hp;
                public float adaptive;
            }

            /// <summary>
            /// Skips rejected hits. The state is filled before the soft cap check, so adaptive
            /// armor still updates when the cap is off or the damage is zero.
            /// </summary>
            static void CapPrefix(HealthComponent __instance, DamageInfo damageInfo, out CapHit __state)
            {
                __state = new CapHit { hp = -1f, adaptive = 0f };
                try
                {
                    if (!NetworkServer.active || damageInfo == null || damageInfo.rejected) return;
                    if (!__instance || !__instance.alive) return;
                    CharacterBody body = __instance.body;
                    if (!IsMithrix(body)) return;

                    __state.hp = __instance.health + __instance.shield + __instance.barrier;
                    __state.adaptive = __instance.adaptiveArmorValue;

                    if (!softCap.Value || damageInfo.damage <= 0f) return;
                    // the cap is on what the hit would do after armor
                    float factor = 1f;
                    // BypassArmor hits keep a factor of 1, so the cap applies to their raw damage.
                    if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
                    {
                        float armor = body.armor + __instance.adaptiveArmorValue;
                        // Armor multiplier: 100 armor gives 0.5. Negative armor gives a factor
                        // above 1, for example -100 gives 2 - 0.5 = 1.5.
                        factor = armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
                    }
                    float afterArmor = damageInfo.damage * factor;
                    // A 10000 pool with CapPercent 5 gives a cap of 500. A cap of zero or less
                    // turns the cap off.
                    float cap = __instance.fullCombinedHealth * Mathf.Max(0f, capPercent.Value) / 100f;
                    // Rescales the pre-armor damage so that its after-armor value becomes the cap
                    // plus the scaled excess. A 2000 hit at factor 0.5 is 1000 after armor; that
                    // becomes 500 + 500 × 0.5 = 750, so damage is set to 1500. ExcessMultiplier is
                    // clamped to 0..1.
                    if (cap > 0f && afterArmor > cap && factor > 0f)
                        damageInfo.damage = (cap + (afterArmor - cap) * Mathf.Clamp01(excessMult.Value)) / factor;
                }
                catch { }
            }

            /// <summary>
            /// Rebuilds adaptive armor from the pool lost over the whole hit: 30 armor per 1% of
            /// combined max HP per stack, added to the pre-hit value. It never lowers a value the
            /// damage method already set higher.
            /// </summary>
            static void CapPostfix(HealthComponent __instance, CapHit __state)
            {
                if (__state.hp < 0f || !__instance) return;
                try
                {
                    CharacterBody body = __instance.body;
                    if (!adaptiveEnabled.Value || !body || !body.inventory
                        || !RoR2Content.Items.AdaptiveArmor || __instance.fullCombinedHealth <= 0f)
                        return;
                    // Effective stacks count, including those given by OnBodyStart.
                    int stacks = body.inventory.GetItemCountEffective(RoR2Content.Items.AdaptiveArmor);
                    if (stacks <= 0) return;

                    float now = __instance.health + __instance.shield + __instance.barrier;
                    float a = __instance.adaptiveArmorValue;
                    // For example, losing 500 of a 10000 pool with 2 stacks adds 5 × 30 × 2 = 300
                    // to the pre-hit value.
                    if (now < __state.hp)
                        a = Mathf.Max(a, __state.adaptive + (__state.hp - now) / __instance.fullCombinedHealth * 100f * 30f * stacks);
                    if (a != __instance.adaptiveArmorValue)
                        __instance.adaptiveArmorValue = a;
                }
                catch { }
            }
        }

        // --- health and Adaptive Armor baseline ---

        internal class HealthGiven : MonoBehaviour { }

        /// <summary>
        /// Runs on the server at body start for each Mithrix body that has an inventory. HP and
        /// adaptive armor sit in separate try blocks, so a failure in one does not stop the other.
        /// </summary>
        static void OnBodyStart(CharacterBody b)
        {
            if (!NetworkServer.active || !IsMithrix(b) || !b.inventory) return;

            try
            {
                int phase = Phase(b);
                // Counts BoostHp stacks as the multiplier's excess in tenths, rounded: 2 gives 10,
                // and 1 or less gives none.
                int extra = Mathf.RoundToInt((healthMult.Value - 1f) * 10f);
                // Only phases 1 and 3 get the HP. The HealthGiven marker on the master stops a
                // second grant to the same master.
                if ((phase == 1 || phase == 3) && extra > 0 && b.master
                    && !b.master.GetComponent<HealthGiven>()
                    && RoR2Content.Items.BoostHp)
                {
                    b.master.gameObject.AddComponent<HealthGiven>();
                    b.inventory.GiveItem(RoR2Content.Items.BoostHp, extra);
                    MithrixRunTweaksPlugin.Log.LogInfo("Mithrix phase " + phase + ": HP x" + healthMult.Value + ".");
                }
            }
            catch (Exception e) { MithrixRunTweaksPlugin.Log.LogWarning("Mithrix HP: " + e.Message); }

            try
            {
                if (adaptiveEnabled.Value && RoR2Content.Items.AdaptiveArmor)
                {
                    int existing = b.inventory.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor);
                    int want = Mathf.Max(0, adaptiveStacks.Value);
                    // Tops permanent stacks up to the configured count and never removes stacks
                    // beyond it.
                    if (existing < want) b.inventory.GiveItemPermanent(RoR2Content.Items.AdaptiveArmor, want - existing);
                    MithrixRunTweaksPlugin.Log.LogInfo("Adaptive armor on " + BodyCatalog.GetBodyName(b.bodyIndex)
                        + ": " + Mathf.Max(existing, want) + " stacks, no cap.");
                }
            }
            catch (Exception e) { MithrixRunTweaksPlugin.Log.LogWarning("Adaptive armor setup: " + e.Message); }
        }
    }

    /// <summary>
    /// Adds Mountain Shrine stacks to each teleporter on the server. Unless ExtraRewards is on, it
    /// subtracts their bonus drops once.
    /// </summary>
    internal static class MountainShrines
    {
        static ConfigEntry<int> stacks;
        static ConfigEntry<bool> extraRewards;
        /// <summary>
        /// Looked up by name. When it is null, ApplyStacks does nothing.
        /// </summary>
        static System.Reflection.MethodInfo addShrineStack;

        internal static void Init(ConfigFile cfg, Harmony h)
        {
            stacks = cfg.Bind("Mountain Shrines", "StacksPerStage", 2,
                "Number of Mountain Shrine effects applied to every stage's teleporter (every loop too). 0 = off.");
            extraRewards = cfg.Bind("Mountain Shrines", "ExtraRewards", false,
                "If true, the added Mountain Shrine effects also grant their extra boss item drops. " +
                "Shrines you activate yourself always give rewards.");

            addShrineStack = AccessTools.Method(typeof(TeleporterInteraction), "AddShrineStack");

            // The Start postfix schedules the stacks. The DropRewards prefix runs first among
            // prefixes, so later prefixes see the reduced count.
            h.Patch(AccessTools.Method(typeof(TeleporterInteraction), "Start"),
                postfix: new HarmonyMethod(typeof(MountainShrines), "TeleporterStartPostfix"));

            h.Patch(AccessTools.Method(typeof(BossGroup), "DropRewards"),
                prefix: new HarmonyMethod(typeof(MountainShrines), "DropRewardsPrefix") { priority = Priority.First });

            MithrixRunTweaksPlugin.Log.LogInfo("Mountain Shrines: " + stacks.Value + " on every stage's teleporter.");
        }

        /// <summary>
        /// Kept on the teleporter's GameObject, so the record belongs to that teleporter and is
        /// destroyed with it.
        /// </summary>
        internal class AddedStacks : MonoBehaviour
        {
            public int count;        // stacks this mod has added to the teleporter
            /// <summary>
            /// Makes the subtraction happen only once per teleporter, even if DropRewards runs
            /// again.
            /// </summary>
            public bool consumed;    // extra rewards already taken off the next DropRewards
        }

        /// <summary>
        /// The coroutine runs on the plugin instance, because a static class cannot start one.
        /// </summary>
        static void TeleporterStartPostfix(TeleporterInteraction __instance)
        {
            if (NetworkServer.active && __instance && Run.instance && stacks.Value > 0)
                MithrixRunTweaksPlugin.Instance.StartCoroutine(ApplyStacks(__instance, stacks.Value));
        }

        static IEnumerator ApplyStacks(TeleporterInteraction tp, int n)
        {
            // Waits one frame after Start before touching the teleporter. The object is re-checked
            // because it may have been destroyed in the meantime.
            yield return null;
            if (!tp || addShrineStack == null) yield break;

            int added = 0;
            for (int i = 0; i < n; i++)
            {
                // Stops at the first failing invocation; only successful ones are counted.
                try { addShrineStack.Invoke(tp, null); added++; }
                catch (Exception e) { MithrixRunTweaksPlugin.Log.LogError(e); break; }
            }
            AddedStacks rec = tp.GetComponent<AddedStacks>() ?? tp.gameObject.AddComponent<AddedStacks>();
            // Adds to any earlier count instead of replacing it.
            rec.count += added;
            MithrixRunTweaksPlugin.Log.LogInfo("Applied " + added + " Mountain Shrine stack(s) to the teleporter.");
        }

        // The added stacks' share of bonusRewardCount (tracked on the teleporter) is taken off once,
        // so the shrines you activate give their rewards and only the added stacks give none.
        static void DropRewardsPrefix(BossGroup __instance)
        {
            try
            {
                // Does nothing when extra rewards are wanted, off the server, or for a boss group
                // other than the current teleporter's.
                if (extraRewards.Value || !NetworkServer.active || !__instance) return;
                TeleporterInteraction tp = TeleporterInteraction.instance;
                if (!tp || tp.bossGroup != __instance) return;
                AddedStacks rec = tp.GetComponent<AddedStacks>();
                if (!rec || rec.count <= 0 || rec.consumed) return;
                // For example, a bonusRewardCount of 3 with 2 added stacks leaves 1. The result is
                // clamped at zero.
                __instance.bonusRewardCount = Mathf.Max(0, __instance.bonusRewardCount - rec.count);
                rec.consumed = true;
            }
            catch (Exception e) { MithrixRunTweaksPlugin.Log.LogError(e); }
        }
    }
}
