/*
 * Defines the Update node type, identified by a fixed class Guid and the name "Update". Its MakeIO
 * adds a single Run output and no inputs. Both constructors only pass their arguments on to
 * NodeBase.
 */
using System;
using System.Collections.Generic;
using Worldbuilder.Nodes.FileIO;

namespace WorldBuilder.Nodes
{
    /// <summary>
    /// Has one Run output; the LogicRunner runs the node it is linked to each frame while running.
    /// </summary>
    public class UpdateNode : NodeBase
    {
        /// <summary>
        /// The IO is built exactly as StartNode builds it, so this Guid and the class name are all
        /// that tell the two types apart.
        /// </summary>
        private static readonly Guid s_ClassGuid = new Guid("4b9c6e2d-1a3f-4e7b-8c5d-6a2f9e1b3c02");

        public UpdateNode(NodeTree nodeTree, Guid nodeInstanceGuid)
            : base(nodeTree, nodeInstanceGuid)
        {
        }

        public UpdateNode(NodeTree nodeTree, Guid nodeInstanceGuid, NodeFileEntry nodeFileEntry,
                          List<NodeFactory.VarType> inputTypes, List<NodeFactory.VarType> outputTypes, VarMode varMode)
            : base(nodeTree, nodeInstanceGuid, nodeFileEntry, inputTypes, outputTypes, varMode)
        {
        }

        public override Guid NodeClassGuid => s_ClassGuid;

        public override string NodeClassName => "Update";

        protected override void MakeIO(NodeFileEntry nodeFileEntry)
        {
            AddOutputs(new List<NodeFactory.VarType> { NodeFactory.VarType.Run }, false, nodeFileEntry, null);
        }
    }
}
