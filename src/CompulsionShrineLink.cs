/*
 * Lives on a shrine and follows one quest tracker at a time. The server-side FixedUpdate gives the
 * quest StartTimeout seconds to become active, then after IconDelay places a copy of the Shrine of
 * Blood symbol, hides the shrine's own symbol and makes the shrine purchasable again. A purchase
 * then reaches CancelChallenge through the shrine patch. CancelChallenge ends the quest, halts any
 * meteor storm, destroys kill targets and curses every player's body. Finish and RemoveIcon
 * restore the shrine and stop tracking.
 */
using System;
using HarmonyLib;
using RoR2;
using RoR2.Quests;
using RoR2.Quests.CompulsionQuests;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace HallowedTweaks
{
    // Attached to a shrine while it has a challenge out. After a short delay it shows the
    // Shrine of Blood symbol in place of the shrine's own, and takes the challenge - and
    // its target - back on request.
    public class CompulsionShrineLink : MonoBehaviour
    {
        /// <summary>
        /// Seconds counted from Begin, not from when the quest became active.
        /// </summary>
        private const float IconDelay = 2f;
        private const float IconHeightOffset = -1.5f;
        private const float StartTimeout = 5f;
        /// <summary>
        /// Stacks of PermanentCurse given to each player body on cancel.
        /// </summary>
        private const int CancelCurseStacks = 50;

        /// <summary>
        /// Loaded at most once per process; triedLoadingIcon stops retries even after a failed
        /// load.
        /// </summary>
        private static GameObject iconPrefab;
        private static Vector3 iconLocalPosition;
        private static bool triedLoadingIcon;

        private CompulsionQuestTracker tracker;
        private GameObject icon;
        private GameObject shrineSymbol;
        /// <summary>
        /// Remembered so RemoveIcon can put the shrine's symbol back exactly as it was.
        /// </summary>
        private bool shrineSymbolWasActive;
        private float timer;
        private bool started;

        /// <summary>
        /// Resets timing and clears any icon left from a previous challenge on this shrine.
        /// </summary>
        internal void Begin(CompulsionQuestTracker questTracker)
        {
            tracker = questTracker;
            timer = 0f;
            started = false;
            RemoveIcon();
        }

        internal bool IsChallengeActive
        {
            get
            {
                // False without a tracker, a runner or an active quest; otherwise the over check
                // decides.
                if (!tracker || !tracker.questRunner || !tracker.questRunner.hasActiveQuest) return false;
                return !CompulsionChallengeChanges.IsQuestOver(tracker.questRunner.quest);
            }
        }

        private void FixedUpdate()
        {
            // Runs only on the server and goes idle once Finish clears the tracker.
            if (!NetworkServer.active || !tracker) return;

            timer += Time.fixedDeltaTime;
            var active = IsChallengeActive;

            if (!started)
            {
                // If the quest never becomes active within 5 seconds of Begin, the link gives up.
                if (active) started = true;
                else if (timer > StartTimeout) Finish();
                return;
            }

            if (!active)
            {
                // Ended some other way
                Finish();
                return;
            }

            if (!icon && timer >= IconDelay)
            {
                SpawnIcon();
                // Let the shrine be used again to cancel
                GetComponent<PurchaseInteraction>()?.SetAvailable(true);
            }

            // Keep the shrine's own symbol hidden while the icon shows
            if (icon && shrineSymbol && shrineSymbol.activeSelf) shrineSymbol.SetActive(false);
        }

        internal void CancelChallenge()
        {
            // Non-compulsion quests and a missing tracker just end the link.
            var quest = tracker ? tracker.questRunner.quest as BaseCompulsionQuest : null;
            if (quest == null)
            {
                Finish();
                return;
            }

            // The target is remembered when it's spawned, because by the time the shrine
            // is used there's nothing left attached to the quest to ask.
            var targets = quest is CompulsionQuestKillSuperTarget kill ? CompulsionTargetTracker.TakeTargets(kill) : null;

            // Read through reflection from the quest's private field, and like the targets it is
            // taken before EndQuest is called.
            var storm = quest is CompulsionQuestMeteorShower
                ? Traverse.Create(quest).Field("_meteorStormControllerInstance").GetValue<MeteorStormController>()
                : null;

            CompulsionChallengeChanges.EndQuest(quest, false);

            // Stop the storm from dropping any further waves
            if (storm)
            {
                // With 3 waves performed, waveCount becomes 3.
                storm.waveCount = storm.performedWaves;
            }

            if (targets != null)
            {
                // The body is destroyed first, then the master object across the network.
                foreach (var master in targets)
                {
                    if (!master) continue;
                    master.DestroyBody();
                    NetworkServer.Destroy(master.gameObject);
                }
            }

            // Covers every player master, not just quest participants; players without a living
            // body get no curse.
            foreach (var player in PlayerCharacterMasterController.instances)
            {
                var body = player.master ? player.master.GetBody() : null;
                if (body) body.AddUnmanagedBuff(RoR2Content.Buffs.PermanentCurse, CancelCurseStacks);
            }

            Finish();
        }

        private void Finish()
        {
            tracker = null;
            started = false;
            RemoveIcon();

            var shrine = GetComponent<ShrineCompulsionBehaviour>();
            // Disables purchase again only once all purchases are used; otherwise the shrine's
            // availability is left as it is.
            if (shrine && shrine.purchaseCount >= shrine.maxPurchaseCount)
            {
                GetComponent<PurchaseInteraction>()?.SetAvailable(false);
            }
        }

        private void SpawnIcon()
        {
            LoadIcon();
            if (!iconPrefab) return;

            // Offsets the symbol from this shrine's root by the same local offset it has in the
            // Shrine of Blood prefab, then lowers it by 1.5 units.
            var position = transform.TransformPoint(iconLocalPosition) + Vector3.up * IconHeightOffset;
            icon = Instantiate(iconPrefab, position, Quaternion.identity);
            // Activated explicitly in case the cloned object is stored inactive.
            icon.SetActive(true);

            shrineSymbol = FindShrineSymbol();
            if (shrineSymbol)
            {
                shrineSymbolWasActive = shrineSymbol.activeSelf;
                shrineSymbol.SetActive(false);
            }
        }

        private void RemoveIcon()
        {
            if (icon) Destroy(icon);
            icon = null;

            if (shrineSymbol) shrineSymbol.SetActive(shrineSymbolWasActive);
            shrineSymbol = null;
        }

        private void OnDestroy()
        {
            RemoveIcon();
        }

        /// <summary>
        /// Returns the first descendant, inactive ones included, whose name contains "symbol" in
        /// any case, skipping the root; null if none.
        /// </summary>
        private GameObject FindShrineSymbol()
        {
            foreach (var transform in GetComponentsInChildren<Transform>(true))
            {
                if (transform != this.transform && transform.name.ToLower().Contains("symbol"))
                {
                    return transform.gameObject;
                }
            }
            return null;
        }

        private static void LoadIcon()
        {
            if (triedLoadingIcon) return;
            triedLoadingIcon = true;

            var prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ShrineBlood/ShrineBlood.prefab").WaitForCompletion();
            var blood = prefab ? prefab.GetComponent<ShrineBloodBehavior>() : null;
            if (!blood || !blood.symbolTransform)
            {
                HallowedTweaksPlugin.Log.LogWarning("Compulsion: couldn't find the Shrine of Blood symbol");
                return;
            }

            iconPrefab = blood.symbolTransform.gameObject;
            // Stores the symbol's position in the Blood prefab root's local space for reuse in
            // SpawnIcon.
            iconLocalPosition = prefab.transform.InverseTransformPoint(blood.symbolTransform.position);
        }
    }
}
