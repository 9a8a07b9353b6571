// Stand-in for the game's quests and compulsion challenges: the quest catalog, runners, trackers, the Shrine of Compulsion and the vanilla challenges.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Quests;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace RoR2.Quests
{
    public enum QuestIndex { None = -1 }

    public static class QuestCatalog
    {
        public delegate bool CanStartQuestDelegate(QuestRunner runner);

        public class RegisteredQuest
        {
            public QuestIndex questIndex;
            public string identifier;
            public Type questType;
            public CanStartQuestDelegate canStartQuest;
            public float questWeight;
        }

        static RegisteredQuest[] _registeredQuests = new RegisteredQuest[0];
        static readonly Dictionary<string, QuestIndex> _identifierToQuestIndex = new Dictionary<string, QuestIndex>();
        static readonly Dictionary<Type, QuestIndex> _typeToQuestIndex = new Dictionary<Type, QuestIndex>();

        internal static IReadOnlyList<RegisteredQuest> registeredQuests => _registeredQuests;

        // The game's own challenges, each under its identifier, offered while none of its kind runs.
        internal static void Build()
        {
            foreach (var type in new[] { typeof(CompulsionQuests.CompulsionQuestNoHitRun), typeof(CompulsionQuests.CompulsionQuestMeteorShower), typeof(CompulsionQuests.CompulsionQuestKillSuperTarget) })
            {
                var index = (QuestIndex)_registeredQuests.Length;
                _registeredQuests = _registeredQuests.Append(new RegisteredQuest
                {
                    questIndex = index, identifier = type.Name, questType = type, questWeight = 1f,
                    canStartQuest = runner => !CompulsionQuests.BaseCompulsionQuest.IsInstanceActive(type.Name),
                }).ToArray();
                _identifierToQuestIndex[type.Name] = index;
                _typeToQuestIndex[type] = index;
            }
        }
        internal static RegisteredQuest Find(string identifier) =>
            _identifierToQuestIndex.TryGetValue(identifier, out var index) ? _registeredQuests[(int)index] : null;
    }

    // Runs one quest at a time for its owner, and keeps the clients' copy up to date.
    public class QuestRunner : MonoBehaviour
    {
        internal static readonly List<QuestRunner> instances = new List<QuestRunner>();
        public BaseQuest quest { get; private set; }
        public bool hasActiveQuest => quest != null;
        public Xoroshiro128Plus questRNG;
        // What a client holds: a quest of the same type, read from what the server wrote.
        public BaseQuest clientQuest { get; private set; }

        void Awake()
        {
            instances.Add(this);
            questRNG = new Xoroshiro128Plus(Run.instance ? Run.instance.runRNG.Next() : 0UL);
        }
        void OnDestroy() => instances.Remove(this);

        public void StartQuest(BaseQuest newQuest)
        {
            quest = newQuest;
            quest.runner = this;
            // Clients get the quest as it starts; later changes reach them only once it is marked dirty.
            clientQuest = null;
            Send();
            quest.OnEnter();
        }

        internal void OnQuestEnded(BaseQuest ended)
        {
            if (quest != ended) return;
            quest = null;
            ended.OnExit();
        }

        void FixedUpdate()
        {
            quest?.FixedUpdate(Time.fixedDeltaTime);
            if (quest == null || !quest.dirty) return;
            quest.dirty = false;
            Send();
        }

        void Send()
        {
            var writer = new NetworkWriter();
            quest.OnSerialize(writer);
            if (clientQuest?.GetType() != quest.GetType()) clientQuest = (BaseQuest)Activator.CreateInstance(quest.GetType());
            clientQuest.OnDeserialize(new NetworkReader(writer.ToArray()));
        }

        // The objective panel's line for a viewer, made from the clients' copy of the running quest.
        public string GetObjectiveString(CharacterMaster viewer)
        {
            var type = quest != null && clientQuest != null ? clientQuest.GetObjectiveType() : null;
            if (type == null) return null;
            var tracker = (BaseQuest.BaseQuestObjectiveTracker)Activator.CreateInstance(type);
            tracker.baseQuest = clientQuest;
            tracker.sourceDescriptor.master = viewer;
            return tracker.GenerateString();
        }
    }

    public abstract class BaseQuest
    {
        public abstract class BaseQuestObjectiveTracker
        {
            public BaseQuest baseQuest;
            public ObjectiveSourceDescriptor sourceDescriptor;
            public abstract string GenerateString();
        }

        public QuestRunner runner;
        internal bool dirty;
        protected internal bool isQuestOver { get; private set; }
        public bool? isQuestCompletedSuccesfully { get; private set; }

        public virtual void OnEnter() { }
        public virtual void FixedUpdate(float deltaTime) { }
        public virtual void OnExit() { }
        public virtual Type GetObjectiveType() => null;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        // Ends the quest at once: its runner lets it go and it exits.
        protected void EndQuest(bool success)
        {
            if (isQuestOver) return;
            isQuestOver = true;
            isQuestCompletedSuccesfully = success;
            runner.OnQuestEnded(this);
        }

        protected void MarkDirtyServer() => dirty = true;
    }

    public struct ObjectiveSourceDescriptor
    {
        public CharacterMaster master;
    }
}

