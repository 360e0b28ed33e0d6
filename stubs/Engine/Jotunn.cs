// Stand-in for Jotunn, the modding library TradeWind builds its pieces with: its plugin (Main),
// its logger, PrefabManager (cloned prefabs the world can spawn by name) and PieceManager (piece
// tables, build-menu categories and custom pieces), with the two events the host fires. The game
// stand-in fires them in the host's order through FireVanillaPrefabsAvailable and
// FirePiecesRegistered.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    /// <summary>Jotunn's plugin, loaded by BepInEx so mods that depend on it can load.</summary>
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";
    }

    /// <summary>Jotunn's log, printed to the console under the source "Jotunn".</summary>
    public static class Logger
    {
        private static readonly ManualLogSource s_source = new ManualLogSource("Jotunn");

        public static void LogInfo(object data)
        {
            s_source.LogInfo(data);
        }

        public static void LogWarning(object data)
        {
            s_source.LogWarning(data);
        }

        public static void LogError(object data)
        {
            s_source.LogError(data);
        }

        /// <summary>Runs each handler of an event on its own, so one that throws does not stop the rest.</summary>
        internal static void InvokeEach(Action handlers, string eventName)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    LogError("Exception in a " + eventName + " handler: " + ex);
                }
            }
        }
    }
}

namespace Jotunn.Managers
{
    /// <summary>
    /// Custom prefabs: cloned from vanilla ones outside the world, then registered so the world
    /// can spawn them by name. They are kept for the session and given to every new ZNetScene.
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager s_instance;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();

        public static PrefabManager Instance
        {
            get
            {
                if (s_instance == null)
                {
                    s_instance = new PrefabManager();
                }
                return s_instance;
            }
        }

        /// <summary>Fired once the game's own prefabs (ZNetScene) exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>
        /// A copy of source named name, outside the world: a prefab asset whose scripts do not run
        /// (scene.IsValid() is false) until the world spawns a copy of it.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject source)
        {
            if (string.IsNullOrEmpty(name) || source == null)
            {
                Logger.LogWarning("Could not clone '" + (source != null ? source.name : "null") + "' as '" + name + "'.");
                return null;
            }
            // The source is switched off while it is copied, so the copy is made inactive and none
            // of its scripts wake up before it is marked as an asset.
            bool active = source.activeSelf;
            source.SetActive(false);
            GameObject clone;
            try
            {
                clone = Object.Instantiate(source);
            }
            finally
            {
                source.SetActive(active);
            }
            clone.name = name;
            GameObject.MarkAsset(clone);
            clone.SetActive(active);
            return clone;
        }

