/*
 * Defines the two exceptions the framework throws and the serializable classes that JsonUtility
 * turns into the result string. A result holds category, version, machine information and sample
 * groups; each group holds its settings and a list of samples with optional context.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.PerformanceTesting
{
    public class NotPerformanceTestException : Exception
    {
        public NotPerformanceTestException(Type type) : base(type.FullName + " does not have PerformanceTest attribute") {}
    }

    public class InvalidPerformanceTestState : Exception
    {
        public InvalidPerformanceTestState(String message) : base(message) {}
    }

    [Serializable]
    internal class PerformanceTestResult
    {
        public string testCategory;
        public string testVersion;
        public PerformanceTestSystemInfo systemInfo;
        public List<PerformanceTestSampleGroup> sampleGroups;
    }

    [Serializable]
    internal class PerformanceTestSystemInfo
    {
        public string operatingSystem;
        public string deviceModel;
        public string deviceName;
        public string processorType;
        public int processorCount;
        public string graphicsDeviceName;
        public int systemMemorySize;
        public string xrDeviceModel;
    }

    [Serializable]
    internal class PerformanceTestSample
    {
        public double value;
        public string contextName;
        public string contextValue;
    }

    [Serializable]
    internal class PerformanceTestSampleGroup
    {
        /// <summary>
        /// Group names are the lookup keys in PerformanceTestMeasurement and are kept unique within
        /// a result.
        /// </summary>
        public string name;
        public double threshold;

        public bool increaseIsBetter;

        public AggregationType aggregationType;

        /// <summary>
        /// Stored with aggregationType; the DefineSampleGroup overload without a percentile stores
        /// 0 here.
        /// </summary>
        public double percentile;

        public List<PerformanceTestSample> samples;

        /// <summary>
        /// These defaults apply to groups created implicitly by RecordSample; DefineSampleGroup
        /// overwrites all of these settings and percentile.
        /// </summary>
        public PerformanceTestSampleGroup()
        {
            samples = new List<PerformanceTestSample>();
            threshold = 0.1;// 10% difference from previous is significant
            increaseIsBetter = false;
            aggregationType = AggregationType.Median;
        }
    }

    public enum AggregationType
    {
        Average,
        Min,
        Max,
        Median,
        Percentile
    }
}