namespace RoR2.Quests.CompulsionQuests
{
    public abstract class BaseCompulsionQuest : BaseQuest
    {
        public CompulsionQuestTracker compulsionQuestTracker;
        TeamIndex participatingTeam => compulsionQuestTracker ? compulsionQuestTracker.GetComponent<CharacterMaster>().teamIndex : TeamIndex.Player;

        // True while some runner holds an unfinished quest registered under that identifier.
        public static bool IsInstanceActive(string identifier)
        {
            var type = QuestCatalog.Find(identifier)?.questType;
            return QuestRunner.instances.Any(r => r.quest != null && !r.quest.isQuestOver && r.quest.GetType() == type);
        }

        protected List<PlayerCharacterMasterController> GetPlayerCharacterMastersFromParticipatingTeam(bool requireAliveBody) =>
            PlayerCharacterMasterController.instances.Where(p => p.master && p.master.teamIndex == participatingTeam
                && (!requireAliveBody || (p.master.GetBody() && p.master.GetBody().healthComponent.alive))).ToList();

        protected bool IsBodyFromParticipatingTeam(CharacterBody body) => body && body.teamComponent.teamIndex == participatingTeam;
    }

    // Kill the target number of enemies without being hit.
    public class CompulsionQuestNoHitRun : BaseCompulsionQuest
    {
        int _enemiesToKill;
        int enemiesKilled;

        public override void OnEnter()
        {
            base.OnEnter();
            _enemiesToKill = 10 * GetPlayerCharacterMastersFromParticipatingTeam(false).Count;
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        }

        public override void OnExit()
        {
            GlobalEventManager.onServerDamageDealt -= OnDamageDealt;
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
            base.OnExit();
        }

        // Any hit on a participant fails the run.
        public void OnDamageDealt(DamageReport damageReport)
        {
            if (!isQuestOver && IsBodyFromParticipatingTeam(damageReport.victimBody)) EndQuest(false);
        }

        // A participant's kill of a non-participant counts; the run passes at the target.
        void OnCharacterDeath(DamageReport damageReport)
        {
            if (isQuestOver || !IsBodyFromParticipatingTeam(damageReport.attackerBody) || IsBodyFromParticipatingTeam(damageReport.victimBody)) return;
            enemiesKilled++;
            MarkDirtyServer();
            if (enemiesKilled >= _enemiesToKill) EndQuest(true);
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            writer.Write(_enemiesToKill);
            writer.Write(enemiesKilled);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            _enemiesToKill = reader.ReadInt32();
            enemiesKilled = reader.ReadInt32();
        }
    }

    // Performs a wave every interval until waveCount waves are done, then goes away.
    public class MeteorStormController : MonoBehaviour
    {
        public int waveCount;
        public int performedWaves;
        const float waveInterval = 1f;
        float waveTimer;

        // A storm drops no wave past waveCount and goes once it has done them all.
        void FixedUpdate()
        {
            if (performedWaves < waveCount && (waveTimer += Time.fixedDeltaTime) >= waveInterval)
            {
                waveTimer = 0f;
                performedWaves++;
            }
            if (performedWaves >= waveCount) Destroy(gameObject);
        }
    }

    // Live through a meteor storm without being hit; passes when the storm is done.
    public class CompulsionQuestMeteorShower : BaseCompulsionQuest
    {
        MeteorStormController _meteorStormControllerInstance;