        /// <summary>Registers the prefab under its name, so the world can spawn it.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                Logger.LogWarning("Tried to add a null prefab.");
                return;
            }
            if (m_prefabs.TryGetValue(prefab.name, out GameObject known) && known != null)
            {
                if (known != prefab)
                {
                    Logger.LogWarning("A prefab named '" + prefab.name + "' is already added.");
                }
                return;
            }
            m_prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(prefab))
            {
                ZNetScene.instance.m_prefabs.Add(prefab);
            }
        }

        /// <summary>A custom prefab of that name, else the game's own.</summary>
        public GameObject GetPrefab(string name)
        {
            if (name != null && m_prefabs.TryGetValue(name, out GameObject prefab) && prefab != null)
            {
                return prefab;
            }
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }

        /// <summary>Fires OnVanillaPrefabsAvailable (the game stand-in calls it once ZNetScene is filled).</summary>
        internal static void FireVanillaPrefabsAvailable()
        {
            Logger.InvokeEach(OnVanillaPrefabsAvailable, "OnVanillaPrefabsAvailable");
        }

        /// <summary>Puts the session's custom prefabs into a new scene (called from ZNetScene.Awake).</summary>
        internal static void AddCustomPrefabsTo(ZNetScene scene)
        {
            if (s_instance == null)
            {
                return;
            }
            foreach (GameObject prefab in s_instance.m_prefabs.Values)
            {
                if (prefab != null && !scene.m_prefabs.Contains(prefab))
                {
                    scene.m_prefabs.Add(prefab);
                }
            }
        }
    }

    /// <summary>
    /// Piece tables by name, custom pieces, and the build-menu categories: vanilla ones plus a new
    /// category value for each new name, the same value every time that name is asked for.
    /// </summary>
    public class PieceManager
    {
        private static PieceManager s_instance;

        private readonly Dictionary<string, PieceTable> m_tables = new Dictionary<string, PieceTable>(StringComparer.OrdinalIgnoreCase);
        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();
        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

        private PieceManager()
        {
            foreach (Piece.PieceCategory category in Enum.GetValues(typeof(Piece.PieceCategory)))
            {
                if (category != Piece.PieceCategory.Max)
                {
                    m_categories[category.ToString()] = category;
                }
            }
        }

        public static PieceManager Instance
        {
            get
            {
                if (s_instance == null)
                {
                    s_instance = new PieceManager();
                }
                return s_instance;
            }
        }

        /// <summary>Fired once the item database exists, the moment pieces are put in their tables.</summary>
        public static event Action OnPiecesRegistered;

        /// <summary>Registers a piece table prefab (such as "_HammerPieceTable", also found as "Hammer").</summary>
        public void AddPieceTable(GameObject prefab)
        {
            PieceTable table = prefab != null ? prefab.GetComponent<PieceTable>() : null;
            if (table == null)
            {
                Logger.LogWarning("'" + (prefab != null ? prefab.name : "null") + "' has no PieceTable.");
                return;
            }
            m_tables[prefab.name] = table;
        }

        /// <summary>The table by its name or short name: "Hammer" finds "_HammerPieceTable".</summary>
        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (m_tables.TryGetValue(name, out PieceTable table) && table != null)
            {
                return table;
            }
            if (m_tables.TryGetValue("_" + name + "PieceTable", out table) && table != null)
            {
                return table;
            }
            return null;
        }

        /// <summary>Adds a custom piece: its prefab is registered and put in its table and category.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || customPiece.PiecePrefab == null || customPiece.Piece == null)
            {
                Logger.LogWarning("A custom piece needs a prefab with a Piece.");
                return false;
            }
            if (m_pieces.Any(p => p.PiecePrefab != null && p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.LogWarning("A piece named '" + customPiece.PiecePrefab.name + "' is already added.");
                return false;
            }
            m_pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            if (!string.IsNullOrEmpty(customPiece.PieceTable) && GetPieceTable(customPiece.PieceTable) != null)
            {
                RegisterPieceInPieceTable(customPiece.PiecePrefab, customPiece.PieceTable, customPiece.Category);
            }
            return true;
        }

        /// <summary>Puts the prefab in the table (once) and, given a category, in that category.</summary>
        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category = null)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                throw new ArgumentException("'" + (prefab != null ? prefab.name : "null") + "' has no Piece.");
            }
            PieceTable table = GetPieceTable(pieceTable);
            if (table == null)
            {
                throw new ArgumentException("Could not find piece table '" + pieceTable + "'.");
            }
            if (!string.IsNullOrEmpty(category))
            {
                piece.m_category = AddPieceCategory(category);
            }
            if (!table.m_pieces.Contains(prefab))
            {
                table.m_pieces.Add(prefab);
            }
        }

        /// <summary>The category of that name; a new name gets the next free value.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (m_categories.TryGetValue(name, out Piece.PieceCategory known))
            {
                return known;
            }
            Piece.PieceCategory next = (Piece.PieceCategory)Math.Max((int)Piece.PieceCategory.Max,
                m_categories.Values.Max(c => (int)c) + 1);
            m_categories[name] = next;
            return next;
        }

        /// <summary>Rebuilds the build menu's tabs; the stand-in has no build menu to rebuild.</summary>
        private void RefreshCategories()
        {
        }

        /// <summary>Fires OnPiecesRegistered (the game stand-in calls it once ObjectDB is filled), then refreshes the tabs.</summary>
        internal static void FirePiecesRegistered()
        {
            Logger.InvokeEach(OnPiecesRegistered, "OnPiecesRegistered");
            Instance.RefreshCategories();
        }
    }
}

namespace Jotunn.Configs
{
    /// <summary>How a custom piece is listed: its name, text, table and category.</summary>
    public class PieceConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string PieceTable { get; set; }

        public string Category { get; set; }

        public bool Enabled { get; set; } = true;

        /// <summary>Writes the set values onto the prefab's Piece.</summary>
        internal void Apply(Piece piece)
        {
            if (!string.IsNullOrEmpty(Name))
            {
                piece.m_name = Name;
            }
            if (!string.IsNullOrEmpty(Description))
            {
                piece.m_description = Description;
            }
            piece.m_enabled = Enabled;
        }
    }
}

namespace Jotunn.Entities
{
    /// <summary>A mod's piece: its prefab and Piece, and the table and category it goes in.</summary>
    public class CustomPiece
    {
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = prefab;
            Piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (pieceConfig != null)
            {
                PieceTable = pieceConfig.PieceTable;
                Category = pieceConfig.Category;
                if (Piece != null)
                {
                    pieceConfig.Apply(Piece);
                }
            }
        }

        public GameObject PiecePrefab { get; }

        public Piece Piece { get; }

        public string PieceTable { get; set; }

        public string Category { get; set; }
    }
}
