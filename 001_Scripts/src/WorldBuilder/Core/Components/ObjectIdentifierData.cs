using System.Collections.Generic;
using Newtonsoft.Json;

namespace WorldBuilder.Core.Components
{
    /// <summary>
    /// The identifier of an object and of its parent. It registers its object with the
    /// ObjectManager, which is how the location's objects are found for saving.
    /// </summary>
    public class ObjectIdentifierData : DataComponentBase
    {
        [JsonProperty("Identifier")]
        public string Identifier;

        [JsonProperty("ParentIdentifier")]
        public string ParentIdentifier;

        private void Awake()
        {
            ObjectManager.Instance.Objects.Add(this);
        }

        private void OnDestroy()
        {
            ObjectManager.Instance?.Objects.Remove(this);
        }

        /// <summary>
        /// Parents the object under the object whose identifier is ParentIdentifier, if there is one.
        /// </summary>
        public void ReconstructParent()
        {
            if (string.IsNullOrEmpty(ParentIdentifier))
            {
                return;
            }

            ObjectIdentifierData parent = ObjectManager.Instance.Objects.Find(o => o.Identifier == ParentIdentifier);
            if (parent != null)
            {
                transform.SetParent(parent.transform);
            }
        }

        public override List<string> GetAssetReferences()
        {
            return null;
        }

        public override void AfterDeserialization()
        {
        }
    }
}
