// Stand-in for the RoR2 game's characters and combat: bodies, health and damage, items and buffs,
// Mithrix's vanilla super armor, effects, projectiles, Seeker's Unseen Hand and the sound engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex { Player = 1, Monster }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Monster;
    }

    public class Interactor : MonoBehaviour { }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
        }

        public ButtonState skill2;
        public Vector3 aimOrigin, aimDirection = Vector3.forward;
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> permanent = new Dictionary<ItemDef, int>();
        public event Action onInventoryChanged;

        public int GetItemCountPermanent(ItemDef item) => permanent.TryGetValue(item, out var n) ? n : 0;
        public int GetItemCountEffective(ItemDef item) => GetItemCountPermanent(item);

        public void GiveItemPermanent(ItemDef item, int count = 1)
        {
            permanent[item] = GetItemCountPermanent(item) + count;
            onInventoryChanged?.Invoke();
        }

        public void GiveItem(ItemDef item, int count = 1) => GiveItemPermanent(item, count);
    }

    public class CharacterBody : MonoBehaviour
    {
        public static event Action<CharacterBody> onBodyStartGlobal;

        public BodyIndex bodyIndex = BodyIndex.None;
        public Texture portraitIcon;
        public float baseMaxHealth = 100f, baseMaxShield, armor, radius = 1f;
        [NonSerialized] public CharacterMaster master;
        [NonSerialized] public float maxHealth, maxShield;
        private readonly List<(BuffDef buff, float until)> timedBuffs = new List<(BuffDef, float)>();

        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;

        private void Awake() => RecalculateStats();

        private void Start()
        {
            if (inventory) inventory.onInventoryChanged += RecalculateStats;
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        private void OnDestroy()
        {
            if (inventory) inventory.onInventoryChanged -= RecalculateStats;
        }

        // Each BoostHp gives +10% max health; a rise in max health is added to current health.
        public void RecalculateStats()
        {
            // Only BoostHp and the base values feed the stats in this stub, whereas the game's
            // RecalculateStats also weighs level, the other items and buffs, and sets armor,
            // damage, speed and regeneration.
            float before = maxHealth;
            int boost = inventory ? inventory.GetItemCountEffective(RoR2Content.Items.BoostHp) : 0;
            maxHealth = baseMaxHealth * (1f + 0.1f * boost);
            maxShield = baseMaxShield;
            var hc = healthComponent;
            if (hc && maxHealth > before) hc.health += maxHealth - before;
        }

        public void AddTimedBuff(BuffDef buffDef, float duration) => timedBuffs.Add((buffDef, Time.time + duration));
        public int GetBuffCount(BuffDef buffDef) => timedBuffs.Count(b => b.buff == buffDef && b.until > Time.time);
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
    }

    public class DamageInfo
    {
        public float damage;
        public DamageTypeCombo damageType;
        public bool rejected;
    }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1 << 1,
        BypassArmor = 1 << 3,
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health, shield, barrier, adaptiveArmorValue;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float fullHealth => body.maxHealth;
        public float fullShield => body.maxShield;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float Networkhealth { set => health = value; }
        public float Networkshield { set => shield = value; }
        public float Networkbarrier { set => barrier = value; }

        private void Awake()
        {
            health = fullHealth;
            shield = fullShield;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected) return;
            float damage = damageInfo.damage;
            if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = body.armor + adaptiveArmorValue;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            float before = health + shield + barrier;
            float fromBarrier = Mathf.Min(barrier, damage);
            barrier -= fromBarrier;
            damage -= fromBarrier;
            float fromShield = Mathf.Min(shield, damage);
            shield -= fromShield;
            health -= damage - fromShield;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && health < 1f) health = 1f;
            if (health < 0f) health = 0f;
            float lost = before - (health + shield + barrier);
            var items = body.inventory;
            if (lost > 0f && items && items.GetItemCountEffective(RoR2Content.Items.AdaptiveArmor) > 0)
                adaptiveArmorValue = Mathf.Min(400f, adaptiveArmorValue + lost / fullCombinedHealth * 100f * 30f);
            var armorController = GetComponent<BrotherSuperArmorController>();
            if (armorController) armorController.OnDamageDealtServer(damageInfo);
            // This stub destroys the body as soon as health reaches zero; in the game
            // HealthComponent does not destroy the object itself, and death goes through the
            // body's death handling instead.
            if (!alive) Destroy(gameObject);
        }
    }

    public class KarmaManager : MonoBehaviour
    {
        public static KarmaManager instance { get; private set; }
        public bool karmaEnabled;
        public int karma;

        private void Awake() => instance = this;
        public bool IsKarmaEnabled() => karmaEnabled;
        public int GetEffectiveKarma() => karma;
    }

    // Mithrix's vanilla super armor: a hit gives him the buff, when the run's Karma allows.
    public class BrotherSuperArmorController : MonoBehaviour
    {
        [SerializeField] private BuffDef buffToApply;
        [SerializeField] private int requiredKarma = 1;
        [SerializeField] private GameObject applicationEffectPrefab;
        [SerializeField] private float buffDuration = 1f;
        [NonSerialized] private CharacterBody body;

        private void Awake() => body = GetComponent<CharacterBody>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDamageDealtServer(DamageInfo damageInfo)
        {
            var karma = KarmaManager.instance;
            if (!body || !buffToApply || !karma || !karma.IsKarmaEnabled() || karma.GetEffectiveKarma() < requiredKarma) return;
            if (!body.HasBuff(buffToApply)) body.AddTimedBuff(buffToApply, buffDuration);
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public GameObject rootObject;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // The transmit argument and effectData.rootObject are ignored here, so nothing reaches
            // clients, whereas the game's EffectManager sends the effect over the network when
            // transmit is true.
            var effect = UnityEngine.Object.Instantiate(effectPrefab);
            effect.transform.position = effectData.origin;
            effect.transform.localScale = Vector3.one * effectData.scale;
        }
    }

    public static class TeleportHelper
    {
        /// <summary>
        /// The target is written to the transform as it is and forceOutOfVehicle has no effect in
        /// this stub, whereas the game's helper also takes the body out of a vehicle when asked.
        /// </summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle) =>
            body.transform.position = targetFootPosition;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }
    }

    public class ProjectileOverlapAttack : MonoBehaviour
    {
        public float damageCoefficient = 1f;
    }

    // Flies forward at its speed until its lifetime runs out.
    public class ProjectileSimple : MonoBehaviour
    {
        public float lifetime = 5f, desiredForwardSpeed;
        private float age;

        private void FixedUpdate()
        {
            transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            age += Time.fixedDeltaTime;
            if (age > lifetime) Destroy(gameObject);
        }
    }

    // Seeker's Palm Blast: sized on the server by Init, from its base size and the owner's Chakra.
    public class PalmBlastProjectileController : MonoBehaviour
    {
        [SerializeField] private float projectileSize = 1f;
        [SerializeField] private float bonusProjectileSizePerStack = 0.1f;
        [SerializeField] private float finalProjectileSpeed = 40f;
        [SerializeField] private float healingToApply;
        [SerializeField] private ProjectileOverlapAttack projectileOverlap;
        [SerializeField] private ProjectileSimple projectileSimple;
        private float healRadius;

        private void Start()
        {
            if (NetworkServer.active) Init();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            var controller = GetComponent<ProjectileController>();
            var owner = controller && controller.owner ? controller.owner.GetComponent<CharacterBody>() : null;
            float size = projectileSize + (owner ? owner.GetBuffCount(DLC2Content.Buffs.ChakraBuff) * bonusProjectileSizePerStack : 0f);
            transform.localScale = Vector3.one * size;
            healRadius = size;
            if (projectileSimple) projectileSimple.desiredForwardSpeed = finalProjectileSpeed;
        }
    }
}

