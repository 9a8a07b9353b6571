/*
 * Checks the plug-in's changes to eclipse runs by driving game states directly. A spell is cast by
 * setting the caster's state machine to the spell's state. Results are read from inventories,
 * health, buffs and flags. The tests cover lure summons, purify damage on far bodies, how the
 * ritual circle's Kill state ends inside and outside its target scene, and boost items on
 * Providence shadow clones.
 */
using System.Linq;
using EntityStates.CursedBook.RitualCircle;
using EntityStates.CursedBook.Spells;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using CloneType = RoR2.ProvidenceShadowCloneController.ProvidenceShadowCloneType;

namespace HallowedTweaks.Tests
{
    [Collection("Game")]
    public class EclipseSwapTests
    {
        /// <summary>
        /// Picks lynx masters by comparing body prefabs with the catalog's LynxBody.
        /// </summary>
        static CharacterMaster[] Lynxes() =>
            Object.FindObjectsOfType<CharacterMaster>().Where(m => m.bodyPrefab == BodyCatalog.FindBodyPrefab("LynxBody")).ToArray();

        /// <summary>
        /// Counts permanent stacks only.
        /// </summary>
        static int Count(CharacterMaster m, ItemDef item) => m.inventory.GetItemCountPermanent(item);

        static void Cast(CharacterMaster caster, EntityStates.EntityState spell) =>
            caster.GetBody().GetComponent<EntityStateMachine>().SetState(spell);

        [Fact]
        public void LureSummonsFiveBoostedLynxes()
        {
            Scene.NewRun(eclipse: true);
            var player = Scene.AddPlayer();
            Cast(player, new SummonFeralToddlers());

            var lynxes = Lynxes();
            Assert.Equal(5, lynxes.Length);
            // Every lynx carries 40 BoostHp and 10 BoostDamage.
            Assert.All(lynxes, m => Assert.Equal((40, 10), (Count(m, RoR2Content.Items.BoostHp), Count(m, RoR2Content.Items.BoostDamage))));
        }

        [Fact]
        public void FailedLureSpawnGivesNothing()
        {
            Scene.NewRun(eclipse: true);
            var player = Scene.AddPlayer();
            // The spawn card fails to load, so every spawn fails.
            Addressables.table.Remove(SummonFeralToddlers.LynxCardPath, out var card);
            try
            {
                Cast(player, new SummonFeralToddlers());
            }
            finally
            {
                // The finally puts the card back even if the cast throws, so later tests can still
                // load it.
                Addressables.table[SummonFeralToddlers.LynxCardPath] = card;
            }
            Assert.Empty(Lynxes());
            // The caster gets no BoostHp from a failed summon either.
            Assert.Equal(0, Count(player, RoR2Content.Items.BoostHp));
        }

        [Fact]
        public void PurifyTakesABossShareFarAway()
        {
            Scene.NewRun(eclipse: true);
            var player = Scene.AddPlayer().GetBody();
            // Both targets sit 1500 units from the caster, on different axes; only one is flagged
            // as a boss.
            var boss = Scene.AddMaster("BeetleBody", TeamIndex.Monster, new Vector3(1500f, 0f, 0f)).GetBody();
            var beetle = Scene.AddMaster("BeetleBody", TeamIndex.Monster, new Vector3(0f, 0f, 1500f)).GetBody();
            boss.isBoss = true;
            Cast(player.master, new Purify());
            Engine.Step();

            // Compared to three decimal places: the boss ends at 82.4 health, the plain beetle at
            // 90.
            Assert.Equal(82.4f, boss.healthComponent.health, 3);
            Assert.Equal(90f, beetle.healthComponent.health, 3);
        }

        /// <summary>
        /// Sets up a scene whose SceneInfo reports the given name, then enters Kill with target
        /// "ritualTarget" on a player and a beetle; any other name takes the wrong-scene path.
        /// </summary>
        static (CharacterBody player, CharacterBody monster) EndRitual(string scene)
        {
            Scene.NewRun(eclipse: true);
            // Built by hand so SceneInfo.instance exists with a scene name the test controls.
            new GameObject("SceneInfo").AddComponent<SceneInfo>().sceneDef = ScriptableObject.CreateInstance<SceneDef>();
            SceneInfo.instance.sceneDef.cachedName = scene;
            var player = Scene.AddPlayer().GetBody();
            var monster = Scene.AddMaster("BeetleBody", TeamIndex.Monster, Vector3.zero).GetBody();
            var kill = new Kill { targetSceneName = "ritualTarget" };
            kill.markedBodies.AddRange(new[] { player, monster });
            // The assertions follow right after this call, so the ritual's outcome is expected as
            // soon as the state is entered.
            new GameObject("RitualCircle").AddComponent<EntityStateMachine>().SetState(kill);
            return (player, monster);
        }

        [Fact]
        public void RitualOutsideItsTargetSceneCursesPlayersAndKillsTheRest()
        {
            var (player, monster) = EndRitual("elsewhere");

            Assert.True(player.healthComponent.alive);
            Assert.Equal(100, player.GetBuffCount(RoR2Content.Buffs.PermanentCurse));
            Assert.False(monster.healthComponent.alive);
            // isIncorrectScene is expected to be false once the state has run.
            Assert.False(HallowedTweaksPlugin.isIncorrectScene);
            // A later suicide still kills the cursed player, so the survival does not last.
            player.healthComponent.Suicide();
            Assert.False(player.healthComponent.alive);
        }

        [Fact]
        public void RitualInItsTargetSceneKillsEveryMarkedBody()
        {
            var (player, monster) = EndRitual("ritualTarget");

            Assert.False(player.healthComponent.alive);
            Assert.Equal(0, player.GetBuffCount(RoR2Content.Buffs.PermanentCurse));
            Assert.False(monster.healthComponent.alive);
        }

        [Fact]
        public void OnlyLaserShadowClonesGetBoostHp()
        {
            Scene.NewRun(eclipse: true);
            var laser = Scene.AddMaster("ProvidenceBody", TeamIndex.Monster, Vector3.zero);
            var melee = Scene.AddMaster("ProvidenceBody", TeamIndex.Monster, Vector3.zero);
            laser.GetBody().gameObject.AddComponent<ProvidenceShadowCloneController>().shadowCloneType = CloneType.Laser;
            melee.GetBody().gameObject.AddComponent<ProvidenceShadowCloneController>().shadowCloneType = CloneType.Melee;
            // A clone with no body of its own is left alone.
            new GameObject("Clone").AddComponent<ProvidenceShadowCloneController>().shadowCloneType = CloneType.Laser;
            // One step lets the new clone controllers be handled.
            Engine.Step();

            // The laser clone gets 10 BoostHp, the melee clone none.
            Assert.Equal(10, Count(laser, RoR2Content.Items.BoostHp));
            Assert.Equal(0, Count(melee, RoR2Content.Items.BoostHp));
        }
    }
}
