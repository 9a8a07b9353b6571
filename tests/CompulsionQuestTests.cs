using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using RoR2.Quests;
using RoR2.Quests.CompulsionQuests;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using static RoR2.RoR2Content.Items;

namespace HallowedTweaks.Tests
{
    /// <summary>
    /// The shared "Game" collection keeps xUnit from running these tests in parallel, which they
    /// need because they mutate shared static state: live objects, quest weights, the asset table
    /// and the card cache.
    /// </summary>
    [Collection("Game")]
    public class CompulsionQuestTests
    {
        // The player uses a new Shrine of Compulsion with only this challenge on offer; returns what started.
        static BaseQuest Shrine(CharacterMaster player, string challenge)
        {
            // The weights are saved first so that the finally can restore them even if the use
            // throws; otherwise later tests would find every quest but one at weight zero.
            var weights = QuestCatalog.registeredQuests.ToDictionary(q => q, q => q.questWeight);
            // For "Artifact", only the quest "HallowedTweaks_CompulsionArtifact" keeps weight 1,
            // so the shrine can pick only that quest or none.
            foreach (var q in weights.Keys) q.questWeight = q.identifier == "HallowedTweaks_Compulsion" + challenge ? 1f : 0f;
            var shrine = Object.Instantiate(GameAssets.shrineCompulsion);
            shrine.SetActive(true);
            try { Use(player, shrine); }
            finally { foreach (var kv in weights) kv.Key.questWeight = kv.Value; }
            // The quest is read from this player's own runner, so null means the use left the
            // player with no quest.
            return Runner(player).quest;
        }

        static bool Use(CharacterMaster player, GameObject target) => player.GetBody().GetComponent<Interactor>().AttemptInteraction(target);
        static QuestRunner Runner(CharacterMaster player) => player.GetComponent<CompulsionQuestTracker>().questRunner;
        static TeleporterInteraction Teleporter() => new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
        static int Count(CharacterMaster master, ItemDef item) => master.inventory.GetItemCountPermanent(item);
        static bool IsOn(ArtifactDef artifact) => RunArtifactManager.instance.IsArtifactEnabled(artifact);
        static void Enable(ArtifactDef artifact, bool on) => RunArtifactManager.instance.SetArtifactEnabledServer(artifact, on);
        static void Kill(CharacterBody body) => body.healthComponent.Suicide();
        static void EndStage() => Stage.instance.BeginAdvanceStage();
        static void Step() => Engine.Step();
        /// <summary>
        /// The step runs the pending Start calls of the new body's components before the test looks
        /// at it.
        /// </summary>
        static void Respawn(CharacterMaster master) { master.SpawnBody(Vector3.zero, Quaternion.identity); Step(); }

        /// <summary>
        /// Interacts with the current teleporter, then steps through its whole charge duration plus
        /// 0.1 s; at the default 0.02 s step, a 30 s charge takes about 1505 steps.
        /// </summary>
        static void Charge(CharacterMaster player)
        {
            Use(player, TeleporterInteraction.instance.gameObject);
            Engine.Advance(TeleporterInteraction.instance.chargeDuration + 0.1f);
        }

