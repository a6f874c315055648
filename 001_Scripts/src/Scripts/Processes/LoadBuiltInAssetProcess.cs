/*
 * Loads a built-in asset's object through Resources within one frame and exposes it as
 * LoadedObject.
 */
using System.Collections;
using Daltavio.Processes;
using UnityEngine;
using WorldBuilder.AssetManagment;

namespace Scripts.Processes
{
    /// <summary>
    /// Loads a built-in asset from its resource.
    /// </summary>
    public class LoadBuiltInAssetProcess : Process
    {
        private readonly AssetMetaData m_AssetMetaData;

        public object LoadedObject { get; private set; }

        public LoadBuiltInAssetProcess(AssetMetaData assetMetaData) : base($"Load Built-in Asset {assetMetaData.Name}")
        {
            m_AssetMetaData = assetMetaData;
        }

        protected override IEnumerator ProcessFunc()
        {
            if (m_AssetMetaData.AssetType == AssetTypes.GameObject)
            {
                // Resources.Load returns null when no resource of that type is at the path, and
                // the step still finishes without failing.
                LoadedObject = Resources.Load<GameObject>(m_AssetMetaData.ResourcePath);
            }
            else
            {
                // Every type other than GameObject, CustomCode included, is loaded as a Material.
                LoadedObject = Resources.Load<Material>(m_AssetMetaData.ResourcePath);
            }

            ChangeProgress(1f);
            yield return null;
        }
    }
}
