/*
 * Records, on the server, which rental items each player picks up in each trial of a run, and
 * turns them into one reward when the pillar is claimed. A trial start opens a per-player record,
 * success keeps it up to MaxTrials, and failure drops it; the pickup-consumed event fills the open
 * record. The pillar set up on OpenPageReward sends claims to ClaimServer, which builds a
 * nine-option grid per player, launches each as a potential, and seals the trials. All state is
 * static and cleared by CheckRun when a different Run appears.
 */
using EntityStates.NkuhanaChest;
using HarmonyLib;
using R2API;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;

namespace HallowedTweaks
{

    //Trial rewards: while a trial runs, every rental item a player picks up is recorded.
    //Claiming at the pillar drops one picker per player with a row per trial: an item that
    //player picked up in that trial, or an unavailable fresh roll where there is none.

    [HarmonyPatch]
    public static class TrialRewards
    {
        /// <summary>
        /// Also the grid size: BuildGrid creates this many options, one per trial slot.
        /// </summary>
        public const int MaxTrials = 9;
        const string PageTableName = "dtPageOnly";

        /// <summary>
        /// Compared by reference against Run.instance in CheckRun to detect a new or loaded run.
        /// </summary>
        static Run trackedRun;
        //Per trial, what each player picked up
        static readonly List<Dictionary<CharacterMaster, List<PickupIndex>>> completedTrials
            = new List<Dictionary<CharacterMaster, List<PickupIndex>>>();
        /// <summary>
        /// Non-null only between a trial starting and it being granted or failed.
        /// </summary>
        static Dictionary<CharacterMaster, List<PickupIndex>> currentTrial;
        /// <summary>
        /// Set before any potential spawns, so a second claim in the same run does nothing.
        /// </summary>
        static bool claimed;
        /// <summary>
        /// Counts down once per page droplet replaced in GuaranteeReincarnation.
        /// </summary>
        static int guaranteedReincarnationPages;
        static TrialController trialController;
        /// <summary>
        /// Keeps the static pickup handler from being added again on every trial scene load.
        /// </summary>
        static bool subscribed;
        static GameObject gridPotentialPrefab;
        /// <summary>
        /// Set after one full search, so a failed lookup is not repeated.
        /// </summary>
        static bool searchedForGridPrefab;

        public static bool Claimed
        {
            get
            {
                CheckRun();
                return claimed;
            }
        }

