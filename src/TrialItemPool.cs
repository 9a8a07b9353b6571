/*
 * Swaps the drop tables used by trial pickups so their items roll from one shared table instead of
 * being fixed. TrialController's Awake records the current trial. A prefix on PickupSpawner.Start
 * swaps tables whose name contains RentalsExplicit. A prefix on ItemSpawnPoint.SpawnItem clears
 * the explicit item on encounter spawn points, except for key items and the listed start points in
 * the sad1 scene.
 */
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace HallowedTweaks
{
    //Makes the trials' item pickups random while the trial is active by supplying their drop tables
    //a large list of random items

    [HarmonyPatch]
    public static class TrialItemPool
    {

        /// <summary>
        /// Created once on first access through ChestTable, and also used by TrialRewards for its
        /// fallback rolls.
        /// </summary>
        static BasicPickupDropTable chestTable;
        /// <summary>
        /// Holds the last TrialController that woke. Unity's null check fails once it is destroyed,
        /// which turns RandomizeSpawnPoint off outside trial scenes.
        /// </summary>
        static TrialController currentTrial;

        const string MoneyTrialScene = "sad1";

        static readonly Vector3[] MoneyTrialStartPoints = new Vector3[]
        {
            new Vector3(256.94f, 51.44f, 156.43f),
            new Vector3(220.79f, 45.65f, 151.03f),
            new Vector3(215.44f, 45.31f, 146.06f),
            new Vector3(210.4f, 45.31f, 141.03f),
            new Vector3(-173.01f, 70.22f, 217.93f),
            new Vector3(-166.17f, 60.83f, 182.32f),
            new Vector3(-160.72f, 60.83f, 176.84f),
            new Vector3(-156.03f, 60.83f, 171.9f),
            new Vector3(234.89f, 71.27f, -246.49f),
            new Vector3(221.83f, 60.25f, -198.67f),
            new Vector3(216.63f, 60.25f, -193.35f),
            new Vector3(211.6f, 60.25f, -187.79f),
        };

        internal static BasicPickupDropTable ChestTable
        {
            get
            {
                if (!chestTable)
                {
                    chestTable = ScriptableObject.CreateInstance<BasicPickupDropTable>();
                    chestTable.name = "dtHallowedTweaksTrialItems";
                    // Keeps the runtime-created table from being removed by an unused-asset
                    // unload.
                    chestTable.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                return chestTable;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TrialController), "Awake")]
        static void OnTrialSceneLoaded(TrialController __instance)
        {
            currentTrial = __instance;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PickupSpawner), "Start")]
        static void RandomizeSpawner(PickupSpawner __instance)
        {
            PickupDropTable table = __instance.pickupDropTable;
            // Matching is by substring of the table's name; spawners without a table are left
            // alone.
            if (table && table.name.Contains("RentalsExplicit"))
            {
                __instance.pickupDropTable = ChestTable;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemSpawnPoint), "SpawnItem")]
        static void RandomizeSpawnPoint(ItemSpawnPoint __instance)
        {
            if (!currentTrial || __instance.storageType != ItemStorageType.Encounter)
            {
                return;
            }

            if (IsMoneyTrialStartPoint(__instance.transform.position))
            {
                return;
            }
            // WaitForCompletion loads the explicit item def synchronously so its index can be
            // checked before the spawn runs.
            ItemDef definition = __instance.useExplicitItemDef ? __instance.explicitItemDef.WaitForCompletion() : null;
            if (definition)
            {
                if (TrialRewards.IsKey(definition.itemIndex))
                {
                    return;
                }
            }

            // With the explicit item turned off, the spawn point rolls from the shared table
            // instead.
            __instance.useExplicitItemDef = false;
            __instance.dropTable = ChestTable;
        }

        static bool IsMoneyTrialStartPoint(Vector3 position)
        {
            if (!SceneInfo.instance || !SceneInfo.instance.sceneDef || SceneInfo.instance.sceneDef.cachedName != MoneyTrialScene)
            {
                return false;
            }

            foreach (Vector3 start in MoneyTrialStartPoints)
            {
                // A squared distance under 1 means within one unit. A point 0.6 units off along x
                // gives 0.36 and matches; one 1.2 units off gives 1.44 and does not.
                if ((position - start).sqrMagnitude < 1f)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
