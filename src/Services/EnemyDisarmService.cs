/*
 * Decides whether an enemy humanoid has its weapon knocked away by a perfect parry or by a
 * sneaking player's bow shot. Each entry point first filters out disabled settings, players, dead
 * enemies, enemies this instance does not own, enemies already holding a disarmed fallback weapon,
 * and weapons without a matching rule. The chance is then the enemy's configured disarm chance
 * times a trigger multiplier times the hitter's offensive skill multiplier. TryDisarm rolls that
 * chance once and hands the actual drop to the weapon state service, logging only when the drop
 * succeeds.
 */
using BepInEx.Logging;
using UnityEngine;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Rules;

namespace Weaponbreaker.Breaker.Services
{
    internal sealed class EnemyDisarmService
    {
        /// <summary>
        /// Doubles the configured chance for hidden bow hits. For example, a 0.2 base chance at
        /// skill 25 becomes 0.4.
        /// </summary>
        private const float HiddenBowDisarmChanceMultiplier = 2f;
        private readonly WeaponbreakerOptions _configuration;
        private readonly WeaponProvider _weaponProvider;
        private readonly WeaponStateService _weaponState;
        private readonly ManualLogSource _logger;

        public EnemyDisarmService(
            WeaponbreakerOptions configuration,
            WeaponProvider weaponProvider,
            WeaponStateService weaponState,
            ManualLogSource logger)
        {
            _configuration = configuration;
            _weaponProvider = weaponProvider;
            _weaponState = weaponState;
            _logger = logger;
        }

        public void TryFromPerfectParry(Humanoid defender, HitData hit, Character attacker, ItemDrop.ItemData blocker)
        {
            // A ranged hit that was perfectly parried never disarms. A blocker without shared data
            // is rejected here because GetParryChanceMultiplier reads its item type.
            if (!_configuration.Enabled || !_configuration.EnemyDisarmEnabled || hit == null ||
                attacker is not Humanoid enemy || enemy.IsPlayer() || enemy.IsDead() || !enemy.IsOwner() ||
                _weaponState.HasDisarmedFallbackWeapon(enemy) || hit.m_ranged ||
                blocker?.m_shared == null)
                return;

            if (!_weaponProvider.TryGetEnemyWeapon(
                    enemy,
                    out ItemDrop.ItemData weapon,
                    out WeaponRule rule,
                    out EnemyOptions ruleOptions))
            {
                // When no rule matches, the current weapon's name, prefab and type are logged to
                // show what failed to match, and nothing is dropped.
                ItemDrop.ItemData currentWeapon = enemy.GetCurrentWeapon();
                string weaponName = currentWeapon?.m_shared?.m_name;
                string weaponPrefab = currentWeapon?.m_dropPrefab != null ? currentWeapon.m_dropPrefab.name : null;
                _logger.LogWarning(
                    "Perfect parry target '"
                    + enemy.name
                    + "' has no supported weapon rule. weaponName='"
                    + weaponName
                    + "', weaponPrefab='"
                    + weaponPrefab
                    + "', weaponType='"
                    + currentWeapon?.m_shared?.m_itemType
                    + "'.");
                return;
            }

            // For example, with a base chance of 0.2, a two-handed blocker (1.25) and defender
            // skill 100 (1.25), the chance is 0.3125. A shield at skill 25 gives 0.2 × 0.25 × 1 =
            // 0.05.
            float chance = ruleOptions.EnemyWeaponDisarmChance
                           * GetParryChanceMultiplier(blocker)
                           * WeaponProvider.GetOffensiveSkillMultiplier(defender, blocker);
            TryDisarm(enemy, weapon, rule, chance, "perfect parry");
        }

        public void TryFromHiddenBowHit(Character target, HitData hit, Character attacker)
        {
            // The hit counts only if it is a ranged hit from a sneaking player holding a bow and
            // the backstab bonus is above 1. The rule lookup is the last condition, so its out
            // values are only used when it succeeds.
            if (!_configuration.Enabled || !_configuration.EnemyDisarmEnabled ||
                target is not Humanoid enemy || enemy.IsPlayer() || enemy.IsDead() || !enemy.IsOwner() ||
                _weaponState.HasDisarmedFallbackWeapon(enemy) || attacker is not Player player ||
                !player.IsSneaking() || !hit.m_ranged || hit.m_backstabBonus <= 1f ||
                player.GetCurrentWeapon()?.m_shared?.m_itemType != ItemDrop.ItemData.ItemType.Bow ||
                !_weaponProvider.TryGetEnemyWeapon(enemy, out ItemDrop.ItemData weapon, out WeaponRule rule,
                    out EnemyOptions ruleOptions))
                return;

            // The skill multiplier uses the player's current weapon, so the bow's skill level
            // scales the chance.
            float chance = ruleOptions.EnemyWeaponDisarmChance
                           * HiddenBowDisarmChanceMultiplier
                           * WeaponProvider.GetOffensiveSkillMultiplier(player, player.GetCurrentWeapon());
            TryDisarm(enemy, weapon, rule, chance, "hidden bow hit");
        }

        private void TryDisarm(
            Humanoid enemy,
            ItemDrop.ItemData weapon,
            WeaponRule rule,
            float chance,
            string reason)
        {
            // A chance of zero or below returns without rolling. Chances above 1 are clamped to 1,
            // and since Random.value never exceeds 1, those always pass.
            if (chance <= 0f || UnityEngine.Random.value > Mathf.Clamp01(chance))
                return;

            // The drop itself can still fail inside the weapon state service, and in that case
            // nothing is logged.
            if (_weaponState.TryDropEnemyWeapon(enemy, weapon, rule))
                _logger.LogInfo("Disarmed '" + enemy.name + "' by " + reason + ".");
        }

        private static float GetParryChanceMultiplier(ItemDrop.ItemData blocker)
        {
            // A shield parry quarters the chance, two-handed weapons and atgeirs raise it by a
            // quarter, and one-handed weapons leave it unchanged. Any other blocker type gives 0,
            // which TryDisarm rejects before rolling.
            return blocker.m_shared.m_itemType switch
            {
                ItemDrop.ItemData.ItemType.Shield => 0.25f,
                ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Attach_Atgeir
                    or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => 1.25f,
                ItemDrop.ItemData.ItemType.OneHandedWeapon => 1f,
                _ => 0f
            };
        }
    }
}
