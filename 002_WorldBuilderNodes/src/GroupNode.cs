using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Worldbuilder.Nodes.FileIO;

namespace WorldBuilder.Nodes
{
    /// <summary>
    /// Its IO are the group connectors of the file; the patch set, read from the entry's extra data,
    /// tells which IO inside the group each connector stands for.
    /// </summary>
    public class GroupNode : NodeBase
    {
        public class PatchSet
        {
            public List<Patch> InwardsPatches = new List<Patch>();
            public List<Patch> OutwardsPatches = new List<Patch>();
        }

        /// <summary>
        /// InternalConnector is the IO inside the group, ExternalConnector the IO outside it, and
        /// GroupConnector the group node's own IO between them.
        /// </summary>
        public class Patch
        {
            public Guid InternalConnector;
            public Guid ExternalConnector;
            public Guid GroupConnector;
        }

        private static readonly Guid s_ClassGuid = new Guid("8d3e5f1a-2c4b-4a6d-9e7f-1b5c3a9d2e03");

        private PatchSet m_GroupPatchSet = new PatchSet();

        public GroupNode(NodeTree nodeTree, Guid nodeInstanceGuid)
            : base(nodeTree, nodeInstanceGuid)
        {
        }

        public GroupNode(NodeTree nodeTree, Guid nodeInstanceGuid, NodeFileEntry nodeFileEntry,
                         List<NodeFactory.VarType> inputTypes, List<NodeFactory.VarType> outputTypes, VarMode varMode)
            : base(nodeTree, nodeInstanceGuid, nodeFileEntry, inputTypes, outputTypes, varMode)
        {
        }

        public override Guid NodeClassGuid => s_ClassGuid;

        public override string NodeClassName => "Group";

        /// <summary>
        /// Never null, and neither are its lists.
        /// </summary>
        public PatchSet GroupPatchSet => m_GroupPatchSet;

        /// <summary>
        /// Malformed JSON throws.
        /// </summary>
        public override void SetExtraData(string extraData)
        {
            PatchSet patchSet = JsonConvert.DeserializeObject<PatchSet>(extraData) ?? new PatchSet();
            patchSet.InwardsPatches ??= new List<Patch>();
            patchSet.OutwardsPatches ??= new List<Patch>();
            m_GroupPatchSet = patchSet;
        }

        protected override void MakeIO(NodeFileEntry nodeFileEntry)
        {
        }
    }
}
