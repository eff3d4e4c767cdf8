using System;
using System.IO;
using System.Text.Json;
using BepInEx.Logging;
using Weaponbreaker.Breaker.Rules;

namespace Weaponbreaker.Breaker.Configuration
{
    /// <summary>
    /// Reads and writes the options file, weaponbreakerConfigs.json, as indented JSON.
    /// </summary>
    internal static class WeaponbreakerOptionsFile
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        internal static void EnsureDefaults(string path, ManualLogSource logger)
        {
            if (File.Exists(path)) return;
            Save(path, new WeaponbreakerOptions());
            logger.LogInfo($"Wrote default Weaponbreaker options to '{path}'.");
        }

        /// <summary>
        /// An unreadable file gives the defaults. The enemy balance migration runs either way, and
        /// the file is written back when it changed anything.
        /// </summary>
        internal static WeaponbreakerOptions Load(string path, ManualLogSource logger)
        {
            WeaponbreakerOptions options;
            try
            {
                options = JsonSerializer.Deserialize<WeaponbreakerOptions>(File.ReadAllText(path), JsonOptions)
                    ?? new WeaponbreakerOptions();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                logger.LogWarning($"Could not read Weaponbreaker options from '{path}'; using defaults. {ex.Message}");
                options = new WeaponbreakerOptions();
            }

            if (EnemyBalanceMigration.ApplyJsonDefaults(options, new WeaponRuleCatalog()))
                Save(path, options);
            return options;
        }

        private static void Save(string path, WeaponbreakerOptions options)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonSerializer.Serialize(options, JsonOptions));
        }
    }
}
