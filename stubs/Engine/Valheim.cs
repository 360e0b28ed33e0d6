// Stand-in for the game's own classes (its main assembly, global namespace) that TradeWind and
// the game stand-in use: networked objects and their ZDOs, the prefab scene, the world's terrain
// and water, containers and inventories, items, build pieces, the player, input and the HUD.
// Plain working logic only: no networking, no physics, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Something the player can press E on.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>Something that shows a name and a hint while the player looks at it.</summary>
public interface Hoverable
{
}

/// <summary>The id of a networked object: the creating session's user id and a counter.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID
    {
        get { return m_userID; }
    }

    public uint ID
    {
        get { return m_id; }
    }

    public bool IsNone()
    {
        return m_userID == 0L && m_id == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return m_userID == other.m_userID && m_id == other.m_id;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return m_userID.GetHashCode() ^ (int)m_id;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }
}

/// <summary>
/// A networked object's saved state: its named values. Each value type has its own table, as in
/// the game, so an int and a float under the same name do not clash.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;

    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    private readonly Dictionary<string, ZDOID> m_zdoids = new Dictionary<string, ZDOID>();

    internal ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    public void Set(string name, int value)
    {
        m_ints[name] = value;
    }

    public void Set(string name, float value)
    {
        m_floats[name] = value;
    }

    public void Set(string name, long value)
    {
        m_longs[name] = value;
    }

    public void Set(string name, string value)
    {
        m_strings[name] = value;
    }

    public void Set(string name, ZDOID value)
    {
        m_zdoids[name] = value;
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return m_ints.TryGetValue(name, out int value) ? value : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(name, out float value) ? value : defaultValue;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return m_longs.TryGetValue(name, out long value) ? value : defaultValue;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return m_strings.TryGetValue(name, out string value) ? value : defaultValue;
    }

    public ZDOID GetZDOID(string name)
    {
        return m_zdoids.TryGetValue(name, out ZDOID value) ? value : ZDOID.None;
    }

    // The game stand-in's `show` prints it, as the world the server keeps.
    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 position)
    {
        m_position = position;
    }

    public void SetOwner(long owner)
    {
        m_owner = owner;
    }

    public bool IsOwner()
    {
        return m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    }
}

/// <summary>
/// Holds every ZDO of the session. With one session and no peers, the session's random user id
/// owns all of them; ZDOs outlive their objects, as the game keeps unloaded objects' state.
/// </summary>
public class ZDOMan
{
    private static ZDOMan s_instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    /// <summary>Makes the session's ZDO manager with a fresh random user id and makes it the instance.</summary>
    internal ZDOMan()
    {
        // Ten digits at most, so an id stays short enough to type into a command.
        m_sessionID = System.Random.Shared.NextInt64(1L, int.MaxValue);
        s_instance = this;
    }

    public static ZDOMan instance
    {
        get { return s_instance; }
    }

    public static long GetSessionID()
    {
        return s_instance != null ? s_instance.m_sessionID : 0L;
    }

    public ZDO CreateNewZDO()
    {
        ZDOID id = new ZDOID(m_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, m_sessionID);
        m_objects[id] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }
}

/// <summary>
/// The networked part of an object: Awake gets it a new ZDO (except on placement ghosts) and
/// tells ZNetScene it exists, so the object can be found by its id.
/// </summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>While true, new objects get no ZDO: the game sets it while making a placement ghost.</summary>
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO();
        m_zdo.SetPosition(transform.position);
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(this);
        }
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }
}

/// <summary>The prefabs the world can spawn by name, and the live networked objects by id.</summary>
public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    public static ZNetScene instance
    {
        get { return s_instance; }
    }

    private void Awake()
    {
        s_instance = this;
        // Each world is a new session: the game's network layer starts a fresh ZDOMan with the
        // scene, so the ids of this world carry this session's user id.
        new ZDOMan();
        // Jotunn hooks this moment in the game to put its custom prefabs back into a new scene.
        Jotunn.Managers.PrefabManager.AddCustomPrefabsTo(this);
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        // A plain scan rather than a name table, so prefabs added to m_prefabs later are found too.
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null && prefab.name == name)
            {
                return prefab;
            }
        }
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        if (m_instances.TryGetValue(id, out ZNetView view) && view != null)
        {
            return view.gameObject;
        }
        return null;
    }

    internal void AddInstance(ZNetView view)
    {
        m_instances[view.GetZDO().m_uid] = view;
    }

    internal void RemoveInstance(ZNetView view)
    {
        ZDOID id = view.GetZDO().m_uid;
        if (m_instances.TryGetValue(id, out ZNetView known) && ReferenceEquals(known, view))
        {
            m_instances.Remove(id);
        }
    }
}

