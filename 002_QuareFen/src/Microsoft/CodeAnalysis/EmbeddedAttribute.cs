#pragma warning disable
namespace Microsoft.CodeAnalysis 
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// This attribute is intended to be used by compiler generated code.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    sealed class EmbeddedAttribute : Attribute
    {
    }
}
namespace System.Runtime.CompilerServices
{

    /// <summary>
    /// Indicates that the compiler can emit a <see cref="NullableAttribute" /> with
    /// more detailed information about the intended nullability of a construct.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// C# nullable and ref-safety features look these types up by full name. .NET Framework
        /// 4.6.1 does not ship them, so names and namespaces must stay exactly as they are. Flag is
        /// the default nullability for members inside the annotated construct.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte v)
        {
            Flag = v;
        }
    }
    /// <summary>
    /// Carries the nullability information of a construct emitted by the compiler.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// The single-byte form applies one flag to the whole type. The array form gives one flag
        /// per part of a constructed type.
        /// </summary>
        public NullableAttribute(byte v)
        {
            NullableFlags = new byte[] { v };
        }

        public NullableAttribute(byte[] v)
        {
            // The array is kept as passed, not copied.
            NullableFlags = v;
        }
    }
    /// <summary>
    /// Indicates the version of the ref safety rules the module was compiled with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Version records which ref-safety rules the module follows.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int v)
        {
            Version = v;
        }
    }
}
