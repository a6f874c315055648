/*
 * Builds the save pipeline for a location as one chain of sub-processes, each added with the
 * previous step as its dependency. The chain writes LocationData.json, the location file, the
 * asset export list, optionally the asset archive, then the logic file, all into the export
 * folder, with hook processes inserted between stages. File names are taken from the Location's
 * LocationData, and hook factories are invoked, at construction time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Daltavio.Processes;
using WorldBuilder.Core;
using WorldBuilder.Core.Processes;
using WorldBuilder.Plugins;

namespace Scripts.Processes
{
    public class SaveLocationProcess : ContainerProcess
    {
        private readonly SaveProcessHooks m_SaveProcessHooks;
        private readonly Location m_Location;
        private readonly string m_ExportFolderPath;
        private readonly bool m_SerializeWithAssets;
        private IReferenceProvider m_ReferenceProvider;

        /// <summary>
        /// Creates the export folder right away, before any step runs, so every path built below
        /// has an existing parent directory. saveProcessHooks must not be null because its lists
        /// are read without a null check; each individual list may be null.
        /// </summary>
        public SaveLocationProcess(SaveProcessHooks saveProcessHooks, Location location, string exportFolderPath, IReferenceProvider referenceProvider, bool serializeWithAssets = false) : base($"Save World {location.LocationData.LocationName} to: {exportFolderPath}")
        {
            m_SaveProcessHooks = saveProcessHooks;
            m_Location = location;
            m_ExportFolderPath = exportFolderPath;
            m_SerializeWithAssets = serializeWithAssets;
            m_ReferenceProvider = referenceProvider;

            if (!Directory.Exists(m_ExportFolderPath))
            {
                Directory.CreateDirectory(m_ExportFolderPath);
            }
            
            Process dependentProcess = null;
            
            dependentProcess = AddProcessesFromHooksList(m_SaveProcessHooks.PreSaveProcessHooks, dependentProcess);

            var saveLocationDataProcess = CreateSaveLocationDataFileProcess();
            Add(saveLocationDataProcess, dependentProcess);
            dependentProcess = saveLocationDataProcess;

            
            dependentProcess = AddProcessesFromHooksList(m_SaveProcessHooks.PostSaveLocationDataProcessHooks, dependentProcess);

            var saveLocationProcess = CreateSaveLocationFileProcess();
            Add(saveLocationProcess, dependentProcess);
            dependentProcess = saveLocationProcess;

            dependentProcess = AddProcessesFromHooksList(m_SaveProcessHooks.PostSaveLocationProcessHooks, dependentProcess);

            var saveExportListProcess = CreateSaveAssetExportListFileProcess();
            Add(saveExportListProcess, dependentProcess);
            dependentProcess = saveExportListProcess;
            
            // Added only with serializeWithAssets; otherwise the logic file step follows the
            // export list directly.
            if (m_SerializeWithAssets)
            {
                var serializeAssetArchiveProcess = CreateSerializeAssetArchiveProcess();
                Add(serializeAssetArchiveProcess, dependentProcess);
                dependentProcess = serializeAssetArchiveProcess;
            }
            
            var saveLogicFileProcess = CreateSaveLogicFileProcess();
            Add(saveLogicFileProcess, dependentProcess);
            dependentProcess = saveLogicFileProcess;
            // The result is dropped because the post-save hooks end the chain.
            AddProcessesFromHooksList(m_SaveProcessHooks.PostSaveProcessHooks, dependentProcess);
        }

        /// <summary>
        /// This file name is fixed and matches LocationData.LOCATION_DATA_FILE_NAME, while the
        /// other file names come from LocationData.
        /// </summary>
        private Process CreateSaveLocationDataFileProcess()
        {
            return new SaveLocationDataProcess(Path.Combine(m_ExportFolderPath, "LocationData.json"), m_Location.LocationData);
        }
        
        private Process CreateSaveLocationFileProcess()
        {
            return new SaveExportEntitiesProcess(Path.Combine(m_ExportFolderPath, m_Location.LocationData.LocationFile), m_Location.LocationData, m_ReferenceProvider);
        }
        
        private Process CreateSaveAssetExportListFileProcess()
        {
            return new SaveAssetExportListProcess(Path.Combine( m_ExportFolderPath, m_Location.LocationData.AssetExportListFile), m_Location.LocationData);
        }

        /// <summary>
        /// The input is the export list JSON at the same export-folder path that the export list
        /// step writes, so this step must run after it.
        /// </summary>
        private Process CreateSerializeAssetArchiveProcess()
        {
            string outputFile = Path.Combine(m_ExportFolderPath, m_Location.LocationData.AssetArchiveFile);
            string inputJsonFile = Path.Combine(m_ExportFolderPath, m_Location.LocationData.AssetExportListFile);
            return new SaveAssetArchiveProcess(outputFile, inputJsonFile);
            
        }
        
        
        private Process CreateSaveLogicFileProcess()
        {
            // Uses the logic file name under the location's own folder and the same name under the
            // export folder, the latter passed as the dependency file.
            var dependencyFile = Path.Combine(m_ExportFolderPath, m_Location.LocationData.LocationLogicFile);
            return new SaveLogicFileProcess(Path.Combine(m_Location.LocationPath, m_Location.LocationData.LocationLogicFile), dependencyFile);
        }


        /// <summary>
        /// Works like the load pipeline's helper: each factory is called in list order, its process
        /// depends on the current tail and becomes the new tail. Null or empty lists leave the tail
        /// unchanged.
        /// </summary>
        private Process AddProcessesFromHooksList(List<Func<Process>> hooksList, Process dependentProcess)
        {
            var newDependent = dependentProcess;
            if (hooksList != null)
            {
                foreach (var postLoadLocationDataProcessHook in hooksList)
                {
                    var hookProcess = postLoadLocationDataProcessHook();
                    Add(hookProcess, newDependent);
                    newDependent = hookProcess;
                }
            }

            return newDependent;
        }
    }
}
