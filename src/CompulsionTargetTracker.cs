using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Quests.CompulsionQuests;

namespace HallowedTweaks
{
    // What a kill challenge has actually spawned, since by the time the shrine is used
    // there's nothing left attached to the quest to ask
    [HarmonyPatch]
    public static class CompulsionTargetTracker
    {
        /// <summary>
        /// Keyed by quest instance. Several spawns for one quest go into the same list.
        /// </summary>
        private static readonly Dictionary<CompulsionQuestKillSuperTarget, List<CharacterMaster>> spawned
            = new Dictionary<CompulsionQuestKillSuperTarget, List<CharacterMaster>>();

        [HarmonyPostfix, HarmonyPatch(typeof(CompulsionQuestKillSuperTarget), "OnSpawned")]
        private static void Remember(CompulsionQuestKillSuperTarget __instance, SpawnCard.SpawnResult result)
        {
            // Failed spawns, and spawns without a master, are not remembered.
            if (!result.success || !result.spawnedInstance) return;

            var master = result.spawnedInstance.GetComponent<CharacterMaster>();
            if (!master) return;

            if (!spawned.TryGetValue(__instance, out var list))
            {
                list = new List<CharacterMaster>();
                spawned[__instance] = list;
            }
            list.Add(master);
        }

        // The quest ending one way or another means nothing's left to take
        [HarmonyPostfix, HarmonyPatch(typeof(CompulsionQuestKillSuperTarget), "OnExit")]
        private static void Forget(CompulsionQuestKillSuperTarget __instance)
        {
            // Without this, quests that ended normally would stay in the dictionary.
            spawned.Remove(__instance);
        }

        internal static List<CharacterMaster> TakeTargets(CompulsionQuestKillSuperTarget quest)
        {
            if (!spawned.TryGetValue(quest, out var list)) return null;

            // Removed so the targets are handed out once. A second call returns null.
            spawned.Remove(quest);
            return list;
        }
    }
}
