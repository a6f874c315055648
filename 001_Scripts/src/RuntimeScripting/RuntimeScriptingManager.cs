using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dotnow;
using dotnow.Interop;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using UnityEngine;
using WorldBuilder.Core.Components.Generated;

namespace RuntimeScripting
{
    /// <summary>
    /// Compiles the C# sources of a location's CustomCode assets and loads them into the script
    /// runtime. Script types that derive from DataComponentBase or NodeBase run through the
    /// generated proxies, which forward to the script instance.
    /// </summary>
    public class RuntimeScriptingManager
    {
        private static MetadataReference[] s_References;

        private dotnow.AppDomain m_Domain = new dotnow.AppDomain();
        private readonly List<Type> m_ScriptTypes = new List<Type>();
        private readonly Dictionary<Type, string> m_OriginAssets = new Dictionary<Type, string>();
        private readonly HashSet<string> m_LoadedAssets = new HashSet<string>();
        private readonly Dictionary<CLRInstance, ICLRProxy> m_Proxies = new Dictionary<CLRInstance, ICLRProxy>();

        public dotnow.AppDomain Domain => m_Domain;

        public IReadOnlyList<Type> ScriptTypes => m_ScriptTypes;

        /// <summary>
        /// Forgets every loaded script type and asset; a new runtime takes the place of the old.
        /// </summary>
        public void ResetRuntimeScripting()
        {
            m_Domain = new dotnow.AppDomain();
            m_ScriptTypes.Clear();
            m_OriginAssets.Clear();
            m_LoadedAssets.Clear();
            m_Proxies.Clear();
        }

        /// <summary>
        /// Compiles the .cs files of one asset into one script assembly. An asset already loaded is
        /// not compiled again; sources that don't compile are reported with Debug.LogError.
        /// </summary>
        public bool LoadScripts(string assetGuid, Dictionary<string, MemoryStream> sourceFiles)
        {
            if (!m_LoadedAssets.Add(assetGuid))
            {
                return true;
            }

            var syntaxTrees = sourceFiles.Select(file => CSharpSyntaxTree.ParseText(new StreamReader(file.Value).ReadToEnd(), path: file.Key)).ToList();
            var compilation = CSharpCompilation.Create("Scripts_" + assetGuid, syntaxTrees, GetReferences(), new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
            using var image = new MemoryStream();
            var result = compilation.Emit(image);
            if (!result.Success)
            {
                var errors = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error);
                Debug.LogError($"Scripts of asset {assetGuid} don't compile:\n{string.Join("\n", errors)}");
                return false;
            }

            foreach (Type type in m_Domain.LoadAssembly(image.ToArray()))
            {
                m_ScriptTypes.Add(type);
                m_OriginAssets[type] = assetGuid;
            }

            return true;
        }

        /// <summary>
        /// Finds a loaded script type by its full or short name; null when none has it.
        /// </summary>
        public Type FindScriptType(string name)
        {
            return m_ScriptTypes.FirstOrDefault(t => t.FullName == name) ?? m_ScriptTypes.FirstOrDefault(t => t.Name == name);
        }

        public string GetOriginAsset(Type scriptType)
        {
            return m_OriginAssets.TryGetValue(scriptType.UnderlyingSystemType, out string assetGuid) ? assetGuid : null;
        }

        public CLRInstance CreateInstance(Type scriptType)
        {
            return m_Domain.CreateInstance(scriptType);
        }

        /// <summary>
        /// Adds to the object the data component proxy bound to a new instance of the script type,
        /// and returns that instance.
        /// </summary>
        public object AddRuntimeComponent(GameObject gameObject, Type scriptType)
        {
            CLRInstance instance = CreateInstance(scriptType);
            var proxy = gameObject.AddComponent<DataComponentBase_ProxyBinding>();
            proxy.InitializeProxy(m_Domain, instance);
            instance.BindProxy(proxy);
            // Awake ran inside AddComponent, before the proxy had its instance.
            if (gameObject.activeInHierarchy)
            {
                proxy.Awake();
            }
            m_Proxies[instance] = proxy;
            return instance;
        }

        /// <summary>
        /// The proxy of a script instance when it is of the given base type, or the object itself
        /// when that already is; else null.
        /// </summary>
        public object UnwrapRuntimeInstance(object runtimeInstance, Type baseType)
        {
            if (runtimeInstance is CLRInstance instance && m_Proxies.TryGetValue(instance, out ICLRProxy proxy))
            {
                runtimeInstance = proxy;
            }

            return baseType.IsInstanceOfType(runtimeInstance) ? runtimeInstance : null;
        }

        private static MetadataReference[] GetReferences()
        {
            return s_References ??= ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator)
                .Where(File.Exists)
                .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
                .ToArray();
        }
    }
}
