/*
 * Harmony patches that change two built-in compulsion quests. The no-hit run's kill target is
 * tripled after it is set up, and the damage handlers of the no-hit run and the meteor shower are
 * replaced by prefixes that fail the quest when a participating, player-controlled body is hurt.
 * Private quest members are reached through delegates that AccessTools builds once when the class
 * is initialised, so the patches can call them like ordinary methods.
 */
using HarmonyLib;
using RoR2;
using RoR2.Quests.CompulsionQuests;
using System;

namespace HallowedTweaks {
    [HarmonyPatch]
    public static class CompulsionChallengeChanges {
        private const int VanillaKillsPerPlayer = 10;
        private const int KillsPerPlayer = 30;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CompulsionQuestNoHitRun), nameof(CompulsionQuestNoHitRun.OnEnter))]
        static void MoreKills(CompulsionQuestNoHitRun __instance, ref int ____enemiesToKill) {
            // Integer division first, then scaling: a target of 20 becomes 20 / 10 * 30 = 60. A
            // target that is not a multiple of 10 drops its remainder, so 25 also becomes 60.
            ____enemiesToKill = ____enemiesToKill / VanillaKillsPerPlayer * KillsPerPlayer;

            // Marks the quest dirty so the raised kill target is sent out, not just changed on the
            // server.
            MarkDirty(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CompulsionQuestNoHitRun), nameof(CompulsionQuestNoHitRun.OnDamageDealt))]
        static bool NoHitFail(CompulsionQuestNoHitRun __instance, DamageReport damageReport) {
            if (IsQuestOver(__instance)) {
                return false;
            }

            var body = damageReport.victimBody;
            if (!body || !IsParticipant(__instance, body)) {
                return false;
            }

            // Damage a body deals to itself is ignored. Only a player-controlled participant hurt
            // by something else ends the quest as failed.
            if (damageReport.attackerBody != body && body.isPlayerControlled) {
                EndQuest(__instance, false);
            }
            
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CompulsionQuestMeteorShower),"CheckForPlayerDamageServer")]
        static bool MeteorFail(CompulsionQuestMeteorShower __instance, DamageReport damageReport, MeteorStormController ____meteorStormControllerInstance) {
            if (IsQuestOver(__instance)) {
                return false;
            }

            var body = damageReport.victimBody;
            if (!body || !IsParticipant(__instance, body) || !body.isPlayerControlled) {
                return false;
            }

            if (____meteorStormControllerInstance) {
                // Sets the wave limit one past the waves already performed, so the storm runs one
                // more wave and then stops instead of going on after the quest has failed.
                ____meteorStormControllerInstance.waveCount = ____meteorStormControllerInstance.performedWaves + 1;
            }

            EndQuest(__instance, false);
            
            return false;
        }

        internal static readonly Action<RoR2.Quests.BaseQuest, bool> EndQuest = AccessTools.MethodDelegate<Action<RoR2.Quests.BaseQuest, bool>>(AccessTools.Method(typeof(RoR2.Quests.BaseQuest), "EndQuest"));
        static readonly Action<RoR2.Quests.BaseQuest> MarkDirty = AccessTools.MethodDelegate<Action<RoR2.Quests.BaseQuest>>(AccessTools.Method(typeof(RoR2.Quests.BaseQuest), "MarkDirtyServer"));
        internal static readonly Func<RoR2.Quests.BaseQuest, bool> IsQuestOver = AccessTools.MethodDelegate<Func<RoR2.Quests.BaseQuest, bool>>(AccessTools.PropertyGetter(typeof(RoR2.Quests.BaseQuest), "isQuestOver"));
        static readonly Func<BaseCompulsionQuest, CharacterBody, bool> IsParticipant = AccessTools.MethodDelegate<Func<BaseCompulsionQuest, CharacterBody, bool>>(AccessTools.Method(typeof(BaseCompulsionQuest), "IsBodyFromParticipatingTeam"));
    }
}
