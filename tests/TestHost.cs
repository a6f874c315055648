using System;
using System.Collections.Generic;
using System.IO;
using Daltavio.Processes;
using Scripts.Processes;
using Scripts.Serialization;
using UnityEngine;
using WorldBuilder.AssetManagment;
using WorldBuilder.Core;
using WorldBuilder.Core.Components;
using WorldBuilder.Plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldBuilder.Tests
{
    /// <summary>
    /// Base of every test: a fresh engine, a temp folder and the messages logged while the test runs.
    /// </summary>
    public abstract class TestHost : IDisposable
    {
        protected readonly string TempFolder = Path.Combine(Path.GetTempPath(), "wb-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly List<(LogType Type, string Text)> Logs = new List<(LogType, string)>();

        protected TestHost()
        {
            EngineHost.Reset();
            Directory.CreateDirectory(TempFolder);
            Application.logMessageReceived += OnLog;
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            EngineHost.Reset();
            Directory.Delete(TempFolder, true);
        }

        protected IEnumerable<string> Errors => Logs.FindAll(l => l.Type == LogType.Error || l.Type == LogType.Exception).ConvertAll(l => l.Text);

        /// <summary>
        /// Starts the process and runs a frame each millisecond until it finishes (at most 10 s).
        /// </summary>
        protected static void Run(Process process)
        {
            process.Start();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!process.IsFinished() && watch.ElapsedMilliseconds < 10000)
            {
                EngineHost.RunFrame();
                System.Threading.Thread.Sleep(1);
            }

            Assert.True(process.IsFinished(), $"{process.Name} did not finish");
        }

        /// <summary>
        /// The objects the host keeps in a location scene; returns the reference provider.
        /// </summary>
        protected static DeserializationReferenceProvider CreateHostObjects()
        {
            new GameObject("Sun").AddComponent<SunComponent>();
            new GameObject("StartPoint").AddComponent<StartPointComponent>();
            new GameObject("ObjectManager").AddComponent<ObjectManager>();
            return new GameObject("ReferenceProvider").AddComponent<DeserializationReferenceProvider>();
        }

        /// <summary>
        /// Adds to the AssetDatabase a glTF model whose one scene holds the named nodes.
        /// </summary>
        protected string AddGltfAsset(params string[] nodeNames)
        {
            var nodes = string.Join(",", Array.ConvertAll(nodeNames, n => $"{{\"name\":\"{n}\"}}"));
            var indices = string.Join(",", System.Linq.Enumerable.Range(0, nodeNames.Length));
            return AddAsset(AssetTypes.GameObject, "model.gltf", $"{{\"scenes\":[{{\"nodes\":[{indices}]}}],\"nodes\":[{nodes}]}}");
        }

        protected string AddAsset(AssetTypes type, string fileName, string content)
        {
            var id = Guid.NewGuid();
            string folder = Path.Combine(TempFolder, "Assets", id.ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, fileName), content);
            AssetDatabase.Instance.AddAsset(id, id + ".zip", type, folder);
            return id.ToString();
        }

        /// <summary>
        /// An object as the editor makes it: an identifier and, if given, the asset it shows.
        /// </summary>
        protected static GameObject AddObject(string identifier, string assetGuid = null, string parentIdentifier = null)
        {
            var gameObject = new GameObject(identifier);
            var objectData = gameObject.AddComponent<ObjectIdentifierData>();
            objectData.Identifier = identifier;
            objectData.ParentIdentifier = parentIdentifier;
            if (assetGuid != null)
            {
                gameObject.AddComponent<VisualObjectData>().AssetGuid = assetGuid;
            }

            return gameObject;
        }

        /// <summary>
        /// Loads the location a save wrote into the export folder, and checks the load did not fail.
        /// </summary>
        protected static void LoadExport(IReferenceProvider provider, string export, string logicFileName, bool withAssets, LoadProcessHooks hooks = null)
        {
            string File(string name) => Path.Combine(export, name);
            var load = new LoadLocationProcess(provider, hooks ?? new LoadProcessHooks(), File("LocationData.json"), File("Location.json"),
                File("AssetExportList.json"), File("AssetArchive.zip"), File(logicFileName), withAssets);
            Run(load);
            Assert.False(load.HasFailed);
        }

        protected static GameObject Loaded(string identifier) => ObjectManager.Instance.Objects.Find(o => o.Identifier == identifier).gameObject;

        /// <summary>
        /// A step that runs an action, for hooks.
        /// </summary>
        protected sealed class ActionProcess : Process
        {
            private readonly Action m_Action;

            public ActionProcess(Action action) : base("Action")
            {
                m_Action = action;
            }

            protected override System.Collections.IEnumerator ProcessFunc()
            {
                m_Action();
                yield return null;
            }
        }

        private void OnLog(string condition, string stackTrace, LogType type) => Logs.Add((type, condition));
    }
}
