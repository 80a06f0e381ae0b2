// Stand-in for the game's own assembly: items, pieces, the object database, the scene's prefab list, networked
// objects and their data, containers and inventories, the player, text input, localization, day and night, cover and
// wards. Written from what the plugin calls; no rendering, physics, audio or Steam.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Utils
{
    /// <summary>The prefab's name: the object's name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return (cut < 0 ? name : name[..cut]).Trim();
    }
}

public static class StringExtensionMethods
{
    /// <summary>
    /// This single djb2-style pass gives other numbers than the game's own GetStableHashCode, which
    /// mixes two hashes over alternating characters, so a hash worked out against the game will not
    /// match one from this stub.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = (hash << 5) + hash ^ c;
            return hash;
        }
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    /// <summary>
    /// A $word with no entry here stays as written after Localize, while the game's own
    /// localization shows such a key in square brackets.
    /// </summary>
    private readonly Dictionary<string, string> m_translations = new()
    {
        ["KEY_Use"] = "E",
        ["msg_blocked"] = "Blocked",
        ["piece_noaccess"] = "No access",
        ["piece_container_open"] = "Open",
    };

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $word with its translation; a word without one stays as written.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_value;
            public PieceTable m_buildPieces;
        }
    }

    private void Awake()
    {
        m_itemData.m_dropPrefab ??= ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>A freshly spawned drop holds one item, or a full stack when asked.</summary>
    public static void OnCreateNew(GameObject go, bool fullStack)
    {
        ItemData data = go.GetComponent<ItemDrop>().m_itemData;
        data.m_stack = fullStack ? data.m_shared.m_maxStackSize : 1;
    }
}

[Serializable]
public class EffectList { }

public class Piece : MonoBehaviour
{
    public static readonly List<Piece> s_allPieces = new();
    public string m_name = "";
    public string m_category = "Misc";
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public EffectList m_placeEffect = new();

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public List<string> m_categories = new() { "Misc", "Crafting", "Building", "Furniture" };
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class WearNTear : MonoBehaviour
{
    public EffectList m_destroyedEffect = new();
    public EffectList m_hitEffect = new();
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    public void Awake() => instance = this;

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items.ToList();
        m_recipes = other.m_recipes.ToList();
    }

    /// <summary>
    /// This stub searches the list on every call, so an item added to m_items is found at once; the
    /// game's ObjectDB looks names up in a table keyed by hash, which sees new items only after its
    /// hashes are updated.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs.TryAdd(prefab.name, prefab);
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    /// <summary>Makes the object of a ZDO that already exists, as when the game loads one.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        ZNetView.m_initZDO = zdo;
        return Instantiate(GetPrefab(zdo.m_prefab), zdo.m_position, Quaternion.identity);
    }
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new();
    public string m_prefab;
    public Vector3 m_position;
    public long m_owner;

    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public void Set(string name, string value) => m_values[name.GetStableHashCode()] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    internal static ZDO m_initZDO;
    private static readonly List<ZNetView> s_views = new();
    private readonly Dictionary<string, Delegate> m_functions = new();
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_initZDO != null) m_zdo = m_initZDO;
        else if (ZNetScene.instance != null)
            m_zdo = new ZDO { m_prefab = Utils.GetPrefabName(gameObject), m_position = transform.position, m_owner = ZNet.GetUID() };
        m_initZDO = null;
        s_views.Add(this);
    }

    private void OnDestroy() => s_views.Remove(this);

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZNet.GetUID();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    /// <summary>Calls the method on the owner's instance.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.m_owner, method, parameters);

    /// <summary>
    /// Calls the method on every instance of this object's ZDO, or on the target's; ZDOs are not copied between
    /// machines, so a call for another peer reaches no instance.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (target == Everybody) foreach (ZNetView view in s_views.Where(v => v.m_zdo == m_zdo).ToList()) Call(view, method, parameters);
        else if (target == ZNet.GetUID()) Call(this, method, parameters);
    }

    private static void Call(ZNetView view, string method, object[] parameters)
    {
        if (view.m_functions.TryGetValue(method, out Delegate f)) f.DynamicInvoke(parameters.Prepend(ZNet.GetUID()).ToArray());
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new();

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public float SlotsUsedPercentage() => m_inventory.Count * 100f / (m_width * m_height);
    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>Puts the item onto a stack of the same item with room for it, else into the first free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = m_inventory.Find(i => i.m_shared.m_name == item.m_shared.m_name &&
                                                        i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        if (stack != null)
        {
            stack.m_stack += item.m_stack;
            return true;
        }
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (AddItem(item, x, y)) return true;
        return false;
    }

    /// <summary>Puts the item into the slot at x, y when it is free.</summary>
    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (GetItemAt(x, y) != null) return false;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        return true;
    }

    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item, int x, int y)
    {
        if (GetItemAt(x, y) != null) return false;
        from.RemoveItem(item);
        return AddItem(item, x, y);
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    public int m_width = 3, m_height = 2;
    private Inventory m_inventory;

    public void Awake() => m_inventory = new Inventory(m_name, m_width, m_height);
    private void OnDestroy() => OnDestroyed();

    /// <summary>
    /// Empty in this stub, so a destroyed container leaves nothing behind; the game's container
    /// drops its items when the owner's instance is destroyed.
    /// </summary>
    public void OnDestroyed() { }

    public Inventory GetInventory() => m_inventory;

    public string GetHoverText() =>
        Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public string GetHoverName() => m_name;

    /// <summary>
    /// This stub opens the container for anyone; the game's container also refuses when a ward
    /// denies access or another player has it open.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class InventoryGrid
{
    public enum Modifier { Select, Split, Move, Drop }
    public Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public InventoryGrid m_playerGrid = new(), m_containerGrid = new();

    private void Awake() => instance = this;

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_containerGrid.m_inventory = container.GetInventory();
        m_playerGrid.m_inventory = Player.m_localPlayer.GetInventory();
    }

    /// <summary>
    /// Select picks an item up, or drops the dragged item into the grid's slot at pos; Move sends the clicked item to
    /// the other grid's inventory.
    /// </summary>
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (mod == InventoryGrid.Modifier.Move && item != null)
        {
            InventoryGrid other = grid == m_playerGrid ? m_containerGrid : m_playerGrid;
            if (other.GetInventory().AddItem(item)) grid.GetInventory().RemoveItem(item);
        }
        else if (mod == InventoryGrid.Modifier.Select && m_dragItem == null && item != null)
        {
            m_dragItem = item;
            m_dragInventory = grid.GetInventory();
        }
        else if (mod == InventoryGrid.Modifier.Select && m_dragItem != null &&
                 grid.GetInventory().MoveItemToThis(m_dragInventory, m_dragItem, pos.x, pos.y))
        {
            m_dragItem = null;
            m_dragInventory = null;
        }
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static readonly List<string> m_messages = new();

    public static void ShowMessage(MessageType type, string text)
    {
        text = Localization.instance.Localize(text);
        m_messages.Add(text);
        Console.WriteLine($"[Message: {type}] {text}");
    }
}

