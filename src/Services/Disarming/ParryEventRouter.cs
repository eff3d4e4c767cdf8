/*
 * Relays perfect parries to the peer that owns the enemy when the parrying player's peer does not.
 * Forward runs on the defender's peer. It packs ZDO ids, the blocker prefab name, the skill
 * multiplier and the send time into a JSON ParryMessage and sends it to the enemy owner as a
 * routed RPC. Receive runs on that owner and validates the message step by step: readiness, size,
 * version, GUID, multiplier range, age, ZDO ownership, distance, blocker and duplicates. It then
 * calls the apply delegate. Tick has to keep running so the handler is registered on the current
 * ZRoutedRpc instance, and exceptions are caught and logged with throttling.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx.Logging;
using Weaponbreaker.Breaker.Services.Weapons;
using static ItemDrop;

namespace Weaponbreaker.Breaker.Services.Disarming;

internal sealed class ParryEventRouter
{
    /// <summary>
    /// Sender and receiver register and invoke under this exact name, so both peers must use the
    /// same string.
    /// </summary>
    internal const string RpcName = "Weaponbreaker.ConfirmedParryV2";
    private readonly Func<bool> _ready;
    private readonly Action<Humanoid, ItemData, float, bool> _apply;
    private readonly ManualLogSource _logger;
    /// <summary>
    /// Remembers the RPC instance the handler was last registered on.
    /// </summary>
    private ZRoutedRpc _rpc;
    /// <summary>
    /// Earliest realtimeSinceStartup values at which another error or rejection may be logged.
    /// </summary>
    private float _nextError;
    private float _nextReject;
    /// <summary>
    /// The set gives fast duplicate lookups, and the queue records insertion order so the oldest
    /// keys can be evicted.
    /// </summary>
    private readonly HashSet<string> _seen = new();
    private readonly Queue<string> _seenOrder = new();

    internal ParryEventRouter(Func<bool> ready, Action<Humanoid,ItemData,float,bool> apply, ManualLogSource logger)
    {
        _ready = ready; _apply = apply; _logger = logger;
    }

    internal void Tick()
    {
        // Registers only when the current instance differs from the remembered one, so repeated
        // calls are cheap and a replaced instance gets the handler again.
        try { var rpc = ZRoutedRpc.instance; if (rpc == null || ReferenceEquals(rpc, _rpc)) return; rpc.Register<string>(RpcName, Receive); _rpc = rpc; }
        catch (Exception ex) { LogError(ex); }
    }
    /// <summary>
    /// Clearing _rpc makes the next Tick register on whatever instance is current; the duplicate
    /// cache is emptied as well.
    /// </summary>
    internal void Reset() { _rpc = null; _seen.Clear(); _seenOrder.Clear(); }

    internal void Forward(Humanoid defender, Humanoid enemy, ItemData blocker, bool fulingSpearProjectile)
    {
        try
        {
            if (!_ready() || defender is not Player || !defender.IsOwner() || fulingSpearProjectile && !FulingSpearParry.IsSupported(enemy)) return;
            var playerZdo = ZDOMan.instance?.GetZDO(defender.GetZDOID());
            var enemyZdo = ZDOMan.instance?.GetZDO(enemy.GetZDOID());
            // The message is sent only when the enemy's ZDO reports a non-zero owner; owner 0
            // leaves no peer to route to.
            if (playerZdo == null || !playerZdo.IsValid() || !playerZdo.IsOwner() || enemyZdo == null || !enemyZdo.IsValid() || enemyZdo.GetOwner() == 0L || blocker.m_dropPrefab == null || ZNet.instance == null || _rpc == null)
            { _logger.LogWarning("[Parry] Forward skipped: missing valid player/enemy ZDO, blocker prefab or routed RPC."); return; }
            // The "N" format writes 32 hex digits without hyphens, and Receive parses it with the
            // same format.
            var message = new ParryMessage { EventId = Guid.NewGuid().ToString("N"),
                DefenderUser = playerZdo.m_uid.UserID, DefenderId = playerZdo.m_uid.ID, EnemyUser = enemyZdo.m_uid.UserID, EnemyId = enemyZdo.m_uid.ID,
                BlockerPrefab = blocker.m_dropPrefab.name, SkillMultiplier = WeaponProvider.GetOffensiveSkillMultiplier(defender, blocker), FulingSpearProjectile = fulingSpearProjectile, SentAt = ZNet.instance.GetTimeSeconds() };
            _rpc.InvokeRoutedRPC(enemyZdo.GetOwner(), RpcName, JsonSerializer.Serialize(message));
            _logger.LogInfo($"[Parry] Forwarded: event={message.EventId}, defender={playerZdo.m_uid}, enemy={enemyZdo.m_uid}, owner={enemyZdo.GetOwner()}, skillMultiplier={message.SkillMultiplier:F3}, fulingSpearProjectile={message.FulingSpearProjectile}.");
        }
        catch (Exception ex) { LogError(ex); }
    }

    private void Receive(long sender, string message)
    {
        try
        {
            // Events are ignored until local gameplay and configuration are ready.
            if (!_ready() || ZNet.instance == null)
            {
                Reject("local gameplay/config not ready");
                return;
            }

            // Caps the raw text at 2048 characters before it is deserialized.
            if (string.IsNullOrEmpty(message) || message.Length > 2048)
            {
                Reject("invalid message size");
                return;
            }

            var parry = JsonSerializer.Deserialize<ParryMessage>(message);
            // The send time must be within 5 seconds of local network time in either direction.
            // For example, SentAt 100 and a local time of 106 is rejected.
            if (parry is null || parry.Version != 2 || !Guid.TryParseExact(parry.EventId, "N", out _)
                || !ValidMultiplier(parry.SkillMultiplier) || double.IsNaN(parry.SentAt) || double.IsInfinity(parry.SentAt) || Math.Abs(ZNet.instance.GetTimeSeconds() - parry.SentAt) > 5d)
            {
                Reject("invalid or expired event");
                return;
            }

            var defenderId = new ZDOID(parry.DefenderUser, parry.DefenderId);
            var enemyId = new ZDOID(parry.EnemyUser, parry.EnemyId);
            var defenderZdo = ZDOMan.instance?.GetZDO(defenderId);
            var enemyZdo = ZDOMan.instance?.GetZDO(enemyId);
            // The sender must own the defender's ZDO and this peer must own the enemy's. A peer
            // can therefore report parries only for a player it owns.
            if (defenderId == ZDOID.None || enemyId == ZDOID.None || sender == 0L || defenderZdo is null || !defenderZdo.IsValid()
                || defenderZdo.GetOwner() != sender || enemyZdo is null || !enemyZdo.IsValid() || !enemyZdo.IsOwner())
            {
                Reject($"ZDO ownership mismatch: sender={sender}, defender={defenderId}, enemy={enemyId}, owner={enemyZdo?.GetOwner()}");
                return;
            }

            var defender = ZNetScene.instance?.FindInstance(defenderId)?.GetComponent<Player>();
            var enemy = ZNetScene.instance?.FindInstance(enemyId)?.GetComponent<Humanoid>();
            // Range is 12 units for melee parries and FulingSpearParry.MaximumDistance for
            // projectile parries, measured between the two characters' current positions.
            if (defender == null || defender.IsDead() || enemy == null || enemy.IsPlayer() || enemy.IsDead() || !enemy.IsOwner()
                || parry.FulingSpearProjectile && !FulingSpearParry.IsSupported(enemy)
                || UnityEngine.Vector3.Distance(defender.transform.position, enemy.transform.position) > (parry.FulingSpearProjectile ? FulingSpearParry.MaximumDistance : 12f))
            {
                Reject("characters unavailable, dead or outside parry range");
                return;
            }

            // The blocker is rebuilt from the local ObjectDB by prefab name. It must have a timed
            // block bonus above 1 and a non-zero parry factor.
            var blocker = ObjectDB.instance?.GetItemPrefab(parry.BlockerPrefab)?.GetComponent<ItemDrop>()?.m_itemData;
            if (blocker?.m_shared is null || blocker.m_shared.m_timedBlockBonus <= 1f
                || EnemyDisarmService.GetParryChanceMultiplier(blocker) <= 0f)
            {
                Reject("unregistered or non-parrying blocker");
                return;
            }

            // Keys combine the sender and the event id, so the same id from two senders is not
            // treated as a duplicate.
            var key = sender + ":" + parry.EventId;
            if (!_seen.Add(key))
            {
                Reject("duplicate event");
                return;
            }
            // Once the cache exceeds 256 keys, the oldest are evicted; the 257th key removes the
            // first.
            _seenOrder.Enqueue(key);
            while (_seenOrder.Count > 256) _seen.Remove(_seenOrder.Dequeue());

            _logger.LogInfo($"[Parry] Received by enemy owner: event={parry.EventId}, sender={sender}, enemy={enemyId}, owner={enemyZdo.GetOwner()}, skillMultiplier={parry.SkillMultiplier:F3}, fulingSpearProjectile={parry.FulingSpearProjectile}.");
            _apply(enemy, blocker, parry.SkillMultiplier, parry.FulingSpearProjectile);
        }
        catch (Exception ex) { LogError(ex); }
    }
    /// <summary>
    /// Accepts only finite values between 0.75 and 1.25 inclusive.
    /// </summary>
    private static bool ValidMultiplier(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= .75f && value <= 1.25f;

    private void Reject(string reason)
    {
        var now = UnityEngine.Time.realtimeSinceStartup;
        // At most one rejection is logged per second, and rejections inside that window are not
        // logged at all.
        if (now < _nextReject) return;
        _nextReject = now + 1f;
        _logger.LogInfo($"[Parry] Rejected: {reason}.");
    }

    private void LogError(Exception exception)
    {
        var now = UnityEngine.Time.realtimeSinceStartup;
        // At most one error is logged every 10 seconds.
        if (now < _nextError) return;
        _nextError = now + 10f;
        _logger.LogError($"[Parry] Relay failed; vanilla combat continues: {exception}");
    }

    /// <summary>
    /// JSON wire format for a forwarded parry; Version defaults to 2, which Receive requires.
    /// </summary>
    internal sealed class ParryMessage
    {
        public int Version { get; set; } = 2;
        public string EventId { get; set; } = "";
        public long DefenderUser { get; set; }
        public uint DefenderId { get; set; }
        public long EnemyUser { get; set; }
        public uint EnemyId { get; set; }
        public string BlockerPrefab { get; set; } = "";
        public float SkillMultiplier { get; set; }
        public bool FulingSpearProjectile { get; set; }
        public double SentAt { get; set; }
    }
}
