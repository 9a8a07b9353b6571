/*
 * Exercises the compulsion shrine and its challenges in a fresh run per test. Each test narrows
 * the quest catalog to one challenge with Offer, spawns a shrine, and has a player use it. It then
 * drives damage through Hit and time through Engine. Finally it checks the player's quest runner,
 * the shrine's first child, its purchase flag and how many "Symbol(Clone)" objects exist. Offer
 * snapshots every quest weight on its first call and Dispose writes them back, so a test's catalog
 * change ends with that test.
 */
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.Quests;
using RoR2.Quests.CompulsionQuests;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HallowedTweaks.Tests
{
    [Collection("Game")]
    public class CompulsionShrineTests : System.IDisposable
    {
        /// <summary>
        /// Quest weights as they stood before the first Offer in this test, in registeredQuests
        /// order; null until then, so Dispose leaves the catalog alone when Offer was never called.
        /// </summary>
        float[] weights;
        public void Dispose()
        {
            // The null-conditional length makes the loop run zero times while weights is null;
            // index i lines up because both arrays follow registeredQuests order.
            for (var i = 0; i < weights?.Length; i++) QuestCatalog.registeredQuests[i].questWeight = weights[i];
        }

        // Offers only the named challenge; Dispose puts the weights back.
        void Offer(string id)
        {
            // ??= keeps the first snapshot, so a second Offer in one test stores the originals
            // rather than the 0 and 1 weights already set.
            weights ??= QuestCatalog.registeredQuests.Select(q => q.questWeight).ToArray();
            // Every other quest gets weight 0; an id that matches no quest, such as "none", zeroes
            // every weight, which the last test relies on to start no challenge.
            foreach (var q in QuestCatalog.registeredQuests) q.questWeight = q.identifier == id ? 1f : 0f;
        }

        /// <summary>
        /// max becomes maxPurchaseCount; the default of 2 allows the second, cancelling use, and
        /// the test with a limit of 1 expects the shrine to stay closed after its challenge ends.
        /// </summary>
        static GameObject Shrine(int max = 2)
        {
            var shrine = Object.Instantiate(GameAssets.shrineCompulsion, Vector3.zero, Quaternion.identity);
            shrine.GetComponent<ShrineCompulsionBehaviour>().maxPurchaseCount = max;
            shrine.SetActive(true);
            return shrine;
        }

        /// <summary>
        /// Goes through the body's Interactor and returns whether the interaction was accepted, so
        /// the player must have a live body.
        /// </summary>
        static bool Use(CharacterMaster player, GameObject shrine) => player.GetBody().GetComponent<Interactor>().AttemptInteraction(shrine);
        static QuestRunner Runner(CharacterMaster player) => player.GetComponent<CompulsionQuestTracker>().questRunner;
        /// <summary>
        /// Counts objects named "Symbol(Clone)" in the scene; the tests expect 1 while a target
        /// challenge is marked and 0 once it ends.
        /// </summary>
        static int Icons() => Object.FindObjectsOfType<Transform>().Count(t => t.name == "Symbol(Clone)");
        static bool Open(GameObject shrine) => shrine.GetComponent<PurchaseInteraction>().available;
        /// <summary>
        /// Passing TeamIndex.Player gives an ally that is not player-controlled.
        /// </summary>
        static CharacterMaster Monster(TeamIndex team = TeamIndex.Monster) => Scene.AddMaster("BeetleBody", team, Vector3.zero);
        /// <summary>
        /// A player-controlled master on the Monster team, used to show that hits on it do not
        /// affect a challenge.
        /// </summary>
        static CharacterMaster Outsider() => Scene.AddMaster("CommandoBody", TeamIndex.Monster, Vector3.zero, player: true);
        /// <summary>
        /// Single throws unless exactly one Monster-team master exists, so it is only called when
        /// the challenge's target is the only monster.
        /// </summary>
        static CharacterMaster Target() => Object.FindObjectsOfType<CharacterMaster>().Single(m => m.teamIndex == TeamIndex.Monster);
        /// <summary>
        /// Reads the shrine's symbol as its first child.
        /// </summary>
        static GameObject Symbol(GameObject shrine) => shrine.transform.GetChild(0).gameObject;

        /// <summary>
        /// The attacker is taken from the attacker master's body, so that master must have a live
        /// body.
        /// </summary>
        static void Hit(CharacterMaster victim, CharacterMaster attacker, float damage = 1f) =>
            victim.GetBody().healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = attacker.GetBody().gameObject });

        [Fact]
        public void NoHitRunWants30KillsPerPlayerAndAHitFailsIt()
        {
            Scene.NewRun();
            Offer("CompulsionQuestNoHitRun");
            var player = Scene.AddPlayer();
            // A second player doubles the kill goal: 30 per player gives the 60 checked below.
            Scene.AddPlayer();

            Assert.True(Use(player, Shrine()));
            // The quest object is held so its result can still be read after the challenge ends.
            var quest = Runner(player).quest;
            // One step comes before clientQuest's private _enemiesToKill is read through Harmony's
            // Traverse.
            Engine.Step();
            Assert.Equal(60, Traverse.Create(Runner(player).clientQuest).Field("_enemiesToKill").GetValue<int>());

            Hit(player, Monster());
            Assert.False(quest.isQuestCompletedSuccesfully);
        }

        [Fact]
        public void NoHitRunIgnoresSelfHitsAlliesAndOutsidersAndPassesAt30()
        {
            Scene.NewRun();
            Offer("CompulsionQuestNoHitRun");
            var player = Scene.AddPlayer();
            Use(player, Shrine());
            var quest = Runner(player).quest;

            // A self-hit, a monster hitting a Player-team ally and a monster hitting the outsider
            // each leave the challenge running.
            Hit(player, player);
            Hit(Monster(TeamIndex.Player), Monster());
            Hit(Outsider(), Monster());
            // Twenty-nine kills at 1000 damage leave it one short of the single-player goal of 30.
            for (var i = 0; i < 29; i++) Hit(Monster(), player, 1000f);
            Assert.True(Runner(player).hasActiveQuest);

            Hit(Monster(), player, 1000f);
            Assert.True(quest.isQuestCompletedSuccesfully);
        }

        [Fact]
        public void MeteorShowerFailsOnAPlayerHitAndItsStormStops()
        {
            Scene.NewRun();
            Offer("CompulsionQuestMeteorShower");
            var player = Scene.AddPlayer();
            var shrine = Shrine();
            Use(player, shrine);
            var quest = Runner(player).quest;
            // Taken right after the use, so starting this challenge is expected to have spawned a
            // MeteorStormController.
            var storm = Object.FindObjectOfType<MeteorStormController>();
            Engine.Advance(2.5f);

            // Hits on the outsider and on a Player-team monster do not fail the challenge.
            Hit(Outsider(), Monster());
            Hit(Monster(TeamIndex.Player), Monster());
            Assert.True(Runner(player).hasActiveQuest);

            Hit(player, Monster());
            Assert.False(quest.isQuestCompletedSuccesfully);
            Engine.Advance(3f);
            // Unity's bool conversion is false for a destroyed object, while managed fields such
            // as performedWaves stay readable; the failed run's storm ends 3 seconds after the hit
            // with 3 waves done.
            Assert.False(storm);
            Assert.Equal(3, storm.performedWaves);

            // Cancelled at the shrine, a storm stops at once.
            Use(player, shrine);
            // The first use above starts a new challenge, so this is its new storm.
            storm = Object.FindObjectOfType<MeteorStormController>();
            Engine.Advance(2.5f);
            // The second use cancels; 3 seconds later the storm is gone having done 2 waves.
            Assert.True(Use(player, shrine));
            Engine.Advance(3f);
            Assert.False(storm);
            Assert.Equal(2, storm.performedWaves);
        }

        [Fact]
        public void UsingTheShrineDuringAChallengeCancelsIt()
        {
            Scene.NewRun();
            Offer("CompulsionQuestKillSuperTarget");
            var player = Scene.AddPlayer();
            var other = Scene.AddPlayer();
            // A third player with no body, left out of the curse check below.
            Scene.AddPlayer().DestroyBody();
            var shrine = Shrine();
            var symbol = Symbol(shrine);

            Assert.True(Use(player, shrine));
            var quest = Runner(player).quest;
            var target = Target();
            var body = target.GetBody();
            // The mark icon is expected between 1.9 and 2.1 seconds after the use, and the
            // shrine's symbol is hidden while it shows.
            Engine.Advance(1.9f);
            Assert.Equal(0, Icons());
            Engine.Advance(0.2f);
            Assert.Equal(1, Icons());
            Assert.False(symbol.activeSelf);

            // Using the shrine again cancels: no active quest and no success remain. Both living
            // players carry 50 PermanentCurse stacks, and the target's master and body are
            // destroyed. The icon is gone and the symbol is back.
            Assert.True(Use(player, shrine));
            Assert.False(Runner(player).hasActiveQuest);
            Assert.False(quest.isQuestCompletedSuccesfully);
            Assert.All(new[] { player, other }, p => Assert.Equal(50, p.GetBody().GetBuffCount(RoR2Content.Buffs.PermanentCurse)));
            Assert.False(target);
            Assert.False(body);
            Assert.Equal(0, Icons());
            Assert.True(symbol.activeSelf);

            // Closed right after cancelling, open again within 2.1 seconds.
            Assert.False(Open(shrine));
            Engine.Advance(2.1f);
            Assert.True(Open(shrine));
        }

        [Fact]
        public void AChallengeEndingByItselfClearsTheShrine()
        {
            Scene.NewRun();
            Offer("CompulsionQuestKillSuperTarget");
            var player = Scene.AddPlayer();
            var shrine = Shrine(1);
            Use(player, shrine);
            var quest = (CompulsionQuestKillSuperTarget)Runner(player).quest;
            // Open again 2.1 seconds after the use while the challenge is still running.
            Engine.Advance(2.1f);
            Assert.True(Open(shrine));

            Hit(Target(), player, 1000f);
            // One step after the killing hit before completion is checked.
            Engine.Step();
            Assert.True(quest.isQuestCompletedSuccesfully);
            Assert.Equal(0, Icons());
            Assert.True(Symbol(shrine).activeSelf);
            // With a limit of 1 the shrine stays closed once its challenge ends by itself.
            Assert.False(Open(shrine));
            // null here means no targets remain recorded for the finished quest.
            Assert.Null(CompulsionTargetTracker.TakeTargets(quest));
        }

        [Fact]
        public void AChallengeThatNeverStartsDropsTheLinkIn5s()
        {
            Scene.NewRun();
            Offer("none");
            var player = Scene.AddPlayer();
            var first = Shrine();
            // With every weight at 0 the use starts no challenge.
            Use(player, first);
            Assert.False(Runner(player).hasActiveQuest);
            // 5.1 seconds passes the 5-second window named in the test.
            Engine.Advance(5.1f);

            Offer("CompulsionQuestNoHitRun");
            Use(player, Shrine());
            Engine.Advance(2.1f);
            Assert.Equal(1, Icons());
            // The first shrine's symbol stays visible while the new challenge's icon shows.
            Assert.True(Symbol(first).activeSelf);
            // There is no assertion after this hit; the test fails only if it throws.
            Hit(player, Monster());
        }
    }
}
