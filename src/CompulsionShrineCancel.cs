/*
 * Harmony patches around the compulsion shrine. The AddShrineStack prefix either diverts a use
 * into cancelling the linked running challenge or records the shrine in a static field, which the
 * postfix clears. The BeginQuest postfix reads that field to attach or reuse a
 * CompulsionShrineLink, so only a BeginQuest during an AddShrineStack call gets linked.
 */
using HarmonyLib;
using RoR2;
using RoR2.Quests.CompulsionQuests;
using UnityEngine;
using UnityEngine.Networking;

namespace HallowedTweaks
{
    // While a challenge is running, the Shrine of Compulsion offers to take one BACK
    // (with a steep debuff).
    [HarmonyPatch]
    public static class CompulsionShrineCancel
    {
        /// <summary>
        /// Seconds written into the shrine's refresh timer after a cancel.
        /// </summary>
        private const float ShrineRefresh = 2f;

        private static ShrineCompulsionBehaviour usingShrine;

        /// <summary>
        /// Returning false skips the original AddShrineStack, so a cancel adds no stack and starts
        /// no new challenge.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ShrineCompulsionBehaviour), nameof(ShrineCompulsionBehaviour.AddShrineStack))]
        private static bool OnShrineUsed(ShrineCompulsionBehaviour __instance, ref bool ___waitingForRefresh, ref float ___refreshTimer)
        {
            var link = __instance.GetComponent<CompulsionShrineLink>();
            if (link && link.IsChallengeActive)
            {
                link.CancelChallenge();

                // The cooldown still applies
                if (__instance.purchaseCount < __instance.maxPurchaseCount)
                {
                    ___waitingForRefresh = true;
                    ___refreshTimer = ShrineRefresh;
                }

                return false;
            }

            usingShrine = __instance;
            return true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ShrineCompulsionBehaviour), nameof(ShrineCompulsionBehaviour.AddShrineStack))]
        private static void AfterShrineUsed()
        {
            usingShrine = null;
        }

        // BeginQuest is the only place that knows which shrine a challenge came from
        [HarmonyPostfix, HarmonyPatch(typeof(CompulsionQuestTracker), nameof(CompulsionQuestTracker.BeginQuest))]
        private static void LinkQuestToShrine(CompulsionQuestTracker __instance)
        {
            if (!usingShrine) return;

            // Reuses an existing link so Begin resets it for the new tracker.
            var link = usingShrine.GetComponent<CompulsionShrineLink>() ?? usingShrine.gameObject.AddComponent<CompulsionShrineLink>();
            link.Begin(__instance);
        }
    }
}
