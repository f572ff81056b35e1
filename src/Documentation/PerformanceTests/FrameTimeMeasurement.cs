/*
 * Times frames for a performance test. On its first Update it starts a total timer and a per-frame
 * timer. On each later Update, up to m_FrameCount, it records the time since the previous record.
 * On the Update whose counter equals m_FrameCount, it records the total and calls
 * PerformanceTest.End. SetFrameCount must run before the first Update, or the count stays 0.
 */
using UnityEngine;

namespace UnityEngine.PerformanceTesting
{
    public class FrameTimeMeasurement : MonoBehaviour
    {
        const string k_TimerTotalTime = "TotalTime";
        const string k_TimerFrameTime = "FrameTime";
        const string k_ContextFrameNumber = "FrameNumber";

        bool m_MeasurementStarted;
        int m_FrameCount;
        int m_CurrentFrame;

        public delegate void FrametimeUpdateCallbackFunction();
        public FrametimeUpdateCallbackFunction onMeasurementUpdate;

        public void SetFrameCount(int frameCount)
        {
            m_FrameCount = frameCount;
        }

        void Awake()
        {
            m_CurrentFrame = 0;
            m_MeasurementStarted = false;
        }

        void Update()
        {
            // Setting the context before recording tags each frame sample with the counter of the
            // Update that records it.
            PerformanceTest.SetContextForTimer(k_TimerFrameTime, k_ContextFrameNumber, m_CurrentFrame.ToString());
            if (m_CurrentFrame <= m_FrameCount)
            {
                if (!m_MeasurementStarted)
                {
                    PerformanceTest.StartTimer(k_TimerTotalTime);
                    PerformanceTest.StartTimer(k_TimerFrameTime);
                    m_MeasurementStarted = true;
                }
                else
                {
                    PerformanceTest.RecordElapsedTime(k_TimerFrameTime);
                }

                if (onMeasurementUpdate != null)
                    onMeasurementUpdate();
            }

            // With a count of 3, Update calls 0 to 3 give three frame samples and one total; later
            // calls record nothing.
            if (m_CurrentFrame == m_FrameCount)
            {
                PerformanceTest.RecordElapsedTime(k_TimerTotalTime);
                PerformanceTest.End();
            }
            m_CurrentFrame++;
        }
    }
}
