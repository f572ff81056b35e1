/*
 * Wraps one Stopwatch that runs from construction. Start marks an offset, and Stop computes Delta
 * in milliseconds from it. IsRunning only tracks Start and Stop calls, and the context strings are
 * carried along to tag samples.
 */
using System.Diagnostics;

namespace UnityEngine.PerformanceTesting
{
    internal class TimeWatch
    {
        public string ContextName { get; set; }
        public string ContextValue { get; set; }
        readonly Stopwatch m_StopWatch;
        double m_Started;

        public bool IsRunning { get; private set; }

        public TimeWatch()
        {
            m_StopWatch = new Stopwatch();
            m_StopWatch.Start();
            Delta = 0.0;
            IsRunning = false;
        }

        public void Start()
        {
            m_Started = m_StopWatch.Elapsed.TotalMilliseconds;
            Delta = 0.0;
            IsRunning = true;
        }

        public void Stop()
        {
            IsRunning = false;
            // For example, started at 250.0 ms and stopped at 266.7 ms gives Delta 16.7.
            Delta = m_StopWatch.Elapsed.TotalMilliseconds - m_Started;
        }

        public double Delta { get; private set; }
    }
}
