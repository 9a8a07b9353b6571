/*
 * Appends quests to the quest catalog through reflection on its private array and lookup
 * dictionaries. Each new quest takes the next index after the current entries and is entered in
 * both dictionaries. An identifier already present is skipped, so repeat calls add nothing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Quests;
using RoR2.Quests.CompulsionQuests;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HallowedTweaks
{
    internal static class CustomCompulsionQuests
    {
        internal static void RegisterAll()
        {
            // Every quest is added at weight 1; CompulsionQuestWeights.Apply can overwrite these
            // afterwards.
            Register(CompulsionQuestArtifact.Identifier, typeof(CompulsionQuestArtifact), 1f, CompulsionQuestArtifact.CanStart);
            Register(CompulsionQuestEnemyHooves.Identifier, typeof(CompulsionQuestEnemyHooves), 1f, CompulsionQuestEnemyHooves.CanStart);
            Register(CompulsionQuestEnemyAlienHeads.Identifier, typeof(CompulsionQuestEnemyAlienHeads), 1f, CompulsionQuestEnemyAlienHeads.CanStart);
            Register(CompulsionQuestHeresy.Identifier, typeof(CompulsionQuestHeresy), 1f, CompulsionQuestHeresy.CanStart);
            Register(CompulsionQuestScrapStack.Identifier, typeof(CompulsionQuestScrapStack), 1f, CompulsionQuestScrapStack.CanStart);
            Register(CompulsionQuestLunarInvasion.Identifier, typeof(CompulsionQuestLunarInvasion), 1f, CompulsionQuestLunarInvasion.CanStart);
            Register(CompulsionQuestVoidInvasion.Identifier, typeof(CompulsionQuestVoidInvasion), 1f, CompulsionQuestVoidInvasion.CanStart);
        }

        private static void Register(string identifier, Type questType, float weight, QuestCatalog.CanStartQuestDelegate canStart)
        {
            var field = AccessTools.Field(typeof(QuestCatalog), "_registeredQuests");
            var registered = (QuestCatalog.RegisteredQuest[])field.GetValue(null);
            var identifierToIndex = (Dictionary<string, QuestIndex>)AccessTools.Field(typeof(QuestCatalog), "_identifierToQuestIndex").GetValue(null);
            var typeToIndex = (Dictionary<Type, QuestIndex>)AccessTools.Field(typeof(QuestCatalog), "_typeToQuestIndex").GetValue(null);

            // A duplicate identifier leaves every catalog structure unchanged.
            if (identifierToIndex.ContainsKey(identifier)) return;

            // The new index equals the old length; with 40 entries the quest gets index 40 and the
            // array grows to 41.
            var index = (QuestIndex)registered.Length;
            Array.Resize(ref registered, registered.Length + 1);

            registered[(int)index] = new QuestCatalog.RegisteredQuest
            {
                questIndex = index,
                identifier = identifier,
                questType = questType,
                canStartQuest = canStart,
                questWeight = weight
            };

            // Array.Resize builds a new array, so it must be written back or the catalog would
            // keep the old one.
            field.SetValue(null, registered);
            identifierToIndex[identifier] = index;
            // Registering the same type under a second identifier would point this map at the
            // later index.
            typeToIndex[questType] = index;
        }
    }
}