        //Run is the only reliable reset point: start or load
        static void CheckRun()
        {
            // In the same run everything is kept; a null run or a different run clears all per-run
            // records.
            if (trackedRun == Run.instance)
            {
                return;
            }
            trackedRun = Run.instance;
            completedTrials.Clear();
            currentTrial = null;
            claimed = false;
            guaranteedReincarnationPages = 0;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TrialController), "Awake")]
        static void OnTrialSceneLoaded(TrialController __instance)
        {
            // The latest controller is what the pickup filter, the pillar and the vanilla-reward
            // block check against.
            trialController = __instance;

            if (!subscribed)
            {
                GenericPickupController.onPickupConsumed += OnPickupConsumed;
                subscribed = true;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TrialController), "trialControllerState", MethodType.Setter)]
        static void OnTrialStateChanged(TrialController __instance)
        {
            // Records exist only on the server; clients keep none.
            if (!NetworkServer.active)
            {
                return;
            }
            CheckRun();

            switch (__instance.trialControllerState)
            {
                //Started
                case TrialController.TrialControllerState.TrialInProgress:
                    // Each start gets a fresh record, discarding any record still open from an
                    // unfinished trial.
                    currentTrial = new Dictionary<CharacterMaster, List<PickupIndex>>();
                    break;

                //Completed
                case TrialController.TrialControllerState.Granted:
                    // Completed trials past the ninth are not recorded. For example, with 8
                    // stored, the ninth is added and the owed page count is fixed from the
                    // players' inventories at that moment.
                    if (currentTrial != null && completedTrials.Count < MaxTrials)
                    {
                        completedTrials.Add(currentTrial);
                        if (completedTrials.Count == MaxTrials)
                        {
                            guaranteedReincarnationPages = CountPlayersWithoutReincarnation();
                        }
                    }
                    // Cleared either way, so pickups after the grant are not counted.
                    currentTrial = null;
                    break;

                //Failed
                case TrialController.TrialControllerState.Failed:
                    currentTrial = null;
                    break;
            }
        }

        static void OnPickupConsumed(CharacterBody body, UniquePickup pickup)
        {
            // Only rental pickups count, and only on the server while a record is open.
            if (!NetworkServer.active || currentTrial == null || !pickup.isRental)
            {
                return;
            }
            // The tracked controller must also still report a trial in progress.
            if (!trialController || trialController.trialControllerState != TrialController.TrialControllerState.TrialInProgress)
            {
                return;
            }
            CharacterMaster master = body ? body.master : null;
            PickupDef definition = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            // Non-player bodies and pickups without an item index, such as equipment, are dropped
            // here.
            if (!master || !master.playerCharacterMasterController || definition == null || definition.itemIndex == ItemIndex.None)
            {
                return;
            }
            // Key items are left out so they never appear as reward options.
            if (IsKey(definition.itemIndex))
            {
                return;
            }

            // Duplicates are kept: picking up item A twice and B once stores [A, A, B], so
            // BuildGrid offers A with chance 2/3.
            if (!currentTrial.TryGetValue(master, out List<PickupIndex> items))
            {
                currentTrial[master] = items = new List<PickupIndex>();
            }
            items.Add(pickup.pickupIndex);
        }

        /// <summary>
        /// Also used by TrialItemPool, which leaves spawn points holding these items unchanged.
        /// </summary>
        internal static bool IsKey(ItemIndex item)
        {
            return item == RoR2Content.Items.TreasureCache.itemIndex
                || item == DLC1Content.Items.TreasureCacheVoid.itemIndex;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(OpenPageReward), nameof(OpenPageReward.OnEnter))]
        static void SetUpPillar(OpenPageReward __instance)
        {
            // Works on the state machine's object; the component check makes a second OnEnter on
            // the same pillar do nothing.
            GameObject vanilla = __instance.outer.gameObject;
            if (vanilla.GetComponent<TrialClaimInteraction>())
            {
                return;
            }

            TrialClaimInteraction pillar = vanilla.AddComponent<TrialClaimInteraction>();
            // Copies the latest tracked controller at setup time.
            pillar.trialController = trialController;
            pillar.stateMachine = __instance.outer;

            // A highlight is added only when none exists. It covers mesh and skinned mesh
            // renderers under the model, or under the object itself without a model, leaving out
            // any whose name contains VFX.
            if (!vanilla.GetComponent<Highlight>())
            {
                Highlight highlight = vanilla.AddComponent<Highlight>();
                highlight.highlightColor = Highlight.HighlightColor.interactive;
                highlight.strength = 1f;
                ModelLocator locator = vanilla.GetComponent<ModelLocator>();
                Transform model = locator && locator.modelTransform ? locator.modelTransform : vanilla.transform;
                List<Renderer> renderers = new List<Renderer>();
                foreach (Renderer candidate in model.GetComponentsInChildren<Renderer>())
                {
                    if (candidate is MeshRenderer || candidate is SkinnedMeshRenderer)
                    {
                        if (!candidate.name.Contains("VFX"))
                        {
                            renderers.Add(candidate);
                        }
                    }
                }
                if (renderers.Count > 0)
                {
                    // The first kept renderer becomes the primary target; with none kept, the list
                    // is just empty.
                    highlight.targetRenderer = renderers[0];
                }
                highlight.SetTargetRendererList(renderers);
            }

            // Every collider, including inactive ones, gets an EntityLocator pointing at the
            // pillar object, so a hit on any child collider leads back to it.
            foreach (Collider collider in vanilla.GetComponentsInChildren<Collider>(true))
            {
                EntityLocator locator = collider.GetComponent<EntityLocator>();
                if (!locator)
                {
                    locator = collider.gameObject.AddComponent<EntityLocator>();
                }
                locator.entity = vanilla;
            }


        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CreateItemPotentialFromPickedUpItems), "PreparePickupSpawns")]
        static bool BlockVanillaItemReward(ref bool __result)
        {
            // With no tracked trial controller the vanilla reward runs as usual; otherwise it is
            // skipped and reports false.
            if (!trialController)
            {
                return true;
            }
            __result = false;
            return false;
        }

        internal static void ClaimServer(TrialClaimInteraction pillar)
        {
            // Clients return at once; the claim is settled only on the server.
            if (!NetworkServer.active)
            {
                return;
            }
            CheckRun();
            if (claimed)
            {
                return;
            }
            claimed = true;

            // The vanilla reward component, if present even on an inactive child, supplies the
            // spawn point, velocity and fallback prefab.
            CreateItemPotentialFromPickedUpItems controller = pillar.GetComponentInChildren<CreateItemPotentialFromPickedUpItems>(true);
            // Prefers the cauldron-style grid potential; with neither found, the prefab passed on
            // is null.
            GameObject potentialPrefab = GridPotentialPrefab ? GridPotentialPrefab : (controller ? controller.pickupPrefab : null);
            // Without the component, the drop starts 3 units above the pillar and is launched 20
            // up and 5 along its forward.
            Vector3 position = controller && controller.pickupSpawnPoint ? controller.pickupSpawnPoint.position : pillar.transform.position + Vector3.up * 3f;
            Vector3 velocity = controller ? controller.GetVelocity() : Vector3.up * 20f + pillar.transform.forward * 5f;

            List<PickupPickerController.Option[]> grids = new List<PickupPickerController.Option[]>();
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                if (player.master)
                {
                    // Players whose grid has no available option get no potential.
                    PickupPickerController.Option[] options = BuildGrid(player.master);
                    if (options != null)
                    {
                        grids.Add(options);
                    }
                }
            }

            //One potential per player, launched in evenly spread directions
            for (int i = 0; i < grids.Count; i++)
            {
                // Spreads launches evenly around the vertical axis. Three grids give 0, 120 and
                // 240 degrees; a single grid keeps the original velocity.
                Quaternion rotation = Quaternion.AngleAxis(360f * i / grids.Count, Vector3.up);
                SpawnPotential(grids[i], potentialPrefab, position, rotation * velocity);
            }

            // Sealing runs even when no player had a grid.
            SealTrials();

            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<size=120%><style=cLunarObjective>The trials are sealed</style></size>" });
        }

        //One option per trial: an item the player picked up in it, or an unavailable fresh roll.
        //Null when the player picked up nothing in any trial
        static PickupPickerController.Option[] BuildGrid(CharacterMaster master)
        {
            // The slot index follows the order in which trials were completed.
            PickupPickerController.Option[] options = new PickupPickerController.Option[MaxTrials];
            bool anyAvailable = false;
            for (int trial = 0; trial < MaxTrials; trial++)
            {
                List<PickupIndex> pickedUp = null;
                // A slot is unavailable when its trial is not yet completed, or when the player
                // has no record or an empty one there.
                bool available = trial < completedTrials.Count
                    && completedTrials[trial].TryGetValue(master, out pickedUp)
                    && pickedUp.Count > 0;

                //The chest table is just the fallback when the player picked up nothing in that trial
                PickupIndex item = available
                    ? pickedUp[Run.instance.treasureRng.RangeInt(0, pickedUp.Count)]
                    : TrialItemPool.ChestTable.GeneratePickup(Run.instance.treasureRng).pickupIndex;
                // Each slot draws from the run's treasure RNG, available or not, and is stored
                // with its availability.
                options[trial] = new PickupPickerController.Option
                {
                    pickup = new UniquePickup(item),
                    available = available,
                };
                anyAvailable |= available;
            }

            // Null tells ClaimServer to skip this player.
            if (!anyAvailable)
            {
                return null;
            }
            return options;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(DrainItemsAndDropMultiChoicePotentialController), "Awake")]
        static void RememberGridPrefab(DrainItemsAndDropMultiChoicePotentialController __instance)
        {
            // Any cauldron-style controller that wakes overwrites the cache, even after a failed
            // search.
            if (__instance.potentialPrefab)
            {
                gridPotentialPrefab = __instance.potentialPrefab;
            }
        }

        static GameObject GridPotentialPrefab
        {
            get
            {
                // Returns the cache, or null after a search that already failed.
                if (gridPotentialPrefab || searchedForGridPrefab)
                {
                    return gridPotentialPrefab;
                }
                searchedForGridPrefab = true;

                // Loaded controllers are checked first, including ones on assets not placed in a
                // scene.
                foreach (DrainItemsAndDropMultiChoicePotentialController active in Resources.FindObjectsOfTypeAll<DrainItemsAndDropMultiChoicePotentialController>())
                {
                    if (active.potentialPrefab)
                    {
                        return gridPotentialPrefab = active.potentialPrefab;
                    }
                }
                foreach (IResourceLocator locator in Addressables.ResourceLocators)
                {
                    foreach (object key in locator.Keys)
                    {
                        string path = key as string;
                        // Only string keys that are prefab paths containing Cauldron, in any case,
                        // are loaded.
                        if (path == null || !path.EndsWith(".prefab") || path.IndexOf("Cauldron", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        var handle = Addressables.LoadAssetAsync<GameObject>(path);
                        // Each candidate is loaded synchronously before its controller is checked.
                        GameObject prefab = handle.WaitForCompletion();
                        DrainItemsAndDropMultiChoicePotentialController controller = prefab ? prefab.GetComponentInChildren<DrainItemsAndDropMultiChoicePotentialController>(true) : null;
                        if (controller && controller.potentialPrefab)
                        {
                            HallowedTweaksPlugin.Log.LogInfo("Trials: grid potential found in " + path);
                            return gridPotentialPrefab = controller.potentialPrefab;
                        }
                        // Only the prefab that is used stays loaded.
                        Addressables.Release(handle);
                    }
                }
                // Null sends ClaimServer back to the vanilla reward's own prefab.
                HallowedTweaksPlugin.Log.LogWarning("Trials: couldn't find the Hallowed Cauldron's potential, using the normal one");
                return null;
            }
        }

        //Red when any available candidate is red, else green when any is green, else white
        static void SpawnPotential(PickupPickerController.Option[] options, GameObject prefab, Vector3 position, Vector3 velocity)
        {
            // Only available options set the tier. For example, white and green gives Tier2, and
            // any red gives Tier3 whatever the order; the tier's pickup is what the droplet is
            // created with.
            ItemTier rarity = ItemTier.Tier1;
            foreach (PickupPickerController.Option option in options)
            {
                if (!option.available)
                {
                    continue;
                }
                PickupDef definition = PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
                if (definition != null && definition.itemTier == ItemTier.Tier3)
                {
                    rarity = ItemTier.Tier3;
                }
                else if (definition != null && definition.itemTier == ItemTier.Tier2 && rarity == ItemTier.Tier1)
                {
                    rarity = ItemTier.Tier2;
                }
            }

            // Options are taken in groups of three (slots 0-2, 3-5, 6-8), and count is the number
            // of groups holding at least one available option. For example, available slots 0, 1
            // and 4 give count 2.
            int count = 0;
            for (int column = 0; column * 3 < options.Length; column++)
            {
                for (int row = column * 3; row < column * 3 + 3 && row < options.Length; row++)
                {
                    if (options[row].available)
                    {
                        count++;
                        break;
                    }
                }
            }

            // maxOptionCount is at least 1 even when count is 0.
            GenericPickupController.CreatePickupInfo info = new GenericPickupController.CreatePickupInfo
            {
                pickerOptions = options,
                maxOptionCount = Mathf.Max(count, 1),
                prefabOverride = prefab,
                position = position,
                rotation = Quaternion.identity,
            };
            info.pickup = new UniquePickup(PickupCatalog.FindPickupIndex(rarity));
            PickupDropletController.CreatePickupDroplet(info, position, velocity);
        }

        //Ends the remaining trial time and refreshes the gongs' availability
        static void SealTrials()
        {
            // Without a progression controller or selector, the timer reset is skipped.
            DLC4TrialSelector selector = DLC4ProgressionController.instance ? DLC4ProgressionController.instance.trialSelector : null;
            if (selector)
            {
                selector.SetRemainingTrialTimeServer(0f);
            }
            // FindObjectsOfType returns only active gongs.
            foreach (TrialGongInteraction gong in UnityEngine.Object.FindObjectsOfType<TrialGongInteraction>())
            {
                gong.UpdateAvailability();
            }
        }

        //Page drops are replaced by a guaranteed reincarnation page, once per player who has none
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CreatePickupsFromDropTable), "SpawnDroplet")]
        static bool GuaranteeReincarnation(CreatePickupsFromDropTable __instance, Vector3 velocity)
        {
            // The vanilla drop is kept unless, on the server, pages are still owed and a trial
            // controller is tracked.
            if (!NetworkServer.active || guaranteedReincarnationPages <= 0 || !trialController)
            {
                return true;
            }
            // Only droplets from the table named dtPageOnly are replaced.
            if (!__instance.sourceDropTable || __instance.sourceDropTable.name != PageTableName)
            {
                return true;
            }
            // The item is looked up by name; if the catalog lacks it, nothing is replaced and the
            // counter stays.
            ItemIndex reincarnation = ItemCatalog.FindItemIndex("PageDie");
            if (reincarnation == ItemIndex.None)
            {
                return true;
            }

            // Each replaced droplet uses one owed page. With 2 owed, the first two page droplets
            // become PageDie and the third is vanilla.
            guaranteedReincarnationPages--;
            Vector3 position = __instance.pickupSpawnPoint ? __instance.pickupSpawnPoint.position : __instance.transform.position;
            GenericPickupController.CreatePickupInfo info = new GenericPickupController.CreatePickupInfo
            {
                position = position,
                rotation = Quaternion.identity,
            };
            info.pickup = new UniquePickup(PickupCatalog.FindPickupIndex(reincarnation));
            PickupDropletController.CreatePickupDroplet(info, position, velocity);
            // Returning false skips the original droplet, so only the replacement spawns.
            return false;
        }

        static int CountPlayersWithoutReincarnation()
        {
            // A player counts as covered by any of these items in any of their inventories; names
            // missing from the catalog are ignored.
            string[] pageItemNames = { "PageDie", "PageDieCooldown", "PageDieConsumed" };
            int result = 0;
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                if (!player.master)
                {
                    continue;
                }
                bool covered = false;
                // Safekept inventories are included, so items held outside the live inventory
                // still count.
                foreach (Inventory inventory in InventoriesOf(player.master))
                {
                    foreach (string itemName in pageItemNames)
                    {
                        ItemIndex index = ItemCatalog.FindItemIndex(itemName);
                        if (index != ItemIndex.None && inventory.GetItemCount(index) > 0)
                        {
                            covered = true;
                        }
                    }
                }
                if (!covered)
                {
                    result++;
                }
            }
            return result;
        }

        //Also yields the master's inventories held in safekeeping
        static IEnumerable<Inventory> InventoriesOf(CharacterMaster master)
        {
            if (master.inventory)
            {
                yield return master.inventory;
            }
            // Only the first safekeep controller found is searched, and within it only entries
            // whose characterMaster is this master.
            InventorySafekeepController safekeep = UnityEngine.Object.FindObjectOfType<InventorySafekeepController>();
            if (!safekeep)
            {
                yield break;
            }
            // Private fields are read by name through reflection; if the list is missing, only the
            // live inventory is yielded.
            IList saved = Traverse.Create(safekeep).Field("_safekeptInventoryList").GetValue<IList>();
            if (saved == null)
            {
                yield break;
            }
            foreach (object entry in saved)
            {
                Traverse entryTraverse = Traverse.Create(entry);
                if (entryTraverse.Field("characterMaster").GetValue<CharacterMaster>() != master)
                {
                    continue;
                }
                Inventory banked = entryTraverse.Field("originalInventoryStorage").GetValue<Inventory>();
                if (banked)
                {
                    yield return banked;
                }
            }
        }
    }
}
