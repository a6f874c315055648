/*
 * Holds the JSON-serializable form of a logic graph and turns it back into live nodes.
 * LoadFromJsonString deserializes a whole file with Newtonsoft.Json. BuildTree then copies the
 * comments into a NodeTree and asks the tree's NodeFactory to create one node per NodeFileEntry,
 * passing this file along with the entry. Output values are not kept in the entries but in
 * per-type dictionaries keyed by output guid, which SaveOutputs and SaveOutputValue fill alongside
 * the entry lists. The nested vector classes are plain float holders with implicit conversions to
 * and from Unity's vector and color types.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using WorldBuilder.Nodes;
using WorldBuilder.Nodes.IO;
using WorldBuilder.Plugins;

namespace Worldbuilder.Nodes.FileIO
{
    [Serializable]
    public class NodeFile
    {
        public List<Comment> Comments = new List<Comment>();
        public List<NodeFileEntry> NodeFileEntries = new List<NodeFileEntry>();
        public Dictionary<Guid, Vector2Short> NodePosition = new Dictionary<Guid, Vector2Short>();
        
        // Used to store value data of outputs
        public Dictionary<Guid, string> StringList;
        /// <summary>
        /// Unlike the collections above, these dictionaries have no initializer: they stay null
        /// until SaveOutputValue first adds a value of their type or the JSON supplies them, so
        /// readers must allow for null.
        /// </summary>
        public Dictionary<Guid, int> IntList;
        public Dictionary<Guid, float> FloatList;
        public Dictionary<Guid, Vector2Short> Vector2List;
        public Dictionary<Guid, Vector3Short> Vector3List;
        public Dictionary<Guid, Vector4Short> Vector4List;
        public Dictionary<Guid, bool> BoolList;
        public Dictionary<Guid, Guid> GameObjectReferenceList;

        /// <summary>
        /// Nothing is caught here, so malformed JSON surfaces as a Newtonsoft exception in the
        /// caller.
        /// </summary>
        public static NodeFile LoadFromJsonString(string jsonString)
        {
            return JsonConvert.DeserializeObject<NodeFile>(jsonString);
        }
        
        /// <summary>
        /// Comments are appended to any the tree already holds. Entries are processed in list
        /// order: a null result is logged and skipped, while a node the factory built but flagged
        /// invalid is logged and kept for removal.
        /// </summary>
        public void BuildTree (NodeTree nodeTree, IReferenceProvider referenceProvider)
        {
            nodeTree.Comments.AddRange(Comments);

            List<NodeBase> invalidNodes = new List<NodeBase>();
            
            foreach (NodeFileEntry nodeFileEntry in NodeFileEntries)
            {
                var node = nodeTree.NodeFactory.CreateNode(nodeTree, referenceProvider, this, nodeFileEntry);
                
                if(node == null)
                {
                    Debug.LogError($"Couldn't create node with guid = {nodeFileEntry.Identity} during building of tree");
                    continue;
                }
                
                if(!node.IsValid)
                {
                    Debug.LogWarning(
                        $"Found invalid node while building Tree, guid = {nodeFileEntry.Identity} ");
                    
                    invalidNodes.Add(node);
                    
                    continue;
                }
            }
            
            // Invalid nodes are destroyed only after every entry has been processed, so they still
            // exist while later entries are being created.
            foreach (var invalidNode in invalidNodes)
            {
                invalidNode.DestroyNode();
            }
        }
        
        /// <summary>
        /// Writes one OutputFileEntry per output, holding its guid, the guid of the input it is
        /// linked to and its type. The value goes separately into the file-level dictionaries, and
        /// it is written before the entry is appended.
        /// </summary>
        private void SaveOutputs(NodeBase node, NodeFileEntry nodeFileEntry)
        {
            foreach (OutputBase output in node.Outputs)
            {
                OutputFileEntry outputFileEntry = new OutputFileEntry
                {
                    Identity = output.OutputGuid,
                    ConnectionGuid = output.InputReference,
                    Type = output.Type,
                };

                SaveOutputValue(output);
                
                nodeFileEntry.Outputs.Add(outputFileEntry);
            }
        }

        /// <summary>
        /// ExportOutput values are never recorded. For other outputs, Type picks both the
        /// dictionary and the cast, and the dictionary is created on first use. Dictionary.Add
        /// throws if the same output guid is saved twice, and a type not listed here stores
        /// nothing.
        /// </summary>
        private void SaveOutputValue(OutputBase output)
        {
            if (output is ExportOutput)
            {
                return;
            }
            
            switch (output.Type)
            {
                case NodeFactory.VarType.Bool:
                    BoolList ??= new Dictionary<Guid, bool>();
                    BoolList.Add(output.OutputGuid,((BoolOutput)output).BoolValue);
                    break;
                case NodeFactory.VarType.Int:
                    IntList ??= new Dictionary<Guid, int>();
                    IntList.Add(output.OutputGuid, ((IntOutput)output).IntValue);
                    break;
                case NodeFactory.VarType.Float:
                    FloatList ??= new Dictionary<Guid, float>();
                    FloatList.Add(output.OutputGuid, ((FloatOutput)output).FloatValue);
                    break;
                case NodeFactory.VarType.Vector2:
                    Vector2List ??= new Dictionary<Guid, Vector2Short>();
                    Vector2List.Add(output.OutputGuid, ((Vector2Output)output).Vector2Value);
                    break;
                case NodeFactory.VarType.Vector3:
                    Vector3List ??= new Dictionary<Guid, Vector3Short>();
                    Vector3List.Add(output.OutputGuid, ((Vector3Output)output).Vector3Value);
                    break;
                case NodeFactory.VarType.Vector4:
                    Vector4List ??= new Dictionary<Guid, Vector4Short>();
                    Vector4List.Add(output.OutputGuid, ((Vector4Output)output).Vector4Value);
                    break;
                // Color outputs share Vector4List with Vector4 outputs, so only the output entry's
                // Type tells them apart.
                case NodeFactory.VarType.Color:
                    Vector4List ??= new Dictionary<Guid, Vector4Short>();
                    Vector4List.Add(output.OutputGuid, ((ColorOutput) output).GetColorValue);
                    break;
                case NodeFactory.VarType.String:
                    StringList ??= new Dictionary<Guid, string>();
                    StringList.Add(output.OutputGuid, ((StringOutput)output).StringValue);
                    break;
                case NodeFactory.VarType.GameObject:
                    GameObjectReferenceList ??= new Dictionary<Guid, Guid>();
                    GameObjectReferenceList.Add(output.OutputGuid, ((GameObjectOutput)output).GameObjectValue);
                    break;
            }
        }
        
        /// <summary>
        /// Mirrors SaveOutputs for inputs. Each entry records the input guid, the guid of the
        /// output feeding it and its type, and no value is written for inputs.
        /// </summary>
        private static void SaveInputs(NodeBase node, NodeFileEntry nodeFileEntry)
        {
            foreach (InputBase input in node.Inputs)
            {
                InputFileEntry inputFileEntry = new InputFileEntry
                {
                    Identity = input.InputGuid,
                    ConnectionGuid = input.OutputReference,
                    Type = input.Type,
                };
                nodeFileEntry.Inputs.Add(inputFileEntry);
            }
        }

        #region v2datastructure
        /// <summary>
        /// This is a reference type, so converting a null instance to Vector2 throws
        /// NullReferenceException.
        /// </summary>
        [Serializable]
        public class Vector2Short
        {
            public float x;
            public float y;

            public Vector2Short(float x, float y)
            {
                this.x = x;
                this.y = y;
            }
            public static implicit operator Vector2(Vector2Short shortV2)
            {
                return new Vector2(shortV2.x, shortV2.y);
            }

            public static implicit operator Vector2Short(Vector2 v2)
            {
                return new Vector2Short(v2.x, v2.y);
            }
        }
        #endregion
        #region v3Datastructure
        [Serializable]
        public class Vector3Short
        {
            public float x;
            public float y;
            public float z;

            public Vector3Short(float x, float y, float z)
            {
                this.x = x;
                this.y = y;
                this.z = z;
            }
            public static implicit operator Vector3(Vector3Short shortV3)
            {
                return new Vector3(shortV3.x, shortV3.y, shortV3.z);
            }
 
            public static implicit operator Vector3Short(Vector3 v3)
            {
                return new Vector3Short(v3.x, v3.y, v3.z);
            }
 
        }
        #endregion
        #region v4Datastructure
        /// <summary>
        /// Besides Vector4, this also converts to and from Color, mapping r, g, b, a onto x, y, z,
        /// w.
        /// </summary>
        [Serializable]
        public class Vector4Short
        {
            public float x;
            public float y;
            public float z;
            public float w;
            
            public Vector4Short(float x, float y, float z, float w)
            {
                this.x = x;
                this.y = y;
                this.z = z;
                this.w = w;
            }
            
            
            public static implicit operator Vector4(Vector4Short shortV4)
            {
                return new Vector4(shortV4.x, shortV4.y, shortV4.z, shortV4.w);
            }
 
            public static implicit operator Vector4Short(Vector4 v4)
            {
                return new Vector4Short(v4.x, v4.y, v4.z, v4.w);
            }

            public static implicit operator Color(Vector4Short shortV4)
            {
                return new Color(shortV4.x, shortV4.y, shortV4.z, shortV4.w);
            }

            public static implicit operator Vector4Short(Color c)
            {
                return new Vector4Short(c.r, c.g, c.b, c.a);
            }
        }
        #endregion
    }

}
