using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Weaponbreaker.Breaker;
using Weaponbreaker.Breaker.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Weaponbreaker.Tests;

/// <summary>
/// Plays the host for one test: BepInEx's config folder, the loaded plugins, a network session
/// (server unless told otherwise) and the plugin started as BepInEx starts it. Dispose shuts the
/// plugin down and clears every static the stand-ins keep.
/// </summary>
internal sealed class TestWorld : IDisposable
{
    private const float FrameSeconds = 0.05f;
    private const long LocalUid = 1L;

    private GameObject _pluginObject;

    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();

    internal TestWorld(bool server = true, bool start = true, Action<string> beforeStart = null, params string[] loadedPlugins)
    {
        Console.SetOut(_log);
        ConfigFolder = Path.Combine(Path.GetTempPath(), "weaponbreaker-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ConfigFolder);
        Paths.ConfigPath = ConfigFolder;
        foreach (var guid in loadedPlugins) Chainloader.PluginInfos[guid] = new PluginInfo();
        beforeStart?.Invoke(ConfigFolder);

        new ZDOMan(LocalUid);
        Rpc = new ZRoutedRpc(server);
        var scene = new GameObject("_NetScene");
        Net = scene.AddComponent<ZNet>();
        Net.m_isServer = server;
        scene.AddComponent<ZNetScene>();
        ObjectDb = scene.AddComponent<ObjectDB>();
        if (start) Start();
    }

    internal string ConfigFolder { get; }
    internal string OptionsPath => Path.Combine(ConfigFolder, "weaponbreakerConfigs.json");
    internal string CfgPath => Path.Combine(ConfigFolder, "velvonex.Weaponbreaker.cfg");
    internal WeaponbreakerPlugin Plugin { get; private set; }
    /// <summary>The plugin's config sync, which the host's frames drive.</summary>
    internal WeaponbreakerConfigSync ConfigSync =>
        (WeaponbreakerConfigSync)AccessTools.Field(typeof(WeaponbreakerPlugin), "_configSync").GetValue(Plugin);
    internal ZNet Net { get; }
    internal ZRoutedRpc Rpc { get; }
    internal ObjectDB ObjectDb { get; }
    /// <summary>What was written to the console (the plugin's log) since the world was made.</summary>
    internal string Log => _log.ToString();

    /// <summary>Adds the plugin to a GameObject, so Awake runs, as BepInEx's chainloader does.</summary>
    internal void Start()
    {
        _pluginObject = new GameObject("BepInEx_Manager");
        Plugin = _pluginObject.AddComponent<WeaponbreakerPlugin>();
    }

    internal void Stop()
    {
        if (_pluginObject) UnityEngine.Object.Destroy(_pluginObject);
    }

    internal void Frames(float seconds)
    {
        for (float t = 0f; t < seconds; t += FrameSeconds) HostLoop.Tick(FrameSeconds);
    }

    /// <summary>A live edit of a .cfg entry, as a settings manager makes it.</summary>
    internal void SetConfig<T>(string section, string key, T value)
    {
        Assert.True(Plugin.Config.TryGetEntry<T>(section, key, out var entry), $"[{section}] {key} is not bound");
        entry.Value = value;
    }

    /// <summary>Registers an item prefab in ObjectDB and returns a fresh item of it.</summary>
    internal ItemDrop.ItemData Item(string prefab, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.OneHandedWeapon,
        float timedBlockBonus = 1f, string name = null, bool register = true)
    {
        var go = new GameObject(prefab);
        var item = go.AddComponent<ItemDrop>().m_itemData;
        item.m_dropPrefab = go;
        item.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = name ?? "$item_" + prefab.ToLowerInvariant(),
            m_itemType = type,
            m_skillType = type == ItemDrop.ItemData.ItemType.Bow ? Skills.SkillType.Bows : Skills.SkillType.Swords,
            m_maxQuality = 4,
            m_timedBlockBonus = timedBlockBonus,
            m_damages = new DamageTypes { m_slash = 20f }
        };
        if (register) ObjectDb.m_items.Add(go);
        return item.Clone();
    }

    /// <summary>A character with its own network object, holding the given items, the first equipped.</summary>
    internal T Spawn<T>(string name, Vector3 position, params ItemDrop.ItemData[] items) where T : Humanoid, new()
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var character = go.AddComponent<T>();
        foreach (var item in items) character.GetInventory().AddItem(item);
        if (items.Length > 0) character.EquipItem(items[0]);
        return character;
    }

    internal Player SpawnLocalPlayer(ItemDrop.ItemData weapon)
    {
        var player = Spawn<Player>("Player", Vector3.zero, weapon);
        Player.m_localPlayer = player;
        return player;
    }

    internal Humanoid SpawnEnemy(string name, Vector3 position, params ItemDrop.ItemData[] items)
    {
        var enemy = Spawn<Humanoid>(name, position, items);
        enemy.gameObject.AddComponent<MonsterAI>();
        return enemy;
    }

    /// <summary>A blow from the attacker, as its attack lands on the target.</summary>
    internal static HitData Strike(Character target, Character attacker, float damage = 20f)
    {
        var hit = new HitData { m_damage = new DamageTypes { m_slash = damage } };
        hit.SetAttacker(attacker);
        target.Damage(hit);
        return hit;
    }

    internal static ZDO ZdoOf(Component component) => ZDOMan.instance.GetZDO(component.GetComponent<ZNetView>().GetZDO().m_uid);

    internal static ItemDrop.ItemData Hand(Humanoid humanoid, string field) =>
        (ItemDrop.ItemData)AccessTools.Field(typeof(Humanoid), field).GetValue(humanoid);

    /// <summary>The item drops lying in the world (prefabs aside).</summary>
    internal static ItemDrop[] Drops() =>
        UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(drop => drop.GetComponent<ZNetView>()).ToArray();

    public void Dispose()
    {
        Stop();
        foreach (var behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()) UnityEngine.Object.Destroy(behaviour.gameObject);
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        ZNet.instance = null;
        ZNetScene.instance = null;
        ObjectDB.instance = null;
        Player.m_localPlayer = null;
        Chainloader.PluginInfos.Clear();
        EpicLoot.LootRoller.LootTables.Clear();
        Console.SetOut(_console);
        try { Directory.Delete(ConfigFolder, true); }
        catch (IOException) { }
    }
}