/// <summary>
/// The world's water and terrain: a sea floor 10 m below the water everywhere, except inside the
/// circles of raised land the game stand-in puts down, where the ground is 2 m above the water.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem s_instance;

    public float m_waterLevel = 30f;

    private readonly List<Vector3> m_raised = new List<Vector3>();

    public static ZoneSystem instance
    {
        get { return s_instance; }
    }

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public float GetGroundHeight(Vector3 p)
    {
        foreach (Vector3 circle in m_raised)
        {
            float dx = p.x - circle.x;
            float dz = p.z - circle.z;
            // The circle's radius rides in y.
            if (dx * dx + dz * dz <= circle.y * circle.y)
            {
                return m_waterLevel + 2f;
            }
        }
        return m_waterLevel - 10f;
    }

    /// <summary>Raises the ground to 2 m above the water within radius of (x, z).</summary>
    internal void RaiseLand(float x, float z, float radius)
    {
        m_raised.Add(new Vector3(x, radius, z));
    }
}

/// <summary>The item database: every item prefab, found by its name.</summary>
public class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;

    public List<GameObject> m_items = new List<GameObject>();

    public static ObjectDB instance
    {
        get { return s_instance; }
    }

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }
}

/// <summary>An item lying in the world; its ItemData is what goes into inventories.</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
    }

    /// <summary>What all items of one kind share; stacks are matched by m_name.</summary>
    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
    }
}

/// <summary>
/// Items in width x height slots, one stack a slot. Adding fills the stacks already there, then
/// empty slots, and refuses the whole amount (changing nothing) when it does not fit.
/// </summary>
public class Inventory
{
    private readonly int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int GetWidth()
    {
        return m_width;
    }

    public int GetHeight()
    {
        return m_height;
    }

    /// <summary>Grows (or shrinks) the grid; items are never dropped here.</summary>
    public void SetHeight(int height)
    {
        m_height = height;
    }

    public int GetEmptySlots()
    {
        return Math.Max(0, m_width * m_height - m_inventory.Count);
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || amount <= 0)
        {
            return false;
        }
        ItemDrop.SharedData shared = drop.m_itemData.m_shared;
        int maxStack = Math.Max(1, shared.m_maxStackSize);

        // Room first, so a refusal leaves the inventory as it was.
        long room = (long)GetEmptySlots() * maxStack;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == shared.m_name)
            {
                room += Math.Max(0, maxStack - item.m_stack);
            }
        }
        if (room < amount)
        {
            return false;
        }

        int left = amount;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (left == 0)
            {
                break;
            }
            if (item.m_shared.m_name == shared.m_name && item.m_stack < maxStack)
            {
                int add = Math.Min(left, maxStack - item.m_stack);
                item.m_stack += add;
                left -= add;
            }
        }
        while (left > 0)
        {
            int add = Math.Min(left, maxStack);
            // The shared data is the prefab's own object, as in the game, so names and stack
            // sizes stay the same for every stack of that item.
            m_inventory.Add(new ItemDrop.ItemData { m_stack = add, m_dropPrefab = prefab, m_shared = shared });
            left -= add;
        }
        return true;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name)
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    /// <summary>Takes up to amount of that item, from the last stacks first; emptied stacks go.</summary>
    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name)
            {
                continue;
            }
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.RemoveAt(i);
            }
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        return m_inventory.Remove(item);
    }
}

/// <summary>The sound/particle effects of an action; the stand-in plays none.</summary>
[Serializable]
public class EffectList
{
}

/// <summary>A crafting station a piece may require; the world stand-in builds none.</summary>
public class CraftingStation : MonoBehaviour
{
}

/// <summary>A chest: its inventory is made in Awake from m_width x m_height; E opens it.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting
    {
        Public = 2
    }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
    public GameObject m_destroyedLootPrefab;
    public float m_hoverOffset;

    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory(m_width, m_height);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // Holding E does not open it again every frame.
        if (hold || InventoryGui.instance == null || m_inventory == null)
        {
            return false;
        }
        InventoryGui.instance.Show(this);
        return true;
    }
}

/// <summary>A build piece: what the build menu lists, what it costs and where it may stand.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc = 0,
        Crafting = 1,
        BuildingWorkbench = 2,
        BuildingStonecutter = 3,
        Furniture = 4,
        Max = 5
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category = PieceCategory.Misc;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_usage;
    public bool m_waterPiece;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_clipGround;
    public bool m_noInWater;
    public bool m_canRotate = true;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
}

