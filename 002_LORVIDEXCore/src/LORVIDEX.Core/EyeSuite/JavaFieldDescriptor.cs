/*
 * Describes one field of a serialized Java class by its type code, name and referenced class name.
 * Type codes 'L' (object) and '[' (array) count as non-primitive.
 */
namespace LORVIDEX.Core.EyeSuite
{
    public sealed class JavaFieldDescriptor
    {
        internal JavaFieldDescriptor(char typeCode, string name, string className)
        {
            TypeCode = typeCode;
            Name = name;
            ClassName = className;
        }

        public char TypeCode { get; }

        public string Name { get; }

        public string ClassName { get; }

        public bool IsPrimitive
        {
            get { return TypeCode != 'L' && TypeCode != '['; }
        }
    }
}
