// Stand-in for Valheim's creatures: Character, Humanoid, Player, HitData, SEMan, ItemDrop, Tameable,
// BaseAI and MonsterAI. Health, level and tamed state live in the ZDO, as in the game.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates Valheim creatures with simple rules: level, health and tamed state are read from the
/// ZDO, and damage lowers the stored health and destroys the object once it reaches zero.
/// </summary>
public class Character : MonoBehaviour
{
    internal static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    protected ZNetView m_nview;
    private int m_level = 1;
    private readonly SEMan m_seman = new SEMan();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_level = m_nview.GetZDO().GetInt("level", 1);
        s_characters.Add(this);
    }

    private void OnDestroy()
    {
        s_characters.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => Localization.instance.Localize(m_name);

    public int GetLevel() => m_level;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        m_level = level;
        m_nview.GetZDO().Set("level", level);
    }

    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed");
    public virtual bool IsPlayer() => false;
    public bool IsDead() => GetHealth() <= 0f;
    public float GetHealth() => m_nview.GetZDO().GetFloat("health", GetMaxHealth());
    public void SetHealth(float health) => m_nview.GetZDO().Set("health", health);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealth() => m_health * m_level;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!m_nview.IsValid() || IsDead()) return;
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        ZNetScene.instance.Destroy(gameObject);
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>Players and tamed creatures stand on one side, wild creatures on the other.</summary>
    internal bool IsEnemy(Character other) => (IsPlayer() || IsTamed()) != (other.IsPlayer() || other.IsTamed());
}

public class Humanoid : Character
{
    private ItemDrop.ItemData m_rightItem;

    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public override bool IsPlayer() => true;
    public static List<Player> GetAllPlayers() => s_characters.OfType<Player>().ToList();
}

/// <summary>
/// A single damage value stands in for Valheim's separate damage types such as blunt, slash, pierce
/// and fire, so Modify and GetTotalDamage act on that one number.
/// </summary>
public struct DamageTypes
{
    public float m_damage;
    public void Modify(float multiplier) => m_damage *= multiplier;
    public float GetTotalDamage() => m_damage;
}

public class HitData
{
    public DamageTypes m_damage;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => ZNetScene.instance.FindInstance(m_attacker)?.GetComponent<Character>();
}

public class SEMan
{
    private readonly List<string> m_statusEffects = new List<string>();

    public void RemoveAllStatusEffects(bool quiet = false) => m_statusEffects.Clear();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }
    }
}

public class Tameable : MonoBehaviour
{
    private Character m_character;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsTamed() => m_character.IsTamed();
    public void Tame() => m_nview.GetZDO().Set("tamed", true);
    public string GetText() => m_nview.GetZDO().GetString("TamedName");
    public void SetText(string text) => m_nview.GetZDO().Set("TamedName", text);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_character.GetHoverName() + (IsTamed() ? " ( Tamed )" : "");
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    protected Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target) => target != null && Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;
}

public class MonsterAI : BaseAI
{
    public float m_speed = 10f;
    private GameObject m_follow;
    private Character m_targetCreature;
    private Vector3 m_velocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        StopMoving();
    }

    /// <summary>Walks toward the follow target, stopping 3 m short, and picks the nearest enemy it can see.</summary>
    private void Update()
    {
        if (m_follow != null)
        {
            Vector3 to = m_follow.transform.position - transform.position;
            m_velocity = to.magnitude > 3f ? to * (m_speed / to.magnitude) : Vector3.zero;
            transform.position = Vector3.MoveTowards(transform.position, m_follow.transform.position, System.Math.Min(m_velocity.magnitude * Time.deltaTime, System.Math.Max(to.magnitude - 3f, 0f)));
        }
        m_targetCreature = Character.s_characters
            .Where(c => c != m_character && !c.IsDead() && m_character.IsEnemy(c) && CanSeeTarget(c))
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position))
            .FirstOrDefault();
    }

    public void StopMoving() => m_velocity = Vector3.zero;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public Character GetTargetCreature() => m_targetCreature;
}
