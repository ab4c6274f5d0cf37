// MithrixRunTweaks on the RoR2 stand-in: M1-M8, each through the plug-in the loader created.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.Missions.BrotherEncounter;
using EntityStates.Seeker;
using HarmonyLib;
using MithrixRunTweaks;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests;

public class MithrixTests
{
    // The plug-ins that already do a part of the mod.
    [BepInPlugin("custom.BossSuperArmor", "BossSuperArmor", "1.0.0")] public class BossSuperArmorPlugin : BaseUnityPlugin { }
    [BepInPlugin("custom.StageMountainShrines", "StageMountainShrines", "1.0.0")] public class StageMountainShrinesPlugin : BaseUnityPlugin { }
    [BepInPlugin("custom.MiscellaneousBuffs", "MiscellaneousBuffs", "1.0.0")] public class MiscellaneousBuffsPlugin : BaseUnityPlugin { }

    /// <summary>
    /// xUnit makes a new instance for every test, so each test begins in a fresh lobby with a new
    /// run started.
    /// </summary>
    public MithrixTests()
    {
        RoR2World.ToLobby();
        RoR2World.StartRun();
    }

    // A setting of the plug-in, set for one test and put back after.
    internal static IDisposable Set<T>(ConfigEntry<T> entry, T value)
    {
        T was = entry.Value;
        entry.Value = value;
        // The undo holds the earlier value, so a using block puts it back even when an assertion
        // inside the block throws.
        return new TestHost.Undo(() => entry.Value = was);
    }

    /// <summary>
    /// Reads a static field of the given type by reflection and returns the entry itself, so that
    /// Set can change its Value and later restore it.
    /// </summary>
    internal static ConfigEntry<T> Setting<T>(Type part, string field) => Traverse.Create(part).Field(field).GetValue<ConfigEntry<T>>();

    /// <summary>
    /// Reads the static rules array of MithrixDefenses, takes the element at index phase, and reads
    /// the named entry from that element. The tests pair index 1 with Phase1.
    /// </summary>
    private static ConfigEntry<T> Rule<T>(int phase, string field) =>
        Traverse.Create(Traverse.Create(typeof(MithrixDefenses)).Field("rules").GetValue<Array>().GetValue(phase)).Field(field).GetValue<ConfigEntry<T>>();

    /// <summary>
    /// With the soft cap on, hit sizes shrink even when armor is bypassed (see
    /// SoftCap_WithNegativeArmorAndBypassArmor), so the super-armor tests switch it off to see raw
    /// amounts.
    /// </summary>
    private static IDisposable NoSoftCap() => Set(Setting<bool>(typeof(MithrixDefenses), "softCap"), false);

    // Mithrix as the game spawns him: his master's body, started on the next frame.
    private static CharacterMaster Master()
    {
        var go = new GameObject("BrotherMaster");
        var master = go.AddComponent<CharacterMaster>();
        // The inventory is attached by hand so that items can be given or counted on the master
        // before any body spawns, as M4 does.
        master.inventory = go.AddComponent<Inventory>();
        return master;
    }

    /// <summary>
    /// A master passed in is reused, which lets M4 respawn on the same inventory. The team is set
    /// after spawning, and the single frame lets the body start up before any hit.
    /// </summary>
    private static CharacterBody Spawn(GameObject prefab, CharacterMaster master = null, TeamIndex team = TeamIndex.Monster)
    {
        master = master ? master : Master();
        master.bodyPrefab = prefab;
        var body = master.SpawnBody(new CharacterMaster.SpawnBodyArgs { spawnPointPosition = new Vector3(0, 0, 50), spawnPointRotation = Quaternion.identity });
        body.teamComponent.teamIndex = team;
        Host.Frame();
        return body;
    }

    /// <summary>
    /// Damage goes straight into TakeDamageProcess. The default BypassArmor keeps armor out of the
    /// numbers, and the info is returned so a test can check its damage type afterward.
    /// </summary>
    private static DamageInfo Hit(CharacterBody body, float damage, DamageType type = DamageType.BypassArmor)
    {
        var info = new DamageInfo { damage = damage, damageType = new DamageTypeCombo { damageType = type } };
        body.healthComponent.TakeDamageProcess(info);
        return info;
    }

