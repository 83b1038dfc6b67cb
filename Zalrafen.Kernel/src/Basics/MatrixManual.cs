/*
 * Builds a 4x4 matrix from sixteen individually editable floats. Each element lives in its own
 * VSingle in input group A. When validation sees group A flagged, it copies all sixteen values row
 * by row into a fresh Matrix, stores it in the group-a output and flags group a. The element
 * defaults form the identity matrix. Serialization stores the elements followed by the assembled
 * matrix, so a loaded component keeps its last result.
 */
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
	[MetaData]
	public class MatrixManual : VComponent
	{
		/// <summary>
		/// Output matrix, tagged with output group a. It is rebuilt only in ValidateComponent2, not
		/// when an element property is set.
		/// </summary>
		protected VMatrix _Matrix;

		/// <summary>
		/// Element inputs are named by row then column: _M23 is row 2, column 3, and maps onto
		/// Matrix.M23.
		/// </summary>
		VSingle _M11;
		VSingle _M12;
		VSingle _M13;
		VSingle _M14;
		VSingle _M21;
		VSingle _M22;
		VSingle _M23;
		VSingle _M24;
		VSingle _M31;
		VSingle _M32;
		VSingle _M33;
		VSingle _M34;
		VSingle _M41;
		VSingle _M42;
		VSingle _M43;
		VSingle _M44;

		protected override BGroup InputGroups
		{
			get { return BGroup.A; }
		}

		public MatrixManual (VSite site, string name) : base (site, name)
		{
			// Starts as the all-zero matrix, not the identity the element defaults describe, so
			// Matrix reads zeros until the first validation with group A flagged copies the
			// elements in.
			this._Matrix = new VMatrix(BGroup.a, this, new SlimDX.Matrix());
			// Ones on M11, M22, M33 and M44 with zeros elsewhere make the initial elements the
			// identity matrix; the DefaultValue attributes below repeat these numbers.
			this._M11 = new VSingle(BGroup.A, this, 1f);
			this._M12 = new VSingle(BGroup.A, this, 0f);
			this._M13 = new VSingle(BGroup.A, this, 0f);
			this._M14 = new VSingle(BGroup.A, this, 0f);
			this._M21 = new VSingle(BGroup.A, this, 0f);
			this._M22 = new VSingle(BGroup.A, this, 1f);
			this._M23 = new VSingle(BGroup.A, this, 0f);
			this._M24 = new VSingle(BGroup.A, this, 0f);
			this._M31 = new VSingle(BGroup.A, this, 0f);
			this._M32 = new VSingle(BGroup.A, this, 0f);
			this._M33 = new VSingle(BGroup.A, this, 1f);
			this._M34 = new VSingle(BGroup.A, this, 0f);
			this._M41 = new VSingle(BGroup.A, this, 0f);
			this._M42 = new VSingle(BGroup.A, this, 0f);
			this._M43 = new VSingle(BGroup.A, this, 0f);
			this._M44 = new VSingle(BGroup.A, this, 1f);
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Matrix")]
		public Matrix Matrix { get { return _Matrix.Value; } }

		/// <summary>
		/// Each element property is bindable and grouped under its row's category. Its DefaultValue
		/// attribute has to agree with the initial value given in the constructor, for example 1f
		/// here for M11.
		/// </summary>
		[VBindable()]
		[VCategory("Row1")]
		[System.ComponentModel.DefaultValue(1f)]
		public float M11 { get { return _M11.Value; } set { _M11.SetValue(value); } }

		[VBindable()]
		[VCategory("Row1")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M12 { get { return _M12.Value; } set { _M12.SetValue(value); } }

		[VBindable()]
		[VCategory("Row1")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M13 { get { return _M13.Value; } set { _M13.SetValue(value); } }

		[VBindable()]
		[VCategory("Row1")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M14 { get { return _M14.Value; } set { _M14.SetValue(value); } }

		[VBindable()]
		[VCategory("Row2")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M21 { get { return _M21.Value; } set { _M21.SetValue(value); } }

		[VBindable()]
		[VCategory("Row2")]
		[System.ComponentModel.DefaultValue(1f)]
		public float M22 { get { return _M22.Value; } set { _M22.SetValue(value); } }

		[VBindable()]
		[VCategory("Row2")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M23 { get { return _M23.Value; } set { _M23.SetValue(value); } }

		[VBindable()]
		[VCategory("Row2")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M24 { get { return _M24.Value; } set { _M24.SetValue(value); } }

		[VBindable()]
		[VCategory("Row3")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M31 { get { return _M31.Value; } set { _M31.SetValue(value); } }

		[VBindable()]
		[VCategory("Row3")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M32 { get { return _M32.Value; } set { _M32.SetValue(value); } }

		[VBindable()]
		[VCategory("Row3")]
		[System.ComponentModel.DefaultValue(1f)]
		public float M33 { get { return _M33.Value; } set { _M33.SetValue(value); } }

		[VBindable()]
		[VCategory("Row3")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M34 { get { return _M34.Value; } set { _M34.SetValue(value); } }

		[VBindable()]
		[VCategory("Row4")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M41 { get { return _M41.Value; } set { _M41.SetValue(value); } }

		[VBindable()]
		[VCategory("Row4")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M42 { get { return _M42.Value; } set { _M42.SetValue(value); } }

		[VBindable()]
		[VCategory("Row4")]
		[System.ComponentModel.DefaultValue(0f)]
		public float M43 { get { return _M43.Value; } set { _M43.SetValue(value); } }

		[VBindable()]
		[VCategory("Row4")]
		[System.ComponentModel.DefaultValue(1f)]
		public float M44 { get { return _M44.Value; } set { _M44.SetValue(value); } }

		/// <summary>
		/// Rebuilds the whole matrix whenever group A is flagged, whichever element changed. With
		/// the defaults the result is the identity; setting M41 to 5 gives the identity with 5 in
		/// row 4, column 1.
		/// </summary>
		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// Starting from a zeroed struct has no effect on the result, because each of the
				// sixteen fields is overwritten below.
				Matrix m = new Matrix();
				m.M11 = _M11.Value;
				m.M12 = _M12.Value;
				m.M13 = _M13.Value;
				m.M14 = _M14.Value;
				m.M21 = _M21.Value;
				m.M22 = _M22.Value;
				m.M23 = _M23.Value;
				m.M24 = _M24.Value;
				m.M31 = _M31.Value;
				m.M32 = _M32.Value;
				m.M33 = _M33.Value;
				m.M34 = _M34.Value;
				m.M41 = _M41.Value;
				m.M42 = _M42.Value;
				m.M43 = _M43.Value;
				m.M44 = _M44.Value;
				
				this._Matrix.Value = m;

				groups |= BGroup.a;
			}
			// The base ValidateComponent2 is not called, so the groups returned are the incoming
			// ones plus what this method adds.
			return groups;
		}

		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 1 layout: base data, version, the sixteen elements in row-major order, then
			// the assembled matrix.
			serializer.WriteVersion(1);
			serializer.Write(this._M11);
			serializer.Write(this._M12);
			serializer.Write(this._M13);
			serializer.Write(this._M14);
			serializer.Write(this._M21);
			serializer.Write(this._M22);
			serializer.Write(this._M23);
			serializer.Write(this._M24);
			serializer.Write(this._M31);
			serializer.Write(this._M32);
			serializer.Write(this._M33);
			serializer.Write(this._M34);
			serializer.Write(this._M41);
			serializer.Write(this._M42);
			serializer.Write(this._M43);
			serializer.Write(this._M44);
			serializer.Write(this._Matrix);
		}

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			// Reads mirror Serialize exactly. Reordering one list without the other would put
			// values into the wrong elements, or make the VSingle and VMatrix casts fail.
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this._M11 = (VSingle)deserializer.ReadObject();
			this._M12 = (VSingle)deserializer.ReadObject();
			this._M13 = (VSingle)deserializer.ReadObject();
			this._M14 = (VSingle)deserializer.ReadObject();
			this._M21 = (VSingle)deserializer.ReadObject();
			this._M22 = (VSingle)deserializer.ReadObject();
			this._M23 = (VSingle)deserializer.ReadObject();
			this._M24 = (VSingle)deserializer.ReadObject();
			this._M31 = (VSingle)deserializer.ReadObject();
			this._M32 = (VSingle)deserializer.ReadObject();
			this._M33 = (VSingle)deserializer.ReadObject();
			this._M34 = (VSingle)deserializer.ReadObject();
			this._M41 = (VSingle)deserializer.ReadObject();
			this._M42 = (VSingle)deserializer.ReadObject();
			this._M43 = (VSingle)deserializer.ReadObject();
			this._M44 = (VSingle)deserializer.ReadObject();
			// The stored matrix is restored as saved, so Matrix returns its last computed value
			// even before any new validation.
			this._Matrix = (VMatrix)deserializer.ReadObject();
		}
	}
}
