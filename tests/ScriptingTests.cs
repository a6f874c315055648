/*
 * Checks that C# source stored as CustomCode assets is compiled at run time and used as object
 * components and as logic nodes. Most tests save a location whose object "Wheel" carries a
 * compiled Spinner component, reset scripting, and load the export folder back with or without the
 * asset archive. They then read the component's fields and frame counters. SaveWheel must run
 * before the parameterless LoadExport, because it sets m_Export and m_Script. Script objects are
 * reached through the proxy bindings, and their fields are read and written by reflection on the
 * wrapped instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Scripts.Processes;
using Scripts.Serialization;
using UnityEngine;
using Worldbuilder.Nodes.FileIO;
using WorldBuilder.AssetManagment;
using WorldBuilder.Core;
using WorldBuilder.Core.Components;
using WorldBuilder.Core.Components.Generated;
using WorldBuilder.Nodes;
using WorldBuilder.Nodes.Generated;
using WorldBuilder.Plugins;
using Xunit;

namespace WorldBuilder.Tests
{
    public class ScriptingTests : TestHost
    {
        /// <summary>
        /// Awake, Start and Update each bump a counter, so tests can see which engine callbacks
        /// reach a compiled component. Update puts x at Speed * Updates, so with Speed 2.5 after
        /// two updates x is 5. AfterDeserialization sets Deserialized to show that the load called
        /// it.
        /// </summary>
        private const string SPINNER = @"
using System.Collections.Generic;
using UnityEngine;
using WorldBuilder.Core.Components;
public class Spinner : DataComponentBase
{
    public float Speed = 1;
    public string Label;
    public Vector3 Axis;
    public int Starts;
    public int Updates;
    public bool Deserialized;
    public static int Awakes;
    public override List<string> GetAssetReferences() => null;
    public override void AfterDeserialization() { Deserialized = true; }
    void Awake() { Awakes++; }
    void Start() { Starts++; }
    void Update() { Updates++; transform.position = new Vector3(Speed * Updates, 0, 0); }
}";

        /// <summary>
        /// The NodeClassGuid here must equal the ClassGuid of the entry in the node test, or the
        /// logic file would not resolve to this type. SetExtraData keeps the extra data string in
        /// Extra, which is where that test reads it.
        /// </summary>
        private const string BLINKER = @"
using System;
using WorldBuilder.Nodes;
using Worldbuilder.Nodes.FileIO;
public class Blinker : NodeBase
{
    public Blinker(NodeTree tree, Guid guid) : base(tree, guid) { }
    public override Guid NodeClassGuid => new Guid(""6b1f7a52-0d4e-4c1b-9a3e-2f5c8d7e9a10"");
    public override string NodeClassName => ""Blinker"";
    public string Extra;
    protected override void MakeIO(NodeFileEntry entry) { }
    public override void SetExtraData(string extraData) { Extra = extraData; }
}";

        private readonly DeserializationReferenceProvider m_Provider;
        /// <summary>
        /// Export folder of the last SaveWheel; m_Script holds the id of the Spinner asset it
        /// loaded.
        /// </summary>
        private string m_Export;
        private string m_Script;

        /// <summary>
        /// Runs after TestHost's constructor, so the engine is already fresh. Resetting scripting
        /// drops script types compiled earlier, which FindScriptType then returns null for.
        /// </summary>
        public ScriptingTests()
        {
            m_Provider = CreateHostObjects();
            m_Provider.RuntimeScriptingManager.ResetRuntimeScripting();
            // Turns shallow asset loading off, which the not-shallow save-and-load test depends
            // on.
            DataComponentBase.SetLoadShallowAssets(false);
        }

        private RuntimeScripting.RuntimeScriptingManager Scripting => m_Provider.RuntimeScriptingManager;

        /// <summary>
        /// Loads a CustomCode asset the way the program loads an asset of the AssetDatabase.
        /// </summary>
        private string LoadScriptAsset(string fileName, string source)
        {
            string id = AddAsset(AssetTypes.CustomCode, fileName, source);
            Asset asset = AssetDatabase.Instance.Search(Guid.Parse(id));
            asset.Load();
            // Loading can finish over several frames, so frames are run until the asset reports it
            // is loaded.
            while (!asset.IsLoaded)
            {
                EngineHost.RunFrame();
            }

            return id;
        }

        /// <summary>
        /// Saves a location with an object "Wheel" carrying a Spinner script component with Speed 2.5
        /// and Label "fast".
        /// </summary>
        private void SaveWheel(bool withAssets, string sourceInArchive = SPINNER)
        {
            Location location = LocationCreator.CreateNewLocation(TempFolder, "Track");
            LocationManager.ChangeCurrentLocation(location);
            m_Script = LoadScriptAsset("Spinner.cs", SPINNER);
            GameObject wheel = AddObject("Wheel");
            // Compiles SPINNER through the asset and attaches it; the returned object is unwrapped
            // to reach the proxy that holds the script instance.
            object instance = Scripting.AddRuntimeComponent(wheel, Scripting.FindScriptType("Spinner"));
            var spinner = (DataComponentBase_ProxyBinding)Scripting.UnwrapRuntimeInstance(instance, typeof(DataComponentBase));
            SetField(spinner, "Speed", 2.5f);
            SetField(spinner, "Label", "fast");
            SetField(spinner, "Axis", new Vector3(0, 1, 0));
            // Replaces the source in the asset folder only after the live component exists, so the
            // save takes sourceInArchive while the scene keeps the working type. The compile-error
            // test puts broken code into the archive this way.
            File.WriteAllText(Path.Combine(AssetDatabase.Instance.Search(Guid.Parse(m_Script)).FolderPath, "Spinner.cs"), sourceInArchive);
            m_Export = Path.Combine(TempFolder, "Export");
            // withAssets decides whether the asset archive is written; Run drives frames until the
            // save finishes.
            Run(new SaveLocationProcess(new SaveProcessHooks(), location, m_Export, m_Provider, withAssets));
        }

        /// <summary>
        /// The logic file name is passed, although SaveWheel writes none (the not-shallow test
        /// checks this).
        /// </summary>
        private void LoadExport(bool withAssets) => LoadExport(m_Provider, m_Export, "Track.wbl", withAssets);

        /// <summary>
        /// GetField finds public fields, static ones included, which lets Field read the static
        /// Awakes through an instance.
        /// </summary>
        private static void SetField(DataComponentBase_ProxyBinding proxy, string name, object value) =>
            proxy.Instance.Value.GetType().GetField(name).SetValue(proxy.Instance.Value, value);

        private static object Field(DataComponentBase_ProxyBinding proxy, string name) =>
            proxy.Instance.Value.GetType().GetField(name).GetValue(proxy.Instance.Value);

        [Fact]
        public void LoadWithAssetsCompilesTheArchivesScriptOnceAndRunsItsComponent()
        {
            SaveWheel(true);
            // Forces the load to compile the archive's script instead of reusing the type
            // SaveWheel made.
            Scripting.ResetRuntimeScripting();

            LoadExport(true);

            var spinner = Loaded("Wheel").GetComponent<DataComponentBase_ProxyBinding>();
            Assert.Equal("Spinner", spinner.Instance.Type.Name);
            // A single type proves the archive's source was compiled once.
            Assert.Single(Scripting.ScriptTypes);
            Assert.Equal((2.5f, "fast", true), (Field(spinner, "Speed"), Field(spinner, "Label"), Field(spinner, "Deserialized")));
            EngineHost.RunFrame();
            EngineHost.RunFrame();
            // Awakes is 1 because the type compiled by the load has its own static counter.
            Assert.Equal((1, 1), (Field(spinner, "Awakes"), Field(spinner, "Starts")));
            // Load frames may already have run Update, so only a lower bound holds; for example
            // three updates give x = 7.5.
            Assert.True((int)Field(spinner, "Updates") >= 2);
            Assert.Equal(2.5f * (int)Field(spinner, "Updates"), spinner.transform.position.x);
            Assert.Empty(Errors);
        }

        [Fact]
        public void LoadWithoutAssetsCompilesTheScriptsFromTheirAssetFolders()
        {
            SaveWheel(false);
            Scripting.ResetRuntimeScripting();

            LoadExport(false);

            Assert.Equal("Spinner", Scripting.FindScriptType("Spinner")?.Name);
        }

        [Fact]
        public void SavedScriptComponentKeepsItsTypeAndFieldsAndLoadsBackWithoutMessagesWhenNotShallow()
        {
            SaveWheel(false);

            Assert.False(File.Exists(Path.Combine(m_Export, "Track.wbl")));
            // Location.json is an array of objects; index 1 of the first object's DataComponents
            // is the script component.
            JToken saved = JArray.Parse(File.ReadAllText(Path.Combine(m_Export, "Location.json")))[0]["DataComponents"][1];
            Assert.Equal("Spinner", (string)saved["ScriptType"]);
            // Fields are saved by name next to the script's type name.
            Assert.Equal((2.5f, "fast"), ((float)saved["Fields"]["Speed"], (string)saved["Fields"]["Label"]));
            LoadExport(false);

            var spinner = Loaded("Wheel").GetComponent<DataComponentBase_ProxyBinding>();
            Assert.Equal((2.5f, "fast", true), (Field(spinner, "Speed"), Field(spinner, "Label"), Field(spinner, "Deserialized")));
            Assert.Equal(new Vector3(0, 1, 0), Field(spinner, "Axis"));
            EngineHost.RunFrame();
            // One frame brings this loaded component no Start or Update.
            Assert.Equal((0, 0), (Field(spinner, "Starts"), Field(spinner, "Updates")));
            // A proxy with no script instance reports null asset references.
            Assert.Null(new GameObject().AddComponent<DataComponentBase_ProxyBinding>().GetAssetReferences());
        }

        [Fact]
        public void ScriptDerivingNodeBaseBecomesANodeTypeOfTheLogicFile()
        {
            string asset = LoadScriptAsset("Blinker.cs", BLINKER);
            var entry = new NodeFileEntry
            {
                Identity = Guid.NewGuid(),
                ClassGuid = new Guid("6b1f7a52-0d4e-4c1b-9a3e-2f5c8d7e9a10"),
                Inputs = { new InputFileEntry { Identity = Guid.NewGuid(), Type = NodeFactory.VarType.Run } },
                Outputs = { new OutputFileEntry { Identity = Guid.NewGuid(), Type = NodeFactory.VarType.Int } },
                ExtraDataStringId = Guid.NewGuid()
            };
            // The extra data is stored in StringList under the id the entry points to.
            var nodeFile = new NodeFile { StringList = new Dictionary<Guid, string> { [entry.ExtraDataStringId] = "blink twice" } };
            nodeFile.NodeFileEntries.Add(entry);
            string path = Path.Combine(TempFolder, "Track.wbl");
            File.WriteAllText(path, JsonConvert.SerializeObject(nodeFile));

            // Loading the logic file must map the entry's ClassGuid to the compiled Blinker.
            Run(new LoadLogicFileProcess(path));

            NodeTree tree = UnityEngine.Object.FindAnyObjectByType<LogicRunner>().LocationNodeTree;
            var node = Assert.IsType<NodeBase_ProxyBinding>(tree.NodeList[entry.Identity]);
            Assert.Equal("Blinker", node.Instance.Type.Name);
            // OriginAsset is the id of the asset the node's script came from.
            Assert.Equal((entry.ClassGuid, "Blinker", asset), (node.NodeClassGuid, node.NodeClassName, node.OriginAsset));
            Assert.Equal("blink twice", node.Instance.Value.GetType().GetField("Extra").GetValue(node.Instance.Value));
            Assert.Equal(entry.Inputs[0].Identity, node.Inputs.Single().InputGuid);
            Assert.Equal((entry.Outputs[0].Identity, NodeFactory.VarType.Int), (node.Outputs.Single().OutputGuid, node.Outputs.Single().Type));
            Assert.True(node.Validate());
            node.DestroyNode();
            // DestroyNode also removes the node from the tree's list.
            Assert.False(tree.NodeList.ContainsKey(entry.Identity));
        }

        [Fact]
        public void ScriptThatDoesNotCompileIsReportedAndTheLoadGoesOnWithoutIt()
        {
            SaveWheel(true, "public class Spinner : Missing { }");
            Scripting.ResetRuntimeScripting();
            // Clearing the logs leaves only messages from the load.
            Logs.Clear();

            LoadExport(true);

            Assert.Contains(Errors, e => e.Contains("don't compile"));
            // The load still completes, but Wheel has no script component.
            Assert.Null(Loaded("Wheel").GetComponent<DataComponentBase_ProxyBinding>());
        }

        [Fact]
        public void ResetForgetsScriptTypesAndTheSameAssetIsCompiledOnceUntilThen()
        {
            string asset = LoadScriptAsset("Spinner.cs", SPINNER);
            Type first = Scripting.FindScriptType("Spinner");
            var sources = new Dictionary<string, MemoryStream> { ["Spinner.cs"] = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(SPINNER)) };

            // Loading the same asset again does not recompile, so the same Type comes back.
            Scripting.LoadScripts(asset, sources);
            Assert.Same(first, Scripting.FindScriptType("Spinner"));
            Scripting.ResetRuntimeScripting();
            Assert.Null(Scripting.FindScriptType("Spinner"));
            // The stream was read by the earlier call, so it is rewound before reuse.
            sources["Spinner.cs"].Position = 0;
            Scripting.LoadScripts(asset, sources);
            // After a reset the same asset compiles to a new Type.
            Assert.NotSame(first, Scripting.FindScriptType("Spinner"));
        }
    }
}
