using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Weaponbreaker.Breaker.Services.Weapons;
using static ItemDrop;

namespace Weaponbreaker.Breaker.Compatibility.DualWield;

/// <summary>
/// Takes the left-hand weapon that the DualWield plugin allows into account. Nothing of that plugin
/// is called; only the player's hands are read.
/// </summary>
internal sealed class DualWieldIntegration
{
    private const string PluginGuid = "org.bepinex.plugins.dualwield";

    public DualWieldIntegration(ManualLogSource logger)
    {
        IsInstalled = Chainloader.PluginInfos.ContainsKey(PluginGuid);
        logger.LogInfo(IsInstalled
            ? "DualWield found; a second one-handed weapon counts for player disarms."
            : "DualWield not found.");
    }

    public bool IsInstalled { get; }

    /// <summary>
    /// With a second one-handed weapon in the left hand, the mean of both weapons' defensive
    /// multipliers.
    /// </summary>
    public bool TryGetDefensiveSkillMultiplier(Player player, ItemData weapon, out float multiplier)
    {
        multiplier = 1f;
        var leftWeapon = GetLeftWeapon(player);
        if (leftWeapon is null || leftWeapon == weapon) return false;

        multiplier = (WeaponProvider.GetDefensiveSkillMultiplier(player, weapon) +
            WeaponProvider.GetDefensiveSkillMultiplier(player, leftWeapon)) / 2f;
        return true;
    }

    /// <summary>
    /// Equips the left-hand weapon again, so it becomes the main weapon once the other is gone.
    /// </summary>
    public void RefreshAfterPlayerDisarm(Player player)
    {
        var leftWeapon = GetLeftWeapon(player);
        if (leftWeapon is null) return;

        player.UnequipItem(leftWeapon, false);
        player.EquipItem(leftWeapon, false);
    }

    private ItemData GetLeftWeapon(Humanoid player)
        => IsInstalled && AccessTools.Field(typeof(Humanoid), "m_leftItem").GetValue(player) is ItemData item &&
            item.m_shared?.m_itemType == ItemData.ItemType.OneHandedWeapon
            ? item
            : null;
}
