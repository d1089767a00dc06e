/*
 * Typed readers that pull named fields out of deserialized Java objects for the EyeSuite decoders.
 * Raw looks a field up, and every other reader builds on it and checks the value's runtime type. A
 * missing field or a wrong type becomes an EyeSuiteFormatException naming the class and the field,
 * so one bad field stops the whole decode. Null is treated per reader: the optional readers return
 * null, the array readers return an empty list, and RequiredObject throws. MapText, Flatten and
 * ValueText turn loose object graphs into string or object dictionaries that hold no JavaObject
 * references.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace LORVIDEX.Core.EyeSuite
{
    internal static class EyeSuiteFields
    {
        /// <summary>
        /// One shared empty list is returned for every null short array. It is read-only, so
        /// callers cannot alter it for each other.
        /// </summary>
        private static readonly IReadOnlyList<short> NoShorts = new ReadOnlyCollection<short>(new short[0]);

        /// <summary>
        /// A field that is absent fails here with the default Format kind, while a field that is
        /// present but null comes back as null for the caller to handle.
        /// </summary>
        internal static object Raw(JavaObject o, string name)
        {
            object value;
            if (!o.TryGetField(name, out value))
                throw new EyeSuiteFormatException(o.Descriptor.SimpleName + " has no field " + name + ".");
            return value;
        }

        /// <summary>
        /// Accepts the Java integral types that fit in an int (short, int, byte as sbyte, and char
        /// as its code unit) and widens them. Anything else throws, including long, float, double
        /// and null.
        /// </summary>
        internal static int Int(JavaObject o, string name)
        {
            object value = Raw(o, name);
            if (value is short)
                return (short)value;
            if (value is int)
                return (int)value;
            if (value is sbyte)
                return (sbyte)value;
            if (value is char)
                return (char)value;
            throw new EyeSuiteFormatException(o.Descriptor.SimpleName + "." + name + " is not a whole number (" + Describe(value) + ").");
        }

        internal static bool Bool(JavaObject o, string name)
        {
            object value = Raw(o, name);
            if (value is bool)
                return (bool)value;
            throw new EyeSuiteFormatException(o.Descriptor.SimpleName + "." + name + " is not a boolean (" + Describe(value) + ").");
        }

        internal static JavaObject OptionalObject(JavaObject o, string name)
        {
            object value = Raw(o, name);
            if (value == null)
                return null;
            JavaObject obj = value as JavaObject;
            if (obj == null)
                throw new EyeSuiteFormatException(o.Descriptor.SimpleName + "." + name + " is not an object (" + Describe(value) + ").");
            return obj;
        }

        internal static JavaObject RequiredObject(JavaObject o, string name)
        {
            JavaObject obj = OptionalObject(o, name);
            if (obj == null)
                throw new EyeSuiteFormatException(o.Descriptor.SimpleName + "." + name + " is missing (null).");
            return obj;
        }

        /// <summary>
        /// Unlike CharText, the value is returned as stored, with no trimming and no conversion of
        /// empty text to null.
        /// </summary>
        internal static string OptionalString(JavaObject o, string name)
        {
            object value = Raw(o, name);
            if (value == null || value is string)
                return (string)value;
            throw new EyeSuiteFormatException(o.Descriptor.SimpleName + "." + name + " is not text (" + Describe(value) + ").");
        }

        /// <summary>
        /// Reads a Java char[] text field, cuts it at the first NUL and trims it. A null field and
        /// text that is blank after trimming both come back as null.
        /// </summary>
        internal static string CharText(JavaObject o, string name)
        {
            object value = Raw(o, name);
            if (value == null)
                return null;
            JavaArray array = value as JavaArray;
            char[] chars = array == null ? null : array.ToCharArray();
            if (chars == null)
                throw new EyeSuiteFormatException(o.Descriptor.SimpleName + "." + name + " is not a char array (" + Describe(value) + ").");
            return CutAtNul(chars);
        }

        /// <summary>
        /// For example, {'2',' ','\0','x'} has its NUL at index 2, so "2 " is kept and trimmed to
        /// "2". An array of only spaces or NULs gives null.
        /// </summary>
        internal static string CutAtNul(char[] chars)
        {
            int nul = Array.IndexOf(chars, '\0');
            string text = new string(chars, 0, nul < 0 ? chars.Length : nul).Trim();
            return text.Length != 0 ? text : null;
        }

        internal static IReadOnlyList<short> Shorts(JavaObject o, string name)
        {
            return Shorts(o, name, int.MaxValue);
        }

        /// <summary>
        /// The length is checked before the array is copied, so an oversized array fails with the
        /// Limits kind rather than Format. A null field returns the shared empty list.
        /// </summary>
        internal static IReadOnlyList<short> Shorts(JavaObject o, string name, int maxLength)
        {
            object value = Raw(o, name);
            if (value == null)
                return NoShorts;
            JavaArray array = value as JavaArray;
            if (array == null || array.ElementType != 'S')
                throw new EyeSuiteFormatException(o.Descriptor.SimpleName + "." + name + " is not a short array (" + Describe(value) + ").");
            if (array.Length > maxLength)
            {
                throw new EyeSuiteFormatException(o.Descriptor.SimpleName + "." + name + " holds " + array.Length.ToString()
                    + " values; more than " + maxLength.ToString() + " is not a real exam.", EyeSuiteDecodeFailureKind.Limits);
            }
            return new ReadOnlyCollection<short>(array.ToInt16Array());
        }

        /// <summary>
        /// Every element must be a JavaObject. A null element also fails, because the as-cast
        /// yields null and Describe reports it as "null". The error message gives the index of the
        /// first bad element.
        /// </summary>
        internal static IReadOnlyList<JavaObject> Objects(JavaObject o, string name)
        {
            object value = Raw(o, name);
            if (value == null)
                return new JavaObject[0];
            JavaArray array = value as JavaArray;
            object[] items = array == null ? null : array.ToObjectArray();
            if (items == null)
                throw new EyeSuiteFormatException(o.Descriptor.SimpleName + "." + name + " is not an object array (" + Describe(value) + ").");
            List<JavaObject> objects = new List<JavaObject>(items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                JavaObject item = items[i] as JavaObject;
                if (item == null)
                {
                    throw new EyeSuiteFormatException(o.Descriptor.SimpleName + "." + name + "[" + i.ToString()
                        + "] is not an object (" + Describe(items[i]) + ").");
                }
                objects.Add(item);
            }
            return objects;
        }

        /// <summary>
        /// Looks for the first 8-byte block-data annotation and reads it as the millisecond value.
        /// Annotations written for the java.util.Date class are preferred, and all annotations are
        /// searched only when the object has no class data for that class. Returns null when no
        /// such block exists.
        /// </summary>
        internal static long? DateMillis(JavaObject date)
        {
            JavaClassData dateData = date.GetClassData("java.util.Date");
            foreach (object annotation in dateData != null ? dateData.Annotations : date.AllAnnotations())
            {
                JavaBlockData block = annotation as JavaBlockData;
                if (block != null && block.Length == 8)
                    return block.ReadInt64(0);
            }
            return null;
        }

        /// <summary>
        /// Builds a map from a Java map's annotations. Block data is dropped, and the remaining
        /// items are read as alternating key and value. For example, items "a", "1", "b" give only
        /// a→"1", and the unpaired "b" is ignored.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> MapText(JavaObject map)
        {
            Dictionary<string, string> text = new Dictionary<string, string>(StringComparer.Ordinal);
            if (map != null)
            {
                List<object> entries = new List<object>();
                foreach (object annotation in map.AllAnnotations())
                {
                    if (!(annotation is JavaBlockData))
                        entries.Add(annotation);
                }
                // A pair whose key is not a string is skipped but still uses up its two slots. A
                // repeated key keeps its last value. A null map gives an empty dictionary.
                for (int i = 0; i + 1 < entries.Count; i += 2)
                {
                    string key = entries[i] as string;
                    if (key != null)
                        text[key] = ValueText(entries[i + 1]);
                }
            }
            return new ReadOnlyDictionary<string, string>(text);
        }

        /// <summary>
        /// Merges the fields of every class-data level into one dictionary. If two levels share a
        /// field name, the one later in ClassData overwrites the earlier. Char arrays become cut
        /// text, other arrays become copies, and nested objects are reduced to their class name, so
        /// the result holds no live object graph.
        /// </summary>
        internal static IReadOnlyDictionary<string, object> Flatten(JavaObject o)
        {
            Dictionary<string, object> fields = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (JavaClassData classData in o.ClassData)
            {
                foreach (string fieldName in classData.FieldNames)
                {
                    object value = classData.Fields[fieldName];
                    JavaArray array = value as JavaArray;
                    if (array != null)
                    {
                        char[] chars = array.ToCharArray();
                        fields[fieldName] = chars != null ? CutAtNul(chars) : CopyArray(array);
                    }
                    else if (value is JavaObject)
                    {
                        fields[fieldName] = ((JavaObject)value).ClassName;
                    }
                    else
                    {
                        fields[fieldName] = value;
                    }
                }
            }
            return new ReadOnlyDictionary<string, object>(fields);
        }

        /// <summary>
        /// Nested objects and arrays inside the copy become their ToString text, while primitive
        /// and string items are kept as they are.
        /// </summary>
        private static object CopyArray(JavaArray array)
        {
            object[] copy = new object[array.Length];
            for (int i = 0; i < copy.Length; i++)
            {
                object item = array[i];
                copy[i] = item is JavaObject || item is JavaArray ? item.ToString() : item;
            }
            return copy;
        }

        /// <summary>
        /// Turns a map value into text. Strings pass through, enum constants give their constant
        /// name, and a wrapper object with a non-object, non-array "value" field gives that value
        /// formatted in the invariant culture. A wrapper whose value is int 42, for example, gives
        /// "42". Anything else falls back to ToString.
        /// </summary>
        private static string ValueText(object value)
        {
            if (value == null)
                return null;
            string text = value as string;
            if (text != null)
                return text;
            JavaEnumValue enumValue = value as JavaEnumValue;
            if (enumValue != null)
                return enumValue.Name;
            JavaObject obj = value as JavaObject;
            object inner;
            if (obj != null && obj.TryGetField("value", out inner) && !(inner is JavaObject) && !(inner is JavaArray))
                return Convert.ToString(inner, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        /// <summary>
        /// Used only to build error messages. For Java objects it gives the Java class name,
        /// otherwise the CLR type name.
        /// </summary>
        private static string Describe(object value)
        {
            if (value == null)
                return "null";
            if (value is JavaObject)
                return ((JavaObject)value).ClassName;
            return value.GetType().Name;
        }
    }
}
