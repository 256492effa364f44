#pragma warning disable

using System;

namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// This indicates that this type was not expected to be the part of an API exposed
    /// in source.
    /// For example, "dynamic" type would need to be encoded as a special attribute 
    /// and since this attribute would be interpretable by a language compiler 
    /// the attribute must not be made visible to source.
    /// </summary>
    internal sealed class EmbeddedAttribute : Attribute
    {

    }
}