/// <summary>A build tool's list of pieces (the Hammer's is registered with Jotunn by the game).</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

/// <summary>A piece's structural wear settings; no wear is simulated.</summary>
public class WearNTear : MonoBehaviour
{
    public bool m_noSupportWear;
    public bool m_noRoofWear;
    public bool m_supports = true;
    public bool m_burnable = true;
}

/// <summary>A boat's drag settings; no sailing physics is simulated.</summary>
public class Ship : MonoBehaviour
{
    public float m_damping = 0.05f;
    public float m_dampingForward = 0.01f;
    public float m_dampingSideway = 0.15f;
}

/// <summary>Anything that walks: each fixed step moves it along its move direction at walking speed.</summary>
public class Character : MonoBehaviour
{
    public float m_walkSpeed = 2f;

    private Vector3 m_moveDir;
    private bool m_dead;

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void StopMovement()
    {
        m_moveDir = Vector3.zero;
    }

    public bool IsDead()
    {
        return m_dead;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        // Only the ground plane: there is no gravity or jumping to move it up or down.
        Vector3 dir = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (dir.sqrMagnitude < 0.0001f)
        {
            return;
        }
        if (dir.sqrMagnitude > 1f)
        {
            dir.Normalize();
        }
        transform.position += dir * (m_walkSpeed * fixedDeltaTime);
    }
}

/// <summary>A character that carries things.</summary>
public class Humanoid : Character
{
    private Inventory m_inventory;

    public Inventory GetInventory()
    {
        // Made on first use, so a character has its bag whichever of its parts wakes first.
        if (m_inventory == null)
        {
            m_inventory = new Inventory(8, 4);
        }
        return m_inventory;
    }
}

/// <summary>
/// The player: the recipes and pieces it knows, the build pieces available to it, and the
/// placement ghost of the piece it has selected.
/// </summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;

    [SerializeField]
    private LayerMask m_interactMask;

    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly List<Piece> m_availablePieces = new List<Piece>();
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    private void Update()
    {
        // The ghost follows the player every frame while a piece is selected.
        if (m_placementGhost != null)
        {
            UpdatePlacementGhost(false);
        }
    }

    private void OnDestroy()
    {
        if (m_placementGhost != null)
        {
            Object.Destroy(m_placementGhost);
        }
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public bool IsRecipeKnown(string name)
    {
        return m_knownRecipes.Contains(name);
    }

    private void AddKnownPiece(Piece piece)
    {
        if (piece != null && !string.IsNullOrEmpty(piece.m_name))
        {
            m_knownRecipes.Add(piece.m_name);
        }
    }

    /// <summary>The build tool's pieces that are enabled and known.</summary>
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        // The stand-in world has one build tool and the player always holds it: the newest one,
        // as an earlier world in the same process may have left its own behind.
        PieceTable[] tables = Resources.FindObjectsOfTypeAll<PieceTable>();
        PieceTable table = tables.Length > 0 ? tables[tables.Length - 1] : null;
        if (table == null)
        {
            return;
        }
        foreach (GameObject prefab in table.m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled && IsRecipeKnown(piece.m_name))
            {
                m_availablePieces.Add(piece);
            }
        }
    }

    /// <summary>Selects the piece to place; SetupPlacementGhost then makes its ghost.</summary>
    internal void SetSelectedPiece(Piece piece)
    {
        m_selectedPiece = piece;
    }

    public static bool IsPlacementGhost(GameObject obj)
    {
        return obj != null && m_localPlayer != null && m_localPlayer.m_placementGhost == obj;
    }

    /// <summary>Replaces the ghost with one of the selected piece: a copy with no ZDO and no colliders.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null)
        {
            Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        if (m_selectedPiece == null)
        {
            return;
        }
        GameObject prefab = m_selectedPiece.gameObject;
        // A ghost is not a world object: while the flag is set its ZNetView makes no ZDO.
        ZNetView.m_forceDisableInit = true;
        try
        {
            m_placementGhost = Object.Instantiate(prefab);
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.name = prefab.name;
        // The ghost must not block the player or the piece placed where it stands.
        foreach (Collider collider in m_placementGhost.GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = false;
        }
    }

    /// <summary>Moves the ghost to where the piece would go: 4 m ahead, on the ground or the water.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            return;
        }
        Vector3 forward = transform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.0001f)
        {
            forward = Vector3.forward;
        }
        Vector3 point = transform.position + forward.normalized * 4f;
        if (ZoneSystem.instance != null)
        {
            point.y = Mathf.Max(ZoneSystem.instance.GetGroundHeight(point), ZoneSystem.instance.m_waterLevel);
        }
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
        if (!m_placementGhost.activeSelf)
        {
            m_placementGhost.SetActive(true);
        }
    }
}