    /// <summary>
    /// Later Spawn calls in the same test take their phase from this state machine's state.
    /// </summary>
    private static void Encounter(EntityState phase) => new GameObject("BrotherEncounter").AddComponent<EntityStateMachine>().SetNextState(phase);

    private static int PatchCount(System.Reflection.MethodBase m)
    {
        var p = Harmony.GetPatchInfo(m);
        // Counts every kind of Harmony patch on the method, and gives 0 when the method has no
        // patch info at all.
        return p == null ? 0 : p.Prefixes.Count + p.Postfixes.Count + p.Transpilers.Count + p.Finalizers.Count;
    }

    [Fact]
    public void M1_Load_PartsSetUpOrLogThePluginThatHasThem()
    {
        // These lines come from the loader's first start of the plug-in and show the Mithrix,
        // shrine and Seeker parts set themselves up.
        Assert.Contains("Mithrix defenses on: super armor every 20% / 10% / 20%", RoR2World.BootLog);
        Assert.Contains("Mountain Shrines: 2 on every stage's teleporter.", RoR2World.BootLog);
        Assert.Contains("Seeker Unseen Hand cooldown 6s -> 5s", RoR2World.BootLog);

        var patched = new System.Reflection.MethodBase[]
        {
            MithrixRunTweaksPlugin.TakeDamageMethod(), AccessTools.Method(typeof(BrotherSuperArmorController), "OnDamageDealtServer"),
            AccessTools.Method(typeof(EntityStateMachine), "SetState"), AccessTools.Method(typeof(TeleporterInteraction), "Start"),
            AccessTools.Method(typeof(BossGroup), "DropRewards"), AccessTools.Method(typeof(PalmBlastProjectileController), "Init"),
            AccessTools.Method(typeof(ProjectileController), "Start"), AccessTools.Method(typeof(UnseenHand), "FixedUpdate"),
            AccessTools.Method(typeof(UnseenHand), "Update"),
        };
        // The counts are taken before the second load, so equal counts afterward show that the
        // second load added no patches.
        var counts = patched.Select(PatchCount).ToArray();
        Assert.All(counts, c => Assert.True(c > 0));
        // The second start overwrites the loader's plug-in table and the plug-in's static Instance
        // and Log. Both are saved here and restored in finally.
        var kept = TestHost.KeepPluginInfos();
        var (instance, log) = (MithrixRunTweaksPlugin.Instance, MithrixRunTweaksPlugin.Log);
        try
        {
            // Each of the other three plug-ins already covers one part, so a warning is expected
            // for each of them.
            Chainloader.Start(typeof(MithrixRunTweaksPlugin), typeof(BossSuperArmorPlugin), typeof(StageMountainShrinesPlugin), typeof(MiscellaneousBuffsPlugin));
            Assert.Contains("[Warning:MithrixRunTweaks] BossSuperArmor is installed", TestHost.Log);
            Assert.Contains("[Warning:MithrixRunTweaks] StageMountainShrines is installed", TestHost.Log);
            Assert.Contains("[Warning:MithrixRunTweaks] MiscellaneousBuffs is installed", TestHost.Log);
            Assert.Equal(counts, patched.Select(PatchCount).ToArray());
            // The second instance's object is destroyed so that it doesn't outlive the test.
            UnityEngine.Object.DestroyImmediate(Chainloader.PluginInfos[MithrixRunTweaksPlugin.GUID].Instance.gameObject);
        }
        finally
        {
            (MithrixRunTweaksPlugin.Instance, MithrixRunTweaksPlugin.Log) = (instance, log);
            kept.Dispose();
        }
    }

