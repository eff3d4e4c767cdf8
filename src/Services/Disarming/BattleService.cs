/*
 * Routes combat events to the two disarm services and holds no state of its own. Perfect parries
 * always go to the enemy service. Health loss is split by who was hit: a Player goes to the
 * player-disarm check, and any other character goes to the enemy bow-hit check.
 */
using UnityEngine;
using BepInEx.Logging;
using Weaponbreaker.Breaker.Compatibility.DualWield;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Rules;
using Weaponbreaker.Breaker.Services.Weapons;
using static ItemDrop;

namespace Weaponbreaker.Breaker.Services.Disarming;

internal sealed class BattleService
{
    private readonly EnemyDisarmService _enemyDisarm;
    private readonly PlayerDisarmService _playerDisarm;

    public BattleService(EnemyDisarmService enemyDisarm, PlayerDisarmService playerDisarm)
    {
        _enemyDisarm = enemyDisarm;
        _playerDisarm = playerDisarm;
    }

    public void OnPerfectParry(Humanoid defender, HitData hit, Character attacker, ItemData blocker)
        => _enemyDisarm.TryFromPerfectParry(defender, hit, attacker, blocker);

    public void OnHealthReduced(Character target, HitData hit, Character attacker, bool blockedByShield, bool backstabApplied)
    {
        // Only the player branch uses blockedByShield, and only the enemy branch uses
        // backstabApplied.
        if (target is Player player) _playerDisarm.TryFromRealDamage(player, hit, attacker, blockedByShield);
        else _enemyDisarm.TryFromBowHit(target, hit, attacker, backstabApplied);
    }
}
