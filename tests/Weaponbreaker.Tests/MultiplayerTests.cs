/*
 * Checks how settings travel between host and clients, and how parries on enemies owned by another
 * peer are relayed to that owner. The host answers config requests only from peers on the current
 * protocol and pushes later edits to them. Clients ask the server on a timer, accept only valid
 * payloads they asked for, and run on the host's values combined with their own loaded plugins.
 * Relay tests build parry messages by hand, feed them through HandleRoutedRPC, and count drops to
 * see which reports the enemy's owner accepts.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Weaponbreaker.Breaker.Configuration;
using Weaponbreaker.Breaker.Services.Disarming;
using Xunit;
using Settings = Weaponbreaker.Breaker.Configuration.WeaponbreakerConfigSync.HostSettings;

namespace Weaponbreaker.Tests;

public class MultiplayerTests
{
    /// <summary>
    /// Routed RPC names for a client's config request and the host's settings reply.
    /// </summary>
    private const string Request = "Weaponbreaker.RequestConfigV2", Config = "Weaponbreaker.SyncConfigV2";

    private static (long Target, string Method, object[] Parameters)[] Sent(TestWorld w, string method) =>
        w.Rpc.Sent.Where(s => s.Method == method).ToArray();

    /// <summary>
    /// Writes balance version 1 together with full disarm chances for skeletons and fulings, so
    /// every parry the owner accepts ends in a drop.
    /// </summary>
    private static void Cfg(string dir) => File.WriteAllText(Path.Combine(dir, "velvonex.Weaponbreaker.cfg"),
        "[General]\nDisarmBalanceVersion = 1\n[Enemies.Skeleton]\nEnemyWeaponDisarmChance = 1\n[Enemies.Fuling]\nEnemyWeaponDisarmChance = 1\n");

    private static TestWorld Client(params string[] plugins)
    {
        var w = new TestWorld(server: false, loadedPlugins: plugins);
        // Peer 9 is the server the client sends its requests to, as the first request's target
        // shows.
        w.Net.GetPeers().Add(new ZNetPeer { m_uid = 9 });
        w.SpawnLocalPlayer(w.Item("SwordIron"));
        return w;
    }

    private static string Payload(Action<Settings> edit = null)
    {
        // The baseline payload is valid: current protocol, both integrations allowed by the host,
        // and a Skeleton chance of 0.42 that marks the values as applied.
        var s = new Settings { Protocol = WeaponbreakerConfigSync.Protocol, EpicLoot = true, DualWield = true };
        s.Options.Enemies["Skeleton"] = new EnemyOptions { EnemyWeaponDisarmChance = 0.42f };
        edit?.Invoke(s);
        return JsonSerializer.Serialize(s);
    }

    private static TestWorld Owner(string name, float dist, out Humanoid enemy, out Player defender)
    {
        // This world hosts and owns the enemy, while the defender is owned by peer 2, so reports
        // about that defender are accepted only from peer 2.
        var w = new TestWorld(beforeStart: Cfg);
        UnityEngine.Random.InitState(1);
        w.Item("GoblinClub");
        w.Item("SwordIron", timedBlockBonus: 2f);
        enemy = w.SpawnEnemy(name, new Vector3(dist, 0f, 0f), w.Item(name == "Goblin" ? "SpearWolfFang" : "SwordBronze"));
        defender = w.Spawn<Player>("Remote", Vector3.zero);
        TestWorld.ZdoOf(defender).SetOwner(2);
        w.Frames(1f);
        return w;
    }

    /// <summary>
    /// Builds a parry report as a peer would send it; age moves SentAt into the past, and a fresh
    /// GUID gives every call its own event id.
    /// </summary>
    private static string Message(TestWorld w, Character d, Character e, float mult = 1f, bool spear = false, double age = 0d, string blocker = "SwordIron") =>
        JsonSerializer.Serialize(new ParryEventRouter.ParryMessage
        {
            EventId = Guid.NewGuid().ToString("N"), DefenderUser = d.GetZDOID().UserID, DefenderId = d.GetZDOID().ID,
            EnemyUser = e.GetZDOID().UserID, EnemyId = e.GetZDOID().ID, BlockerPrefab = blocker,
            SkillMultiplier = mult, FulingSpearProjectile = spear, SentAt = w.Net.GetTimeSeconds() - age
        });

    [Fact]
    public void Host_RunsOnItsOwnSettingsAndPushesThemToAskingPeers()
    {
        using var w = new TestWorld();
        w.Frames(0.1f);
        var sync = w.ConfigSync;
        // A host needs no handshake: it is ready at once and runs on its local values, here the
        // skeleton default of 0.56.
        Assert.True(sync.GameplayReady);
        Assert.True(sync.RuntimeOptions.Enabled);
        Assert.Equal(0.56f, sync.RuntimeOptions.Enemies["Skeleton"].EnemyWeaponDisarmChance);
        w.SetConfig("Enemies.Skeleton", "EnemyWeaponDisarmChance", 0.9f);
        // A cfg edit reaches the runtime options after about a second of frames.
        w.Frames(1.1f);
        Assert.Equal(0.9f, sync.RuntimeOptions.Enemies["Skeleton"].EnemyWeaponDisarmChance);

        foreach (var uid in new long[] { 2, 3 })
        {
            var p = w.Spawn<Player>("Peer", Vector3.zero);
            TestWorld.ZdoOf(p).SetOwner(uid);
            w.Net.GetPeers().Add(new ZNetPeer { m_uid = uid, m_characterID = p.GetZDOID() });
        }
        w.Rpc.HandleRoutedRPC(2, Request, WeaponbreakerConfigSync.Protocol);
        // Peer 3 asks with an older protocol string and is never answered.
        w.Rpc.HandleRoutedRPC(3, Request, "1:0.1.9");
        w.Frames(2.1f);
        w.SetConfig("Enemies.Skeleton", "EnemyWeaponDisarmChance", 0.7f);
        w.Frames(1.1f);

        // Only peer 2 received settings: 0.9 in reply to its request, and 0.7 pushed after the
        // later edit.
        var sent = Sent(w, Config);
        Assert.All(sent, s => Assert.Equal(2L, s.Target));
        Assert.Equal(new[] { 0.9f, 0.7f }, sent.Select(s =>
            JsonSerializer.Deserialize<Settings>((string)s.Parameters[0]).Options.Enemies["Skeleton"].EnemyWeaponDisarmChance));
    }

    [Fact]
    public void Client_AsksTheServerThriceAndRunsOnItsSettings()
    {
        using var w = Client("org.bepinex.plugins.dualwield");
        // The first request goes to peer 9 with the current protocol, between 9 and 12 s after
        // start.
        w.Frames(9f);
        Assert.Empty(Sent(w, Request));
        w.Frames(3f);
        var first = Sent(w, Request).Single();
        Assert.Equal((9L, WeaponbreakerConfigSync.Protocol), (first.Target, (string)first.Parameters[0]));
        var p = Player.m_localPlayer;
        // While there is no local player no request goes out, even after 65 s; one follows within
        // 1.1 s once the player is back.
        Player.m_localPlayer = null;
        w.Frames(65f);
        Assert.Single(Sent(w, Request));
        Player.m_localPlayer = p;
        w.Frames(1.1f);
        Assert.Equal(2, Sent(w, Request).Length);
        // The third request comes after more than 55 s and within 255 s of the second.
        w.Frames(55f);
        Assert.Equal(2, Sent(w, Request).Length);
        w.Frames(200f);
        Assert.Equal(3, Sent(w, Request).Length);

        w.Rpc.HandleRoutedRPC(9, Config, Payload());
        var sync = w.ConfigSync;
        var o = sync.RuntimeOptions;
        Assert.True(sync.GameplayReady);
        // The host allows Epic Loot, but this client loaded only the dual-wield plugin, so Epic
        // Loot stays off here.
        Assert.Equal((true, 0.42f, false, true),
            (o.Enabled, o.Enemies["Skeleton"].EnemyWeaponDisarmChance, o.AllowEpicLoot, o.AllowDualWield));
        // o was read before this reply and still shows the change, so a new payload updates the
        // same options object in place.
        w.Rpc.HandleRoutedRPC(9, Config, Payload(s => s.DualWield = false));
        Assert.False(o.AllowDualWield);
        // Losing the server peer turns gameplay off and disables the options within a second.
        w.Net.GetPeers().Clear();
        w.Frames(1.1f);
        Assert.False(sync.GameplayReady);
        Assert.False(o.Enabled);
    }

    [Theory]
    [InlineData("chance", false)]
    [InlineData("cooldown", false)]
    [InlineData("protocol", false)]
    [InlineData("sender", false)]
    [InlineData("unasked", false)]
    [InlineData("maxima", true)]
    [InlineData("65536", true)]
    [InlineData("65537", false)]
    public void Client_AppliesOnlyValidAskedPayloadsFromTheServer(string c, bool applied)
    {
        using var w = Client();
        w.Net.GetPeers().Add(new ZNetPeer { m_uid = 5 });
        // The unasked case replies at 5 s, before the first request; every other case replies at
        // 12 s, after it.
        w.Frames(c == "unasked" ? 5f : 12f);
        var p = Payload(s =>
        {
            var e = s.Options.Enemies["Skeleton"];
            if (c == "chance") e.EnemyWeaponDisarmChance = 1.01f;
            if (c == "cooldown") s.Options.Cooldowns.PlayerDisarmSeconds = -1f;
            if (c == "protocol") s.Protocol = "1:0.1.9";
            if (c != "maxima") return;
            s.Options.Cooldowns = new CooldownOptions { EnemyDisarmSeconds = 3600f, EnemyWeaponPickupSeconds = 3600f, PlayerDisarmSeconds = 3600f };
            (e.EnemyWeaponDisarmChance, e.PlayerDisarmChance, e.EpicLootEnchantChance) = (1f, 1f, 1f);
        });
        // Numeric cases pad the JSON with trailing spaces to that many characters: 65536 is still
        // applied and 65537 is rejected.
        if (char.IsDigit(c[0])) p = p.PadRight(int.Parse(c));

        // The sender case replies from peer 5, which was never asked.
        w.Rpc.HandleRoutedRPC(c == "sender" ? 5 : 9, Config, p);
        Assert.Equal(applied, w.ConfigSync.GameplayReady);
        Assert.Equal(applied, w.ConfigSync.RuntimeOptions.Enabled);
    }

    [Theory]
    [InlineData(float.NaN, 1f, false)]
    [InlineData(float.PositiveInfinity, 3600f, false)]
    [InlineData(float.NegativeInfinity, 1f, false)]
    [InlineData(0f, 1f, true)]
    [InlineData(-0.001f, 3600f, false)]
    [InlineData(1f, 1f, true)]
    [InlineData(1.001f, 1f, false)]
    [InlineData(3600f, 3600f, true)]
    public void Validate_AcceptsFiniteValuesFromZeroToTheMaximum(float v, float max, bool ok) =>
        Assert.Equal(ok, WeaponbreakerConfigSync.IsWithinRange(v, max));

    [Fact]
    public void Relay_ParryOnAnEnemyOwnedElsewhereIsSentToItsOwner()
    {
        using var w = new TestWorld(beforeStart: Cfg);
        w.Frames(0.1f);
        var player = w.SpawnLocalPlayer(w.Item("SwordIron", timedBlockBonus: 2f));
        var sword = w.Item("SwordBronze");
        var enemy = w.SpawnEnemy("Skeleton", new Vector3(1f, 0f, 0f), sword);
        // Peer 2 owns the enemy, so the parry is not resolved here. One report naming the blocker
        // goes to peer 2, nothing drops, and the enemy keeps its sword.
        TestWorld.ZdoOf(enemy).SetOwner(2);
        player.SetBlocking(true);
        TestWorld.Strike(player, enemy);

        var m = Sent(w, ParryEventRouter.RpcName).Single();
        Assert.Equal(2L, m.Target);
        Assert.Equal("SwordIron", JsonSerializer.Deserialize<ParryEventRouter.ParryMessage>((string)m.Parameters[0]).BlockerPrefab);
        Assert.Empty(TestWorld.Drops());
        Assert.Same(sword, TestWorld.Hand(enemy, "m_rightItem"));
    }

    [Fact]
    public void Relay_OwnerRollsEachEventOnce()
    {
        using var w = Owner("Skeleton", 5f, out var enemy, out var defender);
        w.SetConfig("Enemies.Skeleton", "EnemyWeaponDisarmChance", 0f);
        w.Frames(1.1f);
        var m = Message(w, defender, enemy);
        // The same message is replayed after the chance rises to 1 and still drops nothing, so
        // each event id is rolled only once; a message with a new id then disarms.
        w.Rpc.HandleRoutedRPC(2, ParryEventRouter.RpcName, m);
        w.SetConfig("Enemies.Skeleton", "EnemyWeaponDisarmChance", 1f);
        w.Frames(1.1f);
        w.Rpc.HandleRoutedRPC(2, ParryEventRouter.RpcName, m);
        Assert.Empty(TestWorld.Drops());

        w.Rpc.HandleRoutedRPC(2, ParryEventRouter.RpcName, Message(w, defender, enemy));
        Assert.Single(TestWorld.Drops());
        Assert.NotEqual("SwordBronze", TestWorld.Hand(enemy, "m_rightItem")?.m_dropPrefab?.name);
    }

    [Theory]
    [InlineData("Skeleton", 11f, 1f, 0d, 2L, true)]
    [InlineData("Skeleton", 13f, 1f, 0d, 2L, false)]
    [InlineData("Goblin", 59f, 1f, 0d, 2L, true)]
    [InlineData("Goblin", 61f, 1f, 0d, 2L, false)]
    [InlineData("Skeleton", 5f, 0.75f, 0d, 2L, true)]
    [InlineData("Skeleton", 5f, 1.25f, 0d, 2L, true)]
    [InlineData("Skeleton", 5f, 0.74f, 0d, 2L, false)]
    [InlineData("Skeleton", 5f, 1.26f, 0d, 2L, false)]
    [InlineData("Skeleton", 5f, 1f, 5.5d, 2L, false)]
    [InlineData("Skeleton", 5f, 1f, 0d, 3L, false)]
    [InlineData("Skeleton", 5f, 1f, 0d, 2L, false, "SwordBronze")]
    [InlineData("Skeleton", 5f, 1f, 0d, 2L, false, "Missing")]
    public void Relay_OwnerChecksRangeSkillAgeSenderAndBlocker(string name, float dist, float mult, double age, long sender, bool disarms, string blocker = "SwordIron")
    {
        // Skeletons at 11 m pass and at 13 m fail, while spear-projectile reports at 59 m pass and
        // at 61 m fail. The multiplier must lie within 0.75–1.25, a report 5.5 s old is refused,
        // and so is one from peer 3, which does not own the defender. SwordBronze, registered
        // without the timed-block bonus, and an unknown prefab are refused as blockers.
        using var w = Owner(name, dist, out var enemy, out var defender);
        w.Rpc.HandleRoutedRPC(sender, ParryEventRouter.RpcName, Message(w, defender, enemy, mult, name == "Goblin", age, blocker));
        Assert.Equal(disarms ? 1 : 0, TestWorld.Drops().Length);
    }
}
