/*
 * Checks that starting a run leaves the mod's content registered and the game's tuning changed.
 * One xUnit test creates a run, then reads the quest catalog, static fields on several entity
 * states, and the buff and state catalogs, and asks a new player's master for a deployable limit.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Quests;
using Xunit;

namespace HallowedTweaks.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        [Fact]
        public void StartRegistersContentAndPatchesTheGame()
        {
            Scene.NewRun();

            var custom = QuestCatalog.registeredQuests.Where(q => q.identifier.StartsWith("HallowedTweaks_")).ToList();
            // With both the distinct count and the total count at 7, no custom quest identifier is
            // registered twice.
            Assert.Equal(7, custom.Select(q => q.identifier).Distinct().Count());
            Assert.Equal(7, custom.Count);
            // Every custom quest weighs 1 except the compulsion artifact quest, which weighs 3.
            Assert.All(custom, q => Assert.Equal(q.identifier == "HallowedTweaks_CompulsionArtifact" ? 3f : 1f, q.questWeight));

            Assert.Equal(5, EntityStates.BrotherMonster.ExitSkyLeap.requiredKarmaForSpires);
            Assert.Equal(int.MaxValue, EntityStates.Missions.BrotherEncounter.Phase3.requiredKarmaForElitePromotion);
            Assert.Equal(2000f, EntityStates.CursedBook.Spells.Purify.maxRadius);
            Assert.Equal(5, EntityStates.CursedBook.Spells.SummonFeralToddlers.numberToSpawn);

            var buffs = BuffCatalog.buffDefs.Select(b => b.name).ToList();
            Assert.Contains("HallowedTweaksSquawkPrimary", buffs);
            Assert.Contains("HallowedTweaksSquawkSecondary", buffs);
            Assert.Contains("HallowedTweaksSquawkUtility", buffs);
            Assert.Contains(typeof(Mithrix.EnragedMithrix.EnragedThroneSpawnState), EntityStateCatalog.stateTypes);

            // The spire limit is read from a player master added after the run has started.
            var master = Scene.AddPlayer();
            Assert.Equal(12, master.GetDeployableSameSlotLimit(DeployableSlot.BrotherKarmaSpire));
        }
    }
}
