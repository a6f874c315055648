/*
 * Lets scripts run by the dotnow interpreter work with NodeBase and INodeBase through two kinds of
 * binding. The direct-call bindings are static entry points that work on the interpreter's stack:
 * the NodeBase receiver sits at stack[offset], the arguments follow in the slots after it, and any
 * result is written back into stack[offset]. The proxy bindings are host-side objects that stand
 * in for interpreted instances. NodeBase_ProxyBinding overrides virtual members and forwards each
 * one to a same-named method on the interpreted type, which it looks up on first use and then
 * caches. InitializeProxy has to supply that instance before any forwarding member reads it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Worldbuilder.Nodes.FileIO;
using static WorldBuilder.Nodes.NodeFactory;
using WorldBuilder.Nodes.IO;
using dotnow;
using dotnow.Interop;
using dotnow.Runtime;


namespace WorldBuilder.Nodes.Generated
{
    /// <summary>
    /// Proxy for INodeBase that only carries the interpreted object and its domain; it forwards no
    /// members of its own.
    /// </summary>
    [Generated]
    [CLRProxyBinding(typeof(INodeBase))]
    public class INodeBase_ProxyBinding : INodeBase, ICLRProxy
    {
        /// <summary>
        /// Both fields stay null until InitializeProxy assigns them.
        /// </summary>
        private dotnow.AppDomain appDomain;
        private CLRInstance instance;

        public CLRInstance Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Binds this proxy to the interpreted object it represents; the parameterless constructor
        /// leaves the proxy unbound.
        /// </summary>
        public void InitializeProxy(dotnow.AppDomain domain, CLRInstance instance)
        {
            appDomain = domain;
            this.instance = instance;
        }

        public INodeBase_ProxyBinding()
        {
        }
    }

    /// <summary>
    /// Every method here casts stack[offset].refValue to NodeBase as the receiver and reads
    /// argument i from stack[offset + i].
    /// </summary>
    [Generated]
    public class NodeBase_DirectCallBindings
    {
        /// <summary>
        /// The bool is unboxed from the refValue of slot offset + 1, so that slot must hold a boxed
        /// bool.
        /// </summary>
        [Preserve]
        [CLRMethodDirectCallBinding(typeof(NodeBase), "SetIsCustomNode", false, new Type[] { }, new Type[] { typeof(bool) })]
        internal static void WorldBuilder_Nodes_NodeBase_SetIsCustomNode_Bool(StackData[] stack, int offset)
        {
            ((NodeBase)stack[offset].refValue).SetIsCustomNode((bool)stack[offset + 1].refValue);
        }

        [Preserve]
        [CLRMethodDirectCallBinding(typeof(NodeBase), "SetOriginAsset", false, new Type[] { }, new Type[] { typeof(string) })]
        internal static void WorldBuilder_Nodes_NodeBase_SetOriginAsset_String(StackData[] stack, int offset)
        {
            ((NodeBase)stack[offset].refValue).SetOriginAsset((string)stack[offset + 1].refValue);
        }

        /// <summary>
        /// Takes four arguments from slots offset + 1 to offset + 4, in the same order as the
        /// parameter types listed in the attribute.
        /// </summary>
        [Preserve]
        [CLRMethodDirectCallBinding(typeof(NodeBase), "AddInputs", false, new Type[] { }, new Type[] { typeof(List<VarType>), typeof(bool), typeof(NodeFileEntry), typeof(List<string>) })]
        internal static void WorldBuilder_Nodes_NodeBase_AddInputs_ListOfEnumInt32_Bool_NodeFileEntry_ListOfString(StackData[] stack, int offset)
        {
            ((NodeBase)stack[offset].refValue).AddInputs((List<VarType>)stack[offset + 1].refValue, (bool)stack[offset + 2].refValue, (NodeFileEntry)stack[offset + 3].refValue, (List<string>)stack[offset + 4].refValue);
        }

        [Preserve]
        [CLRMethodDirectCallBinding(typeof(NodeBase), "AddOutputs", false, new Type[] { }, new Type[] { typeof(List<VarType>), typeof(bool), typeof(NodeFileEntry), typeof(List<string>) })]
        internal static void WorldBuilder_Nodes_NodeBase_AddOutputs_ListOfEnumInt32_Bool_NodeFileEntry_ListOfString(StackData[] stack, int offset)
        {
            ((NodeBase)stack[offset].refValue).AddOutputs((List<VarType>)stack[offset + 1].refValue, (bool)stack[offset + 2].refValue, (NodeFileEntry)stack[offset + 3].refValue, (List<string>)stack[offset + 4].refValue);
        }

        /// <summary>
        /// Both dictionaries are passed through from the stack as they are, keyed by Guid.
        /// </summary>
        [Preserve]
        [CLRMethodDirectCallBinding(typeof(NodeBase), "CompileIO", false, new Type[] { }, new Type[] { typeof(Dictionary<Guid, InputBase>), typeof(Dictionary<Guid, OutputBase>) })]
        internal static void WorldBuilder_Nodes_NodeBase_CompileIO_DictionaryOfGuidAndInputBase_DictionaryOfGuidAndOutputBase(StackData[] stack, int offset)
        {
            ((NodeBase)stack[offset].refValue).CompileIO((Dictionary<Guid, InputBase>)stack[offset + 1].refValue, (Dictionary<Guid, OutputBase>)stack[offset + 2].refValue);
        }

        [Preserve]
        [CLRMethodDirectCallBinding(typeof(NodeBase), "Validate", false, new Type[] { }, new Type[] { })]
        internal static void WorldBuilder_Nodes_NodeBase_Validate(StackData[] stack, int offset)
        {
            // Writes the bool result into stack[offset] with Alloc, which replaces the receiver
            // slot with the return value.
            StackData.Alloc(ref stack[offset], ((NodeBase)stack[offset].refValue).Validate());
        }

        [Preserve]
        [CLRMethodDirectCallBinding(typeof(NodeBase), "DestroyNode", false, new Type[] { }, new Type[] { })]
        internal static void WorldBuilder_Nodes_NodeBase_DestroyNode(StackData[] stack, int offset)
        {
            ((NodeBase)stack[offset].refValue).DestroyNode();
        }

        [Preserve]
        [CLRMethodDirectCallBinding(typeof(NodeBase), "Run", false, new Type[] { }, new Type[] { })]
        internal static void WorldBuilder_Nodes_NodeBase_Run(StackData[] stack, int offset)
        {
            ((NodeBase)stack[offset].refValue).Run();
        }

        [Preserve]
        [CLRMethodDirectCallBinding(typeof(NodeBase), "FindNextRunInput", false, new Type[] { }, new Type[] { })]
        internal static void WorldBuilder_Nodes_NodeBase_FindNextRunInput(StackData[] stack, int offset)
        {
            // Uses AllocRef because the result is a reference, where Validate's bool result uses
            // Alloc.
            StackData.AllocRef(ref stack[offset], ((NodeBase)stack[offset].refValue).FindNextRunInput());
        }

        [Preserve]
        [CLRMethodDirectCallBinding(typeof(NodeBase), "FindInput", false, new Type[] { }, new Type[] { typeof(Guid) })]
        internal static void WorldBuilder_Nodes_NodeBase_FindInput_Guid(StackData[] stack, int offset)
        {
            // The Guid argument is unboxed from slot offset + 1 and the found input is written
            // back into stack[offset].
            StackData.AllocRef(ref stack[offset], ((NodeBase)stack[offset].refValue).FindInput((Guid)stack[offset + 1].refValue));
        }

        public NodeBase_DirectCallBindings()
        {
        }
    }

    /// <summary>
    /// Subclass of NodeBase that forwards overridden members to an interpreted instance, so
    /// interpreted code can act as a NodeBase on the host side.
    /// </summary>
    [Generated]
    [CLRProxyBinding(typeof(NodeBase))]
    public class NodeBase_ProxyBinding : NodeBase, ICLRProxy
    {
        private dotnow.AppDomain appDomain;
        private CLRInstance instance;
        /// <summary>
        /// Cached method lookups, one per forwarded member; each stays null until its first lookup.
        /// </summary>
        private MethodBase clrTarget_MakeIO01;
        private MethodBase clrTarget_Validate11;
        private MethodBase clrTarget_DestroyNode21;
        private MethodBase clrTarget_InsertVisual31;
        private MethodBase clrTarget_OnCreatedByPasting41;
        private MethodBase clrTarget_OnCreatedBySearchDialog51;
        private MethodBase clrTarget_SetExtraData61;
        private MethodBase clrTarget_GetExtraData71;
        private MethodBase clrTarget_GetAssetReferences81;
        private MethodBase clrTarget_get_NodeClassGuid91;
        private MethodBase clrTarget_get_NodeClassName101;

        /// <summary>
        /// Passes construction straight to NodeBase; instance is still unset until InitializeProxy
        /// runs.
        /// </summary>
        public NodeBase_ProxyBinding(NodeTree nodeTree, Guid nodeInstanceGuid)
            : base(nodeTree, nodeInstanceGuid)
        {
        }

        public NodeBase_ProxyBinding(NodeTree nodeTree, Guid nodeInstanceGuid, NodeFileEntry nodeFileEntry,
                                                                   List<VarType> inputTypes,
                                                                   List<VarType> outputTypes,
                                                                   NodeBase.VarMode varMode)
            : base(nodeTree, nodeInstanceGuid, nodeFileEntry, inputTypes, outputTypes, varMode)
        {
        }

        public CLRInstance Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The getter is looked up by its accessor name get_NodeClassGuid. This needs
        /// InitializeProxy to have run, because instance.Type is read without a null check.
        /// </summary>
        public override Guid NodeClassGuid
        {
            get
            {
                if (clrTarget_get_NodeClassGuid91 == null)
                {
                    clrTarget_get_NodeClassGuid91 = instance.Type.GetMethod("get_NodeClassGuid");
                }
                if (clrTarget_get_NodeClassGuid91 == null)
                {
                    // If the interpreted type has no such getter, the result is the all-zero Guid
                    // and there is no base fallback.
                    return default(Guid);
                }
                // An empty argument array is passed because the getter takes no parameters; the
                // boxed result is unboxed to Guid.
                return (Guid)clrTarget_get_NodeClassGuid91.Invoke(instance, new object[0]);
            }
        }

        public override string NodeClassName
        {
            get
            {
                if (clrTarget_get_NodeClassName101 == null)
                {
                    clrTarget_get_NodeClassName101 = instance.Type.GetMethod("get_NodeClassName");
                }
                if (clrTarget_get_NodeClassName101 == null)
                {
                    // A missing getter yields null rather than a base value.
                    return null;
                }
                return (string)clrTarget_get_NodeClassName101.Invoke(instance, new object[0]);
            }
        }

        public void InitializeProxy(dotnow.AppDomain domain, CLRInstance instance)
        {
            appDomain = domain;
            this.instance = instance;
        }

        /// <summary>
        /// Checks for a null instance first, so a call made before InitializeProxy returns without
        /// doing anything.
        /// </summary>
        protected override void MakeIO(NodeFileEntry nodeFileEntry)
        {
            if ((object)instance == null)
            {
                return;
            }
            if (clrTarget_MakeIO01 == null)
            {
                clrTarget_MakeIO01 = instance.Type.GetMethod("MakeIO");
            }
            // If the interpreted type has no MakeIO, no IO is built, because there is no base call
            // here.
            if (clrTarget_MakeIO01 == null)
            {
                return;
            }
            // The file entry is passed as the only argument.
            clrTarget_MakeIO01.Invoke(instance, new object[] { nodeFileEntry });
        }

        /// <summary>
        /// Reads instance without a null check, so it relies on InitializeProxy having run.
        /// </summary>
        public override bool Validate()
        {
            if (clrTarget_Validate11 == null)
            {
                clrTarget_Validate11 = instance.Type.GetMethod("Validate");
            }
            if (clrTarget_Validate11 == null)
            {
                // If the interpreted type does not define Validate, NodeBase's own check decides
                // the result.
                return base.Validate();
            }
            return (bool)clrTarget_Validate11.Invoke(instance, new object[0]);
        }

        /// <summary>
        /// When instance is null this returns before either the interpreted or the base DestroyNode
        /// runs.
        /// </summary>
        public override void DestroyNode()
        {
            if ((object)instance == null)
            {
                return;
            }
            if (clrTarget_DestroyNode21 == null)
            {
                clrTarget_DestroyNode21 = instance.Type.GetMethod("DestroyNode");
            }
            if (clrTarget_DestroyNode21 == null)
            {
                // Falls back to NodeBase's teardown when the interpreted type has no DestroyNode.
                base.DestroyNode();
                return;
            }
            clrTarget_DestroyNode21.Invoke(instance, new object[0]);
        }

        /// <summary>
        /// Like Validate, this does not check instance, and it uses the base implementation when no
        /// interpreted SetExtraData is found.
        /// </summary>
        public override void SetExtraData(string extraData)
        {
            if (clrTarget_SetExtraData61 == null)
            {
                clrTarget_SetExtraData61 = instance.Type.GetMethod("SetExtraData");
            }
            if (clrTarget_SetExtraData61 == null)
            {
                base.SetExtraData(extraData);
                return;
            }
            // Forwards the string unchanged, including null.
            clrTarget_SetExtraData61.Invoke(instance, new object[] { extraData });
        }
    }
}
