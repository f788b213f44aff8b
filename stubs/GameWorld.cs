// Stand-in for the game's own classes (global namespace, as in the game), not the game itself: the
// objects of the world (trees, logs, rocks, destructibles, building pieces, ships, carts, ravens,
// doors) and the network objects that own them, with only the members that the mod, the example
// and the tests call. The peer that owns an object's ZDO works its hits out; the mod's transpilers
// look for the shapes of the RPC_Damage and DamageArea bodies, so those shapes stay as they are.
// A patched method that another patched method calls is kept from inlining: the caller may be
// patched, and so compiled, first, and would then hold the callee unpatched.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView
{
    public ZDO m_zdo;

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_zdo.m_owner == ZDOMan.s_sessionID;
    }
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
}

public struct ZDOID
{
    public long userID;
    public uint id;

    public ZDOID(long userID, uint id)
    {
        this.userID = userID;
        this.id = id;
    }
}

public class ZDOMan
{
    // This peer's session ID: a ZDO whose owner it is, is owned here.
    public static long s_sessionID;

    // Another peer destroyed a ZDO; this peer keeps no copies of ZDOs to drop.
    public void HandleDestroyedZDO(ZDOID uid)
    {
    }
}

// The floating damage numbers; there is no renderer to draw them.
public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal
    }

    public void AddInworldText(TextType type, Vector3 pos, float distance, float dmg, bool mySelf)
    {
    }
}

public class TreeBase : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        if (m_nview.IsOwner())
        {
            RPC_Damage(ZDOMan.s_sessionID, hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        Shake();
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            SpawnLog(hit.m_dir);
        }
    }

    // The shake animation; nothing in it is read.
    public void Shake()
    {
    }

    // The tree falls; the log it leaves is not made here.
    public void SpawnLog(Vector3 hitDir)
    {
        gameObject.SetActive(false);
    }
}

public class TreeLog : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 100f;
    public EffectList m_hitEffect = new EffectList();

    public void Damage(HitData hit)
    {
        if (m_nview.IsOwner())
        {
            RPC_Damage(ZDOMan.s_sessionID, hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, transform.rotation, transform, 1f);
        if (m_health <= 0f)
        {
            Destroy();
        }
    }

    public void Destroy()
    {
        gameObject.SetActive(false);
    }
}

public class Destructible : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 100f;
    public EffectList m_hitEffect = new EffectList();

    public void Damage(HitData hit)
    {
        if (m_nview.IsOwner())
        {
            RPC_Damage(ZDOMan.s_sessionID, hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        m_hitEffect.Create(hit.m_point, transform.rotation, transform, 1f);
        if (m_health <= 0f)
        {
            Destroy();
        }
    }

    public void Destroy()
    {
        gameObject.SetActive(false);
    }
}

public class MineRock : MonoBehaviour
{
    public string m_name;
    public float m_health = 100f;

    public void RPC_Hit(long sender, HitData hit)
    {
        m_health -= hit.GetTotalDamage();
    }
}

// A rock of several areas; it is gone when every area is.
public class MineRock5 : MonoBehaviour
{
    public string m_name;
    public ZNetView m_nview;
    public float[] m_areaHealth;

    // A hit lands on the first area still standing.
    public void Damage(HitData hit)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        int area = System.Array.FindIndex(m_areaHealth, health => health > 0f);
        if (area >= 0)
        {
            DamageArea(area, hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (m_areaHealth[hitAreaIndex] <= 0f)
        {
            return false;
        }
        m_areaHealth[hitAreaIndex] -= hit.GetTotalDamage();
        SaveHealth();
        foreach (float health in m_areaHealth)
        {
            if (health > 0f)
            {
                return false;
            }
        }
        gameObject.SetActive(false);
        return true;
    }

    // Would write the areas' health to the ZDO; ZDOs hold no data here.
    public void SaveHealth()
    {
    }
}

public class Piece : MonoBehaviour
{
    public string m_name;
}

public class WearNTear : MonoBehaviour
{
    public ZNetView m_nview;
    public Piece m_piece;
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        if (m_nview.IsOwner())
        {
            RPC_Damage(ZDOMan.s_sessionID, hit);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }
        ApplyDamage(damage);
        if (m_health <= 0f)
        {
            Destroy();
        }
    }

    // A piece already destroyed takes no more damage.
    public bool ApplyDamage(float damage)
    {
        if (m_health <= 0f)
        {
            return false;
        }
        m_health -= damage;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        gameObject.SetActive(false);
    }
}

public class Ship : MonoBehaviour
{
    public List<Player> m_players = new List<Player>();

    public void OnTriggerEnter(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player != null && !m_players.Contains(player))
        {
            m_players.Add(player);
        }
    }

    public void OnTriggerExit(Collider collider)
    {
        m_players.Remove(collider.GetComponent<Player>());
    }

    public bool IsPlayerInBoat(Player player)
    {
        return m_players.Contains(player);
    }
}

public class Vagon : MonoBehaviour
{
    public Character m_attachedTo;

    // The cart's physics step; nothing in it is read.
    public void FixedUpdate()
    {
    }

    public bool IsAttached(Character character)
    {
        return m_attachedTo == character;
    }
}

public class Raven : MonoBehaviour
{
    public string m_name;

    // A raven that is hit flies off.
    public void Damage(HitData hit)
    {
        gameObject.SetActive(false);
    }
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface Hoverable
{
    string GetHoverName();
}

public class Door : MonoBehaviour, Interactable, Hoverable
{
    public string m_name;
    public bool m_open;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        m_open = !m_open;
        return true;
    }

    public string GetHoverName()
    {
        return m_name;
    }
}
