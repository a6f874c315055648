/*
 * Converts data components to and from JSON. WriteJson takes a proxy and stores its script type's
 * full name with its instance fields. ReadJson finds that type through the provider's script
 * runtime, binds a new instance to a fresh proxy and copies the stored fields back by name. JSON
 * without the script key is read as an ordinary data component.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using WorldBuilder.Core.Components;
using WorldBuilder.Core.Components.Generated;
using WorldBuilder.Plugins;

namespace Scripts.Serialization.JsonConverters
{
    /// <summary>
    /// Writes a script component as its script type's name and the script's fields, and reads it
    /// back as a proxy bound to a new instance of that type. Other data components are read by
    /// their written type. A script type that isn't loaded is logged and read as a
    /// DefaultComponent, so the object loads without it.
    /// </summary>
    public class DataComponentProxyConverter : JsonConverter
    {
        private const string SCRIPT_TYPE_KEY = "ScriptType";
        private const string FIELDS_KEY = "Fields";
        /// <summary>
        /// Private fields are included, so a script's private state is saved too.
        /// </summary>
        private const BindingFlags FIELD_FLAGS = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly IReferenceProvider m_ReferenceProvider;

        public DataComponentProxyConverter(IReferenceProvider referenceProvider)
        {
            m_ReferenceProvider = referenceProvider;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DataComponentBase) || objectType == typeof(DataComponentBase_ProxyBinding);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var proxy = (DataComponentBase_ProxyBinding)value;
            var fields = new JObject();
            foreach (FieldInfo field in proxy.Instance.Type.GetFields(FIELD_FLAGS))
            {
                object fieldValue = field.GetValue(proxy.Instance);
                // Null becomes an explicit JSON null; other values go through a default
                // serializer, not the one passed in.
                fields[field.Name] = fieldValue == null ? JValue.CreateNull() : JToken.FromObject(fieldValue);
            }

            new JObject
            {
                [SCRIPT_TYPE_KEY] = proxy.Instance.Type.FullName,
                [FIELDS_KEY] = fields
            }.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            JObject json = JObject.Load(reader);
            string scriptTypeName = (string)json[SCRIPT_TYPE_KEY];
            // Without the script key, the object is read as the type named by $type, or as the
            // requested type when $type is absent; Type.GetType with true throws when the name
            // doesn't resolve.
            if (scriptTypeName == null)
            {
                string typeName = (string)json["$type"];
                Type type = typeName == null ? objectType : Type.GetType(typeName, true);
                return json.ToObject(type, serializer);
            }

            // With a null provider, as SaveAssetArchiveProcess passes, no type is ever found, so
            // each script component is read as a DefaultComponent.
            Type scriptType = m_ReferenceProvider?.RuntimeScriptingManager.FindScriptType(scriptTypeName);
            if (scriptType == null)
            {
                Debug.LogError($"Script type {scriptTypeName} is not loaded; the component is left out.");
                return new DefaultComponent();
            }

            var proxy = new DataComponentBase_ProxyBinding();
            var runtime = m_ReferenceProvider.RuntimeScriptingManager;
            proxy.InitializeProxy(runtime.Domain, runtime.CreateInstance(scriptType));
            // A missing Fields object reads as empty, leaving each field at its initial value;
            // stored names that match no field are ignored.
            var fields = (JObject)json[FIELDS_KEY] ?? new JObject();
            foreach (FieldInfo field in proxy.Instance.Type.GetFields(FIELD_FLAGS))
            {
                if (fields.TryGetValue(field.Name, out JToken fieldValue))
                {
                    field.SetValue(proxy.Instance, fieldValue.ToObject(field.FieldType));
                }
            }

            return proxy;
        }
    }
}
