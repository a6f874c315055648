/*
 * Chooses how the load steps read an asset's files or resource.
 */
namespace WorldBuilder.AssetManagment
{
    public enum AssetTypes
    {
        GameObject,
        CustomCode,
        Material
    }
}
