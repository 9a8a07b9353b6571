using EntityStates;
using EntityStates.BrotherMonster;
using HarmonyLib;
using RoR2;

namespace HallowedTweaks.Mithrix.EnragedMithrix
{
	//Mithrix's throne spawn in the enraged fight: the vanilla spawn, with the enraged music
	public class EnragedThroneSpawnState : ThroneSpawnState
	{
		public override void OnEnter()
		{
			base.OnEnter();
			EMMusic.StartOrResumeHTMusic(MusicController.instance ? MusicController.instance.gameObject : null);
		}
	}

	//While Mithrix is enraged, his vanilla throne spawn is swapped for the enraged one
	[HarmonyPatch(typeof(EntityStateMachine), nameof(EntityStateMachine.SetState))]
	public static class EnragedThroneSpawnPatch
	{
		private static void Prefix(ref EntityState newState)
		{
			// Only the exact vanilla state is swapped, so the enraged state itself passes through.
			if (newState != null && newState.GetType() == typeof(ThroneSpawnState) && HallowedTweaksPlugin.IsMithrixEnraged())
			{
				newState = new EnragedThroneSpawnState();
			}
		}
	}
}
