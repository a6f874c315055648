using System;
using Daltavio.Processes;
using Scripts.Processes;
using Scripts.Serialization;

namespace WorldBuilder.AssetManagment
{
    /// <summary>
    /// An asset the program knows. A built-in one loads from the BuiltInAssets resource, an imported
    /// one from the files of its folder. Load starts the loading once; IsLoaded turns true when it
    /// has finished.
    /// </summary>
    public class Asset
    {
        private Process m_LoadProcess;
        private Func<object> m_LoadedObject;

        public Asset(AssetMetaData builtInMetaData)
        {
            BuiltInMetaData = builtInMetaData;
            Id = builtInMetaData.Id;
            AssetFilename = builtInMetaData.Name;
            AssetType = builtInMetaData.AssetType;
        }

        public Asset(Guid id, string assetFilename, AssetTypes assetType, string folderPath)
        {
            Id = id;
            AssetFilename = assetFilename;
            AssetType = assetType;
            FolderPath = folderPath;
        }

        public Guid Id { get; }

        public string AssetFilename { get; }

        public AssetTypes AssetType { get; }

        /// <summary>
        /// The folder holding an imported asset's files; null for a built-in asset.
        /// </summary>
        public string FolderPath { get; }

        public AssetMetaData BuiltInMetaData { get; }

        public bool IsBuiltIn => BuiltInMetaData != null;

        public bool IsLoaded => m_LoadProcess != null && m_LoadProcess.IsFinished();

        public void Load()
        {
            if (m_LoadProcess != null)
            {
                return;
            }

            if (IsBuiltIn)
            {
                var loadProcess = new LoadBuiltInAssetProcess(BuiltInMetaData);
                m_LoadedObject = () => loadProcess.LoadedObject;
                m_LoadProcess = loadProcess;
            }
            else
            {
                var loadProcess = new LoadAssetFromMemoryStreamProcess(Id.ToString(), LoadCustomScriptsProcess.GetFilesAsMemoryStreams(FolderPath), AssetType,
                    UnityEngine.Object.FindAnyObjectByType<DeserializationReferenceProvider>(), AssetFilename);
                m_LoadedObject = () => loadProcess.LoadedObject;
                m_LoadProcess = loadProcess;
            }

            m_LoadProcess.Start();
        }

        public object GetObject()
        {
            return IsLoaded ? m_LoadedObject() : null;
        }
    }
}
