/*
 * Declares a single-use module attribute taking an integer version, which its constructor ignores.
 */
#nullable enable
using System;
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
	internal sealed class RefSafetyRulesAttribute : Attribute
	{
		public RefSafetyRulesAttribute(int version)
		{
		}
	}
}
