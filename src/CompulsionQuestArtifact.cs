/*
 * A stage challenge that turns on one random artifact from a fixed pool, choosing only artifacts
 * the run does not already have enabled, and turns it off again on undo or end. Only the chosen
 * artifact index is kept. It is synced to clients, and the objective text resolves the artifact's
 * name from that index.
 */
using RoR2;
using RoR2.Quests;
using RoR2.Quests.CompulsionQuests;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HallowedTweaks {
    public class CompulsionQuestArtifact : StageCompulsionQuest {
        internal const string Identifier = "HallowedTweaks_CompulsionArtifact";

        /// <summary>
        /// The array is rebuilt on each access. Null entries are allowed here because
        /// AvailableArtifacts filters them out.
        /// </summary>
        static ArtifactDef[] Pool =>
            new[]
            {
                RoR2Content.Artifacts.FriendlyFire,
                RoR2Content.Artifacts.WeakAssKnees,
                RoR2Content.Artifacts.EliteOnly,
                RoR2Content.Artifacts.WispOnDeath,
                RoR2Content.Artifacts.Bomb,
                RoR2Content.Artifacts.ShadowClone,
            };

        ArtifactIndex artifactIndex = ArtifactIndex.None;
        ArtifactDef Artifact => ArtifactCatalog.GetArtifactDef(artifactIndex);

        internal static bool CanStart(QuestRunner runner) =>
            CanStartStageChallenge(Identifier) && AvailableArtifacts().Any();

        static IEnumerable<ArtifactDef> AvailableArtifacts() {
            var manager = RunArtifactManager.instance;
            // With no RunArtifactManager instance nothing counts as available, so CanStart returns
            // false and StartEffect fails.
            return Pool.Where(a => a && manager && !manager.IsArtifactEnabled(a));
        }

        protected override bool StartEffect() {
            var candidates = AvailableArtifacts().ToArray();
            if (candidates.Length == 0) {
                return false;
            }

            // The int overload of Random.Range excludes its upper bound, so the index always falls
            // within 0..Length-1.
            var pick = candidates[UnityEngine.Random.Range(0, candidates.Length)];
            artifactIndex = pick.artifactIndex;
            RunArtifactManager.instance.SetArtifactEnabledServer(pick, true);
            // Sends the new artifactIndex so clients can show the artifact's name in the
            // objective.
            MarkDirtyServer();
            HallowedTweaksPlugin.Log.LogInfo($"Compulsion: artifact challenge enabled {pick.cachedName}");
            return true;
        }
        protected override void UndoEffect() => Disable();
        protected override void EndEffect() => Disable();

        /// <summary>
        /// Turns off only the artifact this quest picked. Because the pool excludes artifacts that
        /// were already enabled, an artifact the run had on before is never switched off here.
        /// </summary>
        void Disable() {
            if (Artifact && RunArtifactManager.instance) {
                RunArtifactManager.instance.SetArtifactEnabledServer(Artifact, false);
            }
        }

        public override string ObjectiveText =>
            $"Endure the {(Artifact ? Language.GetString(Artifact.nameToken) : "an Artifact")} until the Teleporter is charged";

        public override void OnSerialize(NetworkWriter writer) {
            base.OnSerialize(writer);
            // Written as an int, and it must stay in the same order as the read in OnDeserialize.
            writer.Write((int)artifactIndex);
        }
        public override void OnDeserialize(NetworkReader reader) {
            base.OnDeserialize(reader);
            artifactIndex = (ArtifactIndex)reader.ReadInt32();
        }
    }
}
