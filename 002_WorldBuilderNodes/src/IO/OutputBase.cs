using System;

namespace WorldBuilder.Nodes.IO
{
    /// <summary>
    /// InputReference is the guid of the input this output is linked to, or Guid.Empty. A plain
    /// OutputBase carries no value (used for Run outputs).
    /// </summary>
    public class OutputBase
    {
        public OutputBase(Guid outputGuid, Guid ownerGuid, NodeFactory.VarType type, Guid inputReference)
        {
            OutputGuid = outputGuid;
            OwnerGuid = ownerGuid;
            Type = type;
            InputReference = inputReference;
        }

        public Guid OutputGuid { get; }

        public Guid OwnerGuid { get; }

        public NodeFactory.VarType Type { get; }

        public Guid InputReference { get; set; }
    }
}