    [Fact]
    public void M2_SuperArmor_RefundsPastTheThresholdAndBuffs()
    {
        using var _ = NoSoftCap();
        var body = Spawn(RoR2World.BrotherBody);
        var hc = body.healthComponent;
        // A 20% step of the 20000 pool is 4000. The 3000 hit stays under it, so it lands in full
        // and gives no buff.
        Assert.Equal(20000f, hc.fullCombinedHealth);

        Hit(body, 3000f);
        Assert.Equal(17000f, hc.health);
        Assert.False(body.HasBuff(RoR2World.BrotherArmor));

        // A hit far over the step leaves exactly 16000, which is 80% of 20000. The damage type is
        // unchanged, and both the armor buff and its effect appear at the body's core.
        var info = Hit(body, 1e6f);
        Assert.Equal(16000f, hc.health);
        Assert.Equal(DamageType.BypassArmor, info.damageType.damageType);
        Assert.True(body.HasBuff(RoR2World.BrotherArmor));
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "BrotherArmorEffect(Clone)" && t.position == body.corePosition);

        // While buffed, a 3000 hit still lands in full, leaving 13000. After 1.1 seconds a huge
        // hit stops at 9000.
        Hit(body, 3000f);
        Assert.Equal(13000f, hc.health);
        TestHost.Seconds(1.1f);
        Hit(body, 1e6f);
        Assert.Equal(9000f, hc.health);
    }

    [Fact]
    public void SuperArmor_AllowanceAndRefundAcrossPools()
    {
        using var _ = NoSoftCap();
        var hc = Spawn(RoR2World.BrotherBody).healthComponent;
        // 3900 of the 4000 step is used here, then barrier and shield are set by hand.
        Hit(hc.body, 3900f);
        (hc.barrier, hc.shield) = (200f, 300f);

        // Of the 600, only the 100 left in the step is kept, and it comes out of barrier first.
        // Health and shield stay the same, and the buff starts.
        Hit(hc.body, 600f);
        Assert.Equal((16100f, 300f, 100f), (hc.health, hc.shield, hc.barrier));
        Assert.True(hc.body.HasBuff(RoR2World.BrotherArmor));
    }

    [Fact]
    public void SuperArmor_PhaseFromEncounterElseBodyName()
    {
        using var _ = NoSoftCap();
        // Each call spawns on a new master and hits once with far more than the pool, so the
        // health left shows which step applied.
        float Left(GameObject prefab)
        {
            var body = Spawn(prefab);
            Hit(body, 1e6f);
            return body.healthComponent.health;
        }
        // With no encounter, the phase follows the body: 10% for the P3 body, 20% of the hurt
        // body's 10000 pool (see M4), and 20% for the plain body.
        Assert.Equal(18000f, Left(RoR2World.BrotherHurtBodyP3));
        Assert.Equal(8000f, Left(RoR2World.BrotherHurtBody));
        Assert.Equal(16000f, Left(RoR2World.BrotherBody));

        // Once an encounter state exists, it decides the phase over the body name.
        Encounter(new Phase3());
        Assert.Equal(18000f, Left(RoR2World.BrotherBody));
        Encounter(new Phase4());
        Assert.Equal(8000f, Left(RoR2World.BrotherHurtBodyP3));
    }

    [Fact]
    public void VanillaSuperArmor_SkippedOnlyWhereARuleIsOn()
    {
        var karma = new GameObject("KarmaManager").AddComponent<KarmaManager>();
        (karma.karmaEnabled, karma.karma) = (true, 1);
        // 100 damage is far below any step, so a buff here can come only from the vanilla
        // controller.
        bool VanillaBuffs()
        {
            var body = Spawn(RoR2World.BrotherBody);
            Hit(body, 100f);
            return body.HasBuff(RoR2World.BrotherArmor);
        }
        // In Phase1 the rule at index 1 is on, so the vanilla buff is skipped. Turning that rule
        // off brings the buff back, and Phase2 is expected to get it as well.
        Encounter(new Phase1());
        Assert.False(VanillaBuffs());
        using (Set(Rule<bool>(1, "enabled"), false)) Assert.True(VanillaBuffs());
        Encounter(new Phase2());
        Assert.True(VanillaBuffs());
    }

    [Fact]
    public void SuperArmor_KarmaWhenRequired_NotOnPlayerTeam()
    {
        using var _ = NoSoftCap();
        using var __ = Set(Setting<bool>(typeof(MithrixDefenses), "requireKarma"), true);
        var karma = new GameObject("KarmaManager").AddComponent<KarmaManager>();
        // With requireKarma on, the huge hit kills unless the manager is enabled with karma 1 and
        // the body isn't on the player team.
        bool Survives(TeamIndex team = TeamIndex.Monster)
        {
            var body = Spawn(RoR2World.BrotherBody, team: team);
            Hit(body, 1e6f);
            return body.healthComponent.alive;
        }
        Assert.False(Survives());
        karma.karmaEnabled = true;
        Assert.False(Survives());
        karma.karma = 1;
        Assert.True(Survives());
        Assert.False(Survives(TeamIndex.Player));
    }

    [Fact]
    public void M3_SoftCapAndUncappedAdaptiveArmor()
    {
        var hc = Spawn(RoR2World.BrotherBody).healthComponent;
        // The soft cap is left at its setting and the damage type is Generic, so the 3000 hit
        // lands as 2000 and adaptive armor reaches 600.
        Hit(hc.body, 3000f, DamageType.Generic);
        Assert.Equal(18000f, hc.health);
        Assert.Equal(600f, hc.adaptiveArmorValue, 0.01);

        // The 14000 hit takes only 1500, and adaptive armor grows on to 1050.
        Hit(hc.body, 14000f, DamageType.Generic);
        Assert.Equal(16500f, hc.health, 0.1);
        Assert.Equal(1050f, hc.adaptiveArmorValue, 0.1);
    }

    [Fact]
    public void SoftCap_WithNegativeArmorAndBypassArmor()
    {
        var body = Spawn(RoR2World.BrotherBody);
        var hc = body.healthComponent;
        body.armor = -100f;
        // With armor at -100, the 1000 hit costs 1250.
        Hit(body, 1000f, DamageType.Generic);
        Assert.Equal(18750f, hc.health, 0.1);
        // Adaptive armor from the first hit is cleared so it can't reduce the second. The 1500 hit
        // that bypasses armor also costs 1250, so the soft cap applies without armor too.
        hc.adaptiveArmorValue = 0f;
        Hit(body, 1500f);
        Assert.Equal(17500f, hc.health, 0.1);
    }

    [Fact]
    public void M4_HpOncePerMasterAndAdaptiveStacksOnSpawn()
    {
        var body = Spawn(RoR2World.BrotherBody);
        var items = body.inventory;
        Assert.Equal((20000f, 20000f, 10, 2), (body.maxHealth, body.healthComponent.health, items.GetItemCountEffective(RoR2Content.Items.BoostHp), items.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor)));

        // Respawning on the same master as the P3 body adds no more BoostHp or AdaptiveArmor.
        Spawn(RoR2World.BrotherHurtBodyP3, body.master);
        Assert.Equal((10, 2), (items.GetItemCountEffective(RoR2Content.Items.BoostHp), items.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor)));

        // A fresh master already holding one AdaptiveArmor ends with 2, not 3, and gets no BoostHp
        // for the hurt body, whose max is 10000.
        var master = Master();
        master.inventory.GiveItemPermanent(RoR2Content.Items.AdaptiveArmor);
        var p4 = Spawn(RoR2World.BrotherHurtBody, master);
        Assert.Equal((10000f, 0, 2), (p4.maxHealth, master.inventory.GetItemCountEffective(RoR2Content.Items.BoostHp), master.inventory.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor)));
    }

    private static TeleporterInteraction Teleporter()
    {
        var go = new GameObject("Teleporter");
        var tp = go.AddComponent<TeleporterInteraction>();
        tp.bossGroup = go.AddComponent<BossGroup>();
        // Stacks are still 0 after the first frame. The second frame brings the added shrine
        // stacks, so every caller sees them already in place.
        Host.Frame();
        Assert.Equal(0, tp.shrineBonusStacks);
        Host.Frame();
        return tp;
    }

    [Fact]
    public void M5_MountainShrines_AddedStacksGiveNoExtraRewards()
    {
        var tp = Teleporter();
        Assert.Equal((2, 2), (tp.shrineBonusStacks, tp.bossGroup.bonusRewardCount));
        // A player's stack raises the count to 3. After the drop, the bonus count reads 1 and each
        // player gets 2 droplets, so the mod's two stacks added no rewards.
        tp.AddShrineStack();
        tp.bossGroup.DropRewards();
        Assert.Equal((3, 1), (tp.shrineBonusStacks, tp.bossGroup.bonusRewardCount));
        Assert.Equal(2 * PlayerCharacterMasterController.instances.Count, UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "PickupDroplet"));
    }

    [Fact]
    public void MountainShrines_ShareTakenOnce_AllKeptWithExtraRewards()
    {
        var tp = Teleporter();
        // Dropping twice takes the mod's share off only once, so the count ends at 0 rather than
        // below it.
        tp.bossGroup.DropRewards();
        tp.bossGroup.DropRewards();
        Assert.Equal(0, tp.bossGroup.bonusRewardCount);
        // The first teleporter is removed so the second one is the only one in the scene.
        UnityEngine.Object.DestroyImmediate(tp.gameObject);

        // With extraRewards on, the share is kept and the count stays at 2.
        using var _ = Set(Setting<bool>(typeof(MountainShrines), "extraRewards"), true);
        tp = Teleporter();
        tp.bossGroup.DropRewards();
        Assert.Equal(2, tp.bossGroup.bonusRewardCount);
    }
}

