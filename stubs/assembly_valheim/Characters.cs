// Stand-in for the game's characters, hits and AI (Valheim's assembly_valheim): only the members the
// plugin calls or patches, plus what a host needs to play the game. Not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Clubs,
        Spears,
        Blocking,
        Axes,
        Bows,
        Unarmed
    }
}

public struct DamageTypes
{
    public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

    public float GetTotalDamage() =>
        m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

    public void Modify(float multiplier)
    {
        m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
        m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier;
        m_poison *= multiplier; m_spirit *= multiplier;
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public bool m_ranged;
    public float m_backstabBonus = 1f;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker ? m_attacker : null;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    /// <summary>Takes the blocked amount off the damage, spread over its types.</summary>
    public void BlockDamage(float damage)
    {
        float total = GetTotalDamage();
        if (total > 0f) m_damage.Modify(System.Math.Max(0f, total - damage) / total);
    }
}

public class Character : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();
    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_health;

    public bool IsDead() => m_health <= 0f;

    public virtual bool IsPlayer() => false;

    public bool IsOwner() => m_nview && m_nview.IsOwner();

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    public virtual float GetSkillLevel(Skills.SkillType skill) => m_skillLevels.TryGetValue(skill, out var level) ? level : 0f;

    public virtual bool IsBlocking() => false;

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // Calls RPC_Damage directly on this peer; the game instead sends a Damage RPC through the
        // ZNetView to the owner.
        if (m_nview && m_nview.IsValid()) RPC_Damage(ZNet.GetUID(), hit);
    }

    /// <summary>Runs on the owner: block, native backstab on an unalerted target, then health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        if (IsBlocking()) BlockAttack(hit, hit.GetAttacker());
        var ai = GetBaseAI();
        if (hit.m_backstabBonus > 1f && ai && !ai.IsAlerted()) hit.ApplyModifier(hit.m_backstabBonus);
        // Armor and damage resistances are not applied here before health drops, as they are in
        // the game.
        m_health -= hit.GetTotalDamage();
    }
}

public class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected float m_blockTimer = float.MaxValue;
    private bool m_blocking;
    private readonly Inventory m_inventory = new Inventory();

    private void Update()
    {
        if (m_blocking) m_blockTimer += Time.deltaTime;
    }

    /// <summary>Raising the block starts its timer at zero.</summary>
    public void SetBlocking(bool blocking)
    {
        if (blocking && !m_blocking) m_blockTimer = 0f;
        m_blocking = blocking;
    }

    public override bool IsBlocking() => m_blocking;

    /// <summary>A block within 0.25 s of raising it multiplies the block power by the timed bonus.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        // There is no facing check, stamina cost, skill gain or stagger of the attacker here, all
        // of which the game's BlockAttack has.
        var blocker = GetCurrentBlocker();
        if (blocker?.m_shared == null) return false;
        float power = blocker.m_shared.m_blockPower;
        if (m_blockTimer < 0.25f) power *= blocker.m_shared.m_timedBlockBonus;
        hit.BlockDamage(power);
        return true;
    }

    private ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shields and bows go to the left hand, everything else to the right.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
        {
            UnequipItem(m_leftItem, false);
            m_leftItem = item;
        }
        else
        {
            UnequipItem(m_rightItem, false);
            m_rightItem = item;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
    }

    private void UpdateEquipment(float dt)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = true;
        if (m_leftItem != null) m_leftItem.m_equipped = true;
    }

    /// <summary>Moves a drop that this peer may take into the inventory and removes it from the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (!drop || !drop.CanPickup(autoPickupDelay) || !m_inventory.AddItem(drop.m_itemData)) return false;
        ZNetScene.instance.Destroy(go);
        if (autoequip) EquipItem(drop.m_itemData);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public override bool IsPlayer() => true;
}

public class BaseAI : MonoBehaviour
{
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 5f;
    protected bool m_alerted;

    private void Update() => UpdateAI(Time.deltaTime);

    public bool IsAlerted() => m_alerted;

    public virtual Character GetTargetCreature() => null;

    protected virtual bool UpdateAI(float dt) => true;

    /// <summary>Steps towards the point; true once within dist of it.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Vector3.Distance(transform.position, point) <= dist) return true;
        transform.position = Vector3.MoveTowards(transform.position, point, (run ? m_runSpeed : m_walkSpeed) * dt);
        return false;
    }
}

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    private Component m_targetStatic;
    private Vector3 m_lastKnownTargetPos;
    private bool m_beenAtLastPos;
    private float m_unableToAttackTargetTimer;
    private float m_timeSinceAttacking;
    private float m_updateWeaponTimer;
    private float m_updateTargetTimer;
    private float m_timeSinceSensedTargetCreature;

    public override Character GetTargetCreature() => m_targetCreature;

    /// <summary>For the host, which plays the AI's choice of target.</summary>
    public void SetTarget(Character target) => m_targetCreature = target;

    /// <summary>Chases a live target until within its weapon's reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        m_timeSinceAttacking += dt;
        if (!m_targetCreature || m_targetCreature.IsDead()) return true;
        m_lastKnownTargetPos = m_targetCreature.transform.position;
        float reach = GetComponent<Humanoid>()?.GetCurrentWeapon()?.m_shared.m_aiAttackRange ?? 2f;
        m_beenAtLastPos = MoveTo(dt, m_lastKnownTargetPos, reach, true);
        return true;
    }

    private void SetAlerted(bool alert) => m_alerted = alert;
}

public class Projectile : MonoBehaviour
{
    private Character m_owner;
    private HitData m_originalHitData;

    public void Setup(Character owner, HitData hitData)
    {
        m_owner = owner;
        m_originalHitData = hitData;
    }

    /// <summary>
    /// Builds the hit from the launch data (damage, skill, backstab bonus; not the skill level),
    /// damages what it struck and is gone.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(GameObject hitObject)
    {
        var destructible = hitObject.GetComponent<IDestructible>();
        if (destructible != null)
        {
            var hit = new HitData
            {
                m_damage = m_originalHitData.m_damage,
                m_ranged = true,
                m_skill = m_originalHitData.m_skill,
                m_backstabBonus = m_originalHitData.m_backstabBonus
            };
            hit.SetAttacker(m_owner);
            destructible.Damage(hit);
        }
        Destroy(gameObject);
    }
}
