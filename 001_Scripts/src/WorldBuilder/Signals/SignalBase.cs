using System;
using Newtonsoft.Json;

namespace WorldBuilder.Signals
{
    /// <summary>
    /// A named signal of a location, saved in its LocationData.
    /// </summary>
    [Serializable]
    public class SignalBase
    {
        [JsonProperty("Name")]
        public string Name;
    }
}
