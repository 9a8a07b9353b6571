/*
 * Turns a Providence kill into a run-wide event flag. A Harmony postfix on karma triggers marks
 * Mithrix as enraged and pushes karma up, or, when any player carries the beads, marks a betrayal
 * instead; either way two delayed chat lines follow. The enraged flag is read back through
 * HallowedTweaksPlugin.IsMithrixEnraged to make Phase 1 hand over straight to Phase 3. EMMusic
 * keeps static state across stages: FightMusicActive drives a track-pick hook that swaps in a
 * custom Wwise track, and every stage start clears it and stops the music object. A separate
 * postfix replaces a null deployables list before callers receive it.
 */
using EntityStates;
using EntityStates.Missions.BrotherEncounter;
using HarmonyLib;
using HG;
using RoR2;
using RoR2.Karma;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using static R2API.SoundAPI.Music;

namespace HallowedTweaks.Mithrix.EnragedMithrix
{
	//Killing Providence enrages Mithrix and forces karma to max, unless a player holds the beads
	[HarmonyPatch(typeof(BaseKarmaTrigger), "MarkAsCompleted")]
	public static class EnrageOnProvidenceKillPatch
	{
		/// <summary>
		/// Seconds per wait in SendMessages: the first line appears after two waits (4 s) and the
		/// second after a third wait (6 s after the trigger is marked).
		/// </summary>
		private const float MessageDelay = 2f;

		/// <summary>
		/// Runs after every karma trigger is marked completed, but only the KillProv trigger in a
		/// live run goes on. The beads check comes first, so holding them sets only the betrayal
		/// flag and leaves karma untouched.
		/// </summary>
		private static void Postfix(BaseKarmaTrigger __instance)
		{
			if (!(__instance is KillProv) || !Run.instance)
			{
				return;
			}
			if (AnyPlayerHoldsBeads())
			{
				Run.instance.SetEventFlag(HallowedTweaksPlugin.BetrayalFlag);
				HallowedTweaksPlugin.Log.LogInfo("Providence killed while holding Beads of Fealty: Mithrix is betrayed, not enraged");
				HallowedTweaksPlugin.Instance.StartCoroutine(SendMessages("The beads shiver", "The deed is done"));
				return;
			}
			Run.instance.SetEventFlag(HallowedTweaksPlugin.EnragedFlag);
			HallowedTweaksPlugin.Log.LogInfo("Providence killed: Mithrix is now enraged");
			// Karma is changed only when a karma manager exists; the enraged flag is set either
			// way.
			if (KarmaManager.instance)
			{
				KarmaManager.instance.ModifyKarma(KarmaManager.maxKarma);
			}
			HallowedTweaksPlugin.Instance.StartCoroutine(SendMessages("The Moon blazes", "The God awaits"));
		}

