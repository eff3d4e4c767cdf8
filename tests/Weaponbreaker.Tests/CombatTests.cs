/*
 * Drives a simulated world through parries, projectile hits and enemy blows. It checks how weapons
 * are knocked from enemies and from the player, where they land, how they are marked, locked and
 * picked back up, and which fallback weapon is held in the meantime. Each world test writes a cfg
 * text before startup, spawns a blocking player and an enemy through the Start and Enemy helpers,
 * advances time with Frames, and then reads drops and ZDO fields. The last three theories call the
 * rule catalog, the parry multiplier and the skill curves directly, without a world. Dispose tears
 * down whichever world the test built.
 */
using System;
using System.IO;
using System.Linq;
using EpicLoot;
using HarmonyLib;
using UnityEngine;
using Weaponbreaker.Breaker.Rules;
using Weaponbreaker.Breaker.Services.Disarming;
using Weaponbreaker.Breaker.Services.Weapons;
using Xunit;
using static Weaponbreaker.Tests.TestWorld;
using Type = ItemDrop.ItemData.ItemType;

namespace Weaponbreaker.Tests;

public class CombatTests : IDisposable
{
    /// <summary>
    /// Default skeleton config: every accepted parry disarms the skeleton, and its blows never
    /// disarm the player, so strikes in these tests cannot take the player's sword.
    /// </summary>
    private const string Skel = "[Enemies.Skeleton]\nEnemyWeaponDisarmChance = 1\nPlayerDisarmChance = 0\n";
    /// <summary>
    /// Set only by Start; a test that never starts a world leaves it null, and Dispose then skips
    /// it.
    /// </summary>
    private TestWorld w;
    private Player p;

    public void Dispose() => w?.Dispose();

    /// <summary>
    /// Writes the cfg file into the world's folder before startup and passes at most one plugin id
    /// as loaded, so each test opts in to dual wield or Epic Loot by naming it.
    /// </summary>
    private void Start(string cfg, string plugin = null) => w = new TestWorld(
        beforeStart: dir => File.WriteAllText(Path.Combine(dir, "velvonex.Weaponbreaker.cfg"), cfg), loadedPlugins: plugin == null ? new string[0] : new[] { plugin });

    /// <summary>A world whose player blocks with a timed-block sword and the given Swords skill.</summary>
    private Humanoid Enemy(string cfg, string name, float skill, float x, string plugin, params string[] items)
    {
        Start(cfg, plugin);
        // The player's blocking sword carries a timed-block bonus; the relay tests show that a
        // blocker registered without one is refused.
        p = w.SpawnLocalPlayer(w.Item("SwordIron", timedBlockBonus: 2f));
        p.m_skillLevels[Skills.SkillType.Swords] = skill;
        // Item names containing Staff get type None and every other item becomes a one-handed
        // weapon; the brute and shaman test expects the first item given to be back in hand after
        // a pickup.
        var e = w.SpawnEnemy(name, new Vector3(x, 0, 0), items.Select(n => w.Item(n, n.Contains("Staff") ? Type.None : Type.OneHandedWeapon)).ToArray());
        // Sets the player as the target and runs a tenth of a second, so the AI has acted once
        // before the test starts.
        e.GetComponent<MonsterAI>().SetTarget(p);
        w.Frames(0.1f);
        return e;
    }

    private Humanoid Skeleton(string cfg = Skel, float skill = 25, float x = 1.5f, string plugin = null)
    {
        var e = Enemy(cfg, "Skeleton(Clone)", skill, x, plugin, "skeleton_sword");
        // Registered after spawning because the skeleton rule drops SwordBronze rather than the
        // skeleton_sword the enemy holds, as the first test asserts by the drop's name.
        w.Item("SwordBronze");
        return e;
    }

    private void Parry(Humanoid e)
    {
        p.SetBlocking(false);
        // Lowering and then raising the block restarts it, so the strike that follows lands as a
        // fresh, timed block.
        p.SetBlocking(true);
        Strike(p, e);
    }

