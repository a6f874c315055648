using System.Collections.Generic;
using UnityEngine;
using WorldBuilder.AssetManagment;

namespace WorldBuilder.Core.Components
{
    /// <summary>
    /// A component whose [JsonProperty] members are saved with its object in the location file.
    /// Loading copies them onto a new component of the same type, then calls AfterDeserialization.
    /// </summary>
    public abstract class DataComponentBase : MonoBehaviour
    {
        private static bool s_LoadShallowAssets;
        private static Dictionary<string, ShallowAsset> s_ShallowAssets;

        /// <summary>
        /// True while the location was loaded with its asset archive; then components find their
        /// assets in ShallowAssets, keyed by asset guid.
        /// </summary>
        public static bool LoadShallowAssets => s_LoadShallowAssets;

        public static Dictionary<string, ShallowAsset> ShallowAssets => s_ShallowAssets;

        public static void SetLoadShallowAssets(bool loadShallowAssets)
        {
            s_LoadShallowAssets = loadShallowAssets;
        }

        public static void SetShallowAssets(Dictionary<string, ShallowAsset> shallowAssets)
        {
            s_ShallowAssets = shallowAssets;
        }

        /// <summary>
        /// The guids of the assets the component uses, or null for none.
        /// </summary>
        public abstract List<string> GetAssetReferences();

        public abstract void AfterDeserialization();

        public virtual void OnInspectorOpened()
        {
        }

        public virtual void OnInspectorClosed()
        {
        }
    }
}
