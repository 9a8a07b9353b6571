/*
 * Base for stage challenges that spawn groups of enemies near the quest owner. The quest passes
 * only when every spawned enemy is dead; charging the teleporter does not pass it. Subclasses
 * supply a name, a team, and spawn-card paths with counts. The server tracks the spawned masters,
 * recounts the dead on each fixed update, and syncs the killed and total counts for the objective
 * text. Undo sends any survivors far below the floor and kills them.
 */
using R2API;
using RoR2;
using RoR2.Quests;
using RoR2.Quests.CompulsionQuests;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HallowedTweaks {
    public abstract class CompulsionQuestInvasion : StageCompulsionQuest {
        private readonly List<CharacterMaster> invaders = new List<CharacterMaster>();
        private int total;
        private int killed;

        /// <summary>
        /// Shared across all invasions and keyed by address. A failed load is stored as null too,
        /// so a missing card is not loaded again.
        /// </summary>
        private static readonly Dictionary<string, CharacterSpawnCard> cards = new Dictionary<string, CharacterSpawnCard>();
        private const float MinSpawnDistance = 25f;
        private const float MaxSpawnDistance = 70f;
        private const float BanishDepth = 1000f;

        protected abstract string InvasionName { get; }
        protected abstract TeamIndex Team { get; }
        protected abstract (string path, int count)[] Spawns { get; }

        /// <summary>
        /// Charging the teleporter alone does not pass this quest; only the kill check in
        /// FixedUpdate can.
        /// </summary>
        protected override bool PassOnTeleporterCharged => false;

        protected static CharacterSpawnCard LoadCard(string path) {
            if (!cards.TryGetValue(path, out var card)) {
                // Blocks until the asset finishes loading, so the card can be used straight away.
                card = Addressables.LoadAssetAsync<CharacterSpawnCard>(path).WaitForCompletion();
                if (!card) {
                    HallowedTweaksPlugin.Log.LogWarning($"Compulsion: spawn card not found: {path}");
                }
                cards[path] = card;
            }

            return card;
        }

        protected static bool CanStartInvasion(string identifier, (string path, int count)[] spawns) =>
            !IsInstanceActive(identifier) && spawns.All(s => LoadCard(s.path));

        protected override bool StartEffect() {
            var owner = compulsionQuestTracker ? compulsionQuestTracker.questOwnerCharacterBody : null;
            if (!owner || !DirectorCore.instance) {
                return false;
            }

            var count = GetPlayerCharacterMastersFromParticipatingTeam(false).Count;
            // Each player past the first adds one to every spawn entry. With 3 players the lunar
            // list spawns 5+2, 2+2 and 2+2, which is 15 enemies.
            var extras = Mathf.Max(0, count - 1);

            foreach (var spawn in Spawns) {
                var card = LoadCard(spawn.path);
                if (!card) {
                    continue;
                }

                for (int i = 0; i < spawn.count + extras; i++) {
                    var placement = new DirectorPlacementRule {
                        placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                        minDistance = MinSpawnDistance,
                        maxDistance = MaxSpawnDistance,
                        spawnOnTarget = owner.gameObject.transform,
                    };

                    // Uses the quest runner's RNG and ignores the team member limit, so the full
                    // count can spawn.
                    var request = new DirectorSpawnRequest(card, placement, runner.questRNG) {
                        teamIndexOverride = Team,
                        ignoreTeamMemberLimit = true,
                    };

                    var spawned = DirectorCore.instance.TrySpawnObject(request);
                    var master = spawned ? spawned.GetComponent<CharacterMaster>() : null;
                    if (master) {
                        invaders.Add(master);
                    }
                }
            }

            // Only spawns that succeeded are counted, so failed placements do not make the total
            // too high to reach.
            total = invaders.Count;
            MarkDirtyServer();

            // If nothing spawned, starting fails.
            return total > 0;
        }

        public override void FixedUpdate(float deltaTime) {
            base.FixedUpdate(deltaTime);

            if (!NetworkServer.active || isQuestOver) {
                return;
            }

            // Recounts from scratch each tick instead of adding up kills. A master that has been
            // destroyed also counts as killed.
            var killedThisTick = invaders.Count(m => !m || m.IsDeadAndOutOfLivesServer());
            if (killedThisTick != killed) {
                killed = killedThisTick;
                MarkDirtyServer();
            }

            // Uses >= so an overshoot in the count still passes the quest.
            if (killed >= total) {
                EndQuest(true);
            }
        }

        protected override void UndoEffect() {
            // The living bodies are collected before the list is cleared.
            var remaining = invaders.Where(m => m).Select(m => m.GetBody()).Where(b => b && b.healthComponent && b.healthComponent.alive).ToList();
            invaders.Clear();

            foreach (var body in remaining) {
                Banish(body);
            }
        }
        
        private static void Banish(CharacterBody body) {
            var deep = FarBelow(body.footPosition);
            try {
                // The body is moved both through TeleportHelper and by setting its transform. If
                // the move throws, the warning is logged and the body is still killed below.
                TeleportHelper.TeleportBody(body, deep, false);
                body.gameObject.transform.position = deep;
            } catch (Exception e) {
                HallowedTweaksPlugin.Log.LogWarning($"Compulsion: couldn't teleport {body.name}: {e.Message}");
            }

            body.healthComponent.Suicide();
        }

        private static Vector3 FarBelow(Vector3 position) {
            var floorY = position.y;
            // Casts down from one unit above the feet, up to 500 units, against world geometry.
            // With no hit the body's own height is used, and either way the target is 1000 units
            // lower.
            if (Physics.Raycast(position + Vector3.up, Vector3.down, out var hit, 500f, LayerIndex.world.mask)) {
                floorY = hit.point.y;
            }
            
            return new Vector3(position.x, floorY - BanishDepth, position.z);
        }

        public override string ObjectiveText => $"Repel the {InvasionName} invasion ({killed}/{total})";

        public override void OnSerialize(NetworkWriter writer) {
            base.OnSerialize(writer);
            // The order here must match the order of the reads in OnDeserialize.
            writer.Write(total);
            writer.Write(killed);
        }
        public override void OnDeserialize(NetworkReader reader) {
            base.OnDeserialize(reader);
            total = reader.ReadInt32();
            killed = reader.ReadInt32();
        }
    }

    public class CompulsionQuestLunarInvasion : CompulsionQuestInvasion {
        internal const string Identifier = "HallowedTweaks_CompulsionLunarInvasion";

        protected override string InvasionName => "Lunar";
        /// <summary>
        /// This invasion spawns on the Monster team; the void invasion below uses the Void team.
        /// </summary>
        protected override TeamIndex Team => TeamIndex.Monster;
        protected override (string path, int count)[] Spawns => spawns;

        static readonly (string path, int count)[] spawns =
        {
            ("RoR2/Base/LunarExploder/cscLunarExploder.asset", 5),
            ("RoR2/Base/LunarGolem/cscLunarGolem.asset", 2),
            ("RoR2/Base/LunarWisp/cscLunarWisp.asset", 2),
        };
        
        internal static bool CanStart(QuestRunner runner) => CanStartInvasion(Identifier, spawns);
    }
    public class CompulsionQuestVoidInvasion : CompulsionQuestInvasion {
        internal const string Identifier = "HallowedTweaks_CompulsionVoidInvasion";

        protected override string InvasionName => "Void";
        protected override TeamIndex Team => TeamIndex.Void;
        protected override (string path, int count)[] Spawns => spawns;

        static readonly (string path, int count)[] spawns =
        {
            ("RoR2/DLC1/VoidBarnacle/cscVoidBarnacle.asset", 3),
            ("RoR2/Base/Nullifier/cscNullifier.asset", 2),
            ("RoR2/DLC1/VoidMegaCrab/cscVoidMegaCrab.asset", 1),
        };

        internal static bool CanStart(QuestRunner runner) => CanStartInvasion(Identifier, spawns);
    }
}
