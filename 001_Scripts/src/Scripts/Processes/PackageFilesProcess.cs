using System.Collections;
using System.IO;
using System.IO.Compression;
using Daltavio.Processes;
using UnityEngine;

namespace Scripts.Processes
{
    /// <summary>
    /// Zips every file under the source folder, including subfolders, into one archive, then
    /// deletes the source folder. The folder is consumed by this step.
    /// </summary>
    public class PackageFilesProcess : Process
    {
        private readonly string m_SourceFolderPath;
        private readonly string m_OutputZipPath;

        public PackageFilesProcess(string sourceFolderPath, string outputZipPath) : base($"Package Files from: {sourceFolderPath} to: {outputZipPath}")
        {
            m_SourceFolderPath = sourceFolderPath;
            m_OutputZipPath = outputZipPath;
        }
        
        protected override IEnumerator ProcessFunc()
        {
            // Ensure the source folder exists
            if (!Directory.Exists(m_SourceFolderPath))
            {
                throw new DirectoryNotFoundException($"Source folder not found: {m_SourceFolderPath}");
            }

            // Ensure the output directory exists
            string outputDir = Path.GetDirectoryName(m_OutputZipPath);
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            // Get total file count for progress tracking
            int totalFiles = Directory.GetFiles(m_SourceFolderPath, "*", SearchOption.AllDirectories).Length;
            int processedFiles = 0;

            // Create the zip archive
            using (var zipToCreate = new FileStream(m_OutputZipPath, FileMode.Create))
            using (var archive = new ZipArchive(zipToCreate, ZipArchiveMode.Create))
            {
                var files = Directory.GetFiles(m_SourceFolderPath, "*", SearchOption.AllDirectories);
                foreach (var filePath in files)
                {
                    // Create a relative path for the zip entry
                    string relativePath = Path.GetRelativePath(m_SourceFolderPath, filePath);

                    // Add the file to the zip archive
                    archive.CreateEntryFromFile(filePath, relativePath);

                    // Update progress
                    ChangeProgress((float)(++processedFiles) / totalFiles);
                    // Yields once per file to spread the work over frames. Progress for 4 files
                    // goes 0.25, 0.5, 0.75, 1.
                    yield return null;
                }
            }

            // Delete the source directory after processing
            Directory.Delete(m_SourceFolderPath, true);

            ChangeProgress(1f); // Mark progress as complete
            
        }
    }
}