/// <summary>The map; the stand-in has no map view, so only its text-input state exists.</summary>
public class Minimap : MonoBehaviour
{
    private static Minimap s_instance;

    /// <summary>True while a map pin's name is being typed.</summary>
    internal bool m_textInput;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static bool InTextInput()
    {
        return s_instance != null && s_instance.m_textInput;
    }
}

/// <summary>On-screen messages: the stand-in prints each one to the console.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1
    }

    private static MessageHud s_instance;

    public static MessageHud instance
    {
        get { return s_instance; }
    }

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        Console.WriteLine("Message: " + text);
    }
}

/// <summary>
/// The game's named buttons, read from the keys held this frame through a fixed key map (the
/// game's default bindings), and the mouse movement the game stand-in sets.
/// </summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons =
        new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase)
        {
            { "Forward", KeyCode.W },
            { "Back", KeyCode.S },
            { "Left", KeyCode.A },
            { "Right", KeyCode.D },
            { "Jump", KeyCode.Space },
            { "Use", KeyCode.E },
            { "Run", KeyCode.LeftShift },
            { "AltPlace", KeyCode.LeftShift },
        };

    private static Vector2 s_mouseDelta;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name)
    {
        return s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name)
    {
        return s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name)
    {
        return s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyUp(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta()
    {
        return s_mouseDelta;
    }

    /// <summary>The mouse movement this frame (zero unless the game stand-in moves the mouse).</summary>
    internal static void SetMouseDelta(Vector2 delta)
    {
        s_mouseDelta = delta;
    }
}

/// <summary>
/// The inventory window's container part: which container is open, and closing it once the
/// player walks further than m_autoCloseDistance away.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    private static InventoryGui s_instance;

    public float m_autoCloseDistance = 4f;

    private Container m_currentContainer;

    public static InventoryGui instance
    {
        get { return s_instance; }
    }

    /// <summary>The open container, or null.</summary>
    internal Container CurrentContainer
    {
        get { return m_currentContainer; }
    }

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public bool IsContainerOpen()
    {
        return m_currentContainer != null;
    }

    /// <summary>Opens the window on that container.</summary>
    internal void Show(Container container)
    {
        m_currentContainer = container;
        Console.WriteLine("Opened container " + container.m_name);
    }

    /// <summary>Closes the open container, if any.</summary>
    internal void CloseContainer()
    {
        if (m_currentContainer != null)
        {
            Console.WriteLine("Closed container " + m_currentContainer.m_name);
        }
        m_currentContainer = null;
    }

    /// <summary>Run every frame while a container is open (the game stand-in calls it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player)
    {
        if (m_currentContainer == null)
        {
            // A destroyed container reads as null: the window just lets go of it.
            m_currentContainer = null;
            return;
        }
        if (player == null)
        {
            return;
        }
        float distance = Vector3.Distance(m_currentContainer.transform.position, player.transform.position);
        if (distance > m_autoCloseDistance)
        {
            CloseContainer();
        }
    }
}

/// <summary>
/// Turns the held movement buttons into the local player's move direction, unless input is held
/// off for a moment (SetTakeInputDelay, used by windows that take the keyboard).
/// </summary>
public class PlayerController : MonoBehaviour
{
    private static float s_takeInputDelay;

    private Player m_character;

    public static void SetTakeInputDelay(float delay)
    {
        s_takeInputDelay = delay;
    }

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void Update()
    {
        if (s_takeInputDelay > 0f)
        {
            s_takeInputDelay -= Time.deltaTime;
            return;
        }
        if (m_character == null || m_character != Player.m_localPlayer)
        {
            return;
        }
        Vector3 dir = Vector3.zero;
        if (ZInput.GetButton("Forward"))
        {
            dir += m_character.transform.forward;
        }
        if (ZInput.GetButton("Back"))
        {
            dir -= m_character.transform.forward;
        }
        if (ZInput.GetButton("Right"))
        {
            dir += m_character.transform.right;
        }
        if (ZInput.GetButton("Left"))
        {
            dir -= m_character.transform.right;
        }
        dir.y = 0f;
        m_character.SetMoveDir(dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero);
    }
}
