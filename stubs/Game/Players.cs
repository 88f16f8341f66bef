// Stand-in for the game: the player (data, input, movement, held items, inventory, ragdoll), the player list, the
// diving bell's player check, spectating, connection and lobby handlers, and layer masks.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player localPlayer;
    public PlayerData data = new PlayerData();
    public PlayerRefs refs = new PlayerRefs();
    public PlayerInput input = new PlayerInput();

    public bool IsLocal => refs.view == null || refs.view.IsMine;

    public class PlayerData
    {
        public bool dead;
        public bool hookedIntoTerminal;
        public float currentStamina;
        public bool staminaDepleated;
        public bool isSprinting;
        public bool isGrounded = true;
        public ItemInstance currentItem;
        public int selectedItemSlot;
        public float microphoneValue;
    }

    public class PlayerRefs
    {
        public Transform headPos;
        public PhotonView view;
        public PlayerRagdoll ragdoll;
    }

    public class PlayerInput
    {
        public Vector2 movementInput;
        public bool sprintIsPressed;
        public bool jumpWasPressed;
        public bool jumpIsPressed;
    }

    // The PhotonView (with its Owner) and the ragdoll must exist before this component is added.
    private void Awake()
    {
        refs.view ??= GetComponent<PhotonView>();
        refs.ragdoll ??= GetComponentInChildren<PlayerRagdoll>();
        if (IsLocal)
            localPlayer = this;
        PlayerHandler.instance.players.Add(this);
    }

    private void OnDestroy()
    {
        PlayerHandler.instance.players.Remove(this);
        if (localPlayer == this)
            localPlayer = null;
    }

    // The local player reads WASD, Left Shift (sprint) and Space (jump).
    private void Update()
    {
        if (!IsLocal)
            return;
        bool free = !data.dead && !HasLockedInput();
        input.movementInput = free ? new Vector2(Axis(KeyCode.D, KeyCode.A), Axis(KeyCode.W, KeyCode.S)) : Vector2.zero;
        input.sprintIsPressed = free && Input.GetKey(KeyCode.LeftShift);
        input.jumpWasPressed = free && Input.GetKeyDown(KeyCode.Space);
        input.jumpIsPressed = free && Input.GetKey(KeyCode.Space);
    }

    private static float Axis(KeyCode positive, KeyCode negative)
        => (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);

    public bool HasLockedInput() => data.hookedIntoTerminal;

    public Vector3 Center()
        => refs.headPos != null ? refs.headPos.position - Vector3.up * 0.45f : transform.position + Vector3.up;

    public bool TryGetInventory(out PlayerInventory inventory)
    {
        inventory = GetComponent<PlayerInventory>();
        return inventory != null;
    }

    public void RequestCreatePickup(Item item, ItemInstanceData data, Vector3 pos, Quaternion rot)
    {
        PickupHandler.CreatePickup(item.id, data, pos, rot);
    }
}

public class PlayerHandler
{
    public static PlayerHandler instance { get; } = new PlayerHandler();
    public List<Player> players = new List<Player>();

    public bool TryGetPlayerFromOwnerID(int ownerID, out Player player)
    {
        player = players.Find(p => p != null && p.refs.view != null && p.refs.view.Owner != null
            && p.refs.view.Owner.ActorNumber == ownerID);
        return player != null;
    }
}

// Moves the local player: walking, sprinting on stamina, and jumping (landing back at the take-off height).
public class PlayerController : MonoBehaviour
{
    public float maxStamina = 10f;
    public float movementForce = 4f;
    public float sprintMultiplier = 2f;
    public float jumpImpulse = 5f;
    public float jumpForceOverTime = 4f;
    private Player player;
    private bool canSprintInAnyDirection;
    private float m_verticalVelocity;
    private float m_groundY;
    private float m_sinceJump;

    private void Awake()
    {
        player = GetComponent<Player>();
        player.data.currentStamina = maxStamina;
    }

