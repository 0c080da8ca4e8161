// Stand-in for the survival game's own classes (global namespace): characters and their states as
// plain values the host sets, hands and inventories, the equipment visuals with their joints,
// the item catalogue, the network object data (one client that owns what it spawns), the
// inventory screen and the few windows GearManners asks about. What a player or the game's systems
// would decide (sitting, swimming, alerts) the host sets; what the game does with it is done here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a of the characters: the same on every run and machine, unlike GetHashCode.</summary>
    public static int GetStableHashCode(this string s)
    {
        uint h = 2166136261;
        foreach (char c in s) { h ^= c; h *= 16777619; }
        return (int)h;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, WoodCutting, Pickaxes }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Helmet, Torch, Tool }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public int m_variant;
        public int m_quality = 1;
        public int m_stack = 1;

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Bow or ItemType.Torch;

        /// <summary>A new item of the same kind, with its own custom data.</summary>
        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public Action m_onChanged;

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Puts the item in the first free tile, row by row; false when the grid is full.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                if (m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) continue;
                item.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(item);
                m_onChanged?.Invoke();
                return true;
            }
        return false;
    }
}

public static class ZDOVars
{
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_inBed = "InBed".GetStableHashCode();
}

/// <summary>An object's shared network data: named values every client reads.</summary>
public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public void Set(string name, object value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, object value) => m_values[hash] = value;
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Whether this client owns the object; the host's single client owns all it spawns.</summary>
    public bool m_owner = true;
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_owner;
}

public class BaseAI : MonoBehaviour
{
    public bool m_sleeping, m_alerted;
    public bool IsSleeping() => m_sleeping;
    public bool IsAlerted() => m_alerted;
}

public class HitData
{
    public float m_damage;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

public interface IDoodadController { }
public class ShipControlls : IDoodadController { }
public class Sadle : IDoodadController { }
public class CraftingStation : MonoBehaviour { }

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_sitting, m_attached, m_swimming, m_inInterior, m_dead, m_inAttack, m_blocking;

    public bool IsSitting() => m_sitting;
    public bool IsAttached() => m_attached;
    public bool IsSwimming() => m_swimming;
    public bool InInterior() => m_inInterior;
    public bool IsDead() => m_dead;
    public bool InAttack() => m_inAttack;
    public bool IsBlocking() => m_blocking;

    /// <summary>Where the hit is dealt; the game sends it on to the victim's owner, here the same client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.m_damage;
        if (m_health <= 0f) m_dead = true;
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem, m_helmetItem;
    /// <summary>Seconds since the last attack.</summary>
    public float m_lastCombatTimer;
    private readonly Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;

    protected virtual void Update() => m_lastCombatTimer = InAttack() ? 0f : m_lastCombatTimer + Time.deltaTime;