public class SeekerTests
{
    /// <summary>
    /// These tests go back to the lobby without starting a run.
    /// </summary>
    public SeekerTests() => RoR2World.ToLobby();

    private static GameObject PalmBlast()
    {
        var prefab = Host.Prefab("SeekerPalmBlast");
        prefab.AddComponent<ProjectileController>();
        // The controller's private fields are wired to the prefab's own components, and the base
        // healing is set to 100 so the scaled value can be read.
        var t = Traverse.Create(prefab.AddComponent<PalmBlastProjectileController>());
        t.Field("healingToApply").SetValue(100f);
        t.Field("projectileOverlap").SetValue(prefab.AddComponent<ProjectileOverlapAttack>());
        t.Field("projectileSimple").SetValue(prefab.AddComponent<ProjectileSimple>());
        return prefab;
    }

    [Fact]
    public void M6_PalmBlast_ScaledToRange_ClientCopySized()
    {
        var owner = UnityEngine.Object.Instantiate(RoR2World.SeekerBody).GetComponent<CharacterBody>();
        owner.AddTimedBuff(DLC2Content.Buffs.ChakraBuff, 10f);
        owner.AddTimedBuff(DLC2Content.Buffs.ChakraBuff, 10f);
        var prefab = PalmBlast();

        var palm = UnityEngine.Object.Instantiate(prefab);
        palm.GetComponent<ProjectileController>().owner = owner.gameObject;
        // One frame lets the projectile start and read its owner, who has two Chakra buff stacks.
        Host.Frame();
        var t = Traverse.Create(palm.GetComponent<PalmBlastProjectileController>());
        var simple = palm.GetComponent<ProjectileSimple>();
        // Scale and heal radius are both 4.2. Healing of 350 is the base 100 times the same 3.5
        // that becomes the damage coefficient.
        Assert.Equal(4.2f, palm.transform.localScale.x, 0.001);
        Assert.Equal(4.2f, t.Field("healRadius").GetValue<float>(), 0.001);
        Assert.Equal(350f, t.Field("healingToApply").GetValue<float>(), 0.001);
        Assert.Equal(3.5f, palm.GetComponent<ProjectileOverlapAttack>().damageCoefficient, 0.001);
        Assert.Equal((60f, 25f), (simple.desiredForwardSpeed, simple.lifetime));

        // With the server off, this copy stands for a client's instance, which must still be
        // sized. The finally turns the server back on for later tests.
        NetworkServer.active = false;
        try
        {
            var copy = UnityEngine.Object.Instantiate(prefab);
            copy.GetComponent<ProjectileController>().owner = owner.gameObject;
            Host.Frame();
            Assert.Equal(4.2f, copy.transform.localScale.x, 0.001);
        }
        finally { NetworkServer.active = true; }
    }

