using System;
using UnityEngine;
using UnityEngine.PerformanceTesting;

namespace FrameTimeExample
{
    /// <summary>
    /// A script under test: measures the time of 5 frames, and of the work it does in each.
    /// </summary>
    [PerformanceTest(Category = "Example", Version = "1.0", PrintSamples = true)]
    public class SquareRootPerformanceTest : MonoBehaviour
    {
        const int k_FrameCount = 5;
        const string k_SampleGroupSquareRoots = "SquareRoots";

        void Awake()
        {
            PerformanceTest.Start(this);
            // Reports the 0.9 percentile of the SquareRoots samples, with threshold 0.05; false is
            // the increaseIsBetter argument.
            PerformanceTest.DefineSampleGroup(k_SampleGroupSquareRoots, AggregationType.Percentile, 0.9, 0.05, false);
            // The callback runs once more than the frame count (see the frame-time test), so 5
            // frames give 6 SquareRoots samples.
            PerformanceTest.MeasureFrameTime(k_FrameCount).onMeasurementUpdate = SumSquareRoots;
        }

        void SumSquareRoots()
        {
            using (PerformanceTest.MeasureTime(k_SampleGroupSquareRoots))
            {
                double sum = 0.0;
                for (int i = 0; i < 100000; i++)
                    sum += Math.Sqrt(i);
            }
        }
    }

    /// <summary>
    /// Plays the part of Unity's test runner: a test's coroutine yields the instruction, and the engine plays
    /// frames while it keeps waiting.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            var test = new MonoBehaviourPerformanceTest<SquareRootPerformanceTest>();
            // The test ends itself after its last measured frame, which stops this loop.
            while (test.keepWaiting)
            {
                GameObject.PlayFrame();
            }
        }
    }
}
