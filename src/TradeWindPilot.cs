/*
 * Drives a ship to a target point through its rigidbody's velocity. Setup must be called first: it
 * stores the ship, body and target and zeroes the ship's damping. Each physics step, FixedUpdate
 * turns the ship toward the target at a limited rate and moves its horizontal velocity toward a
 * desired one, braking inside the arrive radius. Callers poll Done, and destroying the component
 * restores the saved damping. Without Setup, m_body stays null and the first FixedUpdate destroys
 * the component.
 */
using UnityEngine;

namespace TradeWind
{
    /// <summary>
    /// Steers a ship toward a target point and reports when it has come to rest there.
    /// The ship's damping is zeroed while piloting and restored when the pilot is destroyed.
    /// </summary>
    public class TradeWindPilot : MonoBehaviour
    {
        /// <summary>
        /// Only Setup clears this, so it stays true even if the ship later drifts out of the arrive
        /// radius.
        /// </summary>
        public bool Done;

        private Ship m_ship;
        private Rigidbody m_body;
        private Vector3 m_target;

        private float m_origDamping;
        private float m_origDampingForward;
        private float m_origDampingSideway;
        private bool m_dampingSaved;

        /// <summary>
        /// Lets callers write `if (pilot)`; the comparison uses Unity's equality, so a destroyed
        /// pilot also counts as false.
        /// </summary>
        public static implicit operator bool(TradeWindPilot pilot)
        {
            return pilot != null;
        }

        public bool Setup(Ship ship, Vector3 target)
        {
            m_ship = ship;
            m_body = ship != null ? ship.GetComponent<Rigidbody>() : null;
            m_target = target;
            Done = false;

            if (m_body == null)
            {
                // m_dampingSaved is still false here, so OnDestroy leaves the ship's damping
                // untouched.
                Object.Destroy(this);
                return false;
            }

            m_origDamping = m_ship.m_damping;
            m_origDampingForward = m_ship.m_dampingForward;
            m_origDampingSideway = m_ship.m_dampingSideway;
            m_ship.m_damping = 0f;
            m_ship.m_dampingForward = 0f;
            m_ship.m_dampingSideway = 0f;
            m_dampingSaved = true;

            return true;
        }

        private void OnDestroy()
        {
            if (m_dampingSaved && m_ship != null)
            {
                m_ship.m_damping = m_origDamping;
                m_ship.m_dampingForward = m_origDampingForward;
                m_ship.m_dampingSideway = m_origDampingSideway;
                m_dampingSaved = false;
            }
        }

        private void FixedUpdate()
        {
            if (m_body == null || m_ship == null)
            {
                Object.Destroy(this);
                return;
            }

            Vector3 toTarget = m_target - transform.position;
            // Only horizontal distance and heading count, and the vertical velocity is never
            // changed.
            toTarget.y = 0f;

            float distance = toTarget.magnitude;
            if (distance < TradeWindPlugin.ArriveRadius.Value)
            {
                CoastToZero();
                // Arrival needs both being inside the radius and nearly stopped.
                if (m_body.linearVelocity.magnitude < 0.2f)
                {
                    Done = true;
                }
                return;
            }

            FaceTarget(toTarget);

            float speed = TradeWindPlugin.TravelSpeed.Value;

            // Ease into the dock instead of arriving at full speed.
            float slowRange = TradeWindPlugin.ArriveRadius.Value * 3f;
            if (distance < slowRange)
            {
                // With ArriveRadius 5, slowRange is 15, so at distance 9 the speed is scaled by
                // 0.6. Distances under 5 take the braking branch, so the factor never goes below
                // 1/3.
                speed *= Mathf.Clamp01(distance / slowRange);
            }

            // This is a per-step velocity limit. For example, Acceleration 2 with a 0.02 s step
            // allows 0.04 change per step on each axis.
            float maxStep = TradeWindPlugin.Acceleration.Value * Time.fixedDeltaTime;

            Vector3 velocity = m_body.linearVelocity;
            velocity.x = Mathf.MoveTowards(velocity.x, toTarget.normalized.x * speed, maxStep);
            velocity.z = Mathf.MoveTowards(velocity.z, toTarget.normalized.z * speed, maxStep);

            m_body.linearVelocity = velocity;
        }

        private void FaceTarget(Vector3 direction)
        {
            // Atan2(x, z) gives the yaw clockwise from +z, so a direction of (1, 0, 0) yields 90
            // degrees.
            float targetYaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            Vector3 euler = transform.eulerAngles;

            // Rate-limited so the ship turns gradually instead of snapping.
            float delta = Mathf.DeltaAngle(euler.y, targetYaw);
            float maxStep = TradeWindPlugin.TurnRate.Value * Time.fixedDeltaTime;
            // DeltaAngle returns the shortest signed difference, so turning from 350 to 10 is +20
            // rather than -340.
            float yaw = euler.y + Mathf.Clamp(delta, -maxStep, maxStep);

            transform.rotation = Quaternion.Euler(euler.x, yaw, euler.z);
        }

        private void CoastToZero()
        {
            // Braking uses the same acceleration limit as travel, so stopping takes as long as
            // reaching the same speed.
            float maxStep = TradeWindPlugin.Acceleration.Value * Time.fixedDeltaTime;

            Vector3 velocity = m_body.linearVelocity;
            velocity.x = Mathf.MoveTowards(velocity.x, 0f, maxStep);
            velocity.z = Mathf.MoveTowards(velocity.z, 0f, maxStep);
            m_body.linearVelocity = velocity;
        }
    }
}
