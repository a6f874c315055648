/*
 * Tests that cover creating a location on disk, switching the current location, saving a location
 * into an export folder, packaging a folder into a zip, the start point component, file listing,
 * component copying and the JSON settings for data components. Members used here without being
 * declared, such as TempFolder, Run, Errors and CreateHostObjects, are inherited from TestHost.
 * Process-based tests build a process and pass it to Run, then inspect the files it left behind.
 * Frame-driven behaviour is advanced explicitly with EngineHost.RunFrame, so each assertion sees
 * the state after a known number of frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Scripts.Processes;
using Scripts.Serialization;
using UnityEngine;
using WorldBuilder.Core;
using WorldBuilder.Core.Components;
using WorldBuilder.Core.Processes;
using WorldBuilder.Plugins;
using Xunit;

namespace WorldBuilder.Tests
{
    public class LocationTests : TestHost
    {
        [Fact]
        public void CreateNewLocationWritesItsDataAndAnEmptyLocationFileAndResetsItWhenRunAgain()
        {
            // A unique name matters because GetTempPath places its folder under
            // Application.temporaryCachePath, which lies outside TempFolder; a fixed name could
            // find a folder left by an earlier run and make the Directory.Exists check
            // meaningless.
            string name = "Forest" + Guid.NewGuid().ToString("N");
            Location location = LocationCreator.CreateNewLocation(TempFolder, name);

            // The layout is TempFolder/Locations/<name>, with the logic file named <name>.wbl
            // inside it.
            Assert.Equal(Path.Combine(TempFolder, "Locations", name), location.LocationPath);
            Assert.Equal(Path.Combine(location.LocationPath, name + ".wbl"), location.LogicPath);
            var data = JsonConvert.DeserializeObject<LocationData>(File.ReadAllText(location.LocationDataFile), JsonSerializationHelper.CreateJsonSerializerSettings());
            // The data file stores bare file names rather than full paths, so the names stay valid
            // if the location folder is moved or exported.
            Assert.Equal((name, "Location.json", name + ".wbl", "AssetExportList.json", "AssetArchive.zip"),
                (data.LocationName, data.LocationFile, data.LocationLogicFile, data.AssetExportListFile, data.AssetArchiveFile));
            // A new location carries this fixed skybox asset id, which the save test also expects
            // first in the asset export list.
            Assert.Equal("c48b97c4-0f6c-4d07-be4a-4183588b6daa", data.SkyboxAssetId);
            // The tuple is ordered (YAngle, XAngle), so the defaults are a Y angle of -30 and an X
            // angle of 50.
            Assert.Equal((-30f, 50f), (data.SunData.YAngle, data.SunData.XAngle));
            // The entity list starts as an empty JSON array.
            Assert.Equal("[]", File.ReadAllText(location.LocationFile));

            // Writing one entity and then creating the same location again shows that a second
            // CreateNewLocation resets the entity file instead of keeping its contents.
            File.WriteAllText(location.LocationFile, "[{}]");
            LocationCreator.CreateNewLocation(TempFolder, name);
            Assert.Equal("[]", File.ReadAllText(location.LocationFile));

            string tempPath = location.GetTempPath();
            Assert.Equal(Path.Combine(Application.temporaryCachePath, name), tempPath);
            Assert.True(Directory.Exists(tempPath));
            // Directory.Delete without the recursive flag throws if the folder has any contents,
            // so this line also requires GetTempPath to leave the folder empty.
            Directory.Delete(tempPath);
        }

        [Fact]
        public void ChangeCurrentLocationSetsItBeforeAnnouncingIt()
        {
            var location = new Location(TempFolder, "Harbour");
            ILocation announced = null;
            Location currentWhenAnnounced = null;
            // The listener records both the announced location and the value of CurrentLocation at
            // that moment, which is how the test checks that the location is set before the event
            // fires.
            Action<ILocation> listener = l => (announced, currentWhenAnnounced) = (l, LocationManager.CurrentLocation);
            LocationManager.OnLocationLoaded += listener;
            try
            {
                LocationManager.ChangeCurrentLocation(location);
            }
            finally
            {
                // Unsubscribing in finally keeps the listener from staying attached to the static
                // event if ChangeCurrentLocation throws.
                LocationManager.OnLocationLoaded -= listener;
            }

            Assert.Same(location, announced);
            Assert.Same(location, currentWhenAnnounced);
        }

        [Fact]
        public void SaveWritesEveryFileIntoTheExportFolderAndRunsHooksAtTheirPoints()
        {
            // The returned provider is passed to the save process; the test does not look at the
            // host objects directly.
            DeserializationReferenceProvider provider = CreateHostObjects();
            Location location = LocationCreator.CreateNewLocation(TempFolder, "Forest");
            string model = AddGltfAsset("Trunk", "Crown");
            AddObject("Tree-1", model);
            // Tree-2 is given Tree-1 as its parent, which is checked later through
            // ParentIdentifier in the saved components.
            AddObject("Tree-2", model, "Tree-1");
            // The logic file gets known content so the test can confirm it is copied into the
            // export folder unchanged.
            File.WriteAllText(location.LogicPath, "{\"Comments\":[]}");
            string export = Path.Combine(TempFolder, "Export");
            var seen = new List<string>();
            // Each hook is a factory for a process that, when run, records its own name together
            // with the sorted names of the files already in the export folder; the resulting trace
            // shows what had been written at each hook point.
            Func<Daltavio.Processes.Process> Hook(string name) => () => new ActionProcess(() =>
                seen.Add(name + ":" + string.Join(",", Directory.GetFiles(export).Select(Path.GetFileName).OrderBy(f => f))));
            var hooks = new SaveProcessHooks();
            hooks.PreSaveProcessHooks.AddRange(new[] { Hook("pre1"), Hook("pre2") });
            hooks.PostSaveLocationDataProcessHooks.Add(Hook("data"));
            hooks.PostSaveLocationProcessHooks.Add(Hook("location"));
            hooks.PostSaveProcessHooks.Add(Hook("post"));

            Run(new SaveLocationProcess(hooks, location, export, provider, true));

            // Expected trace: both pre-save hooks see an empty folder, the data hook sees only
            // LocationData.json, the location hook also sees Location.json, and the post hook sees
            // all five files.
            Assert.Equal(new[]
            {
                "pre1:", "pre2:", "data:LocationData.json", "location:Location.json,LocationData.json",
                "post:AssetArchive.zip,AssetExportList.json,Forest.wbl,Location.json,LocationData.json"
            }, seen);
            Assert.Equal("{\"Comments\":[]}", File.ReadAllText(Path.Combine(export, "Forest.wbl")));
            var entities = JArray.Parse(File.ReadAllText(Path.Combine(export, "Location.json")));
            // Entities are written in the order the objects were added.
            Assert.Equal(new[] { "Tree-1", "Tree-2" }, entities.Select(e => (string)e["EntityIdentifier"]));
            JToken[] components = entities[1]["DataComponents"].ToArray();
            // StartsWith is used because the $type value continues past the type's full name,
            // typically with the assembly name.
            Assert.StartsWith(typeof(ObjectIdentifierData).FullName, (string)components[0]["$type"]);
            Assert.Equal("Tree-1", (string)components[0]["ParentIdentifier"]);
            Assert.StartsWith(typeof(VisualObjectData).FullName, (string)components[1]["$type"]);
            Assert.Equal(model, (string)components[1]["AssetGuid"]);
            var listed = JObject.Parse(File.ReadAllText(Path.Combine(export, "AssetExportList.json")))["Assets"].Select(a => (string)a["Guid"]);
            // The skybox asset is listed ahead of the model asset.
            Assert.Equal(new[] { "c48b97c4-0f6c-4d07-be4a-4183588b6daa", model }, listed);
            using var archive = ZipFile.OpenRead(Path.Combine(export, "AssetArchive.zip"));
            // The outer archive holds one nested zip per asset, named after the asset guid; the
            // next lines check that the model zip contains model.gltf.
            Assert.Equal(new[] { model + ".zip" }, archive.Entries.Select(e => e.FullName));
            using var inner = new ZipArchive(archive.Entries[0].Open());
            Assert.Equal(new[] { "model.gltf" }, inner.Entries.Select(e => e.FullName));
        }

        /// <summary>
        /// Running with and without a trailing separator checks that entry names come out relative
        /// to the folder in both cases.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("/")]
        public void PackageFilesZipsTheFolderWithRelativePathsAndRemovesIt(string separatorAtTheEnd)
        {
            string folder = Path.Combine(TempFolder, "Export");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "b");
            // The out folder is not created beforehand, so the process has to create the zip's
            // parent directory itself.
            string zip = Path.Combine(TempFolder, "out", "Forest.wbz");

            Run(new PackageFilesProcess(folder + separatorAtTheEnd, zip));

            using var archive = ZipFile.OpenRead(zip);
            // Names are sorted because entry order is not part of the contract; subfolder entries
            // use forward slashes.
            Assert.Equal(new[] { "a.txt", "sub/b.txt" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
            // Packaging removes the source folder once the zip is written.
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void PackageFilesOfAMissingFolderLogsAnErrorAndWritesNoZip()
        {
            string zip = Path.Combine(TempFolder, "Forest.wbz");

            Run(new PackageFilesProcess(Path.Combine(TempFolder, "missing"), zip));

            Assert.Contains(Errors, e => e.Contains("Source folder not found"));
            // No zip file is created when the source folder is missing.
            Assert.False(File.Exists(zip));
        }

        [Fact]
        public void StartPointWritesItsPoseEachFrameWhileSelectedAndOnceMoreWhenDeselected()
        {
            var location = new Location(TempFolder, "Forest");
            // Making the location current is what gives the component a StartPointData to write
            // into; the test keeps a reference to that same object.
            LocationManager.ChangeCurrentLocation(location);
            StartPointData data = location.LocationData.StartPointData;
            var startPoint = new GameObject("StartPoint").AddComponent<StartPointComponent>();

            startPoint.StartSelection();
            startPoint.transform.position = new Vector3(1, 2, 3);
            startPoint.transform.rotation = Quaternion.Euler(0, -30, 0);
            EngineHost.RunFrame();
            // A Y rotation of -30 degrees is read back as 330, because Euler angles are reported
            // in the 0 to 360 range.
            Assert.Equal((1f, 2f, 3f, 330f), (data.Position.x, data.Position.y, data.Position.z, data.Rotation.y));

            startPoint.transform.position = new Vector3(4, 5, 6);
            // EndSelection writes the pose immediately, so the x value of 4 is visible without
            // running another frame.
            startPoint.EndSelection();
            Assert.Equal(4f, data.Position.x);
            startPoint.transform.position = new Vector3(7, 8, 9);
            EngineHost.RunFrame();
            // After deselection, later frames no longer copy the transform into the data.
            Assert.Equal(4f, data.Position.x);
        }

        [Fact]
        public void GetFilePathsListsWithAndWithoutSubfoldersAndLogsAMissingFolder()
        {
            Directory.CreateDirectory(Path.Combine(TempFolder, "sub"));
            File.WriteAllText(Path.Combine(TempFolder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(TempFolder, "sub", "b.txt"), "b");

            // By default the search recurses, so both a.txt and sub/b.txt are counted.
            Assert.Equal(2, FilePathUtility.GetFilePaths(TempFolder).Cast<string>().Count());
            // Passing false for subfolders returns only the top-level file. The result is cast
            // because GetFilePaths returns a non-generic sequence.
            Assert.Equal(new[] { Path.Combine(TempFolder, "a.txt") }, FilePathUtility.GetFilePaths(TempFolder, "*.*", false).Cast<string>());
            // A missing folder yields an empty result and logs an error instead of throwing.
            Assert.Empty(FilePathUtility.GetFilePaths(Path.Combine(TempFolder, "missing")).Cast<string>());
            Assert.Contains(Errors, e => e.Contains("Directory not found"));
        }

        [Fact]
        public void CopyFromCopiesTheComponentsFieldsButNotItsEngineLinks()
        {
            var source = new ObjectIdentifierData { Identifier = "Rock", ParentIdentifier = "Hill" };
            var target = new GameObject("Rock").AddComponent<ObjectIdentifierData>();
            GameObject owner = target.gameObject;

            target.CopyFrom(source);

            Assert.Equal(("Rock", "Hill"), (target.Identifier, target.ParentIdentifier));
            // Only the data fields are copied; the target keeps the GameObject it was added to.
            Assert.Same(owner, target.gameObject);
        }

        /// <summary>
        /// Only Kept carries JsonProperty; Dropped is there to show that members without the
        /// attribute are left out.
        /// </summary>
        private class MixedMembers
        {
            [JsonProperty("Kept")]
            public int Kept = 1;
            public int Dropped = 2;
        }

        [Fact]
        public void DataComponentSettingsWriteOnlyJsonPropertyMembers()
        {
            string json = JsonConvert.SerializeObject(new MixedMembers(), JsonSerializationHelper.CreateJsonSerializerSettingsWithDataComponents(null));

            // With the data-component settings, only members marked with JsonProperty are written.
            Assert.Equal("{\"Kept\":1}", json);
        }
    }
}
