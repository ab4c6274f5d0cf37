// Stand-in for the RoR2 game's stage objects: entity states and their machines, interactables and
// shrines, the teleporter and its boss group, portals, Access Nodes, the Mithrix arena, False
// Son's trigger and Voidling's gauntlets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        /// <summary>
        /// Here this is true whenever a server is running, for every machine. The game's
        /// EntityState instead reports whether the local side has authority over the machine's
        /// network object.
        /// </summary>
        public bool isAuthority => NetworkServer.active;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public InputBankTest inputBank => outer.GetComponent<InputBankTest>();

        public virtual void OnEnter() { }
        public virtual void FixedUpdate() { }
        public virtual void Update() { }
    }

    public class Idle : EntityState { }
}

namespace EntityStates.ShrineHalcyonite
{
    public class ShrineHalcyoniteFinished : EntityState { }
}

namespace EntityStates.Missions.BrotherEncounter
{
    public class BrotherEncounterBaseState : EntityState { }

    // The arena is closed off before the fight.
    public class PreEncounter : BrotherEncounterBaseState
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            var walls = outer.GetComponent<ChildLocator>()?.FindChild("ArenaWalls");
            if (walls) walls.gameObject.SetActive(true);
        }
    }

    public class Phase1 : BrotherEncounterBaseState { }
    public class Phase2 : BrotherEncounterBaseState { }
    public class Phase3 : BrotherEncounterBaseState { }
    public class Phase4 : BrotherEncounterBaseState { }
}

namespace EntityStates.Missions.AccessCodes.Node
{
    public class NodeActive : EntityState
    {
        public int Id;
    }

    public class NodeAccessed : EntityState { }
    public class Complete : EntityState { }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        [NonSerialized] public EntityState state;

        /// <summary>
        /// This switches at once and enters the new state inside this call. The game's
        /// EntityStateMachine only queues the state and switches on its next update, calling OnExit
        /// on the old state first, and the states in this stub have no OnExit.
        /// </summary>
        public void SetNextState(EntityState newNextState) => SetState(newNextState);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(EntityState newState)
        {
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        private void FixedUpdate() => state?.FixedUpdate();
        private void Update() => state?.Update();
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];

        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public bool available = true;

        public void SetAvailable(bool newAvailable) => available = newAvailable;

