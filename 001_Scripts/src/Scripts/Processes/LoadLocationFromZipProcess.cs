/*
 * Downloads a location zip, extracts it and loads the location from the extracted files, all as
 * one container process. SetupSubProcesses, run from the constructor, adds four steps, each given
 * the one before it: download, extraction, reading LocationData.json, and a private step. That
 * private step reads the file names stored in LocationData and starts a full LoadLocationProcess
 * on them. LoadLocationDataProcess is exposed so callers can read the location data once it has
 * run.
 */
using System.Collections;
using System.IO;
using Daltavio.Processes;
using UnityEngine;
using WorldBuilder.Core;
using WorldBuilder.Plugins;
using WorldBuilder.Signals;

namespace Scripts.Processes
{
    public class LoadLocationFromZipProcess : ContainerProcess
    {
        #region State

        private LoadProcessHooks m_LoadProcessHooks;
        private readonly string m_ZipUrl;
        private readonly string m_ZipFilePath;
        private readonly string m_ExtractionPath;
        private readonly bool m_LoadActiveScene;
        private LoadLocationDataProcess m_LoadLocationDataProcess;
        private IReferenceProvider m_ReferenceProvider;

        public LoadLocationDataProcess LoadLocationDataProcess
        {
            get { return m_LoadLocationDataProcess; }
        }
        
        #endregion

        /// <summary>
        /// Every field is assigned before SetupSubProcesses, which passes them into the step
        /// objects it creates; calling it earlier would hand those steps null values.
        /// </summary>
        public LoadLocationFromZipProcess(
            LoadProcessHooks loadProcessHooks,
            string zipUrl,
            string zipFilePath,
            string extractionPath,
            IReferenceProvider referenceProvider, 
            bool loadActiveScene = true) : base("Load Location from zip: " + zipFilePath)
        {
            m_LoadProcessHooks = loadProcessHooks;

            m_ZipUrl = zipUrl;
            m_ZipFilePath = zipFilePath;
            m_ExtractionPath = extractionPath;
            m_LoadActiveScene = loadActiveScene;
            m_ReferenceProvider = referenceProvider;

            SetupSubProcesses();
        }

        #region Setup

        private void SetupSubProcesses()
        {
            DownloadFileProcess downloadZipFileProcess = new DownloadFileProcess(m_ZipUrl, m_ZipFilePath);
            Add(downloadZipFileProcess);

            ExtractFilesProcess extractFilesProcess = new ExtractFilesProcess(m_ZipFilePath, m_ExtractionPath);
            Add(extractFilesProcess, downloadZipFileProcess);

            // Waiting for files after zip extraction is complete
            m_LoadLocationDataProcess = new LoadLocationDataProcess(Path.Combine(m_ExtractionPath, "LocationData.json"));
            Add(m_LoadLocationDataProcess, extractFilesProcess);

            // Loading in the files after zip extraction is complete
            LoadLocationAfterDataProcess loadLocationAfterDataProcess = new LoadLocationAfterDataProcess(
                m_ReferenceProvider,
                m_LoadProcessHooks,
                m_LoadLocationDataProcess,
                m_ExtractionPath,
                m_LoadActiveScene);
            // The final step only holds a reference to the data process, so it reads LocationData
            // when it runs, not now.
            Add(loadLocationAfterDataProcess, m_LoadLocationDataProcess);
        }
        
        /// <summary>
        /// Turns the file names in LocationData into full paths under the extraction folder, resets
        /// runtime scripting, then runs a LoadLocationProcess and mirrors its failure state.
        /// </summary>
        private class LoadLocationAfterDataProcess : Process
        {
            private LoadProcessHooks m_LoadProcessHooks;
            private readonly LoadLocationDataProcess m_LoadLocationDataProcess;
            private readonly string m_ExtractionPath;
            private readonly bool m_LoadActiveScene;
            private IReferenceProvider m_referenceProvider;

            public LoadLocationAfterDataProcess(
                IReferenceProvider referenceProvider,
                LoadProcessHooks loadProcessHooks,
                LoadLocationDataProcess loadLocationDataProcess,
                string extractionPath,
                bool loadActiveScene
            ) : base("Continue Loading Location")
            {
                m_referenceProvider = referenceProvider;
                m_LoadProcessHooks = loadProcessHooks;
                m_LoadLocationDataProcess = loadLocationDataProcess;
                m_ExtractionPath = extractionPath;
                m_LoadActiveScene = loadActiveScene;
            }

            #region LogicProcessing

            protected override IEnumerator ProcessFunc()
            {
                LocationData locationData = m_LoadLocationDataProcess.LocationData;

                // Path.Combine returns the second path unchanged when that path is rooted, and
                // throws ArgumentNullException if a name in LocationData is null.
                string locationFilePath = Path.Combine(m_ExtractionPath, locationData.LocationFile);
                string assetExportListFilePath = Path.Combine(m_ExtractionPath, locationData.AssetExportListFile);
                string assetArchivePath = Path.Combine(m_ExtractionPath, locationData.AssetArchiveFile);
                string logicFilePath = Path.Combine(m_ExtractionPath, locationData.LocationLogicFile);

                Debug.Log(locationFilePath);
                Debug.Log(assetExportListFilePath);
                Debug.Log(assetArchivePath);
                Debug.Log(logicFilePath);

                // The reset happens before the new LoadLocationProcess is created and started, so
                // none of that process's steps run ahead of it.
                m_referenceProvider.RuntimeScriptingManager.ResetRuntimeScripting();

                LoadLocationProcess loadLocationProcess = new LoadLocationProcess(
                    m_referenceProvider,
                    m_LoadProcessHooks,
                    Path.Combine(m_ExtractionPath, "LocationData.json"),
                    locationFilePath,
                    assetExportListFilePath,
                    assetArchivePath,
                    logicFilePath,
                    true,
                    m_LoadActiveScene);

                // Started directly rather than added as a child step, so this process polls it
                // itself.
                loadLocationProcess.Start();
                
                while (!loadLocationProcess.IsFinished())
                {
                    // Progress is held at 0.5 on every poll and does not follow the inner process.
                    ChangeProgress(0.5f);
                    yield return null;
                }

                // Failure is copied from the inner process; progress is still set to 1 whether or
                // not it failed.
                HasFailed = loadLocationProcess.HasFailed;
                ChangeProgress(1f);
            }
            
            #endregion
        }
        #endregion
    }
}