    /// <summary>Helmets go on the head, shields and bows in the left hand, the rest in the right; two hands free the left.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: m_rightItem = item; m_leftItem = null; break;
            default: m_rightItem = item; break;
        }
    }

    /// <summary>Puts the hand items away, remembering them as hidden.</summary>
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem == null && m_leftItem == null) return;
        m_hiddenRightItem = m_rightItem;
        m_rightItem = null;
        if (onlyRightHand) return;
        m_hiddenLeftItem = m_leftItem;
        m_leftItem = null;
    }

    /// <summary>Takes the hidden items back into the hands.</summary>
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_hiddenRightItem != null) m_rightItem = m_hiddenRightItem;
        if (m_hiddenLeftItem != null && !onlyRightHand) m_leftItem = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_inBed, m_sleeping, m_inShelter, m_inEmote;
    public CraftingStation m_currentStation;
    public IDoodadController m_doodadController;

    public bool InBed() => m_inBed;
    public bool IsSleeping() => m_sleeping;
    public bool InShelter() => m_inShelter;
    public bool InEmote() => m_inEmote;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public IDoodadController GetDoodadController() => m_doodadController;

    /// <summary>The Hide button puts the hand items away, or takes them out again when the hands are empty.</summary>
    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer || !ZInput.GetButtonDown("Hide")) return;
        if (m_rightItem != null || m_leftItem != null) HideHandItems();
        else ShowHandItems();
    }

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.ShowMessage(type, msg);

    /// <summary>An enemy has noticed the player; the game flashes its alert marker, which has no stand-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_OnTargeted(long sender, bool sensed, bool alerted) { }
}

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Transform m_backTool, m_backMelee, m_backTwohandedMelee, m_backAtgeir, m_backBow, m_backShield, m_helmet;
    public SkinnedMeshRenderer m_bodyModel;
    /// <summary>The game's own back model (hidden hand items) and helmet model.</summary>
    public GameObject m_leftBackItemInstance, m_rightBackItemInstance, m_helmetItemInstance;
    private int m_currentLeftBackItemHash, m_currentRightBackItemHash, m_currentHelmetItemHash;
    private Humanoid m_humanoid;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_humanoid = GetComponent<Humanoid>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>The owner writes the hands to the ZDO; the back model and helmet follow the humanoid.</summary>
    private void Update()
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_rightItem, Hash(m_humanoid.m_rightItem));
            m_nview.GetZDO().Set(ZDOVars.s_leftItem, Hash(m_humanoid.m_leftItem));
        }
        SetBackEquipped(Hash(m_humanoid.m_hiddenLeftItem), Hash(m_humanoid.m_hiddenRightItem));
        SetHelmetEquipped(Hash(m_humanoid.m_helmetItem));
    }

    private static int Hash(ItemDrop.ItemData item) =>
        item == null || item.m_dropPrefab == null ? 0 : item.m_dropPrefab.name.GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBackEquipped(int leftItem, int rightItem)
    {
        if (m_currentLeftBackItemHash != leftItem)
        {
            Destroy(m_leftBackItemInstance);
            m_currentLeftBackItemHash = leftItem;
            m_leftBackItemInstance = AttachItem(leftItem, 0, m_backShield, false, true);
        }
        if (m_currentRightBackItemHash != rightItem)
        {
            Destroy(m_rightBackItemInstance);
            m_currentRightBackItemHash = rightItem;
            m_rightBackItemInstance = AttachItem(rightItem, 0, m_backMelee, false, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHelmetEquipped(int hash)
    {
        if (m_currentHelmetItemHash == hash) return;
        Destroy(m_helmetItemInstance);
        m_currentHelmetItemHash = hash;
        m_helmetItemInstance = AttachItem(hash, 0, m_helmet);
    }

    /// <summary>Builds the item's model, its prefab's "attach" child, under the joint, named after the item.</summary>
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        Transform model = prefab != null ? prefab.transform.Find("attach") : null;
        if (model == null || joint == null) return null;

        GameObject go = Instantiate(model.gameObject, joint);
        go.name = prefab.name;
        return go;
    }
}

public class InventoryElement : MonoBehaviour
{
    public TMP_Text m_amount;
    public RectTransform GetElementRectTransform() => (RectTransform)transform;
}

/// <summary>A grid of tiles, one per inventory slot, 70 units apart, row by row going down.</summary>
public class InventoryGrid : MonoBehaviour
{
    private const float TileSpacing = 70f;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;
    public void SetInventory(Inventory inventory) => m_inventory = inventory;

    /// <summary>Lays out one tile per slot and writes each tile's stack amount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        while (m_elements.Count < width * m_inventory.GetHeight())
        {
            int i = m_elements.Count;
            var tile = new GameObject("Element" + i, typeof(RectTransform));
            var rt = (RectTransform)tile.transform;
            rt.SetParent(transform, false);
            rt.localPosition = new Vector3(i % width * TileSpacing, -(i / width) * TileSpacing, 0f);
            rt.sizeDelta = new Vector2(64f, 64f);
            var element = tile.AddComponent<InventoryElement>();
            var amount = new GameObject("amount", typeof(RectTransform));
            amount.transform.SetParent(rt, false);
            element.m_amount = amount.AddComponent<TMP_Text>();
            m_elements.Add(element);
        }
        foreach (InventoryElement e in m_elements) e.m_amount.text = "";
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            m_elements[item.m_gridPos.y * width + item.m_gridPos.x].m_amount.text = item.m_stack > 1 ? item.m_stack.ToString() : "";
    }
}

/// <summary>The inventory screen: the player's grid and, when one is open, a container's grid.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid ContainerGrid;
    public GameObject m_root;

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_root.activeSelf;

    /// <summary>Opens the screen, with a container's grid when one is given.</summary>
    public void Show(Inventory container)
    {
        m_root.SetActive(true);
        ContainerGrid.SetInventory(container);
        ContainerGrid.gameObject.SetActive(container != null);
    }

    public void Hide() => m_root.SetActive(false);

    private void Update()
    {
        if (!IsVisible() || Player.m_localPlayer == null) return;
        m_playerGrid.SetInventory(Player.m_localPlayer.GetInventory());
        m_playerGrid.UpdateGui(Player.m_localPlayer, null);
        if (ContainerGrid.gameObject.activeSelf) ContainerGrid.UpdateGui(Player.m_localPlayer, null);
    }
}

/// <summary>The game's named buttons; the host presses one for the next frame.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, int> _down = new Dictionary<string, int>();
    public static void Press(string button) => _down[button] = Time.frameCount + 1;
    public static bool GetButtonDown(string button) => _down.TryGetValue(button, out int f) && f == Time.frameCount;
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }

    /// <summary>The message shown to the player, printed.</summary>
    public static void ShowMessage(MessageType type, string text) => System.Console.WriteLine($"[message] {text}");
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => m_words[key] = text;

    /// <summary>Replaces each $token with its word, where one is known.</summary>
    public string Localize(string text) =>
        string.Join(" ", text.Split(' ').Select(w => w.StartsWith("$") && m_words.TryGetValue(w.Substring(1), out string t) ? t : w));
}

// The text and map windows; the host opens none, and each is closed until it is.
public class Chat
{
    public static Chat instance;
    public bool m_focus;
    public bool HasFocus() => m_focus;
}

public static class Console
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class TextInput
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class Menu
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Minimap
{
    public static Minimap instance;
    public static bool s_open;
    public static bool IsOpen() => s_open;
}
