/*
 * Holds the pixel format for a native datapath, RGB888 unless one is given, with versioned binary
 * serialization and cloning through explicit interface methods.
 */
using System;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Video
{
	#region Native Datapath Configuration
	public class NativeDatapathConfig : IVSerializable, ICloneable
	{
		/// <summary>
		/// Shared and mutable: setting its PixelFormat changes the default for every caller holding
		/// it.
		/// </summary>
		public static NativeDatapathConfig DEFAULT = new NativeDatapathConfig();

		private DatapathPixelFormat pixelFormat;
		public DatapathPixelFormat PixelFormat { get { return pixelFormat; } set { pixelFormat = value; } }

		public NativeDatapathConfig()
			: this(DatapathPixelFormat.RGB888)
		{ }
		public NativeDatapathConfig(DatapathPixelFormat pixelFormat)
		{
			this.pixelFormat = pixelFormat;
		}

		#region IVSerializable Members

		/// <summary>
		/// Writes version byte 1 and then the format as an int; Deserialize reads the same version
		/// and order, so the two must change together.
		/// </summary>
		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			serializer.WriteVersion((byte)1);
			serializer.Write((int)pixelFormat);
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion((byte)1);
			pixelFormat = (DatapathPixelFormat)deserializer.ReadInt32();
		}

		#endregion

		#region ICloneable Members

		object ICloneable.Clone()
		{
			return new NativeDatapathConfig(pixelFormat);
		}

		#endregion

		public override string ToString()
		{
			return pixelFormat.ToString();
		}
	}
	#endregion
}
