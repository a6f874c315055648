/*
 * Reads LocationData.json into LocationData with the shared serializer settings and passes its
 * Signals to SignalsManager. A missing file logs a warning and yields a fresh LocationData, and in
 * that case SignalsManager is not touched. Progress is set to complete after the single read, so
 * the result is ready once the process has finished.
 */
using System.Collections;
using System.IO;
using Daltavio.Processes;
using Newtonsoft.Json;
using WorldBuilder.Core;
using WorldBuilder.Signals;
using Scripts.Serialization;

namespace Scripts.Processes
{
    public class LoadLocationDataProcess : Process
    {
        private readonly string m_LocationDataPath;

        public LocationData LocationData { get; private set; }

        public LoadLocationDataProcess(string locationDataPath) : base("Load Location Data")
        {
            m_LocationDataPath = locationDataPath;
        }

        protected override IEnumerator ProcessFunc()
        {
            if (File.Exists(m_LocationDataPath))
            {
                string json = File.ReadAllText(m_LocationDataPath);
                LocationData = JsonConvert.DeserializeObject<LocationData>(json, JsonSerializationHelper.CreateJsonSerializerSettings());

                // Set references to singletons
                SignalsManager.Instance.SetSignals(LocationData.Signals);
            }
            else
            {
                UnityEngine.Debug.LogWarning("Location data file not found at " + m_LocationDataPath + ". Creating new LocationData.");
                LocationData = new LocationData();
            }
            
            ChangeProgress(1f);
            yield return null;
        }
    }
}
