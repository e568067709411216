// Stand-in for the game's items and chests: item data and dropped items, the grid inventory, chests
// that keep their inventory in their record and open in the inventory screen, the item database
// and the hammer's piece table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public SharedData m_shared = new();
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }

    public ItemData m_itemData = new();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid()) m_itemData.m_stack = m_nview.GetZDO().GetInt(ZDOVars.s_stack, m_itemData.m_stack);
    }

    /// <summary>Drops the stack where given, lying on whatever ground is below.</summary>
    internal static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (Physics.Raycast(position + Vector3.up, Vector3.down, out var hit, 1000f, Content.GroundMask, QueryTriggerInteraction.Ignore))
            position.y = hit.point.y;
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        if (drop.m_nview.IsValid()) drop.m_nview.GetZDO().Set(ZDOVars.s_stack, amount);
        return drop;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly string m_name;
    private readonly int m_width;
    private int m_height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) => m_height = height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    private Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos == new Vector2i(x, y))) return new Vector2i(x, y);
        return null;
    }

    /// <summary>Fills stacks of the same item first, then free slots; false, and nothing added, without room.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        var same = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < max).ToList();
        int freeSlots = m_width * m_height - m_inventory.Count;
        if (same.Sum(i => max - i.m_stack) + freeSlots * max < item.m_stack) return false;
        int left = item.m_stack;
        foreach (var stack in same)
        {
            int moved = Math.Min(left, max - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            var copy = item.Clone();
            copy.m_stack = Math.Min(left, max);
            copy.m_gridPos = FreeSlot().Value;
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        m_onChanged?.Invoke();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        m_onChanged?.Invoke();
    }

    internal void RemoveAll()
    {
        m_inventory.Clear();
        m_onChanged?.Invoke();
    }

    /// <summary>
    /// Each item keeps only its prefab name, stack, slot and custom data; the game's inventory data
    /// also records durability, quality, variant and crafter, which are lost here.
    /// </summary>
    internal byte[] Save()
    {
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream))
        {
            w.Write(m_inventory.Count);
            foreach (var item in m_inventory)
            {
                w.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
                w.Write(item.m_stack);
                w.Write(item.m_gridPos.x);
                w.Write(item.m_gridPos.y);
                w.Write(item.m_customData.Count);
                foreach (var (key, value) in item.m_customData) { w.Write(key); w.Write(value); }
            }
        }
        return stream.ToArray();
    }

    internal void Load(byte[] data)
    {
        m_inventory.Clear();
        using var r = new BinaryReader(new MemoryStream(data));
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(r.ReadString());
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = r.ReadInt32();
            item.m_gridPos = new Vector2i(r.ReadInt32(), r.ReadInt32());
            for (int c = r.ReadInt32(); c > 0; c--) item.m_customData[r.ReadString()] = r.ReadString();
            m_inventory.Add(item);
        }
        m_onChanged?.Invoke();
    }
}

public class Container : MonoBehaviour, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    /// <summary>
    /// Never read in this stub; in the game it removes the container once it has been emptied.
    /// </summary>
    public bool m_autoDestroyEmpty;
    public ZNetView m_rootObjectOverride;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse, m_loading;

    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height) { m_onChanged = OnContainerChanged };
        if (!m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<long>("RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("OpenRespons", RPC_OpenRespons);
        var wear = GetComponent<WearNTear>();
        if (wear) wear.m_onDestroyed += OnDestroyed;
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
    public bool IsOwner() => m_nview.IsOwner();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // m_privacy is never consulted, so a Private chest opens for anyone here; the game lets
        // only its builder open a private chest.
        if (hold || (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position))) return false;
        m_nview.InvokeRPC("RequestOpen", ((Player)character).GetPlayerID());
        return true;
    }

    /// <summary>The owner hands the chest's record to the asker, who then opens it.</summary>
    private void RPC_RequestOpen(long uid, long playerID)
    {
        // The game answers with a refusal while the chest is already in use; here every request
        // that reaches the owner is granted and ownership moves to the asker.
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenRespons", true);
    }

    private void RPC_RequestStack(long uid, long playerID) => RPC_RequestOpen(uid, playerID);

    private void RPC_OpenRespons(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer) InventoryGui.instance.Show(this);
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview && m_nview.IsOwner()) Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load()
    {
        var data = m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items) : null;
        if (data == null) return false;
        m_loading = true;
        m_inventory.Load(data);
        m_loading = false;
        return true;
    }

    private void Save() => m_nview.GetZDO().Set(ZDOVars.s_items, m_inventory.Save());

    /// <summary>Every stored stack falls out as a dropped item.</summary>
    private void OnDestroyed()
    {
        foreach (var item in m_inventory.GetAllItems().ToList())
            ItemDrop.DropItem(item, item.m_stack, transform.position + new Vector3(item.m_gridPos.x * 0.3f - 0.6f, 0.5f, item.m_gridPos.y * 0.3f), Quaternion.identity);
        m_inventory.RemoveAll();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer;
    internal Container CurrentContainer => m_currentContainer;

    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_visible = true;
        m_currentContainer = container;
        container?.SetInUse(true);
    }

    public void Hide()
    {
        m_visible = false;
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    private void Update()
    {
        if (m_visible && ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }

    /// <summary>The inventory screen: the open chest and what lies in it.</summary>
    private void OnGUI()
    {
        if (!m_visible) return;
        GUI.Box(new Rect(0, 0, 800, 600), "Inventory");
        if (!m_currentContainer) return;
        var inventory = m_currentContainer.GetInventory();
        GUI.Box(new Rect(0, 0, 400, 300), $"{m_currentContainer.m_name}: {inventory.GetWidth()} x {inventory.GetHeight()} slots");
        foreach (var item in inventory.GetAllItems())
            GUI.Label(new Rect(0, 0, 100, 20), $"{item.m_shared.m_name} x{item.m_stack} at {item.m_gridPos}");
    }
}
