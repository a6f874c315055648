using System;
using System.Collections;
using UnityEngine;

namespace Daltavio.Processes
{
    /// <summary>
    /// One step of work spread over frames. Start runs ProcessFunc as a coroutine on a runner object
    /// that survives scene loads. A step that throws is logged and counts as finished and failed.
    /// </summary>
    public abstract class Process
    {
        private readonly string m_Name;

        protected Process(string name)
        {
            m_Name = name;
        }

        public string Name => m_Name;

        public float Progress { get; private set; }

        public bool IsStarted { get; private set; }

        public bool HasFailed { get; protected set; }

        private bool m_IsFinished;

        public bool IsFinished()
        {
            return m_IsFinished;
        }

        public void Start()
        {
            if (IsStarted)
            {
                return;
            }

            IsStarted = true;
            ProcessRunner.Instance.StartCoroutine(Run());
        }

        protected abstract IEnumerator ProcessFunc();

        protected void ChangeProgress(float progress)
        {
            Progress = progress;
        }

        /// <summary>
        /// Marks a step that will never run, because a step it depends on failed.
        /// </summary>
        internal void Skip()
        {
            IsStarted = true;
            HasFailed = true;
            m_IsFinished = true;
        }

        private IEnumerator Run()
        {
            IEnumerator steps = ProcessFunc();
            while (true)
            {
                try
                {
                    if (!steps.MoveNext())
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Process \"{m_Name}\" failed: {e}");
                    HasFailed = true;
                    break;
                }

                yield return steps.Current;
            }

            m_IsFinished = true;
        }

        private class ProcessRunner : MonoBehaviour
        {
            private static ProcessRunner s_Instance;

            public static ProcessRunner Instance
            {
                get
                {
                    if (s_Instance == null)
                    {
                        var runnerObject = new GameObject("ProcessRunner");
                        DontDestroyOnLoad(runnerObject);
                        s_Instance = runnerObject.AddComponent<ProcessRunner>();
                    }

                    return s_Instance;
                }
            }
        }
    }
}
