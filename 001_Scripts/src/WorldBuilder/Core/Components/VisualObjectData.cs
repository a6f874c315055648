/*
 * Stores the guid of the object's source asset and reports it as its only asset reference.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WorldBuilder.Core.Components
{
    /// <summary>
    /// The asset an object is made from.
    /// </summary>
    public class VisualObjectData : DataComponentBase
    {
        [JsonProperty("AssetGuid")]
        public string AssetGuid;

        public override List<string> GetAssetReferences()
        {
            // A list of one, even when AssetGuid is null.
            return new List<string> { AssetGuid };
        }

        public override void AfterDeserialization()
        {
        }
    }
}
