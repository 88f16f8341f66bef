// Stand-in for the game: items, their instance data, pickups, the flashlight, recharge stations, saving and the item
// database.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Item : ScriptableObject
{
    public enum ItemType
    {
        Null,
        Tool,
        Video
    }

    public byte id;
    public GameObject itemObject;
    public ItemType itemType;
    public string displayName;

    public string GetLocalizedDisplayName() => string.IsNullOrEmpty(displayName) ? name : displayName;
}

// The registry of items by id; the boot fills Items.
public static class ItemDatabase
{
    public static readonly List<Item> Items = new List<Item>();

    public static bool TryGetItemFromID(byte id, out Item item)
    {
        item = Items.Find(i => i != null && i.id == id);
        return item != null;
    }
}

public struct ItemDescriptor
{
    public Item item;
    public ItemInstanceData data;

    public ItemDescriptor(Item item, ItemInstanceData data)
    {
        this.item = item;
        this.data = data;
    }
}

public abstract class ItemDataEntry
{
    // Set when the entry changed and would be sent to the other players.
    public bool dirty;

    public void SetDirty() => dirty = true;
}

public class OnOffEntry : ItemDataEntry
{
    public bool on;
}

public class BatteryEntry : ItemDataEntry
{
    public float m_charge;
    public float m_maxCharge;

    public void AddCharge(float charge) => m_charge = Mathf.Min(m_charge + charge, m_maxCharge);
}

public class ItemInstanceData
{
    public Guid m_guid;
    private readonly List<ItemDataEntry> m_dataEntries = new List<ItemDataEntry>();

    public ItemInstanceData(Guid guid)
    {
        m_guid = guid;
    }

    public void AddDataEntry(ItemDataEntry entry) => m_dataEntries.Add(entry);

    public bool TryGetEntry<T>(out T entry) where T : ItemDataEntry
    {
        foreach (var e in m_dataEntries)
        {
            if (e is T found)
            {
                entry = found;
                return true;
            }
        }
        entry = null;
        return false;
    }
}

// The live object of an item, held or lying as a pickup.
public class ItemInstance : MonoBehaviour
{
    public Item item;
    private Rigidbody rig;

    private void Awake()
    {
        rig = GetComponent<Rigidbody>();
    }

    // Hands the instance data to every item behaviour of the object (their ConfigItem).
    internal void ConfigItemBehaviours(ItemInstanceData data, PhotonView playerView)
    {
        foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(true))
        {
            var method = behaviour.GetType().GetMethod("ConfigItem",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
                continue;
            method.Invoke(behaviour, method.GetParameters().Length == 0 ? null : new object[] { data, playerView });
        }
    }
}

public class Interactable : MonoBehaviour
{
}

public class BatteryDisplay : MonoBehaviour
{
}

public class Flashlight : MonoBehaviour
{
    public bool isHeldByMe;
    public bool isHeld;
    public float maxCharge = 100f;
    private OnOffEntry m_onOffEntry;
    private BatteryEntry m_batteryEntry;
    private Light m_light;
    private GameObject trigger;

    // The light is the first Light below; the trigger is the object of the first trigger collider below.
    private void Awake()
    {
        m_light = GetComponentInChildren<Light>(true);
        foreach (var col in GetComponentsInChildren<Collider>(true))
        {
            if (col.isTrigger)
            {
                trigger = col.gameObject;
                break;
            }
        }
    }

    public void ConfigItem(ItemInstanceData data, PhotonView playerView)
    {
        if (!data.TryGetEntry(out m_onOffEntry))
        {
            m_onOffEntry = new OnOffEntry();
            data.AddDataEntry(m_onOffEntry);
        }
        if (!data.TryGetEntry(out m_batteryEntry))
        {
            m_batteryEntry = new BatteryEntry { m_charge = maxCharge, m_maxCharge = maxCharge };
            data.AddDataEntry(m_batteryEntry);
        }
    }

    // The light shines while on and charged; the charge drains by one per second while it shines.
    private void Update()
    {
        if (m_onOffEntry == null)
            return;
        bool lit = m_onOffEntry.on && (m_batteryEntry == null || m_batteryEntry.m_charge > 0f);
        if (lit && m_batteryEntry != null)
            m_batteryEntry.m_charge = Mathf.Max(0f, m_batteryEntry.m_charge - Time.deltaTime);
        if (m_light != null)
            m_light.enabled = lit;
        if (trigger != null && trigger.activeSelf != lit)
            trigger.SetActive(lit);
    }
}

public class Pickup : MonoBehaviour
{
    public ItemInstance itemInstance;
    private PhotonView m_photonView;
    private ItemInstanceData instanceData;
    private byte m_itemID;

    public Rigidbody Rigidbody => GetComponent<Rigidbody>();

    private void Awake()
    {
        m_photonView = GetComponent<PhotonView>();
        itemInstance = GetComponent<ItemInstance>();
    }

