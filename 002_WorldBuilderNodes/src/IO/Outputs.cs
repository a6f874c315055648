/*
 * Typed outputs that carry a value of their VarType beside the link data of OutputBase.
 * NodeBase.CreateOutput picks the class from the output's type. NodeFactory.LoadOutputValue then
 * fills the value from the node file's map for that type, keyed by the output's guid. An output
 * with no entry there keeps the property's default: false, 0, zero vectors, a null string or
 * Guid.Empty. ExportOutput is not made by CreateOutput and matches no case in LoadOutputValue.
 */
using System;
using UnityEngine;

namespace WorldBuilder.Nodes.IO
{
    /// <summary>
    /// An output that stores no value of its own, so nothing of it goes into the file's value maps.
    /// </summary>
    public class ExportOutput : OutputBase
    {
        /// <summary>
        /// Unlike the typed outputs, the caller chooses the VarType here.
        /// </summary>
        public ExportOutput(Guid outputGuid, Guid ownerGuid, NodeFactory.VarType type, Guid inputReference)
            : base(outputGuid, ownerGuid, type, inputReference)
        {
        }
    }

    public class BoolOutput : OutputBase
    {
        public BoolOutput(Guid outputGuid, Guid ownerGuid, Guid inputReference)
            : base(outputGuid, ownerGuid, NodeFactory.VarType.Bool, inputReference)
        {
        }

        /// <summary>
        /// Stays false unless the file's BoolList holds this output's guid.
        /// </summary>
        public bool BoolValue { get; set; }
    }

    public class IntOutput : OutputBase
    {
        public IntOutput(Guid outputGuid, Guid ownerGuid, Guid inputReference)
            : base(outputGuid, ownerGuid, NodeFactory.VarType.Int, inputReference)
        {
        }

        public int IntValue { get; set; }
    }

    public class FloatOutput : OutputBase
    {
        public FloatOutput(Guid outputGuid, Guid ownerGuid, Guid inputReference)
            : base(outputGuid, ownerGuid, NodeFactory.VarType.Float, inputReference)
        {
        }

        public float FloatValue { get; set; }
    }

    public class Vector2Output : OutputBase
    {
        public Vector2Output(Guid outputGuid, Guid ownerGuid, Guid inputReference)
            : base(outputGuid, ownerGuid, NodeFactory.VarType.Vector2, inputReference)
        {
        }

        public Vector2 Vector2Value { get; set; }
    }

    public class Vector3Output : OutputBase
    {
        public Vector3Output(Guid outputGuid, Guid ownerGuid, Guid inputReference)
            : base(outputGuid, ownerGuid, NodeFactory.VarType.Vector3, inputReference)
        {
        }

        public Vector3 Vector3Value { get; set; }
    }

    public class Vector4Output : OutputBase
    {
        public Vector4Output(Guid outputGuid, Guid ownerGuid, Guid inputReference)
            : base(outputGuid, ownerGuid, NodeFactory.VarType.Vector4, inputReference)
        {
        }

        public Vector4 Vector4Value { get; set; }
    }

    public class ColorOutput : OutputBase
    {
        public ColorOutput(Guid outputGuid, Guid ownerGuid, Guid inputReference)
            : base(outputGuid, ownerGuid, NodeFactory.VarType.Color, inputReference)
        {
        }

        /// <summary>
        /// Set from a Vector4Short entry that the file stores under this output's guid.
        /// </summary>
        public Color GetColorValue { get; set; }
    }

    public class StringOutput : OutputBase
    {
        public StringOutput(Guid outputGuid, Guid ownerGuid, Guid inputReference)
            : base(outputGuid, ownerGuid, NodeFactory.VarType.String, inputReference)
        {
        }

        /// <summary>
        /// Null until the file's StringList has an entry under this output's guid; that map also
        /// holds the nodes' extra data strings.
        /// </summary>
        public string StringValue { get; set; }
    }

    /// <summary>
    /// The value is the guid of the referenced scene object, not the object itself.
    /// </summary>
    public class GameObjectOutput : OutputBase
    {
        public GameObjectOutput(Guid outputGuid, Guid ownerGuid, Guid inputReference)
            : base(outputGuid, ownerGuid, NodeFactory.VarType.GameObject, inputReference)
        {
        }

        /// <summary>
        /// Guid.Empty when the file stores no reference for this output.
        /// </summary>
        public Guid GameObjectValue { get; set; }
    }
}
