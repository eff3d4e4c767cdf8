/*
 * Disarms enemies and players by spawning their weapon as a world item and removing it from their
 * inventory, then walks a disarmed enemy back to that item. A successful TryDropEnemyWeapon arms
 * the enemy with a cloned fallback whose hits ScaleDisarmedEnemyDamage reduces. It also writes a
 * pending-drop id onto the enemy's ZDO, which the repeatedly called TryReturnToDroppedWeapon reads
 * to steer the enemy to the item, pick it up and restore its weapons and combat target. Durable
 * state (cooldowns, drop flags, pending drop) lives on network ZDOs and is written only while the
 * local peer owns them. Per-enemy bookkeeping lives in four in-memory dictionaries keyed by the
 * ZDOID string, and ResetSession clears all four.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Weaponbreaker.Breaker.Compatibility.DualWield;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Rules;
using Weaponbreaker.Breaker.Services.Disarming;
using Weaponbreaker.Breaker.Services.Loot;

namespace Weaponbreaker.Breaker.Services.Weapons;

/// <summary>
/// Every mutation of a character or drop is guarded by an ownership check, so only the owning peer
/// changes shared ZDO values.
/// </summary>
internal sealed class WeaponStateService
{
    /// <summary>
    /// Keys written on the dropped item's ZDO: the disarmed flags, the source or disarming enemy id
    /// and the pickup lock time.
    /// </summary>
    private const string DisarmedWeaponKey = "weaponbreaker.disarmed";
    private const string PlayerDisarmedWeaponKey = "weaponbreaker.playerDisarmed";
    private const string SourceEnemyKey = "weaponbreaker.sourceEnemy";
    private const string DisarmedByEnemyKey = "weaponbreaker.disarmedByEnemy";
    private const string PickupLockedUntilKey = "weaponbreaker.pickupLockedUntil";
    /// <summary>
    /// Keys written on the disarmed character's ZDO. The pending keys identify the drop the enemy
    /// should walk back to.
    /// </summary>
    private const string EnemyDisarmCooldownUntilKey = "weaponbreaker.disarmCooldownUntil";
    private const string PlayerDisarmCooldownUntilKey = "weaponbreaker.playerDisarmCooldownUntil";
    private const string PendingDropUserKey = "weaponbreaker.pendingDropUser";
    private const string PendingDropIdKey = "weaponbreaker.pendingDropId";
    private const string PendingReturnPositionKey = "weaponbreaker.pendingReturnPosition";
    private const string NextPickupAttemptKey = "weaponbreaker.nextPickupAttempt";
    /// <summary>
    /// Pickup attempts are throttled to at most one every half second of network time per enemy.
    /// </summary>
    private const double EnemyPickupSearchIntervalSeconds = 0.5;
    private const float EnemyPickupDistance = 1.5f;
    /// <summary>
    /// A saved target farther than this from the enemy is not reassigned; the boundary itself still
    /// counts as in range.
    /// </summary>
    private const float CombatTargetRestoreRadius = 30f;
    /// <summary>
    /// With this factor, a fallback hit of 40 slash deals 6 slash.
    /// </summary>
    private const float DisarmedFallbackDamageMultiplier = 0.15f;

    private readonly WeaponbreakerOptions _configuration;
    private readonly WeaponProvider _weaponProvider;
    private readonly EnemyWeaponLootService _enemyLoot;
    private readonly DualWieldIntegration _dualWield;
    private readonly ManualLogSource _logger;
    /// <summary>
    /// Target each enemy was fighting when it was disarmed, kept only while that target is alive.
    /// </summary>
    private readonly Dictionary<string, Character> _combatTargets = new(StringComparer.Ordinal);
    /// <summary>
    /// Enemies currently walking to their dropped weapon. Membership decides what
    /// TryReturnToDroppedWeapon reports while it is throttled or waiting.
    /// </summary>
    private readonly HashSet<string> _returningEnemies = new(StringComparer.Ordinal);
    /// <summary>
    /// An entry here marks an enemy as disarmed. It holds the cloned fallback and the ItemData it
    /// was cloned from.
    /// </summary>
    private readonly Dictionary<string, DisarmedWeaponState> _fallbackWeapons = new(StringComparer.Ordinal);
    /// <summary>
    /// Sister weapons taken out of the inventory at disarm, put back on pickup.
    /// </summary>
    private readonly Dictionary<string, SuspendedWeaponGroup> _suspendedGroups = new(StringComparer.Ordinal);

    public WeaponStateService(
        WeaponbreakerOptions configuration,
        WeaponProvider weaponProvider,
        EnemyWeaponLootService enemyLoot,
        DualWieldIntegration dualWield,
        ManualLogSource logger)
    {
        _configuration = configuration;
        _weaponProvider = weaponProvider;
        _enemyLoot = enemyLoot;
        _dualWield = dualWield;
        _logger = logger;
    }

    /// <summary>
    /// Returns false with a reason in failure and commits nothing to the inventory unless every
    /// prefab check passes and the spawned drop's ZDO is locally owned. On success failure is
    /// empty.
    /// </summary>
    public bool TryDropEnemyWeapon(Humanoid enemy, ItemDrop.ItemData weapon, WeaponRule rule, out string failure)
    {
        // Preset so that the first early return reports the ownership failure.
        failure = "invalid or non-owned enemy ZDO";
        var enemyZdo = GetOwnedZdo(enemy);
        if (enemyZdo is null)
        {
            return false;
        }

        var now = GetNetworkTimeSeconds();
        // The cooldown is an absolute network time stored as a float on the enemy's ZDO, so every
        // peer that later owns the enemy sees it.
        if (enemyZdo.GetFloat(EnemyDisarmCooldownUntilKey) > now)
        {
            failure = "enemy disarm cooldown is active";
            return false;
        }

        // Validate registered content before mutating the enemy. Otherwise a missing
        // morph prefab could remove its only weapon and then fail to drop/prepare it.
        if (FulingSpearParry.IsSupported(enemy, weapon) &&
            ObjectDB.instance?.GetItemPrefab(FulingSpearParry.MeleeFallbackPrefab(enemy))?.GetComponent<ItemDrop>()?.m_itemData is null)
        {
            failure = "Fuling melee fallback prefab unavailable";
            return false;
        }

        // The same ZDOID string keys all four in-memory dictionaries.
        var enemyKey = enemy.GetZDOID().ToString();
        var currentTarget = enemy.GetBaseAI()?.GetTargetCreature();
        if (currentTarget is not null && !currentTarget.IsDead())
        {
            _combatTargets[enemyKey] = currentTarget;
        }

        var dropData = _weaponProvider.CreateEnemyDropData(weapon, rule);
        if (dropData?.m_dropPrefab is null)
        {
            failure = "registered drop prefab unavailable";
            _logger.LogWarning(
                $"Could not create a registered weapon drop for '{enemy.name}' / '{rule.DropPrefab}'.");
            return false;
        }

        // The loot service may return different drop data, which is used as returned.
        dropData = _enemyLoot.Prepare(enemy, enemyZdo, rule.EnemyId, rule.DropPrefab, dropData);

        // Create, validate and fully initialise the drop before touching the enemy's inventory.
        var droppedWeapon = ItemDrop.DropItem(dropData, 1, enemy.transform.position + Vector3.up * 0.5f, Quaternion.identity);
        if (!droppedWeapon || GetOwnedDropZdo(droppedWeapon) is null)
        {
            failure = "drop creation failed or its ZDO is not locally owned";
            return false;
        }

        // The group is suspended while the primary is still in the inventory, then the primary is
        // removed, and only then is the fallback put into the right hand.
        var activeFallback = SuspendWeaponGroup(enemy, weapon, rule);
        enemy.UnequipItem(weapon, false);
        enemy.GetInventory()?.RemoveItem(weapon);
        InstallDisarmedFallbackWeapon(enemy, activeFallback);
        // Example: at network time 100 with a 10 second setting, 110 is stored and further disarms
        // fail until then.
        enemyZdo.Set(EnemyDisarmCooldownUntilKey, (float)(now + _configuration.Cooldowns.EnemyDisarmSeconds));
        var unarmedWeapon = GetUnarmedWeaponData(enemy);
        _logger.LogInfo(
            $"Enemy '{enemy.name}' weapon damage: {FormatDamage(weapon)}; unarmed damage: {FormatDamage(unarmedWeapon)}; " +
            $"fallbackMultiplier={DisarmedFallbackDamageMultiplier:F2}, " +
            $"effectiveFallbackTotal={weapon.GetDamage().GetTotalDamage() * DisarmedFallbackDamageMultiplier:F1}, " +
            $"dropPrefab='{rule.DropPrefab}'.");
        // Writes the pending-drop keys that TryReturnToDroppedWeapon later reads.
        MarkEnemyDrop(droppedWeapon, enemy, now, enemyZdo);
        failure = string.Empty;
        _logger.LogInfo($"[ZDO] Enemy disarm committed: character={enemy.GetZDOID()}, owner={enemyZdo.GetOwner()}, drop={GetZdoId(GetZdo(droppedWeapon))}.");
        var monsterAi = enemy.GetComponent<MonsterAI>();
        // Reasserts the pre-disarm target with fresh attack timers so the weapon swap does not
        // leave the monster idle.
        if (monsterAi is not null && currentTarget is not null && !currentTarget.IsDead())
        {
            ResetAttackState(monsterAi);
            SetMonsterTarget(monsterAi, currentTarget);
            SetMonsterAlerted(monsterAi, true);
        }
        return true;
    }

    /// <summary>
    /// Works like the enemy path but reports failure only as false. The player's cooldown is
    /// checked before any drop is created.
    /// </summary>
    public bool TryDropPlayerWeapon(Player player, Humanoid disarmingEnemy)
    {
        var playerZdo = GetOwnedZdo(player);
        var now = GetNetworkTimeSeconds();
        if (playerZdo is null || playerZdo.GetFloat(PlayerDisarmCooldownUntilKey) > now)
        {
            return false;
        }

        var weapon = player.GetCurrentWeapon();
        var dropData = weapon is null ? null : _weaponProvider.CreatePlayerDropData(weapon);
        if (weapon is null || dropData?.m_dropPrefab is null)
        {
            return false;
        }

        var droppedWeapon = ItemDrop.DropItem(dropData, 1, player.transform.position + Vector3.up * 0.5f, Quaternion.identity);
        if (!droppedWeapon || GetOwnedDropZdo(droppedWeapon) is null)
        {
            return false;
        }

        player.UnequipItem(weapon, false);
        player.GetInventory()?.RemoveItem(weapon);
        // Runs after the weapon leaves the inventory so the dual-wield state matches the emptied
        // hand.
        _dualWield.RefreshAfterPlayerDisarm(player);
        playerZdo.Set(PlayerDisarmCooldownUntilKey, (float)(now + _configuration.Cooldowns.PlayerDisarmSeconds));
        MarkPlayerDrop(droppedWeapon, disarmingEnemy, now);
        _logger.LogInfo($"[ZDO] Player disarm committed: character={player.GetZDOID()}, owner={playerZdo.GetOwner()}, drop={GetZdoId(GetZdo(droppedWeapon))}.");
        return true;
    }

    /// <summary>
    /// Drops flagged by either disarm path stop being auto-picked-up. Other drops are left
    /// unchanged.
    /// </summary>
    public void ApplyPickupPolicy(ItemDrop itemDrop)
    {
        var zdo = GetZdo(itemDrop);
        if (zdo?.GetBool(DisarmedWeaponKey) == true || zdo?.GetBool(PlayerDisarmedWeaponKey) == true)
        {
            itemDrop.m_autoPickup = false;
        }
    }

    /// <summary>
    /// Only hits from an enemy that has a fallback entry are scaled. Each listed damage type is
    /// multiplied in place, so 50 blunt becomes 7.5.
    /// </summary>
    public void ScaleDisarmedEnemyDamage(HitData hit)
    {
        if (hit?.GetAttacker() is not Humanoid enemy ||
            !_fallbackWeapons.ContainsKey(enemy.GetZDOID().ToString()))
        {
            return;
        }

        hit.m_damage.m_blunt *= DisarmedFallbackDamageMultiplier;
        hit.m_damage.m_slash *= DisarmedFallbackDamageMultiplier;
        hit.m_damage.m_pierce *= DisarmedFallbackDamageMultiplier;
        hit.m_damage.m_chop *= DisarmedFallbackDamageMultiplier;
        hit.m_damage.m_pickaxe *= DisarmedFallbackDamageMultiplier;
        hit.m_damage.m_fire *= DisarmedFallbackDamageMultiplier;
        hit.m_damage.m_frost *= DisarmedFallbackDamageMultiplier;
        hit.m_damage.m_lightning *= DisarmedFallbackDamageMultiplier;
        hit.m_damage.m_poison *= DisarmedFallbackDamageMultiplier;
        hit.m_damage.m_spirit *= DisarmedFallbackDamageMultiplier;
    }

    public bool HasDisarmedFallbackWeapon(Humanoid enemy)
    {
        return _fallbackWeapons.ContainsKey(enemy.GetZDOID().ToString());
    }

    /// <summary>
    /// Meant to be called repeatedly. Returns true while the enemy is busy returning (walking,
    /// waiting for ownership, retrying a failed pickup). Returns false when nothing is pending, the
    /// drop is gone or locked, or the pickup completed.
    /// </summary>
    public bool TryReturnToDroppedWeapon(Humanoid enemy)
    {
        // An enemy that holds an enemy weapon but has no fallback entry has already rearmed, so
        // there is nothing to return to.
        if (!_configuration.Enabled ||
            !_configuration.EnemyDisarmEnabled ||
            enemy is null ||
            enemy.IsPlayer() ||
            enemy.IsDead() ||
            !enemy.IsOwner() ||
            (WeaponProvider.IsEnemyWeapon(enemy.GetCurrentWeapon()) &&
             !_fallbackWeapons.ContainsKey(enemy.GetZDOID().ToString())))
        {
            return false;
        }

        var enemyZdo = GetOwnedZdo(enemy);
        if (enemyZdo is null)
        {
            return false;
        }

        var monsterAi = enemy.GetComponent<MonsterAI>();
        if (monsterAi is null)
        {
            return false;
        }

        var baseAi = enemy.GetBaseAI();
        if (baseAi is null)
        {
            return false;
        }

        var enemyKey = enemy.GetZDOID().ToString();
        // The drop's ZDOID is stored as separate user and id values. Both being zero is the
        // cleared state written by ClearPendingDrop.
        var dropOwner = enemyZdo.GetLong(PendingDropUserKey);
        var dropId = enemyZdo.GetInt(PendingDropIdKey);
        if (dropOwner == 0 && dropId == 0)
        {
            return false;
        }

        var combatTarget = GetSavedCombatTarget(enemyKey);
        // Before the walk starts, the saved target is kept assigned so the enemy fights on while
        // the pickup lock runs.
        if (!_returningEnemies.Contains(enemyKey) &&
            combatTarget is not null &&
            CanRestoreCombatTarget(enemy, combatTarget))
        {
            SetMonsterTarget(monsterAi, combatTarget);
        }

        var now = GetNetworkTimeSeconds();
        var nextAttempt = enemyZdo.GetFloat(NextPickupAttemptKey);
        // Between attempts, report whether a walk is already underway without doing any work.
        if (nextAttempt > now)
        {
            return _returningEnemies.Contains(enemyKey);
        }

        // Written before the search, so failed lookups also wait for the next interval.
        enemyZdo.Set(NextPickupAttemptKey, (float)(now + EnemyPickupSearchIntervalSeconds));

        var droppedWeapon = ZNetScene.instance?.FindInstance(new ZDOID(dropOwner, (uint)dropId))?.GetComponent<ItemDrop>();
        if (!droppedWeapon)
        {
            // If the item is not instantiated locally but its ZDO still exists, or ZDOMan is
            // unavailable, keep waiting. Only a vanished ZDO abandons the return.
            if (ZDOMan.instance is null || ZDOMan.instance.GetZDO(new ZDOID(dropOwner, (uint)dropId)) is not null)
            {
                return _returningEnemies.Contains(enemyKey);
            }

            RestoreCombatTarget(enemy, monsterAi);
            ClearPendingDrop(enemyZdo);
            return false;
        }

        var dropZdo = GetZdo(droppedWeapon);
        if (dropZdo is null)
        {
            return _returningEnemies.Contains(enemyKey);
        }

        // A drop without the flag, or one recorded for another enemy, is not this enemy's weapon,
        // so the return is abandoned.
        if (!dropZdo.GetBool(DisarmedWeaponKey) ||
            !string.Equals(dropZdo.GetString(SourceEnemyKey), enemy.GetZDOID().ToString(), StringComparison.Ordinal))
        {
            RestoreCombatTarget(enemy, monsterAi);
            ClearPendingDrop(enemyZdo);
            return false;
        }

        // While locked, the enemy is not steered and keeps fighting its target.
        if (dropZdo.GetFloat(PickupLockedUntilKey) > now)
        {
            return false;
        }

        // On the first unlocked attempt, save the current target if none is stored and enter the
        // returning state.
        if (!_returningEnemies.Contains(enemyKey))
        {
            combatTarget ??= enemy.GetBaseAI()?.GetTargetCreature();
            if (combatTarget is not null && !combatTarget.IsDead())
            {
                _combatTargets[enemyKey] = combatTarget;
            }

            _returningEnemies.Add(enemyKey);
            if (combatTarget is not null && !combatTarget.IsDead())
            {
                _logger.LogInfo(
                    $"Enemy '{enemy.name}' temporarily switched target to its dropped weapon.");
            }
        }

        // Clearing the target keeps the AI from being pulled away from the item while it walks.
        SetMonsterTarget(monsterAi, null);
        // Uses the position recorded at drop time. The item's current position is used only when
        // that key is absent.
        var dropPosition = enemyZdo.GetVec3(PendingReturnPositionKey, droppedWeapon.transform.position);
        if (Vector3.Distance(enemy.transform.position, dropPosition) > EnemyPickupDistance)
        {
            // Calls BaseAI.MoveTo by reflection with the frame delta, the drop position,
            // EnemyPickupDistance and true. A missing method makes this a no-op.
            var moveTo = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
            moveTo?.Invoke(baseAi, new object[] { Time.deltaTime, dropPosition, EnemyPickupDistance, true });
            return true;
        }

        // If the item cannot be picked up yet, ownership of it is requested and the pickup is
        // retried on a later attempt.
        if (!droppedWeapon.CanPickup(false))
        {
            droppedWeapon.RequestOwn();
            return true;
        }

        // The fallback is removed before Pickup so the clone does not stay in the inventory or
        // hand. It is reinstalled if the pickup fails.
        var activeFallback = RemoveDisarmedFallbackWeapon(enemy);
        var pickedWeapon = droppedWeapon.m_itemData;
        if (enemy.Pickup(droppedWeapon.gameObject, true, false))
        {
            // Restore the exact main attack first.
            var originalCombatWeapon = RestoreWeaponGroup(enemy) ?? activeFallback;
            EquipPickedWeapon(enemy, pickedWeapon, originalCombatWeapon);
            RestoreCombatTarget(enemy, monsterAi);
            ClearPendingDrop(enemyZdo);
            _logger.LogInfo($"Enemy '{enemy.name}' returned and picked up its weapon.");
            // False here means the return is finished and normal AI behaviour can resume.
            return false;
        }

        if (activeFallback is not null)
        {
            InstallDisarmedFallbackWeapon(enemy, activeFallback);
        }
        return true;
    }

    /// <summary>
    /// Always turns off auto pickup. ZDO keys are written only when both the drop and the enemy ZDO
    /// are locally owned.
    /// </summary>
    private void MarkEnemyDrop(ItemDrop droppedWeapon, Humanoid enemy, double now, ZDO enemyZdo)
    {
        droppedWeapon.m_autoPickup = false;
        var zdo = GetOwnedDropZdo(droppedWeapon);
        if (zdo is null || !enemyZdo.IsValid() || !enemyZdo.IsOwner())
        {
            return;
        }

        var enemyId = enemy.GetZDOID();
        var dropId = GetZdoId(zdo);
        zdo.Set(DisarmedWeaponKey, true);
        zdo.Set(SourceEnemyKey, enemyId.ToString());
        zdo.Set(PickupLockedUntilKey, (float)(now + _configuration.Cooldowns.EnemyWeaponPickupSeconds));
        // The uint id is stored as an int. The (uint) cast when the id is read back restores the
        // same value.
        enemyZdo.Set(PendingDropUserKey, dropId.UserID);
        enemyZdo.Set(PendingDropIdKey, (int)dropId.ID);
        enemyZdo.Set(PendingReturnPositionKey, droppedWeapon.transform.position);
    }

    /// <summary>
    /// The lock time equals the drop time, so any later PickupLockedUntil &gt; now check treats the
    /// lock as already expired.
    /// </summary>
    private static void MarkPlayerDrop(ItemDrop droppedWeapon, Humanoid enemy, double now)
    {
        droppedWeapon.m_autoPickup = false;
        var zdo = GetOwnedDropZdo(droppedWeapon);
        if (zdo is null)
        {
            return;
        }

        zdo.Set(DisarmedWeaponKey, true);
        zdo.Set(PlayerDisarmedWeaponKey, true);
        zdo.Set(DisarmedByEnemyKey, enemy.GetZDOID().ToString());
        zdo.Set(PickupLockedUntilKey, (float)now);
    }

    /// <summary>
    /// Zeroing these values is what TryReturnToDroppedWeapon reads as no pending drop.
    /// </summary>
    private static void ClearPendingDrop(ZDO enemyZdo)
    {
        if (!enemyZdo.IsValid() || !enemyZdo.IsOwner())
        {
            return;
        }
        enemyZdo.Set(PendingDropUserKey, 0L);
        enemyZdo.Set(PendingDropIdKey, 0);
        enemyZdo.Set(PendingReturnPositionKey, Vector3.zero);
        enemyZdo.Set(NextPickupAttemptKey, 0f);
    }

    /// <summary>
    /// Dead targets are pruned on lookup, so callers receive a live target or null.
    /// </summary>
    private Character GetSavedCombatTarget(string enemyKey)
    {
        if (!_combatTargets.TryGetValue(enemyKey, out var savedTarget))
        {
            return null;
        }

        if (savedTarget is null || savedTarget.IsDead())
        {
            _combatTargets.Remove(enemyKey);
            return null;
        }

        return savedTarget;
    }

    /// <summary>
    /// Always ends the returning state and forgets the saved target, whether or not it is
    /// reassigned.
    /// </summary>
    private void RestoreCombatTarget(Humanoid enemy, MonsterAI monsterAi)
    {
        var enemyKey = enemy.GetZDOID().ToString();
        _returningEnemies.Remove(enemyKey);
        var combatTarget = GetSavedCombatTarget(enemyKey);
        _combatTargets.Remove(enemyKey);
        if (combatTarget is not null && !combatTarget.IsDead() && CanRestoreCombatTarget(enemy, combatTarget))
        {
            ResetAttackState(monsterAi);
            SetMonsterTarget(monsterAi, combatTarget);
            SetMonsterAlerted(monsterAi, true);
            _logger.LogInfo(
                $"Enemy '{enemy.name}' restored its previous combat target.");
        }
        else if (combatTarget is not null && !combatTarget.IsDead())
        {
            _logger.LogInfo(
                $"Enemy '{enemy.name}' did not restore its previous target because it is beyond {CombatTargetRestoreRadius} metres.");
        }
    }

    /// <summary>
    /// Writes MonsterAI private fields by reflection. A null target clears only the creature and
    /// static targets. A real target also resets the last known position so the AI heads toward it.
    /// </summary>
    private static void SetMonsterTarget(MonsterAI monsterAi, Character target)
    {
        AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(monsterAi, target);
        AccessTools.Field(typeof(MonsterAI), "m_targetStatic").SetValue(monsterAi, null);
        if (target is not null)
        {
            AccessTools.Field(typeof(MonsterAI), "m_lastKnownTargetPos")
                .SetValue(monsterAi, target.transform.position);
            AccessTools.Field(typeof(MonsterAI), "m_beenAtLastPos").SetValue(monsterAi, false);
        }
    }

    private static void SetMonsterAlerted(MonsterAI monsterAi, bool alerted)
    {
        var setAlerted = AccessTools.Method(typeof(MonsterAI), "SetAlerted", new[] { typeof(bool) });
        setAlerted?.Invoke(monsterAi, new object[] { alerted });
    }

    /// <summary>
    /// Used only to log the enemy's unarmed damage next to the dropped weapon's damage.
    /// </summary>
    private static ItemDrop.ItemData GetUnarmedWeaponData(Humanoid enemy)
    {
        return AccessTools.Field(typeof(Humanoid), "m_unarmedWeapon")?.GetValue(enemy) is ItemDrop unarmedItem
            ? unarmedItem.m_itemData
            : null;
    }

    /// <summary>
    /// When the rule asks for it, removes every other enemy weapon and staff from the inventory and
    /// records whether each was equipped. Returns the item the fallback should be cloned from. If
    /// the rule is off or there is no inventory, nothing is stored and the primary is returned.
    /// </summary>
    private ItemDrop.ItemData SuspendWeaponGroup(Humanoid enemy, ItemDrop.ItemData primary, WeaponRule rule)
    {
        if (!rule.SuppressWeaponGroup)
        {
            return primary;
        }

        var inventory = enemy.GetInventory();
        if (inventory is null)
        {
            return primary;
        }

        // Snapshot taken because the loop below removes items from the inventory.
        var items = inventory.GetAllItems().ToArray();
        // Prefer the rule's declared active part.
        var activeFallback = rule.FallbackWeaponNamePart is not null
            ? items.FirstOrDefault(item => item.m_dropPrefab?.name.IndexOf(rule.FallbackWeaponNamePart, StringComparison.OrdinalIgnoreCase) >= 0) ?? primary
            : primary;

        var group = new SuspendedWeaponGroup(primary);
        foreach (var item in items)
        {
            if (item == primary)
            {
                continue;
            }

            // WeaponProvider covers melee/throwing sisters. The Fulings' staff is a third-party
            // combat weapon and otherwise remains equipped after the axe drop, producing
            // simultaneous melee and ranged attacks.
            var isSuspendedStaff = item.m_dropPrefab?.name.StartsWith("GoblinShaman_Staff_", StringComparison.Ordinal) == true;
            if (!WeaponProvider.IsEnemyWeapon(item) && !isSuspendedStaff)
            {
                continue;
            }

            group.Items.Add((item, item.m_equipped));
            enemy.UnequipItem(item, false);
            inventory.RemoveItem(item);
        }

        // Replaces any earlier group recorded for this enemy.
        _suspendedGroups[enemy.GetZDOID().ToString()] = group;
        _logger.LogInfo($"[ZDO] Suspended alternative attacks/equipment: enemy={enemy.GetZDOID()}, count={group.Items.Count}.");
        return activeFallback;
    }

    /// <summary>
    /// Re-adds each suspended item and re-equips those that were equipped. If the enemy has no
    /// inventory, the group is kept and null is returned.
    /// </summary>
    private ItemDrop.ItemData RestoreWeaponGroup(Humanoid enemy)
    {
        var key = enemy.GetZDOID().ToString();
        if (!_suspendedGroups.TryGetValue(key, out var group))
        {
            return null;
        }

        var inventory = enemy.GetInventory();
        if (inventory is null)
        {
            return null;
        }

        foreach (var (item, wasEquipped) in group.Items)
        {
            if (!inventory.ContainsItem(item))
            {
                inventory.AddItem(item);
            }
            if (wasEquipped)
            {
                enemy.EquipItem(item, false);
            }
        }

        _suspendedGroups.Remove(key);
        return group.Primary;
    }

    /// <summary>
    /// Clones the source (or the morphed Fuling weapon) as the active fallback, records it with the
    /// unmorphed source and forces it into the right hand.
    /// </summary>
    private void InstallDisarmedFallbackWeapon(Humanoid enemy, ItemDrop.ItemData sourceWeapon)
    {
        // Only the away-state fallback is morphed for Fuling;
        // the original weapon is restored independently after dropped-weapon pickup.
        var effectiveSourceWeapon = sourceWeapon;
        if (FulingSpearParry.IsSupported(enemy, sourceWeapon))
        {
            var fallbackPrefab = FulingSpearParry.MeleeFallbackPrefab(enemy);
            var fallback = ObjectDB.instance?.GetItemPrefab(fallbackPrefab)?.GetComponent<ItemDrop>()?.m_itemData;
            if (fallback is null)
            {
                // TryDropEnemyWeapon checks this prefab before committing, so reaching this line
                // means it vanished in between.
                throw new InvalidOperationException("Fuling melee fallback prefab disappeared after disarm validation.");
            }
            effectiveSourceWeapon = fallback;
        }

        var activeWeapon = effectiveSourceWeapon.Clone();
        // Clone() would otherwise retain the spawned drop's world reference.
        activeWeapon.m_dropPrefab = null;
        // The clone is forced to a single item.
        activeWeapon.m_stack = 1;
        var enemyKey = enemy.GetZDOID().ToString();
        _fallbackWeapons[enemyKey] = new DisarmedWeaponState(activeWeapon, sourceWeapon);

        var inventory = enemy.GetInventory();
        if (inventory is not null && !inventory.ContainsItem(activeWeapon))
        {
            inventory.AddItem(activeWeapon);
        }

        // Sets the right hand directly instead of equipping the clone, then refreshes equipment so
        // the change takes effect.
        var rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        rightItem?.SetValue(enemy, activeWeapon);
        RefreshEquipment(enemy);
        if (effectiveSourceWeapon != sourceWeapon)
        {
            _logger.LogInfo($"[Parry] Fuling spear throwing suspended until weapon retrieval: enemy={enemy.GetZDOID()}.");
        }
    }

    /// <summary>
    /// Returns the original ItemData recorded at install, or null if the enemy was not disarmed.
    /// </summary>
    private ItemDrop.ItemData RemoveDisarmedFallbackWeapon(Humanoid enemy)
    {
        var enemyKey = enemy.GetZDOID().ToString();
        if (!_fallbackWeapons.TryGetValue(enemyKey, out var fallbackState))
        {
            return null;
        }

        _fallbackWeapons.Remove(enemyKey);

        enemy.GetInventory()?.RemoveItem(fallbackState.Active);
        var rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        rightItem?.SetValue(enemy, null);
        RefreshEquipment(enemy);
        return fallbackState.Original;
    }

    /// <summary>
    /// Calls the private UpdateEquipment with a zero time step.
    /// </summary>
    private static void RefreshEquipment(Humanoid enemy)
    {
        var updateEquipment = AccessTools.Method(typeof(Humanoid), "UpdateEquipment", new[] { typeof(float) });
        updateEquipment?.Invoke(enemy, new object[] { 0f });
    }

    /// <summary>
    /// Copies the original's combat data onto the picked-up weapon, then makes sure it ends up as
    /// the current weapon.
    /// </summary>
    private void EquipPickedWeapon(
        Humanoid enemy,
        ItemDrop.ItemData pickedWeapon,
        ItemDrop.ItemData originalCombatWeapon)
    {
        if (pickedWeapon is null)
        {
            return;
        }

        var inventory = enemy.GetInventory();
        // Prefers the inventory's own reference to the picked item and falls back to the picked
        // ItemData itself.
        var equippedWeapon = inventory?.GetAllItems().FirstOrDefault(item => item == pickedWeapon) ?? pickedWeapon;
        if (originalCombatWeapon is not null)
        {
            _weaponProvider.RestoreEnemyCombatData(equippedWeapon, originalCombatWeapon);
        }

        var equipResult = true;
        if (enemy.GetCurrentWeapon() != equippedWeapon)
        {
            equipResult = enemy.EquipItem(equippedWeapon, false);
        }

        // Also write the private field used by setup; vanilla EquipItem refuses
        // replacing an existing right hand in some paths even when it returns true.
        if (enemy.GetCurrentWeapon() != equippedWeapon)
        {
            var rightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
            rightItem?.SetValue(enemy, equippedWeapon);
        }

        RefreshEquipment(enemy);
        _logger.LogInfo(
            $"Enemy '{enemy.name}' equipped returned weapon: " +
            $"name='{equippedWeapon.m_shared?.m_name}', " +
            $"prefab='{equippedWeapon.m_dropPrefab?.name}', " +
            $"equipResult={equipResult}, " +
            $"primaryAttack={equippedWeapon.HavePrimaryAttack()}, " +
            $"originalCombatData={originalCombatWeapon is not null}, " +
            $"aiRange={equippedWeapon.m_shared?.m_aiAttackRange}, " +
            $"aiAngle={equippedWeapon.m_shared?.m_aiAttackMaxAngle}, " +
            $"damage={equippedWeapon.GetDamage().GetTotalDamage()}.");
    }

    /// <summary>
    /// Zeroes the attack, weapon and target timers so the AI reevaluates immediately. Fields that
    /// cannot be found are skipped.
    /// </summary>
    private static void ResetAttackState(MonsterAI monsterAi)
    {
        AccessTools.Field(typeof(MonsterAI), "m_unableToAttackTargetTimer")?.SetValue(monsterAi, 0f);
        // Make the next attack gate behave like a fresh assignment instead of
        // waiting for the character to walk outside its alert range first.
        AccessTools.Field(typeof(MonsterAI), "m_timeSinceAttacking")?.SetValue(monsterAi, 0f);
        AccessTools.Field(typeof(MonsterAI), "m_updateWeaponTimer")?.SetValue(monsterAi, 0f);
        AccessTools.Field(typeof(MonsterAI), "m_updateTargetTimer")?.SetValue(monsterAi, 0f);
        AccessTools.Field(typeof(MonsterAI), "m_timeSinceSensedTargetCreature")?.SetValue(monsterAi, 0f);
    }

    /// <summary>
    /// A distance of exactly 30 metres still allows the restore.
    /// </summary>
    private static bool CanRestoreCombatTarget(Humanoid enemy, Character target)
    {
        if (Vector3.Distance(enemy.transform.position, target.transform.position) > CombatTargetRestoreRadius)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Log text only. Returns "none" when the item or its shared data is missing.
    /// </summary>
    private static string FormatDamage(ItemDrop.ItemData item)
    {
        if (item?.m_shared is null)
        {
            return "none";
        }

        var damage = item.GetDamage();
        var attackMultiplier = item.m_shared.m_attack?.m_damageMultiplier ?? 1f;
        return
            $"name='{item.m_shared.m_name}', total={damage.GetTotalDamage():F1}, " +
            $"blunt={damage.m_blunt:F1}, slash={damage.m_slash:F1}, pierce={damage.m_pierce:F1}, " +
            $"fire={damage.m_fire:F1}, frost={damage.m_frost:F1}, poison={damage.m_poison:F1}, " +
            $"spirit={damage.m_spirit:F1}, attackMultiplier={attackMultiplier:F2}";
    }

    /// <summary>
    /// Reads the private network view and treats an invalid view or an empty ZDOID as having no
    /// ZDO.
    /// </summary>
    private static ZDO GetZdo(Character character)
    {
        if (!character)
        {
            return null;
        }

        var nview = AccessTools.Field(typeof(Character), "m_nview")?.GetValue(character) as ZNetView;
        return nview && nview.IsValid() && nview.GetZDO().m_uid != ZDOID.None ? nview.GetZDO() : null;
    }

    private static ZDO GetZdo(ItemDrop itemDrop)
    {
        if (!itemDrop)
        {
            return null;
        }

        var nview = AccessTools.Field(typeof(ItemDrop), "m_nview")?.GetValue(itemDrop) as ZNetView;
        return nview && nview.IsValid() && nview.GetZDO().m_uid != ZDOID.None ? nview.GetZDO() : null;
    }

    /// <summary>
    /// Both the ZDO and the character must be locally owned before any key is written.
    /// </summary>
    private static ZDO GetOwnedZdo(Character character)
    {
        var zdo = GetZdo(character);
        return zdo?.IsOwner() == true && character.IsOwner() ? zdo : null;
    }

    private static ZDO GetOwnedDropZdo(ItemDrop itemDrop)
    {
        var zdo = GetZdo(itemDrop);
        return zdo?.IsOwner() == true ? zdo : null;
    }

    /// <summary>
    /// Clears only the in-memory maps. ZDO keys such as the pending drop and cooldowns remain on
    /// the network objects.
    /// </summary>
    internal void ResetSession()
    {
        _combatTargets.Clear();
        _returningEnemies.Clear();
        _fallbackWeapons.Clear();
        _suspendedGroups.Clear();
    }

    /// <summary>
    /// Holds the dropped primary plus each suspended item and its equipped flag.
    /// </summary>
    private sealed class SuspendedWeaponGroup
    {
        internal readonly ItemDrop.ItemData Primary;
        internal readonly List<(ItemDrop.ItemData Item, bool WasEquipped)> Items = new();

        internal SuspendedWeaponGroup(ItemDrop.ItemData primary)
        {
            Primary = primary;
        }
    }

    /// <summary>
    /// Pairs the cloned fallback in the enemy's hand with the ItemData it represents.
    /// </summary>
    private sealed class DisarmedWeaponState
    {
        internal readonly ItemDrop.ItemData Active;
        internal readonly ItemDrop.ItemData Original;

        internal DisarmedWeaponState(ItemDrop.ItemData active, ItemDrop.ItemData original)
        {
            Active = active;
            Original = original;
        }
    }

    private static ZDOID GetZdoId(ZDO zdo)
    {
        return zdo.m_uid;
    }

    /// <summary>
    /// Uses Unity's Time.time when ZNet is absent. Results are stored on ZDOs as floats.
    /// </summary>
    private static double GetNetworkTimeSeconds()
    {
        return ZNet.instance?.GetTimeSeconds() ?? Time.time;
    }
}
