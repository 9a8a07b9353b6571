/*
 * Overrides a master's primary, secondary or utility skill with the Heretic's Squawk, keyed on
 * hidden non-stacking marker buffs. Apply records the master's slot buff and adds it to the
 * current body. A body-start hook, installed on the first Apply, re-adds it to later bodies of
 * that master until stage completion or run destruction clears the map. Two postfixes set the
 * contextual override when the buff's first stack arrives and unset it when the last stack goes,
 * so the override lasts exactly as long as the buff. RegisterBuffs must run at plugin load so the
 * buff defs exist before Apply uses them.
 */
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace HallowedTweaks {

    [HarmonyPatch]
    public static class HeresySquawk {

        // Hidden marker buff for each lunar replacement slot; while a body has one,
        // the matching skill slot is overridden with the Squawk skill.
        internal static BuffDef PrimaryBuff, SecondaryBuff, UtilityBuff;
        private static SkillDef squawkSkill;
        private static bool hooked;
        /// <summary>
        /// A shared source object lets UnsetSkillOverride remove only the overrides set here.
        /// </summary>
        private static readonly object OverrideSource = new object();
        /// <summary>
        /// Keyed by master because bodies are recreated on respawn; each master keeps one slot
        /// buff, and a later Apply replaces the stored entry.
        /// </summary>
        private static readonly Dictionary<CharacterMaster, BuffDef> squawked = new Dictionary<CharacterMaster, BuffDef>();

        internal static void RegisterBuffs()
        {
            PrimaryBuff = MakeBuff("HallowedTweaksSquawkPrimary");
            SecondaryBuff = MakeBuff("HallowedTweaksSquawkSecondary");
            UtilityBuff = MakeBuff("HallowedTweaksSquawkUtility");
        }

        private static BuffDef MakeBuff(string name)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.isHidden = true;
            buff.canStack = false;
            R2API.ContentAddition.AddBuffDef(buff);
            return buff;
        }

        /// <summary>
        /// Maps the three lunar replacement items to their slot buffs; any other item gives null,
        /// which Apply ignores.
        /// </summary>
        internal static BuffDef BuffForItem(ItemDef item)
        {
            if (item == RoR2Content.Items.LunarPrimaryReplacement) return PrimaryBuff;
            if (item == RoR2Content.Items.LunarSecondaryReplacement) return SecondaryBuff;
            if (item == RoR2Content.Items.LunarUtilityReplacement) return UtilityBuff;
            return null;
        }

        internal static void Apply(CharacterMaster master, BuffDef slotBuff)
        {
            if (!NetworkServer.active || !master || !slotBuff) return;
            HookStatics();
            squawked[master] = slotBuff;
            var body = master.GetBody();
            if (body && !body.HasBuff(slotBuff)) body.AddBuff(slotBuff);
        }

        private static void HookStatics()
        {
            // The static events are subscribed once per process and stay subscribed; only the map
            // is cleared per stage and per run.
            if (hooked) return;
            hooked = true;
            CharacterBody.onBodyStartGlobal += body =>
            {
                if (NetworkServer.active && body.master && squawked.TryGetValue(body.master, out var buff))
                    body.AddBuff(buff);
            };
            Stage.onServerStageComplete += _ => squawked.Clear();
            Run.onRunDestroyGlobal += _ => squawked.Clear();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(CharacterBody), "OnBuffFirstStackGained")]
        private static void OnGained(CharacterBody __instance, BuffDef buffDef)
        {
            // Runs for every buff; SlotFor returns null for buffs other than the three markers, so
            // those are no-ops.
            var slot = SlotFor(__instance, buffDef);
            var squawk = Squawk();
            if (slot && squawk) slot.SetSkillOverride(OverrideSource, squawk, GenericSkill.SkillOverridePriority.Contextual);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(CharacterBody), "OnBuffFinalStackLost")]
        private static void OnLost(CharacterBody __instance, BuffDef buffDef)
        {
            var slot = SlotFor(__instance, buffDef);
            var squawk = Squawk();
            if (slot && squawk) slot.UnsetSkillOverride(OverrideSource, squawk, GenericSkill.SkillOverridePriority.Contextual);
        }

        private static GenericSkill SlotFor(CharacterBody body, BuffDef buff)
        {
            var skills = body.skillLocator;
            if (!skills || !buff) return null;
            if (buff == PrimaryBuff) return skills.primary;
            if (buff == SecondaryBuff) return skills.secondary;
            if (buff == UtilityBuff) return skills.utility;
            return null;
        }

        // Found on HereticBody by its activation state type rather than by asset.
        private static SkillDef Squawk()
        {
            // A successful lookup is cached; a failed one isn't, so later calls scan again and log
            // the warning again.
            if (squawkSkill) return squawkSkill;
            var hereticPrefab = BodyCatalog.FindBodyPrefab("HereticBody");
            if (hereticPrefab)
            {
                foreach (var generic in hereticPrefab.GetComponents<GenericSkill>())
                {
                    if (!generic.skillFamily) continue;
                    foreach (var variant in generic.skillFamily.variants)
                    {
                        // A variant matches when its activation state type is
                        // EntityStates.Heretic.Weapon.Squawk; the first such variant is returned.
                        if (variant.skillDef && variant.skillDef.activationState.stateType == typeof(EntityStates.Heretic.Weapon.Squawk))
                            return squawkSkill = variant.skillDef;
                    }
                }
            }
            HallowedTweaksPlugin.Log.LogWarning("Squawk skill not found on HereticBody");
            return null;
        }
    }
}
