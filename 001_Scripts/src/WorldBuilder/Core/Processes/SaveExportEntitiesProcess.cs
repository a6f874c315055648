/*
 * Writes one ExportEntity per object of ObjectManager, holding the object's identifier and its
 * data components, to the given path as indented JSON. All of it runs before the coroutine's first
 * yield.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Daltavio.Processes;
using Newtonsoft.Json;
using Scripts.Serialization;
using WorldBuilder.Core.Components;
using WorldBuilder.Plugins;

namespace WorldBuilder.Core.Processes
{
    /// <summary>
    /// Writes the location file: one entity per object of the ObjectManager, with its identifier
    /// and its data components.
    /// </summary>
    public class SaveExportEntitiesProcess : Process
    {
        private readonly string m_Path;
        private readonly IReferenceProvider m_ReferenceProvider;

        /// <summary>
        /// The location data is used only in the step's name.
        /// </summary>
        public SaveExportEntitiesProcess(string path, LocationData locationData, IReferenceProvider referenceProvider) : base($"Save Location {locationData.LocationName} to: {path}")
        {
            m_Path = path;
            m_ReferenceProvider = referenceProvider;
        }

        protected override IEnumerator ProcessFunc()
        {
            // Entities keep the order in which ObjectManager yields its objects.
            List<ExportEntity> entities = ObjectManager.Instance.Objects
                .Select(objectData => new ExportEntity(objectData.Identifier, objectData.GetComponents<DataComponentBase>().ToList()))
                .ToList();
            // The reference provider goes into the serializer settings, unlike the asset list
            // step, which passes null; any existing file is replaced.
            File.WriteAllText(m_Path, JsonConvert.SerializeObject(entities, Formatting.Indented, JsonSerializationHelper.CreateJsonSerializerSettingsWithDataComponents(m_ReferenceProvider)));
            ChangeProgress(1f);
            yield return null;
        }
    }
}
