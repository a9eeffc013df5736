// Stand-in for the game itself, not the game's code: players, pieces, recipes, crafting stations,
// containers, wards and the GUI pieces the plug-in touches, each doing its plain job on the
// in-memory world. Written from what the plug-in calls; the host drives it through StandIn.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public enum PlayerStatType { Deaths, Builds, Crafts }

public enum GlobalKeys { NoBuildCost, NoCraftCost, NoWorkbench }

public static class Skills
{
    public enum SkillType { None, Crafting }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public PlayerProfile m_playerProfile;

    public void Awake() { instance = this; }
    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    // Player stats are not kept in the stand-in.
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool cheated = false) { }
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public long m_playerID;

    public PlayerProfile(long playerID) { m_playerID = playerID; }
    public long GetPlayerID() { return m_playerID; }

    public void IncrementStatBuildPiecePlaced(string pieceName, float amount, bool cheated) { }
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public ZoneSystem() { instance = this; }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }
    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key.ToString()); }
}

public class DLCMan
{
    public static DLCMan instance;
    public readonly HashSet<string> m_installed = new HashSet<string>();

    public DLCMan() { instance = this; }
    public bool IsDLCInstalled(string name) { return name.Length == 0 || m_installed.Contains(name); }
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_dead;
    // What the game would show this player, localized, oldest first.
    public readonly List<string> m_messages = new List<string>();

    public virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool IsDead() { return m_dead; }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, object icon = null)
    {
        m_messages.Add(Localization.instance != null ? Localization.instance.Localize(msg) : msg);
    }

    public string LastMessage() { return m_messages.LastOrDefault() ?? ""; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", 8, 4);
    }

    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && item == m_rightItem; }

    public virtual void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        if (item != null) item.m_equipped = true;
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public enum PlacementStatus { Valid, Invalid, NoBuildZone, PrivateZone }

    public static Player m_localPlayer;
    public long m_playerID;
    public PieceTable m_buildPieces;
    public bool m_noPlacementCost;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public float m_lastToolUseTime;
    public int m_buildRemoveDebt;
    public CraftingStation m_currentStation;

    public void SetPlayerID(long playerID)
    {
        m_playerID = playerID;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
    }

    public long GetPlayerID() { return m_playerID; }
    public ZDOID GetZDOID() { return m_nview.GetZDO().m_uid; }
    public bool InPlaceMode() { return m_buildPieces != null; }
    public bool NoCostCheat() { return m_noPlacementCost; }
    public bool TakeInput() { return !TextInput.IsVisible() && !InventoryGui.IsVisible(); }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public float GetBuildStamina() { return 10f; }
    // Stamina and skills are not kept in the stand-in.
    public void UseStamina(float v) { }
    public float GetPlaceDurability(ItemDrop.ItemData tool) { return tool.m_shared.m_useDurabilityDrain; }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    // A build tool in the right hand puts the player in build mode.
    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        m_buildPieces = item?.m_shared.m_buildPieces;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)
            && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return false;
        if (mode != RequirementMode.CanBuild || m_noPlacementCost) return true;
        return piece.m_resources.All(r => !r.m_resItem || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        Func<Piece.Requirement, bool> covered = r => !r.m_resItem
            || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount;
        return piece.m_requireOnlyOneIngredient ? piece.m_resources.Any(r => r.m_resItem && covered(r)) : piece.m_resources.All(covered);
    }

    // Decides whether the ghost the host put in the world may be placed.
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = m_buildPieces?.GetSelectedPiece();
        if (m_placementGhost == null || selected == null) m_placementStatus = PlacementStatus.Invalid;
        else if (selected.m_craftingStation && !CraftingStation.HaveBuildStationInRange(selected.m_craftingStation.m_name, transform.position)
                 && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) m_placementStatus = PlacementStatus.NoBuildZone;
        else if (!PrivateArea.CheckAccess(m_placementGhost.transform.position, 0f, flashGuardStone, false)) m_placementStatus = PlacementStatus.PrivateZone;
        else m_placementStatus = PlacementStatus.Valid;
    }

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, false);
        ConsumeResources(piece.m_resources, 0, -1);
        return true;
    }

    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool noCostCheat)
    {
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
        {
            int amount = r.m_resItem ? r.GetAmount(qualityLevel) * multiplier : 0;
            if (amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public Skills.SkillType m_skill = Skills.SkillType.None;
    public Piece m_selectedPiece;

    public Piece GetSelectedPiece() { return m_selectedPiece; }
}

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public string m_dlc = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public ZNetView m_nview;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    public long GetCreator() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L; }
    public void SetCreator(long uid) { m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }
    public bool IsPlacedByPlayer() { return GetCreator() != 0L; }
    public GlobalKeys FreeBuildKey() { return GlobalKeys.NoBuildCost; }
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_requireOnlyOneIngredient;
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public bool m_upgrader;
    public GameObject m_areaMarker;

    public void Awake()
    {
        m_allStations.Add(this);
        if (m_areaMarker != null) m_areaMarker.SetActive(false);
    }

    public float GetStationBuildRange() { return m_rangeBuild; }

    public static bool HaveBuildStationInRange(string name, Vector3 point)
    {
        return m_allStations.Any(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) < s.GetStationBuildRange());
    }

    public void ShowAreaMarker()
    {
        if (m_areaMarker == null) return;
        m_areaMarker.SetActive(true);
        CancelInvoke("HideMarker");
        Invoke("HideMarker", 0.5f);
    }

    public void HideMarker()
    {
        if (m_areaMarker != null) m_areaMarker.SetActive(false);
    }
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 20f;
}

