// Stand-in for the game's own classes: only the members the mod and its host call, with no game logic beyond
// what lets the mod run (animals walk straight, and nothing but the mod feeds them).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>False when the host says another client owns the object.</summary>
    public bool m_isOwner = true;

    public bool IsValid() => true;

    public bool IsOwner() => m_isOwner;
}

public class ZSyncAnimation : MonoBehaviour
{
    /// <summary>The last trigger set.</summary>
    public string m_lastTrigger;

    public void SetTrigger(string name)
    {
        m_lastTrigger = name;
    }
}

public class Character : MonoBehaviour
{
    public bool m_tamed;

    public bool IsTamed() => m_tamed;

    public float GetRadius() => 0.5f;
}

public class Humanoid : Character
{
    public EffectList m_consumeItemEffects = new EffectList();
}

public class EffectList
{
    /// <summary>How many times the effects were made.</summary>
    public int m_created;

    // Makes the effects at a place; here it only counts them
    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant)
    {
        m_created++;
    }
}

public class Tameable : MonoBehaviour
{
    /// <summary>Game time until which the animal is fed, 600 s after its last meal; it is hungry from then on.</summary>
    public float m_fedUntil;

    private void Awake()
    {
        MonsterAI ai = GetComponent<MonsterAI>();
        if (ai != null) Join(ai);
    }

    // Binds this to its animal's AI, which then reports each meal here
    internal void Join(BaseAI ai)
    {
        ai.m_tamable = this;
        if (ai is MonsterAI monster) monster.m_onConsumedItem += item => m_fedUntil = Time.time + 600f;
    }

    public bool IsHungry() => Time.time >= m_fedUntil;
}

public class BaseAI : MonoBehaviour
{
    internal ZNetView m_nview;
    internal Character m_character;
    internal Tameable m_tamable;
    internal ZSyncAnimation m_animator;
    /// <summary>Metres a second the animal walks.</summary>
    public float m_speed = 4f;
    /// <summary>False when the host says the animal can find no path anywhere.</summary>
    public bool m_havePath = true;
    /// <summary>The way the animal faces, in the XZ plane.</summary>
    private Vector3 m_facing = new Vector3(1f, 0f, 0f);

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_animator = GetComponent<ZSyncAnimation>();
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null) tameable.Join(this);
    }

    // Walks straight towards the point in the XZ plane for dt seconds; true once within dist of it
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        float left = delta.magnitude - dist;
        if (left <= 0f) return true;
        m_facing = delta;
        transform.position += delta * (Math.Min(m_speed * dt, left) / delta.magnitude);
        return left <= m_speed * dt;
    }

    // Stops walking; the walk here has no momentum, so there is nothing to stop
    protected void StopMoving()
    {
    }

    // Turns at once to face the point
    protected void LookAt(Vector3 point)
    {
        m_facing = point - transform.position;
    }

    // True when the point lies within maxAngle degrees of where the animal faces, in the XZ plane
    protected bool IsLookingAt(Vector3 point, float maxAngle, bool inverted)
    {
        Vector3 to = point - transform.position;
        double angle = Math.Abs(Math.Atan2(to.z, to.x) - Math.Atan2(m_facing.z, m_facing.x)) * 180.0 / Math.PI;
        return Math.Min(angle, 360.0 - angle) <= maxAngle;
    }

    protected bool HavePath(Vector3 target) => m_havePath;
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 1f;
    public Action<ItemDrop> m_onConsumedItem;

    // The game's hunt for loose items to eat, which this world has none of
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        return false;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Inventory
{
    /// <summary>The stacks held.</summary>
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_items;

    // Adds a stack, as the host fills a chest
    public void AddItem(ItemDrop.ItemData item)
    {
        m_items.Add(item);
    }

    // Takes amount from the stack and drops it once empty; false when the stack is not held
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_items.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_items.Remove(item);
        return true;
    }
}

public class Container : MonoBehaviour
{
    private ZNetView m_nview;
    private readonly Inventory m_inventory = new Inventory();
    /// <summary>True while the host says someone has the chest open.</summary>
    public bool m_inUse;
    /// <summary>How many times the chest was saved.</summary>
    public int m_saves;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsInUse() => m_inUse;

    public Inventory GetInventory() => m_inventory;

    private void Save()
    {
        m_saves++;
    }
}

public class Terminal : MonoBehaviour
{
    public InputField m_input = new InputField();
    /// <summary>The lines the console shows.</summary>
    public readonly List<string> m_lines = new List<string>();

    // The game's own handling of a typed line: shows it and answers that no such command is known
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText()
    {
        AddString(m_input.text);
        AddString("Unknown command: " + m_input.text);
    }

    private void AddString(string text)
    {
        m_lines.Add(text);
    }
}

public static class Utils
{
    // Distance between two points in the XZ plane
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x;
        float dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }
}
