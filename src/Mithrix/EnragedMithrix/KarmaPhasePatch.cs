using RoR2;

namespace HallowedTweaks.Mithrix.EnragedMithrix
{
	//Karma spires can be killed only in phase 4, where the encounter clears them
	public static class KarmaPhasePatch
	{
		// False outside the fight, where there is no PhaseCounter.
		public static bool SpiresKillable => PhaseCounter.instance && PhaseCounter.instance.phase == 4;
	}
}
