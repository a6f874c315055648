/*
 * Keeps one logic graph: its nodes by instance Guid, its comments, and two lookup tables of inputs
 * and outputs by Guid. CompileIO empties those tables and passes them to each node's own
 * CompileIO. As a result, FindInput and FindOutput only see nodes that were in NodeList at the
 * last compile, while FindNode reads the node dictionary directly. All three lookups give null for
 * an unknown Guid instead of throwing.
 */
using System;
using System.Collections.Generic;
using WorldBuilder.Nodes.IO;
using WorldBuilder.Plugins;

namespace WorldBuilder.Nodes
{
    /// <summary>
    /// The nodes and comments of one logic graph. Input and output lookups see the IO of the last
    /// CompileIO.
    /// </summary>
    public class NodeTree
    {
        public static readonly Guid INVALID_GUID = Guid.Empty;

        private readonly IReferenceProvider m_ReferenceProvider;
        private readonly NodeFactory m_NodeFactory;
        private readonly List<Comment> m_Comments = new List<Comment>();
        private readonly Dictionary<Guid, NodeBase> m_NodeList = new Dictionary<Guid, NodeBase>();
        private readonly Dictionary<Guid, InputBase> m_Inputs = new Dictionary<Guid, InputBase>();
        private readonly Dictionary<Guid, OutputBase> m_Outputs = new Dictionary<Guid, OutputBase>();

        public NodeTree(IReferenceProvider referenceProvider, NodeFactory nodeFactory)
        {
            m_ReferenceProvider = referenceProvider;
            m_NodeFactory = nodeFactory;
        }

        public IReferenceProvider ReferenceProvider => m_ReferenceProvider;

        public NodeFactory NodeFactory => m_NodeFactory;

        public List<Comment> Comments => m_Comments;

        public Dictionary<Guid, NodeBase> NodeList => m_NodeList;

        public Guid CurrentGroupGuid { get; set; }

        public ILogicRunner LogicRunner { get; set; }

        public void CompileIO()
        {
            // Clearing first drops the IO of nodes removed since the last compile; without it,
            // FindInput and FindOutput could still return their old entries.
            m_Inputs.Clear();
            m_Outputs.Clear();

            foreach (NodeBase node in m_NodeList.Values)
            {
                node.CompileIO(m_Inputs, m_Outputs);
            }
        }

        public InputBase FindInput(Guid inputGuid)
        {
            return m_Inputs.TryGetValue(inputGuid, out InputBase input) ? input : null;
        }

        public OutputBase FindOutput(Guid outputGuid)
        {
            return m_Outputs.TryGetValue(outputGuid, out OutputBase output) ? output : null;
        }

        public NodeBase FindNode(Guid nodeGuid)
        {
            return m_NodeList.TryGetValue(nodeGuid, out NodeBase node) ? node : null;
        }
    }
}
