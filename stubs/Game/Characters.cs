// Stand-in for the game's characters: the player (walking and falling to the ground, attaching to
// a point and following it, doodad control, Use on the nearest interactable, hammer removal and a
// melee hit on the piece ahead), its controller that turns movement and action keys into controls, the game's input
// buttons read from the Input System, and the camera with its mouse capture.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    bool IsValid();
    Vector3 GetPosition();
}

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    public long GetOwner() => m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public float GetHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, 100f) : 0f;
    public void SetHealth(float health) { if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health); }
    public bool IsDead() => GetHealth() <= 0f;
    /// <summary>
    /// This stub always returns false here, and so do IsTeleporting and InIntro; the game reports
    /// the character's real cutscene, teleport and intro state.
    /// </summary>
    public bool InCutscene() => false;
    public bool IsTeleporting() => false;
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public Transform m_eye;
    public float m_maxPlaceDistance = 5f;
    private float m_maxInteractDistance = 5f;
    private int m_removeRayMask;
    private bool m_crouchToggled;
    private bool m_godMode;
    private IDoodadController m_doodadController;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private bool m_attached;
    private Vector3 m_lookDir = Vector3.forward;
    private Vector3 m_moveDir;
    private bool m_run;
    private float m_fallSpeed;
    private const float AttackRange = 3f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        s_players.Add(this);
        Engine.PhysicsStepped += Follow;
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        Engine.PhysicsStepped -= Follow;
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p && p.GetPlayerID() == playerID);
    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool InIntro() => false;
    public Vector3 GetLookDir() => m_lookDir;
    /// <summary>A free character turns its body to face where it looks.</summary>
    public void SetLookDir(Vector3 dir)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        var flat = Vector3.ProjectOnPlane(m_lookDir, Vector3.up);
        if (!m_attached && flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) Engine.Print("[Message] " + msg);
    }

    // ---- attaching and doodads ----

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        // This stub ignores the collider root, the weapon-hiding, bed and ship flags and the
        // animation; the game plays the attach animation and stops the rider colliding with the
        // colliders under the collider root.
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        Follow();
    }

    public bool IsAttached() => m_attached;

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_attachPoint) transform.position = m_attachPoint.position + m_detachOffset;
        transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(m_lookDir, Vector3.up).normalized);
        m_attachPoint = null;
        m_fallSpeed = 0f;
    }

    /// <summary>An attached player takes the attach point's position and rotation.</summary>
    private void Follow()
    {
        if (!m_attached) return;
        if (!m_attachPoint) { AttachStop(); return; }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;
    public IDoodadController GetDoodadController() => m_doodadController;

    public void StopDoodadControl()
    {
        if (m_doodadController == null) return;
        var controller = m_doodadController;
        m_doodadController = null;
        controller.OnUseStop(this);
    }

    /// <summary>
    /// Keeps the character upright, facing where it looks, and lets go of a controller that is no
    /// longer valid or out of reach.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDoodadControls(float dt)
    {
        if (m_doodadController == null) return;
        if (!m_doodadController.IsValid() || Vector3.Distance(m_doodadController.GetPosition(), transform.position) > m_maxInteractDistance)
        {
            StopDoodadControl();
            return;
        }
        transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(m_lookDir, Vector3.up).normalized);
    }

    // ---- controls ----

    /// <summary>
    /// Crouch toggles crouching. Under a doodad controller, jump, attack, secondary attack, dodge or
    /// autorun let go of it; otherwise the controller gets the controls. Free, the player walks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (m_doodadController != null)
        {
            if (jump || attack || secondaryAttack || dodge || autoRun) StopDoodadControl();
            else m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            return;
        }
        if (m_attached)
        {
            if (jump) AttachStop();
            return;
        }
        m_moveDir = Quaternion.LookRotation(Vector3.ProjectOnPlane(m_lookDir, Vector3.up).normalized) * movedir;
        m_run = run;
        if (attack) Hit();
    }

    /// <summary>
    /// The local player's own keys, unless an inventory is open: Use on the nearest interactable
    /// (alt with Shift held) and the hammer's removal on the middle mouse button.
    /// </summary>
    private void Update()
    {
        if (this != m_localPlayer || InventoryGui.IsVisible()) return;
        if (ZInput.GetButtonDown("Use")) UseNearest(ZInput.GetButton("AltPlace"));
        if (ZInput.GetButtonDown("Remove")) RemovePiece();
    }

    private void UseNearest(bool alt)
    {
        // This stub uses the interactable nearest the eye within reach, in any direction and
        // without aiming; the game uses the object the player hovers, found by a ray from the
        // camera.
        var eye = m_eye.position;
        var target = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OfType<Interactable>()
            .Select(i => (interactable: i, distance: Vector3.Distance(((Component)i).transform.position, eye)))
            .Where(t => t.distance <= m_maxInteractDistance).OrderBy(t => t.distance).FirstOrDefault().interactable;
        target?.Interact(this, false, alt);
    }

    /// <summary>The hammer's removal: the piece under the camera ray, if its rules allow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        // This stub needs no hammer or build mode and spends no stamina; the game removes pieces
        // only in build mode and takes stamina for it.
        var camera = GameCamera.instance.transform;
        if (!Physics.Raycast(camera.position, camera.forward, out var hit, 50f, m_removeRayMask) ||
            Vector3.Distance(hit.point, m_eye.position) >= m_maxPlaceDistance) return false;
        var piece = hit.collider.GetComponentInParent<Piece>();
        if (!piece || !piece.m_canBeRemoved) return false;
        if (Location.IsInsideNoBuildLocation(piece.transform.position) || !PrivateArea.CheckAccess(piece.transform.position))
        {
            Message(MessageHud.MessageType.Center, "Protected by a ward.");
            return false;
        }
        if (!CheckCanRemovePiece(piece)) return false;
        if (!piece.CanBeRemoved())
        {
            Message(MessageHud.MessageType.Center, "Can't remove it while someone is aboard.");
            return false;
        }
        var wear = piece.GetComponent<WearNTear>();
        if (wear) wear.Remove();
        else ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckCanRemovePiece(Piece piece)
    {
        if (!piece.m_craftingStation || CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return true;
        Message(MessageHud.MessageType.Center, "Requires a nearby " + piece.m_craftingStation.m_name + ".");
        return false;
    }

    /// <summary>A melee hit on the piece the camera looks at, within reach.</summary>
    private void Hit()
    {
        var camera = GameCamera.instance.transform;
        if (!Physics.Raycast(camera.position, camera.forward, out var hit, AttackRange, m_removeRayMask)) return;
        var wear = hit.collider.GetComponentInParent<WearNTear>();
        if (!wear) return;
        // This stub deals a fixed 30 blunt damage with no weapon, animation or stamina; in the
        // game, an attack's damage comes from the equipped weapon.
        var data = new HitData { m_point = hit.point, m_hitType = HitData.HitType.PlayerHit };
        data.m_damage.m_blunt = 30f;
        wear.Damage(data);
    }

    /// <summary>Walks along the controls and falls to the ground or the water surface.</summary>
    private void FixedUpdate()
    {
        // This stub sets the position directly, with fixed speeds and simple falling; the game
        // moves the character through a rigidbody.
        if (m_attached) return;
        float dt = Time.fixedDeltaTime;
        var pos = transform.position + m_moveDir * (m_run ? 7f : 4f) * dt;
        float ground = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 0f;
        if (Physics.Raycast(pos + Vector3.up * 2f, Vector3.down, out var hit, 1000f, Content.GroundMask, QueryTriggerInteraction.Ignore))
            ground = MathF.Max(ground, hit.point.y);
        if (pos.y > ground + 0.001f)
        {
            m_fallSpeed -= 9.81f * dt;
            pos.y = MathF.Max(ground, pos.y + m_fallSpeed * dt);
        }
        else pos.y = ground;
        if (pos.y <= ground) m_fallSpeed = 0f;
        transform.position = pos;
    }


    private void LateUpdate()
    {
        Follow();
        UpdateDoodadControls(Time.deltaTime);
    }
}

