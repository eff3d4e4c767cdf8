/*
 * Plain option objects shared by config binding, gameplay and host-to-client sync; their public
 * properties make up the JSON payload.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx.Configuration;

namespace Weaponbreaker.Breaker.Configuration
{
    public sealed class WeaponbreakerOptions
    {
        public int DisarmBalanceVersion { get; set; }
        public bool Enabled { get; set; } = true;
        public bool EnemyDisarmEnabled { get; set; } = true;
        public bool PlayerDisarmEnabled { get; set; } = true;
        /// <summary>
        /// Internal, so they are left out of JSON; the sync sets them from the host's flags
        /// combined with the local ones.
        /// </summary>
        internal bool AllowEpicLoot { get; set; } = true;
        internal bool AllowDualWield { get; set; } = true;
        public CooldownOptions Cooldowns { get; set; } = new CooldownOptions();
        public Dictionary<string, EnemyOptions> Enemies { get; set; }
            = new Dictionary<string, EnemyOptions>();
        /// <summary>
        /// Ids of enemy entries generated from a parent entry during migration; not serialized.
        /// </summary>
        internal HashSet<string> AddedEnemyDefaults { get; } = new HashSet<string>(StringComparer.Ordinal);
    }

    public sealed class EnemyOptions
    {
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Matches the 0.3 value that migration recognizes and replaces.
        /// </summary>
        public float EnemyWeaponDisarmChance { get; set; } = 0.30f;
        public float PlayerDisarmChance { get; set; } = 0.05f;
        public bool OverrideEpicLootEnchantChance { get; set; }
        /// <summary>
        /// Null means unset; binding fills in the definition default.
        /// </summary>
        public float? EpicLootEnchantChance { get; set; }
    }

    public sealed class CooldownOptions
    {
        public float EnemyDisarmSeconds { get; set; } = 8f;
        public float EnemyWeaponPickupSeconds { get; set; } = 8f;
        public float PlayerDisarmSeconds { get; set; } = 15f;
    }
}
