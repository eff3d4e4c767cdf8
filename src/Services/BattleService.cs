/*
 * Routes combat events to the two disarm services. A perfect parry always goes to the enemy path.
 * A health reduction goes to the player path or the enemy path depending on whether the damaged
 * character is a player.
 */
using Weaponbreaker.Breaker.Configuration;

namespace Weaponbreaker.Breaker.Services
{
    internal sealed class BattleService
    {
        private readonly EnemyDisarmService _enemyDisarm;
        private readonly PlayerDisarmService _playerDisarm;

        public BattleService(EnemyDisarmService enemyDisarm, PlayerDisarmService playerDisarm)
        {
            _enemyDisarm = enemyDisarm;
            _playerDisarm = playerDisarm;
        }

        public void OnPerfectParry(Humanoid defender, HitData hit, Character attacker, ItemDrop.ItemData blocker)
        {
            _enemyDisarm.TryFromPerfectParry(defender, hit, attacker, blocker);
        }

        /// <summary>
        /// A damaged player may lose their own weapon. Any other target is passed on as a possible
        /// hidden bow hit, which the enemy service only acts on for non-player humanoids.
        /// </summary>
        public void OnHealthReduced(Character target, HitData hit, Character attacker, bool blockedByShield)
        {
            if (target is Player player)
                _playerDisarm.TryFromRealDamage(player, hit, attacker, blockedByShield);
            else
                _enemyDisarm.TryFromHiddenBowHit(target, hit, attacker);
        }
    }
}