namespace EntityStates.Seeker
{
    // Seeker's secondary: the indicator follows the aim onto the ground while the key is held;
    // letting go with a good placement brings the hand out of the ground there.
    public class UnseenHand : EntityState
    {
        public static float fistDamageCoefficient = 6f;
        private bool skillReleased, goodPlacement;
        private GameObject areaIndicatorInstance;

        public override void OnEnter()
        {
            areaIndicatorInstance = new GameObject("UnseenHandIndicator");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Update()
        {
            var bank = inputBank;
            if (!bank || !areaIndicatorInstance || bank.aimDirection.y >= 0f) { goodPlacement = false; return; }
            // The ground is taken as the plane y = 0 and found from the aim ray alone, whereas the
            // game places the indicator by casting the aim against the world.
            float t = -bank.aimOrigin.y / bank.aimDirection.y;
            areaIndicatorInstance.transform.position = bank.aimOrigin + bank.aimDirection * t;
            goodPlacement = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate()
        {
            if (skillReleased || !inputBank || inputBank.skill2.down) return;
            skillReleased = true;
            if (goodPlacement && areaIndicatorInstance)
            {
                var fist = new GameObject("UnseenHandFist");
                fist.transform.position = areaIndicatorInstance.transform.position;
                // The fist here only logs its damage and hits nothing, whereas the game's Unseen
                // Hand deals that damage where it comes out of the ground.
                Debug.Log("Unseen Hand: " + (fistDamageCoefficient * 100f) + "% damage at " + fist.transform.position + ".");
            }
            UnityEngine.Object.Destroy(areaIndicatorInstance);
            outer.SetNextState(new Idle());
        }
    }
}

// The sound engine: where each emitting object is heard from.
public static class AkSoundEngine
{
    public static readonly Dictionary<GameObject, Vector3> positions = new Dictionary<GameObject, Vector3>();

    /// <summary>
    /// This stub only records the position in the dictionary, whereas Wwise's SetObjectPosition
    /// hands it to the sound engine and returns a result code.
    /// </summary>
    public static void SetObjectPosition(GameObject gameObject, Transform transform) => positions[gameObject] = transform.position;
}
