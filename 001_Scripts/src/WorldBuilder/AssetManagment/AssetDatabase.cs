using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using WorldBuilder.Core;

namespace WorldBuilder.AssetManagment
{
    /// <summary>
    /// The assets the program knows: the built-in ones listed in the BuiltInAssets resource and the
    /// ones the program adds from a folder of files.
    /// </summary>
    public class AssetDatabase
    {
        private const string BUILT_IN_ASSETS_RESOURCE = "BuiltInAssets/BuiltInAssets";

        private static AssetDatabase s_Instance;

        private readonly Dictionary<Guid, Asset> m_Assets = new Dictionary<Guid, Asset>();

        private AssetDatabase()
        {
            AssetList builtInAssets = JsonConvert.DeserializeObject<AssetList>(Resources.Load<TextAsset>(BUILT_IN_ASSETS_RESOURCE).text);
            foreach (AssetMetaData assetMetaData in builtInAssets.m_Assets)
            {
                m_Assets[assetMetaData.Id] = new Asset(assetMetaData);
            }
        }

        public static AssetDatabase Instance => s_Instance ??= new AssetDatabase();

        /// <summary>
        /// Null when no asset has that id.
        /// </summary>
        public Asset Search(Guid id)
        {
            return m_Assets.TryGetValue(id, out Asset asset) ? asset : null;
        }

        public Asset AddAsset(Guid id, string assetFilename, AssetTypes assetType, string folderPath)
        {
            var asset = new Asset(id, assetFilename, assetType, folderPath);
            m_Assets[id] = asset;
            return asset;
        }
    }
}
