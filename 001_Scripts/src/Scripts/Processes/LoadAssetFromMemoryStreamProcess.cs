using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Daltavio.Processes;
using GLTFast;
using UnityEngine;
using WorldBuilder.AssetManagment;
using WorldBuilder.Plugins;

namespace Scripts.Processes
{
    /// <summary>
    /// Loads an asset from its files held in memory: a GameObject asset is its .gltf file, imported
    /// with GltfImport; a CustomCode asset is its .cs files, handed to the RuntimeScriptingManager,
    /// which compiles an asset once. The video folder, the shallow flag and the archive's asset list
    /// are for asset types that need them; none of the types here does.
    /// </summary>
    public class LoadAssetFromMemoryStreamProcess : Process
    {
        private readonly string m_Guid;
        private readonly Dictionary<string, MemoryStream> m_Files;
        private readonly AssetTypes m_AssetType;
        private readonly IReferenceProvider m_ReferenceProvider;

        public object LoadedObject { get; private set; }

        public LoadAssetFromMemoryStreamProcess(string guid, Dictionary<string, MemoryStream> files, AssetTypes assetType, IReferenceProvider referenceProvider, string assetFilename,
            string videoExtractionDirectory = null, bool isShallow = false, List<ShallowAsset> shallowAssets = null) : base($"Load Asset {assetFilename}")
        {
            m_Guid = guid;
            m_Files = files;
            m_AssetType = assetType;
            m_ReferenceProvider = referenceProvider;
        }

        protected override IEnumerator ProcessFunc()
        {
            if (m_AssetType == AssetTypes.GameObject)
            {
                MemoryStream gltfFile = m_Files.FirstOrDefault(file => file.Key.EndsWith(".gltf")).Value;
                if (gltfFile == null)
                {
                    throw new FileNotFoundException($"Asset {m_Guid} has no .gltf file.");
                }

                var gltfImport = new GltfImport();
                var loadTask = gltfImport.Load(gltfFile.ToArray());
                yield return new WaitUntil(() => loadTask.IsCompleted);
                if (!loadTask.Result)
                {
                    throw new InvalidDataException($"Asset {m_Guid} is not a valid glTF file.");
                }

                LoadedObject = gltfImport;
            }
            else if (m_AssetType == AssetTypes.CustomCode)
            {
                var sources = m_Files.Where(file => file.Key.EndsWith(".cs")).ToDictionary(file => file.Key, file => file.Value);
                m_ReferenceProvider.RuntimeScriptingManager.LoadScripts(m_Guid, sources);
            }

            ChangeProgress(1f);
        }
    }
}