        public override void OnEnter()
        {
            base.OnEnter();
            _meteorStormControllerInstance = new GameObject("MeteorStorm").AddComponent<MeteorStormController>();
            _meteorStormControllerInstance.waveCount = 10;
            GlobalEventManager.onServerDamageDealt += CheckForPlayerDamageServer;
        }

        public override void FixedUpdate(float deltaTime)
        {
            if (!isQuestOver && !_meteorStormControllerInstance) EndQuest(true);
        }

        public override void OnExit()
        {
            GlobalEventManager.onServerDamageDealt -= CheckForPlayerDamageServer;
            base.OnExit();
        }

        void CheckForPlayerDamageServer(DamageReport damageReport)
        {
            if (!isQuestOver && IsBodyFromParticipatingTeam(damageReport.victimBody)) EndQuest(false);
        }
    }

    // A strong enemy is spawned near the player; the quest passes when it dies.
    public class CompulsionQuestKillSuperTarget : BaseCompulsionQuest
    {
        static CharacterSpawnCard card;
        CharacterMaster target;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!card)
            {
                var prefab = GameAssets.Prefab("SuperTargetMaster");
                prefab.AddComponent<CharacterMaster>().bodyPrefab = BodyCatalog.FindBodyPrefab("BeetleBody");
                card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
                card.prefab = prefab;
            }
            var owner = compulsionQuestTracker.questOwnerCharacterBody;
            var placement = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, minDistance = 20f, maxDistance = 40f, spawnOnTarget = owner ? owner.transform : null };
            if (DirectorCore.instance) DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, placement, runner.questRNG) { onSpawnedServer = OnSpawned });
        }

        void OnSpawned(SpawnCard.SpawnResult result) => target = result.success ? result.spawnedInstance.GetComponent<CharacterMaster>() : null;

        // Passes when the target dies; fails when there is none (never spawned, or taken away).
        public override void FixedUpdate(float deltaTime)
        {
            if (!isQuestOver && (!target || target.IsDeadAndOutOfLivesServer())) EndQuest(target);
        }

        public override void OnExit() => base.OnExit();
    }

    // Each player's: starts the challenges that player takes on.
    public class CompulsionQuestTracker : MonoBehaviour
    {
        public QuestRunner questRunner { get; private set; }
        public CharacterBody questOwnerCharacterBody => GetComponent<CharacterMaster>().GetBody();

        void Awake() => questRunner = gameObject.AddComponent<QuestRunner>();

        // Picks by weight among the challenges that may start now, and starts it.
        public void BeginQuest()
        {
            var offered = QuestCatalog.registeredQuests.Where(q => q.questWeight > 0f && (q.canStartQuest == null || q.canStartQuest(questRunner))).ToList();
            if (offered.Count == 0 || questRunner.hasActiveQuest) return;
            var roll = questRunner.questRNG.RangeFloat(0f, offered.Sum(q => q.questWeight));
            var pick = offered.FirstOrDefault(q => (roll -= q.questWeight) < 0f) ?? offered.Last();
            var quest = (BaseQuest)Activator.CreateInstance(pick.questType);
            if (quest is BaseCompulsionQuest compulsion) compulsion.compulsionQuestTracker = this;
            questRunner.StartQuest(quest);
        }
    }
}

namespace RoR2
{
    using RoR2.Quests.CompulsionQuests;

    // Using it starts a challenge for the user; it opens again after its refresh time while purchases remain.
    public class ShrineCompulsionBehaviour : MonoBehaviour
    {
        public int purchaseCount;
        public int maxPurchaseCount = 2;
        bool waitingForRefresh;
        float refreshTimer;

        void Awake() => GetComponent<PurchaseInteraction>().onPurchase += AddShrineStack;

        public void AddShrineStack(Interactor activator)
        {
            purchaseCount++;
            waitingForRefresh = true;
            refreshTimer = 2f;
            var body = activator.GetComponent<CharacterBody>();
            var tracker = body && body.master ? body.master.GetComponent<CompulsionQuestTracker>() : null;
            if (tracker) tracker.BeginQuest();
        }

        void FixedUpdate()
        {
            if (!waitingForRefresh || (refreshTimer -= Time.fixedDeltaTime) > 0f) return;
            waitingForRefresh = false;
            if (purchaseCount < maxPurchaseCount) GetComponent<PurchaseInteraction>().SetAvailable(true);
        }
    }

    public class ShrineBloodBehavior : MonoBehaviour
    {
        public Transform symbolTransform;
    }
}
