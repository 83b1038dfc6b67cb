using System;
using System.ComponentModel;
using System.Reflection;
using System.Resources;

namespace Zalrafen.License.Names
{
	/// <summary>
	/// The resource manager the forms use for their .resx resources; it reads them as
	/// ComponentResourceManager does.
	/// </summary>
	public class NamesComponentResourceManager : ComponentResourceManager
	{
		public NamesComponentResourceManager(Type t) : base(t)
		{
		}
	}

	/// <summary>
	/// A resource manager over the resources named baseName in an assembly.
	/// </summary>
	public class NamesResourceManager : ResourceManager
	{
		public NamesResourceManager(string baseName, Assembly assembly) : base(baseName, assembly)
		{
		}
	}
}
