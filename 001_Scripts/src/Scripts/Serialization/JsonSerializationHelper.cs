using Newtonsoft.Json;
using Scripts.Serialization.JsonConverters;
using WorldBuilder.Core;
using WorldBuilder.Plugins;

namespace Scripts.Serialization
{
    public static class JsonSerializationHelper
    {
        /// <summary>
        /// For LocationData: every public field, with the concrete type written where it differs
        /// from the declared one (signals).
        /// </summary>
        public static JsonSerializerSettings CreateJsonSerializerSettings()
        {
            return new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto
            };
        }

        /// <summary>
        /// For the location file and the asset export list: only [JsonProperty] members, each data
        /// component with its concrete type, and script components through the reference provider.
        /// </summary>
        public static JsonSerializerSettings CreateJsonSerializerSettingsWithDataComponents(IReferenceProvider referenceProvider)
        {
            JsonSerializerSettings settings = CreateJsonSerializerSettings();
            settings.ContractResolver = new JsonPropertyOnlyContractResolver();
            settings.Converters.Add(new DataComponentProxyConverter(referenceProvider));
            return settings;
        }
    }
}