public class Vagon : MonoBehaviour
{
    public bool m_inUse;
    public bool InUse() { return m_inUse; }
}

public class Ship : MonoBehaviour
{
}

public class Switch : MonoBehaviour
{
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public Piece m_piece;
    public ZNetView m_nview;
    public readonly List<long> m_permitted = new List<long>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    public bool IsEnabled() { return m_nview.GetZDO().GetBool("enabled"); }
    public void SetEnabled(bool enabled) { m_nview.GetZDO().Set("enabled", enabled); }
    public bool IsInside(Vector3 point, float radius) { return Vector3.Distance(transform.position, point) < m_radius + radius; }
    public bool IsPermitted(long playerID) { return m_permitted.Contains(playerID); }

    // True where no enabled ward covers the point, or one that does lets the local player in.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool covered = false;
        foreach (PrivateArea area in m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (area.m_piece.GetCreator() == playerID || area.IsPermitted(playerID)) return true;
            covered = true;
        }
        if (covered && flash && Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
        return !covered;
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public ZNetView m_rootObjectOverride;
    public ZNetView m_nview;
    public Piece m_piece;
    public Vagon m_wagon;
    public uint m_lastRevision = uint.MaxValue;
    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_wagon = GetComponentInParent<Vagon>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_inventory = new Inventory(m_name, m_width, m_height) { m_onChanged = OnContainerChanged };
        Load();
    }

    public void Update() { CheckForChanges(); }

    public Inventory GetInventory() { return m_inventory; }
    public bool IsInUse() { return m_inUse; }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    public bool CheckAccess(long playerID)
    {
        return m_privacy == PrivacySetting.Public || (m_piece != null && m_piece.GetCreator() == playerID);
    }

    private void OnContainerChanged()
    {
        if (!m_loading && m_nview.IsOwner()) Save();
    }

    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data == null) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }

    // Reloads the inventory when the shared object holds a newer revision than the one loaded.
    public void CheckForChanges()
    {
        if (m_nview != null && m_nview.IsValid() && m_inventory != null && m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    // Plain use opens the chest; the alternate use stacks every carried kind the chest holds into it.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (!CheckAccess(Game.instance.GetPlayerProfile().GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return false;
        }
        if (alt)
        {
            int moved = 0;
            foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems().ToList())
            {
                if (item.m_equipped || !m_inventory.HaveItem(item.m_shared.m_name, false) || !m_inventory.CanAddItem(item)) continue;
                if (!m_inventory.AddItem(item.Clone())) continue;
                moved += item.m_stack;
                character.GetInventory().RemoveItem(item, item.m_stack);
            }
            character.Message(MessageHud.MessageType.Center, "$msg_stackall " + moved);
            return true;
        }
        if (m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1 && !m_inUse)
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        InventoryGui.instance.Show(this);
        return true;
    }

    public string GetHoverText()
    {
        string text = m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open $msg_stackall_hover";
        return Localization.instance.Localize(text);
    }

    public bool CanBeRemoved()
    {
        return m_privacy != PrivacySetting.Private || m_piece.GetCreator() == Game.instance.GetPlayerProfile().GetPlayerID();
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUI m_buildUi = new BuildUI();
    public bool m_userHidden;
    public GameObject m_pieceSelectionWindow;
    public GameObject[] m_requirementItems;

    public class BuildUI
    {
        public void AddRecentPiece(Piece piece) { }
    }

    public void Awake()
    {
        instance = this;
        m_pieceSelectionWindow = new GameObject("PieceSelection");
        m_pieceSelectionWindow.SetActive(false);
        m_requirementItems = InventoryGui.MakeRows(4);
    }

    public static bool IsPieceSelectionVisible() { return instance != null && instance.m_pieceSelectionWindow.activeSelf; }

    public void SetupPieceInfo(Piece piece)
    {
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            if (i < piece.m_resources.Length)
                InventoryGui.instance.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], Player.m_localPlayer, false, 0, 1);
            else m_requirementItems[i].SetActive(false);
        }
    }
}

