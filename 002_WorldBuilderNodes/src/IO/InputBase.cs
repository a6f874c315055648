using System;

namespace WorldBuilder.Nodes.IO
{
    /// <summary>
    /// OutputReference is the guid of the output this input is linked to, or Guid.Empty.
    /// </summary>
    public class InputBase
    {
        public InputBase(Guid inputGuid, Guid ownerGuid, NodeFactory.VarType type, Guid outputReference)
        {
            InputGuid = inputGuid;
            OwnerGuid = ownerGuid;
            Type = type;
            OutputReference = outputReference;
        }

        public Guid InputGuid { get; }

        public Guid OwnerGuid { get; }

        public NodeFactory.VarType Type { get; }

        public Guid OutputReference { get; set; }
    }
}
