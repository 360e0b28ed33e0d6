/*
 * Registers the Trade Wind mod with BepInEx. In Awake it binds the settings, initialises the store
 * and registry, adds a main-thread queue and starts the web GUI. Once vanilla prefabs exist it
 * builds three custom prefabs: a dock cloned from a floor piece, a depot cloned from the wooden
 * chest, and a ship cloned from the Karve. Update retries that registration every two seconds and
 * the Hammer listing every second until each succeeds, then unlocks the dock and ship for the
 * local player and keeps their icons set. Each frame it also handles the shipment board's keys and
 * ticks the trade simulation, and static helpers let other threads run work on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TradeWind
{
    /// <summary>
    /// Both dependencies are hard. BepInEx loads this plugin only after Jotunn and the plugin with
    /// the listed GUID, and skips it when either is absent.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("com.dfghub.dfghub", BepInDependency.DependencyFlags.HardDependency)]
    public class TradeWindPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.tradewind.tradewind";
        public const string PluginName = "Trade Wind";
        public const string PluginVersion = "0.4.0";

        /// <summary>
        /// These prefab names are the keys used for cloning, for later lookups through
        /// PrefabManager.GetPrefab, and for the m_listed set. Changing one alters every lookup at
        /// once.
        /// </summary>
        public const string DockPrefabName = "TradeWindDock";
        public const string DepotPrefabName = "TradeWindDepot";
        public const string ShipPrefabName = "TradeWindShip";

        /// <summary>
        /// Vanilla prefab names that are looked up through FindPrefab. A missing one only logs a
        /// warning, and RetryRegistration tries the lookup again later.
        /// </summary>
        private const string ChestPrefabName = "piece_chest_wood";
        private const string KarvePrefabName = "Karve";

        // --- config ---
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Bound in Awake before anything else runs. They are internal static so other classes in
        /// the assembly read the live values through .Value rather than copies.
        /// </summary>
        internal static ConfigEntry<bool> AddBuildPieces;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> ShowMessages;
        internal static ConfigEntry<float> TickInterval;

        internal static ConfigEntry<bool> EnableWebGui;
        internal static ConfigEntry<int> WebPort;

        internal static ConfigEntry<float> TravelSpeed;
        internal static ConfigEntry<float> ArriveRadius;
        internal static ConfigEntry<float> Acceleration;
        internal static ConfigEntry<float> TurnRate;
        internal static ConfigEntry<float> SailOutDistance;
        internal static ConfigEntry<float> SailInDistance;
        internal static ConfigEntry<float> MaterializeRange;
        internal static ConfigEntry<float> DockBerthOffset;
        internal static ConfigEntry<float> ShipDraft;
        internal static ConfigEntry<float> ShipModelYaw;
        internal static ConfigEntry<float> MinWaterDepth;
        internal static ConfigEntry<float> WaterSampleStep;

        internal static ConfigEntry<int> BaseCoins;
        internal static ConfigEntry<int> CoinsPer100m;
        internal static ConfigEntry<int> CoinsPerStack;

        internal static ConfigEntry<float> BoatScale;
        internal static ConfigEntry<float> ShipRange;

        internal static ConfigEntry<KeyboardShortcut> MenuKey;

        // --- prefabs we clone ---
        private static GameObject m_chestPrefab;
        /// <summary>
        /// Sources found in OnVanillaPrefabsAvailable. The chest is cloned into the depot and also
        /// lends its container settings to the dock in ConfigureContainer. The floor is cloned into
        /// the dock, and the Karve into the ship.
        /// </summary>
        private static GameObject m_karvePrefab;
        private static GameObject m_floorPrefab;

        /// <summary>
        /// Each flag is set only after its prefab has been added. Repeat calls from
        /// RetryRegistration therefore never clone the same name twice, and the retry stops once
        /// all three are true.
        /// </summary>
        private static bool m_dockDone;
        private static bool m_depotDone;
        private static bool m_shipDone;

        /// <summary>
        /// Added as a component in Awake. While it is null, RunOnMain and RunOnMainSync run their
        /// work inline on the calling thread.
        /// </summary>
        private static MainThreadQueue m_queue;

        /// <summary>
        /// Names already passed to PieceManager.AddPiece. ListPiece may run many times while it
        /// retries, and this set keeps each custom piece from being added more than once.
        /// </summary>
        private static readonly HashSet<string> m_listed = new HashSet<string>();

        private void Awake()
        {
            // Every value is read through .Value at the moment of use. A change made in the config
            // file takes effect on the next check, except where a description says a restart is
            // needed.
            Enabled = Config.Bind("General", "Enabled", true, "Master toggle. When false Trade Wind does nothing.");
            AddBuildPieces = Config.Bind("General", "AddBuildPieces", true,
                "Add the Trade Wind pieces to the Hammer build menu. Requires a game restart.");
            DebugLogging = Config.Bind("General", "DebugLogging", true, "Log trade activity to the BepInEx log.");
            ShowMessages = Config.Bind("General", "ShowMessages", true,
                "Show a message when a ship departs, arrives, or completes a round trip.");
            TickInterval = Config.Bind("General", "TickInterval", 0.5f,
                "How often (seconds) the trade simulation ticks.");

            // With the defaults, a 500 m route at 5 m/s gives an ETA of 500 / 5 = 100 seconds.
            TravelSpeed = Config.Bind("Trade", "TravelSpeed", 5f, "Trade ship speed in m/s. ETA = distance / speed.");
            ArriveRadius = Config.Bind("Trade", "ArriveRadius", 8f, "Distance (meters) from the berth that counts as arrived.");
            Acceleration = Config.Bind("Trade", "Acceleration", 4f, "Sail acceleration, m/s^2.");
            TurnRate = Config.Bind("Trade", "TurnRate", 60f, "Sail turn rate, degrees per second.");
            SailOutDistance = Config.Bind("Trade", "SailOutDistance", 60f,
                "How far (meters) the ship sails out of a harbor before going 'in transit'.");
            SailInDistance = Config.Bind("Trade", "SailInDistance", 80f,
                "How far (meters) out at sea the ship materializes before sailing in.");
            MaterializeRange = Config.Bind("Trade", "MaterializeRange", 160f,
                "A player must be this close (meters) to the destination harbor for the ship to materialize.");
            DockBerthOffset = Config.Bind("Trade", "DockBerthOffset", 5f,
                "How far (meters) past the dock's edge a ship stops, on whichever side has deep water.");
            ShipDraft = Config.Bind("Trade", "ShipDraft", 0.4f,
                "How far (meters) a trade ship's hull sits below the water surface.");
            ShipModelYaw = Config.Bind("Trade", "ShipModelYaw", -90f,
                "Turn (degrees) applied to thetradeship.glb so its bow faces forward. Use 90 if ships sail backwards. Needs a restart.");
            MinWaterDepth = Config.Bind("Trade", "MinWaterDepth", 1.5f,
                "Minimum water depth (meters) required along the route, used by the water-connectivity check.");
            WaterSampleStep = Config.Bind("Trade", "WaterSampleStep", 20f,
                "Spacing (meters) between samples in the water-connectivity check.");

            // With the defaults, a 400 m water path and a dock chest holding 3 stacks cost 5 + 4×1
            // + 3×1 = 12 coins.
            BaseCoins = Config.Bind("Trade", "BaseCoins", 5, "Coins charged to send a chest, before distance and stack fees.");
            CoinsPer100m = Config.Bind("Trade", "CoinsPer100m", 1, "Extra coins per 100 meters of the water path.");
            CoinsPerStack = Config.Bind("Trade", "CoinsPerStack", 1, "Extra coins per stack in the dock chest.");
            BoatScale = Config.Bind("Trade", "BoatScale", 0.4f,
                "Scale of the show skiff. It has no collision and clips through the world.");
            ShipRange = Config.Bind("Trade", "ShipRange", 40f,
                "A built Trade Ship must be within this many meters of a dock to carry a shipment from it.");

            MenuKey = Config.Bind("Controls", "MenuKey",
                new KeyboardShortcut(KeyCode.T, KeyCode.LeftAlt),
                "Opens the shipment board. Unused while ELVOTIAHub's board is on; that board takes Alt+T.");

            EnableWebGui = Config.Bind("General", "EnableWebGui", true, "Serve the Trade Wind setup web GUI on localhost.");
            WebPort = Config.Bind("General", "WebPort", 8780, "TCP port for the Trade Wind web GUI.");

            Logger.LogInfo($"{PluginName} {PluginVersion} loading...");
            // The input patches are applied before any UI or queue exists, so they are in place
            // before the first Update.
            TradeWindInputPatches.Apply();

            TradeWindStore.Init();
            TradeWindRegistry.Init();
            // The queue lives on the plugin's own GameObject, so it exists for as long as the
            // plugin does.
            m_queue = gameObject.AddComponent<MainThreadQueue>();

            // Registers TradeWindGui.DrawHosted under the key "tradewind". Update later asks
            // HallClient.IsHosting with that same key, so the two strings must match.
            MyMods.HallClient.Bind(
                "tradewind", "TradeWind", 20, TradeWindGui.DrawHosted);
            TradeWindWeb.Start();
            // Both handlers are removed in OnDestroy. Without that, a destroyed plugin would still
            // receive Jotunn callbacks.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
            PieceManager.OnPiecesRegistered += OnPiecesRegistered;

            // If the menu is reloaded in play, the vanilla prefabs already exist.
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null && ZNetScene.instance.m_prefabs.Count > 0)
            {
                // Calling the handler directly is harmless if the event fires later as well,
                // because the done flags make each registration run only once.
                OnVanillaPrefabsAvailable();
            }
        }

        /// <summary>
        /// Stops the web GUI and detaches the Jotunn event handlers that Awake attached.
        /// </summary>
        private void OnDestroy()
        {
            TradeWindWeb.Stop();
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            PieceManager.OnPiecesRegistered -= OnPiecesRegistered;
        }

        /// <summary>
        /// Entry point for building the prefabs, used by the Jotunn event, by Awake and every two
        /// seconds by RetryRegistration. It refreshes all three source prefabs on each call. The
        /// dock and depot both need the chest, and the dock also needs a floor piece, so a missing
        /// chest blocks both of them.
        /// </summary>
        private void OnVanillaPrefabsAvailable()
        {
            if (!Enabled.Value || !AddBuildPieces.Value)
            {
                return;
            }
            // When a lookup fails these fields are set back to null, so a later retry starts from
            // a fresh search.
            m_chestPrefab = FindPrefab(ChestPrefabName);
            m_karvePrefab = FindPrefab(KarvePrefabName);
            m_floorPrefab = FindFloorPrefab();

            if (m_chestPrefab != null)
            {
                RegisterDock();
                RegisterDepot();
            }
            else
            {
                Logger.LogWarning("Trade Wind: could not find '" + ChestPrefabName + "' to clone.");
            }

            if (m_karvePrefab != null)
            {
                RegisterShip();
            }
            else
            {
                Logger.LogWarning("Trade Wind: could not find '" + KarvePrefabName + "' to clone.");
            }
        }

        /// <summary>
        /// Clones the floor piece into the dock prefab. It tries a loaded GLB model first and falls
        /// back to the wooden deck appearance, then adds a container, deck settings and the
        /// TradeWindDock component before handing the prefab to PrefabManager.
        /// </summary>
        private void RegisterDock()
        {
            if (m_dockDone)
            {
                return;
            }
            // Dock = a floor/deck piece cloned, with loadable storage added.
            GameObject source = m_floorPrefab;
            // Without a floor source nothing is cloned and m_dockDone stays false, so
            // RetryRegistration keeps trying every two seconds.
            if (source == null)
            {
                Logger.LogWarning("Trade Wind: no floor piece found to build the dock from.");
                return;
            }

            GameObject dock = PrefabManager.Instance.CreateClonedPrefab(DockPrefabName, source);
            if (dock == null)
            {
                return;
            }

            string glbPath = TradeWindAppearance.FindModelPath(TradeWindAppearance.ModelFileName);
            GameObject model = null;
            if (!string.IsNullOrEmpty(glbPath))
            {
                Logger.LogInfo("Trade Wind: loading dock model " + glbPath);
                // FindPieceMaterial(source) supplies the fallback material for the loaded model.
                // It may be null when no creature or lit material is found.
                model = TradeWindGlb.Load(glbPath, FindPieceMaterial(source));
            }

            // ApplyModel can reject a model that loaded. In that case the model is destroyed at
            // once so no stray object is left behind, and the dock keeps the deck look from
            // ApplyDock.
            if (model != null && TradeWindAppearance.ApplyModel(dock, model))
            {
                Logger.LogInfo("Trade Wind: dock uses tradedock.glb.");
            }
            else
            {
                if (model != null)
                {
                    UnityEngine.Object.DestroyImmediate(model);
                }
                Logger.LogWarning("Trade Wind: tradedock.glb was not applied. Using the wooden deck.");
                TradeWindAppearance.ApplyDock(dock);
            }

            // The dock holds 8 × 6 = 48 slots of outgoing goods. The container is configured
            // before TradeWindDock is added, so it is already in place when that component is
            // attached.
            ConfigureContainer(dock, "Trade Dock - Outgoing", 8, 6);
            ConfigureDockPiece(dock);

            dock.AddComponent<TradeWindDock>();
            // AddPrefab comes last, after every component and setting is in place. m_dockDone is
            // set only once the prefab has been added.
            PrefabManager.Instance.AddPrefab(dock);
            m_dockDone = true;
            Logger.LogInfo("Trade Wind: registered '" + DockPrefabName + "' (deck) cloned from '" + source.name + "'.");
        }

        /// <summary>
        /// Gives the prefab a container, adding one if the clone has none, and sets its name, its
        /// size and public access. When the chest is available, its background, privacy, open and
        /// close effects, loot prefab and hover offset are copied. That chest privacy overrides the
        /// Public value set just before.
        /// </summary>
        private void ConfigureContainer(GameObject prefab, string name, int width, int height)
        {
            Container container = prefab.GetComponent<Container>();
            if (container == null)
            {
                container = prefab.AddComponent<Container>();
            }

            // Copy the chest's own container settings rather than the floor's.
            Container chest = m_chestPrefab != null ? m_chestPrefab.GetComponent<Container>() : null;
            container.m_name = name;
            container.m_width = width;
            container.m_height = height;
            // Guard stones are not checked, and an empty container is not destroyed, so an empty
            // dock or depot stays in place.
            container.m_checkGuardStone = false;
            container.m_autoDestroyEmpty = false;
            container.m_privacy = Container.PrivacySetting.Public;
            if (chest != null)
            {
                container.m_bkg = chest.m_bkg;
                container.m_privacy = chest.m_privacy;
                container.m_openEffects = chest.m_openEffects;
                container.m_closeEffects = chest.m_closeEffects;
                container.m_destroyedLootPrefab = chest.m_destroyedLootPrefab;
                container.m_hoverOffset = chest.m_hoverOffset;
            }
        }

        /// <summary>
        /// Clears every placement restriction inherited from the floor piece and lets the piece be
        /// rotated and removed. It also stops the deck taking wear from missing support or roof and
        /// from fire. When the piece is listed, ApplyRealCost later overwrites m_groundPiece and
        /// the other flags.
        /// </summary>
        private static void ConfigureDockPiece(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_waterPiece = false;
                piece.m_groundPiece = false;
                piece.m_groundOnly = false;
                piece.m_clipGround = false;
                piece.m_noInWater = false;
                piece.m_canRotate = true;
                piece.m_canBeRemoved = true;
            }
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_noSupportWear = true;
                wear.m_noRoofWear = true;
                wear.m_supports = false;
                wear.m_burnable = false;
            }
        }

        /// <summary>
        /// Clones the chest into a 10 × 5 = 50 slot depot, scaled up by 1.4 on every axis, with a
        /// name sign and the TradeWindDepot component. TryListPieces lists only the dock and the
        /// ship, so the depot is registered as a prefab but is not put on the Hammer.
        /// </summary>
        private void RegisterDepot()
        {
            if (m_depotDone)
            {
                return;
            }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(DepotPrefabName, m_chestPrefab);
            if (clone == null)
            {
                return;
            }

            Container container = clone.GetComponent<Container>();
            if (container != null)
            {
                container.m_name = "Trade Depot - Load";
                container.m_width = 10;
                container.m_height = 5;
                container.m_checkGuardStone = false;
                container.m_autoDestroyEmpty = false;
            }

            // The sign's local offset is in the clone's own space, so it scales with the clone.
            clone.transform.localScale = new Vector3(1.4f, 1.4f, 1.4f);
            TradeWindAppearance.AddNameSign(clone, new Vector3(0f, 0.5f, 0.35f));
            clone.AddComponent<TradeWindDepot>();
            PrefabManager.Instance.AddPrefab(clone);
            m_depotDone = true;
            Logger.LogInfo("Trade Wind: registered '" + DepotPrefabName + "'.");
        }

        /// <summary>
        /// Clones the Karve into the trade ship and tries the GLB ship model. Unlike the dock it
        /// has no separate fallback look: when the model is not applied, the clone keeps the Karve
        /// mesh.
        /// </summary>
        private void RegisterShip()
        {
            if (m_shipDone)
            {
                return;
            }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(ShipPrefabName, m_karvePrefab);
            if (clone == null)
            {
                return;
            }

            string glbPath = TradeWindAppearance.FindModelPath(TradeWindAppearance.ShipModelFileName);
            GameObject model = null;
            if (!string.IsNullOrEmpty(glbPath))
            {
                Logger.LogInfo("Trade Wind: loading ship model " + glbPath);
                model = TradeWindGlb.Load(glbPath, FindPieceMaterial(m_karvePrefab));
            }

            if (model != null && TradeWindAppearance.ApplyShipModel(clone, model))
            {
                Logger.LogInfo("Trade Wind: ship uses thetradeship.glb.");
            }
            else
            {
                if (model != null)
                {
                    // The unused model is destroyed so only the clone remains.
                    UnityEngine.Object.DestroyImmediate(model);
                }
                Logger.LogWarning("Trade Wind: thetradeship.glb was not applied. Using the Karve mesh.");
            }

            clone.AddComponent<TradeWindShip>();
            PrefabManager.Instance.AddPrefab(clone);
            m_shipDone = true;
            Logger.LogInfo("Trade Wind: registered '" + ShipPrefabName + "'.");
        }

        /// <summary>
        /// The Jotunn event is only one trigger. Update also calls TryListPieces every second until
        /// both pieces are listed.
        /// </summary>
        private void OnPiecesRegistered()
        {
            if (!Enabled.Value || !AddBuildPieces.Value)
            {
                return;
            }
            TryListPieces();
        }

        /// <summary>
        /// Lists the dock and the ship on the Hammer. m_hammerListed becomes true only when both
        /// succeed. Until then Update calls this again every second, and ListPiece tolerates being
        /// repeated.
        /// </summary>
        private void TryListPieces()
        {
            if (m_hammerListed || PrefabManager.Instance == null || PieceManager.Instance == null)
            {
                return;
            }
            // A null Hammer table means Jotunn has not built it yet, so the listing waits for a
            // later call.
            if (PieceManager.Instance.GetPieceTable("Hammer") == null)
            {
                return;
            }

            // The costs are 30 Wood and 10 Iron for the dock, and 30 Wood, 10 FineWood and 10 Iron
            // for the ship. Both pass water = false, so ApplyRealCost marks them as ground pieces.
            bool dock = ListPiece(DockPrefabName, "Trade Dock", "A harbor. Press E to name it and send goods to another dock on the water.", 30, 0, 10, false);
            bool ship = ListPiece(ShipPrefabName, "Trade Ship", "Carries a dock's shipments. A dock needs a free Trade Ship nearby to send goods.", 30, 10, 10, false);
            m_hammerListed = dock && ship;
        }

        /// <summary>
        /// Returns false when the prefab is not registered yet or when any step throws. A false
        /// result leaves m_hammerListed unset so the listing is retried. AddPiece runs only the
        /// first time for each name, but the table registration, cost and icon are applied again on
        /// every call.
        /// </summary>
        private bool ListPiece(string prefabName, string displayName, string description, int wood, int fineWood, int iron, bool water)
        {
            try
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
                if (prefab == null)
                {
                    return false;
                }

                if (!m_listed.Contains(prefabName))
                {
                    PieceConfig config = new PieceConfig
                    {
                        Name = displayName,
                        Description = description,
                        PieceTable = "Hammer",
                        Category = "ELVOTIA",
                        Enabled = true
                    };
                    PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
                }
                PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", "ELVOTIA");

                string costReport = ApplyRealCost(prefab, displayName, description, wood, fineWood, iron, water);

                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    // The boolean picks the dock icon for the dock prefab and the other icon for
                    // everything else. StampIcons repeats this choice every frame.
                    piece.m_icon = TradeWindAppearance.PieceIcon(prefabName == DockPrefabName);
                }
                // The name is added only after every step has succeeded, so a call that throws
                // leaves AddPiece free to run again.
                m_listed.Add(prefabName);
                Logger.LogInfo("Trade Wind: '" + displayName + "' is in the Hammer ELVOTIA tab. Cost: " + costReport + ".");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Trade Wind: failed to list '" + displayName + "': " + ex.Message);
                return false;
            }
        }

        // Replaces the clone's inherited requirement with the build cost.
        private static string ApplyRealCost(GameObject prefab, string displayName, string description, int wood, int fineWood, int iron, bool water)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return "no piece";
            }

            piece.m_name = displayName;
            piece.m_description = description;
            piece.m_category = PieceManager.Instance.AddPieceCategory("ELVOTIA");
            piece.m_enabled = true;
            // Without this it can only be built at a workbench, so it was never
            // there with just a hammer.
            piece.m_craftingStation = null;
            piece.m_usage = 0;
            piece.m_waterPiece = water;
            // The ground flag is always the opposite of the water flag. Both listed pieces pass
            // false, so both are placed as ground pieces.
            piece.m_groundPiece = !water;
            piece.m_groundOnly = false;
            piece.m_clipGround = false;
            piece.m_noInWater = false;
            piece.m_canRotate = true;
            piece.m_canBeRemoved = true;

            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            string summary = "";
            // Each call passes back the summary it received, extended by one part. For wood 30,
            // fineWood 0 and iron 10 this gives "30 Wood", which stays unchanged for the 0
            // FineWood, and then becomes "30 Wood, 10 Iron".
            summary = AddRealRequirement(reqs, summary, "Wood", wood);
            summary = AddRealRequirement(reqs, summary, "FineWood", fineWood);
            summary = AddRealRequirement(reqs, summary, "Iron", iron);
            piece.m_resources = reqs.ToArray();
            return summary.Length == 0 ? "none" : summary;
        }

        // An item only goes in the cost if it is a real one.
        private static string AddRealRequirement(List<Piece.Requirement> reqs, string summary, string itemName, int amount)
        {
            if (amount <= 0)
            {
                return summary;
            }
            ItemDrop item = ResolveRealItem(itemName);
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                Jotunn.Logger.LogWarning("Trade Wind: '" + itemName + "' was not a real item, so it was left off the build cost.");
                return summary;
            }
            // m_recover = true means deconstructing the piece gives the materials back.
            reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = true });
            return summary + (summary.Length == 0 ? "" : ", ") + amount + " " + itemName;
        }

        // Finds a real ItemDrop for a resource.
        private static readonly Dictionary<string, ItemDrop> m_realItems = new Dictionary<string, ItemDrop>();

        /// <summary>
        /// Looks up an ItemDrop by prefab name in three places. It checks the cache first, then any
        /// loaded Piece whose requirement names that item, then ObjectDB. A found item is cached,
        /// and a cached entry is checked again before use, so a destroyed or incomplete ItemDrop
        /// falls through to a fresh search. When nothing matches it returns null and caches
        /// nothing.
        /// </summary>
        private static ItemDrop ResolveRealItem(string prefabName)
        {
            ItemDrop cached;
            if (m_realItems.TryGetValue(prefabName, out cached) && cached != null
                && cached.m_itemData != null && cached.m_itemData.m_shared != null)
            {
                return cached;
            }

            // Any piece that already uses the item.
            Piece[] pieces = Resources.FindObjectsOfTypeAll<Piece>();
            for (int i = 0; i < pieces.Length; i++)
            {
                Piece piece = pieces[i];
                if (piece == null || piece.m_resources == null)
                {
                    continue;
                }
                for (int j = 0; j < piece.m_resources.Length; j++)
                {
                    Piece.Requirement req = piece.m_resources[j];
                    if (req == null || req.m_resItem == null || req.m_resItem.name != prefabName
                        || req.m_resItem.m_itemData == null || req.m_resItem.m_itemData.m_shared == null)
                    {
                        continue;
                    }
                    m_realItems[prefabName] = req.m_resItem;
                    return req.m_resItem;
                }
            }

            // Then the ObjectDB.
            if (ObjectDB.instance != null)
            {
                GameObject fromDb = ObjectDB.instance.GetItemPrefab(prefabName);
                ItemDrop drop = fromDb != null ? fromDb.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                {
                    m_realItems[prefabName] = drop;
                    return drop;
                }
            }
            return null;
        }

        /// <summary>
        /// Set only by TryListPieces. It gates both the per-second listing retry and the per-frame
        /// unlock and icon work in Update.
        /// </summary>
        private static bool m_hammerListed;
        private float m_listTimer;
        private float m_retryTimer;

        /// <summary>
        /// The frame order matters. Registration is retried first, then the Hammer listing, then
        /// the board input. The trade simulation ticks after that, and the unlock and icon steps
        /// run last, only once listing has succeeded. When the plugin is disabled, none of this
        /// runs, including the simulation tick.
        /// </summary>
        private void Update()
        {
            if (!Enabled.Value)
            {
                return;
            }
            RetryRegistration();

            if (!m_hammerListed)
            {
                m_listTimer += Time.deltaTime;
                if (m_listTimer >= 1f)
                {
                    m_listTimer = 0f;
                    TryListPieces();
                }
            }

            MyMods.HallClient.Flush();
            TradeWindGui.Maintain();
            // Escape closes the board only when the hub is not hosting it. The menu key toggles
            // the board only while HallClient is not Ready and no text field has focus. Because of
            // the else, an Escape press that closes the board skips the key check for that frame.
            if (TradeWindGui.Visible && !MyMods.HallClient.IsHosting("tradewind")
                && Input.GetKeyDown(KeyCode.Escape))
            {
                TradeWindGui.Close();
            }
            else if (!MyMods.HallClient.Ready &&
                     MenuKey.Value.IsDown() && !Minimap.InTextInput() && !TradeWindGui.Typing)
            {
                TradeWindGui.Toggle();
            }

            // The simulation is driven by the frame delta here, and the TickInterval setting is
            // left to TradeWindManager.
            TradeWindManager.Tick(Time.deltaTime);
            TradeWindGlb.RepairMaterials();
            if (m_hammerListed)
            {
                // This is re-applied every frame, so an icon changed elsewhere is set back on the
                // next frame.
                StampIcons();
                EnsureKnown();
            }
        }

        // Registering the piece into the Hammer table does not make it buildable
        // by itself. IsBuildAllowed checks the player's known-pieces list, and a
        // piece is only added there by discovering its recipe, picking it up, or
        // being granted it. Until then the cost panel shows but the place button
        // stays off. So we count the new pieces as known once, up front.
        private static bool m_piecesKnown;
        /// <summary>
        /// These reflection handles are cached after the first lookup. A handle that stays null
        /// makes its call be skipped rather than throw.
        /// </summary>
        private static MethodInfo s_addKnownPiece;
        private static MethodInfo s_updatePieces;
        private static MethodInfo s_refreshCategories;

        /// <summary>
        /// Runs every frame until both pieces are known to the local player. m_piecesKnown is set
        /// only when both unlocks succeed, and a failed attempt is simply tried again on the next
        /// frame. The category refresh then runs once, and a failure there is only logged.
        /// </summary>
        private static void EnsureKnown()
        {
            if (m_piecesKnown || Player.m_localPlayer == null)
            {
                return;
            }
            // Both unlocks are attempted before the check, so the dock is unlocked even in a frame
            // where the ship fails.
            bool dock = UnlockPiece(DockPrefabName);
            bool ship = UnlockPiece(ShipPrefabName);
            if (!dock || !ship)
            {
                return;
            }
            m_piecesKnown = true;
            // The hammer's category list has to be rebuilt now that the pieces
            // are known. That is what puts them in the ELVOTIA tab.
            try
            {
                if (s_refreshCategories == null)
                {
                    s_refreshCategories = typeof(PieceManager).GetMethod("RefreshCategories",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                }
                if (s_refreshCategories != null)
                {
                    s_refreshCategories.Invoke(PieceManager.Instance, null);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Trade Wind: could not refresh hammer categories: " + ex.Message);
            }
            Jotunn.Logger.LogInfo("Trade Wind: Trade Dock and Trade Ship are unlocked in the Hammer ELVOTIA tab.");
        }

        /// <summary>
        /// Returns true when the local player knows the piece, either already or after the
        /// reflected AddKnownPiece and UpdateAvailablePiecesList calls. The result comes from
        /// asking IsRecipeKnown again afterwards, so an invoke that does nothing still reports
        /// false. EnsureKnown has already checked that the local player is not null.
        /// </summary>
        private static bool UnlockPiece(string prefabName)
        {
            GameObject prefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(prefabName) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || string.IsNullOrEmpty(piece.m_name))
            {
                return false;
            }
            // Required to build without a workbench.
            piece.m_enabled = true;
            piece.m_craftingStation = null;

            Player player = Player.m_localPlayer;
            // Known pieces are matched by the m_name display token. That is why an empty m_name
            // returns false above.
            if (player.IsRecipeKnown(piece.m_name))
            {
                return true;
            }
            if (s_addKnownPiece == null)
            {
                s_addKnownPiece = typeof(Player).GetMethod("AddKnownPiece",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            if (s_updatePieces == null)
            {
                s_updatePieces = typeof(Player).GetMethod("UpdateAvailablePiecesList",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            try
            {
                if (s_addKnownPiece != null)
                {
                    s_addKnownPiece.Invoke(player, new object[] { piece });
                }
                if (s_updatePieces != null)
                {
                    s_updatePieces.Invoke(player, null);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Trade Wind: could not unlock '" + piece.m_name + "': " + ex.Message);
                return false;
            }
            return player.IsRecipeKnown(piece.m_name);
        }

        /// <summary>
        /// Keeps the dock and ship Piece icons equal to the sprites from
        /// TradeWindAppearance.PieceIcon.
        /// </summary>
        private static void StampIcons()
        {
            StampIcon(DockPrefabName, true);
            StampIcon(ShipPrefabName, false);
        }

        private static void StampIcon(string prefabName, bool dock)
        {
            GameObject prefab = PrefabManager.Instance != null ? PrefabManager.Instance.GetPrefab(prefabName) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return;
            }
            Sprite want = TradeWindAppearance.PieceIcon(dock);
            // The sprite is assigned only when it differs, so a frame where nothing changed writes
            // nothing.
            if (piece.m_icon != want)
            {
                piece.m_icon = want;
            }
        }

        /// <summary>
        /// Every two seconds this calls OnVanillaPrefabsAvailable again while any of the three
        /// prefabs is still missing. The timer resets on each attempt, so retries are two seconds
        /// apart and never fire every frame.
        /// </summary>
        private void RetryRegistration()
        {
            if (!AddBuildPieces.Value)
            {
                return;
            }
            if (m_dockDone && m_depotDone && m_shipDone)
            {
                return;
            }
            m_retryTimer += Time.deltaTime;
            if (m_retryTimer < 2f)
            {
                return;
            }
            m_retryTimer = 0f;
            OnVanillaPrefabsAvailable();
        }

        /// <summary>
        /// While the board is visible the cursor is shown and unlocked every GUI pass, so input
        /// from the game cannot keep it locked. Rendering is left to TradeWindGui.Render whether or
        /// not the board is visible.
        /// </summary>
        private void OnGUI()
        {
            if (!Enabled.Value)
            {
                return;
            }
            if (TradeWindGui.Visible)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
            TradeWindGui.Render();
        }

        // --- helpers ---

        public static void RunOnMainSync(Action action)
        {
            // Without the queue the action runs inline on the calling thread.
            if (m_queue == null)
            {
                action();
                return;
            }
            Exception error = null;
            // The calling thread blocks until the queued delegate has run and set the event. An
            // exception from the action is caught on the queue's side and thrown again here on the
            // caller's thread.
            using (var done = new ManualResetEventSlim(false))
            {
                m_queue.Post(delegate
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>
        /// Works like RunOnMainSync but returns the function's value. The result is written inside
        /// the queued delegate and read only after the wait returns, and when the function throws
        /// the exception is rethrown instead of returning default(T).
        /// </summary>
        public static T RunOnMain<T>(Func<T> func)
        {
            if (m_queue == null)
            {
                return func();
            }
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim(false))
            {
                m_queue.Post(delegate
                {
                    try { result = func(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
            {
                throw error;
            }
            return result;
        }

        /// <summary>
        /// Checks Jotunn's PrefabManager first, then ZNetScene, and returns null when neither has
        /// the name. The ?. keeps a missing PrefabManager instance from throwing.
        /// </summary>
        private static GameObject FindPrefab(string name)
        {
            GameObject prefab = PrefabManager.Instance?.GetPrefab(name);
            if (prefab != null)
            {
                return prefab;
            }
            if (ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null)
                {
                    return prefab;
                }
            }
            return null;
        }

        // Picks a material for a loaded model: a creature material first, then a
        // lit material from the source prefab.
        private static Material FindPieceMaterial(GameObject prefab)
        {
            // A creature material wins whenever one exists, so the source prefab's own materials
            // are used only as a fallback.
            Material creature = FindCreatureMaterial();
            if (creature != null)
            {
                return creature;
            }
            if (prefab == null)
            {
                return null;
            }
            // true includes inactive children. The first lit shared material in hierarchy order is
            // returned, and the method returns null when none qualifies.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Material mat = renderers[i] != null ? renderers[i].sharedMaterial : null;
                if (IsLitMaterial(mat))
                {
                    return mat;
                }
            }
            return null;
        }

        // Something a creature uses, which always has its full state on it.
        private static Material FindCreatureMaterial()
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            // The names are tried in this order, and the first material whose shader name contains
            // "Creature" but not "InternalError" is returned. A missing prefab is skipped, and the
            // method returns null if no name matches.
            string[] names = { "Greydwarf", "Boar", "Deer", "Skeleton", "Wolf" };
            for (int i = 0; i < names.Length; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(names[i]);
                if (prefab == null)
                {
                    continue;
                }
                Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < renderers.Length; r++)
                {
                    if (renderers[r] == null)
                    {
                        continue;
                    }
                    Material[] mats = renderers[r].sharedMaterials;
                    if (mats == null)
                    {
                        continue;
                    }
                    for (int m = 0; m < mats.Length; m++)
                    {
                        Material mat = mats[m];
                        if (mat == null || mat.shader == null)
                        {
                            continue;
                        }
                        string sn = mat.shader.name;
                        if (sn.IndexOf("Creature", StringComparison.Ordinal) >= 0
                            && sn.IndexOf("InternalError", StringComparison.Ordinal) < 0)
                        {
                            return mat;
                        }
                    }
                }
            }
            return null;
        }

        // True if a material can shade a mesh: not a Hidden/ shader, not a snow
        // shader and not Custom/Piece.
        private static bool IsLitMaterial(Material mat)
        {
            if (mat == null || mat.shader == null)
            {
                return false;
            }
            string shader = mat.shader.name;
            // Any shader under "Hidden/" is rejected, snow shaders are matched without regard to
            // case, and Custom/Piece is rejected by exact name. Every other non-null shader counts
            // as lit.
            if (shader == "Hidden/InternalErrorShader" || shader.StartsWith("Hidden/"))
            {
                return false;
            }
            if (shader.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            if (shader == "Custom/Piece")
            {
                return false;
            }
            return true;
        }

        // Finds a vanilla floor piece to build the dock on. Valheim instantiates
        // these at runtime, so they exist as components but not necessarily as
        // named prefabs we can see in ZNetScene.
        private static GameObject FindFloorPrefab()
        {
            // Candidates are ZNetScene prefabs plus every loaded Piece object. An object found in
            // both lists is scored twice, which changes nothing. Each candidate must have a Piece
            // and a MeshFilter somewhere below it.
            GameObject best = null;
            int bestScore = -1;
            List<GameObject> sources = new List<GameObject>();
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                sources.AddRange(ZNetScene.instance.m_prefabs);
            }
            Piece[] pieces = Resources.FindObjectsOfTypeAll<Piece>();
            if (pieces != null)
            {
                foreach (Piece p in pieces)
                {
                    if (p != null && p.gameObject != null)
                    {
                        sources.Add(p.gameObject);
                    }
                }
            }
            foreach (GameObject obj in sources)
            {
                if (obj == null || obj.GetComponent<Piece>() == null || obj.GetComponentInChildren<MeshFilter>(true) == null)
                {
                    continue;
                }
                string lower = obj.name.ToLowerInvariant();
                // Names containing "_bal" or "balrond" are excluded before scoring.
                if (lower.Contains("_bal") || lower.Contains("balrond"))
                {
                    continue;
                }
                // Scoring works like this: "wood_floor_2x2" scores 1000 + 100 = 1100, "woodfloor"
                // scores 1000, and "stone_floor" scores 500. Names without "floor" are dropped.
                // Because the comparison is a strict >, the first candidate with the top score is
                // kept.
                int score = 0;
                if (lower.Contains("woodfloor") || lower.Contains("wood_floor"))
                {
                    score += 1000;
                }
                else if (!lower.Contains("floor"))
                {
                    continue;
                }
                else
                {
                    score += 500;
                }
                if (lower.Contains("2x2"))
                {
                    score += 100;
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    best = obj;
                }
            }
            return best;
        }

        /// <summary>
        /// Shown at the top left of the screen only when ShowMessages is on and the HUD exists.
        /// Otherwise the text is dropped.
        /// </summary>
        internal static void Message(string text)
        {
            if (ShowMessages.Value && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
            }
        }

        /// <summary>
        /// Log lines carry the "Trade Wind: " prefix and are written only while DebugLogging is on.
        /// </summary>
        internal static void Debug(string text)
        {
            if (DebugLogging.Value)
            {
                Jotunn.Logger.LogInfo("Trade Wind: " + text);
            }
        }
    }
}
