// Starts the plugin as BepInEx would, in the stand-in game of stubs/: a single-player world where a
// skeleton strikes the player, who raises a sword-block just before each blow, until a perfect parry
// disarms it; the player then backs off and the skeleton walks back for its sword.
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Weaponbreaker.Breaker;

const float FrameSeconds = 0.05f;
// BaseUnityPlugin builds its ConfigFile from Paths.ConfigPath in its constructor, so this must be
// set before the plugin component is added below; the .cfg then lands under the working directory.
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

var plugin = new GameObject("BepInEx_Manager");
plugin.AddComponent<WeaponbreakerPlugin>();

// A single-player world is a server session.
new ZDOMan(1L);
new ZRoutedRpc(true);
var world = new GameObject("_NetScene");
world.AddComponent<ZNet>();
world.AddComponent<ZNetScene>();
var objectDb = world.AddComponent<ObjectDB>();

// Registers a prefab in ObjectDB and returns a clone of its item data, so the equipped copy is a
// separate object whose m_dropPrefab still names the registered prefab.
ItemDrop.ItemData Item(string prefab, string name, ItemDrop.ItemData.ItemType type, float timedBlockBonus = 1f)
{
    var go = new GameObject(prefab);
    var item = go.AddComponent<ItemDrop>().m_itemData;
    item.m_dropPrefab = go;
    item.m_shared = new ItemDrop.ItemData.SharedData
    {
        m_name = name,
        m_itemType = type,
        m_skillType = Skills.SkillType.Swords,
        m_maxQuality = 4,
        m_timedBlockBonus = timedBlockBonus,
        m_damages = new DamageTypes { m_slash = 20f }
    };
    objectDb.m_items.Add(go);
    return item.Clone();
}

Humanoid Spawn<T>(string name, Vector3 position, ItemDrop.ItemData weapon) where T : Humanoid, new()
{
    var go = new GameObject(name);
    go.transform.position = position;
    // The ZNetView goes on before the character so that Character.Awake finds it; EquipItem
    // refuses items not in the inventory, which is why AddItem comes first.
    go.AddComponent<ZNetView>();
    var character = go.AddComponent<T>();
    character.GetInventory().AddItem(weapon);
    character.EquipItem(weapon);
    return character;
}

// Registered only and never equipped; the last loop counts a skeleton weapon whose prefab is
// SwordBronze as recovered.
Item("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon);
var player = (Player)Spawn<Player>("Player", Vector3.zero,
    Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, timedBlockBonus: 2.5f));
Player.m_localPlayer = player;
var skeletonSword = Item("skeleton_sword", "$item_sword_skeleton", ItemDrop.ItemData.ItemType.OneHandedWeapon);
var skeleton = Spawn<Humanoid>("Skeleton(Clone)", new Vector3(1.5f, 0f, 0f), skeletonSword);
skeleton.gameObject.AddComponent<MonsterAI>().SetTarget(player);

void Frames(float seconds)
{
    for (float t = 0f; t < seconds; t += FrameSeconds) HostLoop.Tick(FrameSeconds);
}

Frames(1f);
int blows = 0;
while (skeleton.GetCurrentWeapon() == skeletonSword && blows < 60)
{
    // Dropping the block and raising it again restarts its timer at 0; after the one 0.05 s frame
    // the timer is still under 0.25 s, so the blow is a timed block.
    player.SetBlocking(false);
    player.SetBlocking(true);
    Frames(FrameSeconds);
    var hit = new HitData { m_damage = new DamageTypes { m_slash = 20f } };
    hit.SetAttacker(skeleton);
    player.Damage(hit);
    blows++;
    Frames(1f);
}
player.SetBlocking(false);
Console.WriteLine($"Example: blows until the skeleton was disarmed: {blows}; its weapon is now a fallback.");

for (float t = 0f; t < 30f && skeleton.GetCurrentWeapon()?.m_dropPrefab?.name != "SwordBronze"; t += FrameSeconds)
{
    if (t < 2f) player.transform.position += new Vector3(4f * FrameSeconds, 0f, 0f);
    HostLoop.Tick(FrameSeconds);
}
bool recovered = skeleton.GetCurrentWeapon()?.m_dropPrefab?.name == "SwordBronze";
Console.WriteLine($"Example: skeleton recovered its weapon: {recovered}, at {skeleton.transform.position}.");

UnityEngine.Object.Destroy(plugin);
return recovered ? 0 : 1;
