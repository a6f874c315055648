/*
 * Builds the load pipeline for one location as a single chain of sub-processes inside a container
 * process, with each step added using the previously added step as its dependency. The order is:
 * pre-load hooks, an optional scene load, location data, the location file, the asset export list,
 * then either the asset archive or custom scripts from the export list, object instantiation and
 * the logic file, with hook processes spliced in between. Hook factories run once, during
 * construction, not when the pipeline executes. After the data step has run, FinalizeLocationLoad
 * copies its LocationData and start point into the public result properties.
 */
using System;
using System.Collections.Generic;
using Daltavio.Processes;
using WorldBuilder.Core;
using WorldBuilder.Plugins;

namespace Scripts.Processes
{
    public class LoadLocationProcess : ContainerProcess
    {
        /// <summary>
        /// Scene loaded additively and made active when loadActiveScene is true.
        /// </summary>
        private const string LOCATION_SCENE_NAME = "LocationScene";
        
        private readonly string m_LocationDataPath;
        private readonly string m_LocationFilePath;
        private readonly string m_AssetExportListPath;
        private readonly string m_AssetArchivePath;
        private readonly string m_LogicFilePath;
        private readonly bool m_DeserializeWithAssets;
        private readonly bool m_LoadActiveScene;
        /// <summary>
        /// Both results stay null until FinalizeLocationLoad is called.
        /// </summary>
        private StartPointData m_StartPointData;
        private LocationData m_LocationDataResult;
        public LocationData LocationDataResult => m_LocationDataResult;
        public StartPointData StartPointData => m_StartPointData;
        
        
        /// <summary>
        /// Kept as a field because FinalizeLocationLoad reads its LocationData after the pipeline
        /// has run.
        /// </summary>
        private LoadLocationDataProcess m_LoadLocationDataProcess;
        private LoadProcessHooks m_LoadProcessHooks;
        private IReferenceProvider m_ReferenceProvider;
        
        /// <summary>
        /// The whole sub-process chain is built inside this constructor, so the hooks object and
        /// its lists must already be filled when it runs. A null hooks object skips every hook
        /// stage.
        /// </summary>
        public LoadLocationProcess(IReferenceProvider referenceProvider, LoadProcessHooks loadProcessHooks, string locationDataPath, string locationFilePath, string assetExportListPath, string assetArchivePath, string logicFilePath, bool deserializeWithAssets = false, bool loadActiveScene = true)
            : base("Load World from: " + locationDataPath)
        {
            m_ReferenceProvider = referenceProvider;
            m_LoadProcessHooks = loadProcessHooks;
            m_LocationDataPath = locationDataPath;
            m_LocationFilePath = locationFilePath;
            m_AssetExportListPath = assetExportListPath;
            m_AssetArchivePath = assetArchivePath;
            m_LogicFilePath = logicFilePath;
            m_DeserializeWithAssets = deserializeWithAssets;
            m_LoadActiveScene = loadActiveScene;
            SetupSubProcesses();
        }
        
