/*
 * Decides whether a player's perfect parry or bow hit knocks the weapon out of an enemy's hands. A
 * parry enters on the defending player's peer. If that peer does not own the enemy, the event goes
 * to ForwardParry; otherwise TryOwnedPerfectParry runs locally. Both paths re-check configuration,
 * ownership and whether the enemy is already disarmed. They then look up the enemy's weapon rule,
 * multiply the configured base chance by blocker or bow factors and a skill factor, and call
 * TryDisarm. TryDisarm rolls and asks WeaponStateService to drop the weapon. FulingSpearParry
 * limits ranged parries to Fuling spearmen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx.Logging;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Rules;
using Weaponbreaker.Breaker.Services.Weapons;
using static ItemDrop;

namespace Weaponbreaker.Breaker.Services.Disarming;

internal sealed class EnemyDisarmService
{
    /// <summary>
    /// Bow hits that arrive with a backstab double the configured chance, while ordinary bow hits
    /// scale it by 0.6.
    /// </summary>
    private const float HiddenBowDisarmChanceMultiplier = 2f;
    private const float OrdinaryBowDisarmChanceMultiplier = 0.6f;

    private readonly WeaponbreakerOptions _configuration;
    private readonly WeaponProvider _weaponProvider;
    private readonly WeaponStateService _weaponState;
    private readonly ManualLogSource _logger;
    /// <summary>
    /// This is assigned from outside; while it is null, parries against enemies owned by another
    /// peer are dropped without effect.
    /// </summary>
    internal Action<Humanoid, Humanoid, ItemData, bool> ForwardParry { get; set; }

    public EnemyDisarmService(WeaponbreakerOptions configuration, WeaponProvider weaponProvider, WeaponStateService weaponState, ManualLogSource logger)
    {
        _configuration = configuration;
        _weaponProvider = weaponProvider;
        _weaponState = weaponState;
        _logger = logger;
    }

    public void TryFromPerfectParry(Humanoid defender, HitData hit, Character attacker, ItemData blocker)
    {
        // A ranged hit counts only when the attacker is a supported spear thrower, and the blocker
        // needs shared data so its parry multiplier can be read.
        if (hit is null || attacker is not Humanoid enemy || enemy.IsPlayer() || enemy.IsDead()
            || hit.m_ranged && !FulingSpearParry.IsSupported(enemy)
            || blocker?.m_shared is null) return;

        // Only the peer that owns the defending player handles its parries.
        if (!defender.IsPlayer() || !defender.IsOwner()) return;

        // Enemies owned by another peer are handled by their owner.
        if (!enemy.IsOwner()) { ForwardParry?.Invoke(defender, enemy, blocker, hit.m_ranged); return; }
        // The skill factor is computed here from the defender and passed on as a plain number.
        var multiplier = WeaponProvider.GetOffensiveSkillMultiplier(defender, blocker);
        TryOwnedPerfectParry(enemy, blocker, multiplier, hit.m_ranged);
    }

    /// <summary>
    /// Needs no defender, because the skill multiplier arrives precomputed; only the enemy must be
    /// local, owned and alive. Each condition is checked again here before the roll.
    /// </summary>
    internal void TryOwnedPerfectParry(Humanoid enemy, ItemData blocker, float skillMultiplier, bool fulingSpearProjectile = false)
    {
        if (!_configuration.Enabled || !_configuration.EnemyDisarmEnabled)
        {
            _logger.LogInfo("[Parry] Skipped: host configuration disables enemy disarming.");
            return;
        }
        if (!enemy.IsOwner() || enemy.IsDead() || enemy.IsPlayer())
        {
            _logger.LogInfo($"[Parry] Skipped: enemy unavailable or owned by another peer; enemy={enemy.GetZDOID()}.");
            return;
        }
        if (_weaponState.HasDisarmedFallbackWeapon(enemy))
        {
            _logger.LogInfo($"[Parry] Skipped: enemy={enemy.GetZDOID()} already disarmed.");
            return;
        }
        if (fulingSpearProjectile && !FulingSpearParry.IsSupported(enemy))
        {
            _logger.LogInfo($"[Parry] Skipped: ranged target is not an equipped Fuling spearman; enemy={enemy.GetZDOID()}.");
            return;
        }
        if (!_weaponProvider.TryGetEnemyWeapon(enemy, out var weapon, out var rule, out var enemyConfig))
        {
            _logger.LogWarning($"Perfect parry target '{enemy.name}' has no supported weapon rule. weaponName='{enemy.GetCurrentWeapon()?.m_shared?.m_name}', weaponPrefab='{enemy.GetCurrentWeapon()?.m_dropPrefab?.name}', weaponType='{enemy.GetCurrentWeapon()?.m_shared?.m_itemType}'.");
            return;
        }

        // For example, a base of 0.2 with a two-handed blocker (1.25) and skill 1.1 gives 0.2 ×
        // 1.25 = 0.25, then × 1.1 = 0.275. Blocker types outside the table give 0, so TryDisarm
        // stops before rolling.
        var baseChance = enemyConfig.EnemyWeaponDisarmChance * GetParryChanceMultiplier(blocker);
        var chance = baseChance * skillMultiplier;
        _logger.LogInfo($"[Parry] Chance: enemy={enemy.GetZDOID()}, base={enemyConfig.EnemyWeaponDisarmChance:F3}, blockerMultiplier={GetParryChanceMultiplier(blocker):F3}, skillMultiplier={skillMultiplier:F3}, final={Mathf.Clamp01(chance):F3}.");
        TryDisarm(enemy, weapon, rule, chance, fulingSpearProjectile ? "Fuling spear projectile parry" : "perfect parry");
    }

    public void TryFromBowHit(Character target, HitData hit, Character attacker, bool backstabApplied)
    {
        // Only player-fired hits that use the Bows skill qualify; any other ranged skill is
        // ignored.
        if (target is not Humanoid enemy || attacker is not Player
            || !hit.m_ranged || hit.m_skill != Skills.SkillType.Bows) return;
        if (!_configuration.Enabled || !_configuration.EnemyDisarmEnabled || enemy.IsPlayer() || enemy.IsDead() || !enemy.IsOwner())
        {
            _logger.LogInfo($"[Bow] Skipped: enemy dead, non-owned, player or mechanic disabled; target={enemy.GetZDOID()}.");
            return;
        }
        if (_weaponState.HasDisarmedFallbackWeapon(enemy))
        {
            _logger.LogInfo($"[Bow] Skipped: enemy={enemy.GetZDOID()} already disarmed.");
            return;
        }

        // A non-finite launch skill level is discarded silently before it can reach the
        // multiplier.
        if (float.IsNaN(hit.m_skillLevel) || float.IsInfinity(hit.m_skillLevel)) return;
        if (!_weaponProvider.TryGetEnemyWeapon(enemy, out var weapon, out var rule, out var enemyConfig))
        { _logger.LogInfo($"[Bow] Skipped: target='{enemy.name}' has no enabled supported weapon rule; weapon='{enemy.GetCurrentWeapon()?.m_dropPrefab?.name}'."); return; }

        var bowMultiplier = backstabApplied ? HiddenBowDisarmChanceMultiplier : OrdinaryBowDisarmChanceMultiplier;
        var offensiveMultiplier = WeaponProvider.GetOffensiveSkillMultiplier(hit.m_skillLevel);
        // For example, a base of 0.2 with skill multiplier 1.0 gives 0.4 on a backstab and 0.12 on
        // an ordinary hit.
        var chance = enemyConfig.EnemyWeaponDisarmChance * bowMultiplier * offensiveMultiplier;
        _logger.LogInfo($"[Bow] Chance: enemy={enemy.GetZDOID()}, backstabApplied={backstabApplied}, base={enemyConfig.EnemyWeaponDisarmChance:F3}, bowMultiplier={bowMultiplier:F3}, launchSkill={hit.m_skillLevel:F1}, skillMultiplier={offensiveMultiplier:F3}, final={Mathf.Clamp01(chance):F3}.");
        TryDisarm(enemy, weapon, rule, chance, backstabApplied ? "hidden bow hit" : "bow hit");
    }

    private void TryDisarm(Humanoid enemy, ItemData weapon, WeaponRule rule, float chance, string reason)
    {
        var roll = UnityEngine.Random.value;
        // The log label comes from the reason text: both bow reasons contain "bow", while neither
        // parry reason does.
        var source = reason.Contains("bow") ? "Bow" : "Parry";
        // Zero or negative chances are tested separately because Random.value can return 0, which
        // would otherwise pass with a chance of 0. Chances above 1 are clamped, so they always
        // succeed.
        if (chance <= 0f || roll > Mathf.Clamp01(chance))
        {
            _logger.LogInfo($"[{source}] Roll failed: enemy={enemy.GetZDOID()}, reason={reason}, chance={Mathf.Clamp01(chance):F3}, roll={roll:F3}.");
            return;
        }

        // The failure text is used only for the log line below.
        if (_weaponState.TryDropEnemyWeapon(enemy, weapon, rule, out var failure))
        {
            _logger.LogInfo($"Disarmed '{enemy.name}' by {reason}.");
            return;
        }

        _logger.LogInfo($"[{source}] Drop skipped: enemy={enemy.GetZDOID()}, reason={failure}.");
    }

    /// <summary>
    /// Maps the blocker type to a parry factor: shields 0.25, one-handed weapons 1.0, and any other
    /// type 0. ParryEventRouter also relies on the 0 result to reject blockers that cannot parry.
    /// </summary>
    internal static float GetParryChanceMultiplier(ItemData blocker)
        => blocker.m_shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.Shield => 0.25f,
            // Two-handed weapons and atgeirs get the highest parry tier.
            ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Attach_Atgeir or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => 1.25f,
            ItemDrop.ItemData.ItemType.OneHandedWeapon => 1.00f,
            _ => 0f
        };
}

/// <summary>
/// Resolves an enemy and its weapon names through its own rule catalog to decide whether a ranged
/// parry is allowed.
/// </summary>
internal static class FulingSpearParry
{
    /// <summary>
    /// Maximum distance accepted for relayed projectile parries, compared with 12 for melee parries
    /// in ParryEventRouter.
    /// </summary>
    internal const float MaximumDistance = 60f;
    private static readonly WeaponRuleCatalog Catalog = new();

    internal static bool IsSupported(Humanoid enemy, ItemData weapon = null)
    {
        weapon ??= enemy.GetCurrentWeapon();
        // Checks both the drop prefab name and the item's shared name; a missing name becomes an
        // empty string rather than null.
        return weapon?.m_shared is not null && IsSupported(enemy.name, new[] { weapon.m_dropPrefab?.name ?? "", weapon.m_shared.m_name ?? "" });
    }

    internal static bool IsSupported(string enemyPrefab, IEnumerable<string> weaponNames)
        => Catalog.TryResolveWeapon(enemyPrefab, weaponNames, out var rule)
           && (rule.Id == "FulingSpear" || rule.Id == "FulingDeepNorthSpear");

    // Deep North goblins fall back to their own club variant.
    internal static string MeleeFallbackPrefab(Humanoid enemy)
        => enemy.name.Replace("(Clone)", "").Equals("GoblinDeepNorth", StringComparison.OrdinalIgnoreCase)
            ? "GoblinClubDeepNorth"
            : "GoblinClub";
}
