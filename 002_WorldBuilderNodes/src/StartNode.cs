/*
 * Defines the Start node type, identified by a fixed class Guid and the name "Start". Its MakeIO
 * adds a single Run output and no inputs. Both constructors only pass their arguments on to
 * NodeBase.
 */
using System;
using System.Collections.Generic;
using Worldbuilder.Nodes.FileIO;

namespace WorldBuilder.Nodes
{
    /// <summary>
    /// Has one Run output; the LogicRunner runs the node it is linked to whenever running is
    /// turned on.
    /// </summary>
    public class StartNode : NodeBase
    {
        /// <summary>
        /// Saved node entries carry this value as their ClassGuid, as the example program's Start
        /// entry does. Changing it would leave those entries with a ClassGuid that no longer equals
        /// this one.
        /// </summary>
        private static readonly Guid s_ClassGuid = new Guid("0e5a1d3c-7b2f-4c61-9a8e-3f1d5b7c2a01");

        public StartNode(NodeTree nodeTree, Guid nodeInstanceGuid)
            : base(nodeTree, nodeInstanceGuid)
        {
        }

        public StartNode(NodeTree nodeTree, Guid nodeInstanceGuid, NodeFileEntry nodeFileEntry,
                         List<NodeFactory.VarType> inputTypes, List<NodeFactory.VarType> outputTypes, VarMode varMode)
            : base(nodeTree, nodeInstanceGuid, nodeFileEntry, inputTypes, outputTypes, varMode)
        {
        }

        public override Guid NodeClassGuid => s_ClassGuid;

        public override string NodeClassName => "Start";

        protected override void MakeIO(NodeFileEntry nodeFileEntry)
        {
            AddOutputs(new List<NodeFactory.VarType> { NodeFactory.VarType.Run }, false, nodeFileEntry, null);
        }
    }
}
