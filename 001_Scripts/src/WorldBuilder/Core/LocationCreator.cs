/*
 * Creates a location on disk. It makes the location folder under the project, writes the default
 * LocationData as indented JSON to LocationData.json, and writes an empty JSON array as the
 * location file. Existing files with those names are overwritten, and the returned Location is not
 * made current.
 */
using System.IO;
using Newtonsoft.Json;
using Scripts.Serialization;

namespace WorldBuilder.Core
{
    public static class LocationCreator
    {
        public static Location CreateNewLocation(string projectPath, string name)
        {
            Location location = new Location(projectPath, name);
            string locationPath = location.LocationPath;

            if (!Directory.Exists(locationPath))
            {
                Directory.CreateDirectory(locationPath);
            }
            
            string locationDataString = JsonConvert.SerializeObject(location.LocationData, Formatting.Indented, JsonSerializationHelper.CreateJsonSerializerSettings());

            File.WriteAllText(Path.Combine(locationPath, "LocationData.json"), locationDataString);
            File.WriteAllText(Path.Combine(locationPath, location.LocationData.LocationFile), "[]");
            
            return location;
        }
        
    }
}