public struct RecipeDataPair
{
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData) { Recipe = recipe; ItemData = itemData; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    public RecipeDataPair m_selectedRecipe;
    public int m_multiCraftAmount = 1;
    public bool m_touchMultiCrafting;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public float m_craftDuration = 0.1f;
    public GameObject[] m_recipeRequirementList;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    private float m_craftTimer;
    private bool m_visible;

    public void Awake()
    {
        instance = this;
        m_recipeRequirementList = MakeRows(4);
        m_playerGrid = gameObject.AddComponent<InventoryGrid>();
        m_containerGrid = gameObject.AddComponent<InventoryGrid>();
    }

    // Requirement rows: each has a "res_amount" text child.
    public static GameObject[] MakeRows(int count)
    {
        var rows = new GameObject[count];
        for (int i = 0; i < count; i++)
        {
            rows[i] = new GameObject("req" + i);
            var amount = new GameObject("res_amount");
            amount.transform.SetParent(rows[i].transform);
            amount.AddComponent<TMP_Text>();
        }
        return rows;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    // Showing a container closes the one shown before.
    public void Show(Container container)
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_visible = true;
        m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
        m_currentContainer = container;
        if (container == null) return;
        container.SetInUse(true);
        m_containerGrid.m_inventory = container.GetInventory();
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }

    // Starts the selected recipe; the craft is made on a later frame.
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (player == null || !recipe) return;
        ItemDrop.ItemData upgrade = m_selectedRecipe.ItemData;
        int level = upgrade == null ? 1 : upgrade.m_quality + 1;
        bool multi = upgrade == null && (ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyLStick") || m_touchMultiCrafting);
        if (!player.HaveRequirements(recipe, false, level, multi ? m_multiCraftAmount : 1))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgrade;
        m_multiCrafting = multi;
        m_craftTimer = Time.time + m_craftDuration;
    }

    public void Update()
    {
        if (m_craftRecipe == null || Time.time < m_craftTimer) return;
        DoCrafting(Player.m_localPlayer);
        m_craftRecipe = null;
    }

    // Pays the recipe from the inventory and makes the item, or raises the upgraded one's quality.
    public void DoCrafting(Player player)
    {
        int level = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, level, amount)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, level, -1, amount);
        if (m_craftUpgradeItem != null) m_craftUpgradeItem.m_quality = level;
        else player.GetInventory().AddItem(m_craftRecipe.m_item.name, m_craftRecipe.m_amount * amount, 1, 0, player.GetPlayerID(), "", new Vector2i(-1, -1), false, false, false);
        Game.instance.IncrementPlayerStat(PlayerStatType.Crafts, amount);
    }

    // Fills one requirement row: its amount, white when the inventory holds enough, else red.
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        elementRoot.gameObject.SetActive(req.m_resItem);
        if (!req.m_resItem) return false;
        TMP_Text text = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        int amount = req.GetAmount(quality) * craftMultiplier;
        text.text = amount.ToString();
        text.color = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < amount ? Color.red : Color.white;
        return true;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public Inventory m_inventory;

    public Inventory GetInventory() { return m_inventory; }

    // Moves a dragged item to a slot of this grid's inventory, swapping with another kind there.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item) return true;
        if (there != null && there.m_shared.m_name != item.m_shared.m_name)
        {
            Vector2i from = item.m_gridPos;
            fromInventory.RemoveItem(item, item.m_stack);
            m_inventory.RemoveItem(there, there.m_stack);
            fromInventory.AddItem(there, there.m_stack, from.x, from.y, true);
            return m_inventory.AddItem(item, item.m_stack, pos.x, pos.y, true);
        }
        if (!m_inventory.AddItem(item, amount, pos.x, pos.y, true)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }
}

// The host sets what is pressed this frame and what is held.
public static class ZInput
{
    public static readonly HashSet<KeyCode> m_pressed = new HashSet<KeyCode>();
    public static readonly HashSet<string> m_held = new HashSet<string>();

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return m_pressed.Contains(key); }
    public static bool GetButton(string name) { return m_held.Contains(name); }
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

// A text prompt that the host answers with OnEnter.
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public string m_topic = "";
    public string m_prefill = "";
    private TextReceiver m_queuedSign;
    private int m_charLimit;

    public void Awake()
    {
        instance = this;
        m_panel = new GameObject("TextInputPanel");
        m_panel.SetActive(false);
    }

    public static bool IsVisible() { return instance != null && instance.m_panel.activeSelf; }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_prefill = sign.GetText();
        m_panel.SetActive(true);
    }

    public void OnEnter(string text)
    {
        m_panel.SetActive(false);
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        text = text ?? "";
        sign?.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

// World texts over objects, kept until their time runs out.
public class Chat : MonoBehaviour
{
    public class NpcText
    {
        public GameObject m_talker;
        public string m_topic;
        public string m_text;
        public float m_timeout;
    }

    public static Chat instance;
    public readonly List<NpcText> m_npcTexts = new List<NpcText>();

    public void Awake() { instance = this; }

    /// <summary>
    /// The offset, cull distance and size flag are ignored in this stub, which keeps only the
    /// talker, topic, text and expiry time. The game uses them to place the floating text above the
    /// talker and to decide how it is drawn.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        ClearNpcText(talker);
        m_npcTexts.Add(new NpcText { m_talker = talker, m_topic = topic, m_text = text, m_timeout = Time.time + ttl });
    }

    public void ClearNpcText(GameObject talker) { m_npcTexts.RemoveAll(t => t.m_talker == talker); }

    public void Update() { m_npcTexts.RemoveAll(t => t.m_talker == null || Time.time >= t.m_timeout); }
}