    [Fact]
    public void PerfectParry_DropsRulePrefabMarkedAndLocked_HoldsFallback_CooldownBlocksSecond()
    {
        // With a 60 s enemy cooldown, the drop must be locked for 8 s and the enemy must be on
        // cooldown for 60 s, both counted from network time at the parry.
        var s = Skeleton(Skel + "[Cooldowns]\nEnemyDisarmSeconds = 60\n");
        var sword = s.GetCurrentWeapon();
        Parry(s);

        var drop = Assert.Single(Drops());
        Assert.Equal("SwordBronze(Clone)", drop.name);
        Assert.True(Vector3.Distance(s.transform.position, drop.transform.position) < 1);
        var now = w.Net.GetTimeSeconds();
        Assert.True(ZdoOf(drop).GetBool("weaponbreaker.disarmed"));
        Assert.Equal(s.GetZDOID().ToString(), ZdoOf(drop).GetString("weaponbreaker.sourceEnemy"));
        Assert.Equal(now + 8, ZdoOf(drop).GetFloat("weaponbreaker.pickupLockedUntil"), 3);
        Assert.Equal(now + 60, ZdoOf(s).GetFloat("weaponbreaker.disarmCooldownUntil"), 3);
        // The enemy now holds a different item instance with the same shared data, which is the
        // fallback copy, and the original instance has left its inventory.
        Assert.NotSame(sword, s.GetCurrentWeapon());
        Assert.Same(sword.m_shared, s.GetCurrentWeapon().m_shared);
        Assert.DoesNotContain(sword, s.GetInventory().GetAllItems());

        // After 9 s the 8 s lock is over and the skeleton has picked the drop up, but the 60 s
        // cooldown still blocks a second disarm.
        w.Frames(9f);
        Assert.Empty(Drops());
        Parry(s);
        Assert.Empty(Drops());
        Assert.Equal("SwordBronze", s.GetCurrentWeapon().m_dropPrefab.name);
    }

    [Theory]
    [InlineData("Goblin", "GoblinClub", true)]
    [InlineData("GoblinDeepNorth", "GoblinClubDeepNorth", true)]
    [InlineData("Goblin", "GoblinClub", false)]
    public void FulingSpearProjectileParry_DisarmsToClubFallback(string name, string club, bool registered)
    {
        // At distance 10 the goblin never swings; the disarm comes only from its thrown spear
        // hitting the blocking player. The deep-north row uses its own section. The
        // unregistered-club row shows that without a fallback prefab nothing drops, the spear
        // stays in the inventory and no cooldown starts.
        var g = Enemy("[Enemies.Fuling]\nEnemyWeaponDisarmChance = 1\n[Enemies.FulingDeepNorth]\nEnemyWeaponDisarmChance = 1\n",
            name, 25, 10, null, "GoblinSpear");
        var spear = g.GetCurrentWeapon();
        w.Item("SpearWolfFang");
        var clubData = w.Item(club, register: registered);
        p.SetBlocking(true);
        var thrown = new GameObject("spear_projectile").AddComponent<Projectile>();
        thrown.Setup(g, new HitData { m_damage = new DamageTypes { m_pierce = 20 }, m_skill = Skills.SkillType.Spears });
        thrown.OnHit(p.gameObject);

        Assert.Equal(registered ? 1 : 0, Drops().Length);
        Assert.Equal(registered ? clubData.m_shared : spear.m_shared, g.GetCurrentWeapon().m_shared);
        Assert.Equal(!registered, g.GetInventory().ContainsItem(spear));
        Assert.Equal(registered, ZdoOf(g).GetFloat("weaponbreaker.disarmCooldownUntil") > 0);
    }

    [Theory]
    [InlineData(false, "0.4", true)]
    [InlineData(true, "0.4", false)]
    [InlineData(true, "1", true)]
    public void BowHit_HiddenOrOrdinaryChance_WithLaunchSkill(bool alerted, string chance, bool drops)
    {
        var s = Skeleton($"[Enemies.Skeleton]\nEnemyWeaponDisarmChance = {chance}\n");
        if (alerted) AccessTools.Method(typeof(MonsterAI), "SetAlerted").Invoke(s.GetComponent<MonsterAI>(), new object[] { true });
        // The roll is 0.697: with launch level 100 the chances are 1, 0.3 and 0.75; with level 0, 0.6, 0.18 and 0.45.
        UnityEngine.Random.InitState(21);
        var arrow = new GameObject("arrow").AddComponent<Projectile>();
        arrow.Setup(p, new HitData { m_damage = new DamageTypes { m_pierce = 20 }, m_skill = Skills.SkillType.Bows, m_skillLevel = 100, m_backstabBonus = 3 });
        arrow.OnHit(s.gameObject);

        // 20 pierce tripled by the backstab bonus deals 60 to an unalerted skeleton and leaves 40,
        // while an alerted one takes 20 and keeps 80, so health shows which chance path applied.
        Assert.Equal(alerted ? 80 : 40, s.GetHealth());
        Assert.Equal(drops ? 1 : 0, Drops().Length);
    }

