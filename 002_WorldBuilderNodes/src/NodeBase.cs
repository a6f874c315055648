/*
 * Base of every logic node: it owns the node's inputs and outputs, its guid and the tree it
 * belongs to. The six-argument constructor either lets a subclass build its IO in MakeIO or builds
 * the IO from type lists, taking guids and links from a NodeFileEntry by position. Outputs are
 * created as the typed class for their VarType so that NodeFactory can load their stored values
 * afterwards. Run follows the first Run output's link through the tree to the node that owns the
 * linked input and calls its Run, so the flow passes from node to node.
 */
using System;
using System.Collections.Generic;
using Worldbuilder.Nodes.FileIO;
using WorldBuilder.Nodes.IO;

namespace WorldBuilder.Nodes
{
    /// <summary>
    /// A node of a logic graph: its IO, its place in a tree and the Run flow to the next node.
    /// </summary>
    public abstract class NodeBase : INodeBase
    {
        public enum VarMode
        {
            Fixed,
            Variable,
        }

        private readonly NodeTree m_NodeTree;
        private readonly Guid m_NodeGuid;
        private readonly List<InputBase> m_Inputs = new List<InputBase>();
        private readonly List<OutputBase> m_Outputs = new List<OutputBase>();
        private VarMode m_VarMode;
        private bool m_IsCustomNode;
        private string m_OriginAsset;

        protected NodeBase(NodeTree nodeTree, Guid nodeInstanceGuid)
        {
            m_NodeTree = nodeTree;
            m_NodeGuid = nodeInstanceGuid;
        }

        /// <summary>
        /// With no type lists the node builds its own IO in MakeIO; otherwise its IO has the given
        /// types, with the guids of the entry.
        /// </summary>
        protected NodeBase(NodeTree nodeTree, Guid nodeInstanceGuid, NodeFileEntry nodeFileEntry,
                           List<NodeFactory.VarType> inputTypes, List<NodeFactory.VarType> outputTypes, VarMode varMode)
            : this(nodeTree, nodeInstanceGuid)
        {
            // The mode is set before any IO is built, so a subclass's MakeIO can read it through
            // Mode.
            m_VarMode = varMode;

            // The subclass builds its own IO only when both lists are null. If just one is null,
            // that side stays empty, because AddInputs and AddOutputs return on null types. For
            // example, inputTypes null and outputTypes [Run] gives no inputs and one plain Run
            // output.
            if (inputTypes == null && outputTypes == null)
            {
                MakeIO(nodeFileEntry);
            }
            else
            {
                // Nothing is replaced here, since the node has no IO yet; the names are passed as
                // null.
                AddInputs(inputTypes, false, nodeFileEntry, null);
                AddOutputs(outputTypes, false, nodeFileEntry, null);
            }
        }

        public Guid NodeGuid => m_NodeGuid;

        public NodeTree NodeTree => m_NodeTree;

        public List<InputBase> Inputs => m_Inputs;

        public List<OutputBase> Outputs => m_Outputs;

        public VarMode Mode => m_VarMode;

        /// <summary>
        /// Calls Validate on every read; nothing is cached.
        /// </summary>
        public bool IsValid => Validate();

        public bool IsCustomNode => m_IsCustomNode;

        public string OriginAsset => m_OriginAsset;

        public abstract Guid NodeClassGuid { get; }

        public abstract string NodeClassName { get; }

        protected abstract void MakeIO(NodeFileEntry nodeFileEntry);

        public virtual bool Validate()
        {
            return true;
        }

        public virtual void DestroyNode()
        {
            // Removes only this node's entry in the tree's NodeList; with no tree it does nothing.
            m_NodeTree?.NodeList.Remove(m_NodeGuid);
        }

        public virtual void SetExtraData(string extraData)
        {
        }

        /// <summary>
        /// An input takes its guid and link from the entry's input at the same place in the node's
        /// list, or a new guid when the entry has none there. Names are not kept.
        /// </summary>
        public void AddInputs(List<NodeFactory.VarType> types, bool replaceExisting, NodeFileEntry nodeFileEntry, List<string> names)
        {
            // Clearing happens before the null check, so replaceExisting with null types leaves
            // the node with no inputs.
            if (replaceExisting)
            {
                m_Inputs.Clear();
            }

            if (types == null)
            {
                return;
            }

            foreach (NodeFactory.VarType type in types)
            {
                // The position in the node's list picks the file entry, so inputs added after
                // existing ones match later entries. For example, with two inputs already present,
                // the next type takes the entry's Inputs[2].
                int index = m_Inputs.Count;
                InputFileEntry fileEntry = nodeFileEntry?.Inputs != null && index < nodeFileEntry.Inputs.Count
                    ? nodeFileEntry.Inputs[index]
                    : null;

                // Without a matching entry, the input gets a fresh guid and NodeTree.INVALID_GUID
                // as its link.
                m_Inputs.Add(new InputBase(fileEntry?.Identity ?? Guid.NewGuid(), m_NodeGuid, type,
                    fileEntry?.ConnectionGuid ?? NodeTree.INVALID_GUID));
            }
        }

