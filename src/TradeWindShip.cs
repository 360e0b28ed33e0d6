/*
 * Turns a placed vessel into a display ship for trade routes, keeping its route state in its
 * network ZDO under the TradeWind_ keys listed here. On enable it joins the static All list and is
 * written to the harbor registry. Its colliders, physics and Ship component are turned off, and
 * TradeWindShowBoat is added to place it each frame. The typed Get and Set wrappers return the
 * given default, or do nothing, while the network view is missing or invalid, so callers need no
 * checks of their own. The cargo manifest is kept as one JSON string in the ZDO.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace TradeWind
{
    public class TradeWindShip : MonoBehaviour
    {
        public const string KeyRoute = "TradeWind_route";
        public const string KeyRouteName = "TradeWind_routeName";
        public const string KeyOriginDock = "TradeWind_originDock";
        public const string KeyOriginDepot = "TradeWind_originDepot";
        public const string KeyDestDock = "TradeWind_destDock";
        public const string KeyDestDepot = "TradeWind_destDepot";
        public const string KeyPhase = "TradeWind_phase";
        public const string KeyEta = "TradeWind_eta";
        public const string KeyEtaTotal = "TradeWind_etaTotal";
        public const string KeyDepart = "TradeWind_depart";
        public const string KeyManifest = "TradeWind_manifest";
        public const string KeyName = "TradeWind_shipname";
        public const string KeyOneWay = "TradeWind_oneWay";
        public const string KeyCost = "TradeWind_cost";
        public const string KeyAtSea = "TradeWind_atSea";
        public const string KeyPath = "TradeWind_path";
        public const string KeyAx = "TradeWind_ax";
        public const string KeyAy = "TradeWind_ay";
        public const string KeyAz = "TradeWind_az";
        public const string KeyBx = "TradeWind_bx";
        public const string KeyBy = "TradeWind_by";
        public const string KeyBz = "TradeWind_bz";

        /// <summary>
        /// Holds every enabled instance in enable order. Entries are removed on disable, so the
        /// list holds only live ships.
        /// </summary>
        public static readonly List<TradeWindShip> All = new List<TradeWindShip>();

        private ZNetView m_nview;
        /// <summary>
        /// Guards All against a second add or remove when OnEnable or OnDisable run again.
        /// </summary>
        private bool m_registered;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
        }

        private void OnEnable()
        {
            if (!m_registered)
            {
                All.Add(this);
                m_registered = true;
            }
            // Runs on each enable, so each re-enable rewrites the registry file with the current
            // name and position. While the ZDO is not valid yet, RegisterShip skips it.
            TradeWindRegistry.RegisterShip(this);
            PrepareShowHull();
        }

        private void PrepareShowHull()
        {
            // A prefab asset has no valid scene, so only instances in a loaded scene are altered.
            if (!gameObject.scene.IsValid())
            {
                return;
            }
            // Child colliders are disabled too, inactive ones included, so the hull neither
            // collides nor blocks anything while its position is set directly.
            Collider[] cols = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null)
                {
                    cols[i].enabled = false;
                }
            }
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null)
            {
                // The body is kinematic with collision detection off, so physics does not fight
                // the positions TradeWindShowBoat writes.
                body.isKinematic = true;
                body.detectCollisions = false;
                body.interpolation = RigidbodyInterpolation.None;
            }
            Ship ship = GetComponent<Ship>();
            if (ship != null)
            {
                // A disabled component no longer receives Unity's update calls.
                ship.enabled = false;
            }
            Piece piece = GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_canBeRemoved = false;
            }
            // The target scale comes from config clamped to 0.15–1, or 0.4 without config. The
            // hull is only ever shrunk, with 0.05 of slack: at target 0.4, scale 1 becomes 0.4
            // while 0.43 is left alone.
            float target = TradeWindPlugin.BoatScale != null ? Mathf.Clamp(TradeWindPlugin.BoatScale.Value, 0.15f, 1f) : 0.4f;
            if (transform.localScale.x > target + 0.05f)
            {
                transform.localScale = new Vector3(target, target, target);
            }
            // Added only once. TradeWindShowBoat looks up this component in its own Awake.
            if (GetComponent<TradeWindShowBoat>() == null)
            {
                gameObject.AddComponent<TradeWindShowBoat>();
            }
        }

        private void OnDisable()
        {
            if (m_registered)
            {
                All.Remove(this);
                m_registered = false;
            }
        }

        public ZNetView View
        {
            get { return m_nview; }
        }

        /// <summary>
        /// Gives ZDOID.None while the view is missing or invalid, which the registry treats as not
        /// yet registrable.
        /// </summary>
        public ZDOID Uid
        {
            get
            {
                if (m_nview == null || !m_nview.IsValid())
                {
                    return ZDOID.None;
                }
                return m_nview.GetZDO().m_uid;
            }
        }

        /// <summary>
        /// True once a non-empty route key is stored; an invalid view counts as no route.
        /// </summary>
        public bool HasRoute
        {
            get
            {
                return m_nview != null && m_nview.IsValid() && !string.IsNullOrEmpty(GetString(KeyRoute, ""));
            }
        }

        public bool IsOwner
        {
            get
            {
                return m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
            }
        }

        public string Nickname
        {
            get { return GetString(KeyName, ""); }
            // Claims ownership before writing, then re-registers so the registry name follows the
            // new nickname.
            set
            {
                Claim();
                SetString(KeyName, value);
                TradeWindRegistry.RegisterShip(this);
            }
        }

        /// <summary>
        /// Takes ownership only when not already the owner, and does nothing on a missing or
        /// invalid view.
        /// </summary>
        public void Claim()
        {
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            {
                m_nview.ClaimOwnership();
            }
        }

        public string GetString(string key, string def)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return def;
            }
            return m_nview.GetZDO().GetString(key, def);
        }

        public void SetString(string key, string value)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            m_nview.GetZDO().Set(key, value);
        }

        public int GetInt(string key, int def)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return def;
            }
            return m_nview.GetZDO().GetInt(key, def);
        }

        public void SetInt(string key, int value)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            m_nview.GetZDO().Set(key, value);
        }

        public float GetFloat(string key, float def)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return def;
            }
            return m_nview.GetZDO().GetFloat(key, def);
        }

        public void SetFloat(string key, float value)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            m_nview.GetZDO().Set(key, value);
        }

        public long GetLong(string key, long def)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return def;
            }
            return m_nview.GetZDO().GetLong(key, def);
        }

        public void SetLong(string key, long value)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            m_nview.GetZDO().Set(key, value);
        }

        /// <summary>
        /// Takes no default: an invalid view gives ZDOID.None.
        /// </summary>
        public ZDOID GetZDOID(string key)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return ZDOID.None;
            }
            return m_nview.GetZDO().GetZDOID(key);
        }

        public void SetZDOID(string key, ZDOID value)
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            m_nview.GetZDO().Set(key, value);
        }

        /// <summary>
        /// An empty value or JSON that fails to parse gives a new empty list, never null, and the
        /// error is not logged.
        /// </summary>
        public List<TradeWindCargoItem> GetManifest()
        {
            string json = GetString(KeyManifest, "");
            if (string.IsNullOrEmpty(json))
            {
                return new List<TradeWindCargoItem>();
            }
            try
            {
                List<TradeWindCargoItem> list = JsonConvert.DeserializeObject<List<TradeWindCargoItem>>(json);
                return list ?? new List<TradeWindCargoItem>();
            }
            catch (System.Exception)
            {
                return new List<TradeWindCargoItem>();
            }
        }

        public void SetManifest(List<TradeWindCargoItem> items)
        {
            // A null list is stored as an empty JSON array, so GetManifest reads it back as an
            // empty list.
            SetString(KeyManifest, JsonConvert.SerializeObject(items ?? new List<TradeWindCargoItem>()));
        }
    }
}
