using UnityEngine;

namespace WorldBuilder.Core
{
    public static class Model3DHelper
    {
        /// <summary>
        /// The importer places the model's node objects under the root; the root is put at the
        /// origin with no rotation, so only the object's own data moves the model.
        /// </summary>
        public static void AdjustInstantiatedGltfImport(GameObject root)
        {
            root.transform.position = Vector3.zero;
            root.transform.rotation = Quaternion.identity;
        }
    }
}
