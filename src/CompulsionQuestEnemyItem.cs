/*
 * Base for stage challenges that give a stack of an item to each monster, lunar or void enemy
 * whose body starts while the quest runs. Active quests are kept in a shared static list. A single
 * body-start handler, added on the first start, walks that list and records per master what it
 * gave, so each master gets each quest's item once. Undo takes the recorded items back; end only
 * forgets the record, so enemies keep their items after the quest passes.
 */
using R2API;
using RoR2;
using RoR2.Quests;
using RoR2.Quests.CompulsionQuests;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace HallowedTweaks {
    public abstract class CompulsionQuestEnemyItem : StageCompulsionQuest {
        /// <summary>
        /// Maps each master to the number of this quest's items it was given, so the exact amount
        /// can be removed again on undo.
        /// </summary>
        private readonly Dictionary<CharacterMaster, int> given = new Dictionary<CharacterMaster, int>();

        protected abstract ItemDef Item { get; }
        protected abstract int Count { get; }

        /// <summary>
        /// Shared by all instances. The run-destroy handler clears it so quests from an ended run
        /// stop giving items.
        /// </summary>
        static readonly List<CompulsionQuestEnemyItem> giving = new List<CompulsionQuestEnemyItem>();
        static bool hooked;

        protected override bool StartEffect() {
            if (!Item) {
                return false;
            }

            // The flag makes sure both handlers are added only once. They are never removed, and
            // stay idle while the giving list is empty.
            if (!hooked) {
                hooked = true;
                CharacterBody.onBodyStartGlobal += OnBodyStart;
                Run.onRunDestroyGlobal += _ => giving.Clear();
            }

            giving.Add(this);
            return true;
        }

        protected override void UndoEffect() {
            giving.Remove(this);
            
            // Masters that have been destroyed, or that no longer have an inventory, are skipped.
            // Their record is still cleared below.
            foreach (var kvp in given) {
                var master = kvp.Key;
                if (master && master.inventory) {
                    master.inventory.RemoveItemPermanent(Item.itemIndex, kvp.Value);
                }
            }
            given.Clear();
        }

        protected override void EndEffect() {
            giving.Remove(this);
            given.Clear();
        }

        static void OnBodyStart(CharacterBody body) {
            // Runs only on the server and only for bodies that start after a quest has begun.
            // Enemies already alive when the quest starts get nothing.
            if (!NetworkServer.active || giving.Count == 0 || !IsEnemy(body)) {
                return;
            }

            var master = body.master;
            if (!master || !master.inventory) {
                return;
            }

            foreach (var q in giving) {
                // The ContainsKey check keeps a master whose body starts again from getting a
                // second stack from the same quest.
                if (!q.given.ContainsKey(master)) {
                    master.inventory.GiveItemPermanent(q.Item.itemIndex, q.Count);
                    q.given[master] = q.Count;
                }
            }
        }

        static bool IsEnemy(CharacterBody body) {
            if (!body.teamComponent) {
                return false;
            }

            var team = body.teamComponent.teamIndex;
            // Only these three teams count as enemies, so player-side and neutral bodies are left
            // alone.
            return team == TeamIndex.Monster || team == TeamIndex.Lunar || team == TeamIndex.Void;
        }

        public override string ObjectiveText =>
            $"Enemies spawn with {Count} {(Item ? Language.GetString(Item.nameToken) : "items")} until the Teleporter is charged";
    }

    public class CompulsionQuestEnemyHooves : CompulsionQuestEnemyItem {
        internal const string Identifier = "HallowedTweaks_CompulsionEnemyHooves";

        protected override ItemDef Item => RoR2Content.Items.Hoof;
        protected override int Count => 7;

        internal static bool CanStart(QuestRunner runner) => CanStartStageChallenge(Identifier);
    }

    public class CompulsionQuestEnemyAlienHeads : CompulsionQuestEnemyItem {
        internal const string Identifier = "HallowedTweaks_CompulsionEnemyAlienHeads";

        protected override ItemDef Item => RoR2Content.Items.AlienHead;
        protected override int Count => 2;

        internal static bool CanStart(QuestRunner runner) => CanStartStageChallenge(Identifier);
    }
}
