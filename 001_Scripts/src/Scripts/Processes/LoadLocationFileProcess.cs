/*
 * Deserializes the location file into a list of ExportEntity, using serializer settings that
 * include data components resolved through the reference provider; InstantiateSceneObjects later
 * turns each entity into a GameObject. A missing file logs a warning and leaves an empty list,
 * which produces no entities rather than an error.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Daltavio.Processes;
using Scripts.Serialization;
using UnityEngine;
using WorldBuilder.Core;
using WorldBuilder.Plugins;
using Newtonsoft.Json;

namespace Scripts.Processes
{
    public class LoadLocationFileProcess : Process
    {
        private readonly string m_LocationFilePath;
        private IReferenceProvider m_ReferenceProvider;

        public List<ExportEntity> ExportEntities { get; private set; }

        public LoadLocationFileProcess(string locationFilePath, IReferenceProvider referenceProvider) : base("Load Location File")
        {
            m_LocationFilePath = locationFilePath;
            m_ReferenceProvider = referenceProvider;
        }

        protected override IEnumerator ProcessFunc()
        {
            if (File.Exists(m_LocationFilePath))
            {
                string json = File.ReadAllText(m_LocationFilePath);
                ExportEntities = JsonConvert.DeserializeObject<List<ExportEntity>>(json, JsonSerializationHelper.CreateJsonSerializerSettingsWithDataComponents(m_ReferenceProvider));
            }
            else
            {
                UnityEngine.Debug.LogWarning("Location file not found at " + m_LocationFilePath + ". Creating empty ExportEntities list.");
                ExportEntities = new List<ExportEntity>();
            }

            // Progress is set to complete after the single read.
            ChangeProgress(1f);
            yield return null;
        }
    }
}
