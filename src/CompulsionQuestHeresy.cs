/*
 * A stage challenge that gives each participating player one heresy replacement item, chosen by
 * survivor, which they must keep until the teleporter charges. Each grant records the player's
 * permanent count before the item was given. On each server fixed update, a count below that
 * record plus one fails the quest and applies a HeresySquawk buff for that item. On pass the item
 * is taken back and dropped as a pickup near the player; undo takes it back without dropping
 * anything. The challenge is not offered while any player already holds three of the four heresy
 * items.
 */
using RoR2;
using RoR2.Quests;
using RoR2.Quests.CompulsionQuests;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HallowedTweaks {
    public class CompulsionQuestHeresy : StageCompulsionQuest {
        internal const string Identifier = "HallowedTweaks_CompulsionHeresy";

        static ItemDef Visions => RoR2Content.Items.LunarPrimaryReplacement;
        static ItemDef Hooks => RoR2Content.Items.LunarSecondaryReplacement;
        static ItemDef Strides => RoR2Content.Items.LunarUtilityReplacement;
        static ItemDef Essence => RoR2Content.Items.LunarSpecialReplacement;

        /// <summary>
        /// The values are functions, so the RoR2Content item defs are read only when an item is
        /// picked, not during static initialisation. A survivor name that is not in this table gets
        /// no item.
        /// </summary>
        static readonly Dictionary<string, Func<ItemDef>> BySurvivor = new Dictionary<string, Func<ItemDef>> {
            { "CommandoBody", () => Hooks },
            { "HuntressBody", () => Strides },
            { "Bandit2Body", () => Visions },
            { "EngiBody", () => Strides },
            { "MageBody", () => Hooks },
            { "MercBody", () => Strides },
            { "TreebotBody", () => Visions },
            { "LoaderBody", () => Hooks },
            { "CrocoBody", () => Strides },
            { "CaptainBody", () => Visions },
            { "RailgunnerBody", () => Visions },
            { "VoidSurvivorBody", () => Hooks },
            { "SeekerBody", () => Hooks },
            { "FalseSonBody", () => Hooks },
            { "ChefBody", () => Hooks },
            { "DroneTechBody", () => Visions },
            { "DrifterBody", () => Strides },
            { "Enforcer2Body", () => Strides },
            { "AcolyteBody", () => Visions },
        };

        /// <summary>
        /// One record per player given an item: who received it, which item, and the permanent
        /// count they held before it was given.
        /// </summary>
        class Grant {
            public CharacterMaster master;
            public ItemDef item;
            public int countBefore;
        }
        readonly List<Grant> grants = new List<Grant>();

        internal static bool CanStart(QuestRunner runner) =>
            CanStartStageChallenge(Identifier) && !AnyPlayerNearlyHeretic();

        static bool AnyPlayerNearlyHeretic() {
            var heresyItems = new[] { Visions, Hooks, Strides, Essence };
            foreach (var pc in PlayerCharacterMasterController.instances) {
                var inventory = pc.master ? pc.master.inventory : null;
                // Counts how many different heresy items the player holds, not how many stacks.
                // Holding Visions, Hooks and Strides gives 3, which blocks the challenge.
                if (inventory && heresyItems.Count(item => inventory.GetItemCountEffective(item) > 0) >= 3) {
                    return true;
                }
            }
            return false;
        }

        static ItemDef PickItem(CharacterBody body) {
            var name = BodyCatalog.GetBodyName(body.bodyIndex);

            if (name == "ToolbotBody") {
                var special = body.skillLocator ? body.skillLocator.special : null;
                var stateType = special && special.baseSkill ? special.baseSkill.activationState.stateType : null;
                // For this body, the item depends on the special skill. If its activation state's
                // type name contains "DualWield" the player gets Visions, otherwise Strides.
                return stateType != null && stateType.Name.Contains("DualWield") ? Visions : Strides;
            }

            return BySurvivor.TryGetValue(name, out var pick) ? pick() : null;
        }

        protected override bool StartEffect() {
            // The participating masters are copied with ToArray before the loop. Players with no
            // body, no inventory or no item mapping are skipped.
            foreach (var pc in GetPlayerCharacterMastersFromParticipatingTeam(true).ToArray()) {
                var master = pc ? pc.master : null;
                var body = master ? master.GetBody() : null;
                if (!body || !master.inventory) {
                    continue;
                }

                var pick = PickItem(body);
                if (!pick) {
                    continue;
                }

                grants.Add(new Grant { master = master, item = pick, countBefore = master.inventory.GetItemCountPermanent(pick) });
                master.inventory.GiveItemPermanent(pick, 1);
            }
            
            // Starting fails if no player could be given an item.
            return grants.Count > 0;
        }

        public override void FixedUpdate(float deltaTime) {
            base.FixedUpdate(deltaTime);

            if (!NetworkServer.active || isQuestOver) {
                return;
            }

            foreach (var grant in grants) {
                if (!grant.master || !grant.master.inventory) {
                    continue;
                }

                // If the count held before was 1, the grant raises it to 2. If the player then
                // cleanses it back to 1, 1 < 2 fails the quest. Only the first grant found short
                // is handled, because the method returns right after.
                if (grant.master.inventory.GetItemCountPermanent(grant.item) < grant.countBefore + 1) {
                    HeresySquawk.Apply(grant.master, HeresySquawk.BuffForItem(grant.item));
                    EndQuest(false);
                    return;
                }
            }
        }

        protected override void UndoEffect() {
            foreach (var grant in grants) {
                TakeBack(grant);
            }

            grants.Clear();
        }
        protected override void OnPassed() {
            foreach (var grant in grants) {
                if (TakeBack(grant)) {
                    var body = grant.master ? grant.master.GetBody() : null;
                    // The drop position falls back from the player's body to the teleporter, and
                    // then to the world origin.
                    var origin = body ? body.corePosition : TeleporterInteraction.instance ? TeleporterInteraction.instance.transform.position : Vector3.zero;
                    var facing = body && body.characterDirection ? body.characterDirection.forward : Vector3.forward;
                    // The droplet starts 1.5 units above the origin and is launched 15 up and 5
                    // along the facing direction.
                    PickupDropletController.CreatePickupDroplet(new UniquePickup(PickupCatalog.FindPickupIndex(grant.item.itemIndex)), origin + Vector3.up * 1.5f, Vector3.up * 15f + facing * 5f);
                }
            }

            grants.Clear();
        }

        static bool TakeBack(Grant grant) {
            if (!grant.master || !grant.master.inventory) {
                return false;
            }

            // If the count is already at or below what the player held before, nothing is removed.
            // The method then returns false, so OnPassed drops no duplicate.
            if (grant.master.inventory.GetItemCountPermanent(grant.item) <= grant.countBefore) {
                return false;
            }

            grant.master.inventory.RemoveItemPermanent(grant.item, 1);
            return true;
        }
        public override string ObjectiveText => "Bear your Heresy until the Teleporter is charged. Do not cleanse it";
    }
}