		/// <summary>
		/// Checks each player master's inventory and stops at the first with at least one
		/// LunarTrinket. Players without a master or inventory are skipped, and no players gives
		/// false.
		/// </summary>
		private static bool AnyPlayerHoldsBeads()
		{
			foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
			{
				Inventory inventory = player.master ? player.master.inventory : null;
				if (inventory && inventory.GetItemCountEffective(RoR2Content.Items.LunarTrinket) > 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Runs as a coroutine on the plugin instance, so it goes on after the patched call returns
		/// and its waits never block the game thread.
		/// </summary>
		private static IEnumerator SendMessages(string first, string second)
		{
			yield return new WaitForSeconds(MessageDelay);
			yield return new WaitForSeconds(MessageDelay);
			Broadcast(first);
			yield return new WaitForSeconds(MessageDelay);
			Broadcast(second);
		}

		private static void Broadcast(string text)
		{
			// The text is wrapped in size and lunar-objective style tags and sent as the base
			// token of a broadcast to all players.
			Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<size=120%><style=cLunarObjective>" + text + "</style></size>" });
		}
	}

	//Makes sure the deployables list exists before it is handed out
	[HarmonyPatch(typeof(CharacterMaster), "GetDeployables")]
	public static class GetDeployablesNullFix
	{
		/// <summary>
		/// After the original getter runs, a null backing field is replaced by an empty list that
		/// is both stored on the master and returned, so later calls reuse that list. A non-null
		/// field leaves the result as it was.
		/// </summary>
		private static void Postfix(ref List<DeployableInfo> ___deployablesList, ref ReadOnlyList<DeployableInfo> __result)
		{
			if (___deployablesList == null)
			{
				___deployablesList = new List<DeployableInfo>();
				__result = ___deployablesList;
			}
		}
	}

	//Custom fight music for the enraged fight, played on the mod's own object
	internal static class EMMusic
	{
		/// <summary>
		/// Wwise group and state identifiers, used in pairs: the song group with the enraged state,
		/// and the music system group with the bossfight state.
		/// </summary>
		private const uint SongGroupId = 3337073203U;
		private const uint EnragedStateId = 2216057960U;
		private const uint MusicSystemGroupId = 792781730U;
		private const uint BossfightStateId = 580146960U;

		/// <summary>
		/// Read by PickTrack on every track pick, and cleared at every stage start.
		/// </summary>
		internal static bool FightMusicActive;
		private static CustomMusicTrackDef enragedTrack;
		/// <summary>
		/// Once set, the override is not logged again for the rest of the process.
		/// </summary>
		private static bool loggedOverride;
		/// <summary>
		/// True only after Play_HTMusic returned a valid playing id, which makes later
		/// StartOrResumeHTMusic calls unpause instead of replaying.
		/// </summary>
		private static bool htMusicStarted;
		private static GameObject musicObject;

		internal static GameObject MusicObject
		{
			get
			{
				// Created on first use, and again if Unity has destroyed it. DontDestroyOnLoad
				// keeps it across scene loads, and AkGameObj lets Wwise events target it.
				if (!musicObject)
				{
					musicObject = new GameObject("HallowedTweaks_Music");
					Object.DontDestroyOnLoad(musicObject);
					musicObject.AddComponent<AkGameObj>();
				}
				return musicObject;
			}
		}

		/// <summary>
		/// Builds the bank description from an HTMusic folder next to the plugin file, with no
		/// scene-specific tracks, then hooks track picking and stage starts.
		/// </summary>
		internal static void Register(BepInEx.BaseUnityPlugin plugin)
		{
			CustomMusicData data = new CustomMusicData
			{
				BanksFolderPath = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "HTMusic"),
				BepInPlugin = plugin.Info.Metadata,
				InitBankName = "HTMusic_Init",
				PlayMusicSystemEventName = "Play_HTMusic",
				SoundBankName = "HallowedTweaksMusic",
				SceneDefToTracks = new Dictionary<SceneDef, IEnumerable<MainAndBossTracks>>(),
			};

			enragedTrack = ScriptableObject.CreateInstance<CustomMusicTrackDef>();
			enragedTrack.cachedName = "HallowedTweaks_EnragedMithrix";
			enragedTrack.SoundBankName = data.SoundBankName;
			enragedTrack.CustomStates = new List<CustomMusicTrackDef.CustomState>
			{
				//The track's own song...
				new CustomMusicTrackDef.CustomState { GroupId = SongGroupId, StateId = EnragedStateId },
				//...and the music system's bossfight state
				new CustomMusicTrackDef.CustomState { GroupId = MusicSystemGroupId, StateId = BossfightStateId },
			};
			bool registered = R2API.SoundAPI.Music.Add(data);
			HallowedTweaksPlugin.Log.LogInfo("Music: custom music data added = " + registered);

			MusicController.pickTrackHook += PickTrack;
			// Every new stage turns the override off and stops any HT music still playing, so
			// neither carries into the next stage.
			Stage.onStageStartGlobal += _ => { FightMusicActive = false; StopHTMusic(); };
		}

		//While the fight music is active, whatever track was picked is replaced by the enraged track
		private static void PickTrack(MusicController musicController, ref MusicTrackDef newTrack)
		{
			// Before Register has created the track, or while the fight music is off, the picked
			// track stays as chosen.
			if (!FightMusicActive || !enragedTrack)
			{
				return;
			}
			if (!loggedOverride)
			{
				HallowedTweaksPlugin.Log.LogInfo("Music: overriding " + (newTrack ? newTrack.cachedName : "nothing") + " with enraged track");
				loggedOverride = true;
			}
			newTrack = enragedTrack;
		}

		/// <summary>
		/// The first call stops Play_HTMusic on the vanilla object, sets both Wwise states, then
		/// posts the event on the separate music object. A failed post leaves htMusicStarted false,
		/// so the next call tries again; once started, later calls only post Unpause_HTMusic.
		/// </summary>
		internal static void StartOrResumeHTMusic(GameObject vanillaObject)
		{
			if (!htMusicStarted)
			{
				AkSoundEngine.ExecuteActionOnEvent("Play_HTMusic", AkActionOnEventType.AkActionOnEventType_Stop, vanillaObject);
				AkSoundEngine.SetState(MusicSystemGroupId, BossfightStateId);
				AkSoundEngine.SetState(SongGroupId, EnragedStateId);
				uint id = AkSoundEngine.PostEvent("Play_HTMusic", MusicObject);
				htMusicStarted = id != AkSoundEngine.AK_INVALID_PLAYING_ID;
				HallowedTweaksPlugin.Log.LogInfo("Music: started HT music on its own object, playing id " + id);
			}
			else
			{
				AkSoundEngine.PostEvent("Unpause_HTMusic", MusicObject);
			}
		}

		/// <summary>
		/// Resetting the flag even when the object is gone makes the next start replay from the
		/// beginning rather than unpause.
		/// </summary>
		internal static void StopHTMusic()
		{
			if (musicObject)
			{
				AkSoundEngine.StopAll(musicObject);
			}
			htMusicStarted = false;
		}
	}

	//When Mithrix is enraged, Phase 1 goes straight to Phase 3
	[HarmonyPatch(typeof(Phase1), "nextState", MethodType.Getter)]
	public static class EMSkipPhase2
	{
		/// <summary>
		/// While the run is enraged, each read of the getter returns a fresh Phase3; otherwise
		/// Phase 1's own next state stands.
		/// </summary>
		private static void Postfix(ref EntityState __result)
		{
			if (HallowedTweaksPlugin.IsMithrixEnraged())
			{
				__result = new Phase3();
			}
		}
	}
}
