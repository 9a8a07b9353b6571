/*
 * Shared setup for the game tests. The static constructor loads the plug-in and the application
 * once, NewRun gives each test a fresh scene with a run, and AddMaster spawns players and
 * monsters. Every test class joins the "Game" collection.
 */
using System.Linq;
using HallowedTweaks;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HallowedTweaks.Tests
{
    [CollectionDefinition("Game")]
    public class GameCollection { }

    // Loads the plug-in once, as example/ does, and sets up a fresh scene with a run for a test.
    public static class Scene
    {
        static Scene()
        {
            var manager = new GameObject("BepInEx_Manager");
            // Kept across scene loads, so the plug-in outlives every NewRun.
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent<HallowedTweaksPlugin>();
            new GameObject("Application").AddComponent<RoR2Application>();
            Engine.Step();
        }

        // A new scene with a run, its director and stage; the stage starts on the first step.
        public static Run NewRun(bool eclipse = false)
        {
            Engine.LoadScene();
            var run = new GameObject("Run");
            var instance = eclipse ? run.AddComponent<EclipseRun>() : run.AddComponent<Run>();
            new GameObject("Director").AddComponent<DirectorCore>();
            new GameObject("Stage").AddComponent<Stage>();
            Engine.Step();
            return instance;
        }

        public static CharacterMaster AddPlayer(string body = "CommandoBody") =>
            AddMaster(body, TeamIndex.Player, Vector3.zero, player: true);

        public static CharacterMaster AddMaster(string body, TeamIndex team, Vector3 position, bool player = false)
        {
            // The GameObject name swaps Body for Master, e.g. "BeetleBody" gives "BeetleMaster".
            var go = new GameObject(body.Replace("Body", "Master"));
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            if (player) go.AddComponent<PlayerCharacterMasterController>();
            master.teamIndex = team;
            master.bodyPrefab = BodyCatalog.FindBodyPrefab(body);
            // Team and body prefab are set before SpawnBody so the body spawns with them.
            master.SpawnBody(position, Quaternion.identity);
            return master;
        }

        /// <summary>
        /// Resolves an item by catalog name.
        /// </summary>
        public static ItemDef Item(string name) => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name));
    }
}
