// Stand-in for the game's own classes (global namespace, as in the game), not the game itself:
// characters, hits, items, inventories, attacks and status effects, with only the members that the
// mod, the example and the tests call. The host (example, tests) sets the public fields; the
// methods compute from them. Game rules that the mod does not read are left out.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name;
    public int m_level = 1;
    public float m_health = 100f;
    public ZNetView m_nview;
    public SEMan m_seman = new SEMan();
    public Transform m_head;
    public Vector3 m_lastGroundPoint;
    public Vector3 m_lastGroundNormal;

    private void Awake()
    {
        m_head = transform;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public ZDOID GetZDOID()
    {
        return m_nview.GetZDO().m_uid;
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position;
    }

    // The peer that owns the character works the hit out; a hit on one that another peer owns is
    // sent there, and nothing more happens here.
    public void Damage(HitData hit)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        OnDamaged(hit);
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            OnDeath();
        }
    }

    protected virtual void OnDamaged(HitData hit)
    {
    }

    public virtual void OnDeath()
    {
        gameObject.SetActive(false);
    }

    // The stagger animation; nothing in it is read.
    public void Stagger(Vector3 forceDirection)
    {
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public float m_blockPower;
    public Inventory m_inventory = new Inventory();

    protected override void OnDamaged(HitData hit)
    {
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem;
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Takes up to the block power off the hit; an attacker whose whole hit was blocked staggers.
    public bool BlockAttack(HitData hit, Character attacker)
    {
        float blocked = Math.Min(hit.GetTotalDamage(), m_blockPower);
        hit.BlockDamage(blocked);
        if (hit.GetTotalDamage() <= 0f)
        {
            attacker.Stagger(-hit.m_dir);
        }
        return blocked > 0f;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        return inventory.RemoveItem(item, amount);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public string m_playerName = "";
    public EffectList m_skillLevelupEffects = new EffectList();
    public StatusEffect m_guardianSE;
    public Heightmap.Biome m_currentBiome;
    public bool m_swimming;
    public bool m_sneaking;
    public bool m_crouching;
    public bool m_sitting;
    public bool m_safeInHome;
    public bool m_pvp;
    public bool m_running;
    public bool m_sleeping;
    public bool m_encumbered;
    public bool m_inShelter;
    public bool m_inInterior;
    public bool m_placeMode;

    public string GetPlayerName() { return m_playerName; }
    public bool IsSwiming() { return m_swimming; }
    public bool IsSneaking() { return m_sneaking; }
    public bool IsCrouching() { return m_crouching; }
    public bool IsSitting() { return m_sitting; }
    public bool IsSafeInHome() { return m_safeInHome; }
    public bool IsPVPEnabled() { return m_pvp; }
    public bool IsRunning() { return m_running; }
    public bool InBed() { return m_sleeping; }
    public bool IsEncumbered() { return m_encumbered; }
    public bool InShelter() { return m_inShelter; }
    public bool InInterior() { return m_inInterior; }
    public bool InPlaceMode() { return m_placeMode; }
    public Heightmap.Biome GetCurrentBiome() { return m_currentBiome; }

    // A player lying in bed takes no movement input.
    public bool TakeInput()
    {
        return !InBed();
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        return inventory.RemoveItem(item, 1);
    }

    // Pieces are placed only in build mode.
    public bool PlacePiece(Piece piece)
    {
        if (!InPlaceMode())
        {
            return false;
        }
        Game.instance.GetPlayerProfile().m_playerStats.m_builds++;
        return true;
    }

    public void OnJump()
    {
    }

    // Nobody teleports while encumbered.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsEncumbered())
        {
            return false;
        }
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public void SetSleeping(bool sleep)
    {
        m_sleeping = sleep;
    }

    // As the game's own, the success path ends with "return false".
    public bool ActivateGuardianPower()
    {
        if (m_guardianSE == null)
        {
            return false;
        }
        m_seman.AddStatusEffect(m_guardianSE);
        return false;
    }

    public void Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable != null)
        {
            interactable.Interact(this, hold, alt);
        }
    }

    public override void OnDeath()
    {
        Game.instance.GetPlayerProfile().m_playerStats.m_deaths++;
    }
}

public class PlayerController : MonoBehaviour
{
    public Player m_character;

    public bool TakeInput()
    {
        return m_character != null;
    }
}

public static class ZInput
{
    // The buttons that went down this frame; the host fills it.
    public static readonly HashSet<string> s_buttonsDown = new HashSet<string>();

    public static bool GetButtonDown(string name)
    {
        return s_buttonsDown.Contains(name);
    }
}

public class HitData
{
    public float m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Character m_attacker;

    public float GetTotalDamage()
    {
        return m_damage;
    }

    public bool HaveAttacker()
    {
        return m_attacker != null;
    }

    public Character GetAttacker()
    {
        return m_attacker;
    }

    public void BlockDamage(float damage)
    {
        m_damage = Math.Max(0f, m_damage - damage);
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_slots = 32;

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        if (m_inventory.Count >= m_slots)
        {
            return null;
        }
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack };
        item.m_shared.m_name = name;
        m_inventory.Add(item);
        return item;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Count >= m_slots)
        {
            return false;
        }
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item.m_stack < amount || !m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= amount;
        if (item.m_stack == 0)
        {
            m_inventory.Remove(item);
        }
        return true;
    }
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public int m_projectiles = 1;

    // Each burst uses one of the ammo.
    public void FireProjectileBurst()
    {
        if (m_ammoItem != null)
        {
            m_character.GetInventory().RemoveItem(m_ammoItem, 1);
        }
    }
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public ItemDrop.ItemData m_spawnItem;
    public GameObject m_spawnOnHit;

    public void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        gameObject.SetActive(false);
    }

    public static GameObject FindHitObject(Collider collider)
    {
        return collider.gameObject;
    }
}

public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    public void AddStatusEffect(StatusEffect statusEffect)
    {
        m_statusEffects.Add(statusEffect);
    }
}

public class StatusEffect
{
    public string m_name;
}

public class Heightmap
{
    public enum Biome
    {
        None,
        Meadows,
        BlackForest
    }
}

// An effect shows on screen, here a line on standard output.
public class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale)
    {
        System.Console.WriteLine("[effect] on " + (baseParent != null ? baseParent.name : "the world"));
    }
}
