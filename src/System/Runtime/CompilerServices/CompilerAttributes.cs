/*
 * Declares attribute types in System.Runtime.CompilerServices that carry nullability flags, a
 * nullable context flag and a ref safety rules version, so code referring to them builds within
 * this project.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class|AttributeTargets.Event|AttributeTargets.Field|AttributeTargets.GenericParameter|
        AttributeTargets.Parameter|AttributeTargets.Property|AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// One byte per position in a type.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte nullableFlags)
        {
            // A single flag is wrapped in a one-element array.
            NullableFlags = new[] { nullableFlags };
        }

        /// <summary>
        /// Stores the given array itself without copying.
        /// </summary>
        public NullableAttribute(byte[] nullableFlags)
        {
            NullableFlags = nullableFlags;
        }
    }

    [AttributeUsage(AttributeTargets.Class|AttributeTargets.Delegate|AttributeTargets.Interface|
        AttributeTargets.Method|AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Default nullability for the annotated member.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte nullableFlag)
        {
            Flag = nullableFlag;
        }
    }

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Version number passed at construction.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