    private void FixedUpdate()
    {
        if (!player.IsLocal || player.data.dead)
            return;
        MovementStateChanges();
        Movement();
        TryJump();
        ApplyJumpForce();
        if (player.data.isGrounded)
            return;
        m_sinceJump += Time.deltaTime;
        m_verticalVelocity -= 9.81f * Time.deltaTime;
        var pos = transform.position;
        pos.y += m_verticalVelocity * Time.deltaTime;
        if (pos.y <= m_groundY)
        {
            pos.y = m_groundY;
            player.data.isGrounded = true;
        }
        transform.position = pos;
    }

    // Sprinting (forward only, unless any-direction sprint is allowed) drains stamina; otherwise it recovers.
    public void MovementStateChanges()
    {
        var d = player.data;
        var move = player.input.movementInput;
        bool direction = canSprintInAnyDirection ? move.sqrMagnitude > 0.01f : move.y > 0.1f;
        d.isSprinting = player.input.sprintIsPressed && direction && !d.staminaDepleated;
        if (d.isSprinting)
        {
            d.currentStamina = Mathf.Max(0f, d.currentStamina - Time.deltaTime);
            d.staminaDepleated = d.currentStamina <= 0f;
        }
        else
        {
            d.currentStamina = Mathf.Min(maxStamina, d.currentStamina + Time.deltaTime);
            if (d.currentStamina >= maxStamina)
                d.staminaDepleated = false;
        }
    }

    private void Movement()
    {
        var move = player.input.movementInput;
        float speed = movementForce * (player.data.isSprinting ? sprintMultiplier : 1f);
        transform.position += (transform.forward * move.y + transform.right * move.x) * (speed * Time.deltaTime);
    }

    private void TryJump()
    {
        if (!player.input.jumpWasPressed || !player.data.isGrounded)
            return;
        player.data.isGrounded = false;
        m_groundY = transform.position.y;
        m_verticalVelocity = jumpImpulse;
        m_sinceJump = 0f;
    }

    // Holding jump pushes up a little longer.
    private void ApplyJumpForce()
    {
        if (!player.data.isGrounded && player.input.jumpIsPressed && m_sinceJump < 0.3f)
            m_verticalVelocity += jumpForceOverTime * Time.deltaTime;
    }
}

// Holds the item of the selected inventory slot in front of the head; number keys 1-3 select the slot.
public class PlayerItems : MonoBehaviour
{
    private static readonly KeyCode[] SlotKeys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3 };
    private Player player;
    private int m_equippedSlot = -1;
    private ItemInstanceData m_equippedData;

    private void Awake()
    {
        player = GetComponent<Player>();
    }

    private void Update()
    {
        if (!player.IsLocal || !player.TryGetInventory(out var inventory))
            return;
        for (int i = 0; i < SlotKeys.Length; i++)
        {
            if (Input.GetKeyDown(SlotKeys[i]) && !player.HasLockedInput())
                player.data.selectedItemSlot = i;
        }
        int slot = player.data.selectedItemSlot;
        var data = slot >= 0 && slot < inventory.slots.Length ? inventory.slots[slot].data : null;
        if (slot != m_equippedSlot || data != m_equippedData)
            Equip(slot);
    }

    public void Equip(int slotID)
    {
        Unequip();
        m_equippedSlot = slotID;
        player.data.selectedItemSlot = slotID;
        if (!player.TryGetInventory(out var inventory) || slotID < 0 || slotID >= inventory.slots.Length)
            return;
        var descriptor = inventory.slots[slotID];
        m_equippedData = descriptor.data;
        if (descriptor.item == null || descriptor.item.itemObject == null)
            return;
        var go = Instantiate(descriptor.item.itemObject);
        go.transform.position = HoldPosition();
        var instance = go.GetComponent<ItemInstance>();
        if (instance == null)
            instance = go.AddComponent<ItemInstance>();
        instance.item = descriptor.item;
        instance.ConfigItemBehaviours(descriptor.data, player.refs.view);
        foreach (var flashlight in go.GetComponentsInChildren<Flashlight>(true))
        {
            flashlight.isHeld = true;
            flashlight.isHeldByMe = player.IsLocal;
        }
        player.data.currentItem = instance;
    }

    public void Unequip()
    {
        if (player.data.currentItem != null)
            Destroy(player.data.currentItem.gameObject);
        player.data.currentItem = null;
        m_equippedSlot = -1;
        m_equippedData = null;
    }

    private void FixedUpdate()
    {
        var held = player.data.currentItem;
        if (held == null)
            return;
        held.transform.position = HoldPosition();
        if (player.refs.headPos != null)
            held.transform.rotation = player.refs.headPos.rotation;
    }

    private Vector3 HoldPosition()
    {
        var head = player.refs.headPos;
        return head != null
            ? head.position + head.forward * 0.4f + Vector3.down * 0.3f
            : transform.position + Vector3.up * 1.2f + transform.forward * 0.4f;
    }
}

