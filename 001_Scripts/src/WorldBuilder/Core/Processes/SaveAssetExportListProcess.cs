/*
 * Collects the asset ids the current location needs and writes them to the given path as indented
 * JSON, with each id resolved to its filename and type. Ids come from the location data and from
 * every data component of every object in ObjectManager. Proxy-bound script components also add
 * the origin asset of their script type. The ids are deduplicated and blank ones dropped before
 * lookup, and all the work runs before the coroutine's first yield.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Daltavio.Processes;
using Newtonsoft.Json;
using Scripts.Serialization;
using UnityEngine;
using WorldBuilder.AssetManagment;
using WorldBuilder.Core.Components;
using WorldBuilder.Core.Components.Generated;
using WorldBuilder.Plugins.Serialization;

namespace WorldBuilder.Core.Processes
{
    /// <summary>
    /// Lists once each the assets the location uses: its skybox, its ambient audio if set, the
    /// assets its objects' components reference and the script assets of script components.
    /// </summary>
    public class SaveAssetExportListProcess : Process
    {
        private readonly string m_Path;
        private readonly LocationData m_LocationData;

        public SaveAssetExportListProcess(string path, LocationData locationData) : base($"Save Asset Export List to: {path}")
        {
            m_Path = path;
            m_LocationData = locationData;
        }

        protected override IEnumerator ProcessFunc()
        {
            // AmbientAudioData may be null, which puts a null id in the list; that null is dropped
            // later along with the other blanks.
            var assetIds = new List<string> { m_LocationData.SkyboxAssetId, m_LocationData.AmbientAudioData?.AssetGuidString };
            // With no DeserializationReferenceProvider in the scene this is null, so script
            // components add null ids, which the loop below skips.
            var runtimeScripting = UnityEngine.Object.FindAnyObjectByType<DeserializationReferenceProvider>()?.RuntimeScriptingManager;
            foreach (ObjectIdentifierData objectData in ObjectManager.Instance.Objects)
            {
                foreach (DataComponentBase component in objectData.GetComponents<DataComponentBase>())
                {
                    if (component is DataComponentBase_ProxyBinding proxy)
                    {
                        assetIds.Add(runtimeScripting?.GetOriginAsset(proxy.Instance.Type));
                    }

                    // A component that returns null for its references adds nothing.
                    assetIds.AddRange(component.GetAssetReferences() ?? new List<string>());
                }
            }

            var exportList = new AssetExportList();
            // The HashSet leaves one copy of each id, so an asset used by many components is
            // listed once.
            foreach (string assetId in new HashSet<string>(assetIds))
            {
                if (string.IsNullOrEmpty(assetId))
                {
                    continue;
                }

                // Guid.Parse throws on an id that is not a guid, which ends the step before the
                // file is written.
                Asset asset = AssetDatabase.Instance.Search(Guid.Parse(assetId));
                if (asset == null)
                {
                    Debug.LogError("Couldn't find asset with id: " + assetId);
                    continue;
                }

                exportList.Assets.Add(new AssetExportEntry { Guid = assetId, AssetFilename = asset.AssetFilename, AssetType = asset.AssetType });
            }

            // The serializer settings get a null reference provider here; File.WriteAllText
            // replaces any existing file.
            File.WriteAllText(m_Path, JsonConvert.SerializeObject(exportList, Formatting.Indented, JsonSerializationHelper.CreateJsonSerializerSettingsWithDataComponents(null)));
            ChangeProgress(1f);
            yield return null;
        }
    }
}
