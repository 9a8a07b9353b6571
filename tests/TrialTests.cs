/*
 * Exercises the trial-scene changes end to end. Helpers build a trial controller with its
 * selector, progression controller and gong, a reward pillar and a cauldron, then add players and
 * grant pickups while the trial state is set around them, so whether a pick counts depends on the
 * state at the moment it is granted. The tests then check the pickers dropped on a claim, how the
 * trials are sealed, hex time from the cauldron, what trial spawn points roll, and the page
 * guarantee after the ninth granted trial. All tests sit in the Game collection, so xUnit runs
 * them serially with the other Game tests.
 */
using System.Linq;
using EntityStates;
using EntityStates.NkuhanaChest;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using S = RoR2.TrialController.TrialControllerState;

namespace HallowedTweaks.Tests
{
    [Collection("Game")]
    public class TrialTests
    {
        // A trial scene: the controller, with the progression controller, trial timer and a gong beside it.
        static TrialController TrialScene(float time = 0f)
        {
            var trial = new GameObject("Trials").AddComponent<TrialController>();
            var selector = trial.gameObject.AddComponent<DLC4TrialSelector>();
            // The progression controller is given the selector explicitly, on the same object as
            // the trial controller and gong.
            trial.gameObject.AddComponent<DLC4ProgressionController>().trialSelector = selector;
            trial.gameObject.AddComponent<TrialGongInteraction>();
            // The remaining trial time starts at the given value, which defaults to 0, an empty
            // timer.
            selector.SetRemainingTrialTimeServer(time);
            return trial;
        }

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go;
        }

        // The reward pillar: a state machine, a VFX and a plain mesh, a hitbox and the item reward.
        static GameObject Pillar()
        {
            var pillar = new GameObject("Pillar");
            pillar.AddComponent<EntityStateMachine>();
            // The glow and the plain mesh both carry renderers, so the highlight check can show
            // that only the Mesh child is targeted.
            Child(pillar, "VFXGlow").AddComponent<MeshRenderer>();
            Child(pillar, "Mesh").AddComponent<MeshRenderer>();
            // Claim finds this Collider through GetComponentInChildren, so the Hitbox child is
            // what a player actually interacts with.
            Child(pillar, "Hitbox").AddComponent<Collider>();
            pillar.AddComponent<CreateItemPotentialFromPickedUpItems>().pickupPrefab = new GameObject("Potential");
            Engine.Step();
            return pillar;
        }

        static DrainItemsAndDropMultiChoicePotentialController Cauldron()
        {
            var go = new GameObject("Cauldron");
            // The object stays inactive until potentialPrefab is set, so the controller's Unity
            // start-up only runs once its prefab is in place.
            go.SetActive(false);
            go.AddComponent<EntityStateMachine>();
            var cauldron = go.AddComponent<DrainItemsAndDropMultiChoicePotentialController>();
            cauldron.potentialPrefab = new GameObject("GridPotential");
            go.SetActive(true);
            Engine.Step();
            return cauldron;
        }

        static void Enter(GameObject go, EntityState state)
        {
            // The state is only queued here; the engine step lets the machine switch to it.
            go.GetComponent<EntityStateMachine>().SetNextState(state);
            Engine.Step();
        }

        static bool Use(CharacterMaster master, GameObject target) => master.GetBody().GetComponent<Interactor>().AttemptInteraction(target);
        static bool Claim(CharacterMaster master, GameObject pillar) => Use(master, pillar.GetComponentInChildren<Collider>().gameObject);

        static void Drain(CharacterMaster master, Component cauldron)
        {
            Assert.True(Use(master, cauldron.gameObject));
            // After a successful interaction, 0.2 s is advanced so the drain has run before the
            // test asserts.
            Engine.Advance(0.2f);
        }

        // Trials completed and the page reward opened: the pillar is ready to claim.
        static void Ready(TrialController trial, GameObject pillar)
        {
            // Completed must already be set when OpenPageReward is entered. The 1.1 s advance
            // moves past the wait in which a claim reports ConditionsNotMet, as the
            // interactability test shows.
            trial.trialControllerState = S.Completed;
            Enter(pillar, new OpenPageReward());
            Engine.Advance(1.1f);
        }

