/*
 * Keeps a static list of active depots and announces each enabled depot to TradeWindRegistry as a
 * "depot" container with an empty name, its position, and the uid of its network object. The
 * m_registered flag stops the list from getting duplicate entries across enable and disable
 * cycles.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TradeWind
{
    /// <summary>
    /// The ZDO uid is the id. On enable we join the global list and the registry.
    /// </summary>
    public class TradeWindDepot : MonoBehaviour
    {
        public static readonly List<TradeWindDepot> All = new List<TradeWindDepot>();
        private ZNetView m_nview;
        private Container m_container;
        private bool m_registered;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_container = GetComponent<Container>();
        }

        private void OnEnable()
        {
            // The registry calls run on every enable. Only the list add is guarded.
            if (!m_registered) { All.Add(this); m_registered = true; }
            TradeWindRegistry.RegisterDepot(this);
            TradeWindRegistry.RegisterContainer(Uid, "", "depot", transform.position);
        }

        private void OnDisable()
        {
            if (m_registered) { All.Remove(this); m_registered = false; }
        }

        public ZDOID Uid
        {
            get
            {
                // Returns ZDOID.None when there is no network view or it is not valid.
                if (m_nview == null || !m_nview.IsValid()) { return ZDOID.None; }
                return m_nview.GetZDO().m_uid;
            }
        }

        public Container Container { get { return m_container; } }
    }
}