    public void ConfigurePickup(byte itemID, ItemInstanceData data)
    {
        m_itemID = itemID;
        instanceData = data;
        if (itemInstance != null && ItemDatabase.TryGetItemFromID(itemID, out var item))
        {
            itemInstance.item = item;
            itemInstance.ConfigItemBehaviours(data, null);
        }
    }

    // Puts the item into the player's inventory and removes the pickup; false when the inventory is full.
    public bool Interact(Player player)
    {
        if (!player.TryGetInventory(out var inventory) || !ItemDatabase.TryGetItemFromID(m_itemID, out var item)
            || !inventory.TryAddItem(new ItemDescriptor(item, instanceData)))
            return false;
        if (m_photonView != null)
            m_photonView.RPC("RPC_Remove", RpcTarget.All);
        else
            Destroy(gameObject);
        return true;
    }

    [PunRPC]
    private void RPC_Remove()
    {
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (Singleton<PickupHandler>.Instance != null)
            Singleton<PickupHandler>.Instance.UnregisterPickup(this);
    }
}

public class PickupHandler : Singleton<PickupHandler>
{
    private List<Pickup> m_pickup = new List<Pickup>();

    // Spawns the item's object as a pickup carrying the data; null for an unknown item.
    public static Pickup CreatePickup(byte itemID, ItemInstanceData data, Vector3 pos, Quaternion rot,
        Vector3 vel = default, Vector3 angVel = default)
    {
        if (!ItemDatabase.TryGetItemFromID(itemID, out var item) || item.itemObject == null)
            return null;
        var go = Instantiate(item.itemObject);
        go.transform.position = pos;
        go.transform.rotation = rot;
        if (go.GetComponent<PhotonView>() == null)
            go.AddComponent<PhotonView>();
        var pickup = go.AddComponent<Pickup>();
        pickup.ConfigurePickup(itemID, data ?? new ItemInstanceData(Guid.NewGuid()));
        var rigidbody = pickup.Rigidbody;
        if (rigidbody != null)
        {
            rigidbody.linearVelocity = vel;
            rigidbody.angularVelocity = angVel;
        }
        if (Instance != null)
            Instance.RegisterPickup(pickup);
        return pickup;
    }

    public void RegisterPickup(Pickup pickup)
    {
        m_pickup.Add(pickup);
    }

    internal void UnregisterPickup(Pickup pickup) => m_pickup.Remove(pickup);
}

// The supply drone's box: it creates a pickup per delivered item at once.
public class DroneBox : MonoBehaviour
{
    public void Spawn(byte[] itemIDs)
    {
        for (int i = 0; i < itemIDs.Length; i++)
        {
            var pos = transform.position + Vector3.up * 0.5f + Vector3.right * (i * 0.4f);
            PickupHandler.CreatePickup(itemIDs[i], new ItemInstanceData(Guid.NewGuid()), pos, Quaternion.identity);
        }
    }
}

// Items falling into it are lost (removed by the host).
public class ItemKillbox : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        var pickup = other.GetComponentInParent<Pickup>();
        if (pickup == null || !PhotonNetwork.IsMasterClient)
            return;
        var view = pickup.GetComponent<PhotonView>();
        if (view != null)
            view.RPC("RPC_Remove", RpcTarget.All);
        else
            Destroy(pickup.gameObject);
    }
}

namespace DefaultNamespace
{
    // Recharges the battery of held items within range.
    public class BatteryRechargeStation : MonoBehaviour
    {
        private float rechargeRate = 10f;
        private float range = 3f;
        private ParticleSystem part;
        private Transform field;

        private void Start()
        {
            part = GetComponentInChildren<ParticleSystem>();
            field = part != null ? part.transform : null;
        }

        private void LateUpdate()
        {
            if (PlayerHandler.instance == null)
                return;
            foreach (var player in PlayerHandler.instance.players)
            {
                if (player == null || player.data.currentItem == null || !player.TryGetInventory(out var inventory)
                    || (player.Center() - transform.position).sqrMagnitude > range * range)
                    continue;
                var data = inventory.slots[player.data.selectedItemSlot].data;
                if (data == null || !data.TryGetEntry(out BatteryEntry battery) || battery.m_charge >= battery.m_maxCharge)
                    continue;
                battery.AddCharge(rechargeRate * Time.deltaTime);
                battery.SetDirty();
                if (field != null)
                    field.position = player.data.currentItem.transform.position;
                if (part != null && !part.isPlaying)
                    part.Play();
            }
        }
    }
}

public class SavedInventoryItem
{
    public byte itemID;

    public SavedInventoryItem(Item item)
    {
        itemID = item.id;
    }
}

public static class SaveLoadHandler
{
    public static SavedInventoryItem[] SerializeInventoryItems(PlayerInventory inventory)
    {
        return inventory.GetItems().ConvertAll(d => new SavedInventoryItem(d.item)).ToArray();
    }
}
