/*
 * Holds the running test's state: sample groups with their samples, named TimeWatch timers, and a
 * Started/Finished flag. InitializeMeasurements reads the test class's PerformanceTestAttribute
 * and switches to Started. Timers and RecordSample add samples to groups created on first use by
 * name. FinishMeasurements may print, then discards groups and timers and destroys the frame-time
 * GameObject. Recording never checks the state, but PrintSamples, GetTestResult and
 * FinishMeasurements throw while it is Finished. Results are serialized with JsonUtility after a
 * fixed text header.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.PerformanceTesting
{
    internal class PerformanceTestMeasurement
    {
        private enum State
        {
            Started,
            Finished
        }

        public List<PerformanceTestSampleGroup> SampleGroups { get; private set; }

        public string TestCategory;
        public string TestVersion;

        private GameObject m_MeasurementGameObject;

        private Dictionary<string, TimeWatch> m_TimeWatches;
        private bool m_PrintSamples;

        /// <summary>
        /// Starts as Finished, so finishing or reading results before any InitializeMeasurements
        /// throws.
        /// </summary>
        private State m_MeasurementState;

        public PerformanceTestMeasurement()
        {
            m_MeasurementState = State.Finished;
            m_PrintSamples = false;
            m_TimeWatches = new Dictionary<string, TimeWatch>();
            SampleGroups = new List<PerformanceTestSampleGroup>();
        }

        public void InitializeMeasurements<T>() where T : class
        {
            // A second Start during a running test is ignored and keeps the first test's attribute
            // values.
            if (m_MeasurementState == State.Started)
                return;

            var testType = typeof(T);
            var attr = Attribute.GetCustomAttribute(testType, typeof(PerformanceTestAttribute)) as
                PerformanceTestAttribute;
            if (attr == null)
            {
                throw new NotPerformanceTestException(testType);
            }

            // Overwrites any TestCategory or TestVersion set through PerformanceTest before Start.
            TestCategory = attr.Category;
            TestVersion = attr.Version;
            m_PrintSamples = attr.PrintSamples;

            m_MeasurementState = State.Started;
        }

        public void FinishMeasurements()
        {
            if (m_MeasurementState == State.Finished)
            {
                throw new InvalidPerformanceTestState("PerformanceTest measurements not started");
            }

            // Printing happens while the state is still Started and before the lists are replaced,
            // so PrintSamples does not throw here.
            if (m_PrintSamples)
            {
                PrintSamples();
            }

            // Replacing the collections leaves any list obtained earlier from SampleGroups
            // unchanged.
            SampleGroups = new List<PerformanceTestSampleGroup>();

            m_TimeWatches = new Dictionary<string, TimeWatch>();

            m_MeasurementState = State.Finished;

            // Unity defers Destroy to the end of the current frame, so a FrameTimeMeasurement that
            // called End still finishes its Update.
            if (m_MeasurementGameObject != null)
                UnityEngine.Object.Destroy(m_MeasurementGameObject);
        }

        public FrameTimeMeasurement MeasureFrameTime(int frameCount)
        {
            // Each call replaces the tracked object; FinishMeasurements destroys only the one
            // stored here.
            m_MeasurementGameObject = new GameObject("FrameTimeMeasurementGameObject");
            var frametimeMeasurementComp = m_MeasurementGameObject.AddComponent<FrameTimeMeasurement>();
            frametimeMeasurementComp.SetFrameCount(frameCount);
            return frametimeMeasurementComp;
        }

        public void StartTimer(string sampleGroup)
        {
            TimeWatch timeWatch = GetTimeWatchForSampleGroup(sampleGroup);
            if (timeWatch.IsRunning)
            {
                throw new InvalidPerformanceTestState("PerformanceTest timer already started for: " + sampleGroup);
            }
            timeWatch.Start();
        }

        public void RecordElapsedTime(string sampleGroup, float multiplier)
        {
            // Unlike StartTimer, this creates no watch; both checks give the same error, whether
            // the name was never used or its watch is stopped.
            if (!m_TimeWatches.ContainsKey(sampleGroup))
            {
                throw new InvalidPerformanceTestState("PerformanceTest timer not started for: " + sampleGroup);
            }

            TimeWatch timeWatch = m_TimeWatches[sampleGroup];

            if (!timeWatch.IsRunning)
            {
                throw new InvalidPerformanceTestState("PerformanceTest timer not started for: " + sampleGroup);
            }

            timeWatch.Stop();

            // Context is attached only when both parts are set by SetContextForTimer, and it
            // repeats on every sample until changed.
            if (timeWatch.ContextName != null && timeWatch.ContextValue != null)
            {
                RecordSample(sampleGroup, timeWatch.Delta * multiplier, timeWatch.ContextName, timeWatch.ContextValue);
            }
            else
            {
                RecordSample(sampleGroup, timeWatch.Delta * multiplier);
            }
            // Restarting right after recording makes calls measure back-to-back intervals: started
            // at 100 ms and recorded at 116 and 133 ms, the samples are 16 and 17 ms.
            timeWatch.Start();
        }

        public void SetContextForTimer(string sampleGroup, string context, string contextValue)
        {
            var timeWatch = GetTimeWatchForSampleGroup(sampleGroup);

            timeWatch.ContextName = context;
            timeWatch.ContextValue = contextValue;
        }

        public void DefineSampleGroup(string sampleGroupName, AggregationType aggregationType, double percentile, double threshold, bool increaseIsBetter)
        {
            // Finds the group by name or builds a new one; the Contains check then adds only a
            // newly built group, keeping names unique in the list.
            var sampleGroup =  SampleGroups.Any(sg => sg.name == sampleGroupName) ?
                SampleGroups.First(sg => sg.name == sampleGroupName) : new PerformanceTestSampleGroup { name = sampleGroupName };
            if (!SampleGroups.Contains(sampleGroup))
                SampleGroups.Add(sampleGroup);

            sampleGroup.increaseIsBetter = increaseIsBetter;
            sampleGroup.aggregationType = aggregationType;
            sampleGroup.percentile = percentile;
            // Settings are overwritten on every call; samples already in the group are kept.
            sampleGroup.threshold = threshold;
        }

        public void RecordSample(string sampleGroupName, double value)
        {
            // A sample for an undefined name creates a group with the constructor defaults:
            // Median, 0.1 threshold, increaseIsBetter false.
            var sampleGroup = SampleGroups.Any(sg => sg.name == sampleGroupName) ?
                SampleGroups.First(sg => sg.name == sampleGroupName) : new PerformanceTestSampleGroup { name = sampleGroupName };
            if(!SampleGroups.Contains(sampleGroup))
                SampleGroups.Add(sampleGroup);

            sampleGroup.samples.Add(new PerformanceTestSample { value = value });
        }

        public void RecordSample(string sampleGroupName, double value, string context, string contextValue)
        {
            var sampleGroup = SampleGroups.Any(sg => sg.name == sampleGroupName) ?
                SampleGroups.First(sg => sg.name == sampleGroupName) : new PerformanceTestSampleGroup { name = sampleGroupName };
            if (!SampleGroups.Contains(sampleGroup))
                SampleGroups.Add(sampleGroup);

            sampleGroup.samples.Add(new PerformanceTestSample
            {
                value = value, contextName = context, contextValue = contextValue
            });
        }

        public string GetTestCategory()
        {
            return TestCategory;
        }

        public void SetTestCategory(string category)
        {
            TestCategory = category;
        }

        public string GetTestVersion()
        {
            return TestVersion;
        }

        public void SetTestVersion(string version)
        {
            TestVersion = version;
        }

        public void PrintSamples()
        {
            if (m_MeasurementState == State.Finished)
            {
                throw new InvalidPerformanceTestState("PerformanceTest measurements not started");
            }

            String message = "";

            // Each group becomes one line: its name, the context name of its first sample that has
            // one, then each sample to one decimal place.
            foreach (string sampleGroupName in SampleGroups.Select(sg=>sg.name))
            {
                if (SampleGroups.Any(sg => sg.name == sampleGroupName))
                {
                    PerformanceTestSampleGroup sampleGroup = SampleGroups.First(sg => sg.name == sampleGroupName);

                    if (sampleGroup.samples.Any(s => s.contextName != null))
                    {
                        PerformanceTestSample context = sampleGroup.samples.First(s => s.contextName != null);
                        // Only the first context name found goes in the header, even if samples
                        // carry different ones.
                        message += sampleGroupName + " [" + context.contextName + ": value]: ";

                    }
                    else
                    {
                        message += sampleGroupName + ": ";
                    }
                    
                    foreach (PerformanceTestSample sample in sampleGroup.samples )
                    {
                        if (sample.contextValue != null)
                        {
                            // For example: FrameTime [FrameNumber: value]: [1:16.7], [2:16.5]
                            message += "[" + sample.contextValue + ":" + sample.value.ToString("F1") + "], ";
                        }
                        else
                        {
                            message += sample.value.ToString("F1") + ", ";
                        }
                    }
                    // Removes the trailing separator; a group with no samples leaves a line ending
                    // in the colon.
                    message = message.TrimEnd(',', ' ');
                    message += "\n";
                }
            }
            // Logs the readable text, then the same JSON that GetTestResult returns.
            Debug.Log(message);
            Debug.Log(CreateTestResultJson());
        }

        public string GetTestResult()
        {
            if (m_MeasurementState == State.Finished)
            {
                throw new InvalidPerformanceTestState("PerformanceTest measurements not started");
            }

            return CreateTestResultJson();
        }

        private string CreateTestResultJson()
        {
            // Both PrintSamples and GetTestResult produce JSON preceded by this prefix.
            const string testResultHeader = "##performancetestresult:";

            // xrDeviceModel is left unset.
            PerformanceTestSystemInfo systemInfo = new PerformanceTestSystemInfo
            {
                operatingSystem = SystemInfo.operatingSystem,
                deviceModel = SystemInfo.deviceModel,
                deviceName = SystemInfo.deviceName,
                processorType = SystemInfo.processorType,
                processorCount = SystemInfo.processorCount,
                graphicsDeviceName = SystemInfo.graphicsDeviceName,
                systemMemorySize = SystemInfo.systemMemorySize
            };

            PerformanceTestResult testResult = new PerformanceTestResult
            {
                testVersion = TestVersion,
                testCategory = TestCategory,
                sampleGroups = SampleGroups,
                systemInfo = systemInfo
            };

            return testResultHeader + JsonUtility.ToJson(testResult);
        }

        /// <summary>
        /// Creates and stores a stopped watch on first lookup, so StartTimer, SetContextForTimer
        /// and TimeMeasurement share one watch per name until FinishMeasurements replaces the
        /// dictionary.
        /// </summary>
        public TimeWatch GetTimeWatchForSampleGroup(string sampleGroup)
        {
            TimeWatch timeWatch;
            if (!m_TimeWatches.ContainsKey(sampleGroup))
            {
                timeWatch = new TimeWatch();
                m_TimeWatches.Add(sampleGroup, timeWatch);
            }
            else
            {
                timeWatch = m_TimeWatches[sampleGroup];
            }
            return timeWatch;
        }
    }
}
