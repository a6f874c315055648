/*
 * Loads every asset named in the export list into memory from the asset archive zip and publishes
 * them in LoadedAssets, keyed by guid string. It reads the export list from
 * LoadAssetExportListProcess, so that process must finish first. All outer zip entries are copied
 * into memory by entry name. A built-in asset, matched by id against the BuiltInAssets resource
 * list, is loaded by LoadBuiltInAssetProcess; any other asset's entry is opened as a nested zip
 * and handed to LoadAssetFromMemoryStreamProcess. Assets load one at a time in export-list order,
 * and loaded GameObjects are moved under an inactive hidden parent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Daltavio.Processes;
using Scripts.Serialization;
using UnityEngine;
using WorldBuilder.Core;
using WorldBuilder.Core.Components;
using WorldBuilder.AssetManagment;
using WorldBuilder.Plugins;
using WorldBuilder.Plugins.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WorldBuilder.Nodes;

namespace Scripts.Processes
{
    public class LoadAssetArchiveProcess : Process
    {
        private readonly string m_AssetArchivePath;
        private readonly string m_VideoExtractionDirectory;
        private LoadAssetExportListProcess m_LoadAssetExportListProcess;

        /// <summary>
        /// Null until ProcessFunc runs; Add throws on a second asset with the same guid, so guids
        /// in the export list must be distinct.
        /// </summary>
        public Dictionary<string, ShallowAsset> LoadedAssets { get; private set; }

        private const string BUILTIN_ASSET_PROVIDER_NAME = "DaltavioWorldBuilderPlugins.AssetManagment.BuiltInAssetsProvider";
        
        private GameObject m_HiddenParent = null;
        /// <summary>
        /// Inactive root that keeps loaded GameObject templates out of the active scene;
        /// InstantiateSceneObjects clones from those templates and destroys this root when done.
        /// </summary>
        public GameObject HiddenParent
        {
            get 
            { 
                return m_HiddenParent; 
            }
        }

        public LoadAssetArchiveProcess(string assetArchivePath, string videoExtractionDirectory, LoadAssetExportListProcess loadAssetExportListProcess) : base("Load Asset Archive")
        {
            m_AssetArchivePath = assetArchivePath;
            m_LoadAssetExportListProcess = loadAssetExportListProcess;
            m_VideoExtractionDirectory = videoExtractionDirectory;
        }

        protected override IEnumerator ProcessFunc()
        {
            LoadedAssets = new Dictionary<string, ShallowAsset>();
            
            Debug.Log("Loading asset archive...");
            
            // Each run adds a fresh GameObject carrying an ObjectManager component.
            GameObject objectManagerGameObject = new GameObject("ObjectManager");
            objectManagerGameObject.AddComponent<ObjectManager>();
            
            AssetExportList assetExportList = m_LoadAssetExportListProcess.AssetExportList;
            List<ShallowAsset> shallowAssets = new List<ShallowAsset>();

            // Each ShallowAsset starts with guid, file name and type only; Object is filled in
            // below as each one loads.
            foreach (var assetExport in assetExportList.Assets)
            {
                ShallowAsset shallowAsset = new ShallowAsset
                {
                    Guid = assetExport.Guid,
                    AssetFilename = assetExport.AssetFilename,
                    AssetType = assetExport.AssetType
                };
                shallowAssets.Add(shallowAsset);
            }
            
            // Read all files up front and store in memory
            Dictionary<string, MemoryStream> fileMemoryStreams = new Dictionary<string, MemoryStream>();
            // Entries are keyed by Name, the file name without folders, and Dictionary.Add throws
            // if two entries share it; the whole archive is buffered before any asset loads.
            using (ZipArchive archive = ZipFile.OpenRead(m_AssetArchivePath))
            {
                foreach (var entry in archive.Entries)
                {
                    using Stream entryStream = entry.Open();

                    MemoryStream memoryStream = new MemoryStream();
                    entryStream.CopyTo(memoryStream);
                    memoryStream.Position = 0;

                    fileMemoryStreams.Add(entry.Name, memoryStream);
                }
            }
            
            // Built-in assets
            AssetList builtInAssetList = JsonConvert.DeserializeObject<AssetList>(Resources.Load<TextAsset>("BuiltInAssets/BuiltInAssets").text);
            // Plain copy of the built-in metadata, searched below for each asset.
            List<WorldBuilder.AssetManagment.AssetMetaData> builtInAssetIds = new List<WorldBuilder.AssetManagment.AssetMetaData>();
            foreach (var builtInAssetMetaData in builtInAssetList.m_Assets)
            {
                builtInAssetIds.Add(builtInAssetMetaData);
            }

            // Null if no DeserializationReferenceProvider is in the scene; it is only passed on to
            // archive asset loads.
            DeserializationReferenceProvider referenceProvider = UnityEngine.Object.FindAnyObjectByType<Scripts.Serialization.DeserializationReferenceProvider>();

            // Created inactive, so anything parented here is inactive in the hierarchy.
            m_HiddenParent = new GameObject();
            m_HiddenParent.SetActive(false);
            foreach (ShallowAsset shallowAsset in shallowAssets)
            {
                bool isBuiltInAsset = false;
                WorldBuilder.AssetManagment.AssetMetaData assetMetaData = null;
                // Linear search comparing each built-in id's string form with the guid string; a
                // match sends the asset down the built-in path even when the archive also has its
                // file.
                foreach (var builtInAsset in builtInAssetIds)
                {
                    if (builtInAsset.Id.ToString() == shallowAsset.Guid)
                    {
                        isBuiltInAsset = true;
                        assetMetaData = builtInAsset;
                        break;
                    }
                }

                if (isBuiltInAsset)
                {
                    LoadBuiltInAssetProcess loadAssetFromMemoryStreamProcess =
                        new LoadBuiltInAssetProcess(assetMetaData);
                    loadAssetFromMemoryStreamProcess.Start();

                    yield return new WaitUntil(() => loadAssetFromMemoryStreamProcess.IsFinished());

                    shallowAsset.Object = loadAssetFromMemoryStreamProcess.LoadedObject;

                    if (shallowAsset.AssetType == AssetTypes.GameObject)
                    {
                        GameObject gameObject = shallowAsset.Object as GameObject;
                        // Any exception from reparenting a built-in object is swallowed, leaving
                        // the object where it was.
                        try
                        {
                            gameObject?.transform.SetParent(m_HiddenParent.transform);
                        }
                        catch
                        {
                        }
                    }

                    LoadedAssets.Add(shallowAsset.Guid, shallowAsset);
                }
                else
                {
                    // The indexer throws KeyNotFoundException when AssetFilename isn't an outer
                    // entry name. That entry is itself a zip, and its entries are copied into a
                    // second map keyed by entry name.
                    using (var archive = new ZipArchive(fileMemoryStreams[shallowAsset.AssetFilename], ZipArchiveMode.Read))
                    {
                        Dictionary<string, MemoryStream> subfileMemoryStreams = new Dictionary<string, MemoryStream>();
                        
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // Create a MemoryStream from the entry
                            using (Stream entryStream = entry.Open())
                            {
                                MemoryStream memoryStream = new MemoryStream();
                                entryStream.CopyTo(memoryStream);
                                memoryStream.Position = 0;

                                subfileMemoryStreams.Add(entry.Name, memoryStream);
                            }
                        }

                        // Along with the nested files, it receives the full shallowAssets list,
                        // including assets that have not loaded yet at this point.
                        LoadAssetFromMemoryStreamProcess loadAssetFromMemoryStreamProcess =
                            new LoadAssetFromMemoryStreamProcess(shallowAsset.Guid, subfileMemoryStreams,
                                shallowAsset.AssetType, referenceProvider, shallowAsset.AssetFilename, m_VideoExtractionDirectory, true, shallowAssets);
                        loadAssetFromMemoryStreamProcess.Start();

                        yield return new WaitUntil(() => loadAssetFromMemoryStreamProcess.IsFinished());

                        shallowAsset.Object = loadAssetFromMemoryStreamProcess.LoadedObject;

                        if (shallowAsset.AssetType == AssetTypes.GameObject)
                        {
                            GameObject gameObject = shallowAsset.Object as GameObject;
                            gameObject?.transform.SetParent(m_HiddenParent.transform);
                        }
                    }

                    // Added even when LoadedObject is null, so a key in LoadedAssets does not
                    // promise a usable Object.
                    LoadedAssets.Add(shallowAsset.Guid, shallowAsset);
                }
            }
        }
    }
}
