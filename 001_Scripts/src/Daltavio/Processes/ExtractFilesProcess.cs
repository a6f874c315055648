using System.Collections;
using System.IO;
using System.IO.Compression;

namespace Daltavio.Processes
{
    /// <summary>
    /// Extracts every entry of a zip file into a folder, overwriting files that are there.
    /// </summary>
    public class ExtractFilesProcess : Process
    {
        private readonly string m_ZipPath;
        private readonly string m_Folder;

        public ExtractFilesProcess(string zipPath, string folder) : base($"Extract {zipPath}")
        {
            m_ZipPath = zipPath;
            m_Folder = folder;
        }

        protected override IEnumerator ProcessFunc()
        {
            Directory.CreateDirectory(m_Folder);
            ZipFile.ExtractToDirectory(m_ZipPath, m_Folder, true);
            ChangeProgress(1f);
            yield return null;
        }
    }
}
