using System;
using System.Collections.Generic;
using UnityEngine;

namespace TradeWind
{
    /// <summary>
    /// A wharf on the water. The cargo lives in the dock's own container, and the dock's settings
    /// (name, linked load and unload containers, tier, queued arrivals) are kept in m_nview's ZDO.
    /// </summary>
    public class TradeWindDock : MonoBehaviour
    {
        public static readonly List<TradeWindDock> All = new List<TradeWindDock>();
        public const string KeyName = "TradeWind_name";
        public const string KeyLoad = "TradeWind_load";
        public const string KeyUnload = "TradeWind_unload";
        public const string KeyTier = "TradeWind_tier";

        private ZNetView m_nview;
        private Container m_container;
        private bool m_registered;
        private Vector3 m_hold;
        private Vector3 m_holdFrom;
        private float m_holdStamp;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_container = GetComponent<Container>();
        }

        private void OnEnable()
        {
            // The flag keeps a re-enabled dock from being added to All twice, while the registry
            // calls repeat on every enable.
            if (!m_registered) { All.Add(this); m_registered = true; }
            TradeWindRegistry.RegisterDock(this);
            TradeWindRegistry.RegisterContainer(Uid, Nickname, "dock", transform.position);
            // If the inventory is not ready yet, ApplySize leaves m_sized false and Update keeps
            // retrying each frame.
            ApplySize();
        }

        private void OnDisable()
        {
            if (m_registered) { All.Remove(this); m_registered = false; }
        }

        /// <summary>Stable for the life of the object.</summary>
        public ZDOID Uid
        {
            get
            {
                if (m_nview == null || !m_nview.IsValid()) { return ZDOID.None; }
                return m_nview.GetZDO().m_uid;
            }
        }

        public Container Container { get { return m_container; } }
        public ZNetView View { get { return m_nview; } }

        public string Nickname
        {
            get { return GetString(KeyName, ""); }
            set { Claim(); SetString(KeyName, value); TradeWindRegistry.RegisterDock(this); }
        }

        /// <summary>Where supplies get drawn from.</summary>
        public ZDOID LoadContainer
        {
            get { return GetZDOID(KeyLoad); }
            set { Claim(); SetZDOID(KeyLoad, value); }
        }

        /// <summary>Where arrivals are placed.</summary>
        public ZDOID UnloadContainer
        {
            get { return GetZDOID(KeyUnload); }
            set { Claim(); SetZDOID(KeyUnload, value); }
        }

        public Vector3 BerthPosition { get { return HoldPoint(); } }
        public Quaternion BerthRotation { get { return transform.rotation; } }

        /// <summary>The berth out on the water, searched again at most every five seconds unless the dock moves.</summary>
        public Vector3 HoldPoint()
        {
            // The cached berth is reused until the five-second stamp passes, or until the dock
            // moves more than 0.1 units (0.01 squared).
            if (Time.time < m_holdStamp && (m_holdFrom - transform.position).sqrMagnitude < 0.01f) { return m_hold; }
            // Passing the centre as the bearing target means no bearing, and no extra standoff is
            // added.
            m_hold = SeaBerth(transform.position, transform.position, 0f);
            m_holdFrom = transform.position;
            m_holdStamp = Time.time + 5f;
            return m_hold;
        }

        // Search a compass ring of berths at a standoff and take the one with the deepest water,
        // leaning toward the given bearing when there is one.
        public static Vector3 SeaBerth(Vector3 center, Vector3 toward, float extra) {
            float sea = TradeWindManager.SeaLevel();
            // A negative configured offset counts as zero. Missing config entries fall back to an
            // offset of 5 and a depth of 1.5.
            float offset = TradeWindPlugin.DockBerthOffset != null ? Mathf.Max(0f, TradeWindPlugin.DockBerthOffset.Value) : 5f;
            // For example, an offset of 5 and extra of 0 gives a standoff of 11 units from the
            // centre.
            float standoff = 6f + offset + extra;
            float need = TradeWindPlugin.MinWaterDepth != null ? TradeWindPlugin.MinWaterDepth.Value : 1.5f;
            Vector3 to = toward - center; to.y = 0f;
            // A bearing is used only when the target is more than one unit away horizontally.
            bool hasBearing = to.sqrMagnitude > 1f;
            if (hasBearing) { to.Normalize(); }

            Vector3 best = center + Vector3.forward * standoff;
            float bestScore = float.NegativeInfinity;
            for (int i = 0; i < 16; i++) {
                Vector3 dir = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                Vector3 point = center + dir * standoff;
                float depth = sea - TradeWindManager.GroundHeight(point);
                // Deep enough points score their depth capped at 6, so a depth of 8 scores the
                // same as 6. Shallow points score depth minus 100, so a depth of 1 scores -99 and
                // loses to any point that qualifies, even with the bearing bonus.
                float score = depth >= need ? Mathf.Min(depth, 6f) : depth - 100f;
                // The bearing adds up to +3 straight toward the target and -3 straight away from
                // it.
                if (hasBearing) { score += 3f * Vector3.Dot(dir, to); }
                // The strict comparison keeps the earlier, lower-angle candidate on a tie.
                if (score > bestScore) { bestScore = score; best = point; }
            }
            best.y = sea;
            return best;
        }

        /// <summary>
        /// 1 is the original wharf, 2 a harbor, 3 a port. Each tier adds rows to the cargo chest.
        /// </summary>
        public int Tier
        {
            // A missing key reads as tier 1, and stored values outside 1 to 3 are clamped when
            // read.
            get { int t = GetInt(KeyTier, 1); if (t < 1) { t = 1; } if (t > 3) { t = 3; } return t; }
            // Clearing m_sized makes the next Update resize the chest to the new tier.
            set { Claim(); SetInt(KeyTier, Mathf.Clamp(value, 1, 3)); m_sized = false; }
        }

