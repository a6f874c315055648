/*
 * Reads the asset export list JSON at the given path, using serializer settings that resolve data
 * components through the reference provider, and exposes it as AssetExportList. A missing file
 * only logs a warning and yields an empty list, so later steps such as the archive and
 * custom-script loaders get a list object instead of failing here.
 */
using System.Collections;
using System.IO;
using Daltavio.Processes;
using Newtonsoft.Json;
using WorldBuilder.Core;
using WorldBuilder.Plugins;
using WorldBuilder.Plugins.Serialization;
using Scripts.Serialization;

namespace Scripts.Processes
{
    public class LoadAssetExportListProcess : Process
    {
        
        private IReferenceProvider m_ReferenceProvider;
        private readonly string m_AssetExportListPath;

        public AssetExportList AssetExportList { get; private set; }

        public LoadAssetExportListProcess(string assetExportListPath, IReferenceProvider referenceProvider) : base("Load Asset Export List")
        {
            m_AssetExportListPath = assetExportListPath;
            m_ReferenceProvider = referenceProvider;
        }

        protected override IEnumerator ProcessFunc()
        {
            
            if (File.Exists(m_AssetExportListPath))
            {
                string json = File.ReadAllText(m_AssetExportListPath);
                AssetExportList = JsonConvert.DeserializeObject<AssetExportList>(json, JsonSerializationHelper.CreateJsonSerializerSettingsWithDataComponents(m_ReferenceProvider));
            }
            else
            {
                UnityEngine.Debug.LogWarning("Asset export list file not found at " + m_AssetExportListPath + ". Creating empty AssetExportList.");
                AssetExportList = new AssetExportList();
            }

            // Progress jumps straight to complete, since the read happens in one step.
            ChangeProgress(1f);
            yield return null;
        }
    }
}