        static PickupIndex P(string item) => PickupCatalog.FindPickupIndex(Scene.Item(item).itemIndex);
        /// <summary>
        /// The pickup is created and granted straight to the player's body. It is a rental unless
        /// rental is false.
        /// </summary>
        static void Pick(CharacterMaster master, PickupIndex index, bool rental = true) =>
            GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(index) { isRental = rental } }).AttemptGrant(master.GetBody());

        /// <summary>
        /// Each call is one trial: the trial is set in progress, each listed player's item is
        /// granted, then the given end state is set.
        /// </summary>
        static void RunTrial(TrialController trial, S end, params (CharacterMaster master, string item)[] picks)
        {
            trial.trialControllerState = S.TrialInProgress;
            foreach (var (master, item) in picks) Pick(master, P(item));
            trial.trialControllerState = end;
        }

        static PickupDropletController[] Droplets() => Object.FindObjectsOfType<PickupDropletController>();
        static string Name(UniquePickup pickup) => ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickup.pickupIndex).itemIndex)?.name;
        /// <summary>
        /// Each picker option becomes its item name, or "-" when unavailable. Name yields null for
        /// a pickup that has no item def.
        /// </summary>
        static string Rows(PickupDropletController drop) => string.Join(" ", drop.createPickupInfo.pickerOptions.Select(o => o.available ? Name(o.pickup) : "-"));

        static BasicPickupDropTable Table(string name)
        {
            // These tests tell tables apart by name alone.
            var table = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            table.name = name;
            return table;
        }

        [Fact]
        public void ClaimDropsAPickerPerPlayerFromTheirTrialPickupsAndSealsTheTrials()
        {
            Scene.NewRun();
            var trial = TrialScene(30f);
            var cauldron = Cauldron();
            var (a, b) = (Scene.AddPlayer(), Scene.AddPlayer());
            Scene.AddPlayer();
            var pillar = Pillar();
            // Across seven granted trials, a picks Behemoth in trial 1 and Feather in trial 2,
            // while b picks Syringe in trial 1 and Missile in trial 7. The four empty trials come
            // between.
            RunTrial(trial, S.Granted, (a, "Behemoth"), (b, "Syringe"));
            RunTrial(trial, S.Granted, (a, "Feather"));
            for (var i = 2; i < 6; i++) RunTrial(trial, S.Granted);
            RunTrial(trial, S.Granted, (b, "Missile"));
            Ready(trial, pillar);
            var chat = Chat.log.Count;

            Assert.True(Claim(a, pillar));

            // Rows, the droplet's look and how many options may be taken.
            var drops = Droplets();
            // Row i holds the player's pick from the i-th granted trial, out of nine rows. The
            // third player picked nothing and gets no droplet. The droplet tier and option count
            // differ: Tier3 with 1 option for a, Tier2 with 2 options for b.
            Assert.Equal(new[] { "Behemoth Feather - - - - - - - Tier3 1", "Syringe - - - - - Missile - - Tier2 2" },
                drops.Select(d => $"{Rows(d)} {PickupCatalog.GetPickupDef(d.createPickupInfo.pickup.pickupIndex).itemTier} {d.createPickupInfo.maxOptionCount}"));
            Assert.All(drops, d => Assert.Same(cauldron.potentialPrefab, d.createPickupInfo.prefabOverride));
            // The two droplets leave in opposite directions: b's velocity is a's rotated 180°
            // about the up axis.
            Assert.Equal(Quaternion.AngleAxis(180f, Vector3.up) * drops[0].velocity, drops[1].velocity);
            // Claiming seals the trials: the timer is zeroed, the gong goes unavailable, a chat
            // line is posted, and a second player can no longer claim.
            Assert.Equal(0f, trial.GetComponent<DLC4TrialSelector>().GetRemainingTrialTimeServer());
            Assert.False(trial.GetComponent<TrialGongInteraction>().available);
            Assert.Contains("The trials are sealed", Chat.log[chat]);
            Assert.False(Claim(b, pillar));
        }

        [Fact]
        public void PillarSetupInteractabilityAndWhatTheTrialsRecord()
        {
            Scene.NewRun();
            var trial = TrialScene();
            var player = Scene.AddPlayer();
            var pillar = Pillar();
            trial.trialControllerState = S.TrialInProgress;
            // Keys, void keys, a non-rental Hoof and an equipment pickup are all granted during
            // this trial.
            Pick(player, P("TreasureCache"));
            Pick(player, P("TreasureCacheVoid"));
            Pick(player, P("Hoof"), rental: false);
            Pick(player, PickupCatalog.FindPickupIndex(EquipmentCatalog.equipmentDefs[1].equipmentIndex));
            trial.trialControllerState = S.Granted;
            // Feather is granted while the state is Granted, between trials.
            Pick(player, P("Feather"));
            RunTrial(trial, S.Failed, (player, "Missile"));
            RunTrial(trial, S.Granted, (player, "Crowbar"));
            // OpenPageReward is entered twice so that Single below can show the claim interaction
            // is added only once.
            Enter(pillar, new OpenPageReward());
            Enter(pillar, new OpenPageReward());

            var claim = pillar.GetComponents<TrialClaimInteraction>().Single();
            Assert.Equal("Mesh", pillar.GetComponent<Highlight>().targetRenderers.Single().name);
            // The claim is Disabled before completion, ConditionsNotMet just after it, usable
            // after 1.1 s, and Disabled again once claimed.
            Assert.Equal(Interactability.Disabled, claim.GetInteractability(null));
            trial.trialControllerState = S.Completed;
            Assert.Equal(Interactability.ConditionsNotMet, claim.GetInteractability(null));
            Engine.Advance(1.1f);
            Assert.True(Claim(player, pillar));
            Assert.Equal(Interactability.Disabled, claim.GetInteractability(null));
            var drop = Droplets().Single();
            // Row 0 stays empty, because none of the first trial's picks nor the Feather is
            // recorded. The failed trial takes no row, so Crowbar from the next granted trial
            // lands in row 1.
            Assert.Equal("- Crowbar - - - - - - -", Rows(drop));
            // Unavailable rows still hold a roll; without a cauldron the pillar's own prefab is used.
            Assert.All(drop.createPickupInfo.pickerOptions, o => Assert.NotNull(Name(o.pickup)));
            Assert.Same(pillar.GetComponent<CreateItemPotentialFromPickedUpItems>().pickupPrefab, drop.createPickupInfo.prefabOverride);
        }

        [Fact]
        public void PillarItemRewardIsBlockedOnlyInTrialScenes()
        {
            foreach (var trialScene in new[] { false, true })
            {
                Scene.NewRun();
                if (trialScene) TrialScene();
                var player = Scene.AddPlayer();
                var pillar = Pillar();
                Pick(player, P("Hoof"), rental: false);
                Enter(pillar, new OpenItemReward());
                // Outside a trial scene, OpenItemReward drops the non-rental Hoof; inside one it
                // drops nothing at all.
                Assert.Equal(trialScene ? "" : "Hoof", string.Join(",", Droplets().Select(Rows)));
            }
        }

        [Fact]
        public void DrainedItemsAddHexTimeSharedByPlayersUntilTheClaim()
        {
            Scene.NewRun();
            var trial = TrialScene();
            var (gong, selector) = (trial.GetComponent<TrialGongInteraction>(), trial.GetComponent<DLC4TrialSelector>());
            var player = Scene.AddPlayer();
            Scene.AddPlayer();
            player.inventory.GiveItemPermanent(Scene.Item("Syringe"), 9);
            var cauldron = Cauldron();
            Assert.False(gong.available);

            // Draining nine Syringes into an empty timer brings it to 15 s and makes the gong
            // available.
            Drain(player, cauldron);

            Assert.Equal(15f, selector.GetRemainingTrialTimeServer());
            Assert.True(gong.available);

            // Only an empty timer wakes the gongs; after the claim no time is added.
            selector.SetRemainingTrialTimeServer(0f);
            gong.UpdateAvailability();
            selector.SetRemainingTrialTimeServer(5f);
            // The timer goes from 5 s to 20 s, so a drain adds to the remaining time instead of
            // replacing it.
            Drain(player, cauldron);
            Assert.Equal(20f, selector.GetRemainingTrialTimeServer());
            Assert.False(gong.available);
            var pillar = Pillar();
            Ready(trial, pillar);
            Assert.True(Claim(player, pillar));
            // After the claim, the drain still takes every Syringe, but the timer stays at the 0
            // the claim set.
            Drain(player, cauldron);
            Assert.Equal(0, player.inventory.GetItemCount(Scene.Item("Syringe").itemIndex));
            Assert.Equal(0f, selector.GetRemainingTrialTimeServer());
        }

        static ItemSpawnPoint SpawnPoint(ItemStorageType storage, string item, Vector3 position)
        {
            var point = new GameObject("ItemSpawnPoint").AddComponent<ItemSpawnPoint>();
            point.transform.position = position;
            (point.storageType, point.useExplicitItemDef, point.explicitItemDef) = (storage, true, new AsyncOperationHandle<ItemDef>(Scene.Item(item)));
            return point;
        }

        static PickupSpawner Spawner(string table)
        {
            var spawner = new GameObject("PickupSpawner").AddComponent<PickupSpawner>();
            spawner.pickupDropTable = Table(table);
            return spawner;
        }

        [Fact]
        public void TrialSpawnsRollFromTheChestTableSaveKeysMoneyTrialStartsAndOtherStorage()
        {
            Scene.NewRun();
            var scene = new GameObject("SceneInfo").AddComponent<SceneInfo>();
            scene.sceneDef = ScriptableObject.CreateInstance<SceneDef>();
            scene.sceneDef.cachedName = "sad1";
            TrialScene();
            var start = new Vector3(220.79f, 45.65f, 151.03f);
            var key = SpawnPoint(ItemStorageType.Encounter, "TreasureCache", Vector3.zero);
            var chest = SpawnPoint(ItemStorageType.Chest, "Hoof", Vector3.zero);
            // Of these two points, the one 0.9 above start keeps its explicit item and the one 1.1
            // above is rerolled.
            var atStart = SpawnPoint(ItemStorageType.Encounter, "Hoof", start + Vector3.up * 0.9f);
            var nearStart = SpawnPoint(ItemStorageType.Encounter, "Hoof", start + Vector3.up * 1.1f);
            var (rentals, other) = (Spawner("dtRentalsExplicitTrial"), Spawner("dtChest"));
            Engine.Step();
            // Once the scene is renamed to sad2, a point exactly at start is rerolled, so the
            // start exemption holds only in sad1.
            scene.sceneDef.cachedName = "sad2";
            var elsewhere = SpawnPoint(ItemStorageType.Encounter, "Hoof", start);
            Engine.Step();

            // The key, the chest item and the point at the start keep their explicit items. The
            // nearby point and the sad2 point roll from a table instead.
            Assert.Equal(new[] { true, true, true, false, false }, new[] { key, chest, atStart, nearStart, elsewhere }.Select(p => p.useExplicitItemDef));
            Assert.Same(TrialItemPool.ChestTable, elsewhere.dropTable);
            // The dtRentalsExplicitTrial spawner is switched to the chest table; the spawner whose
            // table is named dtChest keeps its own table.
            Assert.Same(TrialItemPool.ChestTable, rentals.pickupDropTable);
            Assert.NotSame(TrialItemPool.ChestTable, other.pickupDropTable);

            // A new run without a trial controller makes this point an outside-trial case, and it
            // keeps its explicit item.
            Scene.NewRun();
            var outside = SpawnPoint(ItemStorageType.Encounter, "Hoof", Vector3.zero);
            Engine.Step();
            Assert.True(outside.useExplicitItemDef);
        }

        [Fact]
        public void NinthGrantedTrialTurnsPagesIntoReincarnationForEachUncoveredPlayer()
        {
            Scene.NewRun();
            var trial = TrialScene();
            Scene.AddPlayer();
            Scene.AddPlayer();
            // One player holds a page on cooldown, one a consumed page, and one a PageDie that is
            // moved into safekeeping.
            Scene.AddPlayer().inventory.GiveItemPermanent(Scene.Item("PageDieCooldown"));
            Scene.AddPlayer().inventory.GiveItemPermanent(Scene.Item("PageDieConsumed"));
            var safekept = Scene.AddPlayer();
            safekept.inventory.GiveItemPermanent(Scene.Item("PageDie"));
            new GameObject("Safekeep").AddComponent<InventorySafekeepController>().SafekeepInventory(safekept);
            var pillar = Pillar();
            var drop = pillar.AddComponent<CreatePickupsFromDropTable>();
            drop.sourceDropTable = Table("dtPageOnly");
            for (var i = 0; i < 8; i++) RunTrial(trial, S.Granted);
            Enter(pillar, new OpenPageReward());
            RunTrial(trial, S.Granted);

            for (var i = 0; i < 3; i++) Enter(pillar, new OpenPageReward());

            // The opening after eight trials drops no PageDie. After the ninth, two openings drop
            // PageDie and the third does not, matching the two players who hold none of these page
            // items.
            Assert.Equal(new[] { false, true, true, false }, Dropped().Select(n => n == "PageDie"));
        }

        static string[] Dropped() => Droplets().Select(d => Name(d.createPickupInfo.pickup)).ToArray();

        [Fact]
        public void PageGuaranteeSparesOtherTablesScenesAndCatalogs()
        {
            Scene.NewRun();
            var trial = TrialScene();
            Scene.AddPlayer();
            var pillar = Pillar();
            var drop = pillar.AddComponent<CreatePickupsFromDropTable>();
            for (var i = 0; i < 9; i++) RunTrial(trial, S.Granted);
            // A table with another name gets no guaranteed page.
            drop.sourceDropTable = Table("dtOther");
            Enter(pillar, new OpenPageReward());
            drop.sourceDropTable = Table("dtPageOnly");
            var page = Scene.Item("PageDie");
            page.name = "Unlisted";
            // While PageDie is renamed it cannot be found by name and no page is forced. The
            // finally block restores the name so later tests see the real item.
            try { Enter(pillar, new OpenPageReward()); }
            finally { page.name = "PageDie"; }
            // Once the trial controller is destroyed the scene no longer counts as a trial scene,
            // so this opening also drops no page.
            Object.Destroy(trial.gameObject);
            Enter(pillar, new OpenPageReward());
            Assert.DoesNotContain("PageDie", Dropped());

            // With a trial controller present again, the same pillar drops PageDie.
            TrialScene();
            Enter(pillar, new OpenPageReward());
            Assert.Equal("PageDie", Dropped().Last());
        }
    }
}
