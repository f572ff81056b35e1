using System;

namespace UnityEngine.PerformanceTesting
{
    /// <summary>
    /// Required on the type passed to PerformanceTest.Start. Category, Version and PrintSamples are
    /// read once, when measurements start.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Class)]
    public class PerformanceTestAttribute : System.Attribute
    {
        public string Category { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// Print all recorded samples to console when test is finished using PerformanceTest.End method.
        /// </summary>
        public bool PrintSamples { get; set; }

        public PerformanceTestAttribute()
        {
            PrintSamples = false;
        }
    }
}
