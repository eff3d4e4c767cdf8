/*
 * Decides which item a disarmed enemy drops and keeps that result stable for each enemy and
 * prefab. Prepare saves an EnemyWeaponLootState as JSON on the enemy's ZDO, under a key built from
 * the prefab. When saved state exists, it is restored onto the ordinary item instead of rolling
 * again. Otherwise the item may be enchanted through the Epic Loot integration, and the result is
 * captured and saved. The state is read or written only when the enemy and a valid ZDO matching it
 * are owned locally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Logging;
using Weaponbreaker.Breaker.Compatibility.EpicLoot;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Rules;
using static ItemDrop;

namespace Weaponbreaker.Breaker.Services.Loot;

internal sealed class EnemyWeaponLootService
{
    private const string StateKeyPrefix = "weaponbreaker.loot.";

    private readonly EpicLootIntegration _epicLoot;
    private readonly WeaponbreakerOptions _options;
    private readonly ManualLogSource _logger;

    internal EnemyWeaponLootService(WeaponbreakerOptions options, EpicLootIntegration epicLoot, ManualLogSource logger)
    {
        _epicLoot = epicLoot;
        _options = options;
        _logger = logger;
    }

    internal ItemData Prepare(Humanoid enemy, ZDO enemyZdo, string enemyId, string prefab, ItemData ordinaryItem)
    {
        // Loot state is only read from or stored on the enemy's own valid, locally owned ZDO.
        if (!(enemy && enemy.IsOwner() && enemyZdo.IsValid() && enemyZdo.IsOwner()
            && enemyZdo.m_uid != ZDOID.None && enemyZdo.m_uid == enemy.GetZDOID()))
            return ordinaryItem;

        // For example, prefab "Club" uses the key "weaponbreaker.loot.Club".
        var key = StateKeyPrefix + prefab;
        var saved = enemyZdo.GetString(key);

        if (!string.IsNullOrEmpty(saved))
        {
            try
            {
                var state = JsonSerializer.Deserialize<EnemyWeaponLootState>(saved);
                // Rejects a wrong version, a prefab mismatch, missing custom data, a quality
                // outside 1 to the item's max (1 when shared data is absent), and a negative or
                // non-finite durability.
                if (state is null || state.Version != 1 || state.Prefab != prefab
                    || state.CustomData is null || state.Quality < 1
                    || state.Quality > (ordinaryItem.m_shared?.m_maxQuality ?? 1)
                    || state.Durability < 0f || float.IsNaN(state.Durability) || float.IsInfinity(state.Durability))
                    throw new InvalidDataException("Invalid saved weapon loot state.");

                // Restore changes ordinaryItem in place, so the same object is returned below.
                state.Restore(ordinaryItem);
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException)
            {
                // Corrupt state is neither rerolled nor overwritten: the unchanged ordinary item
                // is returned and the stored string stays on the ZDO.
                _logger.LogWarning($"Could not restore saved loot for '{prefab}'; dropping an ordinary weapon without rerolling. {ex.Message}");
            }

            return ordinaryItem;
        }

        // When the enemy has no options entry, null is passed to the enchanter.
        _options.Enemies.TryGetValue(enemyId, out var enemyOptions);
        // Falls back to the ordinary item when Epic Loot is disallowed, the integration is absent,
        // or Enchant returns null.
        var item = (_options.AllowEpicLoot ? _epicLoot?.Enchant(enemy, ordinaryItem, enemyOptions) : null) ?? ordinaryItem;
        // State is saved even for an unenchanted item, so later calls restore it instead of
        // rolling again.
        enemyZdo.Set(key, JsonSerializer.Serialize(EnemyWeaponLootState.Capture(prefab, item)));
        return item;
    }
}

internal sealed class EnemyWeaponLootState
{
    public int Version { get; set; } = 1;
    public string Prefab { get; set; } = "";
    public int Quality { get; set; }
    public float Durability { get; set; }
    public int Variant { get; set; }
    public Dictionary<string, string> CustomData { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Custom data is copied into a new ordinal dictionary, so later edits to the item do not
    /// change the captured state.
    /// </summary>
    internal static EnemyWeaponLootState Capture(string prefab, ItemData item) => new()
    {
        Prefab = prefab,
        Quality = item.m_quality,
        Durability = item.m_durability,
        Variant = item.m_variant,
        CustomData = new Dictionary<string, string>(item.m_customData, StringComparer.Ordinal),
    };

    internal void Restore(ItemData item)
    {
        item.m_quality = Quality;
        item.m_durability = Durability;
        item.m_variant = Variant;
        // A fresh dictionary is created here too, so the item and this state never share one
        // dictionary.
        item.m_customData = new Dictionary<string, string>(CustomData, StringComparer.Ordinal);
    }
}
