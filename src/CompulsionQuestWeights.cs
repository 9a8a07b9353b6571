/*
 * Overwrites entries in the quest catalog's private registered-quest array by identifier, leaving
 * any quest not in the table at its existing weight. Entries added by
 * CustomCompulsionQuests.Register carry a weight of 1, so Apply must run after that registration
 * for the artifact quest's weight of 3 to apply.
 */
using System.Collections.Generic;
using HarmonyLib;
using RoR2.Quests;

namespace HallowedTweaks
{
    // 0 = never, 1 = the game's normal weight, 3 = three times as likely
    internal static class CompulsionQuestWeights
    {
        /// <summary>
        /// Keys must match registered identifiers exactly; a key with no matching catalog entry is
        /// silently ignored.
        /// </summary>
        private static readonly Dictionary<string, float> NewWeights = new Dictionary<string, float>
        {
            // Never appear
            ["CompulsionKillQuickly"] = 0f,
            ["CompulsionQuestBlindPest"] = 0f,
            ["CompulsionQuestCloakedChest"] = 0f,
            ["CompulsionQuestDrinkSoda"] = 0f,
            ["CompulsionQuestHoldGold"] = 0f,
            ["CompulsionQuestReachArea"] = 0f,
            ["CompulsionQuestScrapOrPrintItems"] = 0f,
            ["CompulsionQuestHealTotalHealth"] = 0f,
            ["CompulsionQuestOrder"] = 0f,

            // The vanilla ones that are actually interesting
            ["CompulsionQuestKillSuperTarget"] = 1f,
            ["CompulsionQuestLemurianPolymorph"] = 1f,
            ["CompulsionQuestMeteorShower"] = 1f,
            ["CompulsionQuestNoHitRun"] = 1f,

            // And plenty of new ones to choose from
            [CompulsionQuestArtifact.Identifier] = 3f,
            [CompulsionQuestEnemyHooves.Identifier] = 1f,
            [CompulsionQuestEnemyAlienHeads.Identifier] = 1f,
            [CompulsionQuestHeresy.Identifier] = 1f,
            [CompulsionQuestScrapStack.Identifier] = 1f,
            [CompulsionQuestLunarInvasion.Identifier] = 1f,
            [CompulsionQuestVoidInvasion.Identifier] = 1f,
        };

        internal static void Apply()
        {
            // The as-cast yields null if the field holds anything other than a RegisteredQuest
            // array, which is handled below.
            var registered = AccessTools.Field(typeof(QuestCatalog), "_registeredQuests").GetValue(null)
                as QuestCatalog.RegisteredQuest[];
            if (registered == null)
            {
                HallowedTweaksPlugin.Log.LogWarning("Compulsion: quest catalog not found");
                return;
            }

            for (var i = 0; i < registered.Length; i++)
            {
                if (NewWeights.TryGetValue(registered[i].identifier, out var weight))
                {
                    // Assigning through the array index updates the stored element in place even
                    // if RegisteredQuest is a struct.
                    registered[i].questWeight = weight;
                }
            }
        }
    }
}
