using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Microsoft.DirectX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	/// <summary>
  /// Freely defined Matrix Node. 
  /// This Node provides manual access towards each matrix Value.
	/// </summary>
	[VToolBoxItem("Manual", "Manual", "Icons.MManual.png", "Zalrafen.Nodes.Design", ParentItem = typeof(MatrixTransformation)), EditorBrowsable(EditorBrowsableState.Advanced), CategoryAttribute("Script"), ClassIcon("Icons.MManual.png", "Zalrafen.Nodes.Design")]
	public class MatrixManual : VComponent
	{
		protected VMatrix _Matrix;
		private VSingle _M11;
		private VSingle _M12;
		private VSingle _M13;
		private VSingle _M14;
		
		private VSingle _M21;
		private VSingle _M22;
		private VSingle _M23;
		private VSingle _M24;
		
		private VSingle _M31;
		private VSingle _M32;
		private VSingle _M33;
		private VSingle _M34;
		
		private VSingle _M41;
		private VSingle _M42;
		private VSingle _M43;
		private VSingle _M44;
		
		#region Properties
		
		protected override VEdition Edition
		{
			get
			{
				return VEdition.NormalOnly;
			}
		}

		protected override BGroup InputGroups
		{
			get
			{
				return VBasicGroups.Input;
			}
		}
		
		#endregion

		#region TOM
		
		public MatrixManual(VSite site, String name)
			: base(site, name)
		{
			// Until the first validation the output is Matrix.Zero, not the identity the entry
			// defaults describe.
			_Matrix = new VMatrix(VBasicGroups.Output, this, Matrix.Zero);

			_M11 = new VSingle(VBasicGroups.Input, this, 1.0f);
			_M12 = new VSingle(VBasicGroups.Input, this, 0.0f);
			_M13 = new VSingle(VBasicGroups.Input, this, 0.0f);
			_M14 = new VSingle(VBasicGroups.Input, this, 0.0f);
			
			_M21 = new VSingle(VBasicGroups.Input, this, 0.0f);
			_M22 = new VSingle(VBasicGroups.Input, this, 1.0f);
			_M23 = new VSingle(VBasicGroups.Input, this, 0.0f);
			_M24 = new VSingle(VBasicGroups.Input, this, 0.0f);
			
			_M31 = new VSingle(VBasicGroups.Input, this, 0.0f);
			_M32 = new VSingle(VBasicGroups.Input, this, 0.0f);
			_M33 = new VSingle(VBasicGroups.Input, this, 1.0f);
			_M34 = new VSingle(VBasicGroups.Input, this, 0.0f);
			
			_M41 = new VSingle(VBasicGroups.Input, this, 0.0f);
			_M42 = new VSingle(VBasicGroups.Input, this, 0.0f);
			_M43 = new VSingle(VBasicGroups.Input, this, 0.0f);
			_M44 = new VSingle(VBasicGroups.Input, this, 1.0f);
		}

		/// <summary>
		/// Get resulting matrix
		/// </summary>
		[CategoryAttribute("Matrix"), VBindable(VBindableSupport.Get)]
		public Matrix Matrix
		{
			get { return _Matrix.Value; }
		}
		
		
		/// <summary>
		/// Gets or sets the value of row 1, column 1 of the Matrix.
		/// </summary>
		[DefaultValue(1.0f), CategoryAttribute("Row1"), VBindable]
		public float M11
		{
			get { return _M11.Value; }
			set { _M11.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 1, column 2 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row1"), VBindable]
		public float M12
		{
			get { return _M12.Value; }
			set { _M12.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 1, column 3 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row1"), VBindable]
		public float M13
		{
			get { return _M13.Value; }
			set { _M13.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 1, column 4 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row1"), VBindable]
		public float M14
		{
			get { return _M14.Value; }
			set { _M14.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 2, column 1 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row2"), VBindable]
		public float M21
		{
			get { return _M21.Value; }
			set { _M21.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 2, column 2 of the Matrix.
		/// </summary>
		[DefaultValue(1.0f), CategoryAttribute("Row2"), VBindable]
		public float M22
		{
			get { return _M22.Value; }
			set { _M22.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 2, column 3 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row2"), VBindable]
		public float M23
		{
			get { return _M23.Value; }
			set { _M23.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 2, column 4 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row2"), VBindable]
		public float M24
		{
			get { return _M24.Value; }
			set { _M24.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 3, column 1 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row3"), VBindable]
		public float M31
		{
			get { return _M31.Value; }
			set { _M31.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 3, column 2 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row3"), VBindable]
		public float M32
		{
			get { return _M32.Value; }
			set { _M32.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 3, column 3 of the Matrix.
		/// </summary>
		[DefaultValue(1.0f), CategoryAttribute("Row3"), VBindable]
		public float M33
		{
			get { return _M33.Value; }
			set { _M33.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 3, column 4 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row3"), VBindable]
		public float M34
		{
			get { return _M34.Value; }
			set { _M34.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 4, column 1 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row4"), VBindable]
		public float M41
		{
			get { return _M41.Value; }
			set { _M41.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 4, column 2 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row4"), VBindable]
		public float M42
		{
			get { return _M42.Value; }
			set { _M42.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 4, column 3 of the Matrix.
		/// </summary>
		[DefaultValue(0.0f), CategoryAttribute("Row4"), VBindable]
		public float M43
		{
			get { return _M43.Value; }
			set { _M43.SetValue(value); }
		}

		
		/// <summary>
		/// Gets or sets the value of row 4, column 4 of the Matrix.
		/// </summary>
		[DefaultValue(1.0f), CategoryAttribute("Row4"), VBindable]
		public float M44
		{
			get { return _M44.Value; }
			set { _M44.SetValue(value); }
		}
		
		#endregion TOM

		protected override BGroup ValidateComponent2( VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & VBasicGroups.Input) != 0)
			{	// Input -> process input
				
				// Every entry is copied each time, so a change in any one of them rebuilds the
				// whole matrix; the entries map one to one onto the DirectX Matrix fields, row by
				// row.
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

				_Matrix.Value = m;
				// Output is signalled only from the Input branch, so changed entries reach the
				// matrix only through an Input pass.
				groups |= VBasicGroups.Output;
			}

			return groups;
		}
		/// <summary>
		/// The write order here must match the read order in Deserialize exactly: sixteen entries
		/// row by row, then the output matrix. Changing the layout needs a new version number.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_M11);
			serializer.Write(_M12);
			serializer.Write(_M13);
			serializer.Write(_M14);
			serializer.Write(_M21);
			serializer.Write(_M22);
			serializer.Write(_M23);
			serializer.Write(_M24);
			serializer.Write(_M31);
			serializer.Write(_M32);
			serializer.Write(_M33);
			serializer.Write(_M34);
			serializer.Write(_M41);
			serializer.Write(_M42);
			serializer.Write(_M43);
			serializer.Write(_M44);
			// The output matrix is stored too, so a loaded node shows its last built value before
			// the next validation.
			serializer.Write(_Matrix);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_M11 = (VSingle)deserializer.ReadObject();
			_M12 = (VSingle)deserializer.ReadObject();
			_M13 = (VSingle)deserializer.ReadObject();
			_M14 = (VSingle)deserializer.ReadObject();
			_M21 = (VSingle)deserializer.ReadObject();
			_M22 = (VSingle)deserializer.ReadObject();
			_M23 = (VSingle)deserializer.ReadObject();
			_M24 = (VSingle)deserializer.ReadObject();
			_M31 = (VSingle)deserializer.ReadObject();
			_M32 = (VSingle)deserializer.ReadObject();
			_M33 = (VSingle)deserializer.ReadObject();
			_M34 = (VSingle)deserializer.ReadObject();
			_M41 = (VSingle)deserializer.ReadObject();
			_M42 = (VSingle)deserializer.ReadObject();
			_M43 = (VSingle)deserializer.ReadObject();
			_M44 = (VSingle)deserializer.ReadObject();
			// Reads must stay in the same order as Serialize writes; any mismatch would cast the
			// wrong object.
			_Matrix = (VMatrix)deserializer.ReadObject();
		}
	}
}