        // Buying it: a Halcyon Shrine counts the interaction and stays open, anything else is used up.
        public void OnInteractionBegin(Interactor activator)
        {
            // No cost is checked or taken here. The game's PurchaseInteraction charges the
            // activator, and refuses one who can't pay, before anything else happens.
            if (!available) return;
            var shrine = GetComponent<HalcyoniteShrineInteractable>();
            if (shrine) shrine.TrackInteractions();
            else SetAvailable(false);
        }
    }

    public class BarrelInteraction : MonoBehaviour
    {
        public bool opened;
        public void OnInteractionBegin(Interactor activator) => opened = true;
    }

    public class ChestBehavior : MonoBehaviour { }
    public class RouletteChestController : MonoBehaviour { }
    public class OptionChestBehavior : MonoBehaviour { }
    public class ShopTerminalBehavior : MonoBehaviour { }
    public class SummonMasterBehavior : MonoBehaviour { }

    public class ShrineBehavior : MonoBehaviour
    {
        public bool pingable = true;
        public void CallRpcSetPingable(bool value) => pingable = value;
    }

    public class HalcyoniteShrineInteractable : MonoBehaviour
    {
        public int interactions;
        public EntityStateMachine stateMachine;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrackInteractions() => interactions++;
    }

    public class BossGroup : MonoBehaviour
    {
        public int bonusRewardCount;

        // One item for the boss and one per bonus, for each player.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropRewards()
        {
            // Only bare named objects are made at the group's position. The game spawns real
            // pickup droplets that the players can collect.
            int players = Math.Max(1, PlayerCharacterMasterController.instances.Count);
            for (int i = 0; i < (1 + bonusRewardCount) * players; i++)
                new GameObject("PickupDroplet").transform.position = transform.position;
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }

        public BossGroup bossGroup;
        public int shrineBonusStacks;
        public bool shouldAttemptToSpawnShopPortal, shouldAttemptToSpawnGoldshoresPortal, shouldAttemptToSpawnMSPortal, shouldAttemptToSpawnHiddenRealmsPortal;
        public bool showAccessCodesIndicator;
        [NonSerialized] private EntityStateMachine mainStateMachine;

        public bool isIdle => mainStateMachine.state is IdleState;

        private void Awake()
        {
            instance = this;
            mainStateMachine = GetComponent<EntityStateMachine>() ?? gameObject.AddComponent<EntityStateMachine>();
            mainStateMachine.SetNextState(new IdleState());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public void OnInteractionBegin(Interactor activator) => (mainStateMachine.state as BaseTeleporterState)?.OnInteractionBegin(activator);

        // A Mountain Shrine: one more stack and one more bonus reward from the boss.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddShrineStack()
        {
            shrineBonusStacks++;
            if (bossGroup) bossGroup.bonusRewardCount++;
        }

        public void TryAddingPortal(PortalSpawner portalSpawner) { }

        public class BaseTeleporterState : EntityState
        {
            public virtual void OnInteractionBegin(Interactor activator) { }
        }

        public class IdleState : BaseTeleporterState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override void OnInteractionBegin(Interactor activator) => outer.SetNextState(new ChargingState());
        }

        public class ChargingState : BaseTeleporterState { }
    }

    public class PortalSpawner : MonoBehaviour
    {
        public bool willSpawn, hasRegisteredToTeleporter, registerSelfToPortalRemotelyOnActivation;

        public bool NetworkwillSpawn { set => willSpawn = value; }

        public void TryToRemotelyRegisterToPortal()
        {
            if (TeleporterInteraction.instance) hasRegisteredToTeleporter = true;
        }
    }

    public class AccessCodesMissionController : MonoBehaviour
    {
        [Serializable]
        public struct AccessCodesNodeData
        {
            public int id;
            public GameObject node;
        }

        public static AccessCodesMissionController instance { get; private set; }
        public AccessCodesNodeData[] nodes = new AccessCodesNodeData[0];
        private int _currentCode;

        public int Network_currentCode { get => _currentCode; set => _currentCode = value; }

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        // The nodes are all accessed: the teleporter shows it.
        public void ActivateCode()
        {
            var tp = TeleporterInteraction.instance;
            if (tp) tp.showAccessCodesIndicator = true;
        }
    }

    public class MeridianEventTriggerInteraction : MonoBehaviour
    {
        public static MeridianEventTriggerInteraction instance { get; private set; }
        public bool isTriggered;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleInitializeMeridianEvent() => isTriggered = true;
    }

    public class ScriptedCombatEncounter : MonoBehaviour
    {
        public bool hasSpawnedServer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginEncounter() => hasSpawnedServer = true;
    }

    // Voidling's fight: each phase's encounter, and a gauntlet opening the way to each next arena.
    public class VoidRaidGauntletController : MonoBehaviour
    {
        [Serializable]
        public class DonutInfo
        {
            public GameObject root;
            public Transform crabPosition, returnPoint;
        }

        public static VoidRaidGauntletController instance { get; private set; }
        public DonutInfo initialDonut;
        public DonutInfo[] followingDonuts = new DonutInfo[0];
        public ScriptedCombatEncounter[] phaseEncounters = new ScriptedCombatEncounter[0];
        [NonSerialized] public DonutInfo currentDonut;
        [NonSerialized] public int gauntletIndex;
        [NonSerialized] public bool hasShuffled;

        private void Awake()
        {
            instance = this;
            hasShuffled = true;
        }

        private void Start()
        {
            if (NetworkServer.active && phaseEncounters.Length > 0 && phaseEncounters[0]) phaseEncounters[0].BeginEncounter();
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryOpenGauntlet(Vector3 startPosition, NetworkInstanceId gauntletInstanceId)
        {
            if (!hasShuffled || gauntletIndex >= followingDonuts.Length) return false;
            currentDonut = followingDonuts[gauntletIndex++];
            if (currentDonut.root) currentDonut.root.SetActive(true);
            return true;
        }
    }
}