public class PlayerController : MonoBehaviour
{
    private Player m_character;
    private void Awake() => m_character = GetComponent<Player>();

    /// <summary>Each fixed step, unless input is taken elsewhere, keys become the player's controls.</summary>
    private void FixedUpdate()
    {
        if (!TakeInput()) return;
        static float Axis(string plus, string minus) => (ZInput.GetButton(plus) ? 1f : 0f) - (ZInput.GetButton(minus) ? 1f : 0f);
        var move = new Vector3(Axis("Right", "Left"), 0f, Axis("Forward", "Backward"));
        // Secondary attack, autorun and dodge are always false here, so from the keys only jump
        // and attack can end doodad control; the game reads all of them from its input.
        m_character.SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), false, false,
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"),
            ZInput.GetButton("Run"), false, false);
    }

    /// <summary>No while an inventory is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => m_character == Player.m_localPlayer && !InventoryGui.IsVisible();
}

public class ZInput
{
    public static ZInput instance;
    private readonly Dictionary<string, ButtonDef> m_buttons = new();

    public class ButtonDef
    {
        internal Key m_key;
        internal MouseButton? m_mouse;
        private bool m_heldDynamic, m_heldFixed, m_pressedDynamic, m_pressedFixed, m_releasedDynamic, m_releasedFixed;

