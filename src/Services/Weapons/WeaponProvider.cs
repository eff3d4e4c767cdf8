/*
 * Decides which held items count as weapons for disarming, matches an enemy's weapon to a catalog
 * rule and its per-enemy options, builds the item data used when a weapon drops or goes back to an
 * enemy, and turns skill levels into damage multipliers. The two lookup methods follow the same
 * chain: a catalog lookup, then the options dictionary keyed by the enemy id, then the Enabled
 * flag, stopping at the first miss. The drop builders return new item data and leave the source
 * weapon as it was. The static classifiers and multipliers need no instance state.
 */
using System;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Rules;

namespace Weaponbreaker.Breaker.Services.Weapons;

internal sealed class WeaponProvider
{
    private readonly WeaponbreakerOptions _configuration;
    private readonly WeaponRuleCatalog _ruleCatalog;

    public WeaponProvider(WeaponbreakerOptions configuration, WeaponRuleCatalog ruleCatalog)
    {
        _configuration = configuration;
        _ruleCatalog = ruleCatalog;
    }

    public bool TryGetEnemyWeapon(
        Humanoid enemy,
        out ItemDrop.ItemData? weapon,
        out WeaponRule? rule,
        out EnemyOptions? ruleOptions
    )
    {
        // The weapon is read before any check, so callers get the current weapon even when the
        // method returns false.
        weapon = enemy.GetCurrentWeapon();
        rule = null;
        ruleOptions = null;
        // Short-circuit order matters because each step uses the previous step's result. On a
        // false return, rule and ruleOptions may still hold values from the steps that succeeded,
        // for example a matched rule whose options are disabled.
        if (
            !IsEnemyWeapon(weapon)
            || !_ruleCatalog.TryResolve(enemy, weapon!, out rule)
            || !_configuration.Enemies.TryGetValue(rule!.EnemyId, out ruleOptions)
            || !ruleOptions.Enabled
        )
        {
            return false;
        }

        return true;
    }

    public bool TryGetEnemyConfig(
        Humanoid enemy,
        out EnemyDefinition? definition,
        out EnemyOptions? options
    )
    {
        definition = null;
        options = null;
        if (
            !_ruleCatalog.TryResolveEnemy(enemy, out definition)
            || !_configuration.Enemies.TryGetValue(definition.Id, out options)
            || !options.Enabled
        )
        {
            return false;
        }

        return true;
    }

    public static float GetOffensiveSkillMultiplier(Character character, ItemDrop.ItemData item)
    {
        // The skill is taken from the item itself, or from Blocking for shields, and then mapped
        // through the offensive curve of GetSkillMultiplier.
        return GetSkillMultiplier(character.GetSkillLevel(GetSkillType(item)), true);
    }

    public static float GetOffensiveSkillMultiplier(float skillLevel)
    {
        return GetSkillMultiplier(skillLevel, true);
    }

    public static float GetDefensiveSkillMultiplier(Character character, ItemDrop.ItemData item)
    {
        var skillLevel = UnityEngine.Mathf.Clamp(
            character.GetSkillLevel(GetSkillType(item)),
            0.0f,
            100.0f
        );
        // Unlike GetSkillMultiplier, this is one straight line from 1.0 at skill 0 down to 0.25 at
        // skill 100. For example, skill 50 gives 0.625.
        return UnityEngine.Mathf.Lerp(1.0f, 0.25f, skillLevel / 100.0f);
    }

    public ItemDrop.ItemData? CreateEnemyDropData(
        ItemDrop.ItemData sourceWeapon,
        WeaponRule rule
    )
    {
        // Returns null if there is no ObjectDB instance, if no prefab exists under the rule's drop
        // name, or if that prefab has no ItemDrop with item data.
        var prefab = ObjectDB.instance?.GetItemPrefab(rule.DropPrefab);
        var itemDrop = prefab?.GetComponent<ItemDrop>();
        if (itemDrop?.m_itemData is null)
        {
            return null;
        }

        // The prefab's item data is cloned and then changed, so the prefab's own instance is not
        // edited.
        var dropData = itemDrop.m_itemData.Clone();
        dropData.m_dropPrefab = prefab;
        // Quality is kept within 1 and the drop item's maxQuality, which falls back to 1 when
        // shared data is missing. For example, source quality 4 with a max of 3 gives 3.
        dropData.m_quality = UnityEngine.Mathf.Clamp(
            sourceWeapon.m_quality,
            1,
            dropData.m_shared?.m_maxQuality ?? 1
        );
        // The cap is computed on dropData after its quality is set, so it is the clamped quality's
        // maximum that limits the source durability.
        dropData.m_durability = UnityEngine.Mathf.Min(
            sourceWeapon.m_durability,
            dropData.GetMaxDurability()
        );
        dropData.m_variant = sourceWeapon.m_variant;
        dropData.m_stack = 1;
        return dropData;
    }

