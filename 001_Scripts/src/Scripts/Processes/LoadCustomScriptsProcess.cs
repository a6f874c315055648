/*
 * Collects the .cs source files of every CustomCode asset in the export list and passes each set
 * to LoadAssetFromMemoryStreamProcess, one asset at a time. The list comes from the given
 * export-list process when it has a result; otherwise it is read from m_AssetExportListPath.
 * Without an archive path, the files are the top-level .cs files of the asset's AssetDatabase
 * folder. With one, the asset's entry in the archive is a nested zip whose .cs entries are
 * extracted by full path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Daltavio.Processes;
using Scripts.Serialization;
using UnityEngine;
using WorldBuilder.Core;
using WorldBuilder.AssetManagment;
using WorldBuilder.Plugins;
using WorldBuilder.Plugins.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Scripts.Processes
{
    public class LoadCustomScriptsProcess : Process
    {
        private IReferenceProvider m_ReferenceProvider;
        private LoadAssetExportListProcess m_LoadAssetExportListProcess;
        private string m_AssetExportListPath;
        private string m_AssetArchivePath;
        
        /// <summary>
        /// Both paths default to empty. An empty archive path selects the AssetDatabase folder
        /// source, and the export list path is read only when no export list is available from the
        /// process. The process name is the same as LoadLocationDataProcess's.
        /// </summary>
        public LoadCustomScriptsProcess(LoadAssetExportListProcess assetExportListProcess, IReferenceProvider referenceProvider, string assetExportListPath = "", string assetArchivePath = "") : base("Load Location Data")
        {
            m_ReferenceProvider = referenceProvider;
            m_LoadAssetExportListProcess = assetExportListProcess;
            m_AssetExportListPath = assetExportListPath;
            m_AssetArchivePath = assetArchivePath;
        }

        protected override IEnumerator ProcessFunc()
        {
            // Read from AssetExportList, the export-list step's result when one is given, and instantiate any runtime components (custom scripts)
            AssetExportList assetExportList = m_LoadAssetExportListProcess?.AssetExportList ??
                JsonConvert.DeserializeObject<AssetExportList>(File.ReadAllText(m_AssetExportListPath), JsonSerializationHelper.CreateJsonSerializerSettingsWithDataComponents(m_ReferenceProvider));

            // Only CustomCode entries are handled; all other asset types are passed over.
            foreach (var assetExport in assetExportList.Assets)
            {
                // Custom code
                if (assetExport.AssetType == AssetTypes.CustomCode)
                {
                    Dictionary<string, MemoryStream> fileMemoryStreams = new Dictionary<string, MemoryStream>();

                    // Without an archive the .cs files come from the asset's folder in the AssetDatabase
                    if (string.IsNullOrEmpty(m_AssetArchivePath))
                    {
                        // Guid.Parse throws on a malformed guid. Files are taken by name from the
                        // asset's folder and kept only if they end in .cs, a case-sensitive test.
                        Asset asset = AssetDatabase.Instance.Search(Guid.Parse(assetExport.Guid));
                        foreach (var file in GetFilesAsMemoryStreams(asset.FolderPath))
                        {
                            if (file.Key.EndsWith(".cs"))
                            {
                                fileMemoryStreams.Add(file.Key, file.Value);
                            }
                        }
                    }
                    else using (ZipArchive archive = ZipFile.OpenRead(m_AssetArchivePath))
                    {
                        // The entry is looked up by its full name in the archive; when it is
                        // missing, the empty map is still handed to the load process below.
                        ZipArchiveEntry entry = archive.GetEntry(assetExport.AssetFilename);
                        if (entry != null)
                        {
                            // Extract zip file to memory stream
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                using (Stream entryStream = entry.Open())
                                {
                                    entryStream.CopyTo(memoryStream);
                                }
                                // The nested zip is read from this buffer, so the buffer must stay
                                // open until every .cs entry has been copied into its own stream
                                // below.
                                memoryStream.Position = 0;

                                // Find .cs files in the extracted zip
                                using (ZipArchive zipArchive = new ZipArchive(memoryStream, ZipArchiveMode.Read))
                                {
                                    foreach (ZipArchiveEntry zippedFileEntry in zipArchive.Entries)
                                    {
                                        // Keys keep the folder path inside the nested zip, so
                                        // same-named files in different folders stay apart;
                                        // Dictionary.Add throws on a repeated full name.
                                        if (zippedFileEntry.FullName.EndsWith(".cs"))
                                        {
                                            MemoryStream fileMemoryStream = new MemoryStream();
                                            using (Stream zippedFileEntryStream = zippedFileEntry.Open())
                                            {
                                                zippedFileEntryStream.CopyTo(fileMemoryStream);
                                            }

                                            fileMemoryStream.Position = 0;
                                            fileMemoryStreams.Add(zippedFileEntry.FullName, fileMemoryStream);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Load asset from memory streams
                    LoadAssetFromMemoryStreamProcess loadAssetFromMemoryStreamProcess =
                        new LoadAssetFromMemoryStreamProcess(assetExport.Guid, fileMemoryStreams, assetExport.AssetType, m_ReferenceProvider, assetExport.AssetFilename);
                    loadAssetFromMemoryStreamProcess.Start();

                    // Wait for process to finish
                    yield return new WaitUntil(() => loadAssetFromMemoryStreamProcess.IsFinished());
                }
            }

            ChangeProgress(1f);
            yield return null;
        }
        
        /// <summary>
        /// Reads every file directly in folderPath, not its subfolders, fully into a MemoryStream
        /// keyed by file name; each stream starts at position 0. A missing folder throws
        /// DirectoryNotFoundException, and an empty folder gives an empty map.
        /// </summary>
        public static Dictionary<string, MemoryStream> GetFilesAsMemoryStreams(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                throw new DirectoryNotFoundException($"The folder path '{folderPath}' does not exist.");
            }

            Dictionary<string, MemoryStream> fileMemoryStreams = new Dictionary<string, MemoryStream>();

            string[] filePaths = Directory.GetFiles(folderPath);

            foreach (string filePath in filePaths)
            {
                MemoryStream memoryStream = new MemoryStream(File.ReadAllBytes(filePath));
                string fileName = Path.GetFileName(filePath);

                fileMemoryStreams[fileName] = memoryStream;
            }

            return fileMemoryStreams;
        }
    }
}
