// Stand-in for the game's characters: masters, bodies, health, damage, inventories, skills, deployables and interaction.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace HG
{
    public class ReadOnlyList<T> : ReadOnlyCollection<T>
    {
        public ReadOnlyList(IList<T> list) : base(list) { }
        public static implicit operator ReadOnlyList<T>(List<T> list) => list == null ? null : new ReadOnlyList<T>(list);
    }
}

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void }
    public enum BodyIndex { None = -1 }
    public enum DeployableSlot { EngiTurret, BrotherKarmaSpire }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Neutral;
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward => transform.forward;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    public static class BodyCatalog
    {
        static GameObject[] bodyPrefabs = new GameObject[0];
        internal static readonly List<string> names = new List<string>
        {
            "CommandoBody", "HuntressBody", "Bandit2Body", "EngiBody", "MageBody", "MercBody", "TreebotBody", "LoaderBody",
            "CrocoBody", "CaptainBody", "RailgunnerBody", "VoidSurvivorBody", "SeekerBody", "FalseSonBody", "ChefBody",
            "DroneTechBody", "DrifterBody", "Enforcer2Body", "AcolyteBody", "ToolbotBody", "HereticBody", "BeetleBody",
            "BrotherBody", "BrotherKarmaSpireBody", "ProvidenceBody", "LynxBody", "LunarExploderBody", "LunarGolemBody", "LunarWispBody",
            "VoidBarnacleBody", "NullifierBody", "VoidMegaCrabBody",
        };
        // Skills of a body, by slot, where a body has other than the plain ones.
        internal static readonly Dictionary<string, Type[][]> skills = new Dictionary<string, Type[][]>
        {
            ["ToolbotBody"] = new[] { new[] { typeof(Idle) }, new[] { typeof(Idle) }, new[] { typeof(Idle) }, new[] { typeof(EntityStates.Toolbot.ToolbotStanceSwap), typeof(EntityStates.Toolbot.ToolbotDualWield) } },
            ["HereticBody"] = new[] { new[] { typeof(EntityStates.Heretic.Weapon.Squawk) }, new[] { typeof(Idle) }, new[] { typeof(Idle) }, new[] { typeof(Idle) } },
        };

        internal static void Build()
        {
            bodyPrefabs = names.Select((name, i) => MakeBody(name, (BodyIndex)i)).ToArray();
        }

        // A body prefab: kept out of the scene (inactive) until Instantiate copies it.
        static GameObject MakeBody(string name, BodyIndex index)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            go.AddComponent<TeamComponent>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<Interactor>();
            var locator = go.AddComponent<SkillLocator>();
            var slots = skills.TryGetValue(name, out var s) ? s : new[] { new[] { typeof(Idle) }, new[] { typeof(Idle) }, new[] { typeof(Idle) }, new[] { typeof(Idle) } };
            var generic = slots.Select(states =>
            {
                var skill = go.AddComponent<GenericSkill>();
                skill.skillFamily = ScriptableObject.CreateInstance<SkillFamily>();
                skill.skillFamily.variants = states.Select(t =>
                {
                    var def = ScriptableObject.CreateInstance<SkillDef>();
                    def.name = name + t.Name;
                    def.activationState = new SerializableEntityStateType(t);
                    return new SkillFamily.Variant { skillDef = def };
                }).ToArray();
                skill.baseSkill = skill.skillFamily.variants[0].skillDef;
                return skill;
            }).ToArray();
            (locator.primary, locator.secondary, locator.utility, locator.special) = (generic[0], generic[1], generic[2], generic[3]);
            go.AddComponent<HealthComponent>();
            go.AddComponent<EntityStateMachine>();
            go.AddComponent<CharacterBody>().bodyIndex = index;
            return go;
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(p => p.name == bodyName);
        public static string GetBodyName(BodyIndex index) => index >= 0 && (int)index < bodyPrefabs.Length ? bodyPrefabs[(int)index].name : null;
    }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static event Action<CharacterBody> onBodyStartGlobal;

        public BodyIndex bodyIndex = BodyIndex.None;
        public CharacterMaster master;
        public bool isBoss;
        public HealthComponent healthComponent { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        int[] buffs;

        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;

        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            skillLocator = GetComponent<SkillLocator>();
            teamComponent = GetComponent<TeamComponent>();
            characterDirection = GetComponent<CharacterDirection>();
            buffs = new int[BuffCatalog.buffCount];
            instancesList.Add(this);
        }

        void Start() => onBodyStartGlobal?.Invoke(this);
        void OnDestroy() => instancesList.Remove(this);

        public int GetBuffCount(BuffDef buffDef) => buffDef && buffDef.buffIndex >= 0 ? buffs[(int)buffDef.buffIndex] : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public void AddBuff(BuffDef buffDef) => SetBuffCount(buffDef, GetBuffCount(buffDef) + 1);
        // Stacks that no timer takes away.
        public void AddUnmanagedBuff(BuffDef buffDef, int count) => SetBuffCount(buffDef, GetBuffCount(buffDef) + count);

        void SetBuffCount(BuffDef buffDef, int count)
        {
            if (!buffDef || buffDef.buffIndex < 0) return;
            var old = GetBuffCount(buffDef);
            count = Math.Max(0, buffDef.canStack ? count : Math.Min(count, 1));
            buffs[(int)buffDef.buffIndex] = count;
            if (old == 0 && count > 0) OnBuffFirstStackGained(buffDef);
            if (old > 0 && count == 0) OnBuffFinalStackLost(buffDef);
        }

        /// <summary>
        /// Both hooks are empty in this stub, so gaining or losing a buff changes only its count,
        /// unlike the game's CharacterBody, which reacts to particular buffs when their first stack
        /// arrives or their last one goes.
        /// </summary>
        void OnBuffFirstStackGained(BuffDef buffDef) { }
        void OnBuffFinalStackLost(BuffDef buffDef) { }
    }

    public struct DamageTypeCombo { }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public Vector3 position;
        public DamageTypeCombo damageType;
        public bool rejected;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly CharacterBody victimBody;
        public readonly CharacterBody attackerBody;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            victimBody = victim.body;
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            this.damageDealt = damageDealt;
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void OnCharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body { get; private set; }
        public float fullHealth = 100f;
        public float health = 100f;
        public bool alive => health > 0f;

        void Awake() => body = GetComponent<CharacterBody>();

        // Subtracts the damage and kills at zero. A rejected hit does nothing.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected) return;
            // Raw damage comes straight off health in this stub, with no armor, shield or barrier
            // step, unlike the game's HealthComponent, which applies armor and drains shield and
            // barrier before health.
            health = Math.Max(0f, health - damageInfo.damage);
            var report = new DamageReport(damageInfo, this, damageInfo.damage);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive) GlobalEventManager.OnCharacterDeath(report);
        }

        /// <summary>
        /// In this stub inflictorOverride is ignored and only killerOverride reaches the report as
        /// the attacker, unlike the game, which also records the inflictor of the killing blow.
        /// </summary>
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            var info = new DamageInfo { damage = health, attacker = killerOverride, position = transform.position, damageType = damageType };
            health = 0f;
            GlobalEventManager.OnCharacterDeath(new DamageReport(info, this, info.damage));
        }
    }

    public class Inventory : MonoBehaviour
    {
        public static event Action<Inventory> onInventoryChangedGlobal;
        int[] items = new int[0];
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        int Count(ItemIndex index) => index >= 0 && (int)index < items.Length ? items[(int)index] : 0;
        public int GetItemCount(ItemIndex itemIndex) => Count(itemIndex);
        public int GetItemCountPermanent(ItemIndex itemIndex) => Count(itemIndex);
        public int GetItemCountPermanent(ItemDef itemDef) => itemDef ? Count(itemDef.itemIndex) : 0;
        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? Count(itemDef.itemIndex) : 0;
        public int GetTotalItemCountOfTier(ItemTier tier) => ItemCatalog.itemDefs.Where(d => d.tier == tier).Sum(d => Count(d.itemIndex));

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef.itemIndex, count);
        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex < 0 || count <= 0) return;
            if (items.Length < ItemCatalog.itemCount) Array.Resize(ref items, ItemCatalog.itemCount);
            items[(int)itemIndex] += count;
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) => RemoveItemPermanent(itemDef.itemIndex, count);
        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (Count(itemIndex) <= 0 || count <= 0) return;
            items[(int)itemIndex] = Math.Max(0, items[(int)itemIndex] - count);
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            currentEquipmentIndex = newEquipmentIndex;
            onInventoryChangedGlobal?.Invoke(this);
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();
        public CharacterMaster master { get; private set; }

        void Awake()
        {
            master = GetComponent<CharacterMaster>();
            gameObject.AddComponent<Quests.CompulsionQuests.CompulsionQuestTracker>();
            instancesList.Add(this);
        }
        void OnDestroy() => instancesList.Remove(this);
    }

    public class Deployable : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public struct DeployableInfo
    {
        public Deployable deployable;
        public DeployableSlot slot;
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public Inventory inventory { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        CharacterBody body;
        List<DeployableInfo> deployablesList;

        void Awake() => inventory = GetComponent<Inventory>() ?? gameObject.AddComponent<Inventory>();

        public CharacterBody GetBody() => body ? body : null;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var go = Object.Instantiate(bodyPrefab, position, rotation);
            body = go.GetComponent<CharacterBody>();
            body.master = this;
            go.GetComponent<TeamComponent>().teamIndex = teamIndex;
            go.SetActive(true);
            return body;
        }

        public void DestroyBody()
        {
            if (body) Object.Destroy(body.gameObject);
            body = null;
        }

        // Out of lives once its body is dead or gone: the stand-in gives no extra lives.
        public bool IsDeadAndOutOfLivesServer() => !body || !body.healthComponent.alive;

        public int GetDeployableSameSlotLimit(DeployableSlot slot) => slot == DeployableSlot.BrotherKarmaSpire ? 5 : 1;

        public HG.ReadOnlyList<DeployableInfo> GetDeployables() => deployablesList;

        // Past the slot's limit, the oldest deployable in that slot is destroyed.
        public void AddDeployable(Deployable deployable, DeployableSlot slot)
        {
            deployablesList = deployablesList ?? new List<DeployableInfo>();
            deployable.ownerMaster = this;
            deployablesList.Add(new DeployableInfo { deployable = deployable, slot = slot });
            var inSlot = deployablesList.Where(d => d.slot == slot).ToList();
            if (inSlot.Count > GetDeployableSameSlotLimit(slot))
            {
                deployablesList.Remove(inSlot[0]);
                Object.Destroy(inSlot[0].deployable.gameObject);
            }
        }

        public void DestroyDeployablesInSlot(DeployableSlot slot)
        {
            if (deployablesList == null) return;
            foreach (var info in deployablesList.Where(d => d.slot == slot).ToArray())
            {
                deployablesList.Remove(info);
                if (info.deployable) Object.Destroy(info.deployable.gameObject);
            }
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }

        public SkillFamily skillFamily;
        public SkillDef baseSkill;
        List<(object source, SkillDef skill, SkillOverridePriority priority)> overrides = new List<(object, SkillDef, SkillOverridePriority)>();

        // A copied body has overrides of its own, none at first.
        void Awake() => overrides = new List<(object, SkillDef, SkillOverridePriority)>();

        // The override of highest priority wins over the base skill.
        public SkillDef skillDef => overrides.Count > 0 ? overrides.OrderByDescending(o => o.priority).First().skill : baseSkill;

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority) => overrides.Add((source, skillDef, priority));
        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority) => overrides.Remove((source, skillDef, priority));
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable
    {
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    // A body's way to use things: what it touches is found through its entity locator.
    public class Interactor : MonoBehaviour
    {
        public bool AttemptInteraction(GameObject interactableObject)
        {
            var locator = interactableObject.GetComponent<EntityLocator>();
            var entity = locator && locator.entity ? locator.entity : interactableObject;
            var interactable = entity.GetComponent<IInteractable>();
            if (interactable == null || interactable.GetInteractability(this) != Interactability.Available) return false;
            interactable.OnInteractionBegin(this);
            return true;
        }
    }

    public class PurchaseInteraction : MonoBehaviour, IInteractable
    {
        public bool available = true;
        public event Action<Interactor> onPurchase;

        public void SetAvailable(bool newAvailable) => available = newAvailable;
        /// <summary>
        /// In this stub no cost is checked, so anything marked available can be used, unlike the
        /// game, where an interactor who cannot afford the price gets ConditionsNotMet.
        /// </summary>
        public Interactability GetInteractability(Interactor activator) => available ? Interactability.Available : Interactability.Disabled;
        public void OnInteractionBegin(Interactor activator)
        {
            // Using it here always makes it unavailable and takes nothing from the interactor,
            // unlike the game, which charges the cost first.
            available = false;
            onPurchase?.Invoke(activator);
        }
    }

    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor { interactive, teleporter, pickup }
        public HighlightColor highlightColor;
        public float strength;
        public Renderer targetRenderer;
        public List<Renderer> targetRenderers = new List<Renderer>();
        public void SetTargetRendererList(List<Renderer> renderers) => targetRenderers = renderers;
    }

    public struct LayerIndex
    {
        public int mask;
        public static readonly LayerIndex world = new LayerIndex { mask = 1 };
    }

    public static class TeleportHelper
    {
        /// <summary>
        /// In this stub resetVelocity is ignored and only the transform moves, unlike the game's
        /// helper, which also moves the body's motor and can reset its velocity.
        /// </summary>
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool resetVelocity) =>
            body.transform.position = targetFootPosition;
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public SerializableEntityStateType activationState;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
        }
        public Variant[] variants = new Variant[0];
    }
}

namespace EntityStates.Toolbot
{
    public class ToolbotStanceSwap : BaseState { }
    public class ToolbotDualWield : BaseState { }
}

namespace EntityStates.Heretic.Weapon
{
    public class Squawk : BaseState { }
}
