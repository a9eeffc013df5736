// Stand-in for the game's items and inventories (ItemDrop, Inventory, ObjectDB, Localization), not
// the game's code: a grid inventory that stacks, counts, saves and loads for real, written from
// what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class EffectList
{
    /// <summary>
    /// Creates nothing and returns an empty array whatever the arguments, whereas the game's
    /// EffectList instantiates its effect prefabs at the given position.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID ownerID = default)
    {
        return new GameObject[0];
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public PieceTable m_buildPieces;
            public EffectList m_buildEffect = new EffectList();
        }
    }

    // Lays the item down in the world as a copy of its prefab.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i.name == name); }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;
    public string m_name;
    public Action m_onChanged;

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }
    private void Changed() { m_onChanged?.Invoke(); }

    // A null name counts every item; quality -1 counts every quality.
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return m_inventory.Where(i => (name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)
            && (!matchWorldLevel || i.m_worldLevel >= Game.m_worldLevel)).Sum(i => i.m_stack);
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) { return CountItems(name, -1, matchWorldLevel) > 0; }

    private IEnumerable<ItemDrop.ItemData> StacksOf(ItemDrop.ItemData item)
    {
        return m_inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality
            && i.m_worldLevel == item.m_worldLevel && i.m_stack < i.m_shared.m_maxStackSize);
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        return m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel >= worldLevel)
            .Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = StacksOf(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack) + GetEmptySlots() * item.m_shared.m_maxStackSize;
        return room >= stack;
    }

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    // Tops up stacks of the same kind first, then fills empty slots; false when not all of it fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in StacksOf(item).ToList())
        {
            int move = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += move;
            left -= move;
            if (left == 0) break;
        }
        bool first = true;
        while (left > 0 && FindEmptySlot() is Vector2i slot)
        {
            ItemDrop.ItemData part = first && left == item.m_stack ? item : item.Clone();
            first = false;
            part.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            part.m_gridPos = slot;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return left == 0;
    }

    // Puts amount of the item at a slot: into an empty slot, or onto a stack of the same kind there.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool merge = true)
    {
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        else if (!merge || there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality
                 || there.m_stack + amount > there.m_shared.m_maxStackSize)
            return false;
        else there.m_stack += amount;
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        return AddItem(item, item.m_stack, pos.x, pos.y, true);
    }

    // Makes an item from its prefab in ObjectDB and adds it, at a position unless that is (-1, -1).
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool equipped, bool cheated)
    {
        // Variant, crafter id, crafter name, picked-up and cheated are ignored here, while the
        // game's inventory records them on the new item.
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_worldLevel = Game.m_worldLevel;
        item.m_equipped = equipped;
        if (position.x < 0) return AddItem(item) ? item : null;
        return AddItem(item, stack, position.x, position.y, true) ? GetItemAt(position.x, position.y) : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Removes amount of a kind, from the smallest stacks first; quality -1 takes any quality.
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
    }

    // The stand-in spawns no items by cheat, so no requirement is ever paid with cheated items.
    public bool ItemCheated(Piece.Requirement[] requirements) { return false; }

    /// <summary>
    /// Only prefab name, stack, quality, world level and grid position are written, with no format
    /// version; the game's inventory also saves durability, equipped state, variant and crafter, so
    /// Load here restores none of them.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            ItemDrop.ItemData item = AddItem(name, stack, quality, 0, 0L, "", pos, false, false, false);
            if (item != null) item.m_worldLevel = worldLevel;
        }
        Changed();
    }
}

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public Localization() { instance = this; }

    // Replaces each $token it knows; unknown tokens stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$[A-Za-z0-9_]+", m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
    }
}

public static class StringExtensionMethods
{
    // A hash that is the same on every machine and every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // A single multiply-and-xor pass from 5381, unlike the game's GetStableHashCode, so
            // its values match only other hashes made by this stub and not hashes the game
            // produced.
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 ^ c;
            return hash;
        }
    }

    public static string RemoveRichTextTags(this string text) { return Regex.Replace(text ?? "", "<[^>]*>", ""); }
}
