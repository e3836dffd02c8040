// Stands in for the SharpSerializer library (Polenter.Serialization, not served by any registry): XML serialisation of
// object graphs (public read/write properties, nested objects, lists, arrays, dictionaries, enums, values with a string
// type converter such as colours and fonts, shared and cyclic references) and reading them back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Polenter.Serialization.Core;

namespace Polenter.Serialization
{
    /// <summary>Marks a property that is not written to and not read from the XML.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ExcludeFromSerializationAttribute : Attribute
    {
    }

    /// <summary>Settings of the XML form: which parts of an assembly name go into the written type names.</summary>
    public class SharpSerializerXmlSettings : SharpSerializerSettings<SharpSerializerXmlSettings>
    {
        /// <summary>
        /// Only the encoding can be set in this stub. The library's XML settings also hold a
        /// culture for simple values, while here simple values are always written and read with the
        /// invariant culture.
        /// </summary>
        public Encoding Encoding { get; set; } = Encoding.UTF8;
    }

    public class SharpSerializer
    {
        private readonly SharpSerializerXmlSettings _settings;

        /// <summary>
        /// Unlike the library, this stub has no constructor that chooses binary serialisation, so
        /// every instance writes and reads XML.
        /// </summary>
        public SharpSerializer() : this(new SharpSerializerXmlSettings())
        {
        }

        public SharpSerializer(SharpSerializerXmlSettings settings)
        {
            _settings = settings ?? new SharpSerializerXmlSettings();
        }

        public void Serialize(object data, string filename)
        {
            using (var stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                Serialize(data, stream);
            }
        }

        public void Serialize(object data, Stream stream)
        {
            var writer = new GraphWriter(_settings);
            var root = writer.Write("Root", data, typeof(object));
            var xmlSettings = new XmlWriterSettings { Indent = true, Encoding = _settings.Encoding, CloseOutput = false };
            using (var xml = XmlWriter.Create(stream, xmlSettings))
            {
                new XDocument(root).Save(xml);
            }
        }

        public object Deserialize(string filename)
        {
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return Deserialize(stream);
            }
        }

