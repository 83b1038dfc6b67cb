using System;
using System.IO;


namespace Zalrafen.Kernel.Remoting
{
	/// <summary>
	/// Value object representing Shape-Data as read from or 
	/// written to a shape-data file.
	/// </summary>
	[Serializable]
	public struct VShapeData
	{
		public const uint   MAGIC = 1919123764u;
		public const ushort VERSION1 = 1;
		public const ushort VERSION2 = 2;
		public const ushort VERSION3 = 3;

		public ushort ControlPointsX;
		public ushort ControlPointsY;
		public ushort TesselationX;
		public ushort TesselationY;
		public ushort TesselationSoftedgeLeft;
		public ushort TesselationSoftedgeRight;
		public ushort TesselationSoftedgeTop;
		public ushort TesselationSoftedgeBottom;
		public float SoftedgeLeft;
		public float SoftedgeRight;
		public float SoftedgeTop;
		public float SoftedgeBottom;
		public float[] ControlPoints;

		public float RampLowLeft;
		public float RampLowRight;
		public float RampLowTop;
		public float RampLowBottom;
		public float RampInner;

		public float RampLX1;
		public float RampLY1;
		public float RampLX2;
		public float RampLY2;
		public float RampRX1;
		public float RampRY1;
		public float RampRX2;
		public float RampRY2;
		public float RampTX1;
		public float RampTY1;
		public float RampTX2;
		public float RampTY2;
		public float RampBX1;
		public float RampBY1;
		public float RampBX2;
		public float RampBY2;

		public float M11;
		public float M12;
		public float M13;
		public float M21;
		public float M22;
		public float M23;
		public float M31;
		public float M32;
		public float M33;
		public bool  UseMatrix;

		// version 2 has also some fields, that don't seem to be in use at the moment
		// so we can ignore those fields but have to take care of them, when parsing
		// the bytes-array

		/// <summary>
		/// Creates a shape data struct from a byte array (shape data file).
		/// </summary>
		/// <param name="bytes">The binary shape data (file contents).</param>
		/// <returns>The shape data.</returns>
		public static VShapeData CreateFromBytes(byte[] bytes)
		{
			VShapeData vsd = new VShapeData();
			vsd.FromBytes(bytes);
			return vsd;
		}

		/// <summary>
		/// Creates a shape data struct from the contents of a stream.
		/// </summary>
		/// <param name="stream">The stream to read from.</param>
		/// <returns>The shape data.</returns>
		public static VShapeData CreateFromStream(System.IO.Stream stream)
		{
			VShapeData vsd = new VShapeData();
			vsd.FromStream(stream);
			return vsd;
		}