    [Fact]
    public void M7_UnseenHand_CooldownDamageAndTeleport()
    {
        // The cooldown of 5 and the fist coefficient of 9 are set at load, before any use of the
        // skill.
        Assert.Equal((5f, 9f), (RoR2World.UnseenHandSkill.baseRechargeInterval, UnseenHand.fistDamageCoefficient));
        var body = UnityEngine.Object.Instantiate(RoR2World.SeekerBody).GetComponent<CharacterBody>();
        var bank = body.GetComponent<InputBankTest>();
        (bank.skill2.down, bank.aimOrigin, bank.aimDirection) = (true, new Vector3(0, 10, 0), new Vector3(0, -1, 1));
        body.GetComponent<EntityStateMachine>().SetNextState(new UnseenHand());
        Host.Frame();

        // Releasing the button teleports the body to that spot and moves its sound position along
        // with it.
        bank.skill2.down = false;
        Host.Frame();
        var spot = new Vector3(0, 0, 10);
        Assert.Equal(spot, body.transform.position);
        Assert.Equal(spot, AkSoundEngine.positions[body.gameObject]);
        // A new aim toward (10,0,0) no longer moves the indicator, which stays on the spot.
        bank.aimDirection = new Vector3(1, -1, 0);
        Host.Frame();
        Assert.Equal(spot, Traverse.Create(body.GetComponent<EntityStateMachine>().state).Field("areaIndicatorInstance").GetValue<GameObject>().transform.position);
        // No fist has landed yet. After 0.2 seconds it hits the spot at 900% (coefficient 9), and
        // the state machine returns to Idle.
        Assert.DoesNotContain("Unseen Hand:", TestHost.Log);

        TestHost.Seconds(0.2f);
        Assert.Contains("Unseen Hand: 900% damage at (0.00, 0.00, 10.00).", TestHost.Log);
        Assert.IsType<Idle>(body.GetComponent<EntityStateMachine>().state);
    }

