/*
 * Copies the logic file from the source path to the target path in one coroutine step, overwriting
 * a target that already exists.
 */
using System.Collections;
using System.IO;
using Daltavio.Processes;

namespace WorldBuilder.Core.Processes
{
    /// <summary>
    /// Copies the logic file when there is one.
    /// </summary>
    public class SaveLogicFileProcess : Process
    {
        private readonly string m_SourcePath;
        private readonly string m_TargetPath;

        public SaveLogicFileProcess(string sourcePath, string targetPath) : base($"Save Logic File to: {targetPath}")
        {
            m_SourcePath = sourcePath;
            m_TargetPath = targetPath;
        }

        protected override IEnumerator ProcessFunc()
        {
            // A missing source is not an error: nothing is copied, and the step still reports full
            // progress.
            if (File.Exists(m_SourcePath))
            {
                File.Copy(m_SourcePath, m_TargetPath, true);
            }

            ChangeProgress(1f);
            yield return null;
        }
    }
}
