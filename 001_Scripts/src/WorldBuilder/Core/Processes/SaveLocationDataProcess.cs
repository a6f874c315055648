/*
 * Serializes the location data as indented JSON and writes it to the given path, replacing any
 * existing file, in a single coroutine step. It uses CreateJsonSerializerSettings rather than the
 * data-component variant that the other save steps call.
 */
using System.Collections;
using System.IO;
using Daltavio.Processes;
using Newtonsoft.Json;
using Scripts.Serialization;

namespace WorldBuilder.Core.Processes
{
    public class SaveLocationDataProcess : Process
    {
        private readonly string m_Path;
        private readonly LocationData m_LocationData;

        public SaveLocationDataProcess(string path, LocationData locationData) : base($"Save Location Data to: {path}")
        {
            m_Path = path;
            m_LocationData = locationData;
        }

        protected override IEnumerator ProcessFunc()
        {
            File.WriteAllText(m_Path, JsonConvert.SerializeObject(m_LocationData, Formatting.Indented, JsonSerializationHelper.CreateJsonSerializerSettings()));
            ChangeProgress(1f);
            yield return null;
        }
    }
}
