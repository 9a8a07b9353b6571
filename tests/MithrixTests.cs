/*
 * Checks the plug-in's changes to the Mithrix fight and the karma system. Each test builds what it
 * needs in a fresh run: a KarmaManager, the BrotherEncounter state machine with its PhaseCounter,
 * a speech controller with its driver, or a music controller. Helpers step the encounter into
 * phase 1, end a phase by killing every monster that is not a spire, and put bodies into given
 * states. Tests then read spire counts and positions, health after hits, run event flags, chat,
 * the speech queue, log lines and recorded AkSoundEngine calls. Many checks bracket a delay with
 * two advances, one just before and one just after the expected moment.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.Missions.BrotherEncounter;
using HallowedTweaks.Mithrix.EnragedMithrix;
using RoR2;
using RoR2.CharacterSpeech;
using RoR2.Karma;
using UnityEngine;
using Xunit;

namespace HallowedTweaks.Tests
{
    [Collection("Game")]
    public class MithrixTests
    {
        static KarmaManager Karma()
        {
            // Stepped once after creation so its startup has run before a test reads its triggers.
            var karma = new GameObject("KarmaManager").AddComponent<KarmaManager>();
            Engine.Step();
            return karma;
        }

        // The arena's encounter object, stepped until Mithrix joins phase 1.
        static EntityStateMachine StartEncounter()
        {
            var go = new GameObject("BrotherEncounter");
            go.AddComponent<PhaseCounter>();
            var encounter = go.AddComponent<EntityStateMachine>();
            encounter.initialStateType = new SerializableEntityStateType(typeof(PreEncounter));
            // Steps until the state is any BrotherEncounterPhaseBaseState; the loop has no limit
            // if that state never comes.
            do Engine.Step(); while (!(encounter.state is BrotherEncounterPhaseBaseState));
            return encounter;
        }

        // The phase's members die; the encounter moves on and its new members settle in.
        static void NextPhase()
        {
            // A copy is walked so dying bodies cannot change the list mid-loop; spires are spared,
            // so they carry over into the next phase.
            foreach (var body in CharacterBody.readOnlyInstancesList.ToArray())
                if (body.teamComponent.teamIndex == TeamIndex.Monster && !BrotherKarmaUtils.IsKarmaSpire(body))
                    body.healthComponent.Suicide();
            Engine.Advance(0.3f);
        }

        /// <summary>
        /// Last living BrotherBody, so after a phase change the newest Mithrix is returned.
        /// </summary>
        static CharacterBody Mithrix() =>
            CharacterBody.readOnlyInstancesList.Last(b => BodyCatalog.GetBodyName(b.bodyIndex) == "BrotherBody" && b.healthComponent.alive);
        static CharacterBody[] Spires() => CharacterBody.readOnlyInstancesList.Where(BrotherKarmaUtils.IsKarmaSpire).ToArray();

        static void Enter(CharacterBody body, EntityState state, float seconds = 0.3f)
        {
            body.GetComponent<EntityStateMachine>().SetState(state);
            Engine.Advance(seconds);
        }

        /// <summary>
        /// Damage with no attacker; the returned health, compared with 100 or 90, shows whether a
        /// 10-point hit landed.
        /// </summary>
        static float Hit(CharacterBody body, float damage = 10f)
        {
            body.healthComponent.TakeDamage(new DamageInfo { damage = damage });
            return body.healthComponent.health;
        }

        static List<CharacterSpeechController.SpeechInfo> Speech()
        {
            var go = new GameObject("BrotherSpeech");
            go.AddComponent<BrotherSpeechDriver>();
            // The driver is added before the controller; the returned queue is the controller's
            // own list, so later speech appears in it.
            return go.AddComponent<CharacterSpeechController>().speechQueue;
        }

        static MusicController Music()
        {
            var music = new GameObject("Music").AddComponent<MusicController>();
            // An empty main track that tests compare currentTrack with once fight music stops.
            music.mainTrack = ScriptableObject.CreateInstance<MusicTrackDef>();
            return music;
        }

        [Fact]
        public void EclipseLobbyForcesKarmaLevelZero()
        {
            var run = Scene.NewRun(eclipse: true);
            var zero = RuleCatalog.FindChoiceDef("Karma.InitialLevel.0");
            var include = new RuleChoiceMask();
            var exclude = new RuleChoiceMask();
            // For an eclipse run only Karma.InitialLevel.0 among its rule's choices is included
            // and the rest excluded, while Difficulty.Hard is included too.
            run.OverrideRuleChoices(include, exclude);
            Assert.All(zero.ruleDef.choices, c =>
            {
                Assert.Equal(c == zero, include[c.globalIndex]);
                Assert.Equal(c != zero, exclude[c.globalIndex]);
            });
            Assert.True(include[RuleCatalog.FindChoiceDef("Difficulty.Hard").globalIndex]);

            // A catalog without the choice: the masks stay as the game left them.
            zero.globalName = "Karma.InitialLevel.None";
            try
            {
                include = new RuleChoiceMask();
                exclude = new RuleChoiceMask();
                run.OverrideRuleChoices(include, exclude);
                Assert.All(zero.ruleDef.choices, c => Assert.False(include[c.globalIndex] || exclude[c.globalIndex]));
            }
            finally
            {
                // The finally restores the name so later tests still find the choice.
                zero.globalName = "Karma.InitialLevel.0";
            }
        }

        [Fact]
        public void KarmaManagerKeepsOnlyProvidenceAndLunarTriggers()
        {
            Scene.NewRun();
            var karma = Karma();
            // Sorted by name to match the OrderBy below.
            var kept = new[] { "CollectLunarItems", "KillProv" };
            Assert.Equal(kept, karma.runTriggers.Select(t => t.GetType().Name).OrderBy(n => n));
            // The manager's run triggers and the static active list both hold only these two.
            Assert.Equal(kept, BaseKarmaTrigger.active.Select(t => t.GetType().Name).OrderBy(n => n));
        }

        [Fact]
        public void LunarObjectiveCountsAPlayersLunarsButNotBeads()
        {
            var run = Scene.NewRun();
            var karma = Karma();
            var objective = karma.runTriggers.OfType<CollectLunarItems>().Single();
            var chat = Chat.log.Count;

            // Lunar items on a monster do not count toward the objective.
            Scene.AddMaster("BeetleBody", TeamIndex.Monster, Vector3.zero).inventory.GiveItemPermanent(Scene.Item("LunarDagger"), 3);
            Assert.False(objective.isCompleted);

            var player = Scene.AddPlayer().inventory;
            // Two LunarTrinket stacks plus two other lunar items leave the objective incomplete;
            // giving a lunar equipment completes it.
            player.GiveItemPermanent(RoR2Content.Items.LunarTrinket, 2);
            player.GiveItemPermanent(Scene.Item("LunarDagger"));
            player.GiveItemPermanent(RoR2Content.Items.LunarPrimaryReplacement);
            Assert.False(objective.isCompleted);
            player.SetEquipmentIndex(EquipmentCatalog.equipmentDefs.First(e => e.isLunar).equipmentIndex);
            Assert.True(objective.isCompleted);

            // Only Providence's trigger stirs Mithrix.
            Engine.Advance(6.5f);
            // 6.5 seconds later neither flag is set, karma stays 0 and chat gained no line.
            Assert.False(run.GetEventFlag(HallowedTweaksPlugin.EnragedFlag) || run.GetEventFlag(HallowedTweaksPlugin.BetrayalFlag));
            Assert.Equal(0, karma.karma);
            Assert.Equal(chat, Chat.log.Count);
        }

        [Fact]
        public void SpiresStayUntilPhaseFourCappedAtTwelveAndOnlyHurtThere()
        {
            Scene.NewRun();
            var player = Scene.AddPlayer().GetBody();
            StartEncounter();
            var mithrix = Mithrix();
            // One sky leap adds 6 spires (see SpireWavesAreSmall), so three would give 18; the
            // count stops at 12.
            for (var i = 0; i < 3; i++) Enter(mithrix, new SkySpawnState());
            Assert.Equal(12, Spires().Length);
            // A 10-point hit leaves a phase 1 spire at 100 but the player at 90.
            Assert.Equal(100f, Hit(Spires()[0]));
            Assert.Equal(90f, Hit(player));

            NextPhase();
            NextPhase();
            // After two phase changes the spires number 18, above the 12 from phase 1.
            Assert.Equal(18, Spires().Length);

            NextPhase();
            // Entering phase four removes them, and a spire from a new sky leap there drops to 90
            // from the same hit.
            Assert.Empty(Spires());
            Enter(Mithrix(), new SkySpawnState());
            Assert.Equal(90f, Hit(Spires()[0]));
        }

        [Fact]
        public void LivingSpiresFireUltWavesAfterSkyLeap()
        {
            Scene.NewRun();
            StartEncounter();
            var mithrix = Mithrix();
            Enter(mithrix, new SkySpawnState());
            var spires = Spires();
            // One of the 6 spires dies, leaving 5 to fire.
            spires[0].healthComponent.Suicide();

            // Nothing has fired 0.25 seconds into ExitSkyLeap; 0.1 more yields waveCount waves
            // from each of the 5 living spires, at their foot positions.
            Enter(mithrix, new ExitSkyLeap(), 0.25f);
            Assert.Empty(Object.FindObjectsOfType<UltWave>());
            Engine.Advance(0.1f);
            var waves = Object.FindObjectsOfType<UltWave>();
            Assert.Equal(5 * UltChannelState.patternStatic.waveCount, waves.Length);
            Assert.Equal(spires.Skip(1).Select(s => s.footPosition), waves.Select(w => w.transform.position).Distinct());

            // Mithrix gone before the slam lands: no waves.
            Enter(mithrix, new ExitSkyLeap(), 0f);
            Object.Destroy(mithrix.gameObject);
            Engine.Advance(0.5f);
            // The total stays at the count from before.
            Assert.Equal(waves.Length, Object.FindObjectsOfType<UltWave>().Length);
        }

        [Fact]
        public void SpireWavesAreSmall()
        {
            Scene.NewRun();
            StartEncounter();
            var mithrix = Mithrix();
            Enter(mithrix, new SkySpawnState());
            // A sky leap adds 6 spires and an ult exit 2 more.
            Assert.Equal(6, Spires().Length);
            Enter(mithrix, new UltExitState());
            Assert.Equal(8, Spires().Length);
        }

        [Fact]
        public void SpiresHaveNoAuraAndScatterOnlyInPhaseThree()
        {
            Scene.NewRun();
            var player = Scene.AddPlayer().GetBody();
            StartEncounter();
            var mithrix = Mithrix();
            Enter(mithrix, new UltExitState());
            var origin = mithrix.transform.position;
            // In phase 1 the two ult spires sit exactly 30 units forward and 30 units along x from
            // Mithrix.
            Assert.Equal(new[] { origin + Vector3.forward * 30f, origin + new Vector3(30f, 0f, 0f) }, Spires().Select(s => s.transform.position));

            player.transform.position = Spires()[0].transform.position;
            // A player standing on a spire gets no Cripple, and every spire's BuffWard radius is
            // 0.
            Engine.Advance(0.2f);
            Assert.False(player.HasBuff(RoR2Content.Buffs.Cripple));
            Assert.All(Spires(), s => Assert.Equal(0f, s.GetComponent<BuffWard>().radius));

            // Two phase changes reach phase three, where each new spire lies level with Mithrix
            // 7.5 to 30 units away, with 1e-3 slack, never at the fixed forward spot;
            // spireSpawnRadius reads 30.
            NextPhase();
            NextPhase();
            mithrix = Mithrix();
            var before = Spires();
            var ult = new UltExitState();
            Enter(mithrix, ult);
            var placed = Spires().Except(before).Select(s => s.transform.position - mithrix.transform.position).ToArray();
            Assert.Equal(2, placed.Length);
            Assert.All(placed, d =>
            {
                Assert.Equal(0f, d.y);
                Assert.InRange(d.magnitude, 7.5f - 1e-3f, 30f + 1e-3f);
            });
            Assert.DoesNotContain(Vector3.forward * 30f, placed);
            Assert.Equal(30f, ult.spireSpawnRadius);
        }

        [Fact]
        public void ProvidenceDeathEnragesMithrixUnlessAPlayerHoldsBeads()
        {
            var run = Scene.NewRun();
            var karma = Karma();
            var chat = Chat.log.Count;
            // With no beads held, killing Providence sets only the enraged flag and raises karma
            // to maxKarma.
            Hit(Scene.AddMaster("ProvidenceBody", TeamIndex.Monster, Vector3.zero).GetBody(), 1000f);
            Assert.True(run.GetEventFlag(HallowedTweaksPlugin.EnragedFlag));
            Assert.False(run.GetEventFlag(HallowedTweaksPlugin.BetrayalFlag));
            Assert.Equal(KarmaManager.maxKarma, karma.karma);
            // The first message lands between 3.9 and 4.1 seconds, the second between 5.9 and 6.1.
            Engine.Advance(3.9f);
            Assert.Equal(chat, Chat.log.Count);
            Engine.Advance(0.2f);
            Assert.Contains("The Moon blazes", Chat.log.Last());
            Engine.Advance(1.8f);
            Assert.Equal(chat + 1, Chat.log.Count);
            Engine.Advance(0.2f);
            Assert.Contains("The God awaits", Chat.log.Last());

            // A second run where a player holds a LunarTrinket: the betrayal flag is set instead,
            // karma stays 0, and both messages are the last two chat lines by 6.1 seconds.
            run = Scene.NewRun();
            karma = Karma();
            Scene.AddPlayer().inventory.GiveItemPermanent(RoR2Content.Items.LunarTrinket);
            Hit(Scene.AddMaster("ProvidenceBody", TeamIndex.Monster, Vector3.zero).GetBody(), 1000f);
            Assert.True(run.GetEventFlag(HallowedTweaksPlugin.BetrayalFlag));
            Assert.False(run.GetEventFlag(HallowedTweaksPlugin.EnragedFlag));
            Assert.Equal(0, karma.karma);
            Engine.Advance(6.1f);
            Assert.Contains("The beads shiver", Chat.log[Chat.log.Count - 2]);
            Assert.Contains("The deed is done", Chat.log.Last());
        }

        [Fact]
        public void BetrayedMithrixSpeaksOnJoiningPhaseOneOnly()
        {
            var run = Scene.NewRun();
            run.SetEventFlag(HallowedTweaksPlugin.BetrayalFlag);
            var queue = Speech();
            StartEncounter();
            // With the betrayal flag, both lines are queued between 1.4 and 1.6 seconds into phase
            // 1, and later phases add none.
            Engine.Advance(1.4f);
            Assert.Empty(queue);
            Engine.Advance(0.2f);
            Assert.Equal(new[] { "Another betrayal.", "You vermin are all the same." }, queue.Select(s => s.token));
            NextPhase();
            NextPhase();
            Engine.Advance(2f);
            Assert.Equal(2, queue.Count);

            // Without the flag nothing is queued.
            Scene.NewRun();
            queue = Speech();
            StartEncounter();
            Engine.Advance(2f);
            Assert.Empty(queue);

            // No speech driver: a warning, and nothing else.
            Scene.NewRun().SetEventFlag(HallowedTweaksPlugin.BetrayalFlag);
            var lines = ManualLogSource.lines.Count;
            StartEncounter();
            Engine.Advance(2f);
            Assert.Contains(ManualLogSource.lines.Skip(lines), l => l.Contains("Warning") && l.Contains("speech controller not found"));
        }

        [Fact]
        public void EnragedFightSkipsPhaseTwoToItsOwnMusic()
        {
            var run = Scene.NewRun();
            run.SetEventFlag(HallowedTweaksPlugin.EnragedFlag);
            var music = Music();
            var calls = AkSoundEngine.calls.Count;
            // Enraged: PreEncounter.duration equals VanillaPreEncounterDuration, fight music runs
            // the enraged track, and Mithrix enters in EnragedThroneSpawnState.
            var encounter = StartEncounter();
            Assert.Equal(HallowedTweaksPlugin.VanillaPreEncounterDuration, PreEncounter.duration);
            Assert.True(EMMusic.FightMusicActive);
            Assert.Equal("HallowedTweaks_EnragedMithrix", music.currentTrack.cachedName);

            var mithrix = Mithrix().GetComponent<EntityStateMachine>();
            Assert.IsType<EnragedThroneSpawnState>(mithrix.state);
            // Play_HTMusic on the music object is the only Post since the count was taken; two
            // sound engine states are checked as raw ids and values.
            Assert.Equal(new[] { ("Post", "Play_HTMusic", EMMusic.MusicObject) }, AkSoundEngine.calls.Skip(calls).Where(c => c.action == "Post"));
            Assert.Equal(2216057960U, AkSoundEngine.states[3337073203U]);
            Assert.Equal(580146960U, AkSoundEngine.states[792781730U]);
            // Moving Mithrix to the plain ThroneSpawnState posts Unpause_HTMusic last.
            mithrix.SetState(new ThroneSpawnState());
            Assert.Equal(("Post", "Unpause_HTMusic", EMMusic.MusicObject), AkSoundEngine.calls.Last());

            NextPhase();
            // One phase change goes straight to Phase3.
            Assert.IsType<Phase3>(encounter.state);
            // A new Stage, after one step, ends fight music: StopAll is the last call and the main
            // track returns.
            new GameObject("Stage").AddComponent<Stage>();
            Engine.Step();
            Assert.False(EMMusic.FightMusicActive);
            Assert.Equal(("StopAll", null, EMMusic.MusicObject), AkSoundEngine.calls.Last());
            Assert.Same(music.mainTrack, music.currentTrack);

            Scene.NewRun();
            music = Music();
            calls = AkSoundEngine.calls.Count;
            encounter = StartEncounter();
            // Without the flag there is no fight music or Play_HTMusic, Mithrix enters the plain
            // ThroneSpawnState, and the next phase is Phase2.
            Assert.False(EMMusic.FightMusicActive);
            Assert.Same(music.mainTrack, music.currentTrack);
            Assert.IsType<ThroneSpawnState>(Mithrix().GetComponent<EntityStateMachine>().state);
            Assert.DoesNotContain(AkSoundEngine.calls.Skip(calls), c => c.eventName == "Play_HTMusic");
            NextPhase();
            Assert.IsType<Phase2>(encounter.state);
        }

        [Fact]
        public void DeployablesOfAFreshMasterAreAnEmptyList()
        {
            Scene.NewRun();
            // A master that never deployed anything returns an empty collection.
            Assert.Empty(Scene.AddMaster("BeetleBody", TeamIndex.Monster, Vector3.zero).GetDeployables());
        }
    }
}
