/*
 * Base for compulsion quests whose effect lasts a stage. On server entry it registers the quest,
 * subscribes to teleporter charging and calls StartEffect, failing at once if that returns false.
 * The quest passes when the teleporter charges, unless PassOnTeleporterCharged is overridden, and
 * fails once no player is left alive. On exit, success calls OnPassed and defers EndEffect to
 * stage completion, while failure calls UndoEffect right away. A static stage-complete hook undoes
 * and fails any quest still open, then runs the deferred EndEffects; run destruction clears both
 * lists without running them.
 */
using RoR2;
using RoR2.Quests;
using RoR2.Quests.CompulsionQuests;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Networking;

namespace HallowedTweaks
{
    public abstract class StageCompulsionQuest : BaseCompulsionQuest
    {
        /// <summary>
        /// Holds quests entered on the server and not yet exited; atStageEnd holds the deferred
        /// EndEffect calls of passed quests.
        /// </summary>
        private static readonly HashSet<StageCompulsionQuest> running = new HashSet<StageCompulsionQuest>();
        private static readonly List<Action> atStageEnd = new List<Action>();
        private static bool hooked;
        /// <summary>
        /// Together with effectClosed, this makes Close act at most once, and only after a
        /// successful StartEffect.
        /// </summary>
        private bool effectStarted;
        private bool effectClosed;

        /*
            StartEffect runs on the server when the quest is entered; if it fails,
            the quest ends as failed. When the quest passes, OnPassed is called and
            EndEffect runs once the stage is complete; otherwise UndoEffect reverts
            the effect right away.
        */
        protected abstract bool StartEffect();
        protected abstract void UndoEffect();
        protected virtual void EndEffect() { }
        protected virtual void OnPassed() { }

        protected virtual bool PassOnTeleporterCharged => true;
        public abstract string ObjectiveText { get; }
        public virtual string GetObjectiveText(CharacterMaster viewer) => ObjectiveText;

        /// <summary>
        /// True only when no instance with this identifier is active and a teleporter exists that
        /// isn't charged yet.
        /// </summary>
        protected static bool CanStartStageChallenge(string identifier) =>
            !IsInstanceActive(identifier) &&
            TeleporterInteraction.instance && !TeleporterInteraction.instance.isCharged;

        public override Type GetObjectiveType() => typeof(ObjectiveTracker);

        public class ObjectiveTracker : BaseQuest.BaseQuestObjectiveTracker
        {
            /// <summary>
            /// The text is built per viewing master; it is empty if the quest isn't a
            /// StageCompulsionQuest.
            /// </summary>
            public override string GenerateString() => (baseQuest as StageCompulsionQuest)?.GetObjectiveText(sourceDescriptor.master) ?? "";
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (!NetworkServer.active) return;

            HookStatics();
            running.Add(this);
            TeleporterInteraction.onTeleporterChargedGlobal += OnTeleporterCharged;
            effectStarted = StartEffect();
            if (!effectStarted) EndQuest(false);
        }

        // Fails the quest once no player is left alive.
        public override void FixedUpdate(float deltaTime)
        {
            base.FixedUpdate(deltaTime);
            if (!NetworkServer.active || isQuestOver) return;

            // If there are no player controllers at all, Any is false and the quest also fails.
            if (!PlayerCharacterMasterController.instances.Any(p => p.master && !p.master.IsDeadAndOutOfLivesServer()))
                EndQuest(false);
        }

        private void OnTeleporterCharged(TeleporterInteraction teleporter)
        {
            if (PassOnTeleporterCharged && !isQuestOver) EndQuest(true);
        }

        public override void OnExit()
        {
            // Unsubscribing here keeps the global event from holding this quest after it ends.
            TeleporterInteraction.onTeleporterChargedGlobal -= OnTeleporterCharged;
            if (NetworkServer.active)
            {
                // The == true comparison treats a missing result the same as failure, so the
                // effect is undone.
                Close(isQuestCompletedSuccesfully == true);
                running.Remove(this);
            }
            base.OnExit();
        }

        private void Close(bool keepUntilStageEnd)
        {
            if (!effectStarted || effectClosed) return;
            effectClosed = true;

            // On success the effect is held until the stage is complete.
            if (keepUntilStageEnd)
            {
                OnPassed();
                atStageEnd.Add(EndEffect);
            }
            else UndoEffect();
        }

        private static void HookStatics()
        {
            if (hooked) return;
            hooked = true;

            Stage.onServerStageComplete += _ =>
            {
                // Stage is done; undo any quest still open and fail it, then end the held effects.
                foreach (var quest in running.ToArray())
                {
                    // Close runs before EndQuest, so the effect is undone as a failure;
                    // effectClosed turns any later Close into a no-op.
                    if (quest.isQuestOver) continue;
                    quest.Close(false);
                    quest.EndQuest(false);
                }
                // Iterates over a copy so the list can be cleared right after, leaving nothing to
                // run on the next stage.
                foreach (var end in atStageEnd.ToArray()) end();
                atStageEnd.Clear();
            };

            Run.onRunDestroyGlobal += _ =>
            {
                running.Clear();
                atStageEnd.Clear();
            };
        }
    }
}
