// Stand-in for the game's karma system and the Mithrix encounter: triggers, phases, Mithrix's states, karma spires, ult waves and speech.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Karma;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2.Karma
{
    public class KarmaManager : MonoBehaviour
    {
        public static KarmaManager instance { get; private set; }
        public static int maxKarma = 10;
        public int karma { get; private set; }
        internal List<BaseKarmaTrigger> runTriggers;

        void Awake() => instance = this;
        void Start() => SelectValidTriggers();
        void OnDestroy() => runTriggers?.ForEach(t => t.Deactivate());

        // Every kind of trigger the game knows is activated for the run.
        void SelectValidTriggers()
        {
            runTriggers = typeof(BaseKarmaTrigger).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(BaseKarmaTrigger)))
                .Select(t => (BaseKarmaTrigger)Activator.CreateInstance(t)).ToList();
            runTriggers.ForEach(t => t.Activate());
        }

        public void ModifyKarma(int amount) => karma = Math.Max(0, Math.Min(maxKarma, karma + amount));
    }

    public abstract class BaseKarmaTrigger
    {
        // The triggers listening for their deed.
        internal static readonly List<BaseKarmaTrigger> active = new List<BaseKarmaTrigger>();
        public bool isCompleted { get; private set; }

        public virtual void Activate() => active.Add(this);
        public virtual void Deactivate() => active.Remove(this);

        // A completed trigger stops listening.
        public void MarkAsCompleted()
        {
            if (isCompleted) return;
            isCompleted = true;
            Deactivate();
        }
    }

    public class CollectHallowedItems : BaseKarmaTrigger { }
    public class CollectLotsOfItems : BaseKarmaTrigger { }
    public class CompleteHalcyonShrine : BaseKarmaTrigger { }
    public class GetEliteAffix : BaseKarmaTrigger { }
    public class KickedOutOfBazaar : BaseKarmaTrigger { }
    public class KickedOutOfCompExchange : BaseKarmaTrigger { }
    public class KillABossQuickly : BaseKarmaTrigger { }
    public class PledgeFealty : BaseKarmaTrigger { }
    public class ReachedMysterySpace : BaseKarmaTrigger { }

    // Completed by killing Providence.
    public class KillProv : BaseKarmaTrigger
    {
        public override void Activate() { base.Activate(); GlobalEventManager.onCharacterDeathGlobal += OnDeath; }
        public override void Deactivate() { base.Deactivate(); GlobalEventManager.onCharacterDeathGlobal -= OnDeath; }
        void OnDeath(DamageReport report)
        {
            if (report.victimBody && BodyCatalog.GetBodyName(report.victimBody.bodyIndex) == "ProvidenceBody") MarkAsCompleted();
        }
    }

    // Completed by holding lunar items; the game's own count never completes it.
    public class CollectLunarItems : BaseKarmaTrigger
    {
        public override void Activate() { base.Activate(); Inventory.onInventoryChangedGlobal += onInventoryChangedGlobal; }
        public override void Deactivate() { base.Deactivate(); Inventory.onInventoryChangedGlobal -= onInventoryChangedGlobal; }
        void onInventoryChangedGlobal(Inventory inventory) { }
    }

    public static class BrotherKarmaUtils
    {
        public static bool IsKarmaSpire(CharacterBody body) => body && BodyCatalog.GetBodyName(body.bodyIndex) == "BrotherKarmaSpireBody";
    }
}

namespace RoR2
{
    public class PhaseCounter : MonoBehaviour
    {
        public static PhaseCounter instance { get; private set; }
        public int phase;
        void Awake() => instance = this;
    }

    // Gives its buff to every body of another team within its radius, each fixed step.
    public class BuffWard : MonoBehaviour
    {
        public float radius;
        public BuffDef buffDef;
        public TeamIndex teamIndex;
        public float Networkradius { get => radius; set => radius = value; }

        void FixedUpdate()
        {
            // By default the game's BuffWard gives its own team a buff lasting a set duration,
            // reapplied on an interval. This stub instead gives the buff to every other team, each
            // fixed step, with no expiry.
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
                if (body.teamComponent.teamIndex != teamIndex && Vector3.Distance(body.transform.position, transform.position) < radius && !body.HasBuff(buffDef))
                    body.AddBuff(buffDef);
        }
    }

