using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EpicLoot;
using Weaponbreaker.Breaker.Configuration;
using static ItemDrop;

namespace Weaponbreaker.Breaker.Compatibility.EpicLoot;

/// <summary>
/// Enchants disarmed weapons through EpicLoot's loot tables and rolls. Exists only when EpicLoot is
/// loaded.
/// </summary>
internal sealed class EpicLootIntegration
{
    private const string PluginGuid = "randyknapp.mods.epicloot";

    private EpicLootIntegration()
    {
    }

    internal static EpicLootIntegration Create(ManualLogSource logger)
    {
        if (!Chainloader.PluginInfos.ContainsKey(PluginGuid))
        {
            logger.LogInfo("EpicLoot not found; disarmed weapons drop unenchanted.");
            return null;
        }

        logger.LogInfo("EpicLoot found; disarmed weapons can be enchanted.");
        return new EpicLootIntegration();
    }

    /// <summary>
    /// The chance is the enemy's override when set, else EpicLoot's drop chance for the enemy. Null
    /// when the roll fails or EpicLoot has no loot table for the enemy.
    /// </summary>
    internal ItemData Enchant(Humanoid enemy, ItemData item, EnemyOptions enemyOptions)
    {
        var table = LootRoller.GetLootTable(enemy.name.Replace("(Clone)", string.Empty));
        if (table is null) return null;

        var chance = enemyOptions?.OverrideEpicLootEnchantChance == true
            ? enemyOptions.EpicLootEnchantChance ?? 0f
            : GetDropChance(table);
        if (chance <= 0f || UnityEngine.Random.value > chance) return null;

        var rarity = LootRoller.RollItemRarity(new LootDrop { Item = item.m_dropPrefab?.name ?? "", Rarity = table.Rarity }, 0f);
        item.SaveMagicItem(LootRoller.RollMagicItem(rarity, item, 0f));
        return item;
    }

    /// <summary>
    /// The share of the table's drop-count weights that drop at least one item.
    /// </summary>
    private static float GetDropChance(LootTable table)
    {
        var total = table.Drops.Sum(drop => drop[1]);
        return total <= 0f ? 0f : table.Drops.Where(drop => drop[0] >= 1f).Sum(drop => drop[1]) / total;
    }
}
