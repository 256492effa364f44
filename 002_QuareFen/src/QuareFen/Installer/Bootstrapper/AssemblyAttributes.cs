/*
 * Gives typed access to string values the build stamps onto this assembly. Each value has its own
 * attribute class deriving from ValueAttribute, and ReadValue<T> finds one by its type on the
 * executing assembly and returns its Value. AttributeUsage names only the assembly and leaves
 * AllowMultiple at its default of false, so each attribute appears at most once and the lookup
 * cannot find two.
 */
using System;
using System.Reflection;

namespace QuareFen.Installer.Bootstrapper
{
    /// <summary>
    /// Reads the values the build sets as attributes of this assembly.
    /// </summary>
    internal static class AssemblyAttributes
    {
        /// <summary>
        /// Throws when the attribute is missing or its value is blank.
        /// </summary>
        public static string ReadValue<T>() where T : ValueAttribute
        {
            // GetExecutingAssembly is the assembly that holds this code, so the attributes must be
            // declared in this same project rather than in whatever assembly calls ReadValue.
            var attribute = Assembly.GetExecutingAssembly().GetCustomAttribute<T>();

            if (attribute == null)
            {
                throw new InvalidOperationException($"Required attribute {typeof(T).Name} not found");
            }

            // A value given as null or only spaces, e.g. [assembly: PackageVersion(" ")], fails
            // here, so a caller never gets back a blank string.
            if (string.IsNullOrWhiteSpace(attribute.Value))
            {
                throw new InvalidOperationException($"Required attribute {typeof(T).Name} value is not set.");
            }

            return attribute.Value;
        }
    }

    /// <summary>
    /// Holds the single string argument that every attribute here takes, which lets ReadValue read
    /// Value through its constraint without knowing the concrete attribute type.
    /// </summary>
    internal abstract class ValueAttribute : Attribute
    {
        protected ValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class SetupExecutableFileNameAttribute : ValueAttribute
    {
        public SetupExecutableFileNameAttribute(string value) : base(value) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class MsiInstallerFileNameAttribute : ValueAttribute
    {
        public MsiInstallerFileNameAttribute(string value) : base(value) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class AppInstallerFileNameAttribute : ValueAttribute
    {
        public AppInstallerFileNameAttribute(string value) : base(value) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class AppxPackageFileNameAttribute : ValueAttribute
    {
        public AppxPackageFileNameAttribute(string value) : base(value) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class PackageIdentityNameAttribute : ValueAttribute
    {
        public PackageIdentityNameAttribute(string value) : base(value) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class PackageVersionAttribute : ValueAttribute
    {
        public PackageVersionAttribute(string value) : base(value) { }
    }

    /// <summary>
    /// The build configuration, used as Sentry's environment.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    internal sealed class BuildTypeAttribute : ValueAttribute
    {
        public BuildTypeAttribute(string value) : base(value) { }
    }
}
