/*
 * Keeps two maps from node class guid to type, both built by Refresh. One holds the node classes
 * found in the default load context's assemblies, the other the node types among the script
 * runtime's types. CreateNode looks an entry's class guid up in the built-in map first, then in
 * the script map. It builds the node with the entry's IO types, loads the stored output values and
 * extra data from the file, and registers the node in the tree under its identity. Until Refresh
 * runs, both maps are empty and CreateNode returns null for every entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using RuntimeScripting;
using Worldbuilder.Nodes.FileIO;
using WorldBuilder.Nodes.Generated;
using WorldBuilder.Nodes.IO;
using WorldBuilder.Plugins;

namespace WorldBuilder.Nodes
{
    /// <summary>
    /// Makes the nodes of a file's entries by class guid. Built-in node classes are those of the
    /// assemblies in the default load context; script node types run through NodeBase_ProxyBinding.
    /// </summary>
    public class NodeFactory
    {
        public enum VarType
        {
            Run,
            Bool,
            Int,
            Float,
            Vector2,
            Vector3,
            Vector4,
            Color,
            String,
            GameObject,
        }

        private readonly Dictionary<Guid, Type> m_BuiltInNodeClasses = new Dictionary<Guid, Type>();
        private readonly Dictionary<Guid, Type> m_ScriptNodeTypes = new Dictionary<Guid, Type>();

        /// <summary>
        /// A class's guid is read from an uninitialised instance, so NodeClassGuid must not depend
        /// on constructor state.
        /// </summary>
        public void Refresh(IReferenceProvider referenceProvider)
        {
            // Both maps are cleared first, so types that are no longer found are dropped.
            m_BuiltInNodeClasses.Clear();
            m_ScriptNodeTypes.Clear();

            foreach (Assembly assembly in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies and those in other load contexts are skipped; node types from
                // them can reach the factory only through the runtime's ScriptTypes.
                if (assembly.IsDynamic || AssemblyLoadContext.GetLoadContext(assembly) != AssemblyLoadContext.Default)
                {
                    continue;
                }

                foreach (Type type in GetTypes(assembly))
                {
                    // The proxy binding is the wrapper for script nodes, so it is not registered
                    // under its own class guid.
                    if (IsNodeClass(type) && type != typeof(NodeBase_ProxyBinding))
                    {
                        // If two classes share a class guid, the one found later replaces the
                        // earlier one.
                        m_BuiltInNodeClasses[GetClassGuid(type)] = type;
                    }
                }
            }

            // With no provider or no scripting runtime, only built-in classes are registered.
            IReadOnlyList<Type> scriptTypes = referenceProvider?.RuntimeScriptingManager?.ScriptTypes;
            if (scriptTypes == null)
            {
                return;
            }

            foreach (Type type in scriptTypes)
            {
                if (IsNodeClass(type))
                {
                    m_ScriptNodeTypes[GetClassGuid(type)] = type;
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown class guid. The node gets the stored values of its outputs
        /// and its extra data string from the file, and is added to the tree.
        /// </summary>
        public NodeBase CreateNode(NodeTree tree, IReferenceProvider referenceProvider, NodeFile nodeFile, NodeFileEntry entry)
        {
            // An entry with no input or output list yields null here, and if both are null the
            // node builds its own IO in MakeIO.
            List<VarType> inputTypes = entry.Inputs?.Select(input => input.Type).ToList();
            List<VarType> outputTypes = entry.Outputs?.Select(output => output.Type).ToList();
            NodeBase node;

            // Built-ins are tried first, so a script type that shares a built-in's class guid is
            // never used.
            if (m_BuiltInNodeClasses.TryGetValue(entry.ClassGuid, out Type nodeClass))
            {
                // The class needs a public constructor that matches these six arguments, or
                // Activator.CreateInstance throws.
                node = (NodeBase)Activator.CreateInstance(nodeClass, tree, entry.Identity, entry, inputTypes, outputTypes, entry.VarMode);
            }
            else if (m_ScriptNodeTypes.TryGetValue(entry.ClassGuid, out Type scriptType)
                     && referenceProvider?.RuntimeScriptingManager != null)
            {
                RuntimeScriptingManager scriptingManager = referenceProvider.RuntimeScriptingManager;
                var proxy = new NodeBase_ProxyBinding(tree, entry.Identity, entry, inputTypes, outputTypes, entry.VarMode);
                // The proxy wraps a new script instance made by the runtime in the runtime's
                // domain; it is then flagged as custom and given the asset its script type came
                // from.
                proxy.InitializeProxy(scriptingManager.Domain, scriptingManager.CreateInstance(scriptType));
                proxy.SetIsCustomNode(true);
                proxy.SetOriginAsset(scriptingManager.GetOriginAsset(scriptType));
                node = proxy;
            }
            else
            {
                return null;
            }

            // Values are loaded after construction and matched by each output's guid, which the
            // entry supplied wherever it had one.
            foreach (OutputBase output in node.Outputs)
            {
                LoadOutputValue(nodeFile, output);
            }

            // The extra data lives in StringList under ExtraDataStringId, the same map that holds
            // string output values.
            if (nodeFile.StringList != null && nodeFile.StringList.TryGetValue(entry.ExtraDataStringId, out string extraData))
            {
                node.SetExtraData(extraData);
            }

            // Assigning by identity replaces any node already in the tree under that guid.
            tree.NodeList[entry.Identity] = node;
            return node;
        }

        private static bool IsNodeClass(Type type)
        {
            // Abstract classes and open generic types are excluded because they cannot be
            // instantiated.
            return typeof(NodeBase).IsAssignableFrom(type) && !type.IsAbstract && !type.ContainsGenericParameters;
        }

        private static Guid GetClassGuid(Type type)
        {
            // No constructor runs, so instance fields are still at their defaults; GroupNode works
            // because its NodeClassGuid returns a static field.
            return ((NodeBase)RuntimeHelpers.GetUninitializedObject(type)).NodeClassGuid;
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // When some types fail to load, the ones that did load are still scanned.
                return e.Types.Where(type => type != null);
            }
        }

        private static void LoadOutputValue(NodeFile nodeFile, OutputBase output)
        {
            Guid guid = output.OutputGuid;

            // An output keeps its current value when its file map lacks its guid or when it
            // matches no case, as a plain Run OutputBase or an ExportOutput does.
            switch (output)
            {
                case BoolOutput boolOutput when nodeFile.BoolList != null && nodeFile.BoolList.TryGetValue(guid, out bool boolValue):
                    boolOutput.BoolValue = boolValue;
                    break;
                case IntOutput intOutput when nodeFile.IntList != null && nodeFile.IntList.TryGetValue(guid, out int intValue):
                    intOutput.IntValue = intValue;
                    break;
                case FloatOutput floatOutput when nodeFile.FloatList != null && nodeFile.FloatList.TryGetValue(guid, out float floatValue):
                    floatOutput.FloatValue = floatValue;
                    break;
                case Vector2Output vector2Output when nodeFile.Vector2List != null && nodeFile.Vector2List.TryGetValue(guid, out NodeFile.Vector2Short vector2Value):
                    vector2Output.Vector2Value = vector2Value;
                    break;
                case Vector3Output vector3Output when nodeFile.Vector3List != null && nodeFile.Vector3List.TryGetValue(guid, out NodeFile.Vector3Short vector3Value):
                    vector3Output.Vector3Value = vector3Value;
                    break;
                case Vector4Output vector4Output when nodeFile.Vector4List != null && nodeFile.Vector4List.TryGetValue(guid, out NodeFile.Vector4Short vector4Value):
                    vector4Output.Vector4Value = vector4Value;
                    break;
                // Colors share Vector4List with Vector4 values.
                case ColorOutput colorOutput when nodeFile.Vector4List != null && nodeFile.Vector4List.TryGetValue(guid, out NodeFile.Vector4Short colorValue):
                    colorOutput.GetColorValue = colorValue;
                    break;
                case StringOutput stringOutput when nodeFile.StringList != null && nodeFile.StringList.TryGetValue(guid, out string stringValue):
                    stringOutput.StringValue = stringValue;
                    break;
                case GameObjectOutput gameObjectOutput when nodeFile.GameObjectReferenceList != null && nodeFile.GameObjectReferenceList.TryGetValue(guid, out Guid gameObjectValue):
                    gameObjectOutput.GameObjectValue = gameObjectValue;
                    break;
            }
        }
    }
}