    public ItemDrop.ItemData? CreatePlayerDropData(ItemDrop.ItemData sourceWeapon)
    {
        if (IsUnarmedWeapon(sourceWeapon))
        {
            return null;
        }

        // Unarmed items and items whose drop prefab lacks an ItemDrop component produce no drop.
        // Every other item is returned as a clone of itself.
        return sourceWeapon.m_dropPrefab?.GetComponent<ItemDrop>() is null
            ? null
            : sourceWeapon.Clone();
    }

    public void RestoreEnemyCombatData(
        ItemDrop.ItemData returnedWeapon,
        ItemDrop.ItemData originalCombatWeapon
    )
    {
        // Only shared data, quality, durability and variant are overwritten from the saved combat
        // weapon. All other fields of returnedWeapon stay as they are.
        returnedWeapon.m_shared = originalCombatWeapon.m_shared;
        returnedWeapon.m_quality = originalCombatWeapon.m_quality;
        returnedWeapon.m_durability = originalCombatWeapon.m_durability;
        returnedWeapon.m_variant = originalCombatWeapon.m_variant;
    }

    public static bool IsEnemyWeapon(ItemDrop.ItemData? item)
    {
        // A null item or null shared data fails the pattern and counts as not an enemy weapon.
        return item?.m_shared?.m_itemType is
            ItemDrop.ItemData.ItemType.OneHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.Attach_Atgeir
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    }

    public static bool IsPlayerDisarmableWeapon(ItemDrop.ItemData? item)
    {
        // Players can also lose bows, which enemies cannot. Unarmed items are excluded first.
        return !IsUnarmedWeapon(item)
            && (
                IsEnemyWeapon(item)
                || item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Bow
            );
    }

    public static bool IsUnarmedWeapon(ItemDrop.ItemData? item)
    {
        // A null item counts as unarmed, so callers treat a missing item the same as bare hands.
        if (item is null || item.m_shared?.m_skillType == Skills.SkillType.Unarmed)
        {
            return true;
        }

        // If the skill type does not show unarmed, the prefab name and the shared display name are
        // checked, ignoring case. A null name never matches.
        string? prefabName = item.m_dropPrefab?.name;
        return string.Equals(prefabName, "Unarmed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.m_shared?.m_name, "$item_unarmed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.m_shared?.m_name, "Unarmed", StringComparison.OrdinalIgnoreCase);
    }

    private static Skills.SkillType GetSkillType(ItemDrop.ItemData item)
    {
        if (item.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            return Skills.SkillType.Blocking;
        }

        return item.m_shared?.m_skillType ?? Skills.SkillType.Unarmed;
    }

    /// <summary>
    /// Skill is clamped to 0–100. From 0 to 25 the offensive value rises 0.75→1.0, and from 25 to
    /// 100 it rises 1.0→1.25. The non-offensive values mirror these around 1.0. For example, skill
    /// 10 gives t=0.4 and 0.85; skill 55 gives higherT=0.4 and 1.1.
    /// </summary>
    private static float GetSkillMultiplier(float skillLevel, bool offensive)
    {
        skillLevel = UnityEngine.Mathf.Clamp(skillLevel, 0.0f, 100.0f);
        if (skillLevel <= 25.0f)
        {
            var t = skillLevel / 25.0f;
            return offensive
                ? UnityEngine.Mathf.Lerp(0.75f, 1.0f, t)
                : UnityEngine.Mathf.Lerp(1.25f, 1.0f, t);
        }

        var higherT = (skillLevel - 25.0f) / 75.0f;
        return offensive
            ? UnityEngine.Mathf.Lerp(1.0f, 1.25f, higherT)
            : UnityEngine.Mathf.Lerp(1.0f, 0.75f, higherT);
    }
}
