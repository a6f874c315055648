/*
 * Describes one location on disk. Every path is derived from the project path and the name under a
 * Locations folder, while the location, export list and archive file names come from the current
 * LocationData. Example: project P and name Forest give the folder P/Locations/Forest and the
 * logic file P/Locations/Forest/Forest.wbl.
 */
using System.IO;
using UnityEngine;

namespace WorldBuilder.Core
{
    public class Location : ILocation
    {
        public const string LOCATION_FILE_ENDING = ".json";
        public const string LOCATION_EXPORT_FILE_ENDING = ".wbz";
        public const string LOCATION_LOGIC_FILE_ENDING = ".wbl";
        
        private const string LOCATIONS_FOLDER_NAME = "Locations";
        
        
        private string projectPath;
        public string Name => name;
        private string name;
        public string ProjectPath => projectPath;
        public string LocationFolderName => name;
        public string LocationExportFileName => name + LOCATION_EXPORT_FILE_ENDING;
        public string LocationPath => Path.Combine(Path.Combine(projectPath, LOCATIONS_FOLDER_NAME), name);
        public string LogicFileName => name + LOCATION_LOGIC_FILE_ENDING;
        public string LogicPath => Path.Combine(LocationPath, LogicFileName);
        /// <summary>
        /// These paths follow LocationData, so they change after SetLocationData; LogicPath and
        /// LocationLogicFile always use the name-based logic file name instead.
        /// </summary>
        public string LocationFile => Path.Combine(LocationPath, LocationData.LocationFile);
        public string AssetExportListFile => Path.Combine(LocationPath, LocationData.AssetExportListFile);
        public string LocationDataFile => Path.Combine(LocationPath, "LocationData.json");
        public string LocationAssetArchiveFile => Path.Combine(LocationPath, LocationData.AssetArchiveFile);
        public string LocationLogicFile => Path.Combine(LocationPath, LogicFileName);

        /// <summary>
        /// Creates the folder under Unity's temporary cache path on demand, so each call returns an
        /// existing directory.
        /// </summary>
        public string GetTempPath()
        {
            string path = Path.Combine(Application.temporaryCachePath, Name);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }
        

        private LocationData m_LocationData;

        public LocationData LocationData => m_LocationData;

        public Location(string projectPath, string name)
        {
            this.projectPath = projectPath;
            this.name = name;
            // Default file names; the logic file name equals LogicFileName, the name plus .wbl.
            m_LocationData = new LocationData(name, "Location.json", LogicFileName, "AssetExportList.json", "AssetArchive.zip");
        }
        public void SetLocationData(LocationData locationData)
        {
            m_LocationData = locationData;
        }
    }
}
