/*
 * Declares the attribute that the assembly-level IgnoresAccessChecksTo line in Plugin uses.
 */
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	sealed class IgnoresAccessChecksToAttribute : Attribute
	{
		public IgnoresAccessChecksToAttribute(string assemblyName) { }
	}
}
