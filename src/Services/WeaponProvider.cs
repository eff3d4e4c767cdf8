/*
 * Resolves which weapon rule and enemy options apply to a humanoid, turns skill levels into chance
 * multipliers, and builds the item data used when a weapon is knocked away. Enemy lookups go
 * through the rule catalog first and then require an enabled entry in the configured Enemies map
 * under the resolved id. Enemy drops are cloned from the rule's drop prefab while keeping the
 * source weapon's quality, durability and variant. Player drops are clones of the player's own
 * item. RestoreEnemyCombatData copies combat stats back onto a weapon that is returned.
 */
using HarmonyLib;
using UnityEngine;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Rules;

namespace Weaponbreaker.Breaker.Services
{
    internal sealed class WeaponProvider
    {
        private readonly WeaponbreakerOptions _configuration;
        private readonly WeaponRuleCatalog _ruleCatalog;

        public WeaponProvider(WeaponbreakerOptions configuration, WeaponRuleCatalog ruleCatalog)
        {
            _configuration = configuration;
            _ruleCatalog = ruleCatalog;
        }

        /// <summary>
        /// The weapon out value is always the current weapon, even on failure, and rule or options
        /// can be partly filled when a later check fails. Callers should only use the outputs when
        /// the method returns true.
        /// </summary>
        public bool TryGetEnemyWeapon(Humanoid enemy, out ItemDrop.ItemData weapon, out WeaponRule rule,
            out EnemyOptions ruleOptions)
        {
            weapon = enemy.GetCurrentWeapon();
            rule = null;
            ruleOptions = null;
            return IsEnemyWeapon(weapon) && _ruleCatalog.TryResolve(enemy, weapon, out rule) &&
                   _configuration.Enemies.TryGetValue(rule.EnemyId, out ruleOptions) && ruleOptions.Enabled;
        }

        public bool TryGetEnemyConfig(Humanoid enemy, out EnemyDefinition definition, out EnemyOptions options)
        {
            definition = null;
            options = null;
            return _ruleCatalog.TryResolveEnemy(enemy, out definition) &&
                   _configuration.Enemies.TryGetValue(definition.Id, out options) && options.Enabled;
        }

        public static float GetOffensiveSkillMultiplier(Character character, ItemDrop.ItemData item)
        {
            return GetSkillMultiplier(character.GetSkillLevel(GetSkillType(item)), true);
        }

        public static float GetDefensiveSkillMultiplier(Character character, ItemDrop.ItemData item)
        {
            return GetSkillMultiplier(character.GetSkillLevel(GetSkillType(item)), false);
        }

        /// <summary>
        /// Returns null when ObjectDB is unavailable or the rule's prefab has no ItemDrop data. For
        /// example, a source at quality 4 whose drop has a max quality of 3 yields quality 3.
        /// Durability is capped at the clone's maximum, and the stack is forced to 1.
        /// </summary>
        public ItemDrop.ItemData CreateEnemyDropData(ItemDrop.ItemData sourceWeapon, WeaponRule rule)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(rule.DropPrefab);
            ItemDrop itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop?.m_itemData == null)
                return null;

            ItemDrop.ItemData dropData = itemDrop.m_itemData.Clone();
            dropData.m_quality =
                Mathf.Clamp(sourceWeapon.m_quality, 1, dropData.m_shared?.m_maxQuality ?? 1);
            dropData.m_durability = Mathf.Min(sourceWeapon.m_durability, dropData.GetMaxDurability());
            dropData.m_variant = sourceWeapon.m_variant;
            dropData.m_stack = 1;
            return dropData;
        }

        public ItemDrop.ItemData CreatePlayerDropData(ItemDrop.ItemData sourceWeapon)
        {
            // Returns null unless the source has a drop prefab carrying an ItemDrop; otherwise the
            // player's exact item is cloned.
            return sourceWeapon.m_dropPrefab?.GetComponent<ItemDrop>() == null ? null : sourceWeapon.Clone();
        }

        /// <summary>
        /// The returned weapon is given the same shared data object as the original, not a copy,
        /// along with the original's quality, durability and variant.
        /// </summary>
        public void RestoreEnemyCombatData(ItemDrop.ItemData returnedWeapon, ItemDrop.ItemData originalCombatWeapon)
        {
            returnedWeapon.m_shared = originalCombatWeapon.m_shared;
            returnedWeapon.m_quality = originalCombatWeapon.m_quality;
            returnedWeapon.m_durability = originalCombatWeapon.m_durability;
            returnedWeapon.m_variant = originalCombatWeapon.m_variant;
        }

        /// <summary>
        /// A null item or null shared data yields false.
        /// </summary>
        public static bool IsEnemyWeapon(ItemDrop.ItemData item)
        {
            return item?.m_shared?.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon
                or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Attach_Atgeir
                or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        public static bool IsPlayerDisarmableWeapon(ItemDrop.ItemData item)
        {
            // Bows can be knocked from players, although the enemy path excludes them.
            return IsEnemyWeapon(item) || item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        private static Skills.SkillType GetSkillType(ItemDrop.ItemData item)
        {
            // Shields are scored with Blocking skill. Other items use their own skill type,
            // falling back to Unarmed when shared data is missing.
            return item.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Shield
                ? Skills.SkillType.Blocking
                : item.m_shared?.m_skillType ?? Skills.SkillType.Unarmed;
        }

        private static float GetSkillMultiplier(float skillLevel, bool offensive)
        {
            // Below 25 the offensive multiplier rises from 0.75 to 1 while the defensive
            // multiplier falls from 1.25 to 1. Above 25 they move on to 1.25 and 0.75. For
            // example, skill 10 gives t 0.4, so 0.85 offensive and 1.15 defensive; skill 55 gives
            // 0.4 normalized, so 1.1 and 0.9.
            skillLevel = Mathf.Clamp(skillLevel, 0f, 100f);

            if (skillLevel <= 25f)
            {
                float t = skillLevel / 25f;
                return offensive ? Mathf.Lerp(0.75f, 1f, t) : Mathf.Lerp(1.25f, 1f, t);
            }

            float normalized = (skillLevel - 25f) / 75f;
            return offensive ? Mathf.Lerp(1f, 1.25f, normalized) : Mathf.Lerp(1f, 0.75f, normalized);
        }
    }
}
