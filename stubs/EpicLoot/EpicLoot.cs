// Stand-in for the EpicLoot plugin: its loot tables, rarity and magic-item rolls and the saving of a
// magic item on an item, as the plugin calls them. Rolls are weighted by the table; the effects come
// from a short per-item-type list. Not EpicLoot's code.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace EpicLoot
{
    public enum ItemRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary
    }

    public sealed class LootTable
    {
        public string Object { get; set; } = "";
        /// <summary>Pairs of [item count, weight].</summary>
        public List<float[]> Drops { get; set; } = new List<float[]>();
        /// <summary>Weights of Magic, Rare, Epic and Legendary.</summary>
        public float[] Rarity { get; set; } = { 1f, 0f, 0f, 0f };
    }

    public sealed class LootDrop
    {
        public string Item { get; set; } = "";
        public float[] Rarity { get; set; } = { 1f, 0f, 0f, 0f };
    }

    public sealed class MagicItemEffect
    {
        public string EffectType { get; set; } = "";
        public float EffectValue { get; set; }
    }

    public sealed class MagicItem
    {
        public ItemRarity Rarity { get; set; }
        public List<MagicItemEffect> Effects { get; set; } = new List<MagicItemEffect>();
    }

    public static class LootRoller
    {
        private static readonly Dictionary<ItemDrop.ItemData.ItemType, string[]> EffectsByType = new Dictionary<ItemDrop.ItemData.ItemType, string[]>
        {
            [ItemDrop.ItemData.ItemType.OneHandedWeapon] = new[] { "ModifyDamage", "ModifyAttackSpeed", "LifeSteal", "AddFireDamage" },
            [ItemDrop.ItemData.ItemType.TwoHandedWeapon] = new[] { "ModifyDamage", "ModifyStaggerDamage", "AddBluntDamage", "AddFrostDamage" },
            [ItemDrop.ItemData.ItemType.Shield] = new[] { "ModifyBlockPower", "ModifyParry", "ReflectDamage" }
        };
        private static readonly string[] DefaultEffects = { "ModifyDamage", "ModifyDurability", "Weightless" };

        /// <summary>Filled by the host, as EpicLoot fills it from its loot-table file; keyed by object name.</summary>
        public static Dictionary<string, LootTable> LootTables { get; } = new Dictionary<string, LootTable>();

        public static LootTable GetLootTable(string objectName) => LootTables.TryGetValue(objectName, out var table) ? table : null;

        /// <summary>Weighted by the drop's rarity weights; the luck factor has no effect here.</summary>
        public static ItemRarity RollItemRarity(LootDrop lootDrop, float luckFactor) =>
            (ItemRarity)RollWeighted(lootDrop.Rarity);

        /// <summary>One distinct effect per rarity step above Magic plus one, stronger with rarity.</summary>
        public static MagicItem RollMagicItem(ItemRarity rarity, ItemDrop.ItemData baseItem, float luckFactor)
        {
            var available = (EffectsByType.TryGetValue(baseItem.m_shared.m_itemType, out var effects) ? effects : DefaultEffects).ToList();
            var magicItem = new MagicItem { Rarity = rarity };
            for (int i = 0; i <= (int)rarity && available.Count > 0; i++)
            {
                int index = System.Math.Min((int)(UnityEngine.Random.value * available.Count), available.Count - 1);
                magicItem.Effects.Add(new MagicItemEffect
                {
                    EffectType = available[index],
                    EffectValue = (1 + (int)rarity) * (1f + 9f * UnityEngine.Random.value)
                });
                available.RemoveAt(index);
            }
            return magicItem;
        }

        private static int RollWeighted(float[] weights)
        {
            float roll = UnityEngine.Random.value * weights.Sum();
            for (int i = 0; i < weights.Length; i++)
            {
                roll -= weights[i];
                if (roll < 0f) return i;
            }
            return weights.Length - 1;
        }
    }

    public static class ItemDataExtensions
    {
        public const string MagicItemKey = "EpicLoot.MagicItem";

        public static void SaveMagicItem(this ItemDrop.ItemData itemData, MagicItem magicItem) =>
            itemData.m_customData[MagicItemKey] = JsonSerializer.Serialize(magicItem);
    }
}