        private void SetupSubProcesses()
        {
            // Tail of the chain; it is null for the first step, so the first added process gets no
            // dependency.
            Process dependentProcess = null;

            dependentProcess = AddProcessesFromHooksList(m_LoadProcessHooks?.PreLoadProcessHooks, dependentProcess);
            LoadSceneProcess loadSceneProcess = null;
            // With loadActiveScene false, the location data step is the first non-hook step, and
            // GameObjects created later go into whatever scene is already active.
            if (m_LoadActiveScene)
            {
                loadSceneProcess = new LoadSceneProcess(LOCATION_SCENE_NAME);
                Add(loadSceneProcess, dependentProcess);
                dependentProcess = loadSceneProcess;
            }

            m_LoadLocationDataProcess = new LoadLocationDataProcess(m_LocationDataPath);
            Add(m_LoadLocationDataProcess, dependentProcess);
            dependentProcess = m_LoadLocationDataProcess;

            dependentProcess = AddProcessesFromHooksList(m_LoadProcessHooks?.PostLoadLocationDataProcessHooks, dependentProcess);

            LoadCustomScriptsProcess loadCustomScriptsProcess = null;
            // With assets, custom scripts come from the export list and archive paths and load
            // before the location file. Without assets, they load later from the export list
            // process. Exactly one LoadCustomScriptsProcess is added in either case.
            if (m_DeserializeWithAssets)
            {
                //custom scripts from export dependency
                loadCustomScriptsProcess = new LoadCustomScriptsProcess(null, m_ReferenceProvider, m_AssetExportListPath,
                    m_AssetArchivePath);
                Add(loadCustomScriptsProcess, dependentProcess);
                dependentProcess = loadCustomScriptsProcess;
            }
            
            var loadLocationProcess = new LoadLocationFileProcess(m_LocationFilePath, m_ReferenceProvider);
            Add(loadLocationProcess, dependentProcess);
            dependentProcess = loadLocationProcess;

            dependentProcess = AddProcessesFromHooksList(m_LoadProcessHooks?.PostLoadLocationProcessHooks, dependentProcess);

            var loadAssetExportListProcess = new LoadAssetExportListProcess(m_AssetExportListPath, m_ReferenceProvider);
            Add(loadAssetExportListProcess, dependentProcess);
            dependentProcess = loadAssetExportListProcess;

            
            dependentProcess = AddProcessesFromHooksList(m_LoadProcessHooks?.PostLoadAssetExportListProcessHooks, dependentProcess);
            
            LoadAssetArchiveProcess loadAssetArchiveProcess = null;
            // The archive step receives the export list process object and Unity's temporary cache
            // folder, so it is chained after the export list.
            if (m_DeserializeWithAssets)
            {
                loadAssetArchiveProcess = new LoadAssetArchiveProcess(m_AssetArchivePath, UnityEngine.Application.temporaryCachePath, loadAssetExportListProcess);
                Add(loadAssetArchiveProcess, dependentProcess);
                dependentProcess = loadAssetArchiveProcess;                
            }
            else
            {
                //custom scripts from the asset folders of the export list's CustomCode assets
                loadCustomScriptsProcess = new LoadCustomScriptsProcess(loadAssetExportListProcess, m_ReferenceProvider, "", "");
                Add(loadCustomScriptsProcess, dependentProcess);
                dependentProcess = loadCustomScriptsProcess;
            }

            // Receives this container, the earlier process objects and the asset archive step,
            // which is null when deserializeWithAssets is false.
            var instantiateSceneObjects = new InstantiateSceneObjects(m_ReferenceProvider, m_LogicFilePath, this, loadLocationProcess, m_LoadLocationDataProcess,
                loadAssetArchiveProcess, m_DeserializeWithAssets);
            Add(instantiateSceneObjects, dependentProcess);
            dependentProcess = instantiateSceneObjects;
            
            
            // A missing logic file only logs a warning in this step, so it does not stop the rest
            // of the chain.
            var loadLogicProcess = new LoadLogicFileProcess(m_LogicFilePath);
            Add(loadLogicProcess, dependentProcess);
            dependentProcess = loadLogicProcess;

            // The return value is dropped because nothing follows the post-load hooks.
            AddProcessesFromHooksList(m_LoadProcessHooks?.PostLoadProcessHooks, dependentProcess);
        }

        /// <summary>
        /// Invokes each factory in list order and chains its process onto the current tail, then
        /// returns the new tail; a null or empty list returns dependentProcess unchanged. Example:
        /// with tail A and hooks [h1, h2], h1 depends on A, h2 depends on h1, and h2 is returned.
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

        /// <summary>
        /// Call only after the location data step has finished; if its LocationData is still null,
        /// reading StartPointData throws a NullReferenceException.
        /// </summary>
        public void FinalizeLocationLoad()
        {
            m_LocationDataResult = m_LoadLocationDataProcess.LocationData;
            m_StartPointData = m_LocationDataResult.StartPointData;
        }
    }
}
