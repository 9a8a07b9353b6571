/*
 * A stage compulsion quest that, at start, picks one scrappable item for each participating
 * player: the item they hold the most of. It then spawns a scrapper near the quest owner and calls
 * EndQuest(true) once every target has scrapped that many or no longer counts. A Harmony
 * prefix/postfix pair around ScrapperController.BeginScrapping measures how many of an item the
 * interacting body lost. That amount goes through the static CreditScrap to each instance in the
 * static active list. Instances join that list only after a successful StartEffect and leave it in
 * UndoEffect or OnPassed. The server writes target state, and OnSerialize/OnDeserialize carry only
 * the master's network id, so client-side lookups match on masterId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.Quests;
using RoR2.Quests.CompulsionQuests;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HallowedTweaks
{
    // Each player has to scrap their largest stack of scrappable items, so a scrapper
    // is brought to them.
    public class CompulsionQuestScrapStack : StageCompulsionQuest
    {
        /// <summary>
        /// Checked by CanStart through IsInstanceActive and used as the catalog key in both
        /// registration and the weight table.
        /// </summary>
        internal const string Identifier = "HallowedTweaks_CompulsionScrapStack";

        /// <summary>
        /// Addressables key for the scrapper spawn card, loaded synchronously in SpawnScrapper.
        /// </summary>
        private const string ScrapperCardPath = "RoR2/Base/Scrapper/iscScrapper.asset";

        /// <summary>
        /// Shared by every instance; only quests whose StartEffect succeeded are in it, so only
        /// they receive scrap credit.
        /// </summary>
        private static readonly List<CompulsionQuestScrapStack> active = new List<CompulsionQuestScrapStack>();

        /// <summary>
        /// On the server each entry holds a live master reference; entries rebuilt by OnDeserialize
        /// have master left null.
        /// </summary>
        private readonly List<Target> targets = new List<Target>();
        private GameObject scrapper;

        /// <summary>
        /// One per player given a stack; required is the permanent count at start, and scrapped is
        /// clamped so it never exceeds required.
        /// </summary>
        private class Target
        {
            public CharacterMaster master;
            public NetworkInstanceId masterId;
            public ItemIndex item;
            public int required;
            public int scrapped;

            public bool Done => scrapped >= required;
        }

        protected override bool PassOnTeleporterCharged => false;

        /// <summary>
        /// Refuses while an instance with this identifier is active. It looks at all player masters
        /// rather than the participating team, so StartEffect can still find no targets and return
        /// false.
        /// </summary>
        internal static bool CanStart(QuestRunner runner)
        {
            if (BaseCompulsionQuest.IsInstanceActive(Identifier)) return false;

            return PlayerCharacterMasterController.instances.Any(p =>
                p.master && p.master.inventory && LargestStack(p.master.inventory) != ItemIndex.None);
        }

        private static bool CanBeScrapped(ItemIndex index)
        {
            var item = ItemCatalog.GetItemDef(index);
            // Excludes missing definitions, hidden items, items that can't be removed and items
            // tagged CannotCopy.
            if (!item || item.hidden || !item.canRemove || item.ContainsTag(ItemTag.CannotCopy)) return false;

            var tier = ItemTierCatalog.GetItemTierDef(item.tier);
            // The item's tier must have a definition that allows scrapping.
            return tier && tier.canScrap;
        }

        /// <summary>
        /// Scans every catalog index, keeps all scrappable items tied at the highest permanent
        /// count, and picks one of them. For example, counts of 3, 5 and 5 leave best at 5 with two
        /// candidates. Returns ItemIndex.None when nothing scrappable is held.
        /// </summary>
        private static ItemIndex LargestStack(Inventory inventory)
        {
            var best = 0;
            var largest = new List<ItemIndex>();

            for (var i = 0; i < ItemCatalog.itemCount; i++)
            {
                var index = (ItemIndex)i;
                if (!CanBeScrapped(index)) continue;

                var count = inventory.GetItemCountPermanent(index);
                // Zero counts and counts below the current best are skipped; an equal count falls
                // through and joins the tie list.
                if (count <= 0 || count < best) continue;

                // Ties are broken at random
                if (count > best)
                {
                    best = count;
                    largest.Clear();
                }

                largest.Add(index);
            }

            // The int overload of Random.Range excludes its upper bound, so every tied index can
            // be chosen and none past the end.
            return largest.Count > 0 ? largest[UnityEngine.Random.Range(0, largest.Count)] : ItemIndex.None;
        }

        protected override bool StartEffect()
        {
            // Iterates a snapshot of the participating players; masters without an inventory or
            // without a scrappable item get no target.
            foreach (var controller in GetPlayerCharacterMastersFromParticipatingTeam(false).ToArray())
            {
                var master = controller ? controller.master : null;
                if (!master || !master.inventory) continue;

                var item = LargestStack(master.inventory);
                if (item == ItemIndex.None) continue;

                // required uses the same permanent count that LargestStack ranked by, so a chosen
                // stack of 7 needs all 7 scrapped.
                targets.Add(new Target
                {
                    master = master,
                    masterId = master.netId,
                    item = item,
                    required = master.inventory.GetItemCountPermanent(item)
                });
            }

            // With no targets the quest doesn't start and no scrapper is spawned.
            if (targets.Count == 0) return false;

            scrapper = SpawnScrapper();
            if (!scrapper)
            {
                // No scrapper, no quest - and no softlock waiting for one
                targets.Clear();
                return false;
            }

            // Joining active only here keeps failed starts from ever receiving credit.
            active.Add(this);
            // Flags the new target list for serialization to clients.
            MarkDirtyServer();
            return true;
        }

        private GameObject SpawnScrapper()
        {
            var card = Addressables.LoadAssetAsync<InteractableSpawnCard>(ScrapperCardPath).WaitForCompletion();
            var questOwner = compulsionQuestTracker ? compulsionQuestTracker.questOwnerCharacterBody : null;
            // Spawning needs the card, the quest owner's body and a DirectorCore; if any is
            // missing it returns null and StartEffect clears the targets.
            if (!card || !questOwner || !DirectorCore.instance)
            {
                HallowedTweaksPlugin.Log.LogWarning("Compulsion: couldn't spawn the scrapper");
                return null;
            }

            // Approximate placement puts the scrapper 3 to 15 units from the quest owner.
            var placement = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                minDistance = 3f,
                maxDistance = 15f,
                spawnOnTarget = questOwner.gameObject.transform
            };

            var spawnRequest = new DirectorSpawnRequest(card, placement, runner.questRNG);
            // A null result here makes StartEffect abandon the quest.
            return DirectorCore.instance.TrySpawnObject(spawnRequest);
        }

        // Called by CompulsionScrapTracking
        internal static void CreditScrap(CharacterMaster master, ItemIndex item, int amount)
        {
            // Iterates a copy, so an instance removing itself from active while being credited
            // doesn't disturb the loop.
            foreach (var quest in active.ToArray()) quest.Credit(master, item, amount);
        }

        private void Credit(CharacterMaster master, ItemIndex item, int amount)
        {
            if (isQuestOver) return;

            // Credit needs the same master, the same item and an unfinished target; scrapping any
            // other item is ignored.
            var target = targets.FirstOrDefault(t => t.master == master && t.item == item && !t.Done);
            if (target == null) return;

            // Caps progress at required; with required 4, scrapped 3 and amount 5, scrapped
            // becomes min(4, 8) = 4.
            target.scrapped = Mathf.Min(target.required, target.scrapped + amount);
            MarkDirtyServer();

            CheckAllDone();
        }

        public override void FixedUpdate(float deltaTime)
        {
            base.FixedUpdate(deltaTime);
            // The server re-checks every tick so deaths or removed masters can end the quest
            // without any scrapping event.
            if (NetworkServer.active && !isQuestOver) CheckAllDone();
        }

        private void CheckAllDone()
        {
            // A target that stopped being good for the quest (dead, gone) no longer counts
            if (targets.All(t => t.Done || !t.master || t.master.IsDeadAndOutOfLivesServer()))
            {
                EndQuest(true);
            }
        }

        /// <summary>
        /// Also destroys the scrapper over the network; OnPassed below leaves the scrapper
        /// standing.
        /// </summary>
        protected override void UndoEffect()
        {
            active.Remove(this);

            if (scrapper) NetworkServer.Destroy(scrapper);
            scrapper = null;
        }

        protected override void OnPassed()
        {
            active.Remove(this);
        }

        public override string ObjectiveText => "Everyone must scrap their largest stack";

        public override string GetObjectiveText(CharacterMaster viewer)
        {
            // Matches by network id because clients only have masterId; a viewer with no target
            // sees the shared objective text.
            var target = viewer ? targets.FirstOrDefault(t => t.masterId == viewer.netId) : null;
            if (target == null) return ObjectiveText;
            if (target.Done) return "Wait for your allies to finish scrapping";

            var item = ItemCatalog.GetItemDef(target.item);
            var name = item ? Language.GetString(item.nameToken) : "items";
            // For example, a target of 5 with 2 scrapped reads "Scrap all 5 <name> (2/5)".
            return $"Scrap all {target.required} {name} ({target.scrapped}/{target.required})";
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);

            // The write order must match OnDeserialize: a count, then per target the id, item as
            // int, required and scrapped.
            writer.Write(targets.Count);
            foreach (var t in targets)
            {
                writer.Write(t.masterId);
                writer.Write((int)t.item);
                writer.Write(t.required);
                writer.Write(t.scrapped);
            }
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);

            // Rebuilds the list from scratch on every read instead of merging with what was there.
            targets.Clear();
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                targets.Add(new Target
                {
                    masterId = reader.ReadNetworkId(),
                    item = (ItemIndex)reader.ReadInt32(),
                    required = reader.ReadInt32(),
                    scrapped = reader.ReadInt32()
                });
            }
        }
    }

    /// <summary>
    /// Targets the BeginScrapping overload that takes a UniquePickup.
    /// </summary>
    [HarmonyPatch(typeof(ScrapperController), nameof(ScrapperController.BeginScrapping), typeof(UniquePickup))]
    public static class CompulsionScrapTracking
    {
        /// <summary>
        /// Captures the interacting body's master, the item and its permanent count before
        /// scrapping. __state stays default when any of these can't be resolved, and Postfix then
        /// returns at its master check.
        /// </summary>
        private static void Prefix(Interactor ___interactor, UniquePickup pickupToTake, out (CharacterMaster master, ItemIndex item, int countBefore) __state)
        {
            __state = default;

            var body = ___interactor ? ___interactor.GetComponent<CharacterBody>() : null;
            if (!body || !body.master || !body.inventory) return;

            var pickup = PickupCatalog.GetPickupDef(pickupToTake.pickupIndex);
            if (pickup == null || pickup.itemIndex == ItemIndex.None) return;

            __state = (body.master, pickup.itemIndex, body.inventory.GetItemCountPermanent(pickup.itemIndex));
        }

        private static void Postfix((CharacterMaster master, ItemIndex item, int countBefore) __state)
        {
            if (!__state.master || !__state.master.inventory) return;

            // Credits the drop in permanent count across the call; with 6 before and 1 after, 5 is
            // credited, and a non-positive difference is ignored.
            var scrapped = __state.countBefore - __state.master.inventory.GetItemCountPermanent(__state.item);
            if (scrapped > 0) CompulsionQuestScrapStack.CreditScrap(__state.master, __state.item, scrapped);
        }
    }
}
