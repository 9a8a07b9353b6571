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

    public class QuestRunner : MonoBehaviour
    {
        public BaseQuest quest { get; private set; }
        public bool hasActiveQuest => quest != null;
        public Xoroshiro128Plus questRNG = new Xoroshiro128Plus(1);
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
        protected bool isQuestOver { get; private set; }
        public bool? isQuestCompletedSuccesfully { get; private set; }

        public virtual void OnEnter() { }
        public virtual void FixedUpdate(float deltaTime) { }
        public virtual void OnExit() { }
        public virtual Type GetObjectiveType() => null;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected void EndQuest(bool success)
        {
            if (isQuestOver) return;
            isQuestOver = true;
            isQuestCompletedSuccesfully = success;
        }

        protected void MarkDirtyServer() { }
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

        public static bool IsInstanceActive(string identifier) => false;

        protected List<PlayerCharacterMasterController> GetPlayerCharacterMastersFromParticipatingTeam(bool requireBody) =>
            PlayerCharacterMasterController.instances.Where(p => p.master && (!requireBody || p.master.GetBody())).ToList();

        protected bool IsBodyFromParticipatingTeam(CharacterBody body) => body && body.teamComponent.teamIndex == TeamIndex.Player;
    }

    public class CompulsionQuestNoHitRun : BaseCompulsionQuest
    {
        int _enemiesToKill;
        public override void OnEnter() { base.OnEnter(); _enemiesToKill = 10 * GetPlayerCharacterMastersFromParticipatingTeam(false).Count; }
        public void OnDamageDealt(DamageReport damageReport) { }
    }

    public class MeteorStormController : MonoBehaviour
    {
        public int waveCount;
        public int performedWaves;
    }

    public class CompulsionQuestMeteorShower : BaseCompulsionQuest
    {
        MeteorStormController _meteorStormControllerInstance;
        void CheckForPlayerDamageServer(DamageReport damageReport) { }
    }

    public class CompulsionQuestKillSuperTarget : BaseCompulsionQuest
    {
        void OnSpawned(SpawnCard.SpawnResult result) { }
        public override void OnExit() => base.OnExit();
    }

    public class CompulsionQuestTracker : MonoBehaviour
    {
        public QuestRunner questRunner;
        public CharacterBody questOwnerCharacterBody => GetComponent<CharacterMaster>()?.GetBody();
        public void BeginQuest() { }
    }
}

namespace RoR2
{
    public class ShrineCompulsionBehaviour : MonoBehaviour
    {
        public int purchaseCount;
        public int maxPurchaseCount = 1;
        bool waitingForRefresh;
        float refreshTimer;

        public void AddShrineStack(Interactor activator) { }
    }

    public class ShrineBloodBehavior : MonoBehaviour
    {
        public Transform symbolTransform;
    }
}
