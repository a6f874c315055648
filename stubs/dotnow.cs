// Stand-in for the dotnow script interpreter: a plain stand-in that does not interpret anything; it loads
// scripts already compiled to an assembly image and wraps their objects so generated proxy code can call them.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace dotnow
{
    public class AppDomain
    {
        private readonly AssemblyLoadContext context =
            new AssemblyLoadContext("dotnow.AppDomain#" + Guid.NewGuid().ToString("N"));

        public Type[] LoadAssembly(byte[] image)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            using var stream = new MemoryStream(image, writable: false);
            return context.LoadFromStream(stream).GetTypes();
        }

        public CLRInstance CreateInstance(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            var clrType = type as CLRType ?? new CLRType(type.UnderlyingSystemType);
            var real = clrType.UnderlyingSystemType;
            var ctor = real.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            var value = ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(real);
            return new CLRInstance(clrType, value);
        }
    }

    // An object made from a script type. Identity is reference identity (no Equals/GetHashCode override).
    public class CLRInstance
    {
        public CLRInstance(CLRType type, object value)
        {
            Type = type;
            Value = value;
        }

        public CLRType Type { get; }
        public object Value { get; }

        // In the interpreter the proxy is the script object's base object, so a component script's
        // gameObject, transform and GetComponent are those of the object its proxy is on. The script
        // is not added to that object's components, so its messages run only through the proxy.
        public void BindProxy(Interop.ICLRProxy proxy)
        {
            if (Value is UnityEngine.Component script && proxy is UnityEngine.Component component)
            {
                script.Attach(component.gameObject);
            }
        }

        internal static object Unwrap(object target) => target is CLRInstance instance ? instance.Value : target;
    }

    // A script type. GetMethod and GetFields only see members the script type declares itself, and the
    // members they return accept a CLRInstance as the target.
    public class CLRType : TypeDelegator
    {
        public CLRType(Type type) : base(type) { }

        protected override MethodInfo GetMethodImpl(string name, BindingFlags bindingAttr, Binder binder,
            CallingConventions callConvention, Type[] types, ParameterModifier[] modifiers)
        {
            // Private methods count too: scripts declare Unity messages such as Update without public.
            bindingAttr |= BindingFlags.DeclaredOnly | BindingFlags.NonPublic;
            var found = types == null
                ? typeImpl.GetMethod(name, bindingAttr)
                : typeImpl.GetMethod(name, bindingAttr, binder, callConvention, types, modifiers);
            return found == null ? null : new CLRMethodInfo(found);
        }

        public override FieldInfo[] GetFields(BindingFlags bindingAttr)
        {
            var fields = typeImpl.GetFields(bindingAttr | BindingFlags.DeclaredOnly);
            var result = new FieldInfo[fields.Length];
            for (int i = 0; i < fields.Length; i++) result[i] = new CLRFieldInfo(fields[i]);
            return result;
        }
    }

    public class CLRMethodInfo : MethodInfo
    {
        private readonly MethodInfo inner;

        public CLRMethodInfo(MethodInfo inner) => this.inner = inner;

        public override object Invoke(object obj, BindingFlags invokeAttr, Binder binder, object[] parameters,
            CultureInfo culture) => inner.Invoke(CLRInstance.Unwrap(obj), invokeAttr, binder, parameters, culture);

        public override string Name => inner.Name;
        public override Type DeclaringType => inner.DeclaringType;
        public override Type ReflectedType => inner.ReflectedType;
        public override Type ReturnType => inner.ReturnType;
        public override ParameterInfo ReturnParameter => inner.ReturnParameter;
        public override ICustomAttributeProvider ReturnTypeCustomAttributes => inner.ReturnTypeCustomAttributes;
        public override MethodAttributes Attributes => inner.Attributes;
        public override RuntimeMethodHandle MethodHandle => inner.MethodHandle;
        public override MethodInfo GetBaseDefinition() => inner.GetBaseDefinition();
        public override MethodImplAttributes GetMethodImplementationFlags() => inner.GetMethodImplementationFlags();
        public override ParameterInfo[] GetParameters() => inner.GetParameters();
        public override object[] GetCustomAttributes(bool inherit) => inner.GetCustomAttributes(inherit);
        public override object[] GetCustomAttributes(Type attributeType, bool inherit) =>
            inner.GetCustomAttributes(attributeType, inherit);
        public override bool IsDefined(Type attributeType, bool inherit) => inner.IsDefined(attributeType, inherit);
        public override string ToString() => inner.ToString();
    }

    public class CLRFieldInfo : FieldInfo
    {
        private readonly FieldInfo inner;

        public CLRFieldInfo(FieldInfo inner) => this.inner = inner;

        public override object GetValue(object obj) => inner.GetValue(CLRInstance.Unwrap(obj));

        public override void SetValue(object obj, object value, BindingFlags invokeAttr, Binder binder,
            CultureInfo culture) => inner.SetValue(CLRInstance.Unwrap(obj), value, invokeAttr, binder, culture);

        public override string Name => inner.Name;
        public override Type DeclaringType => inner.DeclaringType;
        public override Type ReflectedType => inner.ReflectedType;
        public override Type FieldType => inner.FieldType;
        public override FieldAttributes Attributes => inner.Attributes;
        public override RuntimeFieldHandle FieldHandle => inner.FieldHandle;
        public override object[] GetCustomAttributes(bool inherit) => inner.GetCustomAttributes(inherit);
        public override object[] GetCustomAttributes(Type attributeType, bool inherit) =>
            inner.GetCustomAttributes(attributeType, inherit);
        public override bool IsDefined(Type attributeType, bool inherit) => inner.IsDefined(attributeType, inherit);
        public override string ToString() => inner.ToString();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class GeneratedAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class CLRProxyBindingAttribute : Attribute
    {
        public CLRProxyBindingAttribute(Type baseType) { }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class PreserveAttribute : Attribute { }
}

namespace dotnow.Interop
{
    public interface ICLRProxy
    {
        dotnow.CLRInstance Instance { get; }
        void InitializeProxy(dotnow.AppDomain domain, dotnow.CLRInstance instance);
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CLRMethodDirectCallBindingAttribute : Attribute
    {
        public CLRMethodDirectCallBindingAttribute(Type declaringType, string methodName, bool isStatic,
            Type[] genericArguments, Type[] parameterTypes)
        {
        }
    }
}

namespace dotnow.Runtime
{
    public struct StackData
    {
        public object refValue;

        public static void Alloc(ref StackData slot, bool value) => slot.refValue = value;
        public static void AllocRef(ref StackData slot, object value) => slot.refValue = value;
    }
}
