// Stand-in for the game's run and world: entity states, the run and its rules, stages, scenes, chat, the teleporter, artifacts and music.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge { get; private set; }
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
    }

    public class BaseState : EntityState { }

    // Does nothing until told otherwise.
    public class Idle : EntityState { }

    public struct SerializableEntityStateType
    {
        public Type stateType { get; }
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }
}

namespace RoR2
{
    using EntityStates;

    public class EntityStateMachine : MonoBehaviour
    {
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public EntityState state { get; private set; }
        EntityState nextState;

        static EntityState Instantiate(SerializableEntityStateType type) =>
            type.stateType == null ? new Idle() : (EntityState)Activator.CreateInstance(type.stateType);

        void Start()
        {
            if (state == null) SetState(Instantiate(initialStateType));
        }

        // The next state is entered at the machine's next fixed update.
        public void SetNextState(EntityState newNextState) => nextState = newNextState;
        public void SetNextStateToMain() => SetNextState(Instantiate(mainStateType));

        public void SetState(EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }
    }

    // The game's random numbers: xoroshiro128+.
    public class Xoroshiro128Plus
    {
        ulong s0, s1;
        public Xoroshiro128Plus(ulong seed)
        {
            s0 = seed ^ 0x9E3779B97F4A7C15UL;
            s1 = (seed * 0xBF58476D1CE4E5B9UL) | 1UL;
        }

        public ulong Next()
        {
            ulong a = s0, b = s1, result = a + b;
            b ^= a;
            s0 = ((a << 24) | (a >> 40)) ^ b ^ (b << 16);
            s1 = (b << 37) | (b >> 27);
            return result;
        }
        public float nextNormalizedFloat => (Next() >> 40) / (float)(1UL << 24);
        public int RangeInt(int minInclusive, int maxExclusive) => minInclusive + (int)(Next() % (ulong)Math.Max(1, maxExclusive - minInclusive));
        public float RangeFloat(float min, float max) => min + nextNormalizedFloat * (max - min);
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunDestroyGlobal;

        readonly HashSet<string> eventFlags = new HashSet<string>();
        public Xoroshiro128Plus treasureRng;
        public Xoroshiro128Plus runRNG;
        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count;

        void Awake()
        {
            instance = this;
            // The game seeds the run's random numbers from the run's seed. This stub seeds them
            // from the clock, so two runs never share a sequence by design.
            runRNG = new Xoroshiro128Plus((ulong)DateTime.Now.Ticks);
            treasureRng = new Xoroshiro128Plus(runRNG.Next());
            gameObject.AddComponent<RunArtifactManager>();
        }

        void OnDestroy()
        {
            if (instance == this) instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }

        public bool GetEventFlag(string name) => eventFlags.Contains(name);
        public void SetEventFlag(string name) => eventFlags.Add(name);

        // The lobby asks the run which rule choices it forces in or out.
        public virtual void OverrideRuleChoices(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude) { }
    }

    // Eclipse runs fix the difficulty to the hardest choice.
    public class EclipseRun : Run
    {
        public override void OverrideRuleChoices(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude)
        {
            base.OverrideRuleChoices(mustInclude, mustExclude);
            // Eclipse runs in the game fix the difficulty to the selected eclipse level. This stub
            // forces Difficulty.Hard instead.
            foreach (var choice in RuleCatalog.FindChoiceDef("Difficulty.Hard").ruleDef.choices)
                mustExclude[choice.globalIndex] = choice.globalName != "Difficulty.Hard";
            mustInclude[RuleCatalog.FindChoiceDef("Difficulty.Hard").globalIndex] = true;
        }
    }

    public class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance { get; private set; }
        bool[] enabledArtifacts;

        void Awake()
        {
            instance = this;
            enabledArtifacts = new bool[ArtifactCatalog.artifactCount];
        }

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => artifactDef && enabledArtifacts[(int)artifactDef.artifactIndex];
        public void SetArtifactEnabledServer(ArtifactDef artifactDef, bool newEnabled) => enabledArtifacts[(int)artifactDef.artifactIndex] = newEnabled;
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;
        void Awake() => instance = this;
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        public static event Action<Stage> onServerStageComplete;

        void Awake() => instance = this;
        void Start() => onStageStartGlobal?.Invoke(this);

        // The players leave: the stage is complete.
        public void BeginAdvanceStage() => onServerStageComplete?.Invoke(this);
    }

    public static class Chat
    {
        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public override string ConstructChatString() => Language.GetString(baseToken);
        }

        internal static readonly List<string> log = new List<string>();

        /// <summary>
        /// The game sends the message to every client over the network. This stub only adds its
        /// text to a local log.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message) => log.Add(message.ConstructChatString());
    }

    public class TeleporterInteraction : MonoBehaviour, IInteractable
    {
        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;

        public float chargeDuration = 10f;
        public float chargeFraction { get; private set; }
        bool charging;
        public bool isCharged => chargeFraction >= 1f;

        void Awake() => instance = this;

        public Interactability GetInteractability(Interactor activator) => charging ? Interactability.Disabled : Interactability.Available;
        public void OnInteractionBegin(Interactor activator) => charging = true;

        // Charges while activated; full charge is announced once.
        void FixedUpdate()
        {
            // The game's teleporter charges only while living players are inside its radius. This
            // stub charges by elapsed time alone once it is activated.
            if (!charging || isCharged) return;
            chargeFraction = Math.Min(1f, chargeFraction + Time.fixedDeltaTime / chargeDuration);
            if (isCharged) onTeleporterChargedGlobal?.Invoke(this);
        }
    }

    public class MusicTrackDef : ScriptableObject
    {
        public string cachedName;
    }

    public class MusicController : MonoBehaviour
    {
        public delegate void PickTrackDelegate(MusicController musicController, ref MusicTrackDef newTrack);
        public static event PickTrackDelegate pickTrackHook;
        public static MusicController instance { get; private set; }

        public MusicTrackDef mainTrack;
        public MusicTrackDef currentTrack { get; private set; }

        void Awake() => instance = this;

        // Each step the track to play is picked again; mods may change the pick.
        void FixedUpdate()
        {
            var newTrack = mainTrack;
            pickTrackHook?.Invoke(this, ref newTrack);
            currentTrack = newTrack;
        }
    }
}