    [Theory]
    [InlineData("plain")]
    [InlineData("shield")]
    [InlineData("dual")]
    public void EnemyBlow_DisarmsPlayer_NotThroughShield_DualWieldLeftBecomesMain(string hands)
    {
        // The dual-wield plugin id is loaded only for the dual case, so plain and shield runs
        // handle the left slot without it.
        Start("[Enemies.Skeleton]\nPlayerDisarmChance = 1\n", hands == "dual" ? "org.bepinex.plugins.dualwield" : null);
        var sword = w.Item("SwordIron");
        var left = w.Item(hands == "shield" ? "ShieldWood" : "AxeBronze", hands == "shield" ? Type.Shield : Type.OneHandedWeapon);
        p = w.SpawnLocalPlayer(sword);
        p.GetInventory().AddItem(left);
        if (hands == "shield") p.EquipItem(left);
        // Dual wield is simulated by writing the axe straight into the private left-hand slot
        // instead of equipping it.
        if (hands == "dual") AccessTools.Field(typeof(Humanoid), "m_leftItem").SetValue(p, left);
        var s = w.SpawnEnemy("Skeleton", new Vector3(1, 0, 0), w.Item("skeleton_sword"));
        w.Frames(0.1f);
        // Only the shield case blocks; its damage still lands, but a blow taken through the shield
        // never disarms.
        p.SetBlocking(hands == "shield");
        w.Frames(0.5f);
        Strike(p, s);

        Assert.True(p.GetHealth() < 100);
        if (hands == "shield")
        {
            Assert.Empty(Drops());
            Assert.Same(sword, p.GetCurrentWeapon());
            return;
        }
        var drop = Assert.Single(Drops());
        // The player's disarmed weapon drops with auto-pickup off, so walking over it does not
        // take it back at once.
        Assert.False(drop.m_autoPickup);
        Assert.DoesNotContain(sword, p.GetInventory().GetAllItems());
        Assert.True(ZdoOf(p).GetFloat("weaponbreaker.playerDisarmCooldownUntil") > 0);
        // With dual wield the left weapon moves into the right hand; without it the right hand is
        // left empty.
        Assert.Same(hands == "dual" ? left : null, Hand(p, "m_rightItem"));
    }