    public static class BrotherUltUtils
    {
        public class UltPattern
        {
            public int waveCount;
        }

        public class BrotherUltContext
        {
            public GameObject owner;
            public bool useOriginOverride;
            public Vector3 originOverride;
        }

        // Fires the pattern's waves outward from Mithrix, or from the override.
        public static void EvaluatePattern(UltPattern pattern, BrotherUltContext context)
        {
            var origin = context.useOriginOverride ? context.originOverride : context.owner.transform.position;
            for (var i = 0; i < pattern.waveCount; i++)
            {
                var wave = new GameObject("BrotherUltWave").AddComponent<UltWave>();
                wave.owner = context.owner;
                wave.transform.position = origin;
                wave.transform.rotation = Quaternion.AngleAxis(360f * i / pattern.waveCount, Vector3.up);
            }
        }
    }

    public class UltWave : MonoBehaviour
    {
        public GameObject owner;
    }
}

namespace RoR2.CharacterSpeech
{
    public class CharacterSpeechController : MonoBehaviour
    {
        public struct SpeechInfo
        {
            public string token;
            public float duration;
            public float maxWait;
            public float priority;
            public bool mustPlay;
        }

        public readonly List<SpeechInfo> speechQueue = new List<SpeechInfo>();
        public void EnqueueSpeech(SpeechInfo speechInfo) => speechQueue.Add(speechInfo);
    }

    public class BrotherSpeechDriver : MonoBehaviour { }
}

namespace EntityStates.BrotherMonster
{
    // Mithrix rises from his throne, then fights.
    public class ThroneSpawnState : BaseState
    {
        public static float duration = 4f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    // Raises a karma spire for Mithrix's master, which holds it as a deployable.
    internal static class KarmaSpires
    {
        public static void Spawn(CharacterBody mithrix, Vector3 position)
        {
            var master = mithrix ? mithrix.master : null;
            if (!master) return;
            var spire = Object.Instantiate(BodyCatalog.FindBodyPrefab("BrotherKarmaSpireBody"), position, Quaternion.identity);
            spire.GetComponent<TeamComponent>().teamIndex = master.teamIndex;
            var ward = spire.AddComponent<BuffWard>();
            ward.radius = 20f;
            ward.buffDef = RoR2Content.Buffs.Cripple;
            ward.teamIndex = master.teamIndex;
            spire.GetComponent<EntityStateMachine>().initialStateType = new SerializableEntityStateType(typeof(KarmaSpire.IdleState));
            spire.SetActive(true);
            master.AddDeployable(spire.AddComponent<Deployable>(), DeployableSlot.BrotherKarmaSpire);
        }
    }

    public class SkySpawnState : BaseState
    {
        Vector3 spireForward = Vector3.forward;
        float spireSpawnRadius = 40f;
        int spiresToSpawn;

        public override void OnEnter()
        {
            base.OnEnter();
            spiresToSpawn = 8;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (spiresToSpawn > 0) AttemptSpawnSpireServer();
        }
        void AttemptSpawnSpireServer()
        {
            spiresToSpawn--;
            KarmaSpires.Spawn(characterBody, transform.position + spireForward * spireSpawnRadius);
            spireForward = Quaternion.AngleAxis(45f, Vector3.up) * spireForward;
        }
    }

    public class ExitSkyLeap : BaseState
    {
        public static int requiredKarmaForSpires = 3;
        Vector3 spireForward = Vector3.forward;
        float spireSpawnRadius = 30f;
        int spiresToSpawn;

        public override void OnEnter()
        {
            base.OnEnter();
            spiresToSpawn = KarmaManager.instance && KarmaManager.instance.karma >= requiredKarmaForSpires ? 4 : 0;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (spiresToSpawn > 0) AttemptSpawnSpireServer();
        }
        void AttemptSpawnSpireServer()
        {
            spiresToSpawn--;
            KarmaSpires.Spawn(characterBody, transform.position + spireForward * spireSpawnRadius);
            spireForward = Quaternion.AngleAxis(90f, Vector3.up) * spireForward;
        }
    }

    public class UltEnterState : BaseState
    {
        public static int requiredKarmaForPhantom = 5;
    }