    private const string Secondary = "SEEKER_SECONDARY_DESCRIPTION";

    [Fact]
    public void M8_Descriptions_RewrittenUnlessTurnedOff()
    {
        Assert.Equal("Fire a <style=cIsDamage>piercing</style>, <style=cIsUtility>huge</style>, <style=cIsUtility>fast</style>, <style=cIsUtility>long-range</style> spectral hand for <style=cIsDamage>1400%-2450% damage</style>.",
            Language.GetString("SEEKER_SPECIAL_ALT1_DESCRIPTION"));
        Assert.Equal("Summon a hand from the ground and <style=cIsUtility>teleport</style> to it, dealing <style=cIsDamage>900% damage</style>.", Language.GetString(Secondary));

        // A German text with its own 600% figure. updateDescriptions is off only while the
        // language switches, so this text is left as it is.
        Language.SetStrings("de", new System.Collections.Generic.Dictionary<string, string> { [Secondary] = "Hand, <style=cIsDamage>600% damage</style>." });
        try
        {
            using (MithrixTests.Set(MithrixTests.Setting<bool>(typeof(SeekerChanges), "updateDescriptions"), false)) Language.SetCurrentLanguage("de");
            Assert.Equal("Hand, <style=cIsDamage>600% damage</style>.", Language.GetString(Secondary));
        }
        finally { Language.SetCurrentLanguage("en"); }
    }

    [Fact]
    public void Descriptions_RewrittenFromTheOriginalAfterASettingChange()
    {
        try
        {
            // A setting of 1000 appears as 1000%, and with teleport off the teleport clause is
            // dropped. Switching the language rebuilds the text.
            using (MithrixTests.Set(MithrixTests.Setting<float>(typeof(SeekerChanges), "unseenHandDamage"), 1000f))
            using (MithrixTests.Set(MithrixTests.Setting<bool>(typeof(SeekerChanges), "unseenHandTeleport"), false))
            {
                Language.SetCurrentLanguage("en");
                Assert.Equal("Summon a hand from the ground, dealing <style=cIsDamage>1000% damage</style>.", Language.GetString(Secondary));
            }
        }
        finally { Language.SetCurrentLanguage("en"); }
        // Once the settings are restored and English is loaded again, the text is rebuilt from the
        // original with 900% and the teleport clause, not from the 1000% version.
        Assert.Equal("Summon a hand from the ground and <style=cIsUtility>teleport</style> to it, dealing <style=cIsDamage>900% damage</style>.", Language.GetString(Secondary));
    }
}