public class Character : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.ShowMessage(type, msg);
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID = 1L;
    public bool m_teleporting;
    public readonly HashSet<string> m_knownMaterial = new();
    public readonly HashSet<string> m_knownRecipes = new();

    public void OnSpawned() => m_localPlayer = this;
    public bool IsTeleporting() => m_teleporting;
    public long GetPlayerID() => m_playerID;

    /// <summary>A recipe is known once every material in it is known.</summary>
    public void UpdateKnownRecipesList()
    {
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item != null &&
                recipe.m_resources.All(r => m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name)))
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }
}

public class TextInput
{
    private static TextInput s_instance;
    public static TextInput instance => s_instance ??= new TextInput();
    public TextReceiver m_queuedSign;
    public string m_topic;
    public int m_charLimit;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        Console.WriteLine($"[TextInput] {topic} ({charLimit} characters): {sign.GetText()}");
    }

    /// <summary>The player's answer, cut to the character limit, goes to the receiver.</summary>
    public void OnEnter(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(text.Length > m_charLimit ? text[..m_charLimit] : text);
    }
}

public class EnvMan
{
    public const float DayLength = 1800f;

    /// <summary>Day runs from a quarter to three quarters of each day on the world clock.</summary>
    public static bool IsDaylight()
    {
        double fraction = ZNet.instance.GetTimeSeconds() % DayLength / DayLength;
        return fraction >= 0.25 && fraction < 0.75;
    }
}

public class Cover
{
    /// <summary>Full cover, under a roof, when a piece stands above the point within two metres across.</summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minDistance = 0.5f)
    {
        // Only piece positions count here, giving cover of exactly 0 or 1; the game casts rays
        // from the point against solid objects instead, so its cover can be a fraction.
        underRoof = Piece.s_allPieces.Any(p =>
        {
            Vector3 d = p.transform.position - startPos;
            return d.y > minDistance && d.x * d.x + d.z * d.z < 4f;
        });
        coverPercentage = underRoof ? 1f : 0f;
    }
}

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new();
    public float m_radius = 10f;
    /// <summary>
    /// Access in this stub depends only on this ID against the local player's, and flash and
    /// wardCheck are ignored; the game's wards also let in the players on their permitted list and
    /// block only while switched on.
    /// </summary>
    public long m_ownerID;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>Denied inside a ward whose owner is not the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(a => (a.transform.position - point).magnitude <= a.m_radius + radius &&
                             a.m_ownerID != Player.m_localPlayer?.GetPlayerID());
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_objectDBPrefab;
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;

    /// <summary>Sets up the menu's object database from the prefab.</summary>
    public void Awake()
    {
        instance = this;
        new GameObject("_ObjectDB").AddComponent<ObjectDB>().CopyOtherDB(m_objectDBPrefab.GetComponent<ObjectDB>());
    }

    public void ShowConnectError()
    {
        m_connectionFailedPanel.SetActive(true);
        m_connectionFailedError.text = ZNet.GetConnectionStatus() switch
        {
            ZNet.ConnectionStatus.ErrorVersion => "Incompatible version",
            ZNet.ConnectionStatus.ErrorConnectFailed => "Failed to connect",
            ZNet.ConnectionStatus.ErrorDisconnected => "Disconnected",
            var other => other.ToString(),
        };
    }
}
