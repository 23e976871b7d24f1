/*
 * Wraps a Json.NET object so callers can read and write its fields by name using plain .NET
 * values. The name indexer finds a field without regard to case. A read returns the stored JToken
 * or null. A write replaces an existing field through SetInJObject or appends a new one through
 * AddInJObject, which Add also uses. Both helpers choose a conversion from the runtime type name
 * of the value. Value must therefore hold a JObject before any of these members are used.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Garretor.DataLinkBus.DataFlow
{
    public class FlowData
    {
        /// <summary>
        /// 通过名字访问值
        /// </summary>
        /// <param name="name"></param>
        public object this[string name]
        {
            get
            {
                var jObject = Value as JObject;
                // Lookup ignores case, so a field stored as "Name" is found by "name". The result
                // is the JToken itself, for example a JValue, not a converted CLR value.
                var jProperty = jObject.Property(name, StringComparison.OrdinalIgnoreCase);
                if (jProperty != null)
                {
                    return jProperty.Value;
                }
                return null;
            }
            set
            {
                var jObject = Value as JObject;
                var jProperty = jObject.Property(name, StringComparison.OrdinalIgnoreCase);
                if (jProperty != null)
                {
                    // An existing field has its value replaced in place and keeps its stored
                    // spelling, not the spelling passed in.
                    SetInJObject(jProperty, name, value);
                    return;
                }
                // With no case-insensitive match, the field is added under the spelling given
                // here.
                AddInJObject(jObject, name, value);
            }
        }
        /// <summary>
        /// 获得实体Json数据
        /// </summary>
        public object Value { get; set; }
        /// <summary>
        /// 添加字段数据（同属性'O'）
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void Add(string name, object value)
        {
            // Unlike the indexer setter, Add never looks for an existing field, so JObject.Add
            // throws when a property with exactly that name is already present.
            AddInJObject(Value as JObject, name, value);
        }
        public override string ToString()
        {
            // Returns the JSON text of Value, which for a JToken is indented.
            return Value.ToString();
        }
        private void AddInJObject(JObject jObject, string key, object value)
        {
            // value must be non-null, because its runtime type decides the branch. For example, a
            // boxed int has Type.Name "Int32" and is added as a JSON integer.
            var Type = value.GetType();
            var ValueName = Type.Name;
            switch (ValueName)
            {
                case "String": jObject.Add(key, (string)value); break;

                case "Boolean": jObject.Add(key, (bool)value); break;

                case "SByte": jObject.Add(key, (sbyte)value); break;

                case "Int16": jObject.Add(key, (short)value); break;

                case "Int32": jObject.Add(key, (int)value); break;

                case "Int64": jObject.Add(key, (long)value); break;

                case "Single": jObject.Add(key, (float)value); break;

                case "Double": jObject.Add(key, (double)value); break;

                case "Byte": jObject.Add(key, (byte)value); break;

                case "UInt16": jObject.Add(key, (ushort)value); break;

                case "UInt32": jObject.Add(key, (uint)value); break;

                case "UInt64": jObject.Add(key, (ulong)value); break;

                case "DateTime": jObject.Add(key, (DateTime)value); break;

                // A byte array becomes a single JSON value, which Json.NET writes as a base64
                // string, not as an array of numbers.
                case "Byte[]": jObject.Add(key, (byte[])value); break;

                default:
                    // Other arrays such as int[], and types whose namespace contains "Collections"
                    // such as List<string>, are turned into a JArray. Anything else ends in the
                    // exception, including decimal, Guid, a nested JObject or a plain class.
                    if (Type.IsArray)
                    {
                        jObject.Add(key, JArray.FromObject(value));
                    }
                    else if (Type.Namespace.Contains("Collections"))
                    {
                        jObject.Add(key, JArray.FromObject(value));
                    }
                    else
                    {
                        throw new Exception("Set Wrong Format In JObject");
                    }
                    break;
            }
        }
        private void SetInJObject(JProperty jProperty, string key, object value)
        {
            // Mirrors AddInJObject case for case, so the same types are accepted and rejected, but
            // assigns to the found property. The key argument is not read.
            var Type = value.GetType();
            var ValueName = Type.Name;
            switch (ValueName)
            {
                case "String": jProperty.Value = (string)value; break;

                case "Boolean": jProperty.Value = (bool)value; break;

                case "SByte": jProperty.Value = (sbyte)value; break;

                case "Int16": jProperty.Value = (short)value; break;

                case "Int32": jProperty.Value = (int)value; break;

                case "Int64": jProperty.Value = (long)value; break;

                case "Single": jProperty.Value = (float)value; break;

                case "Double": jProperty.Value = (double)value; break;

                case "Byte": jProperty.Value = (byte)value; break;

                case "UInt16": jProperty.Value = (ushort)value; break;

                case "UInt32": jProperty.Value = (uint)value; break;

                case "UInt64": jProperty.Value = (ulong)value; break;

                case "DateTime": jProperty.Value = (DateTime)value; break;

                case "Byte[]": jProperty.Value = (byte[])value; break;

                default:
                    if (Type.IsArray)
                    {
                        jProperty.Value = JArray.FromObject(value);
                    }
                    else if (Type.Namespace.Contains("Collections"))
                    {
                        jProperty.Value = JArray.FromObject(value);
                    }
                    else
                    {
                        throw new Exception("Set Wrong Format In JObject");
                    }
                    break;
            }
        }
    }
}
