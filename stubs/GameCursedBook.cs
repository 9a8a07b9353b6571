// Stand-in for the game's eclipse swaps: the cursed book's spells (lure, purify), the reincarnation ritual circle and Providence's shadow clones.
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    // Takes a share of the full health of each body of another team within its radius; bosses lose their own share.
    public class SoulDamageWave : MonoBehaviour
    {
        public float radius;
        public float percentageHealthReduction;
        public float percentageHealthReductionBosses;
        public TeamIndex teamIndex;

        void InitializeWaveServer()
        {
            percentageHealthReduction = 10f;
            percentageHealthReductionBosses = 5f;
        }

        void Start()
        {
            InitializeWaveServer();
            foreach (var body in new List<CharacterBody>(CharacterBody.readOnlyInstancesList))
            {
                if (body.teamComponent.teamIndex == teamIndex || Vector3.Distance(body.transform.position, transform.position) > radius) continue;
                var share = body.isBoss ? percentageHealthReductionBosses : percentageHealthReduction;
                body.healthComponent.TakeDamage(new DamageInfo { damage = body.healthComponent.fullHealth * share / 100f, position = transform.position });
            }
            Destroy(gameObject);
        }
    }

    // Sits on a shadow clone's body; the spawner sets its type.
    public class ProvidenceShadowCloneController : MonoBehaviour
    {
        public enum ProvidenceShadowCloneType { Melee, Laser, Dash }
        public ProvidenceShadowCloneType shadowCloneType;
        CharacterBody body;

        void Start() => body = GetComponent<CharacterBody>();
    }
}

namespace EntityStates.CursedBook.Spells
{
    // Starts a soul damage wave around the caster, sparing the caster's team.
    public class Purify : BaseState
    {
        public static float maxRadius = 100f;

        public override void OnEnter()
        {
            base.OnEnter();
            var wave = new GameObject("SoulDamageWave").AddComponent<SoulDamageWave>();
            wave.transform.position = transform.position;
            wave.radius = maxRadius;
            wave.teamIndex = characterBody.teamComponent.teamIndex;
        }
    }

    // Asks the director for numberToSpawn Lynx summons near the caster, on the caster's team.
    public class SummonFeralToddlers : BaseState
    {
        public static int numberToSpawn = 3;
        internal const string LynxCardPath = "RoR2/CursedBook/Lynx/cscLynx.asset";

        public override void OnEnter()
        {
            base.OnEnter();
            var card = Addressables.LoadAssetAsync<CharacterSpawnCard>(LynxCardPath).WaitForCompletion();
            for (var i = 0; i < numberToSpawn && DirectorCore.instance; i++)
            {
                var placement = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, minDistance = 3f, maxDistance = 10f, spawnOnTarget = transform };
                DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, placement, Run.instance.runRNG)
                {
                    teamIndexOverride = characterBody.teamComponent.teamIndex,
                    onSpawnedServer = OnLynxSpawnedServer,
                });
            }
        }

        void OnLynxSpawnedServer(SpawnCard.SpawnResult spawnResult) { }
    }
}

namespace EntityStates.CursedBook.RitualCircle
{
    // The ritual ends: every marked body dies. The target scene is found when the circle stands in it.
    public class Kill : BaseState
    {
        public readonly List<CharacterBody> markedBodies = new List<CharacterBody>();
        public string targetSceneName;
        bool foundTargetScene;

        public override void OnEnter()
        {
            base.OnEnter();
            foundTargetScene = SceneInfo.instance && SceneInfo.instance.sceneDef && SceneInfo.instance.sceneDef.cachedName == targetSceneName;
            KillAllMarked();
        }

        void KillAllMarked()
        {
            foreach (var body in markedBodies)
                if (body) body.healthComponent.Suicide(gameObject);
        }
    }
}
