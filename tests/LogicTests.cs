/*
 * Tests that load .wbl logic files into a NodeTree, either through LoadLogicFileProcess or through
 * LogicRunner.LoadLogicFileLocal. They check node creation, typed output values, group patch
 * wiring, removal of nodes that fail validation, recovery from an unreadable file, and the
 * generated direct-call bindings. The nested test node classes are matched to file entries by the
 * fixed class guids they expose. The Entry, In and Out helpers build file entries, Write
 * serializes a NodeFile to a uniquely named temp file, and LoadLocal loads that file onto a fresh
 * LogicRunner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using dotnow.Runtime;
using Newtonsoft.Json;
using Scripts.Processes;
using Scripts.Serialization;
using UnityEngine;
using Worldbuilder.Nodes.FileIO;
using WorldBuilder.Nodes;
using WorldBuilder.Nodes.Generated;
using WorldBuilder.Nodes.IO;
using Xunit;
using static WorldBuilder.Nodes.NodeFactory;

namespace WorldBuilder.Tests
{
    public class LogicTests : TestHost
    {
        /// <summary>
        /// Found by the factory as a built-in class, since the test assembly is in the default load
        /// context; its IO comes from the file entry.
        /// </summary>
        public abstract class TestNode : NodeBase
        {
            protected TestNode(NodeTree tree, Guid guid, NodeFileEntry entry, List<VarType> inputTypes, List<VarType> outputTypes, VarMode varMode)
                : base(tree, guid, entry, inputTypes, outputTypes, varMode)
            {
            }

            /// <summary>
            /// The class name reported for each test node is its runtime type name.
            /// </summary>
            public override string NodeClassName => GetType().Name;

            protected override void MakeIO(NodeFileEntry entry)
            {
            }
        }

        public class RecordingNode : TestNode
        {
            /// <summary>
            /// File entries refer to this node type by this fixed class guid.
            /// </summary>
            public static readonly Guid Class = new Guid("a1c0ffee-0000-4000-8000-000000000001");

            public RecordingNode(NodeTree tree, Guid guid, NodeFileEntry entry, List<VarType> inputTypes, List<VarType> outputTypes, VarMode varMode)
                : base(tree, guid, entry, inputTypes, outputTypes, varMode)
            {
            }

            public int RunCount { get; private set; }

            public override Guid NodeClassGuid => Class;

            public override void Run()
            {
                // RunCount is how the tests observe how many times the graph reached this node;
                // base.Run is still called so the node otherwise behaves normally.
                RunCount++;
                base.Run();
            }
        }

        public class ValueNode : TestNode
        {
            public static readonly Guid Class = new Guid("a1c0ffee-0000-4000-8000-000000000002");

            public ValueNode(NodeTree tree, Guid guid, NodeFileEntry entry, List<VarType> inputTypes, List<VarType> outputTypes, VarMode varMode)
                : base(tree, guid, entry, inputTypes, outputTypes, varMode)
            {
            }

            public override Guid NodeClassGuid => Class;
        }

        public class InvalidNode : TestNode
        {
            public static readonly Guid Class = new Guid("a1c0ffee-0000-4000-8000-000000000003");

            public InvalidNode(NodeTree tree, Guid guid, NodeFileEntry entry, List<VarType> inputTypes, List<VarType> outputTypes, VarMode varMode)
                : base(tree, guid, entry, inputTypes, outputTypes, varMode)
            {
            }

            public override Guid NodeClassGuid => Class;

            /// <summary>
            /// Returning false makes the loader drop this node once the tree is built.
            /// </summary>
            public override bool Validate() => false;
        }

        /// <summary>
        /// The class guids are read from throwaway instances built with a null tree and an empty
        /// guid.
        /// </summary>
        private static readonly Guid StartClass = new StartNode(null, Guid.Empty).NodeClassGuid;
        private static readonly Guid UpdateClass = new UpdateNode(null, Guid.Empty).NodeClassGuid;
        private static readonly Guid GroupClass = new GroupNode(null, Guid.Empty).NodeClassGuid;
        /// <summary>
        /// This is shared as the input list for entries that have no inputs.
        /// </summary>
        private static readonly InputFileEntry[] None = Array.Empty<InputFileEntry>();

        /// <summary>
        /// Id returns a new guid on every read, so a declaration such as Guid a = Id, b = Id gives
        /// each variable a different value.
        /// </summary>
        private static Guid Id => Guid.NewGuid();

        [Fact]
        public void LoadLogicFileProcess_BuildsPatchesAndRunsTheGraph()
        {
            Guid start = Id, startOut = Id, group = Id, groupIn = Id, inner = Id, innerIn = Id, update = Id, updateOut = Id;
            Guid counter = Id, counterIn = Id, values = Id, intOut = Id, stringOut = Id, colorOut = Id, unknown = Id, patches = Id;
            // A single inward patch routes the start node's output, which connects to the group's
            // input, through to innerIn inside the group.
            NodeFile file = GroupFile(start, startOut, group, groupIn, inner, innerIn, patches,
                new GroupNode.Patch { InternalConnector = innerIn, ExternalConnector = startOut, GroupConnector = groupIn });
            file.Comments.Add(new Comment { Name = "first" });
            file.Comments.Add(new Comment { Name = "second" });
            // The update node's output is linked to the counter's input, so the counter runs
            // whenever the update node fires.
            file.NodeFileEntries.Add(Entry(UpdateClass, update, None, Out(updateOut, counterIn)));
            file.NodeFileEntries.Add(Entry(RecordingNode.Class, counter, new[] { In(counterIn, updateOut) }));
            file.NodeFileEntries.Add(Entry(ValueNode.Class, values, None,
                Out(intOut, type: VarType.Int), Out(stringOut, type: VarType.String), Out(colorOut, type: VarType.Color)));
            // A random class guid matches no node class, so this entry is skipped and its guid
            // appears in the logged errors.
            file.NodeFileEntries.Add(Entry(Id, unknown, None, Out(Id)));
            // Typed values are stored in per-type dictionaries keyed by output guid; StringList
            // already exists because GroupFile created it to hold the patch set.
            file.IntList = new Dictionary<Guid, int> { [intOut] = 42 };
            file.StringList[stringOut] = "hello";
            file.Vector4List = new Dictionary<Guid, NodeFile.Vector4Short> { [colorOut] = new NodeFile.Vector4Short(0.1f, 0.2f, 0.3f, 0.4f) };
            // The test expects the loaded tree to use this existing provider as its
            // ReferenceProvider.
            var provider = new GameObject("Provider").AddComponent<DeserializationReferenceProvider>();

            Run(new LoadLogicFileProcess(Write(file)));

            // The runner is looked up in the scene rather than returned by the process.
            var runner = UnityEngine.Object.FindAnyObjectByType<LogicRunner>();
            NodeTree tree = runner.LocationNodeTree;
            Assert.Same(provider, tree.ReferenceProvider);
            Assert.Equal(new[] { "first", "second" }, tree.Comments.Select(c => c.Name));
            List<NodeFileEntry> known = file.NodeFileEntries.Where(e => e.Identity != unknown).ToList();
            // Every entry with a known class becomes a node keyed by its identity; the unknown
            // entry does not.
            Assert.Equal(known.Select(e => e.Identity).OrderBy(g => g), tree.NodeList.Keys.OrderBy(g => g));
            foreach (NodeFileEntry entry in known)
            {
                NodeBase node = tree.NodeList[entry.Identity];
                Assert.Equal(entry.ClassGuid, node.NodeClassGuid);
                // Inputs and outputs keep the order and types given in the entry.
                Assert.Equal(entry.Inputs.Select(i => (i.Identity, i.Type)), node.Inputs.Select(i => (i.InputGuid, i.Type)));
                Assert.Equal(entry.Outputs.Select(o => (o.Identity, o.Type)), node.Outputs.Select(o => (o.OutputGuid, o.Type)));
            }

            Assert.Contains(Errors, e => e.Contains(unknown.ToString()));
            List<OutputBase> valueOutputs = tree.NodeList[values].Outputs;
            Assert.Equal(42, ((IntOutput)valueOutputs[0]).IntValue);
            Assert.Equal("hello", ((StringOutput)valueOutputs[1]).StringValue);
            // The four Vector4 components become the red, green, blue and alpha of the colour
            // output.
            Assert.Equal(new Color(0.1f, 0.2f, 0.3f, 0.4f), ((ColorOutput)valueOutputs[2]).GetColorValue);

            // The start node's Run link was patched past the group connector to the input inside the group.
            Assert.Equal(startOut, tree.FindInput(innerIn).OutputReference);
            // The patch is applied in both directions: the output references the inner input, and
            // the inner input references the output.
            Assert.Equal(innerIn, tree.FindOutput(startOut).InputReference);
            Assert.True(runner.IsRunning);
            var innerNode = (RecordingNode)tree.NodeList[inner];
            // The inner node ran once during loading, reached from the start node through the
            // patched link.
            Assert.Equal(1, innerNode.RunCount);

            var counterNode = (RecordingNode)tree.NodeList[counter];
            // The current count is captured first because the counter may already have run before
            // the explicit frames.
            int before = counterNode.RunCount;
            EngineHost.RunFrame();
            EngineHost.RunFrame();
            // Each frame runs the counter once through the update node.
            Assert.Equal(before + 2, counterNode.RunCount);
            runner.SetRunTree(false);
            EngineHost.RunFrame();
            Assert.Equal(before + 2, counterNode.RunCount);
            // Stopping the tree stops frame-driven runs, and the start path is not repeated on
            // later frames.
            Assert.Equal(1, innerNode.RunCount);
        }

        [Fact]
        public void NodeThatFailsValidate_IsDestroyedAfterTheTreeIsBuilt()
        {
            Guid start = Id, invalid = Id;
            var file = new NodeFile { NodeFileEntries = { Entry(StartClass, start, None, Out(Id)), Entry(InvalidNode.Class, invalid, None) } };

            LogicRunner runner = LoadLocal(file);

            Assert.Equal(new[] { start }, runner.LocationNodeTree.NodeList.Keys);
            // The removal is reported as a warning that names the invalid node's guid.
            Assert.Contains(Logs, l => l.Type == LogType.Warning && l.Text.Contains(invalid.ToString()));
        }

        [Fact]
        public void UnreadableFile_GivesAnEmptyTreeAndKeepsIsRunning()
        {
            // A valid file is loaded first so that emptying the tree is observable.
            LogicRunner runner = LoadLocal(new NodeFile { NodeFileEntries = { Entry(StartClass, Id, None, Out(Id)) } });
            runner.SetRunTree(true);

            runner.LoadLogicFileLocal(Path.Combine(TempFolder, "missing.wbl"), null, out string content);

            // For an unreadable file the content comes back as an empty JSON object, the tree is
            // cleared, and the running flag stays as it was set before.
            Assert.Equal("{}", content);
            Assert.Empty(runner.LocationNodeTree.NodeList);
            Assert.True(runner.IsRunning);
        }

        [Fact]
        public void PatchesWithNoOutsideConnectionAreSkippedAndTheRestOfTheSetIsLinked()
        {
            Guid startOut = Id, groupIn = Id, innerIn = Id, patches = Id, afterIn = Id;
            // No inward patches are passed here; the patch set stored under patches is replaced
            // below.
            NodeFile file = GroupFile(Id, startOut, Id, groupIn, Id, innerIn, patches);
            // Entry index 2 is the inner node that GroupFile adds, and this is its single output.
            Guid innerOut = file.NodeFileEntries[2].Outputs[0].Identity;
            file.NodeFileEntries.Add(Entry(RecordingNode.Class, Id, new[] { In(afterIn) }));
            file.StringList[patches] = JsonConvert.SerializeObject(new GroupNode.PatchSet
            {
                InwardsPatches = { new GroupNode.Patch { InternalConnector = innerIn, GroupConnector = Id }, new GroupNode.Patch { InternalConnector = innerIn, ExternalConnector = startOut, GroupConnector = groupIn } },
                OutwardsPatches = { new GroupNode.Patch { InternalConnector = innerOut, GroupConnector = Id }, new GroupNode.Patch { InternalConnector = innerOut, ExternalConnector = afterIn, GroupConnector = Id } },
            });

            NodeTree tree = LoadLocal(file).LocationNodeTree;

            Assert.Equal(innerIn, tree.FindOutput(startOut).InputReference);
            Assert.Equal(innerOut, tree.FindInput(afterIn).OutputReference);
        }

        [Fact]
        public void DirectCallBindings_PassTheArgumentsAndPutTheResultInTheReceiverSlot()
        {
            Guid node = Id, input = Id;
            NodeTree tree = LoadLocal(new NodeFile { NodeFileEntries = { Entry(RecordingNode.Class, node, new[] { In(input) }, Out(Id)) } }).LocationNodeTree;
            NodeBase target = tree.NodeList[node];
            // Builds a stack whose slot 0 holds the target node as the receiver, followed by the
            // arguments in order, each stored as refValue. It then invokes the named private
            // static binding with offset 0 and returns the stack so the result slot can be read.
            StackData[] Call(string binding, params object[] arguments)
            {
                StackData[] stack = arguments.Prepend(target).Select(a => new StackData { refValue = a }).ToArray();
                typeof(NodeBase_DirectCallBindings).GetMethod(binding, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { stack, 0 });
                return stack;
            }

            // The binding writes FindInput's result into slot 0, replacing the receiver.
            Assert.Same(target.Inputs[0], Call("WorldBuilder_Nodes_NodeBase_FindInput_Guid", input)[0].refValue);

            Call("WorldBuilder_Nodes_NodeBase_SetIsCustomNode_Bool", true);
            // With a null type list and true, these calls leave the node with no inputs or
            // outputs, even though it was loaded with one of each.
            Call("WorldBuilder_Nodes_NodeBase_AddInputs_ListOfEnumInt32_Bool_NodeFileEntry_ListOfString", null, true, null, null);
            Call("WorldBuilder_Nodes_NodeBase_AddOutputs_ListOfEnumInt32_Bool_NodeFileEntry_ListOfString", null, true, null, null);
            Assert.True(target.IsCustomNode);
            Assert.Empty(target.Inputs);
            Assert.Empty(target.Outputs);
        }

        /// <summary>
        /// A start node linked to a group's Run input, and a recording node inside the group; the
        /// patch set is the group entry's extra data.
        /// </summary>
        private static NodeFile GroupFile(Guid start, Guid startOut, Guid group, Guid groupIn, Guid inner, Guid innerIn, Guid patchesId, params GroupNode.Patch[] inwardsPatches)
        {
            // The patch set is stored as JSON in the file's string list, and the group entry
            // points to it through ExtraDataStringId.
            var patchSet = new GroupNode.PatchSet { InwardsPatches = inwardsPatches.ToList() };
            NodeFileEntry groupEntry = Entry(GroupClass, group, new[] { In(groupIn, startOut) });
            groupEntry.ExtraDataStringId = patchesId;
            NodeFileEntry innerEntry = Entry(RecordingNode.Class, inner, new[] { In(innerIn) }, Out(Id));
            // GroupGuid is what places the inner node inside the group.
            innerEntry.GroupGuid = group;
            return new NodeFile
            {
                NodeFileEntries = { Entry(StartClass, start, None, Out(startOut, groupIn)), groupEntry, innerEntry },
                StringList = new Dictionary<Guid, string> { [patchesId] = JsonConvert.SerializeObject(patchSet) },
            };
        }

        private static NodeFileEntry Entry(Guid classGuid, Guid identity, InputFileEntry[] inputs, params OutputFileEntry[] outputs) =>
            new NodeFileEntry { ClassGuid = classGuid, Identity = identity, Inputs = inputs.ToList(), Outputs = outputs.ToList() };

        /// <summary>
        /// A default link is the empty guid, which means the input is unconnected; the type
        /// defaults to Run.
        /// </summary>
        private static InputFileEntry In(Guid identity, Guid link = default, VarType type = VarType.Run) =>
            new InputFileEntry { Identity = identity, ConnectionGuid = link, Type = type };

        private static OutputFileEntry Out(Guid identity, Guid link = default, VarType type = VarType.Run) =>
            new OutputFileEntry { Identity = identity, ConnectionGuid = link, Type = type };

        private string Write(NodeFile file)
        {
            // A fresh name for every file lets a single test write several files without
            // overwriting them.
            string path = Path.Combine(TempFolder, Guid.NewGuid().ToString("N") + ".wbl");
            File.WriteAllText(path, JsonConvert.SerializeObject(file));
            return path;
        }

        private LogicRunner LoadLocal(NodeFile file)
        {
            var runner = new GameObject("LogicRunner").AddComponent<LogicRunner>();
            // The returned content is not needed here, so it is discarded.
            runner.LoadLogicFileLocal(Write(file), null, out _);
            return runner;
        }
    }
}
