// Stand-in for the game's trials: the trial controller and its states, the trial timer, gongs, the reward pillar, the Hallowed Cauldron, spawn points and safekeeping.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    // The trial scene's controller; the game sets its state as trials start and end.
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

    // Holds the time left for trials; it never goes below zero.
    public class DLC4TrialSelector : MonoBehaviour
    {
        float remainingTrialTime;
        public float GetRemainingTrialTimeServer() => remainingTrialTime;
        public void SetRemainingTrialTimeServer(float newTime) => remainingTrialTime = Math.Max(0f, newTime);
    }

    // A gong can be struck to start a trial while trial time remains; it checks when it appears and when told.
    public class TrialGongInteraction : MonoBehaviour
    {
        public bool available;
        void Start() => UpdateAvailability();
        public void UpdateAvailability()
        {
            var selector = DLC4ProgressionController.instance ? DLC4ProgressionController.instance.trialSelector : null;
            available = selector && selector.GetRemainingTrialTimeServer() > 0f;
        }
    }

    // The pillar's item reward: a potential offering what players picked up while it stood.
    public class CreateItemPotentialFromPickedUpItems : MonoBehaviour
    {
        public GameObject pickupPrefab;
        public Transform pickupSpawnPoint;
        readonly List<UniquePickup> pickedUp = new List<UniquePickup>();
        PickupPickerController.Option[] options;

        void Awake() => GenericPickupController.onPickupConsumed += OnPickupConsumed;
        void OnDestroy() => GenericPickupController.onPickupConsumed -= OnPickupConsumed;
        void OnPickupConsumed(CharacterBody body, UniquePickup pickup) => pickedUp.Add(pickup);

        public Vector3 GetVelocity() => Vector3.up * 20f + transform.forward * 5f;

        // One option per picked-up item; false when there is nothing to offer.
        bool PreparePickupSpawns()
        {
            options = pickedUp.Select(p => new PickupPickerController.Option { pickup = p, available = true }).ToArray();
            return options.Length > 0;
        }

        public void CreatePotential()
        {
            if (!PreparePickupSpawns()) return;
            var position = pickupSpawnPoint ? pickupSpawnPoint.position : transform.position;
            var info = new GenericPickupController.CreatePickupInfo { pickup = options[0].pickup, pickerOptions = options, maxOptionCount = 1, prefabOverride = pickupPrefab, position = position, rotation = Quaternion.identity };
            PickupDropletController.CreatePickupDroplet(info, position, GetVelocity());
        }
    }

    // The Hallowed Cauldron: a player's interaction lets its state machine drain their items.
    public class DrainItemsAndDropMultiChoicePotentialController : MonoBehaviour, IInteractable
    {
        public GameObject potentialPrefab;
        public int itemsToDrain = 3;
        internal Inventory drained;
        void Awake() { }

        public Interactability GetInteractability(Interactor activator) => drained ? Interactability.Disabled : Interactability.Available;
        public void OnInteractionBegin(Interactor activator)
        {
            drained = activator.GetComponent<CharacterBody>().inventory;
            GetComponent<EntityStateMachine>().SetNextState(new EntityStates.HallowedCauldron.DrainingItems());
        }
    }

    // Keeps players' own inventories in storage, emptying the live ones.
    public class InventorySafekeepController : MonoBehaviour
    {
        class SafekeptInventory
        {
            public CharacterMaster characterMaster;
            public Inventory originalInventoryStorage;
        }
        readonly List<SafekeptInventory> _safekeptInventoryList = new List<SafekeptInventory>();

        public void SafekeepInventory(CharacterMaster master)
        {
            var storage = new GameObject("SafekeptInventory").AddComponent<Inventory>();
            storage.transform.SetParent(transform);
            foreach (var def in ItemCatalog.itemDefs)
            {
                var count = master.inventory.GetItemCount(def.itemIndex);
                storage.GiveItemPermanent(def.itemIndex, count);
                master.inventory.RemoveItemPermanent(def.itemIndex, count);
            }
            _safekeptInventoryList.Add(new SafekeptInventory { characterMaster = master, originalInventoryStorage = storage });
        }
    }

    public enum ItemStorageType { Encounter, Chest }

    // Places its item when the scene starts: the explicit one, else a roll from its table. Encounter items are lent.
    public class ItemSpawnPoint : MonoBehaviour
    {
        public ItemStorageType storageType;
        public bool useExplicitItemDef;
        public AsyncOperationHandle<ItemDef> explicitItemDef;
        public PickupDropTable dropTable;

        void Start() => SpawnItem();

        void SpawnItem()
        {
            var def = useExplicitItemDef ? explicitItemDef.WaitForCompletion() : null;
            UniquePickup pickup;
            if (def) pickup = new UniquePickup(PickupCatalog.FindPickupIndex(def.itemIndex));
            else if (dropTable) pickup = dropTable.GeneratePickup(Run.instance.treasureRng);
            else return;
            pickup.isRental = storageType == ItemStorageType.Encounter;
            GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = transform.position, rotation = Quaternion.identity });
        }
    }

    // Places a pickup rolled from its table when it starts.
    public class PickupSpawner : MonoBehaviour
    {
        public PickupDropTable pickupDropTable;

        void Start()
        {
            if (pickupDropTable) GenericPickupController.CreatePickup(new GenericPickupController.CreatePickupInfo { pickup = pickupDropTable.GeneratePickup(Run.instance.treasureRng), position = transform.position, rotation = Quaternion.identity });
        }
    }

    // Drops a pickup rolled from its table, flung upward.
    public class CreatePickupsFromDropTable : MonoBehaviour
    {
        public PickupDropTable sourceDropTable;
        public Transform pickupSpawnPoint;

        public void CreatePickups() => SpawnDroplet(Vector3.up * 15f);

        void SpawnDroplet(Vector3 velocity) =>
            PickupDropletController.CreatePickupDroplet(sourceDropTable.GeneratePickup(Run.instance.treasureRng), pickupSpawnPoint ? pickupSpawnPoint.position : transform.position, velocity);
    }
}

