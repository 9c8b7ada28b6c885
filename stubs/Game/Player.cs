// Plain stand-in for the game's player, its teleport, and the hud's loading screen.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private Rigidbody m_body;
    private float m_maxAirAltitude;

    protected virtual void Awake() => m_body = gameObject.AddComponent<Rigidbody>();

    // The stand-in's player neither dies nor sleeps.
    public bool IsDead() => false;

    // The body comes to rest where it is put.
    internal void PutAt(Vector3 position)
    {
        transform.position = position;
        m_body.linearVelocity = Vector3.zero;
        m_maxAirAltitude = position.y;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private const float WalkSpeed = 4f;
    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    // A new player may teleport at once.
    private float m_teleportCooldown = 2f;
    private Vector3 m_teleportFromPos;
    private Vector3 m_teleportTargetPos;
    // The portal the player walks into, and where the walk goes.
    internal ZDOID m_enterPortal = ZDOID.None;
    private Vector3? m_walkTo;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    /// <summary>
    /// Always false in this stub, whereas the real player reports whether it is asleep in a bed.
    /// </summary>
    public bool IsSleeping() => false;
    public bool IsTeleporting() => m_teleporting;
    public bool ShowTeleportAnimation() => m_teleporting && m_distantTeleport;
    internal bool Walking => m_walkTo.HasValue;

    internal void WalkTo(Vector3 target) => m_walkTo = target;

    private void Update()
    {
        UpdateTeleport(Time.deltaTime);
        if (m_walkTo.HasValue && !m_teleporting)
            Walk(m_walkTo.Value);
    }

    private void Walk(Vector3 target)
    {
        Vector3 p = transform.position;
        Vector3 flat = new Vector3(target.x, p.y, target.z);
        p = Vector3.MoveTowards(p, flat, WalkSpeed * Time.deltaTime);
        if (ZoneSystem.instance.FindFloor(new Vector3(p.x, p.y + 1f, p.z), out float floor))
            p.y = floor;
        transform.position = p;
        if ((flat - p).sqrMagnitude < 0.01f)
            m_walkTo = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f)
            return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportFromPos = transform.position;
        m_teleportTargetPos = pos;
        m_walkTo = null;
        m_enterPortal = ZDOID.None;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += dt;
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f)
            return;
        PutAt(m_teleportTargetPos);
        if (m_distantTeleport && m_teleportTimer <= 8f)
            return;
        if (!ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
            return;
        if (ZoneSystem.instance.FindFloor(m_teleportTargetPos, out float height))
        {
            Land(new Vector3(m_teleportTargetPos.x, height, m_teleportTargetPos.z), "arrived");
            return;
        }
        if (m_teleportTimer > 15f || !m_distantTeleport)
            GiveUp();
    }

    // No floor in time: a distant teleport ends on the ground, any other back at its start.
    private void GiveUp()
    {
        if (!m_distantTeleport)
        {
            Land(m_teleportFromPos, "portal blocked, back");
            return;
        }
        Vector3 p = m_teleportTargetPos;
        if (ZoneSystem.instance.GetGroundHeight(p, out float ground))
            p.y = ground;
        Land(p, "arrived on the ground");
    }

    private void Land(Vector3 position, string what)
    {
        PutAt(position);
        m_teleporting = false;
        Console.Out.WriteLine(FormattableString.Invariant($"[game] {what} at {position} after {m_teleportTimer:0.00} s"));
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;

    private void Awake()
    {
        instance = this;
        m_loadingScreen = gameObject.AddComponent<CanvasGroup>();
    }

    private void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);

    // The game's own fade: one second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetFadeDuration(Player player) => 1f;

    // The loading screen fades in while the player teleports and out after.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBlackScreen(Player player, float dt)
    {
        bool black = player == null || player.IsTeleporting();
        float duration = GetFadeDuration(player);
        float step = duration > 0f ? dt / duration : 1f;
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, black ? 1f : 0f, step);
    }
}
