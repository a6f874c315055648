namespace WorldBuilder.AssetManagment
{
    /// <summary>
    /// An asset loaded from a location's asset archive, keyed by its guid string.
    /// </summary>
    public class ShallowAsset
    {
        public string Guid;
        public string AssetFilename;
        public AssetTypes AssetType;
        public object Object;
    }
}