        // Runs the action with the asset at that path missing; invasion cards loaded before are forgotten around it.
        static void Without(string path, System.Action action)
        {
            // The cache is a private static field read by reflection, so renaming that field
            // breaks this helper only at run time.
            var cards = (IDictionary)typeof(CompulsionQuestInvasion).GetField("cards", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var asset = Addressables.table[path];
            Addressables.table.Remove(path);
            cards.Clear();
            // The finally restores the asset and clears the cache again, so cards cached while the
            // asset was missing don't leak into later tests, even when the assertion fails.
            try { action(); }
            finally { Addressables.table[path] = asset; cards.Clear(); }
        }

        static CharacterMaster Enemy(TeamIndex team)
        {
            var master = Scene.AddMaster("BeetleBody", team, Vector3.zero);
            // Stepping once runs the new master's pending Start calls before the caller inspects
            // it.
            Step();
            return master;
        }

        [Fact]
        public void ArtifactIsHeldFromPassToStageEndAndUndoneOnFailure()
        {
            Scene.NewRun();
            var (a, b) = (Scene.AddPlayer(), Scene.AddPlayer());
            Teleporter();
            var bomb = RoR2Content.Artifacts.Bomb;
            // With every artifact already on, there is none left to impose, so the shrine starts
            // nothing; turning Bomb off then leaves it as the only candidate.
            foreach (var artifact in ArtifactCatalog.artifactDefs) Enable(artifact, true);
            Assert.Null(Shrine(a, "Artifact"));
            Enable(bomb, false);

            var quest = Shrine(a, "Artifact");
            Assert.Null(Shrine(b, "Artifact"));
            Step();
            // Read with B as the viewer, the objective still names the artifact A took on.
            Assert.Equal("Endure the Artifact of Bomb until the Teleporter is charged", Runner(a).GetObjectiveString(b));
            Charge(a);
            Assert.True(quest.isQuestCompletedSuccesfully);
            // Passing at charge keeps Bomb on until the stage ends, and the artifacts enabled at
            // the start stay on after that.
            Assert.True(IsOn(bomb));
            EndStage();
            Assert.All(ArtifactCatalog.artifactDefs, x => Assert.Equal(x != bomb, IsOn(x)));
            // Charged: no challenge that asks CanStartStageChallenge is offered.
            Assert.Null(Shrine(a, "Artifact"));

            Teleporter();
            quest = Shrine(a, "Artifact");
            EndStage();
            Assert.False(quest.isQuestCompletedSuccesfully);
            Assert.False(IsOn(bomb));

            quest = Shrine(a, "Artifact");
            // The holder's death alone keeps the challenge going; it fails only once B is dead too
            // and no player is alive.
            Kill(a.GetBody());
            Step();
            Assert.True(IsOn(bomb));
            Kill(b.GetBody());
            Step();
            Assert.False(quest.isQuestCompletedSuccesfully);
            Assert.False(IsOn(bomb));
        }

        [Fact]
        public void EnemyItemsGoOncePerEnemyMasterUntilStageOrRunEndAndFailingTakesThemBack()
        {
            Scene.NewRun();
            var (a, b) = (Scene.AddPlayer(), Scene.AddPlayer());
            Teleporter();
            (int, int) Items(CharacterMaster m) => (Count(m, Hoof), Count(m, AlienHead));
            Shrine(a, "EnemyHooves");
            Shrine(b, "EnemyAlienHeads");

            // This monster's own Alien Head lets the counts tell given items apart from held ones.
            var monster = Scene.AddMaster("BeetleBody", TeamIndex.Monster, Vector3.zero);
            monster.inventory.GiveItemPermanent(AlienHead);
            var (lunar, voidling, neutral) = (Enemy(TeamIndex.Lunar), Enemy(TeamIndex.Void), Enemy(TeamIndex.Neutral));
            Respawn(a);
            Respawn(monster);
            // (7, 3) is seven Hooves from A's challenge plus two Alien Heads from B's on top of
            // the one given by hand; Lunar and Void enemies get the same, but neutrals and players
            // get nothing.
            Assert.Equal((7, 3), Items(monster));
            Assert.Equal((7, 2), Items(lunar));
            Assert.Equal((7, 2), Items(voidling));
            Assert.Equal((0, 0), Items(neutral));
            Assert.Equal((0, 0), Items(a));

            // B takes its challenge back at its shrine once that reopens.
            Engine.Advance(2.1f);
            Assert.True(Use(b, Object.FindObjectsOfType<ShrineCompulsionBehaviour>().Last().gameObject));
            // Taking the challenge back removes only the two given heads, so the monster keeps its
            // own and goes from 3 to 1.
            Assert.Equal((7, 1), Items(monster));
            Assert.Equal((7, 0), Items(lunar));

            Charge(a);
            // After A's charge, new enemies still get Hooves; only the stage end stops this, and
            // the monster keeps what it was already given.
            Assert.Equal((7, 0), Items(Enemy(TeamIndex.Monster)));
            EndStage();
            Assert.Equal((0, 0), Items(Enemy(TeamIndex.Monster)));
            Assert.Equal((7, 1), Items(monster));

            // A held effect ends with its run too.
            Teleporter();
            Assert.NotNull(Shrine(a, "EnemyHooves"));
            Charge(a);
            Scene.NewRun();
            Assert.Equal((0, 0), Items(Enemy(TeamIndex.Monster)));
        }

        [Fact]
        public void HeresyIsBorneUntilChargedAndLosingItSquawksUntilStageEnd()
        {
            Scene.NewRun();
            var beetle = Scene.AddPlayer("BeetleBody");
            Teleporter();
            Assert.Null(Shrine(beetle, "Heresy"));
            var (commando, toolbot) = (Scene.AddPlayer(), Scene.AddPlayer("ToolbotBody"));
            var special = toolbot.GetBody().skillLocator.special;
            // With its special set to the second variant, the ToolBot receives Visions below,
            // whereas its later body, with the plain special, gets Strides.
            special.baseSkill = special.skillFamily.variants[1].skillDef;
            var (visions, hooks, strides) = (LunarPrimaryReplacement, LunarSecondaryReplacement, LunarUtilityReplacement);
            commando.inventory.GiveItemPermanent(hooks);
            var others = new[] { visions, strides, LunarSpecialReplacement };
            foreach (var item in others) beetle.inventory.GiveItemPermanent(item);
            // With all four Heresy items already held between Commando and the beetle, nothing is
            // left to hand out, so the shrine starts nothing.
            Assert.Null(Shrine(commando, "Heresy"));
            foreach (var item in others) beetle.inventory.RemoveItemPermanent(item);
            bool Squawks() => toolbot.GetBody().skillLocator.primary.skillDef.activationState.stateType == typeof(EntityStates.Heretic.Weapon.Squawk);

            Shrine(commando, "Heresy");
            // Commando's Hooks go from 1 to 2, the ToolBot gets Visions, and the beetle player
            // gets none of the four.
            Assert.Equal((2, 1), (Count(commando, hooks), Count(toolbot, visions)));
            Assert.Equal(0, Count(beetle, visions) + Count(beetle, hooks) + Count(beetle, strides));

            // Cleansing fails it for everyone, and the cleansed slot squawks.
            toolbot.inventory.RemoveItemPermanent(visions);
            Step();
            Assert.Equal(1, Count(commando, hooks));
            Assert.True(Squawks());
            // The squawk carries over to the respawned body.
            Respawn(toolbot);
            Assert.True(Squawks());

            // The new body has the plain special, which maps to Strides.
            Shrine(commando, "Heresy");
            Charge(commando);
            // Passing at charge takes the given Hooks and Strides back out of the inventories and
            // drops them as pickups.
            Assert.Equal((1, 0), (Count(commando, hooks), Count(toolbot, strides)));
            var dropped = Object.FindObjectsOfType<PickupDropletController>().Select(d => d.createPickupInfo.pickup.pickupIndex);
            // Sorting the drops by pickup index while listing Hooks first assumes that Hooks has
            // the lower index.
            Assert.Equal(new[] { hooks, strides }.Select(i => PickupCatalog.FindPickupIndex(i.itemIndex)), dropped.OrderBy(p => p.value));

            EndStage();
            Respawn(toolbot);
            // The squawk lasts only until the stage ends, so a body spawned after that has its
            // normal primary.
            Assert.False(Squawks());
        }

        static void ScrapAll(CharacterMaster player, ItemDef item)
        {
            // Uses the scrapper, then scraps the item's pickup directly, and steps once so the
            // scrap is processed before the caller checks.
            var scrapper = Object.FindObjectOfType<ScrapperController>();
            Use(player, scrapper.gameObject);
            scrapper.BeginScrapping(new UniquePickup(PickupCatalog.FindPickupIndex(item.itemIndex)));
            Step();
        }

        [Fact]
        public void ScrapStackCreditsEachPlayerUpToTheStackAndPassesWhenAllAreDone()
        {
            Scene.NewRun();
            var (a, b) = (Scene.AddPlayer(), Scene.AddPlayer());
            Teleporter();
            var (syringe, feather, crowbar) = (Scene.Item("Syringe"), Scene.Item("Feather"), Scene.Item("Crowbar"));
            a.inventory.GiveItemPermanent(syringe, 3);
            a.inventory.GiveItemPermanent(feather, 5);
            b.inventory.GiveItemPermanent(crowbar, 2);
            a.GetBody().transform.position = new Vector3(50f, 0f, 0f);
            string Objective(CharacterMaster viewer) => Runner(a).GetObjectiveString(viewer);

            var quest = Shrine(a, "ScrapStack");
            var scrapper = Object.FindObjectOfType<ScrapperController>();
            // A was moved to x 50, so this range shows the scrapper is placed near A rather than
            // at the origin.
            Assert.InRange(Vector3.Distance(scrapper.transform.position, a.GetBody().transform.position), 3f, 15f);
            Step();
            // A's objective names its 5 Feathers, not its 3 Syringes, and B's names its 2
            // Crowbars; both start from 0.
            Assert.Equal("Scrap all 5 Feather (0/5)", Objective(a));
            Assert.Equal("Scrap all 2 Crowbar (0/2)", Objective(b));

            ScrapAll(a, syringe);
            Assert.Equal("Scrap all 5 Feather (0/5)", Objective(a));
            // Scrapping 7 Feathers against a target of 5 still finishes A's part, while the
            // Syringes counted for nothing.
            a.inventory.GiveItemPermanent(feather, 2);
            ScrapAll(a, feather);
            Assert.Equal("Wait for your allies to finish scrapping", Objective(a));

            Charge(a);
            // Charging does not end the challenge; it passes only once B has scrapped too, and the
            // scrapper remains afterwards.
            Assert.True(Runner(a).hasActiveQuest);
            ScrapAll(b, crowbar);
            Assert.True(quest.isQuestCompletedSuccesfully);
            Assert.True(scrapper);
        }

        [Fact]
        public void ScrapStackNeedsScrapAndAScrapperAndCountsDeadOrGoneTargetsDone()
        {
            Scene.NewRun();
            var (a, b, c) = (Scene.AddPlayer(), Scene.AddPlayer(), Scene.AddPlayer());
            var feather = Scene.Item("Feather");
            a.inventory.GiveItemPermanent(Scene.Item("LunarDagger"));
            // Holding only a Lunar Dagger, A has no stack the challenge accepts.
            Assert.Null(Shrine(a, "ScrapStack"));

            foreach (var m in new[] { a, b, c }) m.inventory.GiveItemPermanent(feather);
            Without("RoR2/Base/Scrapper/iscScrapper.asset", () => Assert.Null(Shrine(a, "ScrapStack")));
            Assert.Contains(ManualLogSource.lines, l => l.Contains("couldn't spawn the scrapper"));

            var quest = Shrine(a, "ScrapStack");
            EndStage();
            Assert.False(quest.isQuestCompletedSuccesfully);
            // Failing at stage end also removes the scrapper the challenge spawned.
            Assert.Null(Object.FindObjectOfType<ScrapperController>());

            quest = Shrine(a, "ScrapStack");
            Assert.Null(Shrine(b, "ScrapStack"));
            // B killed and C's master destroyed both count as done, so A's scrapping alone passes
            // the challenge.
            Kill(b.GetBody());
            Object.Destroy(c.gameObject);
            Step();
            Assert.True(Runner(a).hasActiveQuest);
            ScrapAll(a, feather);
            Assert.True(quest.isQuestCompletedSuccesfully);
        }

        [Fact]
        public void LunarInvasionSpawnsAroundItsOwnerAndPassesWhenAllAreKilledOrGone()
        {
            Scene.NewRun();
            var (a, b) = (Scene.AddPlayer(), Scene.AddPlayer());
            Teleporter();
            var owner = a.GetBody().transform;
            owner.position = new Vector3(100f, 0f, 0f);
            string Objective() => Runner(a).GetObjectiveString(b);

            var quest = Shrine(a, "LunarInvasion");
            var invaders = CharacterBody.readOnlyInstancesList.Where(x => !x.isPlayerControlled).ToList();
            // Twelve invaders in all; the expected order follows the order in which GroupBy first
            // meets each body name.
            Assert.Equal(new[] { ("LunarExploderBody", 6), ("LunarGolemBody", 3), ("LunarWispBody", 3) },
                invaders.GroupBy(x => BodyCatalog.GetBodyName(x.bodyIndex)).Select(g => (g.Key, g.Count())));
            Assert.All(invaders, x => Assert.Equal(TeamIndex.Monster, x.teamComponent.teamIndex));
            Assert.All(invaders, x => Assert.InRange(Vector3.Distance(x.transform.position, owner.position), 25f, 70f));
            Step();
            Assert.Equal("Repel the Lunar invasion (0/12)", Objective());

            invaders.Take(4).ToList().ForEach(Kill);
            Object.Destroy(invaders[4].master.gameObject);
            Step();
            // Four killed plus one whose master was destroyed gives 5 of 12.
            Assert.Equal("Repel the Lunar invasion (5/12)", Objective());

            Charge(a);
            // Charging leaves the challenge running; it passes only when all twelve invaders are
            // killed or gone.
            Assert.True(Runner(a).hasActiveQuest);
            invaders.Skip(5).ToList().ForEach(Kill);
            Step();
            Assert.True(quest.isQuestCompletedSuccesfully);
        }

        [Fact]
        public void VoidInvasionNeedsItsCardsRunsAloneAndFailingBanishesTheLiving()
        {
            Scene.NewRun();
            var (a, b) = (Scene.AddPlayer(), Scene.AddPlayer());
            Teleporter();
            Without("RoR2/Base/Nullifier/cscNullifier.asset", () => Assert.Null(Shrine(a, "VoidInvasion")));
            // One missing Nullifier card stops the whole invasion from starting.
            Assert.Contains(ManualLogSource.lines, l => l.Contains("spawn card not found: RoR2/Base/Nullifier/cscNullifier.asset"));

            var quest = Shrine(a, "VoidInvasion");
            // Only one Void invasion runs at a time, so B cannot start another.
            Assert.Null(Shrine(b, "VoidInvasion"));
            var invaders = CharacterBody.readOnlyInstancesList.Where(x => !x.isPlayerControlled).ToList();
            Assert.Equal(9, invaders.Count);
            Assert.All(invaders, x => Assert.Equal(TeamIndex.Void, x.teamComponent.teamIndex));

            Kill(invaders[0]);
            EndStage();
            Assert.False(quest.isQuestCompletedSuccesfully);
            // Failing at stage end kills the living invaders and moves them to y -1000, while the
            // one killed earlier stays where it fell.
            Assert.Equal(0f, invaders[0].transform.position.y);
            Assert.All(invaders.Skip(1), x => Assert.True(!x.healthComponent.alive && x.transform.position.y == -1000f));
        }
    }
}
