/*
 * Rolls whether an enemy's hit disarms the local player. TryFromRealDamage exits unless the damage
 * was not shield-blocked, both settings are enabled, and the attacker is a live non-player
 * Humanoid with an enemy config whose PlayerDisarmChance is positive. The player must be owned
 * locally and hold a disarmable weapon that is in their inventory. The chance is scaled by a
 * defensive skill multiplier taken from the dual-wield integration when allowed, or from
 * WeaponProvider otherwise. On success, WeaponStateService drops the weapon.
 */
using System;
using UnityEngine;
using BepInEx.Logging;
using Weaponbreaker.Breaker.Compatibility.DualWield;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Rules;
using Weaponbreaker.Breaker.Services.Weapons;
using static ItemDrop;

namespace Weaponbreaker.Breaker.Services.Disarming;

internal sealed class PlayerDisarmService
{
    private readonly WeaponbreakerOptions _configuration;
    private readonly WeaponProvider _weaponProvider;
    private readonly WeaponStateService _weaponState;
    private readonly DualWieldIntegration _dualWield;
    private readonly ManualLogSource _logger;

    public PlayerDisarmService(
        WeaponbreakerOptions configuration,
        WeaponProvider weaponProvider,
        WeaponStateService weaponState,
        DualWieldIntegration dualWield,
        ManualLogSource logger)
    {
        _configuration = configuration;
        _weaponProvider = weaponProvider;
        _weaponState = weaponState;
        _dualWield = dualWield;
        _logger = logger;
    }

    public void TryFromRealDamage(Player player, HitData hit, Character attacker, bool blockedByShield)
    {
        if (blockedByShield || !_configuration.Enabled || !_configuration.PlayerDisarmEnabled || player is null || hit is null
            || attacker is not Humanoid enemy || enemy.IsPlayer() || enemy.IsDead() || !player.IsOwner()
            || !_weaponProvider.TryGetEnemyConfig(enemy, out _, out var enemyConfig)
            || !WeaponProvider.IsPlayerDisarmableWeapon(player.GetCurrentWeapon())
            || enemyConfig.PlayerDisarmChance <= 0f)
            return;

        var weapon = player.GetCurrentWeapon();
        var inventory = player.GetInventory();
        // Unarmed pseudo-weapons and items no longer in the inventory are excluded before rolling.
        if (weapon is null || WeaponProvider.IsUnarmedWeapon(weapon) || inventory is null || !inventory.ContainsItem(weapon))
        {
            return;
        }

        // WeaponProvider's multiplier is used when dual wield is disallowed or the integration
        // supplies no value.
        var defensiveMultiplier = _configuration.AllowDualWield && _dualWield.TryGetDefensiveSkillMultiplier(player, weapon, out var multiplier)
            ? multiplier
            : WeaponProvider.GetDefensiveSkillMultiplier(player, weapon);

        var chance = enemyConfig.PlayerDisarmChance * defensiveMultiplier;
        // For example, a configured 0.1 with a defensive multiplier of 0.8 gives 0.08, so any roll
        // above 0.08 leaves the weapon in hand.
        if (UnityEngine.Random.value > Mathf.Clamp01(chance)) return;

        if (_weaponState.TryDropPlayerWeapon(player, enemy))
        {
            _logger.LogInfo($"Enemy '{enemy.name}' disarmed the player.");
        }
    }
}
