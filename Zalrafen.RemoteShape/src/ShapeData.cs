/*
 * Holds a shape as a grid of control points, data[x, y] sized ControlPointsX by ControlPointsY,
 * together with tesselation counts, softedge widths, ramp settings and a 3x3 matrix.
 * FromVShapeData and ToVShapeData copy every field to and from VShapeData. They flatten the grid
 * x-major into two floats per point, with Y negated in both directions. ToBytes and FromBytes use
 * a versioned BinaryWriter layout. Reading accepts versions 1 to 3 and rebuilds ramp settings that
 * older versions lack, while writing produces version 3. CreateDefault builds an evenly spaced
 * grid, optionally copying softedge, tesselation and ramp settings from another instance.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Zalrafen.Kernel.Remoting;

namespace Zalrafen.RemoteShape
{
	public class ShapeData
	{
		#region Native Fields

		/// <summary>
		/// Sizes of data's two dimensions; the indexers and every loop here are bounded by these
		/// rather than by the array, so they must match data's dimensions.
		/// </summary>
		public UInt16			ControlPointsX;
		public UInt16			ControlPointsY;

		public UInt16			TesselationX;
		public UInt16			TesselationY;

		public UInt16			TesselationSoftedgeLeft;
		public UInt16			TesselationSoftedgeRight;
		public UInt16			TesselationSoftedgeTop;
		public UInt16			TesselationSoftedgeBottom;

		public Single			SoftedgeLeft;
		public Single			SoftedgeRight;
		public Single			SoftedgeTop;
		public Single			SoftedgeBottom;

		public Single			RampLowLeft;
		public Single			RampLowRight;
		public Single			RampLowTop;
		public Single			RampLowBottom;
		public Single			RampInner;

		public Single			RampLX1;
		public Single			RampLY1;
		public Single			RampLX2;
		public Single			RampLY2;
		public Single			RampRX1;
		public Single			RampRY1;
		public Single			RampRX2;
		public Single			RampRY2;
		public Single			RampTX1;
		public Single			RampTY1;
		public Single			RampTX2;
		public Single			RampTY2;
		public Single			RampBX1;
		public Single			RampBY1;
		public Single			RampBX2;
		public Single			RampBY2;

		/// <summary>
		/// Carried only by the VShapeData conversion; the binary format holds neither the matrix
		/// nor UseMatrix, so FromBytes leaves them unchanged.
		/// </summary>
		public Single			M11, M12, M13, M21, M22, M23, M31, M32, M33;
		public Boolean			UseMatrix;

		// [segment,homogX,homogY]
		public System.Drawing.PointF[,] data;

		#endregion

		#region VShapeData conversion

		public ShapeData(VShapeData vSH)
		{
			FromVShapeData(vSH);
		}

		public void FromVShapeData(VShapeData vSH)
		{
			this.ControlPointsX = vSH.ControlPointsX;
			this.ControlPointsY = vSH.ControlPointsY;
			this.TesselationX = vSH.TesselationX;
			this.TesselationY = vSH.TesselationY;
			this.TesselationSoftedgeLeft = vSH.TesselationSoftedgeLeft;
			this.TesselationSoftedgeRight = vSH.TesselationSoftedgeRight;
			this.TesselationSoftedgeTop = vSH.TesselationSoftedgeTop;
			this.TesselationSoftedgeBottom = vSH.TesselationSoftedgeBottom;
			this.SoftedgeLeft = vSH.SoftedgeLeft;
			this.SoftedgeRight = vSH.SoftedgeRight;
			this.SoftedgeTop = vSH.SoftedgeTop;
			this.SoftedgeBottom = vSH.SoftedgeBottom;
			this.RampLowLeft = vSH.RampLowLeft;
			this.RampLowRight = vSH.RampLowRight;
			this.RampLowTop = vSH.RampLowTop;
			this.RampLowBottom = vSH.RampLowBottom;
			this.RampInner = vSH.RampInner;
			this.RampLX1 = vSH.RampLX1;
			this.RampLY1 = vSH.RampLY1;
			this.RampLX2 = vSH.RampLX2;
			this.RampLY2 = vSH.RampLY2;
			this.RampRX1 = vSH.RampRX1;
			this.RampRY1 = vSH.RampRY1;
			this.RampRX2 = vSH.RampRX2;
			this.RampRY2 = vSH.RampRY2;
			this.RampTX1 = vSH.RampTX1;
			this.RampTY1 = vSH.RampTY1;
			this.RampTX2 = vSH.RampTX2;
			this.RampTY2 = vSH.RampTY2;
			this.RampBX1 = vSH.RampBX1;
			this.RampBY1 = vSH.RampBY1;
			this.RampBX2 = vSH.RampBX2;
			this.RampBY2 = vSH.RampBY2;
			this.M11 = vSH.M11;
			this.M12 = vSH.M12;
			this.M13 = vSH.M13;
			this.M21 = vSH.M21;
			this.M22 = vSH.M22;
			this.M23 = vSH.M23;
			this.M31 = vSH.M31;
			this.M32 = vSH.M32;
			this.M33 = vSH.M33;
			this.UseMatrix = vSH.UseMatrix;

			// The flat ControlPoints array is x-major with X and Y interleaved: with
			// ControlPointsY = 3, point (1, 2) sits at (1*3+2)*2 = 10 and 11. Y is negated here
			// and again in ToVShapeData, so a round trip restores the sign.
			this.data = new System.Drawing.PointF[this.ControlPointsX, this.ControlPointsY];
			for(int y = 0; y < this.ControlPointsY; ++y)
				for(int x = 0; x < this.ControlPointsX; ++x)
					this.data[x, y] = new System.Drawing.PointF(vSH.ControlPoints[(x * this.ControlPointsY + y) * 2], -vSH.ControlPoints[(x * this.ControlPointsY + y) * 2 + 1]);
		}

		public VShapeData ToVShapeData()
		{
			var ret = new VShapeData();

			ret.ControlPointsX = this.ControlPointsX;
			ret.ControlPointsY = this.ControlPointsY;
			ret.TesselationX = this.TesselationX;
			ret.TesselationY = this.TesselationY;
			ret.TesselationSoftedgeLeft = this.TesselationSoftedgeLeft;
			ret.TesselationSoftedgeRight = this.TesselationSoftedgeRight;
			ret.TesselationSoftedgeTop = this.TesselationSoftedgeTop ;
			ret.TesselationSoftedgeBottom = this.TesselationSoftedgeBottom;
			ret.SoftedgeLeft = this.SoftedgeLeft;
			ret.SoftedgeRight = this.SoftedgeRight;
			ret.SoftedgeTop = this.SoftedgeTop;
			ret.SoftedgeBottom = this.SoftedgeBottom;
			ret.RampLowLeft = this.RampLowLeft;
			ret.RampLowRight = this.RampLowRight;
			ret.RampLowTop = this.RampLowTop;
			ret.RampLowBottom = this.RampLowBottom;
			ret.RampInner = this.RampInner;
			ret.RampLX1 = this.RampLX1;
			ret.RampLY1 = this.RampLY1;
			ret.RampLX2 = this.RampLX2;
			ret.RampLY2 = this.RampLY2;
			ret.RampRX1 = this.RampRX1;
			ret.RampRY1 = this.RampRY1;
			ret.RampRX2 = this.RampRX2;
			ret.RampRY2 = this.RampRY2;
			ret.RampTX1 = this.RampTX1;
			ret.RampTY1 = this.RampTY1;
			ret.RampTX2 = this.RampTX2;
			ret.RampTY2 = this.RampTY2;
			ret.RampBX1 = this.RampBX1;
			ret.RampBY1 = this.RampBY1;
			ret.RampBX2 = this.RampBX2;
			ret.RampBY2 = this.RampBY2;
			ret.M11 = this.M11;
			ret.M12 = this.M12;
			ret.M13 = this.M13;
			ret.M21 = this.M21;
			ret.M22 = this.M22;
			ret.M23 = this.M23;
			ret.M31 = this.M31;
			ret.M32 = this.M32;
			ret.M33 = this.M33;
			ret.UseMatrix = this.UseMatrix;

			// Two floats per grid point, e.g. 4x3 gives 24; the index formula matches
			// FromVShapeData.
			ret.ControlPoints = new float[this.ControlPointsX*this.ControlPointsY*2];
			for(int y = 0; y < this.ControlPointsY; ++y)
				for(int x = 0; x < this.ControlPointsX; ++x)
				{
					ret.ControlPoints[(x * this.ControlPointsY + y) * 2] = this.data[x, y].X;
					ret.ControlPoints[(x * this.ControlPointsY + y) * 2 + 1] = -this.data[x, y].Y;
				}

			return ret;
		}

		#endregion

		#region Stream IO

		public Byte[] ToBytes()
		{
			// An empty grid serializes to null rather than to a stream.
			if(this.ControlPointsX == 0)
				return null;

			MemoryStream		ms = new MemoryStream();
			BinaryWriter sr = new BinaryWriter(ms);

			// Version tag that FromBytes switches on. For a 3x3 grid the result is 2 bytes here +
			// 16 bytes of UInt16 counts + 16 of softedge + 72 of points + 84 of ramp values = 190
			// bytes.
			sr.Write((Int16) 3);

			sr.Write(this.ControlPointsX);
			sr.Write(this.ControlPointsY);
			sr.Write(this.TesselationX);
			sr.Write(this.TesselationY);
			sr.Write(this.TesselationSoftedgeLeft);
			sr.Write(this.TesselationSoftedgeRight);
			sr.Write(this.TesselationSoftedgeTop);
			sr.Write(this.TesselationSoftedgeBottom);
			sr.Write(this.SoftedgeLeft);
			sr.Write(this.SoftedgeRight);
			sr.Write(this.SoftedgeTop);
			sr.Write(this.SoftedgeBottom);

			// Points are written row by row (y outer, x inner), X then Y, without negation; this
			// order differs from the x-major VShapeData layout, and FromBytes reads it the same
			// way.
			for(var y = 0; y < this.ControlPointsY; ++y)
				for(var x = 0; x < this.ControlPointsX; ++x)
				{
					sr.Write(this.data[x, y].X);
					sr.Write(this.data[x, y].Y);
				}

			#region Content since version 2

			// These 21 floats form the version 3 ramp block; their order must match the Version ==
			// 3 branch of FromBytes.
			sr.Write(this.RampLowLeft);
			sr.Write(this.RampLowRight);
			sr.Write(this.RampLowTop);
			sr.Write(this.RampLowBottom);
			sr.Write(this.RampInner);

			sr.Write(this.RampLX1);
			sr.Write(this.RampLY1);
			sr.Write(this.RampLX2);
			sr.Write(this.RampLY2);
			sr.Write(this.RampRX1);
			sr.Write(this.RampRY1);
			sr.Write(this.RampRX2);
			sr.Write(this.RampRY2);
			sr.Write(this.RampTX1);
			sr.Write(this.RampTY1);
			sr.Write(this.RampTX2);
			sr.Write(this.RampTY2);
			sr.Write(this.RampBX1);
			sr.Write(this.RampBY1);
			sr.Write(this.RampBX2);
			sr.Write(this.RampBY2);
			#endregion

			return ms.ToArray();
		}

		public void FromBytes(Byte[] data)
		{
			// The stream is read forward with no length check, so a truncated array ends in
			// BinaryReader's EndOfStreamException.
			MemoryStream		ms = new MemoryStream(data);
			BinaryReader sr = new BinaryReader(ms);

			Int16 Version = sr.ReadInt16();
			// Only versions 1, 2 and 3 are accepted; anything else throws IOException before any
			// field is changed.
			if(Version != 1 && Version != 2 && Version != 3)
				throw new IOException("Invalid stream version");

			this.ControlPointsX			= sr.ReadUInt16();
			this.ControlPointsY			= sr.ReadUInt16();
			this.TesselationX			= sr.ReadUInt16();
			this.TesselationY			= sr.ReadUInt16();
			this.TesselationSoftedgeLeft	= sr.ReadUInt16();
			this.TesselationSoftedgeRight	= sr.ReadUInt16();
			this.TesselationSoftedgeTop	= sr.ReadUInt16();
			this.TesselationSoftedgeBottom	= sr.ReadUInt16();

			this.SoftedgeLeft			= sr.ReadSingle();
			this.SoftedgeRight			= sr.ReadSingle();
			this.SoftedgeTop			= sr.ReadSingle();
			this.SoftedgeBottom			= sr.ReadSingle();

			// The grid is reallocated from the counts just read; constructor arguments are
			// evaluated left to right, so the first ReadSingle is X, matching ToBytes.
			this.data = new System.Drawing.PointF[this.ControlPointsX, this.ControlPointsY];
			for(var y = 0; y < this.ControlPointsY; ++y)
				for(var x = 0; x < this.ControlPointsX; ++x)
					this.data[x, y] = new System.Drawing.PointF(sr.ReadSingle(), sr.ReadSingle());

			// Version 1 streams end after the points; the ramp fields get the same values
			// CreateDefault uses when no source is given.
			if(Version == 1)
			{
				// No Advanced Shape support
				this.RampLowLeft = 0f;
				this.RampLowRight = 0f;
				this.RampLowTop = 0f;
				this.RampLowBottom = 0f;
				this.RampInner = 100.0f;

				this.RampLX1 = 20; this.RampLY1 = 20; this.RampLX2 = 80; this.RampLY2 = 80;
				this.RampRX1 = 20; this.RampRY1 = 20; this.RampRX2 = 80; this.RampRY2 = 80;
				this.RampTX1 = 20; this.RampTY1 = 20; this.RampTX2 = 80; this.RampTY2 = 80;
				this.RampBX1 = 20; this.RampBY1 = 20; this.RampBX2 = 80; this.RampBY2 = 80;
			}
			else if(Version == 2)
			{
				this.RampLowLeft = sr.ReadSingle();
				this.RampLowRight = sr.ReadSingle ();
				this.RampLowTop = sr.ReadSingle ();
				this.RampLowBottom = sr.ReadSingle ();
				// All eight version 2 floats after the points are read in stream order, and the
				// first becomes RampInner.
				Single RampHigh=  sr.ReadSingle();
				Single RampT = sr.ReadSingle();
				Single RampQ = sr.ReadSingle();
				Single RampH = sr.ReadSingle();

				// V3 is a sane variant of V2. We switch to V3 implementation but convert V2

				this.RampInner = RampHigh;
				this.RampLX1 = 20f;
				// Each version 2 side becomes two ramp points on the straight line from the side's
				// low value at X=0 to RampInner at X=100, sampled at X=20 and X=80. Low 40 and
				// inner 100 give Y1 = 60*20/100+40 = 52 and Y2 = 88. Low 0 and inner 100 give 20
				// and 80, the version 1 defaults.
				this.RampLY1 = (this.RampInner - this.RampLowLeft) * this.RampLX1 / 100f + this.RampLowLeft;
				this.RampLX2 = 80f;
				this.RampLY2 = (this.RampInner - this.RampLowLeft) * this.RampLX2 / 100f + this.RampLowLeft;
				this.RampRX1 = 20f;
				this.RampRY1 = (this.RampInner - this.RampLowRight) * this.RampRX1 / 100f + this.RampLowRight;
				this.RampRX2 = 80f;
				this.RampRY2 = (this.RampInner - this.RampLowRight) * this.RampRX2 / 100f + this.RampLowRight;
				this.RampTX1 = 20f;
				this.RampTY1 = (this.RampInner - this.RampLowTop) * this.RampTX1 / 100f + this.RampLowTop;
				this.RampTX2 = 80f;
				this.RampTY2 = (this.RampInner - this.RampLowTop) * this.RampTX2 / 100f + this.RampLowTop;
				this.RampBX1 = 20f;
				this.RampBY1 = (this.RampInner - this.RampLowBottom) * this.RampBX1 / 100f + this.RampLowBottom;
				this.RampBX2 = 80f;
				this.RampBY2 = (this.RampInner - this.RampLowBottom) * this.RampBX2 / 100f + this.RampLowBottom;
			}
			else if(Version == 3)
			{
				// V3 is a sane variant of V2 and thus we changed the Version Number

				this.RampLowLeft = sr.ReadSingle();
				// Reads the same 21 floats ToBytes writes, in the same order.
				this.RampLowRight = sr.ReadSingle ();
				this.RampLowTop = sr.ReadSingle ();
				this.RampLowBottom = sr.ReadSingle ();
				this.RampInner = sr.ReadSingle();

				this.RampLX1 = sr.ReadSingle();
				this.RampLY1 = sr.ReadSingle();
				this.RampLX2 = sr.ReadSingle();
				this.RampLY2 = sr.ReadSingle();
				this.RampRX1 = sr.ReadSingle();
				this.RampRY1 = sr.ReadSingle();
				this.RampRX2 = sr.ReadSingle();
				this.RampRY2 = sr.ReadSingle();
				this.RampTX1 = sr.ReadSingle();
				this.RampTY1 = sr.ReadSingle();
				this.RampTX2 = sr.ReadSingle();
				this.RampTY2 = sr.ReadSingle();
				this.RampBX1 = sr.ReadSingle();
				this.RampBY1 = sr.ReadSingle();
				this.RampBX2 = sr.ReadSingle();
				this.RampBY2 = sr.ReadSingle();
			}
		}

		#endregion

		#region Array read access

		/// <summary>
		/// Clone the data array
		/// </summary>
		public PointF[,] CloneData()
		{
			if(this.data == null)
				return null;

			// PointF is a struct, so the clone holds copies of the points and changes to it do not
			// reach data.
			return (System.Drawing.PointF[,]) this.data.Clone();
		}

		/// <summary>
		/// Access the pointlist with a zoom factor applied
		/// </summary>
		public PointF this[int x, int y, Single zoom]
		{
			get
			{
				// Goes through the bounds-checked indexer, then scales both coordinates, e.g.
				// (0.5, -0.25) with zoom 2 becomes (1, -0.5).
				PointF ret = this[x, y];
				ret.X *= zoom;
				ret.Y *= zoom;
				return ret;
			}
		}

		/// <summary>
		/// Access the pointlist
		/// </summary>
		public PointF this[int x, int y]
		{
			get
			{
				// Bounds are checked against ControlPointsX and ControlPointsY, not against the
				// array's own lengths.
				if(x < 0 || x >= this.ControlPointsX || y < 0 || y >= this.ControlPointsY)
					throw new IndexOutOfRangeException();
				return this.data[x, y];
			}
			set
			{
				if(x < 0 || x >= this.ControlPointsX || y < 0 || y >= this.ControlPointsY)
					throw new IndexOutOfRangeException();
				this.data[x, y] = value;
			}
		}

		#endregion
		
		#region Create Default

		/// <summary>
		/// Leaves every field at its default; CreateDefault assigns the grid and settings
		/// afterwards.
		/// </summary>
		private ShapeData()
		{
		}

		public static ShapeData CreateDefault(int X, int Y, ShapeData from)
		{
			ShapeData Data = new ShapeData();
			// The counts are cast to UInt16 without a range check, so values above 65535 wrap.
			Data.ControlPointsX = (UInt16) X;
			Data.ControlPointsY = (UInt16) Y;

			// When from is given, softedge, tesselation and ramp settings are copied from it. The
			// grid, the matrix and UseMatrix are not copied, so the matrix stays zero and
			// UseMatrix stays false.
			Data.SoftedgeLeft = (from!=null)?from.SoftedgeLeft: 0.0f;
			Data.SoftedgeRight = (from!=null)?from.SoftedgeRight:0.0f;
			Data.SoftedgeTop = (from!=null)?from.SoftedgeTop:0.0f;
			Data.SoftedgeBottom = (from!=null)?from.SoftedgeBottom:0.0f;
			Data.TesselationX = (from!=null)?from.TesselationX:(UInt16)12;
			Data.TesselationY = (from!=null)?from.TesselationY:(UInt16)12;
			Data.TesselationSoftedgeLeft = (from!=null)?from.TesselationSoftedgeLeft : (UInt16)1;
			Data.TesselationSoftedgeRight = (from!=null)?from.TesselationSoftedgeRight : (UInt16)1;
			Data.TesselationSoftedgeTop = (from!=null)?from.TesselationSoftedgeTop :(UInt16)1;
			Data.TesselationSoftedgeBottom = (from!=null)?from.TesselationSoftedgeBottom:(UInt16)1;

			// Generate the default shape
			Data.data = new System.Drawing.PointF[Data.ControlPointsX, Data.ControlPointsY];

			for(int x = 0; x < Data.ControlPointsX; ++x)
				for(int y = 0; y < Data.ControlPointsY; ++y)
				{
					System.Drawing.PointF pt = new System.Drawing.PointF();
					// Spaces points evenly from -0.5 to 0.5: with 3 points X takes -0.5, 0 and
					// 0.5. A count of 1 makes the divisor 0, and the float division then yields
					// NaN.
					pt.X = (float) x / (float) (Data.ControlPointsX - 1) - 0.5f;
					pt.Y = (float) y / (float) (Data.ControlPointsY - 1) - 0.5f;
					Data.data[x, y] = pt;
				}

			// Copy all Ramp Information to same beginning as default
			Data.RampLowLeft = (from!=null)?from.RampLowLeft : 0.0f;
			Data.RampLowRight = (from!=null)?from.RampLowRight : 0.0f;
			Data.RampLowTop = (from!=null)?from.RampLowTop : 0.0f;
			Data.RampLowBottom = (from!=null)?from.RampLowBottom : 0.0f;
			Data.RampInner = (from!=null)?from.RampInner: 100.0f;

			Data.RampLX1 = (from!=null)?from.RampLX1:20; Data.RampLY1 = (from!=null)?from.RampLY1:20; Data.RampLX2 = (from!=null)?from.RampLX2:80; Data.RampLY2 = (from!=null)?from.RampLY2:80;
			Data.RampRX1 = (from!=null)?from.RampRX1:20; Data.RampRY1 = (from!=null)?from.RampRY1:20; Data.RampRX2 = (from!=null)?from.RampRX2:80; Data.RampRY2 = (from!=null)?from.RampRY2:80;
			Data.RampTX1 = (from!=null)?from.RampTX1:20; Data.RampTY1 = (from!=null)?from.RampTY1:20; Data.RampTX2 = (from!=null)?from.RampTX2:80; Data.RampTY2 = (from!=null)?from.RampTY2:80;
			Data.RampBX1 = (from!=null)?from.RampBX1:20; Data.RampBY1 = (from!=null)?from.RampBY1:20; Data.RampBX2 = (from!=null)?from.RampBX2:80; Data.RampBY2 = (from!=null)?from.RampBY2:80;

			return Data;
		}

		#endregion
	}
}