        public string TierName { get { switch (Tier) { case 2: return "Harbor"; case 3: return "Port"; default: return "Wharf"; } } }

        /// <summary>Slots per row is fixed at eight; the row count is what the tier buys.</summary>
        public int SlotCount { get { return 8 * HeightFor(Tier); } }

        /// <summary>
        /// Tiers 1, 2 and 3 give 6, 8 and 10 rows, which is 48, 64 and 80 slots.
        /// </summary>
        public static int HeightFor(int tier) { if (tier >= 3) { return 10; } if (tier >= 2) { return 8; } return 6; }

        /// <summary>Coins to go from here to the next size. Zero when there is nothing left to buy.</summary>
        public static int UpgradeCost(int tier) { if (tier <= 1) { return 40; } if (tier == 2) { return 90; } return 0; }

        private bool m_sized;

        private void Update()
        {
            if (!m_sized) { ApplySize(); }
        }

        /// <summary>
        /// Re-size the cargo chest from the tier. The inventory only ever grows, so nothing is discarded.
        /// </summary>
        public void ApplySize()
        {
            if (m_container == null) { m_container = GetComponent<Container>(); }
            Inventory inv = m_container != null ? m_container.GetInventory() : null;
            // Returning here leaves m_sized false, so the resize is tried again next frame.
            if (inv == null) { return; }
            int height = HeightFor(Tier);
            m_container.m_width = 8;
            m_container.m_height = height;
            m_container.m_privacy = Container.PrivacySetting.Public;
            if (inv.GetHeight() < height) { inv.SetHeight(height); }
            m_sized = true;
        }

        // Goods queued at the dock until somebody takes them.
        public const string KeyIncoming = "TradeWind_in";
        /// <summary>
        /// Each access deserializes a fresh copy, so changes made to the returned list are not
        /// saved.
        /// </summary>
        public List<TradeWindCargoItem> Incoming { get { return ReadIncoming(); } }

        /// <summary>Parks a stack here if it fits, merging with what is already queued. False when there is no room—nothing is lost either way.</summary>
        public bool TryStoreIncoming(string prefab, int amount)
        {
            // An empty prefab or a non-positive amount counts as stored, and nothing is written.
            if (string.IsNullOrEmpty(prefab) || amount <= 0) { return true; }
            List<TradeWindCargoItem> items = ReadIncoming();
            for (int i = 0; i < items.Count; ++i) {
                // Adding to a good already queued never needs a free slot, and only the first
                // matching entry grows.
                if (items[i] != null && items[i].Prefab == prefab) { items[i].Stack += amount; WriteIncoming(items); return true; }
            }
            // Capacity counts distinct goods, not item totals, and is measured against the current
            // tier's SlotCount.
            if (items.Count >= SlotCount) { return false; }
            items.Add(new TradeWindCargoItem(prefab, amount));
            WriteIncoming(items);
            return true;
        }

        /// <summary>Moves one queued stack into the player's inventory.</summary>
        public string TakeIncoming(int index)
        {
            List<TradeWindCargoItem> items = ReadIncoming();
            if (index < 0 || index >= items.Count || items[index] == null) { return "Nothing in that slot."; }
            Player player = Player.m_localPlayer;
            if (player == null || player.GetInventory() == null) { return "No inventory."; }
            TradeWindCargoItem item = items[index];
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item.Prefab) : null;
            if (prefab == null) { return "That good is missing."; }
            // The whole stack must fit. On failure the queue is left untouched.
            if (!player.GetInventory().AddItem(prefab, item.Stack)) { return "Your inventory is full."; }
            items.RemoveAt(index);
            WriteIncoming(items);
            return "Took " + item.Stack + " " + item.Prefab + ".";
        }

        private List<TradeWindCargoItem> ReadIncoming()
        {
            string raw = GetString(KeyIncoming, "");
            if (string.IsNullOrEmpty(raw)) { return new List<TradeWindCargoItem>(); }
            // Malformed or null JSON reads as an empty queue. The next write then replaces the
            // stored text.
            try { return Newtonsoft.Json.JsonConvert.DeserializeObject<List<TradeWindCargoItem>>(raw) ?? new List<TradeWindCargoItem>(); }
            catch (Exception) { return new List<TradeWindCargoItem>(); }
        }

        private void WriteIncoming(List<TradeWindCargoItem> items)
        {
            // Ownership is taken before the ZDO is changed.
            Claim();
            SetString(KeyIncoming, Newtonsoft.Json.JsonConvert.SerializeObject(items ?? new List<TradeWindCargoItem>()));
        }

        public void Claim()
        {
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) { m_nview.ClaimOwnership(); }
        }

        /// <summary>
        /// When the view is invalid, these getters return their defaults and the setters do
        /// nothing.
        /// </summary>
        private int GetInt(string key, int def) { if (m_nview == null || !m_nview.IsValid()) { return def; } return m_nview.GetZDO().GetInt(key, def); }
        private void SetInt(string key, int value) { if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(key, value); } }
        private string GetString(string key, string def) { if (m_nview == null || !m_nview.IsValid()) { return def; } return m_nview.GetZDO().GetString(key, def); }
        private void SetString(string key, string value) { if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(key, value); } }
        private ZDOID GetZDOID(string key) { if (m_nview == null || !m_nview.IsValid()) { return ZDOID.None; } return m_nview.GetZDO().GetZDOID(key); }
        private void SetZDOID(string key, ZDOID value) { if (m_nview != null && m_nview.IsValid()) { m_nview.GetZDO().Set(key, value); } }
    }
}
