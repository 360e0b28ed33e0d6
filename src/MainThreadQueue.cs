using System;
using System.Collections.Generic;
using UnityEngine;

namespace TradeWind
{
    /// <summary>
    /// Runs work posted from other threads (the web GUI's listener) on the main thread, in the
    /// order it was posted, since game objects may only be touched there.
    /// </summary>
    public class MainThreadQueue : MonoBehaviour
    {
        private readonly Queue<Action> m_pending = new Queue<Action>();

        public void Post(Action action)
        {
            lock (m_pending)
            {
                m_pending.Enqueue(action);
            }
        }

        private void Update()
        {
            while (true)
            {
                Action next;
                lock (m_pending)
                {
                    if (m_pending.Count == 0)
                    {
                        return;
                    }
                    next = m_pending.Dequeue();
                }
                next();
            }
        }
    }
}
