/*
 * A Harmony prefix on PreEncounter.OnEnter that sets the shared duration on each entry, adding
 * ExtraDelay when Mithrix is enraged. When enraged it also marks the fight music as active.
 */
using EntityStates.Missions.BrotherEncounter;
using EnragedMithrix = HallowedTweaks.Mithrix.EnragedMithrix;
using HarmonyLib;

[HarmonyPatch(typeof(PreEncounter), nameof(PreEncounter.OnEnter))]
public static class EnragedPreEncounterDelay {
    const float ExtraDelay = 0f;

    static void Prefix() {
        var enraged = HallowedTweaks.HallowedTweaksPlugin.IsMithrixEnraged();

        // The value is set on every entry, so a duration set for an enraged fight does not carry
        // over into a later normal one.
        PreEncounter.duration = enraged
            ? HallowedTweaks.HallowedTweaksPlugin.VanillaPreEncounterDuration + ExtraDelay
            : HallowedTweaks.HallowedTweaksPlugin.VanillaPreEncounterDuration;

        if (enraged) {
            EnragedMithrix.EMMusic.FightMusicActive = true;
        }
    }
}
