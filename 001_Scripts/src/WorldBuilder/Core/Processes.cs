/*
 * Collects serialization helpers. ExportEntity pairs an identifier with its data components for
 * JSON and keeps the spawned GameObject out of the JSON, AssetList wraps asset metadata, and a
 * contract resolver limits JSON to members marked JsonProperty. CopyFrom copies fields between
 * data components by reflection. A DefaultComponent with no asset references and a helper that
 * lists the files in a folder are defined alongside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Scripts.Serialization;
using WorldBuilder.AssetManagment;
using WorldBuilder.Core.Components;
using WorldBuilder.Core.Components.Generated;

namespace WorldBuilder.Core
{
    
    public class ExportEntity
    {
        /// <summary>
        /// JsonProperty on these private fields makes Newtonsoft write and read them even though
        /// they are not public.
        /// </summary>
        [JsonProperty("EntityIdentifier")]
        private string m_EntityIdentifier;
        [JsonProperty("DataComponents")]
        private List<DataComponentBase> m_DataComponents;
        /// <summary>
        /// Runtime-only link to the scene object created for this entity; it is never serialized.
        /// </summary>
        [JsonIgnore]
        private UnityEngine.GameObject m_InstantiatedGameObject;
        
        [JsonIgnore]
        public UnityEngine.GameObject InstantiatedGameObject => m_InstantiatedGameObject;

        public ExportEntity(string entityIdentifier, List<DataComponentBase> mDataComponents)
        {
            m_EntityIdentifier = entityIdentifier;
            m_DataComponents = mDataComponents;
        }
        
        public string GetEntityIdentifier()
        {
            return m_EntityIdentifier;
        }
        
        /// <summary>
        /// Returns the stored list itself, so edits made by the caller change this entity.
        /// </summary>
        public List<DataComponentBase> GetDataComponents()
        {
            return m_DataComponents;
        }

        public void SetInstantiatedGameObject(UnityEngine.GameObject go)
        {
            m_InstantiatedGameObject = go;
        }

    }

    [Serializable]
    public class AssetList
    {
        public List<AssetMetaData> m_Assets;

        public AssetList()
        {
            
        }

        public AssetList(List<AssetMetaData> assets)
        {
            m_Assets = assets;
        }
    }

    /// <summary>
    /// Keeps only members that carry JsonPropertyAttribute, so public fields without it, such as
    /// AssetList.m_Assets, are left out wherever this resolver is used.
    /// </summary>
    public class JsonPropertyOnlyContractResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
    {
        protected override IList<Newtonsoft.Json.Serialization.JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            return base.CreateProperties(type, memberSerialization)
                .Where(p => p.AttributeProvider.GetAttributes(typeof(JsonPropertyAttribute), false).Any())
                .ToList();
        }
    }

    public static class DataComponentBaseExtensions
    {
        /// <summary>
        /// Copies every instance field, public and non-public, that reflection returns for the
        /// source's runtime type, and reference values end up shared. For a proxy binding it copies
        /// the fields of the wrapped Instance instead, and target must then also be a
        /// DataComponentBase_ProxyBinding or the cast throws. Otherwise target must be of the
        /// source's type or derived from it, or SetValue throws.
        /// </summary>
        public static void CopyFrom(this DataComponentBase target, DataComponentBase source)
        {
            // This is an exact type match, so a subclass of the proxy type takes the general path.
            if (source.GetType() == typeof(DataComponentBase_ProxyBinding))
            {
                var proxy = (DataComponentBase_ProxyBinding)source;
                var newProxy = (DataComponentBase_ProxyBinding)target;
                foreach (var fi in proxy.Instance.Type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                {
                    fi.SetValue(newProxy.Instance, fi.GetValue(proxy.Instance));
                }
            }
            else
            {
                foreach (var fi in source.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                {
                    fi.SetValue(target, fi.GetValue(source));
                }
            }
        }
    }

    namespace Components
    {
        public class DefaultComponent : DataComponentBase
        {
            /// <summary>
            /// Returns null rather than an empty list to mean no references, so callers must handle
            /// null.
            /// </summary>
            public override List<string> GetAssetReferences()
            {
                return null;
            }

            public override void AfterDeserialization()
            {
                
            }
        }
    }
    namespace Processes
    {
        public class FilePathUtility : UnityEngine.MonoBehaviour
        {
            /// <summary>
            /// Returns the matching file paths as a string array. On any error it logs and returns
            /// an empty sequence instead of throwing; this includes a missing folder, which is
            /// thrown here and caught below. Example: with includeSubdirectories false, only the
            /// top folder is searched.
            /// </summary>
            public static System.Collections.IEnumerable GetFilePaths(string folderPath, string searchPattern = "*.*", bool includeSubdirectories = true)
            {
                try
                {
                    if (!System.IO.Directory.Exists(folderPath))
                    {
                        throw new System.IO.DirectoryNotFoundException($"Directory not found: {folderPath}");
                    }

                    System.IO.SearchOption searchOption = includeSubdirectories 
                        ? System.IO.SearchOption.AllDirectories 
                        : System.IO.SearchOption.TopDirectoryOnly;

                    return System.IO.Directory.GetFiles(folderPath, searchPattern, searchOption);
                }
                catch (System.UnauthorizedAccessException ex)
                {
                    UnityEngine.Debug.LogError($"Access denied to directory: {ex.Message}");
                    return System.Linq.Enumerable.Empty<string>();
                }
                catch (System.IO.PathTooLongException ex)
                {
                    UnityEngine.Debug.LogError($"Path too long: {ex.Message}");
                    return System.Linq.Enumerable.Empty<string>();
                }
                catch (System.IO.DirectoryNotFoundException ex)
                {
                    UnityEngine.Debug.LogError($"Directory not found: {ex.Message}");
                    return System.Linq.Enumerable.Empty<string>();
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogError($"Unexpected error accessing directory: {ex.Message}");
                    return System.Linq.Enumerable.Empty<string>();
                }
            }
        }
    }
    
}
