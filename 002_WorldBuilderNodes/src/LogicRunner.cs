/*
 * Loads a location's logic file into a NodeTree and drives it at runtime. LoadLogicFileLocal
 * stores the reference provider, refreshes the NodeFactory created in Awake, reads and builds the
 * tree, compiles its IO, and then rewires connections that cross GroupNode boundaries. SetRunTree
 * sets the shared m_RunTree flag and raises OnIsRunningChanged, to which Awake subscribes
 * StartRun. Switching on therefore runs every StartNode once, and afterwards Update runs every
 * UpdateNode each frame while the flag stays true. Both the world and the location tree are
 * driven, and a null tree is skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Linq;
using Worldbuilder.Nodes.FileIO;
using WorldBuilder.Nodes.IO;
using WorldBuilder.Plugins;

namespace WorldBuilder.Nodes
{
    public class LogicRunner : MonoBehaviour, ILogicRunner
    {
        #region Fields
        private const string TEMP_FILE_NAME = "currentLocationLogicTempFile.wbl";
        
        [SerializeField]
        private GameObject m_ReferenceProviderGO;

        private NodeTree m_WorldNodeTree;
        private Worldbuilder.Nodes.FileIO.NodeFile m_WorldNodeFile;
        
        private NodeTree m_LocationNodeTree;
        private Worldbuilder.Nodes.FileIO.NodeFile m_LocationNodeFile;
        
        /// <summary>
        /// Gates Update. It is changed through SetRunTree and restored by LoadNodeTree after a
        /// load.
        /// </summary>
        private bool m_RunTree = false;
        public event Action<bool> OnIsRunningChanged;

        private IReferenceProvider m_ReferenceProvider;
        
        private NodeFactory m_NodeFactory;

        private bool m_HasCurrentLocationLogicFileBeenLoaded;
        #endregion
        
        #region Properties

        public NodeTree WorldNodeTree => m_WorldNodeTree;

        public Worldbuilder.Nodes.FileIO.NodeFile WorldNodeFile => m_WorldNodeFile;
        public string WorldNodeFilePath => "";
        
        public NodeTree LocationNodeTree => m_LocationNodeTree;
        
        public Worldbuilder.Nodes.FileIO.NodeFile LocationNodeFile => m_LocationNodeFile;
        /// <summary>
        /// Dereferences m_ReferenceProvider, which is null until LoadLogicFileLocal has run, so
        /// reading this earlier throws NullReferenceException.
        /// </summary>
        public string LocationNodeFilePath => m_ReferenceProvider.LoadedLocation.LogicPath;

        public bool IsRunning => m_RunTree;

        #endregion
        
        #region MonoBehaviourMethods
        private void Awake()
        {
            m_NodeFactory = new NodeFactory();
            // This subscription makes SetRunTree(true) run the start nodes through StartRun;
            // OnDestroy removes the handler again.
            OnIsRunningChanged += StartRun;
        }
        
        private void OnDestroy()
        {
            OnIsRunningChanged -= StartRun;
        }

        /// <summary>
        /// In each frame the world tree runs before the location tree.
        /// </summary>
        private void Update()
        {
            if (!m_RunTree)
                return;
            
            RunNodeTree(m_WorldNodeTree);
            RunNodeTree(m_LocationNodeTree);
        }
        #endregion

        #region PublicMethods
        public void RefreshNodeFactory()
        {
            // Uses the provider stored by the last load; before any load, null is passed on.
            m_NodeFactory?.Refresh(m_ReferenceProvider);
        }

        /// <summary>
        /// Order matters: the provider must be stored before LoadNodeTree, because the new NodeTree
        /// is constructed with m_ReferenceProvider, and the factory is refreshed before any nodes
        /// are created. PatchGroups runs last, on the built and compiled tree. If the file cannot
        /// be read, the tree is a fresh empty one and fileContent is "{}".
        /// </summary>
        public void LoadLogicFileLocal(string path, IReferenceProvider referenceProvider, out string fileContent)
        {
            m_ReferenceProvider = referenceProvider;
            
            m_NodeFactory?.Refresh(referenceProvider);

            m_LocationNodeFile = LoadNodeTree(path, out m_LocationNodeTree, out fileContent);
            m_LocationNodeTree.CompileIO();
            m_LocationNodeTree.LogicRunner = this;
            PatchGroups();

            m_HasCurrentLocationLogicFileBeenLoaded = true;
        }

        public void SetRunTree(bool runTree) 
        {
            m_RunTree = runTree;
            // The event fires on every call, even when the value is unchanged, so calling
            // SetRunTree(true) twice runs the start nodes twice.
            OnIsRunningChanged?.Invoke(m_RunTree);
        }
        #endregion
        #region PrivateMethods
        
        /// <summary>
        /// Creates an empty tree with no current group, reads the whole file, deserializes it and
        /// builds it into the out tree. m_RunTree is captured at entry and written back on both
        /// return paths.
        /// </summary>
        private Worldbuilder.Nodes.FileIO.NodeFile LoadNodeTree(string path, out NodeTree nodeTree, out string fileContent)
        {
            bool tempHasCurrentLocationLogicFileBeenLoaded = m_RunTree;

            string jsonString = "{}";
            nodeTree = new NodeTree(m_ReferenceProvider, m_NodeFactory);
            nodeTree.CurrentGroupGuid = NodeTree.INVALID_GUID;
            // Any exception while opening or reading the file, such as a missing path, returns an
            // empty NodeFile and leaves nodeTree as the empty tree.
            try
            {
                StreamReader reader = File.OpenText(path);
                jsonString = reader.ReadToEnd();
                fileContent = jsonString;
                reader.Close();
            }
            catch (Exception)
            {
                m_RunTree = tempHasCurrentLocationLogicFileBeenLoaded;
                fileContent = "{}";
                return new Worldbuilder.Nodes.FileIO.NodeFile();
            }
            
            // Parsing and building run outside the try, so malformed JSON or a failure inside
            // BuildTree reaches the caller.
            var nodeFile = Worldbuilder.Nodes.FileIO.NodeFile.LoadFromJsonString(jsonString);
            
            nodeFile.BuildTree(nodeTree, m_ReferenceProvider);

            Debug.Log("successfully loaded NodeTree file from " + path);
            
            m_RunTree = tempHasCurrentLocationLogicFileBeenLoaded;

            return nodeFile;
        }
        
        private void StartRun(bool isRunning)
        {
            if (!isRunning)
                return;

            StartRunNodeTree(m_WorldNodeTree);
            StartRunNodeTree(m_LocationNodeTree);
        }

        /// <summary>
        /// Visits nodes in NodeList's enumeration order and runs only the UpdateNodes;
        /// StartRunNodeTree does the same for StartNodes.
        /// </summary>
        private void RunNodeTree(NodeTree nodeTree)
        {
            if (nodeTree == null)
                return;

            foreach (KeyValuePair<Guid, NodeBase> node in nodeTree.NodeList)
            {
                if (node.Value is UpdateNode updateNode)
                {
                    updateNode.Run();
                }
            }

        }
        
        private void StartRunNodeTree(NodeTree nodeTree)
        {
            if (nodeTree == null)
                return;

            foreach (KeyValuePair<Guid,NodeBase> node in nodeTree.NodeList)
            {
                if (node.Value is StartNode startNode)
                {
                    startNode.Run();
                }
            }
        }
        
        /// <summary>
        /// Collects every GroupNode first and then patches each one's set. The full list is passed
        /// so that a patch can resolve connectors belonging to another group.
        /// </summary>
        private void PatchGroups()
        {
            List<GroupNode> groupNodes = new List<GroupNode>();

            foreach(var node in m_LocationNodeTree.NodeList)
            {
                if(node.Value is GroupNode groupNode)
                    groupNodes.Add(groupNode);
            }
            
            foreach (var groupNode in groupNodes)
            {
                PatchGroupIOReferences(m_LocationNodeTree, groupNode.GroupPatchSet, groupNodes);
            }
        }
        
        //"Patching" means, that we take the connections made by the input of a GroupNode in the Logic File,
        //and connect it with the corresponding IO (which exists inside the GroupNode it self).
        private void PatchGroupIOReferences(NodeTree nodeTree, GroupNode.PatchSet patchSet, List<GroupNode> groupNodes)
        {

            //Patching Inwards
            foreach (GroupNode.Patch patch in patchSet.InwardsPatches)
            {
                // In an inwards patch, Internal is an input inside the group and External is the
                // output feeding the group from outside. When that output is not found in the
                // tree, it is looked up as another group's output connector through the outwards
                // patches.
                var nodeRunnerInput = nodeTree.FindInput(patch.InternalConnector);
                var nodeRunnerOutput = nodeTree.FindOutput(patch.ExternalConnector);

                if (nodeRunnerInput == null)
                    continue;

                //If external connector isn't inside, then find in all OutwardsPatches
                if (nodeRunnerOutput == null)
                    nodeRunnerOutput = FindInAllOutwardsPatches(nodeTree, groupNodes, patch.ExternalConnector);

                if (nodeRunnerOutput == null) 
                    continue;
                
                //now that we have the real connector, find it's internal copy and set it to the right output
                GroupNode outwardsGroupNode = nodeTree.FindNode(nodeRunnerOutput.OwnerGuid) as GroupNode;
                // If the output found belongs to a GroupNode, it is swapped for the internal
                // output behind that group connector. The loop does not stop early, so the last
                // matching patch wins. Example: group A's input is fed by group B's output G, and
                // B's outwards patch with GroupConnector G names internal output O, so A's
                // internal input is wired to O.
                if (outwardsGroupNode != null)
                {
                    foreach (var outwardsPatch in outwardsGroupNode.GroupPatchSet.OutwardsPatches)
                    {
                        if (outwardsPatch.GroupConnector == nodeRunnerOutput.OutputGuid)
                        {
                            nodeRunnerOutput = nodeTree.FindOutput(outwardsPatch.InternalConnector);
                        }
                    }
                }

                // The link is written on both sides: the input points at the output, and the
                // output points at the input.
                nodeRunnerInput.OutputReference = nodeRunnerOutput.OutputGuid;
                    nodeRunnerOutput.InputReference = nodeRunnerInput.InputGuid;
            }

            
            //Patching Outwards
            foreach (GroupNode.Patch patch in patchSet.OutwardsPatches)
            {
                // Outwards patches mirror the inwards case: Internal is an output inside the group
                // and External is the input it feeds outside. When that input is a group
                // connector, it is resolved through the other groups' inwards patches.
                var nodeRunnerOutput = nodeTree.FindOutput(patch.InternalConnector);
                var nodeRunnerInput = nodeTree.FindInput(patch.ExternalConnector);

                if (nodeRunnerOutput == null)
                    continue;

                //If external connector isn't inside, then find in all InwardsPatches
                if (nodeRunnerInput == null)
                    nodeRunnerInput = FindInAllInwardsPatches(nodeTree, groupNodes, patch.ExternalConnector);

                if (nodeRunnerInput == null)
                    continue;
                
                //now that we have the real connector, find it's internal copy and set it to the right input
                GroupNode inwardsGroupNode = nodeTree.FindNode(nodeRunnerInput.OwnerGuid) as GroupNode;
                if (inwardsGroupNode != null)
                {
                    foreach (var inwardsPatch in inwardsGroupNode.GroupPatchSet.InwardsPatches)
                    {
                        if (inwardsPatch.GroupConnector == nodeRunnerInput.InputGuid)
                        {
                            nodeRunnerInput = nodeTree.FindInput(inwardsPatch.InternalConnector);
                        }
                    }
                }
                
                nodeRunnerInput.OutputReference = nodeRunnerOutput.OutputGuid;
                nodeRunnerOutput.InputReference = nodeRunnerInput.InputGuid;
            }
        }
        
        /// <summary>
        /// Returns the internal input behind the first group connector equal to groupInputGuid,
        /// scanning groups and patches in list order. Returns null if nothing matches or if that
        /// internal input is not in the tree.
        /// </summary>
        private InputBase FindInAllInwardsPatches(NodeTree nodeTree, List<GroupNode> groupNodes, Guid groupInputGuid)
        {
            foreach (var groupNode in groupNodes)
            {
                foreach (GroupNode.Patch patch in groupNode.GroupPatchSet.InwardsPatches)
                {
                    if (groupInputGuid == patch.GroupConnector)
                    {
                        return nodeTree.FindInput(patch.InternalConnector);
                    }
                }
            }

            return null;
        }
        
        /// <summary>
        /// Mirrors FindInAllInwardsPatches over outwards patches and returns the internal output.
        /// </summary>
        private OutputBase FindInAllOutwardsPatches(NodeTree nodeTree, List<GroupNode> groupNodes, Guid groupOutputGuid)
        {
            foreach (var groupNode in groupNodes)
            {
                foreach (GroupNode.Patch patch in groupNode.GroupPatchSet.OutwardsPatches)
                {
                    if (groupOutputGuid == patch.GroupConnector)
                    {
                        return nodeTree.FindOutput(patch.InternalConnector);
                    }
                }
            }

            return null;
        }
        #endregion
    }
}