		/// <summary>
		/// Converts the current data into a byte array representation.
		/// </summary>
		/// <returns>The created byte array.</returns>
		public byte[] ToBytes()
		{
			using (MemoryStream ms = new MemoryStream())
			{
				this.ToStream(ms);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Converts the current data and writes it to the given stream.
		/// </summary>
		/// <param name="stream">The stream to write to.</param>
		public void ToStream(Stream stream)
		{
			System.IO.BinaryWriter w = new BinaryWriter(stream);

			w.Write(MAGIC);
			w.Write(VERSION3);

			w.Write(ControlPointsX);
			w.Write(ControlPointsY);
			w.Write(TesselationX);
			w.Write(TesselationY);
			w.Write(TesselationSoftedgeLeft);
			w.Write(TesselationSoftedgeRight);
			w.Write(TesselationSoftedgeTop);
			w.Write(TesselationSoftedgeBottom);
			w.Write(SoftedgeLeft);
			w.Write(SoftedgeRight);
			w.Write(SoftedgeTop);
			w.Write(SoftedgeBottom);

			int c = ControlPoints != null ? ControlPoints.Length : -1;
			w.Write(c);
			if (c >= 0)
			{
				for (int i = 0; i < c; ++i)
					w.Write(ControlPoints[i]);
			}

			w.Write(RampLowLeft);
			w.Write(RampLowRight);
			w.Write(RampLowTop);
			w.Write(RampLowBottom);
			w.Write(RampInner);

			w.Write(RampLX1);
			w.Write(RampLY1);
			w.Write(RampLX2);
			w.Write(RampLY2);
			w.Write(RampRX1);
			w.Write(RampRY1);
			w.Write(RampRX2);
			w.Write(RampRY2);
			w.Write(RampTX1);
			w.Write(RampTY1);
			w.Write(RampTX2);
			w.Write(RampTY2);
			w.Write(RampBX1);
			w.Write(RampBY1);
			w.Write(RampBX2);
			w.Write(RampBY2);

			w.Write(M11);
			w.Write(M12);
			w.Write(M13);
			w.Write(M21);
			w.Write(M22);
			w.Write(M23);
			w.Write(M31);
			w.Write(M32);
			w.Write(M33);

			w.Write(UseMatrix);

			w.Flush();
		}

		/// <summary>
		/// Merges the current data with data from the given byte array and 
		/// overrides the current data with values from the byte array.
		/// </summary>
		/// <param name="bytes">The byte array to take the values from.</param>
		public void FromBytes(byte[] bytes)
		{
			using (MemoryStream ms = new MemoryStream(bytes))
			{
				this.FromStream(ms);
			}
		}

		/// <summary>
		/// Merges the current data with data from the given stream and 
		/// overrides the current data with values from the stream.
		/// </summary>
		/// <param name="stream">The stream to take the values from.</param>
		public void FromStream(Stream stream)
		{
			BinaryReader r = new BinaryReader(stream);

			if (r.ReadUInt32() != MAGIC) 
				throw new IOException("Invalid magic number");

			ushort version = r.ReadUInt16();
			
			ControlPointsX = r.ReadUInt16();
			ControlPointsY = r.ReadUInt16();
			TesselationX = r.ReadUInt16();
			TesselationY = r.ReadUInt16();
			TesselationSoftedgeLeft = r.ReadUInt16();
			TesselationSoftedgeRight = r.ReadUInt16();
			TesselationSoftedgeTop = r.ReadUInt16();
			TesselationSoftedgeBottom = r.ReadUInt16();
			SoftedgeLeft = r.ReadSingle();
			SoftedgeRight = r.ReadSingle();
			SoftedgeTop = r.ReadSingle();
			SoftedgeBottom = r.ReadSingle();

			int c = r.ReadInt32();
			if (c < 0)
			{
				ControlPoints = null;
			}
			else
			{
				ControlPoints = new float[c];
				for (int i = 0; i < c; ++i)
					ControlPoints[i] = r.ReadSingle();
			}

			if (version == VERSION1)
			{
				// Set defaults for missing fields.
				this.RampInner = 100f;
				this.RampLowLeft = 0f;
				this.RampLowRight = 0f;
				this.RampLowTop = 0f;
				this.RampLowBottom = 0f;

				this.RampLX1 = 20f;
				this.RampLY1 = 20f;
				this.RampLX2 = 80f;
				this.RampLY2 = 80f;
				this.RampRX1 = 20f;
				this.RampRY1 = 20f;
				this.RampRX2 = 80f;
				this.RampRY2 = 80f;
				this.RampTX1 = 20f;
				this.RampTY1 = 20f;
				this.RampTX2 = 80f;
				this.RampTY2 = 80f;
				this.RampBX1 = 20f;
				this.RampBY1 = 20f;
				this.RampBX2 = 80f;
				this.RampBY2 = 80f;
				return;
			}

			if (version == VERSION2)
			{
				this.RampLowLeft = r.ReadSingle();
				this.RampLowRight = r.ReadSingle();
				this.RampLowTop = r.ReadSingle();
				this.RampLowBottom = r.ReadSingle();
				float rampInner = r.ReadSingle();

				r.ReadSingle();
				r.ReadSingle();
				r.ReadSingle();

				this.RampInner = rampInner;

				this.RampLX1 = 20f;
				this.RampLY1 = (RampInner - RampLowLeft) * 0.2f + RampLowLeft;
				this.RampLX2 = 80f;
				this.RampLY2 = (RampInner - RampLowLeft) * 0.8f + RampLowLeft;
				this.RampRX1 = 20f;
				this.RampRY1 = (RampInner - RampLowRight) * 0.2f + RampLowRight;
				this.RampRX2 = 80f;
				this.RampRY2 = (RampInner - RampLowRight) * 0.8f + RampLowRight;
				this.RampTX1 = 20f;
				this.RampTY1 = (RampInner - RampLowTop) * 0.2f + RampLowTop;
				this.RampTX2 = 80f;
				this.RampTY2 = (RampInner - RampLowTop) * 0.8f + RampLowTop;
				this.RampBX1 = 20f;
				this.RampBY1 = (RampInner - RampLowBottom) * 0.2f + RampLowBottom;
				this.RampBX2 = 80f;
				this.RampBY2 = (RampInner - RampLowBottom) * 0.8f + RampLowBottom;
				return;
			}

			if (version == VERSION3)
			{
				this.RampLowLeft = r.ReadSingle();
				this.RampLowRight = r.ReadSingle();
				this.RampLowTop = r.ReadSingle();
				this.RampLowBottom = r.ReadSingle();
				this.RampInner = r.ReadSingle();

				this.RampLX1 = r.ReadSingle();
				this.RampLY1 = r.ReadSingle();
				this.RampLX2 = r.ReadSingle();
				this.RampLY2 = r.ReadSingle();
				this.RampRX1 = r.ReadSingle();
				this.RampRY1 = r.ReadSingle();
				this.RampRX2 = r.ReadSingle();
				this.RampRY2 = r.ReadSingle();
				this.RampTX1 = r.ReadSingle();
				this.RampTY1 = r.ReadSingle();
				this.RampTX2 = r.ReadSingle();
				this.RampTY2 = r.ReadSingle();
				this.RampBX1 = r.ReadSingle();
				this.RampBY1 = r.ReadSingle();
				this.RampBX2 = r.ReadSingle();
				this.RampBY2 = r.ReadSingle();

				this.M11 = r.ReadSingle();
				this.M12 = r.ReadSingle();
				this.M13 = r.ReadSingle();
				this.M21 = r.ReadSingle();
				this.M22 = r.ReadSingle();
				this.M23 = r.ReadSingle();
				this.M31 = r.ReadSingle();
				this.M32 = r.ReadSingle();
				this.M33 = r.ReadSingle();

				this.UseMatrix = r.ReadBoolean();
			}
		}
	}
}
