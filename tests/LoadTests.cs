/*
 * Saves a small location to an export folder and loads it back through the load processes. The
 * loads come from the folder, from the folder with its asset archive, and from a zip package
 * fetched by URL. Each test then checks the rebuilt scene, the order of the hooks, and the
 * warnings and errors logged when files or assets are missing. One host-object provider is made
 * per test and passed to both the save and the load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Scripts.Processes;
using Scripts.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;
using WorldBuilder.Core;
using WorldBuilder.Core.Components;
using WorldBuilder.Nodes;
using WorldBuilder.Plugins;
using WorldBuilder.Signals;
using Xunit;

namespace WorldBuilder.Tests
{
    public class LoadTests : TestHost
    {
        /// <summary>
        /// A component that is saved with its Value and notes whether AfterDeserialization ran, so
        /// a load can be checked to have restored data and called the hook.
        /// </summary>
        public class RecordingComponent : DataComponentBase
        {
            [JsonProperty("Value")]
            public int Value;
            public bool AfterDeserializationCalled;

            public override List<string> GetAssetReferences() => null;

            public override void AfterDeserialization() => AfterDeserializationCalled = true;
        }

        private readonly DeserializationReferenceProvider m_Provider;
        /// <summary>
        /// This is set by SaveForest. MissingFilesGiveWarningsAndEmptyDataAndTheLoadGoesOn points
        /// it at a folder that is never written.
        /// </summary>
        private string m_Export;
        /// <summary>
        /// This holds the id returned by AddGltfAsset, which AssertForestLoaded compares with the
        /// tree's VisualObjectData.AssetGuid.
        /// </summary>
        private string m_Model;

        public LoadTests()
        {
            m_Provider = CreateHostObjects();
        }

        /// <summary>
        /// Saves a location "Forest": a tree made from a two-node glTF model, a rock under it with a
        /// recording component, a signal, sun and start point data, and a logic file.
        /// </summary>
        private void SaveForest(bool withAssets)
        {
            Location location = LocationCreator.CreateNewLocation(TempFolder, "Forest");
            LocationManager.ChangeCurrentLocation(location);
            LocationData data = location.LocationData;
            data.Signals.Add(new SignalBase { Name = "Open" });
            data.SunData = new SunData { Color = new Color(1, 0, 0), Intensity = 2, XAngle = 10, YAngle = 20 };
            data.StartPointData.Position = new Vector3(1, 2, 3);
            m_Model = AddGltfAsset("Trunk", "Crown");
            AddObject("Tree", m_Model);
            // Rock is expected back as Tree's third child, after the model's Trunk and Crown
            // nodes, with Value 7.
            AddObject("Rock", null, "Tree").AddComponent<RecordingComponent>().Value = 7;
            // The load checks expect a LogicRunner to exist and be running once the load is done.
            File.WriteAllText(location.LogicPath, "{}");
            m_Export = Path.Combine(TempFolder, "Export");
            Run(new SaveLocationProcess(new SaveProcessHooks(), location, m_Export, m_Provider, withAssets));
        }

        private void LoadExport(bool withAssets, LoadProcessHooks hooks = null) => LoadExport(m_Provider, m_Export, "Forest.wbl", withAssets, hooks);

        private static IEnumerable<string> ChildNames(GameObject gameObject) =>
            Enumerable.Range(0, gameObject.transform.childCount).Select(i => gameObject.transform.GetChild(i).gameObject.name);

        /// <summary>
        /// Only Tree and Rock count as objects; the model's Trunk and Crown nodes are children of
        /// Tree but not entries in ObjectManager. The sun and start point values are the ones
        /// SaveForest set: red 1, green 0, intensity 2, angles 10 and 20, and z 3.
        /// </summary>
        private void AssertForestLoaded()
        {
            GameObject tree = Loaded("Tree");
            GameObject rock = Loaded("Rock");
            Assert.Equal(2, ObjectManager.Instance.Objects.Count);
            Assert.Equal(("Tree", "LocationScene"), (tree.name, tree.scene.name));
            Assert.Equal(new[] { "Trunk", "Crown", "Rock" }, ChildNames(tree));
            Assert.Equal(m_Model, tree.GetComponent<VisualObjectData>().AssetGuid);
            var recording = rock.GetComponent<RecordingComponent>();
            Assert.Equal(7, recording.Value);
            Assert.True(recording.AfterDeserializationCalled);
            // SaveForest sets no skybox asset id, so the default skybox is expected.
            Assert.Equal("DefaultSkybox", RenderSettings.skybox.name);
            var sun = UnityEngine.Object.FindAnyObjectByType<SunComponent>();
            Assert.Equal((1f, 0f, 2f), (sun.GetComponent<Light>().color.r, sun.GetComponent<Light>().color.g, sun.GetComponent<Light>().intensity));
            Assert.Equal((10f, 20f), (sun.transform.rotation.eulerAngles.x, sun.transform.rotation.eulerAngles.y));
            Assert.Equal(3f, UnityEngine.Object.FindAnyObjectByType<StartPointComponent>().transform.position.z);
            Assert.True(UnityEngine.Object.FindAnyObjectByType<LogicRunner>().IsRunning);
        }

        [Fact]
        public void LoadFromTheLocationFolderBuildsTheSceneAndRunsHooksInOrder()
        {
            SaveForest(false);
            var seen = new List<string>();
            // Each hook records its name, the active scene, the number of signals and whether a
            // LogicRunner exists, which pins down what the load has done before it runs.
            Func<Daltavio.Processes.Process> Hook(string name) => () => new ActionProcess(() => seen.Add(
                $"{name}:{SceneManager.GetActiveScene().name}:{SignalsManager.Instance.Signals.Count}:{UnityEngine.Object.FindAnyObjectByType<LogicRunner>() != null}"));
            var hooks = new LoadProcessHooks();
            hooks.PreLoadProcessHooks.AddRange(new[] { Hook("pre1"), Hook("pre2") });
            hooks.PostLoadLocationDataProcessHooks.Add(Hook("data"));
            hooks.PostLoadLocationProcessHooks.Add(Hook("location"));
            hooks.PostLoadAssetExportListProcessHooks.Add(Hook("list"));
            hooks.PostLoadProcessHooks.Add(Hook("post"));
            // Signals are emptied first so that the count shows when the saved "Open" signal
            // arrives.
            SignalsManager.Instance.SetSignals(new List<SignalBase>());

            LoadExport(false, hooks);

            Assert.Equal("LocationScene", SceneManager.GetActiveScene().name);
            Assert.Equal("Open", SignalsManager.Instance.Signals.Single().Name);
            AssertForestLoaded();
            Assert.False(DataComponentBase.LoadShallowAssets);
            // Both pre hooks run in the Main scene with no signals. From the data hook on,
            // LocationScene is active and the signal is loaded. A LogicRunner exists only by the
            // post hook.
            Assert.Equal(new[]
            {
                "pre1:Main:0:False", "pre2:Main:0:False", "data:LocationScene:1:False", "location:LocationScene:1:False",
                "list:LocationScene:1:False", "post:LocationScene:1:True"
            }, seen);
        }

        [Fact]
        public void LoadWithTheAssetArchiveMakesModelsFromItAndDestroysItsHiddenParent()
        {
            SaveForest(true);
            // With the source Assets folder gone, the models can only come from the archive
            // written by the save with assets.
            Directory.Delete(Path.Combine(TempFolder, "Assets"), true);

            LoadExport(true);

            AssertForestLoaded();
            Assert.True(DataComponentBase.LoadShallowAssets);
            // No inactive root object may remain, so the hidden parent of the archive's models
            // must be gone.
            Assert.DoesNotContain(SceneManager.GetActiveScene().GetRootGameObjects(), g => !g.activeSelf);
        }

        [Fact]
        public void LoadFromAZipUrlDownloadsExtractsAndLoadsWithAssets()
        {
            SaveForest(true);
            string package = Path.Combine(TempFolder, "Forest.wbz");
            Run(new PackageFilesProcess(m_Export, package));
            // The package bytes are served from a URL; the download path and extraction folder are
            // both under TempFolder.
            using var server = new FileServer(File.ReadAllBytes(package));

            Run(new LoadLocationFromZipProcess(new LoadProcessHooks(), server.Url, Path.Combine(TempFolder, "Download", "Forest.wbz"),
                Path.Combine(TempFolder, "Extracted"), m_Provider));

            AssertForestLoaded();
            Assert.True(DataComponentBase.LoadShallowAssets);
        }

        [Fact]
        public void AZipWhoseLocationFileCannotBeReadFailsTheLoad()
        {
            SaveForest(true);
            // An unterminated JSON array makes Location.json unreadable inside the package.
            File.WriteAllText(Path.Combine(m_Export, "Location.json"), "[");
            string package = Path.Combine(TempFolder, "Forest.wbz");
            Run(new PackageFilesProcess(m_Export, package));
            var load = new LoadLocationFromZipProcess(new LoadProcessHooks(), new Uri(package).AbsoluteUri,
                Path.Combine(TempFolder, "Download", "Forest.wbz"), Path.Combine(TempFolder, "Extracted"), m_Provider);

            // The test needs Run to return normally and the failure to show only through
            // HasFailed.
            Run(load);

            Assert.True(load.HasFailed);
        }

        [Fact]
        public void MissingFilesGiveWarningsAndEmptyDataAndTheLoadGoesOn()
        {
            m_Export = Path.Combine(TempFolder, "Nothing");

            LoadExport(false);

            // Nothing was ever saved under this folder, so exactly four warnings containing "not
            // found" are expected, and the load still ends with no objects and the default skybox.
            Assert.Equal(4, Logs.Count(l => l.Type == LogType.Warning && l.Text.Contains("not found")));
            Assert.Empty(ObjectManager.Instance.Objects);
            Assert.Equal("DefaultSkybox", RenderSettings.skybox.name);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UnknownAssetsOfAnEntityAndTheSkyboxDoNotStopTheLoad(bool withAssets)
        {
            SaveForest(withAssets);
            // Ghost and the skybox get fresh ids that match no asset, and the location is saved
            // again so that the export holds them.
            AddObject("Ghost", Guid.NewGuid().ToString());
            LocationManager.CurrentLocation.LocationData.SkyboxAssetId = Guid.NewGuid().ToString();
            Run(new SaveLocationProcess(new SaveProcessHooks(), LocationManager.CurrentLocation, m_Export, m_Provider, withAssets));
            // Logs are cleared so that only messages from the load are counted.
            Logs.Clear();

            LoadExport(withAssets);

            // The "Couldn't find asset with id" error is expected only when loading without
            // assets.
            Assert.Equal(!withAssets, Errors.Any(e => e.StartsWith("Couldn't find asset with id")));
            Assert.Equal(0, Loaded("Ghost").transform.childCount);
            // Tree, Rock and Ghost all load, and Ghost has no children because no model could be
            // made for it.
            Assert.Equal(3, ObjectManager.Instance.Objects.Count);
        }
    }
}
