/*
 * Runs policies on a single background worker. EnqueuePolicy adds under the queue lock and starts
 * runQueue on the thread pool only when no worker is running, and runQueue drains the queue one
 * policy at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using PolicyExecutor;

namespace Bralalin
{
    /// <summary>
    /// Runs the queued policies one at a time, in the order they came, through the AmpReader, off
    /// the caller's thread.
    /// </summary>
    public sealed class PolicyHandler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly Lazy<PolicyHandler> instance = new Lazy<PolicyHandler>(() => new PolicyHandler());

        private readonly Queue<Policy> m_queue = new Queue<Policy>();
        private bool m_bRunning;

        private PolicyHandler()
        {
            AmpReader.Instance.OnReady += reader => log.Info("Policy done: " + reader.PolicyInstID);
        }

        public static PolicyHandler Instance
        {
            get { return instance.Value; }
        }

        public void EnqueuePolicy(Policy policy)
        {
            lock (m_queue)
            {
                m_queue.Enqueue(policy);
                if (m_bRunning)
                {
                    return;
                }
                m_bRunning = true;
            }
            // The worker is started outside the lock. m_bRunning, already set under it, makes
            // concurrent enqueues return early instead of starting a second worker.
            Task.Run(runQueue);
        }

        /// <summary>
        /// Drops the policies that wait; the one that runs goes on.
        /// </summary>
        public void Clear()
        {
            lock (m_queue)
            {
                m_queue.Clear();
            }
        }

        private void runQueue()
        {
            while (true)
            {
                Policy policy;
                lock (m_queue)
                {
                    if (m_queue.Count == 0)
                    {
                        // The flag is cleared under the same lock as EnqueuePolicy, so a policy
                        // enqueued right after this check starts a fresh worker rather than
                        // waiting unrun.
                        m_bRunning = false;
                        return;
                    }
                    policy = m_queue.Dequeue();
                }
                try
                {
                    AmpReader.Instance.Run(policy);
                }
                catch (Exception e)
                {
                    // A failing policy is logged and the loop goes on with the next one.
                    log.Error("Policy run failed", e);
                }
            }
        }
    }
}
