/*
 * Static front end that forwards every call to one shared PerformanceTestMeasurement, so all tests
 * share its sample groups, timers and state. A test calls Start with a type that carries
 * PerformanceTestAttribute. It then records through timers, RecordSample or a
 * FrameTimeMeasurement. It finishes with End, which raises onTestEnded and then discards the
 * recorded data. MeasureTime returns a disposable struct whose using scope becomes one sample.
 */
using System;

namespace UnityEngine.PerformanceTesting
{
    /// <summary>
    /// Provides methods for starting and stopping performance measurements. Measurements are appended to existing measurements in currently active test context.
    /// </summary>
    public class PerformanceTest
    {
        public delegate void PerformanceTestCallbackFunction();

        private static readonly PerformanceTestMeasurement s_Measurement = new PerformanceTestMeasurement();

        private static PerformanceTest s_CurrentInstance;

        /// <summary>
        /// Invoked by End before the measurements are discarded, so handlers can still call
        /// GetTestResult; MonoBehaviourPerformanceTest subscribes here to stop waiting.
        /// </summary>
        public static PerformanceTestCallbackFunction onTestEnded;

        public static string TestCategory
        {
            get { return s_Measurement.GetTestCategory(); }
            set { s_Measurement.SetTestCategory(value); }
        }

        public static string TestVersion
        {
            get { return s_Measurement.GetTestVersion(); }
            set { s_Measurement.SetTestVersion(value); }
        }

        internal static PerformanceTest Current
        {
            // Created on first read; the private constructor also stores the instance in
            // s_CurrentInstance.
            get { return s_CurrentInstance ?? (s_CurrentInstance = new PerformanceTest()); }
        }

        private PerformanceTest()
        {
            s_CurrentInstance = this;
        }

        public static void Start<T>() where T : class
        {
            s_Measurement.InitializeMeasurements<T>();
        }

        /// <summary>
        /// The instance argument only selects T and is otherwise unused.
        /// </summary>
        public static void Start<T>(T scriptInstance) where T : class
        {
            s_Measurement.InitializeMeasurements<T>();
        }

        /// <summary>
        /// Handlers run before FinishMeasurements, which throws InvalidPerformanceTestState if
        /// Start was never called; by then the handlers have already run.
        /// </summary>
        public static void End()
        {
            if (onTestEnded != null)
            {
                onTestEnded();
            }
            s_Measurement.FinishMeasurements();
        }

        public static void StartTimer(string timerName)
        {
            s_Measurement.StartTimer(timerName);
        }

        public static void RecordElapsedTime(string timerName, float multiplier = 1.0f)
        {
            s_Measurement.RecordElapsedTime(timerName, multiplier);
        }

        public static void SetContextForTimer(string timerName, string context, string contextValue)
        {
            s_Measurement.SetContextForTimer(timerName, context, contextValue);
        }

        public static void DefineSampleGroup(string sampleGroupName, AggregationType aggregationType, double threshold,
            bool increaseIsBetter)
        {
            // Redefining an existing group name overwrites its settings but keeps its samples.
            s_Measurement.DefineSampleGroup(sampleGroupName, aggregationType, 0, threshold, increaseIsBetter);
        }

        public static void DefineSampleGroup(string sampleGroupName, AggregationType aggregationType, double percentile,
            double threshold, bool increaseIsBetter)
        {
            s_Measurement.DefineSampleGroup(sampleGroupName, aggregationType, percentile, threshold, increaseIsBetter);
        }

        public static void RecordSample(string sampleGroupName, double value)
        {
            s_Measurement.RecordSample(sampleGroupName, value);
        }

        public static void RecordSample(string sampleGroupName, double value, string context, string contextValue)
        {
            s_Measurement.RecordSample(sampleGroupName, value, context, contextValue);
        }

        public static string GetTestResult()
        {
            return s_Measurement.GetTestResult();
        }

        public static void PrintRecordedSamples()
        {
            s_Measurement.PrintSamples();
        }

        public static FrameTimeMeasurement MeasureFrameTime(int frameCount)
        {
            return s_Measurement.MeasureFrameTime(frameCount);
        }

        /// <summary>
        /// Values are in milliseconds times multiplier; for example, a 12.5 ms scope with
        /// multiplier 0.001 records 0.0125.
        /// </summary>
        public static TimeMeasurement MeasureTime(string timerName, float multiplier = 1.0f)
        {
            return new TimeMeasurement(timerName, multiplier);
        }

        /// <summary>
        /// Uses the same per-name TimeWatch as StartTimer and RecordElapsedTime, so one name cannot
        /// be timed both ways at once.
        /// </summary>
        public struct TimeMeasurement : IDisposable
        {
            private string m_SampleGroupName;
            private float m_Multiplier;
            private TimeWatch m_Timer;

            public TimeMeasurement(string timerName, float multiplier)
            {
                m_Multiplier = multiplier;
                m_SampleGroupName = timerName;
                m_Timer = s_Measurement.GetTimeWatchForSampleGroup(timerName);
                if (m_Timer.IsRunning)
                {
                    // Nested or overlapping scopes with the same name reach this, because they
                    // share one TimeWatch.
                    throw new InvalidPerformanceTestState("TimeMeasurement already started.");
                }
                m_Timer.Start();
            }

            public void Dispose()
            {
                m_Timer.Stop();
                // Unlike RecordElapsedTime, this ignores any context set for the timer and leaves
                // the watch stopped.
                s_Measurement.RecordSample(m_SampleGroupName, m_Timer.Delta * m_Multiplier);
            }
        }
    }
}