public class PlayerInventory : MonoBehaviour
{
    public ItemDescriptor[] slots = new ItemDescriptor[3];

    public bool TryGetFeeSlot(out int slotID)
    {
        slotID = System.Array.FindIndex(slots, s => s.item == null);
        return slotID >= 0;
    }

    public bool TryAddItem(ItemDescriptor item)
    {
        if (!TryGetFeeSlot(out int slotID))
            return false;
        slots[slotID] = item;
        return true;
    }

    public bool TryRemoveItemFromSlot(int slotID, ref ItemDescriptor item)
    {
        if (slotID < 0 || slotID >= slots.Length || slots[slotID].item == null)
            return false;
        item = slots[slotID];
        slots[slotID] = default;
        return true;
    }

    public List<ItemDescriptor> GetItems() => new List<ItemDescriptor>(System.Array.FindAll(slots, s => s.item != null));
}

public enum BodypartType
{
    Torso
}

public class Bodypart : MonoBehaviour
{
    public BodypartType bodypartType;
    private Rigidbody rig;

    private void Awake()
    {
        rig = GetComponent<Rigidbody>();
    }
}

public class PlayerRagdoll : MonoBehaviour
{
    public Bodypart GetBodypart(BodypartType bodypartType)
    {
        foreach (var part in GetComponentsInChildren<Bodypart>())
        {
            if (part.bodypartType == bodypartType)
                return part;
        }
        return null;
    }
}

public static class Spectate
{
    public static bool spectating;
}

// Counts the players inside the bell: within the sphere (radius half the x scale) of a child detector.
public class DiveBellPlayerDetector : MonoBehaviour
{
    private Transform[] m_detectors;
    private HashSet<Player> m_players = new HashSet<Player>();

    private void Update()
    {
        CheckForPlayers();
    }

    public void CheckForPlayers()
    {
        if (m_detectors == null)
        {
            m_detectors = new Transform[transform.childCount];
            for (int i = 0; i < m_detectors.Length; i++)
                m_detectors[i] = transform.GetChild(i);
        }
        m_players.Clear();
        foreach (var player in PlayerHandler.instance.players)
        {
            foreach (var detector in m_detectors)
            {
                float radius = detector.lossyScale.x * 0.5f;
                if (player != null && !player.data.dead && (player.Center() - detector.position).sqrMagnitude < radius * radius)
                    m_players.Add(player);
            }
        }
    }
}

public static class ConnectionStateHandler
{
    public static void Disconnect()
    {
        PhotonNetwork.Disconnect();
    }
}

public class PhotonGameLobbyHandler : MonoBehaviour
{
    // The avatar of a player who left goes away.
    public void OnPlayerLeftRoom(Photon.Realtime.Player player)
    {
        if (PlayerHandler.instance.TryGetPlayerFromOwnerID(player.ActorNumber, out var avatar))
            Destroy(avatar.gameObject);
    }
}

public static class HelperFunctions
{
    // Layers: 8 Terrain, 9 Map, 10 Prop, 11 Climbable.
    public enum LayerType
    {
        TerrainMap,
        TerrainMapAndClimbable,
        TerrainProp
    }

    public static int GetMask(LayerType layerType)
    {
        int terrainMap = (1 << 8) | (1 << 9);
        return layerType switch
        {
            LayerType.TerrainMapAndClimbable => terrainMap | (1 << 11),
            LayerType.TerrainProp => terrainMap | (1 << 10),
            _ => terrainMap
        };
    }
}
