/*
 * Registers a BepInEx plugin that, once game content has loaded, rewrites several static tuning
 * values of the final boss fight and the cursed-book spells, records the vanilla values it needs
 * to keep, registers the custom compulsion quests and applies every Harmony patch in the assembly.
 * After that, the patches act independently. They pin the Eclipse lobby's karma rule to one
 * choice, drop a named set of karma triggers and change how lunar items are counted. They also
 * reshape the boss's karma spires: their count, cap, placement and aura, invulnerability, and when
 * they are destroyed, and they fire ult waves from each spire after a sky leap. Further patches
 * add betrayal dialogue, buff summoned lynxes and Providence laser clones, turn player suicides
 * during a failed ritual into curse stacks, and let cauldron hexes extend the shared trial timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.Karma;
using BepInEx;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using HallowedTweaks.Mithrix.EnragedMithrix;

namespace HallowedTweaks
{
    // Main plugin entry point
    [BepInPlugin(GUID, Name, Version)]
    [BepInDependency("com.bepis.r2api.sound")]
    [BepInDependency("com.bepis.r2api.content_management")]
    public class HallowedTweaksPlugin : BaseUnityPlugin
    {
        // Identity of the mod
        public const string GUID    = "alnorix.HallowedTweaks";
        public const string Name    = "HallowedTweaks";
        public const string Version = "1.0.0";

        // Plugin-wide logger, assigned in Awake from the BepInEx base logger
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Set in Awake so the static patch classes have a MonoBehaviour to run their coroutines
        /// on.
        /// </summary>
        internal static HallowedTweaksPlugin Instance;

        /// <summary>
        /// Only true while the ritual's KillAllMarked is running and no target scene was found: one
        /// prefix sets it and a separate postfix clears it, and ReincarnationApplyCurse reads it in
        /// between.
        /// </summary>
        public static bool isIncorrectScene = false;

        #region Event reward flags
        /// <summary>
        /// Run event flag names. Both helpers below read them from Run.instance, so outside a run
        /// they return false.
        /// </summary>
        internal const string EnragedFlag = "HallowedTweaks_MithrixEnraged";
        internal const string BetrayalFlag = "HallowedTweaks_MithrixBetrayed";

        internal static bool IsMithrixEnraged() =>
            Run.instance && Run.instance.GetEventFlag(EnragedFlag);
        internal static bool IsMithrixBetrayed() =>
            Run.instance && Run.instance.GetEventFlag(BetrayalFlag);
        #endregion

        #region Eclipse swap originals
        // Vanilla values captured at load.
        internal static int VanillaUltPhantomKarma;
        internal static string VanillaMithrixSubtitle;
        internal static float VanillaSlamWaveArc;
        internal static int VanillaSlamWaveCount;
        internal static float VanillaPreEncounterDuration;
        #endregion

        void Awake()
        {
            Instance = this;

            Log = Logger;
            Log.LogInfo("HallowedTweaks loaded!");

            EMMusic.Register(this);

            // Registers the custom spawn state with the game's content so state machines can use
            // and network it.
            ContentAddition.AddEntityState<EnragedThroneSpawnState>(out _);
            HeresySquawk.RegisterBuffs();

            // The body is deferred to RoR2Application.onLoad because the entity state statics and
            // catalogs (RuleCatalog, EquipmentCatalog) it touches only exist then; deferring
            // PatchAll here also means no patch can run before content exists.
            RoR2Application.onLoad += () =>
            {
                // Wait until the game content is available so we can patch static game content.
                EntityStates.BrotherMonster.ExitSkyLeap.requiredKarmaForSpires = 5;
                // The vanilla values are read here, before anything swaps them, so they hold the
                // game's defaults; the spire karma and elite promotion values are overwritten
                // without being saved.
                VanillaUltPhantomKarma = EntityStates.BrotherMonster.UltEnterState.requiredKarmaForPhantom;
                VanillaPreEncounterDuration = EntityStates.Missions.BrotherEncounter.PreEncounter.duration;
                VanillaMithrixSubtitle = EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState.subtitleReplacement;
                // With int.MaxValue, a karma level would have to reach the largest int for Phase3
                // elite promotion to apply.
                EntityStates.Missions.BrotherEncounter.Phase3.requiredKarmaForElitePromotion = int.MaxValue;
                EntityStates.CursedBook.Spells.Purify.maxRadius = 2000f;
                EntityStates.CursedBook.Spells.SummonFeralToddlers.numberToSpawn = 5;
                VanillaSlamWaveArc = EntityStates.BrotherMonster.WeaponSlam.waveProjectileArc;
                VanillaSlamWaveCount = EntityStates.BrotherMonster.WeaponSlam.waveProjectileCount;
                CustomCompulsionQuests.RegisterAll();
                CompulsionQuestWeights.Apply();
                
                try
                {
                    // PatchAll applies every [HarmonyPatch] class in this assembly; an exception
                    // is logged and swallowed, so the plugin stays loaded.
                    new Harmony(GUID).PatchAll();
                    Log.LogInfo("Harmony patches applied");
                }
                catch (Exception e)
                {
                    Log.LogError($"Patching failed: {e}");
                }
            };
        }
    }

    [HarmonyPatch(typeof(EclipseRun), "OverrideRuleChoices")]
    public static class EclipseLobbyKarmaPatch
    {
        /// <summary>
        /// Runs after Eclipse's own rule override. It excludes every choice of the rule that owns
        /// Karma.InitialLevel.0, then re-includes only that choice, so the lobby offers exactly one
        /// karma starting level; if the choice isn't in RuleCatalog, nothing changes.
        /// </summary>
        static void Postfix(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude)
        {
            var defChoice = RuleCatalog.FindChoiceDef("Karma.InitialLevel.0");
            if (defChoice == null) return;
            foreach (var choice in defChoice.ruleDef.choices)
            {
                mustInclude[choice.globalIndex] = false;
                mustExclude[choice.globalIndex] = true;
            }
            mustInclude[defChoice.globalIndex] = true;
            mustExclude[defChoice.globalIndex] = false;
        }
    }

    #region Eclipse swap: Mithrix
    [HarmonyPatch(typeof(CollectLunarItems), "onInventoryChangedGlobal")]
    public static class CollectLunarItemsNoBeads
    {
        private const int Threshold = 3;
        /// <summary>
        /// Returning false always skips the original handler, so this is the only lunar check.
        /// Example: a tier total of 4 with 2 Beads of Fealty, plus a lunar equipment, gives 4 - 2 +
        /// 1 = 3, which meets Threshold and completes the quest.
        /// </summary>
        static bool Prefix(CollectLunarItems __instance, Inventory inventory)
        {
            // Non-player inventories and a missing inventory are ignored; the original handler is
            // still skipped.
            if (!inventory)
                return false;

            var characterMaster = inventory.GetComponent<CharacterMaster>();
            if (!characterMaster || !characterMaster.playerCharacterMasterController)
                return false;

            // Beads of Fealty don't count; a lunar equipment counts as one.
            int lunarCount = inventory.GetTotalItemCountOfTier(ItemTier.Lunar)
                             - inventory.GetItemCountEffective(RoR2Content.Items.LunarTrinket);
            var eq = EquipmentCatalog.GetEquipmentDef(inventory.currentEquipmentIndex);
            if (eq && eq.isLunar)
                lunarCount++;

            if (lunarCount >= Threshold)
                __instance.MarkAsCompleted();

            return false;
        }
    }
    [HarmonyPatch(typeof(CharacterMaster), nameof(CharacterMaster.DestroyDeployablesInSlot))]
    public static class DestroySpiresPatch
    {
        static bool Prefix(DeployableSlot slot)
        {
            // Other deployable slots go through the original method. Spire destruction goes ahead
            // only during phase 4, and is blocked when there is no PhaseCounter, so spires persist
            // through the earlier phases.
            if (slot != DeployableSlot.BrotherKarmaSpire)
                return true;
            return PhaseCounter.instance && PhaseCounter.instance.phase == 4;
        }
    }
    [HarmonyPatch(typeof(CharacterMaster), nameof(CharacterMaster.GetDeployableSameSlotLimit))]
    public static class KarmaSpireCapPatch
    {
        static void Postfix(DeployableSlot slot, ref int __result)
        {
            if (slot == DeployableSlot.BrotherKarmaSpire)
            {
                // Raises each master's karma spire limit to 12, whatever the vanilla cap was.
                __result = 12;
            }
        }
    }
    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
    public static class KarmaSpiresDamagePatch
    {
        static void Prefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            // Until KarmaPhasePatch.SpiresKillable turns true, every hit on a karma spire is
            // rejected before TakeDamage applies it.
            if (KarmaPhasePatch.SpiresKillable)
                return;
            if (!__instance.body || !BrotherKarmaUtils.IsKarmaSpire(__instance.body))
                return;

            damageInfo.rejected = true;
        }
    }
    [HarmonyPatch(typeof(EntityStates.BrotherMonster.ExitSkyLeap), nameof(EntityStates.BrotherMonster.ExitSkyLeap.OnEnter))]
    public static class SpireSlamWavePatch
    {
        private const float SlamDelay = 0.3f;

        static void Postfix(EntityStates.BrotherMonster.ExitSkyLeap __instance)
        {
            if (!NetworkServer.active)
                return;

            // The coroutine runs on the plugin instance because a static patch class can't host
            // one. It receives the boss GameObject so it can notice if the boss was destroyed
            // during the delay.
            HallowedTweaksPlugin.Instance.StartCoroutine(FireSpireWavesLater(__instance.outer.gameObject));
        }

        private static IEnumerator FireSpireWavesLater(GameObject mithrix)
        {
            // Waits SlamDelay (0.3 s) after leaving the sky leap; if the boss no longer exists, no
            // waves fire.
            yield return new WaitForSeconds(SlamDelay);
            if (!mithrix)
                yield break;

            // one ult wave from every living karma spire.
            foreach (var spire in CharacterBody.readOnlyInstancesList)
            {
                if (!BrotherKarmaUtils.IsKarmaSpire(spire) || !spire.healthComponent.alive)
                    continue;

                // Each living spire gets its own context whose origin is overridden to the spire's
                // foot position. The same ult pattern is therefore evaluated centred on every
                // spire, with the boss as owner.
                var ctx = new BrotherUltUtils.BrotherUltContext
                {
                    owner = mithrix,
                    useOriginOverride = true,
                    originOverride = spire.footPosition
                };
                BrotherUltUtils.EvaluatePattern(EntityStates.BrotherMonster.UltChannelState.patternStatic, ctx);
            }
        }
    }
    [HarmonyPatch]
    public static class SpireAuraAndPlacementPatches
    {
        [HarmonyPatch(typeof(EntityStates.BrotherMonster.KarmaSpire.IdleState), "FixedUpdate")]
        [HarmonyPostfix]
        static void NoCrippleAura(ref BuffWard ___buffWard)
        {
            // Server only, after every FixedUpdate, so whatever radius the idle state sets is
            // replaced with 0 and the spire's buff ward shrinks to nothing.
            if (NetworkServer.active && ___buffWard)
                ___buffWard.Networkradius = 0f;
        }
        [HarmonyPatch(typeof(EntityStates.BrotherMonster.SkySpawnState), "AttemptSpawnSpireServer")]
        [HarmonyPatch(typeof(EntityStates.BrotherMonster.ExitSkyLeap), "AttemptSpawnSpireServer")]
        [HarmonyPatch(typeof(EntityStates.BrotherMonster.UltExitState), "AttemptSpawnSpireServer")]

        [HarmonyPrefix]
        static void RandomizePlacement(ref Vector3 ___spireForward, ref float ___spireSpawnRadius, out float __state)
        {
            // The original radius is saved in __state before the phase check, so RestoreRadius
            // writes back the same value on every path.
            __state = ___spireSpawnRadius;
            if (PhaseCounter.instance?.phase != 3)
                return;

            // any bearing, and a much tighter ring-ish around the original radius.
            ___spireForward = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, Vector3.up).normalized;
            ___spireSpawnRadius = __state * UnityEngine.Random.Range(0.25f, 1f);
        }

        [HarmonyPatch(typeof(EntityStates.BrotherMonster.SkySpawnState), "AttemptSpawnSpireServer")]
        [HarmonyPatch(typeof(EntityStates.BrotherMonster.ExitSkyLeap), "AttemptSpawnSpireServer")]
        [HarmonyPatch(typeof(EntityStates.BrotherMonster.UltExitState), "AttemptSpawnSpireServer")]

        [HarmonyPostfix]
        static void RestoreRadius(ref float ___spireSpawnRadius, float __state)
        {
            // Restoring matters because the prefix multiplies the stored field; without this, each
            // spawn attempt would shrink the radius further.
            ___spireSpawnRadius = __state;
        }
    }
    [HarmonyPatch]
    public static class SpireWavePatches
    {
        [HarmonyPatch(typeof(EntityStates.BrotherMonster.SkySpawnState), "OnEnter")]
        [HarmonyPostfix]
        static void OpeningWave(ref int ___spiresToSpawn)
        {
            // Math.Min only lowers the count. The boss's initial sky spawn places at most 6
            // spires.
            ___spiresToSpawn = Math.Min(6, ___spiresToSpawn);
        }
        [HarmonyPatch(typeof(EntityStates.BrotherMonster.ExitSkyLeap), "OnEnter")]
        [HarmonyPatch(typeof(EntityStates.BrotherMonster.UltExitState), "OnEnter")]
        [HarmonyPostfix]
        static void Refill(ref int ___spiresToSpawn)
        {
            // After a sky leap or an ult, at most 2 spires are added, on top of those kept alive
            // by DestroySpiresPatch and the cap of 12.
            ___spiresToSpawn = Math.Min(2, ___spiresToSpawn);
        }
    }
    #endregion

    [HarmonyPatch(typeof(KarmaManager), "SelectValidTriggers")]
    public static class RemoveKarmaTriggers
    {
        /// <summary>
        /// Matched against trigger.GetType().Name, so entries must be exact class names without a
        /// namespace.
        /// </summary>
        static readonly HashSet<string> Removed = new HashSet<string>
        {
            "CollectHallowedItems",
            "CollectLotsOfItems",
            "CompleteHalcyonShrine",
            "GetEliteAffix",
            "KickedOutOfBazaar",
            "KickedOutOfCompExchange",
            "KillABossQuickly",
            "PledgeFealty",
            "ReachedMysterySpace"
        };

        static void Postfix(List<BaseKarmaTrigger> ___runTriggers)
        {
            if (___runTriggers == null)
                return;

            // The loop walks backwards so RemoveAt doesn't shift entries not yet visited. Each
            // match is deactivated before being dropped from the run's list; null entries stay.
            for (int i = ___runTriggers.Count - 1; i >= 0; i--)
            {
                BaseKarmaTrigger trigger = ___runTriggers[i];
                if (trigger != null && Removed.Contains(trigger.GetType().Name))
                {
                    trigger.Deactivate();
                    ___runTriggers.RemoveAt(i);
                }
            }
        }
    }

    #region Eclipse swap: betrayal lines
    [HarmonyPatch(typeof(EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState), "OnMemberAddedServer")]
    public static class MithrixBetrayalLines
    {
        private const float FirstLineDelay = 1.5f;
        private const float LineSpacing = 3f;

        static void Postfix(EntityStates.Missions.BrotherEncounter.BrotherEncounterPhaseBaseState __instance)
        {
            // Runs for members added during Phase1 only, on the server, and only when the run
            // carries the betrayal flag.
            if (!(__instance is EntityStates.Missions.BrotherEncounter.Phase1) || !NetworkServer.active)
                return;
            if (!HallowedTweaksPlugin.IsMithrixBetrayed())
                return;

            HallowedTweaksPlugin.Instance.StartCoroutine(SpeakLines());
        }

        private static IEnumerator SpeakLines()
        {
            yield return new WaitForSeconds(FirstLineDelay);

            // After FirstLineDelay (1.5 s) it finds the boss's speech controller through its
            // BrotherSpeechDriver; if there is none, it logs a warning and speaks nothing.
            var driver = UnityEngine.Object.FindObjectOfType<RoR2.CharacterSpeech.BrotherSpeechDriver>();
            var speech = driver ? driver.GetComponent<RoR2.CharacterSpeech.CharacterSpeechController>() : null;
            if (!speech)
            {
                HallowedTweaksPlugin.Log.LogWarning("Betrayal: Mithrix's speech controller not found");
                yield break;
            }

            Say(speech, "Another betrayal.");
            Say(speech, "You vermin are all the same.");
        }

        private static void Say(RoR2.CharacterSpeech.CharacterSpeechController speech, string line)
        {
            // Each line is queued at priority 100 with mustPlay set, shown for 3 s and allowed to
            // wait up to 10 s; the two lines are queued one after the other.
            speech.EnqueueSpeech(new RoR2.CharacterSpeech.CharacterSpeechController.SpeechInfo
            {
                token = line,
                duration = 3f,
                maxWait = 10f,
                priority = 100f,
                mustPlay = true
            });
        }
    }
    #endregion

    #region Eclipse swap: lure
    [HarmonyPatch(typeof(EntityStates.CursedBook.Spells.SummonFeralToddlers), "OnLynxSpawnedServer")]
    public static class FanaticSummonsPatch
    {
        static void Postfix(SpawnCard.SpawnResult spawnResult)
        {
            // Each lynx spawned by the summon spell (five per cast, per the value set at load)
            // receives 40 BoostHp and 10 BoostDamage stacks.
            if (NetworkServer.active && spawnResult.spawnedInstance)
            {
                var minion = spawnResult.spawnedInstance.GetComponent<CharacterMaster>();
                if (minion)
                {
                    minion.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, 40);
                    minion.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, 10);
                }
            }
        }
    }
    [HarmonyPatch(typeof(SoulDamageWave), "InitializeWaveServer")]
    public static class PurifyWavePatch
    {
        static void Postfix(SoulDamageWave __instance)
        {
            // Overwrites the boss health reduction after the wave has initialized, so the value
            // set during initialization is discarded.
            __instance.percentageHealthReductionBosses = 17.6f;
        }
    }
    #endregion

    #region Eclipse swap: reincarnation
    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.Suicide), new Type[] { typeof(GameObject), typeof(GameObject), typeof(DamageTypeCombo) })]
    public static class ReincarnationApplyCurse
    {
        static bool Prefix(HealthComponent __instance)
        {
            // Outside the failed-ritual window, and for any non-player body, Suicide runs
            // normally.
            if (!HallowedTweaksPlugin.isIncorrectScene)
                return true;
            var body = __instance.body;
            if (!body || !body.isPlayerControlled)
                return true;

            // The player receives 100 stacks of PermanentCurse instead of dying; returning false
            // skips Suicide.
            body.AddUnmanagedBuff(RoR2Content.Buffs.PermanentCurse, 100);
            return false;
        }
    }
    [HarmonyPatch(typeof(EntityStates.CursedBook.RitualCircle.Kill), "KillAllMarked")]
    public static class ReincarnationCheckScene
    {
        static void Prefix(bool ___foundTargetScene)
        {
            // Reads the ritual's private scene result before KillAllMarked runs; the paired
            // postfix in the next class clears the flag afterwards.
            if (!___foundTargetScene)
                HallowedTweaksPlugin.isIncorrectScene = true;
        }
    }
    [HarmonyPatch(typeof(EntityStates.CursedBook.RitualCircle.Kill), "KillAllMarked")]
    public static class ReincarnationSetFlagFalse
    {
        static void Postfix()
        {
            HallowedTweaksPlugin.isIncorrectScene = false;
        }
    }
    #endregion

    #region Eclipse swap: Providence
    [HarmonyPatch(typeof(ProvidenceShadowCloneController), "Start")]
    public static class ProvidenceLaserClonesBuff
    {
        static void Postfix(ProvidenceShadowCloneController.ProvidenceShadowCloneType ___shadowCloneType, CharacterBody ___body)
        {
            // Server only: laser-type shadow clones receive 10 BoostHp stacks; other clone types
            // are left alone.
            if (NetworkServer.active && ___body && ___body.master && ___body.master.inventory)
            {
                if (___shadowCloneType == ProvidenceShadowCloneController.ProvidenceShadowCloneType.Laser)
                {
                    ___body.master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, 10);
                }
            }
        }
    }
    #endregion

    #region Eclipse swap: trials
    public class TrialClaimInteraction : MonoBehaviour, IInteractable
    {
        internal TrialController trialController;
        internal EntityStateMachine stateMachine;

        public string GetContextString(Interactor activator) => "Claim trial rewards (seals the trials)";

        public Interactability GetInteractability(Interactor activator)
        {
            // The claim is offered only once the trials have completed, and the Claimed check
            // applies only on the server, so clients still see it as Available there.
            if (!trialController || trialController.trialControllerState != TrialController.TrialControllerState.Completed)
                return Interactability.Disabled;
            if (NetworkServer.active && TrialRewards.Claimed)
                return Interactability.Disabled;

            // Not while a reward is being opened.
            var state = stateMachine ? stateMachine.state : null;
            if (state is EntityStates.NkuhanaChest.OpenPageReward
                || state is EntityStates.NkuhanaChest.OpenBookReward
                || state is EntityStates.NkuhanaChest.OpenItemReward)
                return Interactability.ConditionsNotMet;

            return Interactability.Available;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            // All work is delegated to TrialRewards.ClaimServer.
            TrialRewards.ClaimServer(this);
        }

        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator) => false;
        public bool ShouldShowOnScanner() => true;
        public bool ShouldProximityHighlight() => true;
        public int GetInteractablePriority(Interactor activator) => 0;
        public bool ShouldSpawnLesserInteractionRewards(Interactor activator) => false;
    }

    // Items drained by the cauldron add time to the trial timer, shared across the players.
    [HarmonyPatch(typeof(EntityStates.HallowedCauldron.DrainingItems), "TakeItemServer")]
    public static class TrialHexTime
    {
        private const float SecondsPerHex = 10f;

        /// <summary>
        /// The prefix snapshots itemsTaken, so the difference is the number of items taken by this
        /// one call.
        /// </summary>
        static void Prefix(int ___itemsTaken, out int __state) { __state = ___itemsTaken; }
        static void Postfix(int ___itemsTaken, int __state)
        {
            var taken = ___itemsTaken - __state;
            if (!NetworkServer.active || taken <= 0)
                return;
            if (TrialRewards.Claimed)
                return;

            var selector = DLC4ProgressionController.instance ? DLC4ProgressionController.instance.trialSelector : null;
            if (!selector)
                return;

            // Time is split by the participating player count, at least 1. Example: 1 item with 2
            // players adds 10 × 1 / 2 = 5 s; 3 items with 1 player add 30 s. Nothing is added
            // after the rewards are claimed.
            var players = Mathf.Max(1, Run.instance ? Run.instance.participatingPlayerCount : 1);
            var remaining = selector.GetRemainingTrialTimeServer();
            selector.SetRemainingTrialTimeServer(remaining + SecondsPerHex * taken / players);

            // The gongs were unavailable while the timer was empty.
            if (remaining <= 0f)
            {
                // If the timer was at or below zero before the addition, every gong re-evaluates
                // its availability.
                foreach (var gong in UnityEngine.Object.FindObjectsOfType<TrialGongInteraction>())
                    gong.UpdateAvailability();
            }
        }
    }
    #endregion
}
