using System;

namespace Zalrafen.Kernel.Profiling
{
	/// <summary>Names a method for the kernel's profiling (the section name it is timed under).</summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false)]
	public sealed class VProfilerAttribute : Attribute
	{
		public VProfilerAttribute(string name) { Name = name; }

		public string Name { get; }
	}
}