    [Fact]
    public void DisarmedEnemyBlow_DealsFifteenPercent()
    {
        var s = Skeleton();
        Parry(s);
        Assert.Single(Drops());
        p.SetBlocking(false);
        // A disarmed skeleton's 40-damage blow is cut to 15 %, which is 6 damage, leaving the
        // player at 94.
        Strike(p, s, 40);
        Assert.Equal(94, p.GetHealth(), 3);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AfterPickupLock_WalksBack_PicksUp_RestoresCombatDataAndNearTarget(bool far)
    {
        var s = Skeleton(x: 5);
        var sword = s.GetCurrentWeapon();
        Parry(s);
        var drop = Assert.Single(Drops());
        // At 7.5 s the drop is still locked and the skeleton, which started 5 m out, has not
        // walked onto it.
        w.Frames(7.5f);
        Assert.True(Vector3.Distance(s.transform.position, drop.transform.position) > 1.5f);
        w.Frames(1f);
        // Moving the player 40 m away during the walk back shows the enemy keeps its target only
        // when the player is still near.
        if (far) p.transform.position = new Vector3(-40, 0, 0);
        w.Frames(3f);

        Assert.Empty(Drops());
        // The enemy wields the very item data carried by the drop, not a copy of it, and that item
        // is back in its inventory.
        Assert.Same(drop.m_itemData, s.GetCurrentWeapon());
        Assert.Same(sword.m_shared, s.GetCurrentWeapon().m_shared);
        Assert.Contains(drop.m_itemData, s.GetInventory().GetAllItems());
        Assert.Equal(far ? null : p, s.GetComponent<MonsterAI>().GetTargetCreature());
    }

    [Theory]
    [InlineData("GoblinBrute", "SledgeIron", "GoblinBrute_Attack", "GoblinBrute_Attack", "GoblinBrute_RageAttack")]
    [InlineData("GoblinShaman", "StaffFireball", "GoblinShaman_attack_poke", "GoblinShaman_attack_fireball", "GoblinShaman_attack_poke",
        "GoblinShaman_attack_protect", "GoblinShaman_Staff_Feathers")]
    public void BruteAndShamanGroups_LeaveOnDisarm_ReturnOnPickup(string name, string dropPrefab, string fallback, params string[] items)
    {
        // Pickup time 0 lets the enemy take its gear back within the one second the test later
        // runs.
        var g = Enemy("[Enemies.FulingBerserker]\nEnemyWeaponDisarmChance = 1\n[Enemies.FulingShaman]\nEnemyWeaponDisarmChance = 1\n" +
            "[Cooldowns]\nEnemyWeaponPickupSeconds = 0\n", name, 25, 1.5f, null, items);
        w.Item(dropPrefab);
        var all = g.GetInventory().GetAllItems().ToArray();
        // items[0] is the main weapon and the rest are extra attack items; all of them leave the
        // inventory on disarm, so only the fallback remains.
        Parry(g);

        Assert.Equal(dropPrefab + "(Clone)", Assert.Single(Drops()).name);
        // The fallback's name is $item_ followed by the lowered fallback id, so GoblinBrute_Attack
        // gives $item_goblinbrute_attack.
        Assert.Equal("$item_" + fallback.ToLowerInvariant(), g.GetCurrentWeapon().m_shared.m_name);
        Assert.Equal(new[] { g.GetCurrentWeapon() }, g.GetInventory().GetAllItems());
        w.Frames(1f);
        Assert.Empty(Drops());
        // After pickup every original item is back, the first one's shared data is in hand, and
        // the item count equals the starting count, so the fallback is gone.
        Assert.All(all.Skip(1), item => Assert.Contains(item, g.GetInventory().GetAllItems()));
        Assert.Same(all[0].m_shared, g.GetCurrentWeapon().m_shared);
        Assert.Equal(all.Length, g.GetInventory().GetAllItems().Count);
    }

    [Fact]
    public void DisarmDropLoadedAgain_KeepsAutoPickupOff()
    {
        var s = Skeleton();
        Parry(s);
        var drop = Assert.Single(Drops());
        // Auto-pickup is forced back on and the drop is reloaded; the disarm drop turns it off
        // again on load, while an ordinary dropped club keeps it.
        drop.m_autoPickup = true;
        drop.Load();
        Assert.False(drop.m_autoPickup);
        Assert.True(ItemDrop.DropItem(w.Item("Club"), 1, Vector3.zero, Quaternion.identity).m_autoPickup);
    }

    [Theory]
    [InlineData(1, false)]
    [InlineData(0, false)]
    [InlineData(1, true)]
    public void EpicLoot_OverrideChanceEnchantsOnce_NeverRerolls(int chance, bool corrupt)
    {
        const string key = "weaponbreaker.loot.SwordBronze";
        // Gives Skeleton a loot table so that Epic Loot has a table to roll enchantments from.
        LootRoller.LootTables["Skeleton"] = new LootTable { Object = "Skeleton", Drops = { new[] { 1f, 1f } } };
        // Zero cooldown and zero pickup time let the skeleton recover the sword and be disarmed
        // again within the test.
        var s = Skeleton(Skel + $"OverrideEpicLootEnchantChance = true\nEpicLootEnchantChance = {chance}\n" +
            "[Cooldowns]\nEnemyDisarmSeconds = 0\nEnemyWeaponPickupSeconds = 0\n", plugin: "randyknapp.mods.epicloot");
        // A malformed stored result under the per-prefab key on the enemy's ZDO stops enchanting
        // and is left unchanged.
        if (corrupt) ZdoOf(s).Set(key, "{corrupt");
        Parry(s);

        var first = Assert.Single(Drops()).m_itemData.m_customData;
        Assert.Equal(chance == 1 && !corrupt, first.ContainsKey(ItemDataExtensions.MagicItemKey));
        // Flipping the chance after the first drop proves that the second drop reuses the stored
        // outcome instead of rolling again.
        w.SetConfig("Enemies.Skeleton", "EpicLootEnchantChance", 1f - chance);
        w.Frames(1.5f);
        Assert.Empty(Drops());
        Parry(s);

        Assert.Equal(first, Assert.Single(Drops()).m_itemData.m_customData);
        if (corrupt) Assert.Equal("{corrupt", ZdoOf(s).GetString(key));
    }

    [Theory]
    [InlineData("0", 35, false)] // rolls 0.011
    [InlineData("1", 12, true)] // rolls 0.995
    public void TryDisarm_ZeroNeverPasses_AboveOneAlways(string chance, int seed, bool drops)
    {
        // Skill 100 gives the largest multipliers, yet a chance of 0 still fails on a very low
        // roll and a chance of 1 still passes on a very high one.
        var s = Skeleton($"[Enemies.Skeleton]\nEnemyWeaponDisarmChance = {chance}\n", skill: 100);
        UnityEngine.Random.InitState(seed);
        Parry(s);
        Assert.Equal(drops ? 1 : 0, Drops().Length);
    }

    [Theory]
    [InlineData("Skeleton(Clone)", "$item_sword_skeleton", "SkeletonSword")]
    [InlineData("Skeleton_Poison", "mace_sword", "SkeletonSword")]
    [InlineData("Skeleton", "MaceIron", "SkeletonMace")]
    [InlineData("GoblinArcher", "GoblinSpear", "FulingSpear")]
    [InlineData("GoblinKing", "GoblinSpear", null)]
    [InlineData("DvergerMage", "axe", "DvergrAxe")]
    [InlineData("Dverger_Elite", "axe", null)]
    [InlineData("GoblinBrute", "Goblin Brute-Rage_Attack", "FulingBerserkerGoblinBrute_RageAttack")]
    [InlineData("GoblinShaman_Hildir", "GoblinShaman_attack_fireball", "FulingHildirShamanfireball")]
    [InlineData("Skeleton", "bow", null)]
    [InlineData("Wolf", "sword", null)]
    [InlineData("Eikthyr", "sword", null)]
    public void Catalog_ResolvesAliasesExactly_PartsAsSubstrings_FirstMatchWins(string enemy, string weapon, string rule)
    {
        // Aliases such as $item_sword_skeleton match whole names, while part names such as sword,
        // mace or axe match as substrings. Skeleton_Poison with mace_sword resolves to the sword
        // rule. GoblinKing, Dverger_Elite, Wolf, Eikthyr and a bow resolve to nothing.
        new WeaponRuleCatalog().TryResolveWeapon(enemy, new[] { weapon }, out var found);
        Assert.Equal(rule, found?.Id);
    }

    [Theory]
    [InlineData(Type.Shield, 0.25f)]
    [InlineData(Type.OneHandedWeapon, 1f)]
    [InlineData(Type.TwoHandedWeapon, 1.25f)]
    [InlineData(Type.Attach_Atgeir, 1.25f)]
    [InlineData(Type.TwoHandedWeaponLeft, 1.25f)]
    [InlineData(Type.Bow, 0f)]
    [InlineData(Type.Torch, 0f)]
    public void ParryMultiplier_ByBlockerType(Type type, float multiplier) =>
        Assert.Equal(multiplier, EnemyDisarmService.GetParryChanceMultiplier(new ItemDrop.ItemData { m_shared = { m_itemType = type } }));

    [Theory]
    [InlineData(-10f, 0.75f, 1f)]
    [InlineData(0f, 0.75f, 1f)]
    [InlineData(12.5f, 0.875f, 0.90625f)]
    [InlineData(25f, 1f, 0.8125f)]
    [InlineData(62.5f, 1.125f, 0.53125f)]
    [InlineData(100f, 1.25f, 0.25f)]
    [InlineData(130f, 1.25f, 0.25f)]
    public void SkillCurves_AtEndsAndKnees(float level, float offensive, float defensive)
    {
        // The offensive curve rises from 0.75 at level 0 to 1 at 25 and then more slowly to 1.25
        // at 100, so 62.5 gives 1 + 37.5/75 × 0.25 = 1.125. The defensive curve falls by 0.0075
        // per level, so 62.5 gives 1 − 0.46875 = 0.53125. Levels outside 0–100 clamp to the ends,
        // and the level-only overload agrees with the character overload.
        var c = new Character();
        c.m_skillLevels[Skills.SkillType.Swords] = level;
        var item = new ItemDrop.ItemData { m_shared = { m_skillType = Skills.SkillType.Swords } };
        Assert.Equal(offensive, WeaponProvider.GetOffensiveSkillMultiplier(c, item), 4);
        Assert.Equal(offensive, WeaponProvider.GetOffensiveSkillMultiplier(level), 4);
        Assert.Equal(defensive, WeaponProvider.GetDefensiveSkillMultiplier(c, item), 4);
    }
}
