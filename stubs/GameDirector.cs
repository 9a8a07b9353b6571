// Stand-in for the game's director and pickups: spawn cards, spawning around a target, drop tables, droplets, pickups, scrappers and the addressable assets the game ships.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public class SpawnCard : ScriptableObject
    {
        public struct SpawnResult
        {
            public GameObject spawnedInstance;
            public bool success;
            public DirectorSpawnRequest spawnRequest;
        }

        public GameObject prefab;

        internal virtual GameObject Spawn(Vector3 position, DirectorSpawnRequest request)
        {
            var go = Object.Instantiate(prefab, position, Quaternion.identity);
            go.SetActive(true);
            return go;
        }
    }

    public class InteractableSpawnCard : SpawnCard { }

    // Its prefab is a master; spawning makes the master and its body.
    public class CharacterSpawnCard : SpawnCard
    {
        internal override GameObject Spawn(Vector3 position, DirectorSpawnRequest request)
        {
            var go = base.Spawn(position, request);
            var master = go.GetComponent<CharacterMaster>();
            if (request.teamIndexOverride.HasValue) master.teamIndex = request.teamIndexOverride.Value;
            master.SpawnBody(position, Quaternion.identity);
            return go;
        }
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate }
        public PlacementMode placementMode;
        public float minDistance;
        public float maxDistance;
        public Transform spawnOnTarget;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        void Awake() => instance = this;

        // Places the card at a random bearing and distance from the target (on it, for Direct) and tells the requester.
        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            var rule = directorSpawnRequest.placementRule;
            var rng = directorSpawnRequest.rng;
            var origin = rule.spawnOnTarget ? rule.spawnOnTarget.position : Vector3.zero;
            var position = origin;
            // Unlike the game's director, which picks a node of the stage's node graph within the
            // distance range, this stub places the card on a random bearing from the target, or
            // from the world origin when there is no target. It also never checks
            // ignoreTeamMemberLimit or any team size limit.
            if (rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate)
                position += Quaternion.AngleAxis(rng.RangeFloat(0f, 360f), Vector3.up) * Vector3.forward * rng.RangeFloat(rule.minDistance, rule.maxDistance);
            var card = directorSpawnRequest.spawnCard;
            var spawned = card && card.prefab ? card.Spawn(position, directorSpawnRequest) : null;
            directorSpawnRequest.onSpawnedServer?.Invoke(new SpawnCard.SpawnResult { spawnedInstance = spawned, success = spawned, spawnRequest = directorSpawnRequest });
            return spawned;
        }
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool isRental;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; isRental = false; }
    }

    public abstract class PickupDropTable : ScriptableObject
    {
        public abstract UniquePickup GeneratePickup(Xoroshiro128Plus rng);
    }

    // Rolls a tier by weight, then an item of that tier that chests can drop.
    public class BasicPickupDropTable : PickupDropTable
    {
        public float tier1Weight = 0.8f, tier2Weight = 0.2f, tier3Weight = 0.01f;

        public override UniquePickup GeneratePickup(Xoroshiro128Plus rng)
        {
            // The game's table also weighs equipment, lunar, boss and other tiers, and draws from
            // the run's available drop lists. This stub rolls only three tiers straight from the
            // item catalog.
            var roll = rng.RangeFloat(0f, tier1Weight + tier2Weight + tier3Weight);
            var tier = roll < tier1Weight ? ItemTier.Tier1 : roll < tier1Weight + tier2Weight ? ItemTier.Tier2 : ItemTier.Tier3;
            var items = ItemCatalog.itemDefs.Where(d => d.tier == tier && !d.hidden && !d.ContainsTag(ItemTag.WorldUnique) && !d.ContainsTag(ItemTag.Scrap)).ToArray();
            return new UniquePickup(PickupCatalog.FindPickupIndex(items[rng.RangeInt(0, items.Length)].itemIndex));
        }
    }

    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }
    }

    public class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public PickupPickerController.Option[] pickerOptions;
            public int maxOptionCount;
            public GameObject prefabOverride;
            public Vector3 position;
            public Quaternion rotation;
        }

        public static event Action<CharacterBody, UniquePickup> onPickupConsumed;
        public UniquePickup pickup;

        public static GenericPickupController CreatePickup(in CreatePickupInfo createPickupInfo)
        {
            // The game spawns its networked pickup prefab with the given rotation, prefab override
            // and picker options. This stub makes a bare object at the position and ignores all
            // three.
            var go = new GameObject("GenericPickup");
            go.transform.position = createPickupInfo.position;
            var controller = go.AddComponent<GenericPickupController>();
            controller.pickup = createPickupInfo.pickup;
            return controller;
        }

        // A body takes the pickup: an item goes into its inventory, an equipment is equipped.
        public void AttemptGrant(CharacterBody body)
        {
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (!body || !body.inventory || def == null) return;
            if (def.itemIndex != ItemIndex.None) body.inventory.GiveItemPermanent(def.itemIndex);
            else if (def.equipmentIndex != EquipmentIndex.None) body.inventory.SetEquipmentIndex(def.equipmentIndex);
            onPickupConsumed?.Invoke(body, pickup);
            Object.Destroy(gameObject);
        }
    }

    // A pickup in flight, holding what it will become.
    public class PickupDropletController : MonoBehaviour
    {
        public GenericPickupController.CreatePickupInfo createPickupInfo;
        public Vector3 velocity;

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity) =>
            CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, position = position, rotation = Quaternion.identity }, position, velocity);

        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            // In the game a droplet flies and becomes a pickup where it lands. This stub's droplet
            // never moves and never turns into a pickup.
            var go = new GameObject("PickupDroplet");
            go.transform.position = position;
            var droplet = go.AddComponent<PickupDropletController>();
            droplet.createPickupInfo = pickupInfo;
            droplet.velocity = velocity;
        }
    }

    public class ScrapperController : MonoBehaviour, IInteractable
    {
        public int maxItemsToScrapAtATime = 10;
        Interactor interactor;

        // A user opens it; the item they then pick is scrapped from their inventory.
        public Interactability GetInteractability(Interactor activator) => Interactability.Available;
        public void OnInteractionBegin(Interactor activator) => interactor = activator;

        // Takes up to maxItemsToScrapAtATime of the item from the interactor and gives scrap of its tier.
        public void BeginScrapping(UniquePickup pickupToTake)
        {
            var body = interactor ? interactor.GetComponent<CharacterBody>() : null;
            var def = PickupCatalog.GetPickupDef(pickupToTake.pickupIndex);
            if (!body || !body.inventory || def == null || def.itemIndex == ItemIndex.None) return;
            var count = Math.Min(maxItemsToScrapAtATime, body.inventory.GetItemCountPermanent(def.itemIndex));
            // The game's scrapper ejects the scrap as pickups. This stub puts the scrap straight
            // into the interactor's inventory.
            body.inventory.RemoveItemPermanent(def.itemIndex, count);
            var scrap = ItemCatalog.itemDefs.FirstOrDefault(d => d.tier == def.itemTier && d.ContainsTag(ItemTag.Scrap));
            if (scrap && count > 0) body.inventory.GiveItemPermanent(scrap, count);
        }
    }

    // The assets the game ships under addressable paths, built in code.
    internal static class GameAssets
    {
        internal static GameObject shrineCompulsion;

        internal static void Build()
        {
            var blood = Prefab("ShrineBlood");
            blood.AddComponent<ShrineBloodBehavior>().symbolTransform = Child(blood, "Symbol", new Vector3(0f, 4f, 0f));
            Addressables.table["RoR2/Base/ShrineBlood/ShrineBlood.prefab"] = blood;

            shrineCompulsion = Prefab("ShrineCompulsion");
            shrineCompulsion.AddComponent<PurchaseInteraction>();
            shrineCompulsion.AddComponent<ShrineCompulsionBehaviour>();
            Child(shrineCompulsion, "Symbol", new Vector3(0f, 5f, 0f));

            var scrapper = Prefab("Scrapper");
            scrapper.AddComponent<ScrapperController>();
            Card<InteractableSpawnCard>("RoR2/Base/Scrapper/iscScrapper.asset", scrapper);

            // Masters of the lure's Lynx and of the invaders, each with its body.
            foreach (var (dlc, name) in new[] { ("CursedBook", "Lynx"), ("Base", "LunarExploder"), ("Base", "LunarGolem"), ("Base", "LunarWisp"), ("DLC1", "VoidBarnacle"), ("Base", "Nullifier"), ("DLC1", "VoidMegaCrab") })
            {
                var master = Prefab(name + "Master");
                master.AddComponent<Inventory>();
                master.AddComponent<CharacterMaster>().bodyPrefab = BodyCatalog.FindBodyPrefab(name + "Body");
                Card<CharacterSpawnCard>($"RoR2/{dlc}/{name}/csc{name}.asset", master);
            }
        }

        static void Card<T>(string path, GameObject prefab) where T : SpawnCard, new()
        {
            var card = ScriptableObject.CreateInstance<T>();
            card.prefab = prefab;
            Addressables.table[path] = card;
        }

        // Kept out of the scene until copied.
        internal static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            return go;
        }

        static Transform Child(GameObject parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent.transform);
            child.localPosition = localPosition;
            return child;
        }
    }
}
