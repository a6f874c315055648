using RuntimeScripting;
using WorldBuilder.Core;

namespace WorldBuilder.Plugins
{
    /// <summary>
    /// What the load steps and the logic graph reach through one scene object: the script runtime
    /// and the location that is loaded.
    /// </summary>
    public interface IReferenceProvider
    {
        RuntimeScriptingManager RuntimeScriptingManager { get; }

        Location LoadedLocation { get; }
    }
}
