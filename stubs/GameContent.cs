// Stand-in for the game's content and catalogs (items, buffs, equipment, artifacts, bodies, pickups, rules, entity states), built in code at load.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static event Action onLoad;

        // The game loads its content, then tells mods it has.
        void Start()
        {
            // Content loads here in one synchronous step inside Start, so onLoad fires on the
            // first frame; the game loads its content across frames before it raises onLoad.
            GameContent.Load();
            onLoad?.Invoke();
        }
    }

    internal static class GameContent
    {
        // Items beyond those the game's code names, so chests, scrappers and droplets have something to hold.
        static readonly (string name, ItemTier tier)[] extraItems =
        {
            ("Syringe", ItemTier.Tier1), ("Crowbar", ItemTier.Tier1), ("Feather", ItemTier.Tier2), ("Missile", ItemTier.Tier2),
            ("Behemoth", ItemTier.Tier3), ("Clover", ItemTier.Tier3), ("Knurl", ItemTier.Boss), ("LunarDagger", ItemTier.Lunar),
            ("ScrapWhite", ItemTier.Tier1), ("ScrapGreen", ItemTier.Tier2), ("ScrapRed", ItemTier.Tier3),
            ("PageDie", ItemTier.Boss), ("PageDieCooldown", ItemTier.NoTier), ("PageDieConsumed", ItemTier.NoTier),
        };
        static readonly Dictionary<string, ItemTier> namedTiers = new Dictionary<string, ItemTier>
        {
            ["LunarTrinket"] = ItemTier.Lunar, ["BoostHp"] = ItemTier.NoTier, ["BoostDamage"] = ItemTier.NoTier,
            ["TreasureCache"] = ItemTier.Tier1, ["TreasureCacheVoid"] = ItemTier.VoidTier1, ["Hoof"] = ItemTier.Tier1,
            ["AlienHead"] = ItemTier.Tier3, ["LunarPrimaryReplacement"] = ItemTier.Lunar, ["LunarSecondaryReplacement"] = ItemTier.Lunar,
            ["LunarUtilityReplacement"] = ItemTier.Lunar, ["LunarSpecialReplacement"] = ItemTier.Lunar,
        };
        static readonly (string name, bool lunar)[] equipment = { ("Meteor", true), ("Fruit", false) };
        static bool loaded;

        static IEnumerable<FieldInfo> Slots(Type holder) => holder.GetFields(BindingFlags.Public | BindingFlags.Static);

        internal static void Load()
        {
            if (loaded) return;
            loaded = true;

            var items = new List<ItemDef>();
            foreach (var f in Slots(typeof(RoR2Content.Items)).Concat(Slots(typeof(DLC1Content.Items))))
            {
                var def = NewItem(f.Name, namedTiers[f.Name], items);
                f.SetValue(null, def);
            }
            foreach (var (name, tier) in extraItems) NewItem(name, tier, items);
            ItemCatalog.itemDefs = items.ToArray();

            var buffs = Slots(typeof(RoR2Content.Buffs)).Select(f =>
            {
                var def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = f.Name;
                def.canStack = true;
                f.SetValue(null, def);
                return def;
            }).Concat(R2API.ContentAddition.buffDefs).ToArray();
            for (var i = 0; i < buffs.Length; i++) buffs[i].buffIndex = (BuffIndex)i;
            BuffCatalog.buffDefs = buffs;

            EquipmentCatalog.equipmentDefs = equipment.Select((e, i) =>
            {
                var def = ScriptableObject.CreateInstance<EquipmentDef>();
                def.name = e.name;
                def.isLunar = e.lunar;
                def.equipmentIndex = (EquipmentIndex)i;
                return def;
            }).ToArray();

            ArtifactCatalog.artifactDefs = Slots(typeof(RoR2Content.Artifacts)).Select((f, i) =>
            {
                var def = ScriptableObject.CreateInstance<ArtifactDef>();
                def.cachedName = def.name = f.Name;
                def.nameToken = "ARTIFACT_" + f.Name.ToUpperInvariant() + "_NAME";
                // The display name is made up and written straight into the string table here,
                // where the game reads its strings from its language files.
                Language.strings[def.nameToken] = "Artifact of " + f.Name;
                def.artifactIndex = (ArtifactIndex)i;
                f.SetValue(null, def);
                return def;
            }).ToArray();

            PickupCatalog.Build();
            RuleCatalog.Build();
            BodyCatalog.Build();
            RoR2.Quests.QuestCatalog.Build();
            EntityStateCatalog.stateTypes.AddRange(R2API.ContentAddition.entityStates);
            GameAssets.Build();
        }

        static ItemDef NewItem(string name, ItemTier tier, List<ItemDef> items)
        {
            var def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.tier = tier;
            // Indices follow the order in which items are added here; the game's catalogs order
            // their defs by name, so an item's index here can differ from its index in the game.
            def.itemIndex = (ItemIndex)items.Count;
            def.hidden = tier == ItemTier.NoTier;
            def.canRemove = !def.hidden;
            def.tags = name.StartsWith("Scrap") ? new[] { ItemTag.Scrap } : name.StartsWith("TreasureCache") ? new[] { ItemTag.WorldUnique } : def.tags;
            def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            Language.strings[def.nameToken] = name;
            items.Add(def);
            return def;
        }
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef LunarTrinket, BoostHp, BoostDamage, TreasureCache, Hoof, AlienHead,
                LunarPrimaryReplacement, LunarSecondaryReplacement, LunarUtilityReplacement, LunarSpecialReplacement;
        }
        public static class Buffs
        {
            public static BuffDef PermanentCurse, Cripple;
        }
        public static class Artifacts
        {
            public static ArtifactDef FriendlyFire, WeakAssKnees, EliteOnly, WispOnDeath, Bomb, ShadowClone;
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef TreasureCacheVoid;
        }
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        // An unknown token reads as itself.
        public static string GetString(string token) => strings.TryGetValue(token, out var s) ? s : token;
    }

    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1 }
    public enum ItemTag { Any, CannotCopy, Scrap, WorldUnique }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier;
        public bool hidden;
        public bool canRemove = true;
        public string nameToken;
        public ItemTag[] tags = new ItemTag[0];
        public bool ContainsTag(ItemTag tag) => tags.Contains(tag);
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] itemDefs = new ItemDef[0];
        public static int itemCount => itemDefs.Length;
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < itemDefs.Length ? itemDefs[(int)index] : null;
        public static ItemIndex FindItemIndex(string name) => itemDefs.FirstOrDefault(d => d && d.name == name)?.itemIndex ?? ItemIndex.None;
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
        public bool canScrap;
    }

    public static class ItemTierCatalog
    {
        static readonly Dictionary<ItemTier, ItemTierDef> defs = new Dictionary<ItemTier, ItemTierDef>();
        // White, green, red and boss items can be scrapped.
        public static ItemTierDef GetItemTierDef(ItemTier tier)
        {
            if (tier == ItemTier.NoTier) return null;
            if (!defs.TryGetValue(tier, out var def))
            {
                def = defs[tier] = ScriptableObject.CreateInstance<ItemTierDef>();
                def.tier = tier;
                def.canScrap = tier <= ItemTier.Tier3 || tier == ItemTier.Boss;
            }
            return def;
        }
    }

    public enum BuffIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool isHidden;
        public bool canStack;
    }

    public static class BuffCatalog
    {
        internal static BuffDef[] buffDefs = new BuffDef[0];
        public static int buffCount => buffDefs.Length;
    }

    public enum EquipmentIndex { None = -1 }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public bool isLunar;
    }

    public static class EquipmentCatalog
    {
        internal static EquipmentDef[] equipmentDefs = new EquipmentDef[0];
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < equipmentDefs.Length ? equipmentDefs[(int)index] : null;
    }

    public enum ArtifactIndex { None = -1 }

    public class ArtifactDef : ScriptableObject
    {
        public ArtifactIndex artifactIndex = ArtifactIndex.None;
        public string cachedName;
        public string nameToken;
    }

    public static class ArtifactCatalog
    {
        internal static ArtifactDef[] artifactDefs = new ArtifactDef[0];
        public static int artifactCount => artifactDefs.Length;
        public static ArtifactDef GetArtifactDef(ArtifactIndex index) => index >= 0 && (int)index < artifactDefs.Length ? artifactDefs[(int)index] : null;
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object o) => o is PickupIndex p && Equals(p);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
    }

    // One pickup per item, per equipment, and one per tier for a droplet's look.
    public static class PickupCatalog
    {
        static PickupDef[] pickupDefs = new PickupDef[0];

        internal static void Build()
        {
            var defs = new List<PickupDef>();
            foreach (var item in ItemCatalog.itemDefs)
                defs.Add(new PickupDef { internalName = "ItemIndex." + item.name, itemIndex = item.itemIndex, itemTier = item.tier });
            foreach (var eq in EquipmentCatalog.equipmentDefs)
                defs.Add(new PickupDef { internalName = "EquipmentIndex." + eq.name, equipmentIndex = eq.equipmentIndex });
            foreach (ItemTier tier in Enum.GetValues(typeof(ItemTier)))
                defs.Add(new PickupDef { internalName = "ItemTier." + tier, itemTier = tier });
            for (var i = 0; i < defs.Count; i++) defs[i].pickupIndex = new PickupIndex(i);
            pickupDefs = defs.ToArray();
        }

        public static PickupDef GetPickupDef(PickupIndex index) => index.value >= 0 && index.value < pickupDefs.Length ? pickupDefs[index.value] : null;
        static PickupIndex Find(Func<PickupDef, bool> match) => pickupDefs.FirstOrDefault(match)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => itemIndex == ItemIndex.None ? PickupIndex.none : Find(p => p.itemIndex == itemIndex);
        public static PickupIndex FindPickupIndex(EquipmentIndex equipmentIndex) => Find(p => p.equipmentIndex == equipmentIndex && p.itemIndex == ItemIndex.None && p.internalName.StartsWith("Equip"));
        public static PickupIndex FindPickupIndex(ItemTier tier) => Find(p => p.internalName == "ItemTier." + tier);
    }

    public class RuleDef
    {
        public string globalName;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
    }

    public class RuleChoiceDef
    {
        public RuleDef ruleDef;
        public string globalName;
        public int globalIndex;
    }

    public class RuleChoiceMask
    {
        readonly bool[] bits = new bool[RuleCatalog.choiceCount];
        public bool this[int index] { get => bits[index]; set => bits[index] = value; }
    }

    public static class RuleCatalog
    {
        static readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public static int choiceCount => choices.Count;

        internal static void Build()
        {
            // Only these two rules are built here, where the game's rule catalog also holds rules
            // for artifacts, items and equipment, so FindChoiceDef gives null for any other choice
            // name.
            AddRule("Difficulty", "Easy", "Normal", "Hard");
            AddRule("Karma.InitialLevel", "0", "1", "2", "3");
        }

        internal static void AddRule(string name, params string[] localNames)
        {
            var rule = new RuleDef { globalName = name };
            foreach (var local in localNames)
            {
                var choice = new RuleChoiceDef { ruleDef = rule, globalName = name + "." + local, globalIndex = choices.Count };
                rule.choices.Add(choice);
                choices.Add(choice);
            }
        }

        public static RuleChoiceDef FindChoiceDef(string globalName) => choices.FirstOrDefault(c => c.globalName == globalName);
    }
}

namespace EntityStates
{
    public static class EntityStateCatalog
    {
        internal static readonly List<Type> stateTypes = new List<Type>();
    }
}
