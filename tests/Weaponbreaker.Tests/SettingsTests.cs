/*
 * Checks how options are read from the JSON options file and from the cfg file, how old default
 * chances are migrated once per balance version, how live cfg edits reach the running options, and
 * that shutdown removes every patch. World writes one or both files before the test world starts.
 * Options reads the private local options from the config sync. Cfg scans the written cfg text for
 * one key in one section.
 */
using System.IO;
using System.Text.Json;
using HarmonyLib;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Rules;
using Xunit;

namespace Weaponbreaker.Tests;

public class SettingsTests
{
    [Fact]
    public void OptionsFile_KeepsUserValuesAddsMissingEnemiesAndMigratesOldDefaults()
    {
        using var w = World(@"{""Cooldowns"":{""PlayerDisarmSeconds"":30},""Enemies"":{
            ""Skeleton"":{""EnemyWeaponDisarmChance"":0.3},""Draugr"":{""EnemyWeaponDisarmChance"":0.5},
            ""Fuling"":{""Enabled"":false,""EnemyWeaponDisarmChance"":0.3,""PlayerDisarmChance"":0.7,
            ""OverrideEpicLootEnchantChance"":true,""EpicLootEnchantChance"":0.9}}}",
            "[Enemies.Fuling]\nPlayerDisarmChance = 0.8\n");

        // Skeleton 0.3 and Fuling 0.3 are old defaults and are raised, while Draugr 0.5 is a user
        // value and is kept. The cfg's Fuling player chance of 0.8 wins at runtime, but the file
        // keeps 0.7.
        var file = JsonSerializer.Deserialize<WeaponbreakerOptions>(File.ReadAllText(w.OptionsPath));
        Assert.Equal(1, file.DisarmBalanceVersion);
        foreach (var (o, p) in new[] { (file, .7f), (Options(w), .8f) })
        {
            Assert.Equal(30f, o.Cooldowns.PlayerDisarmSeconds);
            Assert.Equal(.56f, o.Enemies["Skeleton"].EnemyWeaponDisarmChance);
            Assert.Equal(.5f, o.Enemies["Draugr"].EnemyWeaponDisarmChance);
            Check(o.Enemies["Fuling"], false, .48f, p, true, .9f);
            // FulingShaman is missing from the file; it takes Fuling's switches, player chance and
            // enchant setting with its own enemy chance of 0.44. Charred gets plain defaults.
            Check(o.Enemies["FulingShaman"], false, .44f, p, true, .9f);
            Check(o.Enemies["Charred"], true, .36f, .25f, false, .35f);
        }
    }

    [Fact]
    public void OptionsFile_UnreadableFallsBackToDefaults()
    {
        using var w = World("{ not json");

        // An unreadable file logs a warning and is rewritten with every catalog enemy at its
        // defaults.
        Assert.Contains("[Warning", w.Log);
        var file = JsonSerializer.Deserialize<WeaponbreakerOptions>(File.ReadAllText(w.OptionsPath));
        Assert.Equal(1, file.DisarmBalanceVersion);
        foreach (var o in new[] { file, Options(w) })
        foreach (var d in new WeaponRuleCatalog().Enemies)
            Check(o.Enemies[d.Id], true, d.DefaultEnemyWeaponDisarmChance, d.DefaultPlayerDisarmChance, false,
                d.DefaultEpicLootEnchantChance);
    }

    [Fact]
    public void Cfg_WinsMigratesMergesLegacyRulesAndFollowsLiveEdits()
    {
        using var w = World(
            @"{""DisarmBalanceVersion"":1,""Enemies"":{""Draugr"":{""EnemyWeaponDisarmChance"":0.5,""PlayerDisarmChance"":0.1}}}",
            "[General]\nEnabled = false\n[Cooldowns]\nPlayerDisarmSeconds = 42\n" +
            "[Enemies.Draugr]\nEnemyWeaponDisarmChance = 0.3\nPlayerDisarmChance = 0.9\n" +
            "[Enemies.SkeletonSword]\nEnabled = true\nEnemyWeaponDisarmChance = 0.2\nPlayerDisarmChance = 0.3\n" +
            "[Enemies.SkeletonMace]\nEnabled = false\nEnemyWeaponDisarmChance = 0.4\n");
        var o = Options(w);

        Assert.False(o.Enabled);
        Assert.Equal(42f, o.Cooldowns.PlayerDisarmSeconds);
        // The cfg's Draugr 0.3 counts as an old default, becomes 0.52, and is written back to the
        // cfg along with the balance version.
        Assert.Equal(.52f, o.Enemies["Draugr"].EnemyWeaponDisarmChance);
        Assert.Equal(.9f, o.Enemies["Draugr"].PlayerDisarmChance);
        Assert.Equal("0.52", Cfg(w, "Enemies.Draugr", "EnemyWeaponDisarmChance"));
        Assert.Equal("1", Cfg(w, "General", "DisarmBalanceVersion"));
        var s = o.Enemies["Skeleton"];
        // The legacy SkeletonSword and SkeletonMace sections fold into Skeleton, which ends
        // disabled with the mace's enemy chance of 0.4 and the sword's player chance of 0.3.
        Assert.Equal((false, .4f, .3f), (s.Enabled, s.EnemyWeaponDisarmChance, s.PlayerDisarmChance));
        // Boar's section holds only a player chance; no enemy-weapon or enchant key is written for
        // it.
        Assert.NotNull(Cfg(w, "Enemies.Boar", "PlayerDisarmChance"));
        Assert.Null(Cfg(w, "Enemies.Boar", "EnemyWeaponDisarmChance"));
        Assert.Null(Cfg(w, "Enemies.Boar", "EpicLootEnchantChance"));

        // SetConfig changes show up on the option objects already read, without re-reading them.
        w.SetConfig("General", "Enabled", true);
        w.SetConfig("Enemies.Skeleton", "EnemyWeaponDisarmChance", 1f);
        w.SetConfig("Cooldowns", "EnemyDisarmSeconds", 3f);
        Assert.True(o.Enabled);
        Assert.Equal(1f, s.EnemyWeaponDisarmChance);
        Assert.Equal(3f, o.Cooldowns.EnemyDisarmSeconds);
    }

    [Fact]
    public void Shutdown_ResetsSyncAndRemovesEveryPatch()
    {
        using var w = new TestWorld();
        w.Frames(.1f);
        var sync = w.ConfigSync;
        Assert.True(sync.RuntimeOptions.Enabled);

        // Stop disables the options, clears readiness, and removes every patch registered under
        // the plugin's Harmony id.
        w.Stop();

        Assert.False(sync.RuntimeOptions.Enabled);
        Assert.False(sync.GameplayReady);
        Assert.All(Harmony.GetAllPatchedMethods(),
            m => Assert.DoesNotContain("velvonex.Weaponbreaker", Harmony.GetPatchInfo(m).Owners));
    }

    /// <summary>
    /// Only listed families count as old defaults, and the match tolerates 5e-7 but not 1e-5:
    /// 0.3000005 passes and 0.30001 fails.
    /// </summary>
    [Theory]
    [InlineData("Skeleton", .3f, true)]
    [InlineData("Dvergr", .3000005f, true)]
    [InlineData("Fuling", .30001f, false)]
    [InlineData("FulingShaman", .3f, false)]
    [InlineData("Boar", .3f, false)]
    public void IsOldDefault_OnlyListedFamiliesWithinTolerance(string id, float chance, bool old) =>
        Assert.Equal(old, EnemyBalanceMigration.IsOldDefault(id, chance));

    [Fact]
    public void ApplyJsonDefaults_RunsAtMostOncePerVersion()
    {
        var c = new WeaponRuleCatalog();
        var o = new WeaponbreakerOptions();
        Assert.True(EnemyBalanceMigration.ApplyJsonDefaults(o, c));
        o.Enemies.Remove("Boar");
        o.Enemies["Skeleton"].EnemyWeaponDisarmChance = .3f;

        // After a first call that returns true, a second call on the same options changes nothing,
        // keeping both the removed Boar and the edited chance. Options already at version 2 are
        // left with no enemies filled in.
        Assert.False(EnemyBalanceMigration.ApplyJsonDefaults(o, c));
        Assert.False(o.Enemies.ContainsKey("Boar"));
        Assert.Equal(.3f, o.Enemies["Skeleton"].EnemyWeaponDisarmChance);
        var newer = new WeaponbreakerOptions { DisarmBalanceVersion = 2 };
        Assert.False(EnemyBalanceMigration.ApplyJsonDefaults(newer, c));
        Assert.Empty(newer.Enemies);
    }

    private static TestWorld World(string json, string cfg = null) => new TestWorld(beforeStart: dir =>
    {
        File.WriteAllText(Path.Combine(dir, "weaponbreakerConfigs.json"), json);
        if (cfg != null) File.WriteAllText(Path.Combine(dir, "velvonex.Weaponbreaker.cfg"), cfg);
    });

    private static WeaponbreakerOptions Options(TestWorld w) =>
        (WeaponbreakerOptions)AccessTools.Field(typeof(WeaponbreakerConfigSync), "_localOptions").GetValue(w.ConfigSync);

    private static void Check(EnemyOptions e, bool on, float enemy, float player, bool over, float? enchant) =>
        Assert.Equal((on, enemy, player, over, enchant),
            (e.Enabled, e.EnemyWeaponDisarmChance, e.PlayerDisarmChance, e.OverrideEpicLootEnchantChance, e.EpicLootEnchantChance));

    private static string Cfg(TestWorld w, string section, string key)
    {
        string at = null;
        // Tracks the latest section header and returns the raw text after "key = " inside the
        // wanted section, or null if the key is not found.
        foreach (var line in File.ReadLines(w.CfgPath))
            if (line.StartsWith("[")) at = line.Trim('[', ']');
            else if (at == section && line.StartsWith(key + " = ")) return line.Substring(key.Length + 3);
        return null;
    }
}
