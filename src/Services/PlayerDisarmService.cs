/*
 * Lets an enemy knock the player's weapon away when it deals damage that a shield did not block.
 * After a chain of guards, the chance is the enemy's configured PlayerDisarmChance scaled by the
 * player's defensive skill multiplier. The chance is rolled once, and WeaponStateService performs
 * the drop, with a log entry only on success.
 */
using BepInEx.Logging;
using UnityEngine;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Rules;

namespace Weaponbreaker.Breaker.Services
{
    internal sealed class PlayerDisarmService
    {
        private readonly WeaponbreakerOptions _configuration;
        private readonly WeaponProvider _weaponProvider;
        private readonly WeaponStateService _weaponState;
        private readonly ManualLogSource _logger;

        public PlayerDisarmService(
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

        public void TryFromRealDamage(Player player, HitData hit, Character attacker, bool blockedByShield)
        {
            // The attacker must be a living non-player humanoid with an enabled enemy config. The
            // player must own their character and hold a melee weapon or a bow. A chance of zero
            // or below stops the check before any roll.
            if (blockedByShield || !_configuration.Enabled || !_configuration.PlayerDisarmEnabled ||
                player == null || hit == null || attacker is not Humanoid enemy || enemy.IsPlayer() ||
                enemy.IsDead() || !player.IsOwner() ||
                !_weaponProvider.TryGetEnemyConfig(enemy, out EnemyDefinition _, out EnemyOptions enemyOptions) ||
                !WeaponProvider.IsPlayerDisarmableWeapon(player.GetCurrentWeapon()) ||
                enemyOptions.PlayerDisarmChance <= 0f)
                return;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // For example, a chance of 0.1 becomes 0.125 at skill 0, stays 0.1 at skill 25, and
            // falls to 0.075 at skill 100.
            float chance = enemyOptions.PlayerDisarmChance * WeaponProvider.GetDefensiveSkillMultiplier(player, weapon);
            if (Random.value > Mathf.Clamp01(chance))
                return;

            // The drop can still fail, in which case no log line is written.
            if (_weaponState.TryDropPlayerWeapon(player, enemy))
                _logger.LogInfo("Enemy '" + enemy.name + "' disarmed the player.");
        }
    }
}
