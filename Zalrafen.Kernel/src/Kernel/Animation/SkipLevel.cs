using System;

namespace Zalrafen.Kernel.IO
{
	/// <summary>
	/// The level below which a value is left out of a written stream: design-time data (design tags,
	/// user code) that a final export can do without.
	/// </summary>
	public enum SkipLevel : byte
	{
		/// <summary>Written at every level; only a null value may be skipped.</summary>
		IfNull = 0,
		Design,
		Designer,
		UserCode,
		Final,
	}

	public static class SkipLevelSerializerExtensions
	{
		/// <summary>
		/// Writes a value that may be skipped at <paramref name="level"/>. The serializer writes every
		/// level, so the value is written as by Write(object) and read back with ReadObject.
		/// </summary>
		public static void Write(this ISerializer serializer, object value, SkipLevel level)
		{
			serializer.Write(value);
		}
	}
}
