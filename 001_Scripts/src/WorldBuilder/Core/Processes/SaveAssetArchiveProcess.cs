/*
 * Reads the asset export list, then writes a zip in which each imported asset found in the
 * AssetDatabase becomes an inner zip of its folder's files. The outer archive stays open across
 * frames while one asset is packed per frame.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using Daltavio.Processes;
using Newtonsoft.Json;
using Scripts.Serialization;
using WorldBuilder.AssetManagment;
using WorldBuilder.Plugins.Serialization;

namespace WorldBuilder.Core.Processes
{
    /// <summary>
    /// Packs each listed asset that is not built-in: the files of its folder as an inner zip named
    /// AssetFilename at the archive's root.
    /// </summary>
    public class SaveAssetArchiveProcess : Process
    {
        private readonly string m_OutputZipPath;
        private readonly string m_AssetExportListPath;

        public SaveAssetArchiveProcess(string outputZipPath, string assetExportListPath) : base($"Save Asset Archive to: {outputZipPath}")
        {
            m_OutputZipPath = outputZipPath;
            m_AssetExportListPath = assetExportListPath;
        }

        protected override IEnumerator ProcessFunc()
        {
            // No reference provider is given, so any script component in the list is read as a
            // DefaultComponent.
            var exportList = JsonConvert.DeserializeObject<AssetExportList>(File.ReadAllText(m_AssetExportListPath), JsonSerializationHelper.CreateJsonSerializerSettingsWithDataComponents(null));
            // FileMode.Create overwrites an existing archive; disposing the ZipArchive also closes
            // the file stream.
            using (var archive = new ZipArchive(new FileStream(m_OutputZipPath, FileMode.Create), ZipArchiveMode.Create))
            {
                foreach (AssetExportEntry entry in exportList.Assets)
                {
                    // Guid.Parse throws on a malformed guid, and that fails the whole step.
                    Asset asset = AssetDatabase.Instance.Search(Guid.Parse(entry.Guid));
                    if (asset == null || asset.IsBuiltIn)
                    {
                        continue;
                    }

                    using (Stream innerStream = archive.CreateEntry(entry.AssetFilename).Open())
                    using (var innerArchive = new ZipArchive(innerStream, ZipArchiveMode.Create))
                    {
                        foreach (string filePath in FilePathUtility.GetFilePaths(asset.FolderPath, "*.*", false))
                        {
                            // Only the file name is kept, so the entries sit at the inner zip's
                            // root.
                            innerArchive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
                        }
                    }

                    yield return null;
                }
            }

            // Progress goes from 0 to 1 only after the archive is closed.
            ChangeProgress(1f);
        }
    }
}
