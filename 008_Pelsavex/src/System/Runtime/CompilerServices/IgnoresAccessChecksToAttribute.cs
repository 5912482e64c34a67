namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Indicates that the containing assembly may access non-public members of the specified
    /// assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        /// <summary>
        /// The argument is not stored; the runtime reads it from the attribute's use on the
        /// assembly.
        /// </summary>
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
