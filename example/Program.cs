// The host's part: the objects a location scene holds and the frame loop, driving the program's
// save and load processes. With no argument it makes, saves and packages a location and loads the
// package back; given the URL of a .wbz it loads that instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Daltavio.Processes;
using Newtonsoft.Json;
using Scripts.Processes;
using Scripts.Serialization;
using UnityEngine;
using Worldbuilder.Nodes.FileIO;
using WorldBuilder.AssetManagment;
using WorldBuilder.Core;
using WorldBuilder.Core.Components;
using WorldBuilder.Nodes;
using WorldBuilder.Plugins;

public static class Program
{
    public static int Main(string[] args)
    {
        var provider = new GameObject("ReferenceProvider").AddComponent<DeserializationReferenceProvider>();
        new GameObject("Sun").AddComponent<SunComponent>();
        new GameObject("StartPoint").AddComponent<StartPointComponent>();
        new GameObject("ObjectManager").AddComponent<ObjectManager>();

        string work = Path.Combine(Path.GetTempPath(), "worldbuilder-example-" + Guid.NewGuid().ToString("N"));
        string url = args.Length > 0 ? args[0] : CreatePackage(work, provider);

        var load = new LoadLocationFromZipProcess(new LoadProcessHooks(), url, Path.Combine(work, "Download", "location.wbz"),
            Path.Combine(work, "Extracted"), provider);
        bool ok = RunUntilFinished(load) && !load.HasFailed;
        if (ok)
        {
            PrintLoaded(url);
        }
        else
        {
            Console.WriteLine($"The load of {url} failed");
        }

        if (Directory.Exists(work))
        {
            Directory.Delete(work, true);
        }

        return ok ? 0 : 1;
    }

    /// <summary>
    /// Prints the loaded objects, skybox, sun, start point and whether the logic runs.
    /// </summary>
    private static void PrintLoaded(string url)
    {
        Console.WriteLine($"Loaded {url}");
        foreach (ObjectIdentifierData objectData in ObjectManager.Instance.Objects)
        {
            var components = objectData.GetComponents<DataComponentBase>().Select(c => c.GetType().Name);
            Console.WriteLine($"  object {objectData.Identifier}: {string.Join(", ", components)}; {objectData.transform.childCount} child object(s)");
        }

        var sun = UnityEngine.Object.FindAnyObjectByType<SunComponent>();
        Light light = sun.GetComponent<Light>();
        Vector3 sunAngles = sun.transform.rotation.eulerAngles;
        Vector3 start = UnityEngine.Object.FindAnyObjectByType<StartPointComponent>().transform.position;
        Console.WriteLine($"  skybox: {RenderSettings.skybox?.name}");
        Console.WriteLine($"  sun: colour ({light.color.r}, {light.color.g}, {light.color.b}), intensity {light.intensity}, angles ({sunAngles.x}, {sunAngles.y})");
        Console.WriteLine($"  start point: ({start.x}, {start.y}, {start.z})");
        Console.WriteLine($"  logic running: {UnityEngine.Object.FindAnyObjectByType<LogicRunner>()?.IsRunning == true}");
    }

    /// <summary>
    /// Creates a location with one object made from a glTF model, saves it with its assets and
    /// packages the export folder; returns the package's file URL.
    /// </summary>
    private static string CreatePackage(string work, IReferenceProvider provider)
    {
        Location location = LocationCreator.CreateNewLocation(work, "Example");
        LocationManager.ChangeCurrentLocation(location);
        location.LocationData.SunData.Intensity = 1.5f;
        location.LocationData.StartPointData.Position = new Vector3(0, 1, -5);

        string modelFolder = Path.Combine(work, "Assets", "Cube");
        Directory.CreateDirectory(modelFolder);
        File.WriteAllText(Path.Combine(modelFolder, "Cube.gltf"), "{\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"name\":\"Cube\"}]}");
        Guid modelId = Guid.NewGuid();
        AssetDatabase.Instance.AddAsset(modelId, "Cube.zip", AssetTypes.GameObject, modelFolder);

        var cube = new GameObject("Cube");
        cube.AddComponent<ObjectIdentifierData>().Identifier = "Cube-1";
        cube.AddComponent<VisualObjectData>().AssetGuid = modelId.ToString();

        var logic = new NodeFile();
        logic.NodeFileEntries.Add(new NodeFileEntry
        {
            Identity = Guid.NewGuid(),
            ClassGuid = new StartNode(null, Guid.Empty).NodeClassGuid,
            Title = "Start",
            Outputs = new List<OutputFileEntry> { new OutputFileEntry { Identity = Guid.NewGuid(), Type = NodeFactory.VarType.Run } }
        });
        File.WriteAllText(location.LogicPath, JsonConvert.SerializeObject(logic));

        string export = Path.Combine(work, "Export");
        string package = Path.Combine(work, location.LocationExportFileName);
        RunUntilFinished(new SaveLocationProcess(new SaveProcessHooks(), location, export, provider, true));
        RunUntilFinished(new PackageFilesProcess(export, package));
        return new Uri(package).AbsoluteUri;
    }

    /// <summary>
    /// Starts the process and runs a frame every few milliseconds until it has finished, for at
    /// most a minute.
    /// </summary>
    private static bool RunUntilFinished(Process process)
    {
        process.Start();
        var deadline = DateTime.UtcNow.AddMinutes(1);
        while (!process.IsFinished() && DateTime.UtcNow < deadline)
        {
            EngineHost.RunFrame();
            Thread.Sleep(5);
        }

        return process.IsFinished();
    }
}
