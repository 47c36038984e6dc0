// Stand-in for the game's characters and ships (host stand-in, not the game): a ship moves at
// the velocity the host gives it and carries whoever stands on its deck; a player holds an
// inventory, takes input while the host lets it, and shows messages the host can read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZDOVars
{
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
}

public class ZSyncAnimation : MonoBehaviour
{
    public readonly List<string> Triggers = new List<string>();
    public void SetTrigger(string name) => Triggers.Add(name);
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public int m_rightItem;
    public int m_rightItemQuality;
    public int m_leftItem;
    public bool RightItemShown { get; private set; } = true;
    public void SetRightItemVisual(int item, int variant) => RightItemShown = item != 0;
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Transform m_eye;
    public Animator m_animator;
    public ZSyncAnimation m_zanim;
    public Vector3 m_moveDir;
    public bool m_lodVisible = true;
    protected float m_health = 100f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        if (m_eye == null) { m_eye = new GameObject("EyePos").transform; m_eye.SetParent(transform, false); m_eye.localPosition = new Vector3(0f, 1.6f, 0f); }
    }

    public bool IsDead() => m_health <= 0f;
    public bool IsTeleporting() => false;
    public bool IsSwimming() => false;
    public bool IsOnGround() => true;
    public bool InAttack() => false;
    public bool InDodge() => false;
    public bool InCutscene() => false;
    public Vector3 GetLookDir() => m_eye.forward;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) => m_eye.rotation = Quaternion.LookRotation(dir);

    /// <summary>The character turns toward its move direction; the mod's patch turns it after this.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateRotation(float turnSpeed, float dt)
    {
        if (m_moveDir.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(m_moveDir, Vector3.up), turnSpeed * dt);
    }

    protected virtual void FixedUpdate()
    {
        UpdateRotation(300f, Time.fixedDeltaTime);
        if (m_moveDir.sqrMagnitude > 0.0001f) transform.position += m_moveDir * (2f * Time.fixedDeltaTime);
    }
}

public class Humanoid : Character
{
    public VisEquipment m_visEquipment;
    protected Inventory m_inventory = new Inventory();

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsDrawingBow() => false;

    /// <summary>Uses an item from the inventory; the game's own use only tells that nothing happens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (this is Player p) p.Message(MessageHud.MessageType.Center, "$msg_cantuseitem");
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public float m_lookPitch;
    private string _name = "Player";
    /// <summary>Whether the player takes input (no menu or chat open); the host may turn it off.</summary>
    public bool AcceptInput = true;
    private Ship _standingOn;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }
    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p).ToList();
    public string GetPlayerName() => _name;
    public void SetPlayerName(string name) => _name = name;
    public bool TakeInput() => AcceptInput && !IsDead();

    /// <summary>Shows a message on the HUD, as the game does.</summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (MessageHud.instance != null && this == m_localPlayer) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>Takes the frame's control input; the mod's patch may clear the action flags first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        LastControls = (attack || attackHold || secondaryAttack || secondaryAttackHold, block || blockHold, jump, dodge);
    }
    public (bool attack, bool block, bool jump, bool dodge) LastControls { get; private set; }

    /// <summary>The player dies: health gone, the game's death handling runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_health = 0f;
        Game.instance?.SavePlayerProfile(false);
    }

    public Ship GetControlledShip() => null;
    public bool IsAttachedToShip() => false;
    public Transform GetAttachPoint() => null;
    /// <summary>The ship whose deck is under the player's feet.</summary>
    public Ship GetStandingOnShip()
    {
        if (_standingOn && _standingOn.IsPlayerInBoat(this)) return _standingOn;
        _standingOn = Ship.All.FirstOrDefault(s => s.IsPlayerInBoat(this));
        return _standingOn;
    }
    public void UpdateEyeRotation() => m_eye.rotation = transform.rotation * Quaternion.Euler(m_lookPitch, 0f, 0f);
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.SetPositionAndRotation(pos, rot);
        return true;
    }
}

public class Ship : MonoBehaviour
{
    internal static readonly List<Ship> All = new List<Ship>();
    public ZNetView m_nview;
    public Rigidbody m_body;
    public BoxCollider m_floatCollider;
    private readonly HashSet<Player> _aboard = new HashSet<Player>();

    private void Awake()
    {
        All.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_floatCollider == null) m_floatCollider = GetComponentInChildren<BoxCollider>();
    }
    private void OnDestroy() => All.Remove(this);

    /// <summary>The ship the local player stands on.</summary>
    public static Ship GetLocalShip() => Player.m_localPlayer == null ? null : All.FirstOrDefault(s => s && s.IsPlayerInBoat(Player.m_localPlayer));
    /// <summary>Whether the player stands on the deck: inside the float collider's outline, up to 3 m above it.</summary>
    public bool IsPlayerInBoat(Player p)
    {
        if (m_floatCollider == null) return _aboard.Contains(p);
        Vector3 local = m_floatCollider.transform.InverseTransformPoint(p.transform.position) - m_floatCollider.center;
        Vector3 half = m_floatCollider.size * 0.5f;
        return Mathf.Abs(local.x) <= half.x + 0.2f && Mathf.Abs(local.z) <= half.z + 0.2f && local.y >= -half.y - 0.5f && local.y <= half.y + 3f;
    }
    public float GetSpeed() => m_body != null ? Vector3.Dot(m_body.velocity, transform.forward) : 0f;

    /// <summary>The ship moves with its body's velocity and carries the players on deck along.</summary>
    private void FixedUpdate()
    {
        if (m_body == null) return;
        Vector3 step = m_body.velocity * Time.fixedDeltaTime;
        var aboard = Player.GetAllPlayers().Where(IsPlayerInBoat).ToList();
        transform.position += step;
        foreach (Player p in aboard) p.transform.position += step;
    }
}
