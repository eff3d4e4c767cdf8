/*
 * Serves as the BepInEx plugin entry point. Awake loads the JSON options, writing defaults first
 * if needed, and overlays them with BepInEx config entries. It then wraps them in a config sync
 * whose RuntimeOptions becomes the options object every service receives. Services are built in
 * dependency order, handed to the patch layer, and then Harmony patches are applied. Update ticks
 * the sync and the parry router every frame, and OnDestroy resets the sync, shuts the patches down
 * and removes them.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Weaponbreaker.Breaker.Compatibility.DualWield;
using Weaponbreaker.Breaker.Compatibility.EpicLoot;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Detection;
using Weaponbreaker.Breaker.Rules;
using Weaponbreaker.Breaker.Services.Disarming;
using Weaponbreaker.Breaker.Services.Loot;
using Weaponbreaker.Breaker.Services.Weapons;

namespace Weaponbreaker.Breaker;

/// <summary>
/// Both dependencies are soft, so the plugin loads without them and the integrations report whether
/// they are present.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("org.bepinex.plugins.dualwield", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class WeaponbreakerPlugin : BaseUnityPlugin
{
    private const string PluginGuid = "velvonex.Weaponbreaker";
    private const string PluginName = "Weaponbreaker";
    private const string PluginVersion = "0.1.10";

    /// <summary>
    /// The Harmony id is the plugin GUID, which lets OnDestroy remove just the patches made under
    /// that id.
    /// </summary>
    private readonly Harmony _harmony = new Harmony(PluginGuid);
    private BattleService? _battleService;
    private WeaponbreakerConfigSync? _configSync;
    private ParryEventRouter? _parryRouter;

    private void Awake()
    {
        var configurationPath = Path.Combine(Paths.ConfigPath, "weaponbreakerConfigs.json");
        // Defaults are ensured before loading, so Load reads a file that EnsureDefaults has had
        // the chance to create.
        WeaponbreakerOptionsFile.EnsureDefaults(configurationPath, Logger);
        var configuration = WeaponbreakerOptionsFile.Load(configurationPath, Logger);
        var ruleCatalog = new WeaponRuleCatalog();
        // Bind returns the options that replace the loaded ones from here on.
        configuration = WeaponbreakerConfigEntries.Bind(Config, configuration, ruleCatalog, Logger);

        var epicLoot = EpicLootIntegration.Create(Logger);
        var dualWield = new DualWieldIntegration(Logger);
        var configSync = new WeaponbreakerConfigSync(configuration, Logger, epicLoot is not null, dualWield.IsInstalled);
        _configSync = configSync;
        // All services built below receive the sync's RuntimeOptions rather than the locally
        // loaded configuration.
        configuration = configSync.RuntimeOptions;

        var weaponProvider = new WeaponProvider(configuration, ruleCatalog);
        var lootService = new EnemyWeaponLootService(configuration, epicLoot, Logger);
        var weaponState = new WeaponStateService(configuration, weaponProvider, lootService, dualWield, Logger);
        // On a session reset, weapon state and the parry router are both cleared through these
        // subscriptions.
        configSync.SessionReset += weaponState.ResetSession;
        var enemyDisarm = new EnemyDisarmService(configuration, weaponProvider, weaponState, Logger);
        // The gate is a lambda, so GameplayReady is read each time the router checks it rather
        // than once here.
        _parryRouter = new ParryEventRouter(
            () => configSync.GameplayReady,
            enemyDisarm.TryOwnedPerfectParry,
            Logger
        );
        // The router needs enemyDisarm's method to be built, so the forward link back to the
        // router can only be set after construction.
        enemyDisarm.ForwardParry = _parryRouter.Forward;
        configSync.SessionReset += _parryRouter.Reset;
        var playerDisarm = new PlayerDisarmService(configuration, weaponProvider, weaponState, dualWield, Logger);
        _battleService = new BattleService(enemyDisarm, playerDisarm);

        // The patch layer gets its services before Harmony applies the patches.
        WeaponbreakerPatches.Initialize(_battleService, weaponState, configSync, Logger);
        WeaponbreakerPatches.ApplyPatches(_harmony);
        Logger.LogInfo("Weaponbreaker initialized.");
    }

    private void OnDestroy()
    {
        // Teardown resets the sync and shuts down the patch layer before the Harmony patches are
        // removed.
        _configSync?.Reset();
        _configSync = null;
        _parryRouter = null;
        WeaponbreakerPatches.Shutdown();
        _harmony.UnpatchAll(PluginGuid);
        _battleService = null;
    }

    private void Update()
    {
        _configSync?.Tick();
        _parryRouter?.Tick();
    }
}
