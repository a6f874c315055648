/*
 * Serializable settings of a location, stored as LocationData.json: the names of its companion
 * files, a skybox asset id, sun, start point, ambient audio and signals, each under a JSON key set
 * by JsonProperty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Unity.Mathematics;
using UnityEngine;
using WorldBuilder.Signals;

namespace WorldBuilder.Core
{
    [System.Serializable]
    public class LocationData
    {
        public const string LOCATION_DATA_FILE_NAME = "LocationData.json";
        
        [JsonProperty("LocationName")]
        public string LocationName;
        /// <summary>
        /// Stored under the key LocationDescription, not Description.
        /// </summary>
        [JsonProperty("LocationDescription")]
        public string Description;
        [JsonProperty("LocationFile")]
        public string LocationFile;
        [JsonProperty("LocationLogicFile")]
        public string LocationLogicFile;
        [JsonProperty("AssetExportListFile")]
        public string AssetExportListFile;
        [JsonProperty("AssetArchiveFile")]
        public string AssetArchiveFile;

        [JsonProperty("SkyboxAssetId")]
        public string SkyboxAssetId = "c48b97c4-0f6c-4d07-be4a-4183588b6daa";

        [JsonProperty("SunData")]
        public SunData SunData = new SunData();
        
        [JsonProperty("StartPointData")]
        public StartPointData StartPointData = new StartPointData();

        [JsonProperty("AmbientAudioData")]
        public AmbientAudioData AmbientAudioData = new();
        
        [JsonProperty("Signals")]
        public List<SignalBase> Signals = new List<SignalBase>();

        /// <summary>
        /// The parameterless constructor lets Newtonsoft create the object before filling fields
        /// from JSON, so the field defaults apply to any keys missing from the file.
        /// </summary>
        public LocationData()
        {
            
        }

        public LocationData(string locationName, string locationFile, string locationLogicFile, string assetExportListFile, string assetArchiveFile)
        {
            this.LocationName = locationName;
            this.LocationFile = locationFile;
            this.LocationLogicFile = locationLogicFile;
            this.AssetExportListFile = assetExportListFile;
            this.AssetArchiveFile = assetArchiveFile;
        }

        /// <summary>
        /// Copies field values one by one. Signals, SunData and StartPointData end up as the same
        /// object instances as in other, so changing them through either copy affects both.
        /// </summary>
        public LocationData(LocationData other)
        {
            LocationName = other.LocationName;
            LocationFile = other.LocationFile;
            LocationLogicFile = other.LocationLogicFile;
            AssetExportListFile = other.AssetExportListFile;
            AssetArchiveFile = other.AssetArchiveFile;
            Signals = other.Signals;
            SkyboxAssetId = other.SkyboxAssetId;
            SunData = other.SunData;
            StartPointData = other.StartPointData;
        }
    }

    [System.Serializable]
    public class SunData
    {
        /// <summary>
        /// The defaults give a white light at intensity 1. SunComponent rotates the light by
        /// Euler(XAngle, YAngle, 0), which is (50, -30, 0) by default.
        /// </summary>
        [JsonProperty("Color")]
        public Color Color = Color.white;
        [JsonProperty("Intensity")]
        public float Intensity = 1;
        [JsonProperty("YAngle")]
        public float YAngle = -30;
        [JsonProperty("XAngle")]
        public float XAngle = 50;
    }
    [System.Serializable]
    public class StartPointData
    {
        /// <summary>
        /// Unity.Mathematics float3, assigned from the Vector3 default by implicit conversion.
        /// Rotation holds Euler angles in degrees.
        /// </summary>
        [JsonProperty("Position")]
        public float3 Position = Vector3.zero;
        [JsonProperty("Rotation")]
        public float3 Rotation = Vector3.zero;
    }

    [System.Serializable]
    public class AmbientAudioData
    {
        [JsonProperty("AssetGuid")] public string AssetGuidString;
        [JsonProperty("Volume")]
        public float Volume = 0.5f;
    }
}
