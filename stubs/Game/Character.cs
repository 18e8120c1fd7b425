// Stand-in for the game's characters (Character, Humanoid, Player): a plain body that walks along
// its move direction, jumps about 1.4 m, falls, lands on what is below its feet and stops at
// walls; the local player reads the game's buttons while it may act. The states the mod asks
// about are plain flags.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public const float Gravity = 20f, WalkSpeed = 4f, JumpHeight = 1.4f, Radius = 0.3f, StepHeight = 0.35f, Height = 1.8f;

    /// <summary>The state flags the host can set by name.</summary>
    public static readonly string[] FlagNames =
    {
        "dead", "attack", "dodge", "swimming", "attached", "staggering", "knockedback", "sitting",
        "teleporting", "debugflying", "placemode", "encumbered",
    };

    protected Vector3 m_moveDir;
    private Vector3 m_lookDir = Vector3.forward;
    private bool m_onGround;

    public readonly HashSet<string> Flags = new HashSet<string>();

    internal static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir, float time = 0f) => m_lookDir = dir.normalized;
    public bool IsOnGround() => m_onGround;
    public bool IsDead() => Flags.Contains("dead");
    public bool InAttack() => Flags.Contains("attack");
    public bool InDodge() => Flags.Contains("dodge");
    public bool IsSwimming() => Flags.Contains("swimming");
    public bool IsAttached() => Flags.Contains("attached");
    public bool IsStaggering() => Flags.Contains("staggering");
    public bool IsKnockedBack() => Flags.Contains("knockedback");
    public bool IsSitting() => Flags.Contains("sitting");
    public bool IsTeleporting() => Flags.Contains("teleporting");
    public bool IsDebugFlying() => Flags.Contains("debugflying");
    public bool InPlaceMode() => Flags.Contains("placemode");
    public bool IsEncumbered() => Flags.Contains("encumbered");

    /// <summary>The game's jump: an upward speed that rises about JumpHeight, from the ground only (or forced).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body == null || body.isKinematic || (!force && !m_onGround)) return;
        Vector3 v = body.linearVelocity;
        v.y = (float)System.Math.Sqrt(2f * Gravity * JumpHeight);
        body.linearVelocity = v;
        m_onGround = false;
    }

    private void FixedUpdate() => UpdateMotion(Time.deltaTime);

    /// <summary>One physics step: walk on the ground, gravity, stop at walls, land on what is below the feet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion(float dt)
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body == null || body.isKinematic) return;
        Vector3 v = body.linearVelocity;
        if (m_onGround)
        {
            v.x = m_moveDir.x * WalkSpeed;
            v.z = m_moveDir.z * WalkSpeed;
        }
        v.y -= Gravity * dt;
        Vector3 pos = transform.position;
        var flat = new Vector3(v.x, 0f, v.z) * dt;
        if (flat.sqrMagnitude > 0f)
        {
            transform.rotation = Quaternion.LookRotation(flat);
            if (Blocked(pos + flat))
            {
                v.x = v.z = 0f;
                flat = Vector3.zero;
            }
        }
        Vector3 next = pos + flat + Vector3.up * (v.y * dt);
        Vector3 from = new Vector3(next.x, pos.y + StepHeight, next.z);
        RaycastHit ground = default;
        m_onGround = v.y <= 0f && Physics.Raycast(from, Vector3.down, out ground, from.y - next.y + 0.01f, SolidMask, QueryTriggerInteraction.Ignore);
        if (m_onGround)
        {
            next.y = ground.point.y;
            v.y = 0f;
        }
        transform.position = next;
        body.linearVelocity = v;
    }

    private static bool Blocked(Vector3 feet) => Physics.CheckCapsule(
        feet + Vector3.up * (StepHeight + Radius), feet + Vector3.up * (Height - Radius), Radius, SolidMask, QueryTriggerInteraction.Ignore);
}

public class Humanoid : Character
{
    public bool HandItemsShown { get; private set; } = true;

    /// <summary>Puts the hand items away; true when there were items to hide.</summary>
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (!HandItemsShown) return false;
        HandItemsShown = false;
        return true;
    }

    private void ShowHandItems(bool onlyRightHand, bool animation) => HandItemsShown = true;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public string GetPlayerName() => name;

    /// <summary>Whether the player may act on its input now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !IsDead();

    private void Update()
    {
        bool input = TakeInput();
        m_moveDir = input && GameButtons.GetButton("Forward") ? Vector3.ProjectOnPlane(GetLookDir(), Vector3.up).normalized : Vector3.zero;
        if (input && GameButtons.GetButtonDown("Jump")) Jump();
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>Spawns the local player: a body, a collider on the character layer and a humanoid rig at human sizes.</summary>
    public static Player SpawnLocal(string playerName, Vector3 position)
    {
        var go = new GameObject(playerName) { layer = LayerMask.NameToLayer("character") };
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, Height / 2f, 0f);
        body.size = new Vector3(2f * Radius, Height, 2f * Radius);
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        Transform hips = Bone("Hips", visual.transform, new Vector3(0f, 1f, 0f));
        foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            Transform knee = Bone(side + "LowerLeg", Bone(side + "UpperLeg", hips, new Vector3(0.1f * x, -0.05f, 0f)), new Vector3(0f, -0.45f, 0f));
            Bone(side + "Foot", knee, new Vector3(0f, -0.45f, 0f));
            Transform elbow = Bone(side + "LowerArm", Bone(side + "UpperArm", hips, new Vector3(0.2f * x, 0.45f, 0f)), new Vector3(0f, -0.3f, 0f));
            Bone(side + "Hand", elbow, new Vector3(0f, -0.3f, 0f));
        }
        m_localPlayer = go.AddComponent<Player>();
        return m_localPlayer;
    }

    private static Transform Bone(string boneName, Transform parent, Vector3 local)
    {
        var bone = new GameObject(boneName);
        bone.transform.SetParent(parent, false);
        bone.transform.localPosition = local;
        return bone.transform;
    }
}