    public class UltChannelState : BaseState
    {
        public static BrotherUltUtils.UltPattern patternStatic = new BrotherUltUtils.UltPattern { waveCount = 4 };
    }

    public class UltExitState : BaseState
    {
        Vector3 spireForward = Vector3.forward;
        internal float spireSpawnRadius = 30f;
        int spiresToSpawn;

        public override void OnEnter()
        {
            base.OnEnter();
            spiresToSpawn = 4;
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (spiresToSpawn > 0) AttemptSpawnSpireServer();
        }
        void AttemptSpawnSpireServer()
        {
            spiresToSpawn--;
            KarmaSpires.Spawn(characterBody, transform.position + spireForward * spireSpawnRadius);
            spireForward = Quaternion.AngleAxis(90f, Vector3.up) * spireForward;
        }
    }

    public class WeaponSlam : BaseState
    {
        public static float waveProjectileArc = 360f;
        public static int waveProjectileCount = 12;
    }
}

namespace EntityStates.BrotherMonster.KarmaSpire
{
    public class IdleState : BaseState
    {
        BuffWard buffWard;

        public override void OnEnter()
        {
            base.OnEnter();
            buffWard = gameObject.GetComponent<BuffWard>();
        }
        public override void FixedUpdate() => base.FixedUpdate();
    }
}

namespace EntityStates.Missions.BrotherEncounter
{
    using EntityStates.BrotherMonster;

    // The arena waits before the fight.
    public class PreEncounter : BaseState
    {
        public static float duration = 2f;
        public override void OnEnter() => base.OnEnter();
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextState(new Phase1());
        }
    }

    // A phase clears Mithrix's spires, brings in its members and moves on once they are all dead.
    public abstract class BrotherEncounterPhaseBaseState : BaseState
    {
        public static string subtitleReplacement = "";
        protected abstract int phase { get; }
        protected abstract EntityState nextState { get; }
        protected virtual string memberBody => "BrotherBody";
        protected virtual Type memberSpawnState => typeof(SkySpawnState);
        readonly List<CharacterMaster> members = new List<CharacterMaster>();

        public override void OnEnter()
        {
            base.OnEnter();
            PhaseCounter.instance.phase = phase;
            foreach (var master in Object.FindObjectsOfType<CharacterMaster>())
                master.DestroyDeployablesInSlot(DeployableSlot.BrotherKarmaSpire);
            if (memberBody != null) AddMember(SpawnMember());
        }

        CharacterMaster SpawnMember()
        {
            var go = new GameObject("BrotherMaster");
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = BodyCatalog.FindBodyPrefab(memberBody);
            master.teamIndex = TeamIndex.Monster;
            var body = master.SpawnBody(transform.position, Quaternion.identity);
            body.GetComponent<EntityStateMachine>().initialStateType = new SerializableEntityStateType(memberSpawnState);
            return master;
        }

        void AddMember(CharacterMaster master)
        {
            members.Add(master);
            OnMemberAddedServer(master);
        }

        protected virtual void OnMemberAddedServer(CharacterMaster master) { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (members.Count > 0 && members.All(m => !m || m.IsDeadAndOutOfLivesServer()))
            {
                var next = nextState;
                if (next != null) outer.SetNextState(next);
            }
        }
    }

    public class Phase1 : BrotherEncounterPhaseBaseState
    {
        protected override int phase => 1;
        protected override EntityState nextState => new Phase2();
        protected override Type memberSpawnState => typeof(ThroneSpawnState);
    }

    public class Phase2 : BrotherEncounterPhaseBaseState
    {
        protected override int phase => 2;
        protected override EntityState nextState => new Phase3();
        protected override string memberBody => "LunarGolemBody";
        protected override Type memberSpawnState => typeof(Idle);
    }

    public class Phase3 : BrotherEncounterPhaseBaseState
    {
        public static int requiredKarmaForElitePromotion = 8;
        protected override int phase => 3;
        protected override EntityState nextState => new Phase4();
    }

    public class Phase4 : BrotherEncounterPhaseBaseState
    {
        protected override int phase => 4;
        protected override EntityState nextState => null;
        protected override Type memberSpawnState => typeof(Idle);
    }
}
