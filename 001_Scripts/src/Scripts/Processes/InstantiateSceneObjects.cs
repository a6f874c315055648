/*
 * Turns the already loaded location into scene objects. It finalizes the location load, applies
 * skybox, sun and start point, then gives each exported entity a GameObject built from its first
 * VisualObjectData asset. Assets come from the archive process's LoadedAssets map when
 * m_UseShallowAssets is set, and otherwise from AssetDatabase, loaded on demand and waited on.
 * InitializeGameObject creates every object inactive; after one yield, AddDataComponents activates
 * them and adds their components, and only then are parents rebuilt through ObjectManager. The
 * location file, location data and archive processes must have finished first, since their results
 * are read at the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GLTFast;
using Daltavio.Processes;
using Scripts.Serialization;
using UnityEngine;
using WorldBuilder.Core;
using WorldBuilder.Core.Components;
using WorldBuilder.Core.Components.Generated;
using WorldBuilder.AssetManagment;
using WorldBuilder.Plugins;
using WorldBuilder.Plugins.Serialization;
using WorldBuilder.Signals;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RuntimeScripting;
using Scripts.Serialization.JsonConverters;

namespace Scripts.Processes
{
    public class InstantiateSceneObjects : Process
    {
        /// <summary>
        /// References to other steps of the load; ProcessFunc calls FinalizeLocationLoad on the
        /// location process and otherwise only reads their results.
        /// </summary>
        private LoadLocationProcess m_LoadLocationProcess;
        private LoadLocationFileProcess m_LoadLocationFileProcess;
        private LoadLocationDataProcess m_LoadLocationDataProcess;
        private LoadAssetArchiveProcess m_LoadAssetArchiveProcess;
        private IReferenceProvider m_ReferenceProvider;
        /// <summary>
        /// Chooses the asset source for the whole run: the archive's in-memory ShallowAssets when
        /// true, the AssetDatabase when false.
        /// </summary>
        private bool m_UseShallowAssets;
        private string m_LogicFilePath;

        /// <summary>
        /// Only stores its arguments; no work happens until the process runs ProcessFunc.
        /// </summary>
        public InstantiateSceneObjects(IReferenceProvider referenceProvider, string logicFilePath, LoadLocationProcess loadLocationProcess, LoadLocationFileProcess loadLocationFileProcess, LoadLocationDataProcess loadLocationDataProcess, LoadAssetArchiveProcess loadAssetArchiveProcess, bool useShallowAssets) : base("Load Logic File")
        {
            m_ReferenceProvider = referenceProvider;
            m_LogicFilePath = logicFilePath;
            m_LoadLocationProcess = loadLocationProcess;
            m_LoadLocationFileProcess = loadLocationFileProcess;
            m_LoadLocationDataProcess = loadLocationDataProcess;
            m_UseShallowAssets = useShallowAssets;
            m_LoadAssetArchiveProcess = loadAssetArchiveProcess;
        }

        /// <summary>
        /// Coroutine body. Each yield, including every WaitUntil on an asset load or glTF task,
        /// suspends the process, so loads happen one after another rather than in parallel.
        /// </summary>
        protected override IEnumerator ProcessFunc()
        {
            // Step 1: Instantiate Scene
            m_LoadLocationProcess.FinalizeLocationLoad();
            // Both values are results of other processes; if those haven't run, these are null and
            // the reads below throw.
            LocationData locationData = m_LoadLocationDataProcess.LocationData;
            List<ExportEntity> results = m_LoadLocationFileProcess.ExportEntities;

            // Clear instantiated objects, In a running program there will most likely be no instantiated objects, but that is a nice feature for testing.
            ObjectManager.Instance.ClearAllObjects();
            
            // These static settings on DataComponentBase are set before any component is created
            // below, so they hold for every component this run adds; in AssetDatabase mode the map
            // is set to null rather than kept from an earlier shallow run.
            if (m_UseShallowAssets)
            {
                DataComponentBase.SetLoadShallowAssets(true);
                DataComponentBase.SetShallowAssets(m_LoadAssetArchiveProcess.LoadedAssets);
            }
            else
            {
                DataComponentBase.SetLoadShallowAssets(false);
                DataComponentBase.SetShallowAssets(null);
            }
            
            // Step 2: Skybox
            if (!string.IsNullOrEmpty(locationData.SkyboxAssetId))
            {
                if (m_UseShallowAssets)
                {
                    // A skybox id missing from the archive map is skipped, leaving
                    // RenderSettings.skybox as it was; a present entry that isn't a Material sets
                    // it to null through the as cast.
                    if (m_LoadAssetArchiveProcess.LoadedAssets.ContainsKey(locationData.SkyboxAssetId))
                    {
                        RenderSettings.skybox = m_LoadAssetArchiveProcess.LoadedAssets[locationData.SkyboxAssetId].Object as Material;
                    }
                }
                else
                {
                    // Guid.Parse throws on a malformed id, which ends this coroutine with the
                    // exception.
                    Asset skybox = AssetDatabase.Instance.Search(Guid.Parse(locationData.SkyboxAssetId));
                    // An asset not yet loaded is loaded and awaited; an unknown id gives null and
                    // the skybox is left unchanged.
                    if (skybox != null && !skybox.IsLoaded)
                    {
                        skybox.Load();

                        yield return new WaitUntil(() =>
                        {
                            return skybox.IsLoaded;
                        });
                    }

                    if (skybox != null)
                        RenderSettings.skybox = skybox.GetObject() as Material;
                }
            }

            // Step 3: Sun & StartPoint
            UnityEngine.Object.FindAnyObjectByType<SunComponent>()?.ApplyLocationSunData(locationData.SunData);
            // FindAnyObjectByType returns null when no such component is in the scene, and the ?.
            // then skips the call.
            UnityEngine.Object.FindAnyObjectByType<StartPointComponent>()?.SetStartPoint(locationData.StartPointData);

            if (m_UseShallowAssets)
            {
                // Only the first component whose exact type is VisualObjectData is used: GetType
                // equality ignores subclasses, and every path out of that block breaks the scan.
                // If its guid isn't in LoadedAssets, or its object is neither a GameObject nor a
                // GltfImport, newGameObject stays null and InitializeGameObject makes an empty
                // fallback.
                foreach (ExportEntity gameObjectData in results)
                {
                    GameObject newGameObject = null;
                    foreach (DataComponentBase dataComponent in gameObjectData.GetDataComponents())
                    {
                        if (dataComponent.GetType() == typeof(VisualObjectData))
                        {
                            VisualObjectData visualObjectData = (VisualObjectData)dataComponent;

                            if (!m_LoadAssetArchiveProcess.LoadedAssets.TryGetValue(visualObjectData.AssetGuid, out ShallowAsset asset))
                                break;

                            GameObject loadGO = asset.Object as GameObject;
                            if (loadGO != null)
                            {
                                // A GameObject asset is cloned without a parent, while the
                                // template itself stays under the archive's hidden parent.
                                newGameObject = GameObject.Instantiate(loadGO);
                                break;
                            }

                            GltfImport gltfImport = asset.Object as GltfImport;
                            // The as cast gives null for any other object type, so this test only
                            // filters out assets that are not glTF imports.
                            if (!(gltfImport is GltfImport))
                                break;
                            
                            // A glTF asset gets an empty root, and each of its scenes is
                            // instantiated under it in turn; with SceneCount 2, scene 0 finishes
                            // before scene 1 starts, and both end up as children of the same root.
                            newGameObject = new GameObject();
                            for (int sceneIndex = 0; sceneIndex < gltfImport.SceneCount; sceneIndex++)
                            {
                                var loadTask = gltfImport.InstantiateSceneAsync(newGameObject.transform, sceneIndex);
                                yield return new WaitUntil(() =>
                                {
                                    return loadTask.IsCompleted;
                                });
                            }

                            // Runs once on the assembled root, after every scene has been added.
                            Model3DHelper.AdjustInstantiatedGltfImport(newGameObject);
                            
                            break;
                        }
                    }

                    // Called for every entity, whether or not a visual was found, so each entity
                    // gets exactly one inactive GameObject.
                    InitializeGameObject(newGameObject, gameObjectData);
                    newGameObject = null;
                }

                // Step 2.5: Add Data Components
                yield return null;
                // One yield separates creating all objects from adding components, so components
                // are added only once every entity in the list has its GameObject.
                AddDataComponents(results);
            }
            else
            {
                // Step 2: Instantiate Objects
                foreach (ExportEntity gameObjectData in results)
                {
                    GameObject newGameObject = null;

                    // Before a component is checked for visuals, every asset id it references is
                    // loaded and awaited one by one; an id missing from AssetDatabase is logged
                    // and skipped, while a malformed id makes Guid.Parse throw.
                    foreach (DataComponentBase componentBase in gameObjectData.GetDataComponents())
                    {
                        List<string> assetIds = componentBase.GetAssetReferences();
                        if (assetIds != null)
                        {
                            foreach (string id in assetIds)
                            {
                                Asset asset = AssetDatabase.Instance.Search(Guid.Parse(id));
                                if (asset == null)
                                {
                                    Debug.LogError("Couldn't find asset with id: " + id);
                                }
                                else if (!asset.IsLoaded)
                                {
                                    asset.Load();

                                    yield return new WaitUntil(() =>
                                    {
                                        return asset.IsLoaded;
                                    });
                                }
                            }
                        }

                        // Search for the asset data component
                        if (componentBase.GetType() == typeof(VisualObjectData))
                        {
                            VisualObjectData visualObject = (VisualObjectData)componentBase;
                            // Unlike the archive branch, a null asset here does not end the scan,
                            // so a later VisualObjectData on the same entity can still supply the
                            // object.
                            Asset asset = AssetDatabase.Instance.Search(System.Guid.Parse(visualObject.AssetGuid));

                            if (asset != null)
                            {
                                GameObject loadGO = asset.GetObject() as GameObject;
                                if (loadGO != null)
                                {
                                    newGameObject = GameObject.Instantiate(loadGO);
                                    break;
                                }
                                
                                // A loaded object that is neither a GameObject nor a GltfImport
                                // ends the scan with newGameObject null, which gives the empty
                                // fallback.
                                GltfImport gltfImport = asset.GetObject() as GltfImport;
                                if (!(gltfImport is GltfImport))
                                    break;
                                
                                // Same glTF path as the archive branch: an empty root, scenes
                                // instantiated and awaited in order, then one adjustment pass.
                                newGameObject = new GameObject();
                                for (int sceneIndex = 0; sceneIndex < gltfImport.SceneCount; sceneIndex++)
                                {
                                    var loadTask = gltfImport.InstantiateSceneAsync(newGameObject.transform, sceneIndex);
                                    yield return new WaitUntil(() =>
                                    {
                                        return loadTask.IsCompleted;
                                    });
                                }

                                Model3DHelper.AdjustInstantiatedGltfImport(newGameObject);
                                
                                break;
                            }
                        }
                    }

                    InitializeGameObject(newGameObject, gameObjectData);
                    newGameObject = null;
                }

                // Step 2.5: Add Data Components
                yield return null;
                AddDataComponents(results);
            }

            // Parents are restored in a separate pass over every object ObjectManager holds, after
            // all objects and components exist, rather than while each entity is being created.
            foreach (ObjectIdentifierData objectData in ObjectManager.Instance.Objects)
            {
                objectData.ReconstructParent();
            }

            if (m_UseShallowAssets)
            {
                // Destroying the hidden parent removes the template objects held under it; the
                // instances created above are not its children and stay. Unity carries out Destroy
                // at the end of the frame, so the yields let that happen before the process ends.
                GameObject.Destroy(m_LoadAssetArchiveProcess.HiddenParent);
                yield return null;
                yield return null;
                yield return null;
            }

            yield return null;
        }

        /// <summary>
        /// A missing visual gets an empty object here; the object is named by the entity
        /// identifier, registered on the entity through SetInstantiatedGameObject, and left
        /// inactive until AddDataComponents. The fallback matters because AddDataComponents calls
        /// SetActive on InstantiatedGameObject without a null check.
        /// </summary>
        private void InitializeGameObject(GameObject newGameObject, ExportEntity exportEntity)
        {
            // Create fallback
            if (newGameObject == null)
            {
                newGameObject = new GameObject();
            }

            newGameObject.name = exportEntity.GetEntityIdentifier();

            exportEntity.SetInstantiatedGameObject(newGameObject);
            newGameObject.SetActive(false);
        }

        /// <summary>
        /// For each entity in list order, activates its object, then adds one real component per
        /// deserialized data component, copies the data into it with CopyFrom and calls
        /// AfterDeserialization. RuntimeScriptingManager creates DataComponentBase_ProxyBinding
        /// components from the bound script type and unwraps them to DataComponentBase; all others
        /// are added by their own type. A null result skips that component, and an exception is
        /// logged with the component type while the remaining components still run.
        /// </summary>
        private void AddDataComponents(List<ExportEntity> exportEntities)
        {
            foreach (var exportEntity in exportEntities)
            {
                // The object is active before components are added, so Unity runs Awake and
                // OnEnable of each added component inside AddComponent, before CopyFrom has filled
                // in its data.
                exportEntity.InstantiatedGameObject.SetActive(true);

                foreach (DataComponentBase dataComponent in exportEntity.GetDataComponents())
                {
                    Type dataComponentType = dataComponent.GetType();
                    try
                    {
                        // Exact type match, so only DataComponentBase_ProxyBinding itself takes
                        // the scripting path.
                        if (dataComponentType == typeof(DataComponentBase_ProxyBinding))
                        {
                            DataComponentBase_ProxyBinding proxyBinding = (DataComponentBase_ProxyBinding)dataComponent;
                            
                            // Here we create the runtime type using the script type
                            DataComponentBase runtimeScript = m_ReferenceProvider.RuntimeScriptingManager.UnwrapRuntimeInstance(m_ReferenceProvider.RuntimeScriptingManager.AddRuntimeComponent(exportEntity.InstantiatedGameObject, proxyBinding.Instance.Type), typeof(DataComponentBase)) as DataComponentBase;
                            if (runtimeScript == null)
                            {
                                continue;
                            }

                            // The deserialized proxy's values are copied into the new script
                            // instance before AfterDeserialization runs on it.
                            runtimeScript.CopyFrom(dataComponent);
                            
                            runtimeScript.AfterDeserialization();
                        }
                        else
                        {
                            // A null result from AddComponent skips this component without copying
                            // any data.
                            DataComponentBase runtimeComponent = exportEntity.InstantiatedGameObject.AddComponent(dataComponentType) as DataComponentBase;
                            if (runtimeComponent == null)
                            {
                                continue;
                            }

                            runtimeComponent.CopyFrom(dataComponent);
                            
                            runtimeComponent.AfterDeserialization();
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(string.Format("componentType={0}, Error: {1}", dataComponentType, e));
                        // Continue on failure...
                    }
                }
            }
        }
    }
}
