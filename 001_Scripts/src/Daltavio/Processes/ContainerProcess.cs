using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Daltavio.Processes
{
    /// <summary>
    /// Runs its steps as a chain: each step starts once its dependency has finished, and the
    /// container finishes when all have. A step whose dependency failed, or was skipped for that
    /// reason, is never started. The container counts as failed when a step failed or was skipped.
    /// </summary>
    public class ContainerProcess : Process
    {
        private readonly List<(Process Step, Process Dependency)> m_Steps = new List<(Process, Process)>();

        public ContainerProcess(string name) : base(name)
        {
        }

        public void Add(Process process, Process dependency = null)
        {
            m_Steps.Add((process, dependency));
        }

        protected override IEnumerator ProcessFunc()
        {
            while (true)
            {
                foreach (var (step, dependency) in m_Steps)
                {
                    if (step.IsStarted || (dependency != null && !dependency.IsFinished()))
                    {
                        continue;
                    }

                    if (dependency != null && dependency.HasFailed)
                    {
                        step.Skip();
                    }
                    else
                    {
                        step.Start();
                    }
                }

                ChangeProgress(m_Steps.Count == 0 ? 1f : m_Steps.Average(s => s.Step.IsFinished() ? 1f : s.Step.Progress));
                if (m_Steps.All(s => s.Step.IsFinished()))
                {
                    HasFailed = m_Steps.Any(s => s.Step.HasFailed);
                    yield break;
                }

                yield return null;
            }
        }
    }
}
