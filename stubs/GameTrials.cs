// Stand-in for the game's trials: the trial controller and its states, the trial timer, gongs, the reward pillar, the Hallowed Cauldron, spawn points and safekeeping.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public class TrialController : MonoBehaviour
    {
        public enum TrialControllerState { Idle, TrialInProgress, Granted, Failed, Completed }
        TrialControllerState state;

        public TrialControllerState trialControllerState
        {
            get => state;
            set => state = value;
        }

        void Awake() { }
    }

    public class DLC4ProgressionController : MonoBehaviour
    {
        public static DLC4ProgressionController instance { get; private set; }
        public DLC4TrialSelector trialSelector;
        void Awake() => instance = this;
    }

    public class DLC4TrialSelector : MonoBehaviour
    {
        float remainingTrialTime;
        public float GetRemainingTrialTimeServer() => remainingTrialTime;
        public void SetRemainingTrialTimeServer(float newTime) => remainingTrialTime = Math.Max(0f, newTime);
    }

    // A gong can be struck to start a trial while trial time remains.
    public class TrialGongInteraction : MonoBehaviour
    {
        public bool available;
        public void UpdateAvailability()
        {
            var selector = DLC4ProgressionController.instance ? DLC4ProgressionController.instance.trialSelector : null;
            available = selector && selector.GetRemainingTrialTimeServer() > 0f;
        }
    }

    public class CreateItemPotentialFromPickedUpItems : MonoBehaviour
    {
        public GameObject pickupPrefab;
        public Transform pickupSpawnPoint;
        public Vector3 GetVelocity() => Vector3.up * 20f + transform.forward * 5f;
        bool PreparePickupSpawns() => true;
    }

    public class DrainItemsAndDropMultiChoicePotentialController : MonoBehaviour
    {
        public GameObject potentialPrefab;
        void Awake() { }
    }

    public class InventorySafekeepController : MonoBehaviour
    {
        class SafekeptInventory
        {
            public CharacterMaster characterMaster;
            public Inventory originalInventoryStorage;
        }
        readonly List<SafekeptInventory> _safekeptInventoryList = new List<SafekeptInventory>();
    }

    public enum ItemStorageType { Encounter, Chest }

    public class ItemSpawnPoint : MonoBehaviour
    {
        public ItemStorageType storageType;
        public bool useExplicitItemDef;
        public AsyncOperationHandle<ItemDef> explicitItemDef;
        public PickupDropTable dropTable;

        void SpawnItem() { }
    }

    public class PickupSpawner : MonoBehaviour
    {
        public PickupDropTable pickupDropTable;
        void Start() { }
    }

    public class CreatePickupsFromDropTable : MonoBehaviour
    {
        public PickupDropTable sourceDropTable;
        public Transform pickupSpawnPoint;
        void SpawnDroplet(Vector3 velocity) { }
    }
}

namespace EntityStates.NkuhanaChest
{
    public class OpenPageReward : BaseState
    {
        public override void OnEnter() => base.OnEnter();
    }
    public class OpenBookReward : BaseState { }
    public class OpenItemReward : BaseState { }
}

namespace EntityStates.HallowedCauldron
{
    public class DrainingItems : BaseState
    {
        int itemsTaken;
        void TakeItemServer() { itemsTaken++; }
    }
}
