/*
 * Defines two immutable records that describe which enemies and weapons the disarm mechanic
 * recognises. WeaponRule ties an enemy to a weapon name fragment, its aliases, a drop prefab and
 * default disarm chances. EnemyDefinition holds per-enemy defaults, including whether the enemy
 * can drop a weapon at all and an Epic Loot enchant chance. Every value is set once in a
 * constructor and exposed through getters only.
 */
using System.Collections.Generic;
using System.Linq;

namespace Weaponbreaker.Breaker.Rules;

internal sealed class WeaponRule
{
    public WeaponRule(string id, string enemyId, string enemyPrefabPart, string weaponNamePart, string dropPrefab,
        float defaultEnemyWeaponDisarmChance, float defaultPlayerDisarmChance, bool suppressWeaponGroup = false,
        string fallbackWeaponNamePart = null,
        params string[] weaponAliases)
    {
        Id = id;
        EnemyId = enemyId;
        EnemyPrefabPart = enemyPrefabPart;
        WeaponNamePart = weaponNamePart;
        DropPrefab = dropPrefab;
        DefaultEnemyWeaponDisarmChance = defaultEnemyWeaponDisarmChance;
        DefaultPlayerDisarmChance = defaultPlayerDisarmChance;
        SuppressWeaponGroup = suppressWeaponGroup;
        FallbackWeaponNamePart = fallbackWeaponNamePart;
        // The primary name part always comes first, followed by the aliases in order. For example,
        // part "A" with aliases "B" and "C" gives ["A","B","C"]. With no aliases the list holds
        // the primary part alone.
        WeaponNameParts = new[] { weaponNamePart }.Concat(weaponAliases).ToArray();
    }

    public string Id { get; }
    public string EnemyId { get; }
    public string EnemyPrefabPart { get; }
    public string WeaponNamePart { get; }
    public IReadOnlyList<string> WeaponNameParts { get; }
    public bool SuppressWeaponGroup { get; }
    public string FallbackWeaponNamePart { get; }
    public string DropPrefab { get; }
    public float DefaultEnemyWeaponDisarmChance { get; }
    public float DefaultPlayerDisarmChance { get; }
}

internal sealed class EnemyDefinition
{
    /// <summary>
    /// When the optional arguments are omitted, the Epic Loot enchant chance is 0 and there is no
    /// config parent.
    /// </summary>
    public EnemyDefinition(
        string id,
        string enemyPrefabPart,
        bool canDropWeapon,
        float defaultEnemyWeaponDisarmChance,
        float defaultPlayerDisarmChance,
        float defaultEpicLootEnchantChance = 0f,
        string configParentId = null,
        params string[] prefabAliases)
    {
        Id = id;
        EnemyPrefabPart = enemyPrefabPart;
        CanDropWeapon = canDropWeapon;
        DefaultEnemyWeaponDisarmChance = defaultEnemyWeaponDisarmChance;
        DefaultPlayerDisarmChance = defaultPlayerDisarmChance;
        DefaultEpicLootEnchantChance = defaultEpicLootEnchantChance;
        ConfigParentId = configParentId;
        // The params array is stored as given, so when no aliases are passed this is an empty
        // array, not null.
        PrefabAliases = prefabAliases;
    }

    public string Id { get; }
    public string EnemyPrefabPart { get; }
    public string ConfigParentId { get; }
    public IReadOnlyList<string> PrefabAliases { get; }
    public bool CanDropWeapon { get; }
    public float DefaultEnemyWeaponDisarmChance { get; }
    public float DefaultPlayerDisarmChance { get; }
    public float DefaultEpicLootEnchantChance { get; }
}
