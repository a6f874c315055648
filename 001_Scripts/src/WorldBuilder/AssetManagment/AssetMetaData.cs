using System;

namespace WorldBuilder.AssetManagment
{
    /// <summary>
    /// One built-in asset of the BuiltInAssets resource: its id, type and the resource it loads from.
    /// </summary>
    [Serializable]
    public class AssetMetaData
    {
        public Guid Id;
        public string Name;
        public AssetTypes AssetType;
        public string ResourcePath;
    }
}
