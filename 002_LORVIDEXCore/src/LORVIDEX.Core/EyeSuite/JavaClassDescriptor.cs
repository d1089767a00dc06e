using System;
using System.Collections.Generic;

namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// The description the stream writer emitted for one <i>class</i> an object was
    /// serialized as (<c>javaclass</c>, <c>javaproxy</c>, <c>javafield</c>).
    /// An object is serialized as a chain of these, the most derived first.
    /// </summary>
    public sealed class JavaClassDescriptor
    {
        // ObjectStreamConstants flag bits.
        public const byte WriteMethodFlag   = 0x01;
        public const byte SerializableFlag  = 0x02;
        public const byte ExternalizableFlag = 0x04;
        public const byte BlockDataFlag     = 0x08;
        public const byte EnumFlag          = 0x10;

        private static readonly IReadOnlyList<JavaFieldDescriptor> NoFields = new JavaFieldDescriptor[0];
        private static readonly IReadOnlyList<object> NoContents = new object[0];
        private static readonly IReadOnlyList<string> NoInterfaces = new string[0];

        internal JavaClassDescriptor(string name, long serialVersionUid)
        {
            Name = name;
            SerialVersionUid = serialVersionUid;
            Fields = NoFields;
            Annotations = NoContents;
            ProxyInterfaces = NoInterfaces;
        }

        /// <summary>
        /// The fully qualified Java class name. <c>null</c> for a proxy class
        /// (<c>javaproxy</c>), whose "name" is the set of
        /// <see cref="ProxyInterfaces"/> it implements.
        /// </summary>
        public string Name { get; }

        public long SerialVersionUid { get; }

        /// <summary>
        /// The raw <c>SC_*</c> flag bits as read from the stream.
        /// </summary>
        public byte Flags { get; internal set; }

        public IReadOnlyList<JavaFieldDescriptor> Fields
        {
            get { return fields; }
            internal set { fields = value; fieldNames = null; }
        }
        private IReadOnlyList<JavaFieldDescriptor> fields;

        /// <summary>
        /// The class annotation the writer emitted (<c>javaclass.annotation</c>),
        /// kept verbatim; empty when the class wrote none.
        /// </summary>
        public IReadOnlyList<object> Annotations { get; internal set; }

        /// <summary>
        /// The superclass, already resolved through the reference table, or
        /// <c>null</c> at the top of the chain.
        /// </summary>
        public JavaClassDescriptor SuperClass
        {
            get { return superClass; }
            internal set { superClass = value; hierarchy = null; }
        }
        private JavaClassDescriptor superClass;

        /// <summary>
        /// The cached superclass chain, most base first, <i>only when it is exact</i>
        /// (that is, only after <see cref="IsChainComplete"/> has been satisfied).
        /// <para>The cached array is shared. Callers only enumerate it, never
        /// mutate it.</para>
        /// </summary>
        private JavaClassDescriptor[] hierarchy;

        /// <summary>
        /// The cached field-name list, computed once on demand.
        /// <para>The list is shared and not to be mutated. <c>Fields</c>' setter
        /// clears this cache, the only way the field set can change after the
        /// first query.</para>
        /// </summary>
        private IReadOnlyList<string> fieldNames;

        /// <summary>
        /// <c>true</c> once this descriptor has been fully read.
        /// <para>The reference table holds a class descriptor the moment
        /// its header has been parsed, <i>before</i> its fields and superclass have
        /// been, so a back-reference into a chain still being read sees a half-built
        /// <c>SuperClass</c>. Such chains are not cached until they are complete.</para>
        /// </summary>
        internal bool IsComplete { get; set; }

        internal bool IsChainComplete()
        {
            var count = 0;
            for (var descriptor = this; descriptor != null; descriptor = descriptor.SuperClass)
            {
                if (!descriptor.IsComplete || ++count > JavaObjectStream.MaxHierarchyDepth + 1)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// <c>true</c> for a proxy class (<c>javaproxy</c>), which has no
        /// name and carries the interfaces it implements instead of fields.
        /// </summary>
        public bool IsProxy { get; internal set; }

        /// <summary>
        /// The interface names of a proxy class; empty for an ordinary class.
        /// </summary>
        public IReadOnlyList<string> ProxyInterfaces { get; internal set; }

        /// <summary>
        /// <c>true</c> when the class bit field has the <c>SC_WRITE_METHOD</c> bit,
        /// so the class's annotation holds its <c>writeObject</c> data.
        /// </summary>
        public bool HasWriteMethod { get { return (Flags & WriteMethodFlag) != 0; } }

        /// <summary>
        /// <c>true</c> when the class is <c>java.io.Serializable</c>.
        /// </summary>
        public bool IsSerializable { get { return (Flags & SerializableFlag) != 0; } }

        /// <summary>
        /// <c>true</c> when the class is <c>java.io.Externalizable</c>.
        /// </summary>
        public bool IsExternalizable { get { return (Flags & ExternalizableFlag) != 0; } }

        /// <summary>
        /// <c>true</c> when the class is a Java enum.
        /// </summary>
        public bool IsEnum { get { return (Flags & EnumFlag) != 0; } }

        /// <summary>
        /// The short class name, <see cref="Name"/> with its package stripped.
        /// </summary>
        public string SimpleName
        {
            get
            {
                if (Name == null) return null;
                var dot = Name.LastIndexOf('.');
                return dot < 0 ? Name : Name.Substring(dot + 1);
            }
        }

        /// <summary>
        /// The superclass chain, most base first, which is the order the stream
        /// serializes class data in.
        /// </summary>
        public IReadOnlyList<JavaClassDescriptor> Hierarchy()
        {
            return Array.AsReadOnly(HierarchyArray());
        }

        /// <summary>
        /// <see cref="Hierarchy"/>' data without the read-only wrapper; the
        /// returned array may be shared and is not to be mutated. A chain deeper
        /// than <see cref="JavaObjectStream.MaxHierarchyDepth"/> is rejected.
        /// </summary>
        internal JavaClassDescriptor[] HierarchyArray()
        {
            if (hierarchy != null && IsChainComplete()) return hierarchy;
            var chain = new List<JavaClassDescriptor>();
            for (var d = this; d != null; d = d.SuperClass)
            {
                if (chain.Count > JavaObjectStream.MaxHierarchyDepth)
                    throw new JavaStreamFormatException(
                        "Class hierarchy of " + Name + " is deeper than " +
                        JavaObjectStream.MaxHierarchyDepth + ".", -1);
                chain.Add(d);
            }
            chain.Reverse();
            var result = chain.ToArray();
            if (IsChainComplete()) hierarchy = result;
            return result;
        }

        internal IReadOnlyList<string> FieldNameList()
        {
            if (fieldNames == null)
            {
                var values = new string[Fields.Count];
                for (var i = 0; i < values.Length; i++) values[i] = Fields[i].Name;
                fieldNames = new System.Collections.ObjectModel.ReadOnlyCollection<string>(values);
            }
            return fieldNames;
        }

        public override string ToString()
        {
            return IsProxy ? "proxy(" + string.Join(",", ProxyInterfaces) + ")" : Name;
        }
    }

    /// <summary>
    /// One class's slice of an object's serialized state (<c>javaclassdata</c>).
    /// <see cref="Fields"/> holds the values the class declared itself, keyed by
    /// name; <see cref="FieldNames"/> gives their declared order.
    /// </summary>
    public sealed class JavaClassData
    {
        private static readonly IReadOnlyList<object> NoContents = new object[0];
        private static readonly IReadOnlyDictionary<string, object> NoFields =
            new System.Collections.ObjectModel.ReadOnlyDictionary<string, object>(
                new Dictionary<string, object>(StringComparer.Ordinal));

        internal JavaClassData(JavaClassDescriptor descriptor,
            IReadOnlyList<string> fieldNames, IDictionary<string, object> fields,
            IList<object> annotations)
        {
            Descriptor = descriptor;
            FieldNames = fieldNames;
            Fields = fields != null && fields.Count > 0
                ? new System.Collections.ObjectModel.ReadOnlyDictionary<string, object>(fields)
                : NoFields;
            Annotations = annotations != null && annotations.Count > 0
                ? new System.Collections.ObjectModel.ReadOnlyCollection<object>(annotations)
                : NoContents;
        }

        public JavaClassDescriptor Descriptor { get; }

        /// <summary>
        /// The name of the class whose fields are read here. For a proxy class
        /// (<c>javaproxy</c>) this is <c>null</c>, since a proxy has no name.
        /// </summary>
        public string ClassName { get { return Descriptor.Name; } }

        /// <summary>
        /// The declared field names in declaration order, kept separate from
        /// <see cref="Fields"/> so values can be read by position.
        /// </summary>
        public IReadOnlyList<string> FieldNames { get; }

        public IReadOnlyDictionary<string, object> Fields { get; }

        /// <summary>
        /// The annotation written for this class — normally empty; the
        /// <c>writeObject</c> or externalized data otherwise.
        /// </summary>
        public IReadOnlyList<object> Annotations { get; }
    }

    /// <summary>
    /// A deserialized Java object (<c>javaobject</c>): one entry of
    /// <see cref="ClassData"/> per class in its hierarchy, so a consumer that only
    /// cares about its own slice navigates <c>javaclassdata</c> by class name and
    /// ignores what belongs to the rest of the chain.
    /// </summary>
    public sealed class JavaObject
    {
        private readonly List<JavaClassData> classData;

        internal JavaObject(JavaClassDescriptor descriptor)
            : this(descriptor, 0) { }

        internal JavaObject(JavaClassDescriptor descriptor, int classCount)
        {
            Descriptor = descriptor;
            classData = new List<JavaClassData>(classCount);
        }

        public JavaClassDescriptor Descriptor { get; }
        public string ClassName { get { return Descriptor.Name; } }

        public IReadOnlyList<JavaClassData> ClassData { get { return classData; } }

        internal void Add(JavaClassData data) { classData.Add(data); }

        /// <summary>
        /// Reads a field by name, searching the most derived class first.
        /// </summary>
        public bool TryGetField(string name, out object value)
        {
            for (var i = classData.Count - 1; i >= 0; i--)
                if (classData[i].Fields.TryGetValue(name, out value)) return true;
            value = null;
            return false;
        }

        public bool HasField(string name) { object ignored; return TryGetField(name, out ignored); }

        /// <summary>
        /// Every annotation in the object's hierarchy, most base first and in
        /// stream order within a class.
        /// </summary>
        public IReadOnlyList<object> AllAnnotations()
        {
            var all = new List<object>();
            foreach (var data in classData) all.AddRange(data.Annotations);
            return all;
        }

        /// <summary>
        /// The <c>javaclassdata</c> slice for the named class, or <c>null</c>.
        /// </summary>
        public JavaClassData GetClassData(string className)
        {
            foreach (var data in classData)
                if (string.Equals(data.ClassName, className, StringComparison.Ordinal))
                    return data;
            return null;
        }

        public override string ToString() { return ClassName; }
    }

    /// <summary>
    /// A deserialized Java array (<c>javaarray</c>). The kind of values it holds
    /// is fixed by <see cref="ElementType"/>, the JNI-style component code in the
    /// class name.
    /// </summary>
    public sealed class JavaArray
    {
        private System.Array values;

        internal JavaArray(JavaClassDescriptor descriptor, char elementType)
        {
            Descriptor = descriptor;
            ElementType = elementType;
        }

        public JavaClassDescriptor Descriptor { get; }

        /// <summary>
        /// One of <c>B C S I J F D Z</c> for primitive elements, or <c>L</c> / <c>[</c>
        /// for object elements.
        /// </summary>
        public char ElementType { get; }

        /// <summary>
        /// Element count, bounded by the stream length when read.
        /// </summary>
        public int Length { get { return values == null ? 0 : values.Length; } }

        internal void SetValues(System.Array array) { values = array; }

        public object this[int index] { get { return values.GetValue(index); } }

        /// <summary>The values as a <c>char[]</c> (element type <c>C</c>), else <c>null</c>.</summary>
        public char[] ToCharArray() { return Copy<char>(); }

        /// <summary>The values as a <c>short[]</c> (element type <c>S</c>), else <c>null</c>.</summary>
        public short[] ToInt16Array() { return Copy<short>(); }

        /// <summary>The values as an <c>int[]</c> (element type <c>I</c>), else <c>null</c>.</summary>
        public int[] ToInt32Array() { return Copy<int>(); }

        /// <summary>The values as a <c>long[]</c> (element type <c>J</c>), else <c>null</c>.</summary>
        public long[] ToInt64Array() { return Copy<long>(); }

        /// <summary>The element bytes as a <c>byte[]</c> (element type <c>B</c>), else <c>null</c>.</summary>
        public byte[] ToByteArray() { return Copy<byte>(); }

        /// <summary>
        /// The values as an <c>object[]</c> (object element types), each element
        /// kept in its decoded form, else <c>null</c>.
        /// </summary>
        public object[] ToObjectArray() { return Copy<object>(); }

        private T[] Copy<T>()
        {
            var typed = values as T[];
            return typed == null ? null : (T[])typed.Clone();
        }

        public override string ToString() { return Descriptor.Name + "[" + Length + "]"; }
    }

    /// <summary>
    /// A deserialized Java enum constant (<c>javaenum</c>), shown as
    /// <c>ClassName.CONSTANT_NAME</c>.
    /// </summary>
    public sealed class JavaEnumValue
    {
        internal JavaEnumValue(JavaClassDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public JavaClassDescriptor Descriptor { get; }

        /// <summary>The constant name from <c>javaenum.constantName</c>.</summary>
        public string Name { get; internal set; }

        public override string ToString() { return Descriptor.Name + "." + Name; }
    }

    /// <summary>
    /// A deserialized <c>java.lang.Class</c> reference (<c>javaclass</c>).
    /// </summary>
    public sealed class JavaClassValue
    {
        internal JavaClassValue(JavaClassDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public JavaClassDescriptor Descriptor { get; }
    }

    /// <summary>
    /// A deserialized block of plain data (<c>javablockdata</c>), as written
    /// at top level or inside an object's annotation.
    /// </summary>
    public sealed class JavaBlockData
    {
        private readonly byte[] data;

        internal JavaBlockData(byte[] data)
        {
            this.data = data;
        }

        public int Length { get { return data.Length; } }

        /// <summary>A copy of the block's bytes.</summary>
        public byte[] ToArray() { return (byte[])data.Clone(); }

        /// <summary>
        /// A big-endian signed 32-bit integer at the given byte offset.
        /// </summary>
        public int ReadInt32(int offset)
        {
            if (offset < 0 || offset > data.Length - 4) throw new ArgumentOutOfRangeException("offset");
            return (data[offset] << 24) | (data[offset + 1] << 16) |
                (data[offset + 2] << 8) | data[offset + 3];
        }

        /// <summary>
        /// A big-endian signed 64-bit integer at the given byte offset.
        /// </summary>
        public long ReadInt64(int offset)
        {
            if (offset < 0 || offset > data.Length - 8) throw new ArgumentOutOfRangeException("offset");
            long value = 0;
            for (var i = 0; i < 8; i++) value = (value << 8) | data[offset + i];
            return value;
        }

        public override string ToString() { return "block[" + data.Length + "]"; }
    }
}
