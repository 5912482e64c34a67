/*
 * Declares a marker attribute for classes, structs, enums, interfaces and delegates, single-use
 * and not inherited.
 */
#nullable enable
using System;
namespace Microsoft.CodeAnalysis
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
	internal sealed class EmbeddedAttribute : Attribute
	{
	}
}
