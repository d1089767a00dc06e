/*
 * Parses a Java serialization stream held in a byte array into .NET values: strings, objects,
 * arrays, enums, class tokens and block data. A static front end checks the arguments, caps the
 * depth and sizes an item budget from the input length, then hands one private Reader the whole
 * array. The Reader walks the bytes recursively with one shared cursor and a back-reference table,
 * so items must be read strictly in stream order. Every length read from the stream is checked
 * against the bytes left before anything is allocated. Nesting depth, thread stack and the item
 * count are all checked as reading goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;

namespace LORVIDEX.Core.EyeSuite
{
    /// <summary>
    /// Raised when a serialized stream is malformed, truncated, uses an
    /// unsupported construct, or exceeds a caller's resource budget. The message
    /// names the byte offset, so a failure lands at a concrete position instead
    /// of a bare <c>EndOfStreamException</c>.
    /// </summary>
    public sealed class JavaStreamFormatException : Exception
    {
        /// <summary>
        /// Public form for malformed input; the limit is always None, so IsResourceExhaustion is
        /// false for exceptions built here.
        /// </summary>
        public JavaStreamFormatException(string message, long offset)
            : this(message, offset, JavaStreamLimit.None) { }

        /// <summary>
        /// A negative offset leaves the message without the byte suffix; otherwise, for example,
        /// offset 12 gives "... (at byte 12)".
        /// </summary>
        internal JavaStreamFormatException(string message, long offset, JavaStreamLimit limit)
            : base(offset >= 0 ? message + " (at byte " + offset + ")" : message)
        {
            Offset = offset;
            Limit = limit;
        }

        public long Offset { get; }

        /// <summary>
        /// <see cref="JavaStreamLimit.None"/> for a malformed stream; a set value
        /// names the resource limit that aborted the read.
        /// </summary>
        public JavaStreamLimit Limit { get; }

        /// <summary>
        /// <c>true</c> when the read ran the calling thread's stack low
        /// (<c>RuntimeHelpers.EnsureSufficientExecutionStack</c>) and was
        /// rejected instead of overflowing.
        /// </summary>
        public bool IsResourceExhaustion { get { return Limit == JavaStreamLimit.Stack; } }
    }

    /// <summary>
    /// Caller-supplied bounds on one stream read. The defaults mean what
    /// <see cref="JavaObjectStream.ReadAll(byte[])"/> means. The effective depth is
    /// <c>Math.Min(MaxDepth, JavaObjectStream.MaxAllowedDepth)</c>.
    /// </summary>
    public sealed class JavaStreamLimits
    {
        /// <summary>Maximum nesting depth; the effective limit is capped at 64.</summary>
        public int MaxDepth { get; set; } = JavaObjectStream.DefaultMaxDepth;

        /// <summary>
        /// The per-input-byte produced-item allowance, so a generative hostile
        /// stream is rejected in time proportional to its own size.
        /// </summary>
        public int NodesPerInputByte { get; set; } = 4;

        /// <summary>
        /// The constant part of the produced-item allowance.
        /// </summary>
        public int BaseNodes { get; set; } = 4096;

        /// <summary>
        /// The absolute ceiling on produced items per read, independent of input
        /// size.
        /// </summary>
        public long MaxNodes { get; set; } = 1000000;

        /// <summary>
        /// Scales the allowance with the input: at the defaults a 100-byte stream gets min(1000000,
        /// 4 * 100 + 4096) = 4496 items. Negative settings count as zero, so a negative MaxNodes
        /// gives a budget of 0 and the first charge fails.
        /// </summary>
        internal long BudgetFor(int inputLength)
        {
            unchecked
            {
                // The per-byte factor is widened to long before multiplying, so int.MaxValue bytes
                // times a large factor still fits.
                long product = (long)Math.Max(0, NodesPerInputByte) * inputLength + Math.Max(0, BaseNodes);
                return Math.Min(Math.Max(0L, MaxNodes), product);
            }
        }
    }

    /// <summary>
    /// A reader for one Java-serialized stream: navigate it as objects without
    /// reproducing <c>ObjectInputStream</c>.
    /// The header is checked up front; a stream with no leading magic or version is
    /// malformed rather than guessed at.
    /// </summary>
    public static class JavaObjectStream
    {
        /// <summary><c>STREAM_MAGIC</c> — the two header bytes <c>0xACED</c>.</summary>
        public const ushort StreamMagic = 0xACED;

        /// <summary><c>STREAM_VERSION</c> — the supported version (5).</summary>
        public const ushort StreamVersion = 5;

        /// <summary>
        /// The default ceiling on object nesting.
        /// </summary>
        public const int DefaultMaxDepth = 64;

        /// <summary>
        /// The hard ceiling on object nesting, enforced regardless of any
        /// caller-supplied <see cref="JavaStreamLimits.MaxDepth"/>.
        /// </summary>
        public const int MaxAllowedDepth = 64;

        /// <summary>
        /// The hard ceiling on a Java class's superclass chain.
        /// </summary>
        public const int MaxHierarchyDepth = 64;

        // ObjectStreamConstants type codes.
        internal const byte TC_NULL = 0x70;
        internal const byte TC_REFERENCE = 0x71;
        internal const byte TC_CLASSDESC = 0x72;
        internal const byte TC_OBJECT = 0x73;
        internal const byte TC_STRING = 0x74;
        internal const byte TC_ARRAY = 0x75;
        internal const byte TC_CLASS = 0x76;
        internal const byte TC_BLOCKDATA = 0x77;
        internal const byte TC_ENDBLOCKDATA = 0x78;
        internal const byte TC_RESET = 0x79;
        internal const byte TC_BLOCKDATALONG = 0x7A;
        internal const byte TC_EXCEPTION = 0x7B;
        internal const byte TC_LONGSTRING = 0x7C;
        internal const byte TC_PROXYCLASSDESC = 0x7D;
        internal const byte TC_ENUM = 0x7E;

        /// <summary>
        /// Handles are numbered from this value upward in the order items are registered, and
        /// Handle subtracts it to index the table.
        /// </summary>
        internal const int BaseWireHandle = 0x007E0000; // 8257536: first handle of a stream

        /// <summary>
        /// Reads every top-level item — object, array, string, class token, or
        /// block data — in stream order. A <c>TC_RESET</c> clears the
        /// back-reference table, so a back-reference afterwards starts again at
        /// <c>0x007E0000</c>.
        /// </summary>
        public static IReadOnlyList<object> ReadAll(byte[] data)
            { return ReadAll(data, new JavaStreamLimits()); }

        /// <summary>
        /// Reads every top-level item with a caller-bounded nesting depth; a
        /// deeper stream is rejected with a <see cref="JavaStreamFormatException"/>.
        /// </summary>
        public static IReadOnlyList<object> ReadAll(byte[] data, int maxDepth)
        {
            // Rejects the bad depth here, before a limits object is built, so the exception names
            // this parameter.
            if (maxDepth < 1) throw new ArgumentOutOfRangeException("maxDepth");
            return ReadAll(data, new JavaStreamLimits { MaxDepth = maxDepth });
        }

        /// <summary>
        /// Reads every top-level item under explicit caller bounds: the
        /// per-input-byte <see cref="JavaStreamLimits.NodesPerInputByte"/> budget
        /// and the absolute item ceiling turn an unbounded generative stream
        /// into a prompt <see cref="JavaStreamFormatException"/> with its Limit
        /// named.
        /// </summary>
        public static IReadOnlyList<object> ReadAll(byte[] data, JavaStreamLimits limits)
        {
            long used;
            return ReadAll(data, limits, out used);
        }

        /// <summary>
        /// The instrumented overload: also reports how many items of the budget
        /// the read charged.
        /// </summary>
        internal static IReadOnlyList<object> ReadAll(byte[] data, JavaStreamLimits limits, out long nodesUsed)
        {
            // One Reader serves a single call; its cursor, handle table and counters are never
            // reused.
            var reader = NewReader(data, limits);
            var result = reader.ReadAll();
            nodesUsed = reader.NodesUsed;
            return result;
        }

        /// <summary>
        /// Reads the first top-level item after any leading resets.
        /// </summary>
        public static object ReadFirst(byte[] data)
            { return ReadFirst(data, new JavaStreamLimits()); }

        /// <summary>
        /// <see cref="ReadFirst(byte[])"/> under explicit caller bounds.
        /// </summary>
        public static object ReadFirst(byte[] data, JavaStreamLimits limits)
        {
            long used;
            return ReadFirst(data, limits, out used);
        }

        internal static object ReadFirst(byte[] data, JavaStreamLimits limits, out long nodesUsed)
        {
            var reader = NewReader(data, limits);
            var value = reader.ReadFirst();
            nodesUsed = reader.NodesUsed;
            return value;
        }

        /// <summary>
        /// Validates in the same order for every public overload, so a null array fails before a
        /// null limits object. The depth is clamped to 64 even when the caller asks for more.
        /// </summary>
        private static Reader NewReader(byte[] data, JavaStreamLimits limits)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (limits == null) throw new ArgumentNullException("limits");
            if (limits.MaxDepth < 1)
                throw new ArgumentOutOfRangeException("limits", "MaxDepth must be at least 1.");
            return new Reader(data, Math.Min(limits.MaxDepth, MaxAllowedDepth), limits.BudgetFor(data.Length));
        }

        /// <summary>
        /// Holds all the per-read state: the input, the cursor, the handle table, the current
        /// depth, the items charged and the bytes promised to open arrays. Every read method
        /// advances the shared cursor, so callers must invoke them in exact wire order.
        /// </summary>
        private sealed class Reader
        {
            private readonly byte[] bytes;
            private readonly int maxDepth;
            private readonly long nodeBudget;
            /// <summary>
            /// The back-reference table: index i holds the item whose wire handle is BaseWireHandle
            /// + i. It is emptied on each TC_RESET.
            /// </summary>
            private readonly List<object> handles = new List<object>();
            /// <summary>
            /// Offset of the next unread byte; only ever moves forward.
            /// </summary>
            private int position;
            /// <summary>
            /// The current recursion level, raised by Enter and lowered in the finally blocks of
            /// Object and ClassDesc.
            /// </summary>
            private int depth;
            /// <summary>
            /// Running total of charged items, compared with nodeBudget on every Charge.
            /// </summary>
            private long nodes;
            /// <summary>
            /// Bytes held back for object-array elements not yet read, one byte each, since every
            /// element needs at least its type code. Available subtracts this figure.
            /// </summary>
            private long promised;

            internal Reader(byte[] bytes, int maxDepth, long nodeBudget)
            {
                this.bytes = bytes;
                this.maxDepth = maxDepth;
                this.nodeBudget = nodeBudget;
            }

            internal long NodesUsed { get { return nodes; } }

            /// <summary>
            /// Reads top-level items until the cursor reaches the end of the array, so trailing
            /// bytes that do not form a complete item raise an exception.
            /// </summary>
            internal IReadOnlyList<object> ReadAll()
            {
                Header();
                var items = new List<object>();
                while (position < bytes.Length)
                {
                    // A top-level reset is consumed without producing an item and clears the
                    // handle table, so later references number from the base again.
                    if (bytes[position] == TC_RESET)
                    {
                        position++;
                        handles.Clear();
                        continue;
                    }
                    // Each top-level item costs one unit on top of whatever its own contents
                    // charge.
                    Charge();
                    items.Add(Content());
                }
                return items;
            }

            /// <summary>
            /// Stops after the first item; any bytes that follow it are never examined.
            /// </summary>
            internal object ReadFirst()
            {
                Header();
                while (position < bytes.Length && bytes[position] == TC_RESET)
                {
                    position++;
                    handles.Clear();
                }
                // A stream made only of the header and resets is rejected rather than returning
                // null, so a null result always means an explicit TC_NULL.
                if (position >= bytes.Length) throw Format("The stream holds no objects.", position);
                return Content();
            }

            /// <summary>
            /// Reads the magic at offset 0 and the version at offset 2 through the normal cursor,
            /// leaving position at 4.
            /// </summary>
            private void Header()
            {
                // The length test runs first, so a stream of fewer than 4 bytes fails with the
                // magic message instead of an early-end message from U16.
                if (bytes.Length < 4 || U16() != StreamMagic)
                    throw Format("Not a Java serialization stream (magic 0xACED missing).", 0);
                var version = U16();
                if (version != StreamVersion)
                    throw Format("Unsupported Java serialization stream version " + version + ".", 2);
            }

            /// <summary>
            /// Block data may appear only at top level or inside annotations; everywhere else
            /// Object is called directly, so a block marker there reaches its default case and is
            /// rejected.
            /// </summary>
            private object Content()
            {
                var typeCode = Peek();
                // Short block form: one unsigned length byte, so 0 to 255 payload bytes.
                if (typeCode == TC_BLOCKDATA)
                {
                    position++;
                    Charge();
                    return new JavaBlockData(Take(U8()));
                }
                // Long block form: a four-byte signed length. A value with the top bit set reads
                // as negative and is rejected, and the offset reported points back at the length
                // bytes.
                if (typeCode == TC_BLOCKDATALONG)
                {
                    position++;
                    var length = I32();
                    if (length < 0) throw Format("Negative block data length " + length + ".", position - 4);
                    Charge();
                    return new JavaBlockData(Take(length));
                }
                return Object();
            }

            /// <summary>
            /// Reads one item of any object kind, charging one depth level for the duration.
            /// Strings, class tokens, arrays, enums and objects get a handle as they are read,
            /// while null and references do not.
            /// </summary>
            private object Object()
            {
                // Called outside the try because Enter undoes its own increment when it throws,
                // and the finally must not lower the depth a second time.
                Enter();
                try
                {
                    var start = position;
                    var typeCode = U8();
                    switch (typeCode)
                    {
                        case TC_NULL:
                            return null;
                        case TC_REFERENCE:
                            return Handle(start);
                        case TC_STRING:
                            {
                                var value = Utf(U16());
                                NewHandle(value);
                                return value;
                            }
                        case TC_LONGSTRING:
                            {
                                var length = I64();
                                if (length < 0 || length > Available)
                                    throw Format("Long string length " + length +
                                        " is outside the stream.", position - 8);
                                var value = Utf((int)length);
                                NewHandle(value);
                                return value;
                            }
                        case TC_CLASSDESC:
                        case TC_PROXYCLASSDESC:
                            // Rewinds to the type code so ClassDesc reads it again. Its own Enter
                            // makes a descriptor one level deeper than the item that holds it.
                            position = start;
                            return ClassDesc();
                        case TC_CLASS:
                            {
                                // The descriptor is read first and the class token's handle comes
                                // after it, so the token's handle number follows the handles of
                                // any new descriptors.
                                var value = new JavaClassValue(RequiredClassDesc(start));
                                NewHandle(value);
                                return value;
                            }
                        case TC_ARRAY:
                            return NewArray(start);
                        case TC_ENUM:
                            {
                                // The enum value is registered before its constant name is read,
                                // so the name string takes the next handle number after it.
                                var descriptor = RequiredClassDesc(start);
                                var value = new JavaEnumValue(descriptor);
                                NewHandle(value);
                                var constantStart = position;
                                // The constant name may be a new string or a reference to an
                                // earlier one; anything else, including null, is rejected.
                                var constant = Object() as string;
                                if (constant == null)
                                    throw Format("Enum constant of " + descriptor.Name +
                                        " has no name string.", constantStart);
                                value.Name = constant;
                                return value;
                            }
                        case TC_OBJECT:
                            return NewObject(start);
                        // A reset inside an item clears the table and reads the next item in its
                        // place, one level deeper.
                        case TC_RESET:
                            handles.Clear();
                            return Object();
                        case TC_EXCEPTION:
                            throw Format("The stream holds a serialized exception (the writer failed part-way).", start);
                        case TC_ENDBLOCKDATA:
                            throw Format("Unexpected end-of-block marker.", start);
                        default:
                            throw Format("Unknown type code 0x" + typeCode.ToString("X2") + ".", start);
                    }
                }
                finally
                {
                    // Runs for every path that got past Enter, including exceptions, so depth
                    // comes back to the caller's level.
                    depth--;
                }
            }

            /// <summary>
            /// Builds the object, registers it, then reads each class's data in the order given by
            /// HierarchyArray. Fields that point back to this object therefore resolve to the
            /// instance under construction.
            /// </summary>
            private JavaObject NewObject(int start)
            {
                var descriptor = RequiredClassDesc(start);
                // A descriptor reached by reference while it is still being read (IsComplete not
                // yet set) cannot describe an instance.
                if (!descriptor.IsChainComplete())
                    throw Format("Object of class " + descriptor + " whose descriptor is still being read.", start);
                if (descriptor.IsProxy && descriptor.SuperClass == null)
                    throw Format("Object of a proxy class without a superclass descriptor.", start);
                if (descriptor.IsEnum)
                    throw Format("Enum class " + descriptor.Name + " written as a plain object.", start);
                // SetSuperClass has already bounded the chain at 64 ancestors, so this array stays
                // small.
                var chain = descriptor.HierarchyArray();
                // Costs one plus four per class in the hierarchy: a three-class chain charges 13,
                // and NewHandle adds one more.
                Charge(1 + 4L * chain.Length);
                var value = new JavaObject(descriptor, chain.Length);
                NewHandle(value);
                foreach (var classDescriptor in chain)
                {
                    Dictionary<string, object> fields = null;
                    List<object> annotation = null;
                    // Externalizable classes carry only an annotation, closed by TC_ENDBLOCKDATA,
                    // and no field values.
                    if (classDescriptor.IsExternalizable)
                    {
                        // Without the block-data flag the bytes have no end marker to look for, so
                        // the class is rejected rather than guessed at.
                        if ((classDescriptor.Flags & JavaClassDescriptor.BlockDataFlag) == 0)
                            throw Format("Externalizable class " + classDescriptor.Name +
                                " was written without block data (protocol 1).", position);
                        annotation = Annotation();
                    }
                    else if (classDescriptor.IsSerializable)
                    {
                        // Values come in descriptor order, each decoded from its type code, and
                        // are stored by name with ordinal comparison. A repeated field name keeps
                        // the last value read.
                        if (classDescriptor.Fields.Count > 0)
                        {
                            Charge(classDescriptor.Fields.Count);
                            fields = new Dictionary<string, object>(classDescriptor.Fields.Count, StringComparer.Ordinal);
                            foreach (var fieldDescriptor in classDescriptor.Fields)
                                fields[fieldDescriptor.Name] = Value(fieldDescriptor.TypeCode);
                        }
                        // Extra data from a custom write method follows the declared fields and
                        // runs to its end marker.
                        if (classDescriptor.HasWriteMethod) annotation = Annotation();
                    }
                    // A class that is neither serializable nor externalizable gets an entry with
                    // no fields and no annotation, and no bytes are read for it.
                    value.Add(new JavaClassData(classDescriptor,
                        fields == null ? NoNames : classDescriptor.FieldNameList(), fields, annotation));
                }
                return value;
            }

            /// <summary>
            /// Registers the array before reading its length or elements, so an element may refer
            /// back to the array itself.
            /// </summary>
            private JavaArray NewArray(int start)
            {
                var descriptor = RequiredClassDesc(start);
                var name = descriptor.Name;
                // Requires a signature such as "[I" or "[Ljava.lang.String;". Only the second
                // character sets how elements are decoded.
                if (name == null || name.Length < 2 || name[0] != '[' || !IsTypeCode(name[1]))
                    throw Format("Array class name '" + name + "' is not an array signature.", start);
                var elementType = name[1];
                var value = new JavaArray(descriptor, elementType);
                NewHandle(value);
                var lengthOffset = position;
                var length = I32();
                // Object and nested-array elements count one byte each, the least a type code
                // needs; booleans and bytes also count one.
                var size = ElementSize(elementType);
                // Bounds the count before allocating: with 100 bytes available, a long array may
                // hold at most 100 / 8 = 12 elements.
                if (length < 0 || length > Available / size)
                    throw Format("Array length " + length + " of " + name +
                        " is more than the rest of the stream can hold.", lengthOffset);

                switch (elementType)
                {
                    // Byte arrays are copied in one block rather than element by element.
                    case 'B':
                        value.SetValues(Take(length));
                        break;
                    case 'C':
                        {
                            var elements = new char[length];
                            for (var i = 0; i < length; i++) elements[i] = (char)U16();
                            value.SetValues(elements);
                        }
                        break;
                    case 'S':
                        {
                            var elements = new short[length];
                            for (var i = 0; i < length; i++) elements[i] = (short)U16();
                            value.SetValues(elements);
                        }
                        break;
                    case 'I':
                        {
                            var elements = new int[length];
                            for (var i = 0; i < length; i++) elements[i] = I32();
                            value.SetValues(elements);
                        }
                        break;
                    case 'J':
                        {
                            var elements = new long[length];
                            for (var i = 0; i < length; i++) elements[i] = I64();
                            value.SetValues(elements);
                        }
                        break;
                    case 'F':
                        {
                            var elements = new float[length];
                            for (var i = 0; i < length; i++) elements[i] = Float();
                            value.SetValues(elements);
                        }
                        break;
                    case 'D':
                        {
                            var elements = new double[length];
                            for (var i = 0; i < length; i++) elements[i] = Double();
                            value.SetValues(elements);
                        }
                        break;
                    case 'Z':
                        {
                            var elements = new bool[length];
                            for (var i = 0; i < length; i++) elements[i] = U8() != 0;
                            value.SetValues(elements);
                        }
                        break;
                    // Object elements are read recursively, each through Object at one more level
                    // of depth.
                    default:
                        Charge(length);
                        var objects = new object[length];
                        value.SetValues(objects);
                        // Reserves one byte for each element up front, then releases one just
                        // before each element is read. While element i is being read, the
                        // reservation covers only the length - i - 1 elements still to come.
                        promised += length;
                        for (var i = 0; i < length; i++) { promised--; objects[i] = Object(); }
                        break;
                }
                return value;
            }

            /// <summary>
            /// Collects items until the end-of-block marker. Peek throws if the stream ends first,
            /// so a missing marker is reported rather than looped on.
            /// </summary>
            private List<object> Annotation()
            {
                var contents = new List<object>();
                while (Peek() != TC_ENDBLOCKDATA)
                {
                    Charge();
                    contents.Add(Content());
                }
                // Consumed here so that the caller resumes on the byte after the annotation.
                position++; // the end-of-block marker
                return contents;
            }

            /// <summary>
            /// Uses the same rules as ClassDesc but turns an explicit TC_NULL into an error that
            /// names the owning item's offset.
            /// </summary>
            private JavaClassDescriptor RequiredClassDesc(int ownerStart)
            {
                var start = position;
                var descriptor = ClassDesc();
                if (descriptor == null)
                    throw Format("Missing class descriptor for the item at byte " + ownerStart + ".", start);
                return descriptor;
            }

            /// <summary>
            /// Reads a descriptor reference, a new descriptor, a proxy descriptor or null; any
            /// other type code is an error.
            /// </summary>
            private JavaClassDescriptor ClassDesc()
            {
                Enter();
                try
                {
                    var start = position;
                    var typeCode = U8();
                    switch (typeCode)
                    {
                        case TC_NULL:
                            return null;
                        case TC_REFERENCE:
                            // A reference is accepted here only if it resolves to a descriptor; a
                            // string or object at that handle is rejected.
                            return Handle(start) as JavaClassDescriptor ??
                                throw Format("Reference where a class descriptor belongs points at something else.", start);
                        case TC_CLASSDESC:
                            return NewClassDesc();
                        case TC_PROXYCLASSDESC:
                            return NewProxyClassDesc();
                        default:
                            throw Format("Expected a class descriptor, found type code 0x" + typeCode.ToString("X2") + ".", start);
                    }
                }
                finally
                {
                    depth--;
                }
            }

            /// <summary>
            /// Field order: name, serial version UID, then flags, field count and fields. The
            /// handle is added before the flags, after the name and UID, so references inside the
            /// annotation or superclass can resolve to this descriptor.
            /// </summary>
            private JavaClassDescriptor NewClassDesc()
            {
                var name = Utf(U16());
                var serialVersionUid = I64();
                var value = new JavaClassDescriptor(name, serialVersionUid);
                NewHandle(value);
                value.Flags = U8();
                var fieldCountOffset = position;
                var fieldCount = U16();
                // Each field takes at least three bytes, so with 30 bytes left at most 10 fields
                // pass.
                if (fieldCount > Available / 3) // type + length + at least one name byte, per field
                    throw Format("Field count " + fieldCount + " of " + name +
                        " is outside the stream.", fieldCountOffset);
                // Charges two for the descriptor itself and one per field.
                Charge(2 + fieldCount);
                var fields = new List<JavaFieldDescriptor>(fieldCount);
                for (var i = 0; i < fieldCount; i++)
                {
                    var typeOffset = position;
                    var typeCode = (char)U8();
                    if (!IsTypeCode(typeCode))
                        throw Format("Field type code '" + typeCode + "' in " + name +
                            " is not a Java type.", typeOffset);
                    var fieldName = Utf(U16());
                    string typeName = null;
                    // Object and array fields carry a type signature string, which may be new or a
                    // back-reference.
                    if (typeCode == 'L' || typeCode == '[')
                    {
                        var typeNameOffset = position;
                        typeName = Object() as string;
                        if (typeName == null)
                            throw Format("Object field " + name + "." + fieldName +
                                " has no type string.", typeNameOffset);
                    }
                    fields.Add(new JavaFieldDescriptor(typeCode, fieldName, typeName));
                }
                value.Fields = fields;
                // The annotation and then the superclass are read before the descriptor is marked
                // complete, so an instance of this class met in either of them fails in NewObject.
                value.Annotations = Annotation();
                SetSuperClass(value);
                value.IsComplete = true;
                return value;
            }

            /// <summary>
            /// A proxy descriptor has no name and a UID of zero; it carries interface names, an
            /// annotation and a superclass descriptor.
            /// </summary>
            private JavaClassDescriptor NewProxyClassDesc()
            {
                var value = new JavaClassDescriptor(null, 0) { IsProxy = true };
                NewHandle(value);
                var countOffset = position;
                var interfaceCount = I32();
                // Each interface name needs at least its two-byte length prefix, which bounds the
                // count by half of the bytes left.
                if (interfaceCount < 0 || interfaceCount > Available / 2)
                    throw Format("Proxy interface count " + interfaceCount +
                        " is outside the stream.", countOffset);
                Charge(2 + interfaceCount);
                var interfaces = new List<string>(interfaceCount);
                for (var i = 0; i < interfaceCount; i++) interfaces.Add(Utf(U16()));
                value.ProxyInterfaces = interfaces;
                value.Annotations = Annotation();
                SetSuperClass(value);
                value.IsComplete = true;
                return value;
            }

            /// <summary>
            /// Reads the superclass descriptor and walks its ancestry before linking it.
            /// </summary>
            private void SetSuperClass(JavaClassDescriptor desc)
            {
                var start = position;
                var superClass = ClassDesc();
                var count = 0;
                for (var entry = superClass; entry != null; entry = entry.SuperClass)
                {
                    // Fails when the chain leads back to the descriptor being built, or when it
                    // reaches a 65th ancestor. A chain that reaches an earlier descriptor with no
                    // superclass stops normally.
                    if (!ReferenceEquals(entry, desc) && ++count <= MaxHierarchyDepth) continue;

                    throw Format("Superclass chain of " + desc + " is cyclic or deeper than " +
                        MaxHierarchyDepth + ".", start);
                }
                desc.SuperClass = superClass;
            }

            /// <summary>
            /// Primitive codes read a fixed number of raw bytes; 'L' and '[' read a full item, null
            /// included.
            /// </summary>
            private object Value(char typeCode)
            {
                switch (typeCode)
                {
                    // Java bytes are signed, so 0xFF becomes -1.
                    case 'B': return (sbyte)U8();
                    case 'C': return (char)U16();
                    case 'D': return Double();
                    case 'F': return Float();
                    case 'I': return I32();
                    case 'J': return I64();
                    case 'S': return (short)U16();
                    case 'Z': return U8() != 0;
                    default: return Object();
                }
            }

            /// <summary>
            /// The four-byte handle is treated as unsigned. A value below the base wraps to a huge
            /// index and fails the same check as one above the table; for example, 0x007E0002 gives
            /// index 2.
            /// </summary>
            private object Handle(int referenceStart)
            {
                var handle = unchecked((uint)I32());
                var index = handle - BaseWireHandle;
                if (index >= (uint)handles.Count)
                    throw Format("Back-reference 0x" + handle.ToString("X8") +
                        " names no earlier item.", referenceStart);
                return handles[(int)index];
            }

            /// <summary>
            /// Every registered item also costs one unit of the budget.
            /// </summary>
            private void NewHandle(object value)
            {
                Charge();
                handles.Add(value); // the JVM table runs from 0x007E0000
            }

            /// <summary>
            /// Fails as soon as the running total passes the budget, before the charged item is
            /// built. The offset reported is the cursor at that moment.
            /// </summary>
            private void Charge(long count = 1)
            {
                nodes += count;
                if (nodes > nodeBudget)
                    throw Format("The stream describes more than " + nodeBudget +
                        " items, more than its " + bytes.Length + " bytes can honestly hold.",
                        position, JavaStreamLimit.Budget);
            }

            /// <summary>
            /// Enforces the configured depth first and then the real stack. Each failure path
            /// undoes its own increment before throwing.
            /// </summary>
            private void Enter()
            {
                if (++depth > maxDepth)
                {
                    depth--;
                    throw Format("Objects nest deeper than " + maxDepth + ".", position, JavaStreamLimit.Depth);
                }
                try
                {
                    // A thread with a small stack can run out before the depth
                    // guard above trips; a StackOverflowException cannot be
                    // caught, so the condition is turned into a recoverable
                    // JavaStreamFormatException instead.
                    RuntimeHelpers.EnsureSufficientExecutionStack();
                }
                catch (InsufficientExecutionStackException)
                {
                    depth--;
                    throw Format("This thread ran low on stack reading objects nested " + depth +
                        " deep.", position, JavaStreamLimit.Stack);
                }
            }

            /// <summary>
            /// Java field type codes: the eight primitives, 'L' for objects and '[' for arrays.
            /// </summary>
            private static bool IsTypeCode(char c)
                { return c == 'B' || c == 'C' || c == 'D' || c == 'F' || c == 'I' ||
                    c == 'J' || c == 'S' || c == 'Z' || c == 'L' || c == '['; }

            /// <summary>
            /// Byte width per element on the wire. Byte, boolean and reference elements all fall
            /// through to one.
            /// </summary>
            private static int ElementSize(char typeCode)
            {
                switch (typeCode)
                {
                    case 'C': case 'S': return 2;
                    case 'I': case 'F': return 4;
                    case 'D': case 'J': return 8;
                    default: return 1;
                }
            }

            /// <summary>
            /// Bytes left after the cursor minus those reserved for unread array elements, so a
            /// nested read cannot take space that later elements need.
            /// </summary>
            private long Available { get { return bytes.Length - position - promised; } }

            private byte Peek()
            {
                if (position >= bytes.Length) throw Format("The stream ends early.", position);
                return bytes[position];
            }

            private byte U8() { Need(1); return bytes[position++]; }

            /// <summary>
            /// Big-endian and unsigned, giving 0 to 65535; callers cast to char or short where Java
            /// wants those.
            /// </summary>
            private int U16() { Need(2); var value = (bytes[position] << 8) | bytes[position + 1]; position += 2; return value; }

            private int I32()
            {
                // Big-endian: bytes 00 00 01 02 give 258. The first byte's top bit ends up as the
                // sign bit.
                Need(4); var value = (bytes[position] << 24) | (bytes[position + 1] << 16) |
                    (bytes[position + 2] << 8) | bytes[position + 3]; position += 4; return value;
            }

            /// <summary>
            /// Folds eight bytes big-endian, shifting the most significant byte in first.
            /// </summary>
            private long I64() { Need(8); var value = 0L; for (var i = 0; i < 8; i++) value = (value << 8) | bytes[position + i]; position += 8; return value; }

            /// <summary>
            /// The bytes come back in machine order and are read back in that same order, so the
            /// bit pattern of the wire value is kept.
            /// </summary>
            private float Float() { return BitConverter.ToSingle(BitConverter.GetBytes(I32()), 0); }
            private double Double() { return BitConverter.Int64BitsToDouble(I64()); }

            /// <summary>
            /// Every primitive read goes through this check, so no read can run past the bytes or
            /// into space reserved for open arrays.
            /// </summary>
            private void Need(int count)
            {
                // Picks the message: plain truncation when the bytes are missing, and a separate
                // message when they exist but are promised to array elements.
                if (count > Available) // bytes already promised to open arrays do not count
                    throw Format(count > bytes.Length - position
                        ? "The stream ends early (" + count + " more bytes needed)."
                        : "The stream is shorter than the arrays it opened say.", position);
            }

            /// <summary>
            /// Copies the bytes into a new array, so the result does not share storage with the
            /// input.
            /// </summary>
            private byte[] Take(int count)
            {
                Need(count);
                var value = new byte[count];
                Buffer.BlockCopy(bytes, position, value, 0, count);
                position += count;
                return value;
            }

            // DataInput.readUTF-style decoding: one- to three-byte sequences;
            // a malformed sequence yields U+FFFD.
            private string Utf(int length)
            {
                Need(length); // before the buffer: a string longer than the stream fails here, not in an allocation
                var end = position + length;
                var text = new StringBuilder(length);
                while (position < end)
                {
                    var c = bytes[position];
                    if (c < 0x80)
                    {
                        text.Append((char)c);
                        position += 1;
                    }
                    else if ((c & 0xE0) == 0xC0 && position + 1 < end &&
                        (bytes[position + 1] & 0xC0) == 0x80)
                    {
                        // Two-byte form: C3 A9 gives (0x03 << 6) | 0x29 = 0xE9, which is 'é'. Java
                        // writes U+0000 as C0 80, which decodes back to 0.
                        text.Append((char)(((c & 0x1F) << 6) | (bytes[position + 1] & 0x3F)));
                        position += 2;
                    }
                    else if ((c & 0xF0) == 0xE0 && position + 2 < end &&
                        (bytes[position + 1] & 0xC0) == 0x80 && (bytes[position + 2] & 0xC0) == 0x80)
                    {
                        // Three-byte form, covering the rest of the 16-bit range; surrogate halves
                        // arrive one per sequence.
                        text.Append((char)(((c & 0x0F) << 12) | ((bytes[position + 1] & 0x3F) << 6) |
                            (bytes[position + 2] & 0x3F)));
                        position += 3;
                    }
                    else
                    {
                        // A lead byte with no valid continuation, a truncated sequence or a
                        // four-byte lead consumes one byte and yields one replacement character.
                        text.Append('\uFFFD');
                        position += 1;
                    }
                }
                return text.ToString();
            }

            private static JavaStreamFormatException Format(string message, long offset)
                { return new JavaStreamFormatException(message, offset); }

            private static JavaStreamFormatException Format(string message, long offset, JavaStreamLimit limit)
                { return new JavaStreamFormatException(message, offset, limit); }

            /// <summary>
            /// Shared empty name list for class data that was read without fields.
            /// </summary>
            private static readonly IReadOnlyList<string> NoNames = new string[0];
        }
    }
}
