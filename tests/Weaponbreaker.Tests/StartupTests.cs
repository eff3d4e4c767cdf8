/*
 * Checks that after a TestWorld is built, the JSON options and the cfg file list every enemy from
 * WeaponRuleCatalog, the balance version is 1, and exactly six methods carry Harmony patches owned
 * by "velvonex.Weaponbreaker".
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using Weaponbreaker.Breaker.Rules;
using Xunit;

namespace Weaponbreaker.Tests;

public class StartupTests
{
    [Fact]
    public void Start_WritesOptionsAndSettingsAndAppliesTheSixPatches()
    {
        using var world = new TestWorld();

        var catalog = new WeaponRuleCatalog();
        using var options = JsonDocument.Parse(File.ReadAllText(world.OptionsPath));
        var enemies = options.RootElement.GetProperty("Enemies");
        // Each enemy's Id is passed as the assertion message, so a failure names the missing
        // enemy.
        Assert.All(catalog.Enemies, enemy => Assert.True(enemies.TryGetProperty(enemy.Id, out _), enemy.Id));
        Assert.Equal(1, options.RootElement.GetProperty("DisarmBalanceVersion").GetInt32());

        var cfg = File.ReadAllText(world.CfgPath);
        Assert.Contains("[General]", cfg);
        Assert.Contains("[Cooldowns]", cfg);
        Assert.All(catalog.Enemies, enemy => Assert.Contains("[Enemies." + enemy.Id + "]", cfg));

        // Filtering by owner ignores patches from other Harmony instances in the same process.
        var patched = Harmony.GetAllPatchedMethods()
            .Where(method => Harmony.GetPatchInfo(method).Owners.Contains("velvonex.Weaponbreaker"))
            .Select(method => method.DeclaringType.Name + "." + method.Name);
        // Sorting makes the check independent of the order Harmony reports methods, and the
        // expected array is already alphabetical.
        Assert.Equal(
            new[] { "Character.Damage", "Character.RPC_Damage", "Humanoid.BlockAttack", "ItemDrop.Load", "MonsterAI.UpdateAI", "Projectile.OnHit" },
            patched.OrderBy(name => name));
        Assert.Contains("Weaponbreaker initialized.", world.Log);
    }
}
