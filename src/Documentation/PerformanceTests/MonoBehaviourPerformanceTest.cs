using UnityEngine;

namespace UnityEngine.PerformanceTesting
{
    /// <summary>
    /// Measures frame time and provides simple test synchronization.
    /// In order to keep time measurement smaller than full frame time deltas,
    /// PerformanceTest.StartTimer(k_TimerFrameTime) is only called once, during first Update call. Similarily
    /// PerformanceTest.RecordElapsedTime(k_TimerFrameTime) is not called for second Update.
    /// Instead PerformanceTest.RecordElapsedTime(k_TimerFrameTime) is called at the end of third frame update.
    /// </summary>
	public class MonoBehaviourPerformanceTest<T> : CustomYieldInstruction where T : MonoBehaviour
	{
		private bool m_WaitTestToFinish;
        /// <summary>
        /// keepWaiting stays true until PerformanceTest.End raises onTestEnded. A coroutine
        /// yielding this instance therefore resumes only after the test run by the new T component
        /// ends.
        /// </summary>
        public MonoBehaviourPerformanceTest()
		{
			GameObject go = new GameObject("MonoBehaviourPerformanceTest: " + typeof(T).FullName);
			go.AddComponent<T>();
			m_WaitTestToFinish = true;
			PerformanceTest.onTestEnded += FinishTest;
		}

		private void FinishTest()
		{
			m_WaitTestToFinish = false;
		}

		public override bool keepWaiting
		{
			get
			{
				return m_WaitTestToFinish;
			}
		}
	}
}