        internal bool Held => Time.inFixedTimeStep ? m_heldFixed : m_heldDynamic;
        internal bool Pressed => Time.inFixedTimeStep ? m_pressedFixed : m_pressedDynamic;
        internal bool Released => Time.inFixedTimeStep ? m_releasedFixed : m_releasedDynamic;

        internal void Refresh()
        {
            var control = m_mouse is { } b
                ? (Mouse.current == null ? null : b == MouseButton.Left ? Mouse.current.leftButton : b == MouseButton.Right ? Mouse.current.rightButton : Mouse.current.middleButton)
                : Keyboard.current?[m_key];
            m_heldDynamic = m_heldFixed = control?.isPressed == true;
            m_pressedDynamic = m_pressedFixed = control?.wasPressedThisFrame == true;
            m_releasedDynamic = m_releasedFixed = control?.wasReleasedThisFrame == true;
        }

        public void ResetState() => m_heldDynamic = m_heldFixed = m_pressedDynamic = m_pressedFixed = m_releasedDynamic = m_releasedFixed = false;
    }

    internal ZInput()
    {
        void Key(string name, Key key) => m_buttons[name] = new ButtonDef { m_key = key };
        void Mouse(string name, MouseButton button) => m_buttons[name] = new ButtonDef { m_mouse = button };
        // This stub binds the buttons to fixed keys and mouse buttons; in the game, users can
        // rebind them and gamepads are also covered.
        Key("Forward", UnityEngine.InputSystem.Key.W); Key("Backward", UnityEngine.InputSystem.Key.S);
        Key("Left", UnityEngine.InputSystem.Key.A); Key("Right", UnityEngine.InputSystem.Key.D);
        Key("Jump", UnityEngine.InputSystem.Key.Space); Key("Crouch", UnityEngine.InputSystem.Key.LeftCtrl);
        Key("Run", UnityEngine.InputSystem.Key.LeftShift); Key("AltPlace", UnityEngine.InputSystem.Key.LeftShift);
        Key("Use", UnityEngine.InputSystem.Key.E); Key("Hide", UnityEngine.InputSystem.Key.R);
        Key("JoyUse", UnityEngine.InputSystem.Key.None);
        Mouse("Attack", MouseButton.Left); Mouse("Block", MouseButton.Right); Mouse("Remove", MouseButton.Middle);
        Engine.FrameStarted += () => { foreach (var def in m_buttons.Values) def.Refresh(); };
    }

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out var def) ? def : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => instance.GetButtonDef(name)?.Held == true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => instance.GetButtonDef(name)?.Pressed == true;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => instance.GetButtonDef(name)?.Released == true;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) =>
        Enum.TryParse<Key>(key.ToString(), out var k) && Keyboard.current?[k].wasPressedThisFrame == true;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>At the local player's eye, looking where the player looks.</summary>
    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        // This stub puts the camera at the player's eye; the game's camera follows the player from
        // behind at an adjustable distance.
        if (player) transform.SetPositionAndRotation(player.m_eye.position, Quaternion.LookRotation(player.GetLookDir()));
        UpdateMouseCapture();
    }

    /// <summary>Locks and hides the cursor unless an inventory is open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = InventoryGui.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show();
        else ZCursor.Hide();
    }
}