        public object Deserialize(Stream stream)
        {
            var document = XDocument.Load(stream);
            return new GraphReader().Read(document.Root, typeof(object));
        }
    }

    /// <summary>What the XML elements mean; shared by writer and reader.</summary>
    internal static class Graph
    {
        internal const string Null = "Null", Simple = "Simple", Complex = "Complex", Collection = "Collection",
            Dictionary = "Dictionary", Reference = "Reference", Item = "Item", Key = "Key", Value = "Value";

        internal static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) ||
                type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(Type))
            {
                return true;
            }
            if (type == typeof(object) || typeof(IEnumerable).IsAssignableFrom(type))
            {
                return false;
            }
            var converter = TypeDescriptor.GetConverter(type);
            return converter.GetType() != typeof(TypeConverter) && converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string));
        }

        internal static IEnumerable<PropertyInfo> Properties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && p.GetGetMethod() != null)
                .Where(p => !p.IsDefined(typeof(ExcludeFromSerializationAttribute), true))
                .Where(p => p.GetSetMethod() != null ||
                            (!p.PropertyType.IsArray && (typeof(IList).IsAssignableFrom(p.PropertyType) || typeof(IDictionary).IsAssignableFrom(p.PropertyType))))
                .GroupBy(p => p.Name).Select(g => g.First());
        }
    }

    internal class GraphWriter
    {
        private readonly SharpSerializerSettings<SharpSerializerXmlSettings> _settings;
        private readonly Dictionary<object, int> _ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);

        internal GraphWriter(SharpSerializerSettings<SharpSerializerXmlSettings> settings)
        {
            _settings = settings;
        }

        internal XElement Write(string name, object value, Type declaredType)
        {
            if (value == null)
            {
                return Element(Graph.Null, name);
            }

            var type = value.GetType();
            if (Graph.IsSimple(type))
            {
                var simple = Element(Graph.Simple, name, type, declaredType);
                simple.SetAttributeValue("value", ToText(value));
                return simple;
            }

            if (_ids.TryGetValue(value, out var existingId))
            {
                var reference = Element(Graph.Reference, name);
                reference.SetAttributeValue("id", existingId);
                return reference;
            }
            var id = _ids.Count + 1;
            _ids.Add(value, id);

            XElement element;
            if (value is IDictionary dictionary)
            {
                element = Element(Graph.Dictionary, name, type, declaredType);
                var (keyType, valueType) = DictionaryTypes(type);
                foreach (DictionaryEntry entry in dictionary)
                {
                    element.Add(new XElement(Graph.Item, Write(Graph.Key, entry.Key, keyType), Write(Graph.Value, entry.Value, valueType)));
                }
            }
            else if (value is IList list)
            {
                element = Element(Graph.Collection, name, type, declaredType);
                var itemType = ItemType(type);
                foreach (var item in list)
                {
                    element.Add(Write(Graph.Item, item, itemType));
                }
            }
            else
            {
                element = Element(Graph.Complex, name, type, declaredType);
                foreach (var property in Graph.Properties(type))
                {
                    element.Add(Write(property.Name, property.GetValue(value), property.PropertyType));
                }
            }
            element.SetAttributeValue("id", id);
            return element;
        }

        internal static Type ItemType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType();
            }
            var list = type.GetInterfaces().Concat(new[] { type })
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
            return list?.GetGenericArguments()[0] ?? typeof(object);
        }

        internal static (Type, Type) DictionaryTypes(Type type)
        {
            var dictionary = type.GetInterfaces().Concat(new[] { type })
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
            return dictionary == null
                ? (typeof(object), typeof(object))
                : (dictionary.GetGenericArguments()[0], dictionary.GetGenericArguments()[1]);
        }

        private XElement Element(string kind, string name, Type type = null, Type declaredType = null)
        {
            var element = new XElement(kind);
            element.SetAttributeValue("name", name);
            if (type != null && type != (Nullable.GetUnderlyingType(declaredType) ?? declaredType))
            {
                element.SetAttributeValue("type", TypeName(type));
            }
            return element;
        }

        private string TypeName(Type type)
        {
            if (type.IsArray)
            {
                return TypeName(type.GetElementType(), false) + "[" + new string(',', type.GetArrayRank() - 1) + "]" + ", " + AssemblyName(type.GetElementType());
            }
            return TypeName(type, true);
        }

        private string TypeName(Type type, bool withAssembly)
        {
            string name;
            if (type.IsGenericType)
            {
                var definition = type.GetGenericTypeDefinition();
                name = definition.FullName + "[" + string.Join(",", type.GetGenericArguments().Select(a => "[" + TypeName(a) + "]")) + "]";
            }
            else
            {
                name = type.FullName;
            }
            return withAssembly ? name + ", " + AssemblyName(type) : name;
        }

        private string AssemblyName(Type type)
        {
            var assemblyName = type.Assembly.GetName();
            var text = assemblyName.Name;
            if (_settings.IncludeAssemblyVersionInTypeName)
            {
                text += ", Version=" + assemblyName.Version;
            }
            if (_settings.IncludeCultureInTypeName)
            {
                text += ", Culture=" + (string.IsNullOrEmpty(assemblyName.CultureName) ? "neutral" : assemblyName.CultureName);
            }
            if (_settings.IncludePublicKeyTokenInTypeName)
            {
                var token = assemblyName.GetPublicKeyToken();
                text += ", PublicKeyToken=" + (token == null || token.Length == 0 ? "null" : string.Concat(token.Select(b => b.ToString("x2"))));
            }
            return text;
        }

        private static string ToText(object value)
        {
            switch (value)
            {
                case string s: return s;
                case DateTime d: return d.ToString("o", CultureInfo.InvariantCulture);
                case DateTimeOffset o: return o.ToString("o", CultureInfo.InvariantCulture);
                case TimeSpan t: return t.ToString("c", CultureInfo.InvariantCulture);
                case Type t: return t.AssemblyQualifiedName;
                case Enum e: return e.ToString();
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case IConvertible c: return c.ToString(CultureInfo.InvariantCulture);
                case Guid g: return g.ToString();
                default: return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
            }
        }
    }

    internal class GraphReader
    {
        private readonly Dictionary<int, object> _objects = new Dictionary<int, object>();

        internal object Read(XElement element, Type declaredType, object existing = null)
        {
            var typeName = (string)element.Attribute("type");
            var type = typeName != null ? ResolveType(typeName) : Nullable.GetUnderlyingType(declaredType) ?? declaredType;

            switch (element.Name.LocalName)
            {
                case Graph.Null:
                    return null;
                case Graph.Reference:
                    return _objects[(int)element.Attribute("id")];
                case Graph.Simple:
                    return FromText((string)element.Attribute("value"), type);
                case Graph.Collection:
                    return ReadCollection(element, type, existing);
                case Graph.Dictionary:
                    return ReadDictionary(element, type, existing);
                case Graph.Complex:
                    return ReadComplex(element, type, existing);
                default:
                    throw new XmlException("Unknown element '" + element.Name + "' in serialised data.");
            }
        }

        private object ReadComplex(XElement element, Type type, object existing)
        {
            var value = existing != null && existing.GetType() == type ? existing : Create(type);
            Remember(element, value);
            var properties = Graph.Properties(type).ToDictionary(p => p.Name);
            foreach (var child in element.Elements())
            {
                if (!properties.TryGetValue((string)child.Attribute("name") ?? string.Empty, out var property))
                {
                    continue; // a property this version no longer has
                }
                if (property.GetSetMethod() != null)
                {
                    property.SetValue(value, Read(child, property.PropertyType));
                }
                else if (property.GetValue(value) is object target)
                {
                    // read-only collection property: fill the instance the object made itself
                    Read(child, target.GetType(), target);
                }
            }
            return value;
        }

        private object ReadCollection(XElement element, Type type, object existing)
        {
            var itemType = GraphWriter.ItemType(type);
            if (type.IsArray)
            {
                var items = element.Elements().ToList();
                var array = Array.CreateInstance(itemType, items.Count);
                Remember(element, array);
                for (var i = 0; i < items.Count; i++)
                {
                    array.SetValue(Read(items[i], itemType), i);
                }
                return array;
            }

            var list = (IList)(existing != null && existing.GetType() == type && !((IList)existing).IsReadOnly ? existing : Create(type));
            list.Clear();
            Remember(element, list);
            foreach (var item in element.Elements())
            {
                list.Add(Read(item, itemType));
            }
            return list;
        }

        private object ReadDictionary(XElement element, Type type, object existing)
        {
            var (keyType, valueType) = GraphWriter.DictionaryTypes(type);
            var dictionary = (IDictionary)(existing != null && existing.GetType() == type ? existing : Create(type));
            dictionary.Clear();
            Remember(element, dictionary);
            foreach (var item in element.Elements())
            {
                var key = Read(item.Elements().First(e => (string)e.Attribute("name") == Graph.Key), keyType);
                var value = Read(item.Elements().First(e => (string)e.Attribute("name") == Graph.Value), valueType);
                dictionary[key] = value;
            }
            return dictionary;
        }

        private void Remember(XElement element, object value)
        {
            var id = (int?)element.Attribute("id");
            if (id != null)
            {
                _objects[id.Value] = value;
            }
        }

        private static object Create(Type type)
        {
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null || type.IsValueType
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
        }

        private static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(TimeSpan)) return TimeSpan.ParseExact(text, "c", CultureInfo.InvariantCulture);
            if (type == typeof(Guid)) return Guid.Parse(text);
            if (type == typeof(Type)) return Type.GetType(text, true);
            if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        private static Type ResolveType(string typeName)
        {
            return Type.GetType(typeName,
                name => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Assembly.Load(name.Name),
                null, true);
        }
    }
}

namespace Polenter.Serialization.Core
{
    /// <summary>Settings common to the serialiser's forms.</summary>
    public abstract class SharpSerializerSettings<T> where T : SharpSerializerSettings<T>
    {
        public bool IncludeAssemblyVersionInTypeName { get; set; } = true;
        public bool IncludeCultureInTypeName { get; set; } = true;
        /// <summary>
        /// The library's settings also carry an advanced-settings object, which this stub does not
        /// have.
        /// </summary>
        public bool IncludePublicKeyTokenInTypeName { get; set; } = true;
    }
}
