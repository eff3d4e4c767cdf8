/*
 * Builds Weaponbreaker's settings from BepInEx config entries and carries the host's settings to
 * clients. Bind reads the general switches, the cooldowns and one section per catalog enemy into a
 * WeaponbreakerOptions, and hooks each entry so later edits update the same objects. It also
 * raises untouched 0.3 chances of listed enemy families once per config file.
 * WeaponbreakerConfigSync is driven by Tick: on the host it serializes the local options to JSON,
 * applies that copy to RuntimeOptions and pushes it to clients that asked for it. On a client it
 * requests the payload, validates it and applies it. RuntimeOptions stays disabled until an apply
 * succeeds, and every session change clears it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Weaponbreaker.Breaker.Rules;

namespace Weaponbreaker.Breaker.Configuration
{
    /// <summary>
    /// Replaces enemy weapon disarm chances still at 0.3 for the listed families with each
    /// definition's default, guarded by a version number so it runs once.
    /// </summary>
    internal static class EnemyBalanceMigration
    {
        /// <summary>
        /// Version that options and the hidden config entry are raised to after migration; any
        /// stored value below it triggers migration.
        /// </summary>
        internal const int Version = 1;
        /// <summary>
        /// Enemy ids eligible for migration; ordinal comparison, so an id must match exactly,
        /// including case.
        /// </summary>
        private static readonly HashSet<string> LegacyFamilies = new HashSet<string>(StringComparer.Ordinal)
        {
            "Skeleton",
            "Draugr",
            "Fuling",
            "Charred",
            "Dvergr"
        };
        /// <summary>
        /// True only for a listed id whose chance is 0.3 within 1e-6, so a float read back from
        /// config still matches while an edited value such as 0.31 is kept.
        /// </summary>
        internal static bool IsOldDefault(string id, float chance)
            => LegacyFamilies.Contains(id) && Math.Abs(chance - 0.3f) < 0.000001f;
        /// <summary>
        /// Migrates options in place against the catalog and returns whether it ran; when options
        /// already record this version it returns false and changes nothing.
        /// </summary>
        internal static bool ApplyJsonDefaults(
            WeaponbreakerOptions options,
            WeaponRuleCatalog catalog)
        {
            if (options.DisarmBalanceVersion >= Version) return false;
            foreach (EnemyDefinition definition in catalog.Enemies)
            {
                // Existing entries keep the user's values; only a chance still at 0.3 is replaced.
                if (options.Enemies.TryGetValue(definition.Id, out EnemyOptions existing))
                {
                    if (IsOldDefault(definition.Id, existing.EnemyWeaponDisarmChance))
                        existing.EnemyWeaponDisarmChance =
                            definition.DefaultEnemyWeaponDisarmChance;
                }
                else
                {
                    // A missing entry inherits its switches, player chance and enchant settings
                    // from its parent entry when the lookup finds one, otherwise from the
                    // definition; its enemy weapon chance always comes from the definition.
                    options.Enemies.TryGetValue(
                        definition.ConfigParentId ?? "",
                        out EnemyOptions parent);
                    // Recording the id lets GetDefaults re-copy the parent's settings onto this
                    // generated entry later.
                    options.AddedEnemyDefaults.Add(definition.Id);
                    options.Enemies[definition.Id] = new EnemyOptions
                    {
                        Enabled = parent?.Enabled ?? true,
                        EnemyWeaponDisarmChance =
                            definition.DefaultEnemyWeaponDisarmChance,
                        PlayerDisarmChance =
                            parent?.PlayerDisarmChance ?? definition.DefaultPlayerDisarmChance,
                        OverrideEpicLootEnchantChance =
                            parent?.OverrideEpicLootEnchantChance ?? false,
                        EpicLootEnchantChance =
                            parent?.EpicLootEnchantChance ??
                            definition.DefaultEpicLootEnchantChance
                    };
                }
            }

            // Stamping the version makes any later call return false at once.
            options.DisarmBalanceVersion = Version;
            return true;
        }
    }

    /// <summary>
    /// Binds BepInEx config entries to a WeaponbreakerOptions instance and keeps the two linked for
    /// the life of the config.
    /// </summary>
    public static class WeaponbreakerConfigEntries
    {
        /// <summary>
        /// Reads every setting into the passed options and returns that same instance. It
        /// subscribes to SettingChanged on each entry so runtime edits reach the same option
        /// objects. The catalog's enemies decide which enemy sections exist.
        /// </summary>
        internal static WeaponbreakerOptions Bind(
            ConfigFile config,
            WeaponbreakerOptions options,
            WeaponRuleCatalog ruleCatalog,
            ManualLogSource logger)
        {
            // Hidden entry recording which balance migration this config file has already
            // received; a new file starts at 0.
            ConfigEntry<int> balanceVersion = config.Bind(
                "General",
                "DisarmBalanceVersion",
                0,
                new ConfigDescription(
                    "Internal default balance migration version.",
                    null,
                    new ConfigurationManagerAttributes { Browsable = false }));
            // Captured before the loop because the entry is raised to the current version only
            // after every enemy has been bound.
            bool applyMigration = balanceVersion.Value < EnemyBalanceMigration.Version;

            ConfigEntry<bool> enabled = config.Bind(
                "General",
                "Enabled",
                options.Enabled,
                "Enables or disables all Weaponbreaker logic.");
            // Each entry follows the same pattern: copy the stored value now, then mirror later
            // changes through the handler.
            options.Enabled = enabled.Value;
            enabled.SettingChanged += delegate { options.Enabled = enabled.Value; };
            ConfigEntry<bool> enemyDisarmEnabled = config.Bind(
                "General",
                "EnemyDisarmEnabled",
                options.EnemyDisarmEnabled,
                "Enables disarming weapons from supported enemies after a perfect parry or hidden bow hit.");
            options.EnemyDisarmEnabled = enemyDisarmEnabled.Value;
            enemyDisarmEnabled.SettingChanged += delegate { options.EnemyDisarmEnabled = enemyDisarmEnabled.Value; };
            ConfigEntry<bool> playerDisarmEnabled = config.Bind(
                "General",
                "PlayerDisarmEnabled",
                options.PlayerDisarmEnabled,
                "Enables the reverse mechanic where enemies can disarm the player.");
            options.PlayerDisarmEnabled = playerDisarmEnabled.Value;
            playerDisarmEnabled.SettingChanged += delegate { options.PlayerDisarmEnabled = playerDisarmEnabled.Value; };
            // AcceptableValueRange limits cooldowns to 0–3600 seconds, the same range Validate
            // enforces on host payloads.
            ConfigEntry<float> enemyDisarmCooldown = config.Bind(
                "Cooldowns",
                "EnemyDisarmSeconds",
                options.Cooldowns.EnemyDisarmSeconds,
                new ConfigDescription(
                    "Delay before the same enemy can be disarmed again.",
                    new AcceptableValueRange<float>(0f, 3600f)));
            options.Cooldowns.EnemyDisarmSeconds = enemyDisarmCooldown.Value;
            enemyDisarmCooldown.SettingChanged += delegate
            {
                options.Cooldowns.EnemyDisarmSeconds = enemyDisarmCooldown.Value;
            };
            ConfigEntry<float> enemyWeaponPickupCooldown = config.Bind(
                "Cooldowns",
                "EnemyWeaponPickupSeconds",
                options.Cooldowns.EnemyWeaponPickupSeconds,
                new ConfigDescription(
                    "Delay before an enemy can return to its dropped weapon.",
                    new AcceptableValueRange<float>(0f, 3600f)));
            options.Cooldowns.EnemyWeaponPickupSeconds = enemyWeaponPickupCooldown.Value;
            enemyWeaponPickupCooldown.SettingChanged += delegate
            {
                options.Cooldowns.EnemyWeaponPickupSeconds =
                    enemyWeaponPickupCooldown.Value;
            };
            ConfigEntry<float> playerDisarmCooldown = config.Bind(
                "Cooldowns",
                "PlayerDisarmSeconds",
                options.Cooldowns.PlayerDisarmSeconds,
                new ConfigDescription(
                    "Delay before the player can be disarmed again.",
                    new AcceptableValueRange<float>(0f, 3600f)));
            options.Cooldowns.PlayerDisarmSeconds = playerDisarmCooldown.Value;
            playerDisarmCooldown.SettingChanged += delegate
            {
                options.Cooldowns.PlayerDisarmSeconds = playerDisarmCooldown.Value;
            };

            // Each catalog enemy gets a section named Enemies.<id>. The EnemyOptions object stored
            // in the dictionary is the one the handlers below mutate, so replacing that dictionary
            // value later would detach them.
            foreach (EnemyDefinition definition in ruleCatalog.Enemies)
            {
                // The starting values come from an entry already in options, then from legacy
                // per-rule sections, then from definition defaults.
                EnemyOptions defaults = GetDefaults(
                    config,
                    options,
                    ruleCatalog,
                    definition);
                options.Enemies[definition.Id] = defaults;
                string section = "Enemies." + definition.Id;
                ConfigEntry<bool> ruleEnabled = config.Bind(
                    section,
                    "Enabled",
                    defaults.Enabled,
                    new ConfigDescription(
                        "Enables the " + definition.Id + " enemy entry.",
                        null,
                        new ConfigurationManagerAttributes { Order = 50 }));
                defaults.Enabled = ruleEnabled.Value;
                ruleEnabled.SettingChanged += delegate { defaults.Enabled = ruleEnabled.Value; };
                // Weapon-drop and enchantment settings are bound only for enemies that can drop a
                // weapon; other enemies keep what GetDefaults supplied.
                if (definition.CanDropWeapon)
                {
                    ConfigEntry<float> enemyChance = config.Bind(
                        section,
                        "EnemyWeaponDisarmChance",
                        defaults.EnemyWeaponDisarmChance,
                        new ConfigDescription(
                            "Probability of disarming this enemy after a perfect parry with a one-handed weapon.",
                            new AcceptableValueRange<float>(0f, 1f),
                            new ConfigurationManagerAttributes { Order = 40 }));
                    // Runs only while migration is pending and the stored value is still 0.3 for a
                    // listed family. For example, a Draugr entry left at 0.3 becomes the
                    // definition default, while one set to 0.25 is left untouched.
                    if (applyMigration && EnemyBalanceMigration.IsOldDefault(
                        definition.Id,
                        enemyChance.Value))
                    {
                        // Writing Value changes the config entry itself, not just options. The
                        // change handler is not attached yet, so the value is copied into defaults
                        // just below.
                        enemyChance.Value = definition.DefaultEnemyWeaponDisarmChance;
                        logger.LogInfo(string.Format(
                            "Updated untouched default chance for {0}: 30% -> {1:P0}.",
                            definition.Id,
                            enemyChance.Value));
                    }
                    // Read after any migration, so defaults holds the value the entry now stores.
                    defaults.EnemyWeaponDisarmChance = enemyChance.Value;
                    enemyChance.SettingChanged += delegate
                    {
                        defaults.EnemyWeaponDisarmChance = enemyChance.Value;
                    };
                    ConfigEntry<bool> overrideEnchantChance = config.Bind(
                        section,
                        "OverrideEpicLootEnchantChance",
                        defaults.OverrideEpicLootEnchantChance,
                        new ConfigDescription(
                            "Use the custom enchantment chance for this enemy instead of EpicLoot's drop chance. Rarity and effects still come from EpicLoot. Without EpicLoot this setting has no effect: ordinary weapons are dropped. Applies to weapons whose loot has not been rolled yet.",
                            null,
                            new ConfigurationManagerAttributes { Order = 30 }));
                    defaults.OverrideEpicLootEnchantChance = overrideEnchantChance.Value;
                    overrideEnchantChance.SettingChanged += delegate
                    {
                        defaults.OverrideEpicLootEnchantChance =
                            overrideEnchantChance.Value;
                    };
                    // The options value is nullable; when it is unset, the definition default is
                    // used as the entry default, so after binding defaults always holds a concrete
                    // chance.
                    ConfigEntry<float> enchantChance = config.Bind(
                        section,
                        "EpicLootEnchantChance",
                        defaults.EpicLootEnchantChance ??
                        definition.DefaultEpicLootEnchantChance,
                        new ConfigDescription(
                            "Chance that a successfully disarmed weapon is enchanted (0 = 0%, 1 = 100%). Requires EpicLoot and OverrideEpicLootEnchantChance. Replaces EpicLoot's drop chance/category ratios; uses its equipment rarity tables and effects.",
                            new AcceptableValueRange<float>(0f, 1f),
                            new ConfigurationManagerAttributes { Order = 20 }));
                    defaults.EpicLootEnchantChance = enchantChance.Value;
                    enchantChance.SettingChanged += delegate
                    {
                        defaults.EpicLootEnchantChance = enchantChance.Value;
                    };
                }
                ConfigEntry<float> playerChance = config.Bind(
                    section,
                    "PlayerDisarmChance",
                    defaults.PlayerDisarmChance,
                    new ConfigDescription(
                        "Probability that this enemy disarms the player's weapon after real damage.",
                        new AcceptableValueRange<float>(0f, 1f),
                        new ConfigurationManagerAttributes { Order = 10 }));
                defaults.PlayerDisarmChance = playerChance.Value;
                playerChance.SettingChanged += delegate { defaults.PlayerDisarmChance = playerChance.Value; };
            }

            // Raised after all sections are processed, so the migration branch above does not run
            // again for this config.
            balanceVersion.Value = EnemyBalanceMigration.Version;
            logger.LogInfo(string.Format(
                "Registered {0} Weaponbreaker enemy entries.",
                ruleCatalog.Enemies.Count));
            return options;
        }

        /// <summary>
        /// Chooses the starting EnemyOptions for one definition. An entry already in options wins.
        /// Otherwise the legacy sections of catalog rules aimed at this enemy are merged, and
        /// failing both a fresh entry with the definition's chances is made.
        /// </summary>
        private static EnemyOptions GetDefaults(
            ConfigFile config,
            WeaponbreakerOptions options,
            WeaponRuleCatalog ruleCatalog,
            EnemyDefinition definition)
        {
            if (options.Enemies.TryGetValue(
                definition.Id,
                out EnemyOptions configured))
            {
                // Entries generated by ApplyJsonDefaults follow their parent: switches, player
                // chance and enchant settings are re-copied, while the enemy weapon chance stays
                // as generated.
                if (options.AddedEnemyDefaults.Contains(definition.Id) &&
                    definition.ConfigParentId != null &&
                    options.Enemies.TryGetValue(
                        definition.ConfigParentId,
                        out EnemyOptions parent))
                {
                    configured.Enabled = parent.Enabled;
                    configured.PlayerDisarmChance = parent.PlayerDisarmChance;
                    configured.OverrideEpicLootEnchantChance =
                        parent.OverrideEpicLootEnchantChance;
                    configured.EpicLootEnchantChance = parent.EpicLootEnchantChance;
                }

                return configured;
            }

            // Legacy config kept one section per rule id. Rules are matched to this enemy by
            // ordinal id, and rules with no stored keys drop out as null.
            List<EnemyOptions> legacyRules = ruleCatalog.Rules
                .Where(delegate(WeaponRule rule)
                {
                    return string.Equals(
                        rule.EnemyId,
                        definition.Id,
                        StringComparison.Ordinal);
                })
                .Select(delegate(WeaponRule rule) { return ReadLegacyRule(config, rule.Id); })
                .Where(delegate(EnemyOptions value) { return value != null; })
                .ToList();
            // With no legacy data, Enabled, the override flag and the enchant chance keep the
            // EnemyOptions defaults.
            if (legacyRules.Count == 0)
            {
                return new EnemyOptions
                {
                    EnemyWeaponDisarmChance = definition.DefaultEnemyWeaponDisarmChance,
                    PlayerDisarmChance = definition.DefaultPlayerDisarmChance
                };
            }

            // Merging takes the highest chances but the strictest switch. For example, two legacy
            // rules with enemy chances 0.2 and 0.5, one of them disabled, give a chance of 0.5 and
            // Enabled false.
            return new EnemyOptions
            {
                Enabled = legacyRules.All(delegate(EnemyOptions value) { return value.Enabled; }),
                EnemyWeaponDisarmChance = legacyRules.Max(delegate(EnemyOptions value)
                {
                    return value.EnemyWeaponDisarmChance;
                }),
                PlayerDisarmChance = legacyRules.Max(delegate(EnemyOptions value)
                {
                    return value.PlayerDisarmChance;
                })
            };
        }

        /// <summary>
        /// Returns the values stored under Enemies.&lt;ruleId&gt;, or null when none of its three
        /// keys exists; a single missing key falls back to true or 0.
        /// </summary>
        private static EnemyOptions ReadLegacyRule(ConfigFile config, string ruleId)
        {
            // Uses the same section naming as the enemy sections, but with the rule id.
            string section = "Enemies." + ruleId;
            // Nothing binds legacy sections, and TryGetEntry only finds bound entries. Keys the
            // file still holds wait among its orphaned entries, so those are bound first.
            Dictionary<ConfigDefinition, string> orphaned = (Dictionary<ConfigDefinition, string>)HarmonyLib.AccessTools
                .Property(typeof(ConfigFile), "OrphanedEntries").GetValue(config, null);
            if (orphaned.ContainsKey(new ConfigDefinition(section, "Enabled")))
                config.Bind(section, "Enabled", true);
            if (orphaned.ContainsKey(new ConfigDefinition(section, "EnemyWeaponDisarmChance")))
                config.Bind(section, "EnemyWeaponDisarmChance", 0f);
            if (orphaned.ContainsKey(new ConfigDefinition(section, "PlayerDisarmChance")))
                config.Bind(section, "PlayerDisarmChance", 0f);
            ConfigEntry<bool> enabled;
            ConfigEntry<float> enemyChance;
            ConfigEntry<float> playerChance;
            // Short-circuit evaluation stops at the first key found and leaves the later out
            // values unassigned. That is why all three are looked up again below once any one
            // exists.
            if (!config.TryGetEntry(section, "Enabled", out enabled) &&
                !config.TryGetEntry(section, "EnemyWeaponDisarmChance", out enemyChance) &&
                !config.TryGetEntry(section, "PlayerDisarmChance", out playerChance))
            {
                return null;
            }
            config.TryGetEntry(section, "Enabled", out enabled);
            config.TryGetEntry(section, "EnemyWeaponDisarmChance", out enemyChance);
            config.TryGetEntry(section, "PlayerDisarmChance", out playerChance);

            return new EnemyOptions
            {
                Enabled = enabled?.Value ?? true,
                EnemyWeaponDisarmChance = enemyChance?.Value ?? 0f,
                PlayerDisarmChance = playerChance?.Value ?? 0f
            };
        }
    }

    /// <summary>
    /// Keeps the options gameplay reads in RuntimeOptions: the host's own settings on a server, or
    /// the host's validated payload on a client, exchanged over two routed RPCs. Tick has to be
    /// called repeatedly for any of this to happen.
    /// </summary>
    internal sealed class WeaponbreakerConfigSync
    {
        /// <summary>
        /// JSON payload sent from host to client. The host's feature flags travel beside Options
        /// because the Allow properties of WeaponbreakerOptions are internal, and System.Text.Json
        /// skips non-public properties by default.
        /// </summary>
        internal sealed class HostSettings
        {
            public string Protocol { get; set; } = "";
            public WeaponbreakerOptions Options { get; set; } = new WeaponbreakerOptions();
            public bool EpicLoot { get; set; }
            public bool DualWield { get; set; }
        }

        /// <summary>
        /// Record for one client, created when a matching request arrives; LastPayload keeps the
        /// same payload from being sent to that connection twice.
        /// </summary>
        private sealed class Subscription
        {
            internal readonly ZNetPeer Peer;
            internal string LastPayload;
            internal Subscription(ZNetPeer peer) { Peer = peer; }
        }

        /// <summary>
        /// Client request pacing: the first request goes out 10 s after a new host appears, later
        /// ones 60 s apart, with at most three in all.
        /// </summary>
        private const float ConfigRequestRetryIntervalSeconds = 60f;
        private const string RequestRpc = "Weaponbreaker.RequestConfigV2";
        private const string ConfigRpc = "Weaponbreaker.SyncConfigV2";
        /// <summary>
        /// Must match exactly. A mismatched request is ignored by the host, and a mismatched
        /// payload is rejected by the client.
        /// </summary>
        internal const string Protocol = "2:0.1.10";
        /// <summary>
        /// Upper bound, in characters, on a payload in either direction.
        /// </summary>
        private const int MaximumMessageLength = 65536;
        private readonly WeaponbreakerOptions _localOptions;
        private readonly ManualLogSource _logger;
        private readonly bool _epicLoot, _dualWield;
        /// <summary>
        /// Clients that requested settings, keyed by peer uid; only filled on the host.
        /// </summary>
        private readonly Dictionary<long, Subscription> _subscribers
            = new Dictionary<long, Subscription>();
        /// <summary>
        /// Last logged readiness text per peer, kept so each state change is logged once.
        /// </summary>
        private readonly Dictionary<long, string> _peerStages
            = new Dictionary<long, string>();
        private ZNet _network;
        private ZRoutedRpc _rpc;
        private string _payload;
        /// <summary>
        /// Times on Time.realtimeSinceStartup: the next one-second tick, the next allowed client
        /// request and the next allowed error log.
        /// </summary>
        private float _nextTick, _nextRequest, _nextError;
        private int _requests;
        private bool _received, _localReady;
        private long _serverId;
        /// <summary>
        /// Options gameplay reads. Apply replaces its fields, and Enabled is forced false whenever
        /// no settings are in effect.
        /// </summary>
        internal WeaponbreakerOptions RuntimeOptions { get; } = new WeaponbreakerOptions();
        /// <summary>
        /// A host is ready as soon as a network exists; a client also needs its own player ready
        /// and a payload applied.
        /// </summary>
        internal bool GameplayReady => _network != null &&
            (_network.IsServer() || (_localReady && _received));
        /// <summary>
        /// Raised at the end of every Reset, after all sync state has been cleared.
        /// </summary>
        internal event Action SessionReset;

        internal WeaponbreakerConfigSync(WeaponbreakerOptions localOptions, ManualLogSource logger,
            bool epicLoot, bool dualWield)
        {
            _localOptions = localOptions; _logger = logger;
            _epicLoot = epicLoot; _dualWield = dualWield;
            // Starts inactive so nothing runs before settings are applied.
            RuntimeOptions.Enabled = false;
        }

        /// <summary>
        /// Drives the sync. Exceptions are caught and passed to the throttled LogError, so they
        /// never reach the caller.
        /// </summary>
        internal void Tick()
        {
            try
            {
                ZNet net = ZNet.instance;
                ZRoutedRpc rpc = ZRoutedRpc.instance;
                if (net == null || rpc == null)
                {
                    if (_network != null) Reset();
                    return;
                }
                // A different ZNet or ZRoutedRpc instance marks a new session: old state is
                // dropped, and both handlers are registered on the new routed RPC.
                if (_network != net || _rpc != rpc)
                {
                    Reset(); _network = net; _rpc = rpc;
                    rpc.Register<string>(RequestRpc, ReceiveRequest);
                    rpc.Register<string>(ConfigRpc, ReceiveConfig);
                    _logger.LogInfo("[Network] Session started: role=" +
                        (net.IsServer() ? "host/server" : "client") + "; protocol=" + Protocol + ".");
                }
                float now = Time.realtimeSinceStartup;
                // The work below runs at most once per second of real time.
                if (now < _nextTick) return;
                _nextTick = now + 1f;
                ObserveLocalPlayer();
                if (net.IsServer()) TickServer(net); else TickClient(net, now);
            }
            catch (Exception ex) { LogError("network update", ex); }
        }

        /// <summary>
        /// Clears every session field, including subscribers and the cached payload, so that the
        /// next session rebuilds and resends everything from scratch.
        /// </summary>
        internal void Reset()
        {
            if (_network != null)
                _logger.LogInfo("[Network] Session ended; discarded remote settings and peer state.");
            _network = null; _rpc = null; _payload = null; _serverId = 0L;
            _received = false; _localReady = false; _requests = 0;
            _nextTick = _nextRequest = 0f;
            _subscribers.Clear(); _peerStages.Clear();
            RuntimeOptions.Enabled = false;
            SessionReset?.Invoke();
        }

        private void ObserveLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            // Ready means the local player exists, is owned here, has a ZDOID and has a valid
            // ZNetView; only changes of this state are logged.
            bool ready = player != null &&
                player.IsOwner() && player.GetZDOID() != ZDOID.None &&
                player.GetComponent<ZNetView>()?.IsValid() == true;
            if (ready && !_localReady)
                _logger.LogInfo("[Network] Local player ready: zdo=" + player.GetZDOID() +
                    ", position=" + player.transform.position + ". No position or inventory changes performed.");
            if (!ready && _localReady)
                _logger.LogInfo("[Network] Local player unavailable; combat suspended.");
            _localReady = ready;
        }

        /// <summary>
        /// Rebuilds the host payload each tick and compares it to the previous one, so config edits
        /// are picked up without events. It then prunes departed peers and pushes the payload to
        /// each subscribed, world-ready peer.
        /// </summary>
        private void TickServer(ZNet net)
        {
            HostSettings settings = new HostSettings
            {
                Protocol = Protocol,
                Options = _localOptions,
                EpicLoot = _epicLoot,
                DualWield = _dualWield
            };
            string payload = JsonSerializer.Serialize(settings);
            // An oversized payload throws before anything is applied or sent. Tick logs the
            // exception, and the previous settings stay in force.
            if (payload.Length > MaximumMessageLength)
                throw new InvalidDataException("Host configuration exceeds protocol limit.");
            if (!string.Equals(_payload, payload, StringComparison.Ordinal))
            {
                // The host applies a deserialized copy rather than _localOptions itself.
                // RuntimeOptions therefore holds exactly what clients receive, and config edits
                // take effect only through a new payload.
                Apply(JsonSerializer.Deserialize<HostSettings>(payload));
                _payload = payload;
                _logger.LogInfo("[Network] Host configuration updated (" +
                    payload.Length + " characters); EpicLoot=" + _epicLoot +
                    ", DualWield=" + _dualWield + ".");
            }

            List<ZNetPeer> peers = net.GetPeers();
            // Ids missing from the current peer list lose their stage and subscription; ToArray
            // snapshots the ids before the dictionaries are modified.
            foreach (long id in _peerStages.Keys.Union(_subscribers.Keys)
                .Where(delegate(long peerId)
                {
                    return !peers.Any(delegate(ZNetPeer p) { return p.m_uid == peerId; });
                })
                .ToArray())
            {
                _peerStages.Remove(id);
                _subscribers.Remove(id);
                _logger.LogInfo("[Network] Peer disconnected: peer=" + id + ".");
            }
            foreach (ZNetPeer peer in peers)
            {
                if (!peer.IsReady()) continue;
                // A peer is world-ready once its character ZDO exists, is valid and is owned by
                // that peer's uid.
                ZDO ownedPlayerZdo = ZDOMan.instance?.GetZDO(peer.m_characterID);
                bool worldReady = peer.m_characterID != ZDOID.None &&
                    ownedPlayerZdo != null && ownedPlayerZdo.IsValid() &&
                    ownedPlayerZdo.GetOwner() == peer.m_uid;
                string state = "zdo=" + peer.m_characterID + "; worldReady=" + worldReady;
                string previous;
                if (!_peerStages.TryGetValue(peer.m_uid, out previous) || previous != state)
                {
                    _peerStages[peer.m_uid] = state;
                    _logger.LogInfo("[Network] Peer state: peer=" + peer.m_uid + "; " + state + ".");
                }
                Subscription subscription;
                if (!worldReady || !_subscribers.TryGetValue(peer.m_uid, out subscription)) continue;
                // A different peer object under the same uid is a new connection, so the old
                // subscription is dropped and the client has to request again.
                if (!ReferenceEquals(subscription.Peer, peer))
                {
                    _subscribers.Remove(peer.m_uid);
                    continue;
                }
                // Each connection receives each distinct payload once; a changed payload is resent
                // on the next tick.
                if (subscription.LastPayload == _payload) continue;
                _rpc.InvokeRoutedRPC(peer.m_uid, ConfigRpc, _payload);
                subscription.LastPayload = _payload;
                _logger.LogInfo("[Network] Host configuration sent: peer=" + peer.m_uid +
                    ", character=" + peer.m_characterID + ", characters=" + _payload.Length + ".");
            }
        }

        /// <summary>
        /// Without a ready host, the client forgets the host and its request count and disables
        /// RuntimeOptions.
        /// </summary>
        private void TickClient(ZNet net, float now)
        {
            ZNetPeer host = net.GetServerPeer();
            if (host == null || !host.IsReady())
            {
                _serverId = 0L; _received = false; _requests = 0;
                _nextRequest = 0f; RuntimeOptions.Enabled = false; return;
            }
            // A new host id restarts the request cycle with a 10 s delay. For example, a host
            // first seen at t=100 is asked at t≥110, then t≥170 and t≥230, after which no more
            // requests are sent.
            if (_serverId != host.m_uid)
            {
                _serverId = host.m_uid; _received = false; _requests = 0;
                _nextRequest = now + 10f;
            }
            // Requests wait for the local player and stop once settings arrive or three have been
            // sent.
            if (!_localReady || _received || now < _nextRequest || _requests >= 3) return;
            _nextRequest = now + ConfigRequestRetryIntervalSeconds; _requests++;
            _rpc.InvokeRoutedRPC(host.m_uid, RequestRpc, Protocol);
            _logger.LogInfo("[Network] Requested host settings after player readiness (attempt " +
                _requests + "/3).");
            if (_requests == 3) _logger.LogWarning("[Network] Final config request sent. If no host settings arrive, Weaponbreaker stays inactive on this client; vanilla world loading continues.");
        }

        /// <summary>
        /// Host handler: registers a requesting client when the protocol matches, the peer is ready
        /// and is not the host itself; a repeat from the same connection is ignored.
        /// </summary>
        private void ReceiveRequest(long sender, string protocol)
        {
            try
            {
                if (_network == null || !_network.IsServer() || protocol != Protocol) return;
                ZNetPeer peer = _network.GetPeer(sender);
                if (peer == null || !peer.IsReady() || sender == ZNet.GetUID()) return;
                Subscription current;
                if (_subscribers.TryGetValue(sender, out current) &&
                    ReferenceEquals(current.Peer, peer)) return;
                _subscribers[sender] = new Subscription(peer);
                _logger.LogInfo("[Network] Compatible client registered: peer=" + sender +
                    "; waiting for valid player ZDO before config transfer.");
            }
            catch (Exception ex) { LogError("config request", ex); }
        }

        /// <summary>
        /// Client handler: accepts only messages from the current server peer after at least one
        /// request, then checks size, protocol and content before applying. Any failure is logged
        /// and leaves the previous RuntimeOptions in place.
        /// </summary>
        private void ReceiveConfig(long sender, string message)
        {
            try
            {
                if (_network == null || _network.IsServer() || _requests == 0) return;
                ZNetPeer host = _network.GetServerPeer();
                if (host == null || !host.IsReady() || sender != host.m_uid) return;
                if (string.IsNullOrEmpty(message) || message.Length > MaximumMessageLength)
                    throw new InvalidDataException("Invalid host config message size.");
                HostSettings settings = JsonSerializer.Deserialize<HostSettings>(message);
                if (settings == null || settings.Protocol != Protocol || settings.Options == null)
                    throw new InvalidDataException("Unsupported host config protocol.");
                // Setting _received stops further requests; later pushes from the host still pass
                // the checks above and are applied.
                Apply(settings); _received = true;
                _logger.LogInfo("[Network] Authoritative host settings applied: server=" + sender +
                    "; enemies=" + RuntimeOptions.Enemies.Count + "; EpicLoot=" +
                    RuntimeOptions.AllowEpicLoot + "; DualWield=" + RuntimeOptions.AllowDualWield + ".");
            }
            catch (Exception ex) { LogError("config receive", ex); }
        }

        /// <summary>
        /// Validates first, so an invalid payload throws before any field changes. Cooldowns and
        /// Enemies are taken by reference from settings.
        /// </summary>
        private void Apply(HostSettings settings)
        {
            Validate(settings.Options);
            RuntimeOptions.Enabled = settings.Options.Enabled;
            RuntimeOptions.DisarmBalanceVersion = settings.Options.DisarmBalanceVersion;
            RuntimeOptions.EnemyDisarmEnabled = settings.Options.EnemyDisarmEnabled;
            RuntimeOptions.PlayerDisarmEnabled = settings.Options.PlayerDisarmEnabled;
            RuntimeOptions.Cooldowns = settings.Options.Cooldowns;
            RuntimeOptions.Enemies = settings.Options.Enemies;
            // A feature is allowed only when the host reports it and this side has it as well.
            RuntimeOptions.AllowEpicLoot = settings.EpicLoot && _epicLoot;
            RuntimeOptions.AllowDualWield = settings.DualWield && _dualWield;
        }

        /// <summary>
        /// Rejects payloads with missing parts, more than 128 enemies, cooldowns outside 0–3600 s
        /// or chances outside 0–1; an unset enchant chance passes.
        /// </summary>
        private static void Validate(WeaponbreakerOptions options)
        {
            if (options.Cooldowns == null || options.Enemies == null || options.Enemies.Count > 128)
                throw new InvalidDataException("Incomplete host settings.");
            if (!IsWithinRange(options.Cooldowns.EnemyDisarmSeconds, 3600f) ||
                !IsWithinRange(options.Cooldowns.EnemyWeaponPickupSeconds, 3600f) ||
                !IsWithinRange(options.Cooldowns.PlayerDisarmSeconds, 3600f) ||
                options.Enemies.Any(pair =>
                    pair.Value == null || !IsWithinRange(pair.Value.EnemyWeaponDisarmChance, 1f) ||
                    !IsWithinRange(pair.Value.PlayerDisarmChance, 1f) ||
                    (pair.Value.EpicLootEnchantChance.HasValue &&
                        !IsWithinRange(pair.Value.EpicLootEnchantChance.Value, 1f))))
                throw new InvalidDataException("Host settings contain invalid chances or cooldowns.");
        }

        /// <summary>
        /// Logs at most one error per 10 seconds of real time; errors inside that window are
        /// dropped.
        /// </summary>
        private void LogError(string operation, Exception exception)
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextError) return;
            _nextError = now + 10f;
            _logger.LogError("[Network] Weaponbreaker " + operation +
                " failed; vanilla networking continues. " + exception);
        }

        /// <summary>
        /// True only for finite values from 0 to max inclusive. For example, with max 1, the values
        /// 0 and 1 pass, while 1.01 and NaN do not.
        /// </summary>
        internal static bool IsWithinRange(float value, float max)
            => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f && value <= max;
    }
}
