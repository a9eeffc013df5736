// Stand-in for the game's input pieces (smelters, fires, cooking stations, fermenters), not the
// game's code: each takes its input from the user's inventory, or refuses with the game's message
// token, and does its plain job over the host's frames. Written from what the plug-in calls.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemConversion
{
    public ItemDrop m_from;
    public ItemDrop m_to;
    public float m_seconds = 1f;
}

public abstract class InputPiece : MonoBehaviour
{
    public string m_name = "";
    public ZNetView m_nview;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_fuelItem;

    public virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    public float GetFuel() { return m_nview.GetZDO().GetFloat(ZDOVars.s_fuel); }
    protected void SetFuel(float fuel) { m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel); }
    protected static string NameOf(ItemDrop item) { return item.m_itemData.m_shared.m_name; }

    // The first input of the conversions that the user carries, taken out of the inventory.
    protected ItemConversion TakeInput(Humanoid user)
    {
        ItemConversion conversion = m_conversion.FirstOrDefault(c => user.GetInventory().HaveItem(NameOf(c.m_from)));
        if (conversion != null) user.GetInventory().RemoveItem(NameOf(conversion.m_from), 1);
        return conversion;
    }

    protected bool AddFuel(Humanoid user, ItemDrop.ItemData item, float maxFuel)
    {
        string fuel = item != null ? item.m_shared.m_name : NameOf(m_fuelItem);
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        if (GetFuel() > maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        SetFuel(GetFuel() + 1f);
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
        return true;
    }

    // What the host shows for the piece.
    public abstract string Describe();
}

public class Smelter : InputPiece
{
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    /// <summary>
    /// Queued ore lives in this local list rather than in the ZDO, where the game's smelter keeps
    /// it.
    /// </summary>
    public readonly List<string> m_queue = new List<string>();

    public int GetQueueSize() { return m_queue.Count; }

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        ItemConversion conversion = item != null ? m_conversion.FirstOrDefault(c => NameOf(c.m_from) == item.m_shared.m_name) : TakeInput(user);
        if (conversion == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        if (item != null) user.GetInventory().RemoveItem(item, 1);
        m_queue.Add(NameOf(conversion.m_from));
        user.Message(MessageHud.MessageType.Center, "$msg_added " + NameOf(conversion.m_from));
        return true;
    }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item) { return AddFuel(user, item, m_maxFuel); }

    public override string Describe() { return "ore " + string.Join(",", m_queue) + "; fuel " + GetFuel(); }
}

public class Fireplace : InputPiece
{
    public float m_maxFuel = 10f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public float m_holdRepeatInterval = 0.2f;
    public float m_lastUseTime;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        m_lastUseTime = Time.time;
        if (m_canTurnOff && !hold && !alt && GetFuel() > 0f)
        {
            m_nview.GetZDO().Set("off", !IsOff());
            return true;
        }
        if (!m_canRefill || m_infiniteFuel) return false;
        return AddFuel(user, null, m_maxFuel);
    }

    public bool IsOff() { return m_nview.GetZDO().GetBool("off"); }
    public override string Describe() { return "fuel " + GetFuel() + (IsOff() ? " (off)" : ""); }
}

public class CookingStation : InputPiece
{
    public bool m_requireFire = true;
    public float m_maxFuel = 10f;
    /// <summary>
    /// Slots and their ready times live in these arrays instead of the ZDO, where the game's
    /// cooking station keeps them.
    /// </summary>
    public readonly string[] m_slots = new string[2];
    private readonly float[] m_doneAt = new float[2];

    public int GetFreeSlot() { return System.Array.IndexOf(m_slots, null); }
    public bool HaveDoneItem() { return Enumerable.Range(0, m_slots.Length).Any(Done); }
    private bool Done(int slot) { return m_slots[slot] != null && Time.time >= m_doneAt[slot]; }

    // A fire with fuel close by lights the station.
    public bool IsFireLit()
    {
        return FindObjects<Fireplace>().Any(f => Vector3.Distance(f.transform.position, transform.position) < 3f && f.GetFuel() > 0f && !f.IsOff());
    }

    private static IEnumerable<T> FindObjects<T>() where T : class { return StandIn.Host.Behaviours.OfType<T>(); }

    // Takes a done item out, else puts a carried raw item into a free slot.
    public bool OnInteract(Humanoid user)
    {
        int done = Enumerable.Range(0, m_slots.Length).FirstOrDefault(Done);
        if (HaveDoneItem())
        {
            // A done item goes straight into the user's inventory here, while the game's station
            // spawns it in the world.
            user.GetInventory().AddItem(m_slots[done], 1, 1, 0, 0L, "", new Vector2i(-1, -1), true, false, false);
            m_slots[done] = null;
            return true;
        }
        int slot = GetFreeSlot();
        if (slot < 0) return false;
        if (m_requireFire && !IsFireLit())
        {
            user.Message(MessageHud.MessageType.Center, "$msg_needfire");
            return false;
        }
        ItemConversion conversion = TakeInput(user);
        if (conversion == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
            return false;
        }
        m_slots[slot] = conversion.m_to.name;
        m_doneAt[slot] = Time.time + conversion.m_seconds;
        user.Message(MessageHud.MessageType.Center, "$msg_added " + NameOf(conversion.m_from));
        return true;
    }

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item) { return AddFuel(user, item, m_maxFuel); }

    public override string Describe()
    {
        return "slots " + string.Join(",", Enumerable.Range(0, m_slots.Length).Select(i => m_slots[i] == null ? "-" : m_slots[i] + (Done(i) ? " (done)" : ""))) + "; fuel " + GetFuel();
    }
}

public class Fermenter : InputPiece
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    // The stand-in has no geometry: the world sets the cover, and UpdateCover keeps it.
    public bool m_hasRoof = true;
    public bool m_exposed;
    private string m_content;
    private float m_readyAt;

    /// <summary>
    /// Does nothing, whereas the game's fermenter works out its cover here from the surrounding
    /// geometry.
    /// </summary>
    public void UpdateCover(float dt, bool forceUpdate) { }

    public Status GetStatus()
    {
        if (m_content == null) return Status.Empty;
        if (m_exposed) return Status.Exposed;
        return Time.time >= m_readyAt ? Status.Ready : Status.Fermenting;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (GetStatus() == Status.Ready)
        {
            // Six of the content go straight into the inventory, whereas the game's fermenter
            // spawns the conversion's produced amount in the world.
            user.GetInventory().AddItem(m_content, 6, 1, 0, 0L, "", new Vector2i(-1, -1), true, false, false);
            m_content = null;
            return true;
        }
        if (GetStatus() != Status.Empty) return false;
        if (!m_hasRoof || m_exposed)
        {
            user.Message(MessageHud.MessageType.Center, m_exposed ? "$piece_fermenter_exposed" : "$piece_fermenter_needroof");
            return false;
        }
        ItemConversion conversion = TakeInput(user);
        if (conversion == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        m_content = conversion.m_to.name;
        m_readyAt = Time.time + conversion.m_seconds;
        user.Message(MessageHud.MessageType.Center, "$msg_added " + NameOf(conversion.m_from));
        return true;
    }

    public override string Describe() { return GetStatus() + (m_content != null ? " " + m_content : ""); }
}
