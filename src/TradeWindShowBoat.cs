/*
 * Moves a display ship by setting its transform in every LateUpdate from the route state on its
 * TradeWindShip, not by physics. Holding phases park it at the matching dock's hold point.
 * Outbound and Returning place it along a stored polyline by the share of travel time elapsed on
 * the UTC clock. In any other phase, a boat without a route is kept at the waterline. Height
 * always comes from Waterline, and only the owner writes the position back to the ZDO, at most
 * twice a second.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TradeWind
{
    public class TradeWindShowBoat : MonoBehaviour
    {
        private TradeWindShip m_ship;
        private Rigidbody m_body;
        /// <summary>
        /// Throttle times: ZDO position writes happen at most every 0.5 s, and idle waterline
        /// checks every 1 s.
        /// </summary>
        private float m_nextSync;
        private float m_nextFloat;
        /// <summary>
        /// Cache key for m_path: the path string is parsed again only when it changes.
        /// </summary>
        private string m_pathText;
        private float m_pathLength;
        private readonly List<Vector3> m_path = new List<Vector3>();

        private void HoldOutside(int phase)
        {
            // Departing, ArrivingOrigin and UnloadingOrigin wait at the origin dock. ArrivingDest,
            // UnloadingDest and LoadingDest wait at the destination dock.
            ZDOID uid = phase == (int)TradeWindPhase.Departing || phase == (int)TradeWindPhase.ArrivingOrigin || phase == (int)TradeWindPhase.UnloadingOrigin ? m_ship.GetZDOID(TradeWindShip.KeyOriginDock) : m_ship.GetZDOID(TradeWindShip.KeyDestDock);
            TradeWindDock target = null;
            // Linear search of the live docks by ZDOID. When that dock is not loaded, the boat
            // stays where it is.
            for (int i = 0; i < TradeWindDock.All.Count; i++)
            {
                if (TradeWindDock.All[i] != null && TradeWindDock.All[i].Uid == uid)
                {
                    target = TradeWindDock.All[i];
                    break;
                }
            }
            if (target == null)
            {
                return;
            }
            Vector3 pos = target.HoldPoint();
            pos.y = Waterline();
            transform.position = pos;
            if (m_body != null)
            {
                m_body.position = pos;
                m_body.linearVelocity = Vector3.zero;
                m_body.angularVelocity = Vector3.zero;
            }
            if (m_ship.IsOwner && m_ship.View != null && m_ship.View.IsValid() && Time.time >= m_nextSync)
            {
                m_nextSync = Time.time + 0.5f;
                m_ship.View.GetZDO().SetPosition(pos);
            }
        }

        /// <summary>
        /// Maps t in 0..1 to a point at that share of the polyline's length. Example: points (0,0),
        /// (30,0), (30,40) make 70 m, so t = 0.5 targets 35 m. That passes the 30 m first segment
        /// and lands 5 m into the second, at (30, 5).
        /// </summary>
        private Vector3 Along(string text, Vector3 from, Vector3 to, float t, out Vector3 heading)
        {
            if (text != m_pathText)
            {
                m_pathText = text;
                Parse(text);
            }
            // With fewer than two points, or a path shorter than 0.01 m, the boat moves in a
            // straight line between the endpoints.
            if (m_path.Count < 2 || m_pathLength < 0.01f)
            {
                heading = to - from;
                return Vector3.Lerp(from, to, t);
            }
            float target = t * m_pathLength;
            for (int i = 1; i < m_path.Count; i++)
            {
                Vector3 a = m_path[i - 1];
                Vector3 b = m_path[i];
                float segment = Vector3.Distance(a, b);
                // The last segment also takes any leftover distance, so float error at t = 1 still
                // ends on the final point.
                if (target <= segment || i == m_path.Count - 1)
                {
                    heading = b - a;
                    // A zero-length segment returns its end point instead of dividing by zero.
                    return Vector3.Lerp(a, b, segment > 0.01f ? Mathf.Clamp01(target / segment) : 1f);
                }
                target -= segment;
            }
            heading = to - from;
            return to;
        }

        /// <summary>
        /// Expects x,z pairs separated by semicolons, parsed with the invariant culture so the
        /// decimal mark is a dot. A point that fails to parse is skipped without error. y is left
        /// at 0 because the caller sets the height from the waterline.
        /// </summary>
        private void Parse(string text)
        {
            m_path.Clear();
            m_pathLength = 0f;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            string[] points = text.Split(';');
            for (int k = 0; k < points.Length; k++)
            {
                string[] parts = points[k].Split(',');
                float x;
                float z;
                if (parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    Vector3 next = new Vector3(x, 0f, z);
                    if (m_path.Count > 0)
                    {
                        m_pathLength += Vector3.Distance(m_path[m_path.Count - 1], next);
                    }
                    m_path.Add(next);
                }
            }
        }

        /// <summary>
        /// Sea level minus the configured draft, or minus 0.4 without config.
        /// </summary>
        private static float Waterline()
        {
            float draft = TradeWindPlugin.ShipDraft != null ? TradeWindPlugin.ShipDraft.Value : 0.4f;
            return TradeWindManager.SeaLevel() - draft;
        }

        /// <summary>
        /// At most once a second, moves an idle boat to the waterline. It is left alone where the
        /// ground is higher than 0.5 m below sea level, or when it is already within 0.05 m.
        /// </summary>
        private void FloatIdle()
        {
            if (Time.time < m_nextFloat)
            {
                return;
            }
            m_nextFloat = Time.time + 1f;
            Vector3 pos = transform.position;
            float sea = TradeWindManager.SeaLevel();
            if (TradeWindManager.GroundHeight(pos) > sea - 0.5f)
            {
                return;
            }
            float y = Waterline();
            if (Mathf.Abs(pos.y - y) < 0.05f)
            {
                return;
            }
            pos.y = y;
            transform.position = pos;
            if (m_body != null)
            {
                m_body.position = pos;
            }
            if (m_ship.IsOwner)
            {
                m_ship.View.GetZDO().SetPosition(pos);
            }
        }

        private void Awake()
        {
            m_ship = GetComponent<TradeWindShip>();
            m_body = GetComponent<Rigidbody>();
        }

        private void LateUpdate()
        {
            if (m_ship == null || m_ship.View == null || !m_ship.View.IsValid())
            {
                return;
            }
            int phase = m_ship.GetInt(TradeWindShip.KeyPhase, 0);
            if (phase == (int)TradeWindPhase.Departing || phase == (int)TradeWindPhase.ArrivingDest || phase == (int)TradeWindPhase.UnloadingDest || phase == (int)TradeWindPhase.LoadingDest || phase == (int)TradeWindPhase.ArrivingOrigin || phase == (int)TradeWindPhase.UnloadingOrigin)
            {
                HoldOutside(phase);
                return;
            }
            bool outbound = phase == (int)TradeWindPhase.Outbound;
            bool returning = phase == (int)TradeWindPhase.Returning;
            if (!outbound && !returning)
            {
                // In an idle phase, a boat with a stored route keeps its current position.
                if (!m_ship.HasRoute)
                {
                    FloatIdle();
                }
                return;
            }
            float etaTotal = m_ship.GetFloat(TradeWindShip.KeyEtaTotal, 0f);
            long depart = m_ship.GetLong(TradeWindShip.KeyDepart, 0L);
            // Without a usable duration or departure time, the boat stays where it is.
            if (etaTotal <= 0.5f || depart == 0L)
            {
                return;
            }
            Vector3 origin = new Vector3(m_ship.GetFloat(TradeWindShip.KeyAx, 0f), m_ship.GetFloat(TradeWindShip.KeyAy, 0f), m_ship.GetFloat(TradeWindShip.KeyAz, 0f));
            Vector3 target = new Vector3(m_ship.GetFloat(TradeWindShip.KeyBx, 0f), m_ship.GetFloat(TradeWindShip.KeyBy, 0f), m_ship.GetFloat(TradeWindShip.KeyBz, 0f));
            // Elapsed seconds since departure divided by the total, clamped to 0..1. Departing 60
            // s ago on a 120 s leg gives 0.5.
            float progress = Mathf.Clamp01((float)((System.DateTime.UtcNow.Ticks - depart) / (double)System.TimeSpan.TicksPerSecond / etaTotal));
            Vector3 heading;
            string text = m_ship.GetString(TradeWindShip.KeyPath, "");
            // Returning walks the same path backwards, so progress is mirrored and the heading
            // flipped.
            Vector3 pos = Along(text, origin, target, returning ? 1f - progress : progress, out heading);
            if (returning)
            {
                heading = -heading;
            }
            pos.y = Waterline();
            transform.position = pos;
            if (m_body != null)
            {
                m_body.position = pos;
                m_body.linearVelocity = Vector3.zero;
                m_body.angularVelocity = Vector3.zero;
            }
            heading.y = 0f;
            // The boat turns only when the flattened heading is longer than 1 m, so a near-zero
            // segment keeps the previous facing.
            if (heading.sqrMagnitude > 1f)
            {
                transform.rotation = Quaternion.LookRotation(heading.normalized, Vector3.up);
            }
            if (m_ship.IsOwner && Time.time >= m_nextSync)
            {
                m_nextSync = Time.time + 0.5f;
                m_ship.View.GetZDO().SetPosition(pos);
            }
        }
    }
}
