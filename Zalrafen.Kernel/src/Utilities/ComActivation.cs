using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Utilities
{
	/// <summary>
	/// Activates a COM class from its type (Type.GetTypeFromCLSID). Without COM (Mono outside
	/// Windows) the activation fails as Windows fails for a class that isn't registered, with
	/// REGDB_E_CLASSNOTREG, so the caller's catch takes it; Mono would otherwise end the process.
	/// </summary>
	public static class ComActivation
	{
		public static object CreateInstance(Type type)
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
				throw new COMException("Class not registered", unchecked((int)0x80040154));
			return Activator.CreateInstance(type);
		}
	}
}
