using System.Collections.Generic;
using Newtonsoft.Json;
using WorldBuilder.AssetManagment;

namespace WorldBuilder.Plugins.Serialization
{
    /// <summary>
    /// The assets a location uses. AssetFilename names the asset's inner zip in the asset archive.
    /// </summary>
    public class AssetExportList
    {
        [JsonProperty("Assets")]
        public List<AssetExportEntry> Assets = new List<AssetExportEntry>();
    }

    public class AssetExportEntry
    {
        [JsonProperty("Guid")]
        public string Guid;
        [JsonProperty("AssetFilename")]
        public string AssetFilename;
        [JsonProperty("AssetType")]
        public AssetTypes AssetType;
    }
}
