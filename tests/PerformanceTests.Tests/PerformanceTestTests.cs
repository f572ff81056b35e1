using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using UnityEngine;
using UnityEngine.PerformanceTesting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PerformanceTests.Tests
{
    /// <summary>
    /// Carries no PrintSamples, so End on it writes nothing, as the printing test checks.
    /// </summary>
    [PerformanceTest(Category = "Quiet", Version = "1")]
    class QuietTest
    {
    }

    /// <summary>
    /// PrintSamples makes End write the sample listing and the result, as the printing test checks.
    /// </summary>
    [PerformanceTest(Category = "Printing", Version = "2", PrintSamples = true)]
    class PrintingTest
    {
    }

    /// <summary>
    /// Has no PerformanceTest attribute, so Start&lt;NotATest&gt; must throw
    /// NotPerformanceTestException.
    /// </summary>
    class NotATest
    {
    }

    /// <summary>
    /// Starts its own test in Awake, so adding the script to a GameObject is enough to begin
    /// measuring under category Script and version 3.
    /// </summary>
    [PerformanceTest(Category = "Script", Version = "3")]
    class StartingScript : MonoBehaviour
    {
        void Awake()
        {
            PerformanceTest.Start(this);
        }
    }

    public class PerformanceTestTests : IDisposable
    {
        /// <summary>
        /// Every result string begins with this prefix, and the JSON object follows it directly.
        /// </summary>
        const string k_Header = "##performancetestresult:";

        /// <summary>
        /// xUnit calls this after every test. End throws InvalidPerformanceTestState when no test
        /// is running, which is expected for tests that already ended, so only that exception is
        /// swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                PerformanceTest.End();
            }
            catch (InvalidPerformanceTestState)
            {
            }
        }

        static JsonElement Parse(string result)
        {
            // Fails with a clear message when the header is missing, before JSON parsing could
            // fail less clearly.
            Assert.StartsWith(k_Header, result);
            return JsonDocument.Parse(result.Substring(k_Header.Length)).RootElement;
        }

        static JsonElement[] Samples(string groupName)
        {
            // Single demands exactly one group of that name, so a missing or duplicated group
            // fails the test.
            return Parse(PerformanceTest.GetTestResult()).GetProperty("sampleGroups").EnumerateArray()
                .Single(group => group.GetProperty("name").GetString() == groupName).GetProperty("samples").EnumerateArray().ToArray();
        }

        static void AssertSample(JsonElement sample, string contextName, string contextValue)
        {
            // A sample recorded without context gives null for both properties, so pass null to
            // check that case.
            Assert.Equal(contextName, sample.GetProperty("contextName").GetString());
            Assert.Equal(contextValue, sample.GetProperty("contextValue").GetString());
        }

        static string Settings(JsonElement group)
        {
            // Joins the four settings in this order. For example, a Max group defined with
            // threshold 0.2 and increaseIsBetter true gives the Max number, then 0,0.2,True: the
            // enum is a number and an unset percentile is 0.
            return string.Join(",", new[] { "aggregationType", "percentile", "threshold", "increaseIsBetter" }
                .Select(setting => group.GetProperty(setting).ToString()));
        }

        static string CaptureOutput(Action action)
        {
            TextWriter standardOutput = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(standardOutput);
            }
            return output.ToString();
        }

        static void AssertCategoryAndVersion(string category, string version)
        {
            JsonElement result = Parse(PerformanceTest.GetTestResult());
            Assert.Equal(category, result.GetProperty("testCategory").GetString());
            Assert.Equal(version, result.GetProperty("testVersion").GetString());
        }

        [Fact]
        public void Start_TakesCategoryAndVersionFromTheAttribute_AndRejectsAClassWithout()
        {
            PerformanceTest.Start<QuietTest>();
            AssertCategoryAndVersion("Quiet", "1");
            PerformanceTest.End();

            // The attribute is read from the instance's class. Awake never runs here, because the
            // script is made with new and not added to a GameObject.
            PerformanceTest.Start(new StartingScript());
            AssertCategoryAndVersion("Script", "3");
            PerformanceTest.End();

            Assert.Throws<NotPerformanceTestException>(() => PerformanceTest.Start<NotATest>());
        }

        [Fact]
        public void CategoryAndVersion_SetAfterStart_ShowInTheResult()
        {
            PerformanceTest.Start<QuietTest>();
            // Both values stay settable after Start, and the result shows them instead of the
            // attribute's; Dispose ends this test.
            PerformanceTest.TestCategory = "Renamed";
            PerformanceTest.TestVersion = "9";

            AssertCategoryAndVersion("Renamed", "9");
        }

        [Fact]
        public void NamedTimer_RecordsEachCallWithMultiplierAndContext_AndKeepsTiming()
        {
            PerformanceTest.Start<QuietTest>();
            PerformanceTest.StartTimer("Timer");
            // A second StartTimer on a name that is still running throws.
            Assert.Throws<InvalidPerformanceTestState>(() => PerformanceTest.StartTimer("Timer"));
            Thread.Sleep(5);
            // 5 ms of sleep times multiplier 2 must give at least 10, so the value is in
            // milliseconds or finer units, scaled by the multiplier.
            PerformanceTest.RecordElapsedTime("Timer", 2.0f);
            // Context set now applies only to later records: the first sample keeps null context,
            // and the second gets Step 2.
            PerformanceTest.SetContextForTimer("Timer", "Step", "2");
            // No StartTimer comes between the records, so the timer keeps running after a record;
            // multiplier 0 makes the value exactly 0.0.
            PerformanceTest.RecordElapsedTime("Timer", 0.0f);

            JsonElement[] samples = Samples("Timer");
            Assert.Equal(2, samples.Length);
            Assert.True(samples[0].GetProperty("value").GetDouble() >= 10.0);
            AssertSample(samples[0], null, null);
            Assert.Equal(0.0, samples[1].GetProperty("value").GetDouble());
            AssertSample(samples[1], "Step", "2");

            // Recording a name that was never started throws.
            Assert.Throws<InvalidPerformanceTestState>(() => PerformanceTest.RecordElapsedTime("Never"));
            // Setting context on an idle timer is allowed but does not start it, so the record
            // after it still throws.
            PerformanceTest.SetContextForTimer("Idle", "Step", "1");
            Assert.Throws<InvalidPerformanceTestState>(() => PerformanceTest.RecordElapsedTime("Idle"));
        }

        [Fact]
        public void MeasureTime_RecordsOneSampleABlock_AndCannotNestTheSameName()
        {
            PerformanceTest.Start<QuietTest>();
            // Leaving the block records one sample; again, 5 ms times 2 gives at least 10.
            using (PerformanceTest.MeasureTime("Scope", 2.0f))
            {
                Thread.Sleep(5);
            }
            using (PerformanceTest.MeasureTime("Scope", 0.0f))
            {
                // A second scope of the same name inside the first throws, and the outer scope
                // still records on leaving, giving two samples in all.
                Assert.Throws<InvalidPerformanceTestState>(() => PerformanceTest.MeasureTime("Scope"));
            }

            JsonElement[] samples = Samples("Scope");
            Assert.Equal(2, samples.Length);
            Assert.True(samples[0].GetProperty("value").GetDouble() >= 10.0);
            Assert.Equal(0.0, samples[1].GetProperty("value").GetDouble());
        }

        [Fact]
        public void SampleGroups_KeepTheirSettings_AndRecordSamplesInOrder()
        {
            PerformanceTest.Start<QuietTest>();
            // This overload takes no percentile, which the result shows as 0.
            PerformanceTest.DefineSampleGroup("Defined", AggregationType.Max, 0.2, true);
            PerformanceTest.DefineSampleGroup("Ranked", AggregationType.Percentile, 0.95, 0.3, false);
            PerformanceTest.RecordSample("Defined", 1.0);
            PerformanceTest.RecordSample("Defined", 2.0, "Size", "small");
            // Recording to an unknown name creates the group at the end of the list; its settings
            // are left unchecked here.
            PerformanceTest.RecordSample("New", 3.0, "Size", "big");
            PerformanceTest.RecordSample("Late", 4.0);
            // Defining a group that already has samples keeps its place and its sample but takes
            // the new settings.
            PerformanceTest.DefineSampleGroup("Late", AggregationType.Min, 0.5, false);

            JsonElement[] groups = Parse(PerformanceTest.GetTestResult()).GetProperty("sampleGroups").EnumerateArray().ToArray();
            // Groups appear in the order they were first defined or sampled, not by name.
            Assert.Equal(new[] { "Defined", "Ranked", "New", "Late" }, groups.Select(group => group.GetProperty("name").GetString()));
            Assert.Equal((int)AggregationType.Max + ",0,0.2,True", Settings(groups[0]));
            Assert.Equal((int)AggregationType.Percentile + ",0.95,0.3,False", Settings(groups[1]));
            Assert.Equal((int)AggregationType.Min + ",0,0.5,False", Settings(groups[3]));

            JsonElement[] defined = Samples("Defined");
            Assert.Equal(new[] { 1.0, 2.0 }, defined.Select(sample => sample.GetProperty("value").GetDouble()));
            AssertSample(defined[0], null, null);
            AssertSample(defined[1], "Size", "small");
            AssertSample(Samples("New").Single(), "Size", "big");
            Assert.Equal(4.0, Samples("Late").Single().GetProperty("value").GetDouble());
        }

        [Fact]
        public void GetTestResult_HoldsSystemInfoAndGroups_OnlyWhileMeasuring()
        {
            // Before any Start, and again after End, there is no result to read.
            Assert.Throws<InvalidPerformanceTestState>(() => PerformanceTest.GetTestResult());
            PerformanceTest.Start<QuietTest>();
            PerformanceTest.RecordSample("Group", 1.0);

            JsonElement result = Parse(PerformanceTest.GetTestResult());
            JsonElement systemInfo = result.GetProperty("systemInfo");
            Assert.Equal(Environment.ProcessorCount, systemInfo.GetProperty("processorCount").GetInt32());
            Assert.NotEmpty(systemInfo.GetProperty("operatingSystem").GetString());
            Assert.True(systemInfo.GetProperty("systemMemorySize").GetInt32() > 0);
            Assert.Equal("Group", result.GetProperty("sampleGroups")[0].GetProperty("name").GetString());

            PerformanceTest.End();
            Assert.Throws<InvalidPerformanceTestState>(() => PerformanceTest.GetTestResult());
        }

        [Fact]
        public void Printing_ListsEachGroupThenTheResult_AndEndPrintsOnlyWhenTheAttributeAsks()
        {
            // Printing with no running test throws.
            Assert.Throws<InvalidPerformanceTestState>(() => PerformanceTest.PrintRecordedSamples());
            PerformanceTest.Start<QuietTest>();
            PerformanceTest.RecordSample("Plain", 1.0);
            PerformanceTest.RecordSample("Plain", 2.0);
            PerformanceTest.RecordSample("Frames", 1.0, "Frame", "1");
            PerformanceTest.RecordSample("Frames", 2.5, "Frame", "2");

            // Traced output: a plain group prints its values to one decimal, separated by commas.
            // A group with context names its context and pairs each value with its context value,
            // as [1:1.0]. Each group line ends in \n, and the listing and the result each end in
            // Environment.NewLine.
            Assert.Equal("Plain: 1.0, 2.0\nFrames [Frame: value]: [1:1.0], [2:2.5]\n" + Environment.NewLine
                + PerformanceTest.GetTestResult() + Environment.NewLine, CaptureOutput(PerformanceTest.PrintRecordedSamples));
            Assert.Empty(CaptureOutput(PerformanceTest.End));

            PerformanceTest.Start<PrintingTest>();
            PerformanceTest.RecordSample("Plain", 1.0);
            // Read before End, since GetTestResult throws once the test has ended.
            string result = PerformanceTest.GetTestResult();
            Assert.Equal("Plain: 1.0\n" + Environment.NewLine + result + Environment.NewLine, CaptureOutput(PerformanceTest.End));
        }

        [Fact]
        public void End_RaisesOnTestEndedWithTheResult_ThenClearsSamplesAndTimers()
        {
            PerformanceTest.Start<QuietTest>();
            PerformanceTest.StartTimer("Timer");
            PerformanceTest.RecordSample("Group", 1.0);
            string resultAtEnd = null;
            // The handler reads the result from inside End, where it must still hold the recorded
            // groups.
            PerformanceTest.PerformanceTestCallbackFunction onEnded = () => resultAtEnd = PerformanceTest.GetTestResult();
            PerformanceTest.onTestEnded += onEnded;
            try
            {
                PerformanceTest.End();
            }
            finally
            {
                // onTestEnded is static, so the handler is removed even on failure to keep it from
                // firing in later tests.
                PerformanceTest.onTestEnded -= onEnded;
            }

            Assert.Equal("Group", Parse(resultAtEnd).GetProperty("sampleGroups")[0].GetProperty("name").GetString());
            // After End no test is running, so a second End throws.
            Assert.Throws<InvalidPerformanceTestState>(() => PerformanceTest.End());
            PerformanceTest.Start<QuietTest>();
            // A fresh Start begins with none of the ended test's groups.
            Assert.Equal(0, Parse(PerformanceTest.GetTestResult()).GetProperty("sampleGroups").GetArrayLength());
            // This would throw if the timer started before End were still running, so End clears
            // timers too.
            PerformanceTest.StartTimer("Timer");
        }

        [Fact]
        public void MeasureFrameTime_RecordsEachFrame_AndEndsAtTheLast()
        {
            const int frameCount = 3;
            PerformanceTest.Start<QuietTest>();
            FrameTimeMeasurement measurement = PerformanceTest.MeasureFrameTime(frameCount);
            int frame = 0;
            int updates = 0;
            int endedAtFrame = -1;
            JsonElement[] frameTimes = null;
            JsonElement[] totalTimes = null;
            // Counts every call of the per-frame callback.
            measurement.onMeasurementUpdate = () => updates++;
            PerformanceTest.PerformanceTestCallbackFunction onEnded = () =>
            {
                // Notes which loop pass ended the test and reads the samples while the result is
                // still available.
                endedAtFrame = frame;
                frameTimes = Samples("FrameTime");
                totalTimes = Samples("TotalTime");
            };
            PerformanceTest.onTestEnded += onEnded;
            try
            {
                // Plays six frames, two more than the four the measurement uses, to show that
                // nothing happens after it ends.
                for (frame = 0; frame <= frameCount + 2; frame++)
                    GameObject.PlayFrame();
            }
            finally
            {
                PerformanceTest.onTestEnded -= onEnded;
            }

            // Traced: loop pass 3 is the fourth PlayFrame, so the test ends there. The callback
            // ran on all four of those frames and on none after.
            Assert.Equal(frameCount, endedAtFrame);
            Assert.Equal(frameCount + 1, updates);
            // There are three FrameTime samples numbered 1 to 3 under FrameNumber, against one
            // TotalTime sample for the whole run.
            Assert.Equal(new[] { "1", "2", "3" }, frameTimes.Select(sample => sample.GetProperty("contextValue").GetString()));
            AssertSample(frameTimes[0], "FrameNumber", "1");
            Assert.Single(totalTimes);
            // Compares equal to null through Object's operator, so the measurement must have been
            // destroyed when the test ended.
            Assert.True(measurement == null);
        }

        [Fact]
        public void MonoBehaviourPerformanceTest_AddsTheScript_AndWaitsUntilItsTestEnds()
        {
            // Right after construction the script's Awake has started its test, as the category
            // and version show.
            var wait = new MonoBehaviourPerformanceTest<StartingScript>();
            AssertCategoryAndVersion("Script", "3");
            GameObject.PlayFrame();
            // A frame alone does not end the test, so the instruction keeps a coroutine waiting
            // until End.
            Assert.True(wait.keepWaiting);

            PerformanceTest.End();
            Assert.False(wait.keepWaiting);
        }
    }
}