namespace EntityStates.NkuhanaChest
{
    // Opening a reward takes a moment, then the pillar goes back to its main state.
    public class OpenReward : BaseState
    {
        public static float duration = 1f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration) outer.SetNextStateToMain();
        }
    }

    // Drops the pillar's page.
    public class OpenPageReward : OpenReward
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var drop = gameObject.GetComponent<CreatePickupsFromDropTable>();
            if (drop) drop.CreatePickups();
        }
    }

    public class OpenBookReward : OpenReward { }

    // Offers the items picked up around the pillar.
    public class OpenItemReward : OpenReward
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var reward = gameObject.GetComponentInChildren<CreateItemPotentialFromPickedUpItems>(true);
            if (reward) reward.CreatePotential();
        }
    }
}

namespace EntityStates.HallowedCauldron
{
    // Takes one of the activator's items a step until the cauldron has its share or they have none, then stops.
    public class DrainingItems : BaseState
    {
        int itemsTaken;
        DrainItemsAndDropMultiChoicePotentialController cauldron => gameObject.GetComponent<DrainItemsAndDropMultiChoicePotentialController>();

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var before = itemsTaken;
            if (itemsTaken < cauldron.itemsToDrain) TakeItemServer();
            if (itemsTaken == before) outer.SetNextStateToMain();
        }

        public override void OnExit() => cauldron.drained = null;

        void TakeItemServer()
        {
            var inventory = cauldron.drained;
            var item = ItemCatalog.itemDefs.FirstOrDefault(d => d.canRemove && inventory && inventory.GetItemCount(d.itemIndex) > 0);
            if (!item) return;
            inventory.RemoveItemPermanent(item);
            itemsTaken++;
        }
    }
}
