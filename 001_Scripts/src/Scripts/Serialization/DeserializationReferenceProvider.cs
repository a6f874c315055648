using RuntimeScripting;
using UnityEngine;
using WorldBuilder.Core;
using WorldBuilder.Plugins;

namespace Scripts.Serialization
{
    /// <summary>
    /// The scene object that hands the load steps and the logic graph the script runtime and the
    /// current location.
    /// </summary>
    public class DeserializationReferenceProvider : MonoBehaviour, IReferenceProvider
    {
        private readonly RuntimeScriptingManager m_RuntimeScriptingManager = new RuntimeScriptingManager();

        public RuntimeScriptingManager RuntimeScriptingManager => m_RuntimeScriptingManager;

        public Location LoadedLocation => LocationManager.CurrentLocation;
    }
}
