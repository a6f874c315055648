/*
 * Serializable records for one node in a saved logic file: its identity, class and group guids,
 * title, mode, and lists of input and output connectors. Each connector record pairs its own guid
 * with the guid of the connector it links to and its value type.
 */
using System;
using System.Collections.Generic;
using WorldBuilder.Nodes;
using WorldBuilder.Nodes.IO;

namespace Worldbuilder.Nodes.FileIO
{
    [Serializable]
    public class NodeFileEntry
    {
        public Guid Identity;
        public Guid ClassGuid;
        public Guid GroupGuid;
        public Guid ExtraDataStringId;
        public string Title;
        public NodeBase.VarMode VarMode;
        public List<InputFileEntry> Inputs = new List<InputFileEntry>();
        public List<OutputFileEntry> Outputs = new List<OutputFileEntry>();
    }
    
    [Serializable]
    public class InputFileEntry
    {
        public Guid Identity;
        public Guid ConnectionGuid;
        public NodeFactory.VarType Type;
    }
    [Serializable]
    public class OutputFileEntry
    {
        public Guid Identity;
        public Guid ConnectionGuid;
        public NodeFactory.VarType Type;
    }
}