        /// <summary>
        /// Like AddInputs; each output is the typed class of its type, a plain OutputBase for Run.
        /// </summary>
        public void AddOutputs(List<NodeFactory.VarType> types, bool replaceExisting, NodeFileEntry nodeFileEntry, List<string> names)
        {
            if (replaceExisting)
            {
                m_Outputs.Clear();
            }

            if (types == null)
            {
                return;
            }

            foreach (NodeFactory.VarType type in types)
            {
                int index = m_Outputs.Count;
                // The same positional match as for inputs, counted over the outputs list.
                OutputFileEntry fileEntry = nodeFileEntry?.Outputs != null && index < nodeFileEntry.Outputs.Count
                    ? nodeFileEntry.Outputs[index]
                    : null;

                m_Outputs.Add(CreateOutput(type, fileEntry?.Identity ?? Guid.NewGuid(),
                    fileEntry?.ConnectionGuid ?? NodeTree.INVALID_GUID));
            }
        }

        /// <summary>
        /// Writes into the caller's dictionaries by guid, so an entry already there under the same
        /// guid is replaced.
        /// </summary>
        public void CompileIO(Dictionary<Guid, InputBase> inputs, Dictionary<Guid, OutputBase> outputs)
        {
            foreach (InputBase input in m_Inputs)
            {
                inputs[input.InputGuid] = input;
            }

            foreach (OutputBase output in m_Outputs)
            {
                outputs[output.OutputGuid] = output;
            }
        }

        public InputBase FindInput(Guid inputGuid)
        {
            // Null when the node has no tree; otherwise the tree's FindInput decides.
            return m_NodeTree?.FindInput(inputGuid);
        }

        /// <summary>
        /// The input linked to this node's first Run output, or null.
        /// </summary>
        public InputBase FindNextRunInput()
        {
            // Only the first Run output counts; Run does not follow any later Run outputs.
            OutputBase runOutput = m_Outputs.Find(output => output.Type == NodeFactory.VarType.Run);
            return runOutput == null ? null : FindInput(runOutput.InputReference);
        }

        public virtual void Run()
        {
            InputBase nextInput = FindNextRunInput();
            if (nextInput == null)
            {
                return;
            }

            // The tree is not null here, because without one FindInput returned null and the
            // method already returned. The node that owns the linked input runs next, so each node
            // in the chain calls the next node's Run inside its own.
            m_NodeTree.FindNode(nextInput.OwnerGuid)?.Run();
        }

        public void SetIsCustomNode(bool isCustomNode)
        {
            m_IsCustomNode = isCustomNode;
        }

        public void SetOriginAsset(string originAsset)
        {
            m_OriginAsset = originAsset;
        }

        /// <summary>
        /// Run, and any type without a case, gets a plain OutputBase that holds no value.
        /// </summary>
        private OutputBase CreateOutput(NodeFactory.VarType type, Guid outputGuid, Guid inputReference)
        {
            switch (type)
            {
                case NodeFactory.VarType.Bool:
                    return new BoolOutput(outputGuid, m_NodeGuid, inputReference);
                case NodeFactory.VarType.Int:
                    return new IntOutput(outputGuid, m_NodeGuid, inputReference);
                case NodeFactory.VarType.Float:
                    return new FloatOutput(outputGuid, m_NodeGuid, inputReference);
                case NodeFactory.VarType.Vector2:
                    return new Vector2Output(outputGuid, m_NodeGuid, inputReference);
                case NodeFactory.VarType.Vector3:
                    return new Vector3Output(outputGuid, m_NodeGuid, inputReference);
                case NodeFactory.VarType.Vector4:
                    return new Vector4Output(outputGuid, m_NodeGuid, inputReference);
                case NodeFactory.VarType.Color:
                    return new ColorOutput(outputGuid, m_NodeGuid, inputReference);
                case NodeFactory.VarType.String:
                    return new StringOutput(outputGuid, m_NodeGuid, inputReference);
                case NodeFactory.VarType.GameObject:
                    return new GameObjectOutput(outputGuid, m_NodeGuid, inputReference);
                default:
                    return new OutputBase(outputGuid, m_NodeGuid, type, inputReference);
            }
        }
    }
}
