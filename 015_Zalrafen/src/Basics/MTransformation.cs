/*
 * Builds 4×4 transformation matrices as graph components. A base component combines a cached local
 * matrix with a Base input according to Order and publishes the product as Result. Rotation,
 * scaling and translation subclasses supply that local matrix from their own inputs. During
 * ValidateComponent2 each subclass rebuilds the protected matrix field when F1 is flagged and then
 * calls the base version, which multiplies whenever F1 or F2 is flagged. A separate switch
 * component copies one of eight input matrices to its output by index. Each component serializes
 * its base state first, then a version number, then its own values in a fixed order that
 * Deserialize reads back identically.
 */
namespace Zalrafen.Basics
{
	using System;
	using System.ComponentModel;
	using System.Runtime.Serialization;

	using GFX = Zalrafen.Kernel.Gfx;
	using CMODEL = Zalrafen.Kernel.CModel;
	using IO = Zalrafen.Kernel.IO;

    using Microsoft.DirectX.Direct3D;
    using Microsoft.DirectX;
    using Device = Microsoft.DirectX.Direct3D.Device;

    /// ----------------------------------------------------------------------------------	
	/// <summary>Matrix Generator Nodes</summary>
	/// ----------------------------------------------------------------------------------
	[CMODEL.ClassIcon("Icons.Matrix.png", "Zalrafen.Nodes.Design")]
	[CMODEL.VToolBoxItem("Matrix", null, "Icons.Matrix.png", "Zalrafen.Nodes.Design")]
	[CMODEL.SortAttribute(120)]
	[System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
	[Category("Logic")]
    [CMODEL.PropertyBindingTransformer("Base", "Result")]
    public class MatrixTransformation : CMODEL.VComponent
    {
		/// <summary>
		/// Stored as an integer and cast to GFX.MatrixOrder on read. It shares F2 with _Base, and
		/// the subclasses' ValidateComponent2 never tests F2, so a pass carrying only F2 multiplies
		/// again with the cached matrix instead of rebuilding it.
		/// </summary>
		protected CMODEL.VInt32 _Order;
        /// <summary>
        /// Output written by Multiply. It starts as the zero matrix until the first pass that
        /// multiplies, and it is registered under ForegroundRenderer, the group the base
        /// ValidateComponent2 adds after multiplying.
        /// </summary>
        protected CMODEL.VMatrix _Result;
        /// <summary>
        /// Starts at identity, so Append and Premultiply both yield the local matrix unchanged
        /// until Base is set or bound.
        /// </summary>
        protected CMODEL.VMatrix _Base;

        /// <summary>
        /// Local transform cached between passes. Subclasses overwrite it before calling
        /// base.ValidateComponent2; until one does, it holds the struct default.
        /// </summary>
        protected Microsoft.DirectX.Matrix matrix;

		protected override IO.VEdition Edition { get { return IO.VEdition.BASIC; } }
        /// <summary>
        /// F1 carries the subclass parameters and F2 carries Order and Base. The base
        /// ValidateComponent2 reacts to either.
        /// </summary>
        protected override CMODEL.BGroup InputGroups { get { return CMODEL.BGroup.F1 | CMODEL.BGroup.F2; } }

		public MatrixTransformation(CMODEL.VSite site, string name)
			: base(site, name)
		{
            _Order  = new CMODEL.VInt32(CMODEL.BGroup.F2, this, 0);
            _Result = new CMODEL.VMatrix(CMODEL.BGroup.ForegroundRenderer, this, Microsoft.DirectX.Matrix.Zero);
            _Base = new CMODEL.VMatrix(CMODEL.BGroup.F2, this, Microsoft.DirectX.Matrix.Identity);
        }

        #region Bindable Properties

        [Category("Matrix")]
		[DefaultValue(default(GFX.MatrixOrder))]
		[CMODEL.VBindable]
        [CMODEL.MinMax(0, 255)]
        public GFX.MatrixOrder Order
		{
			// Any integer casts, including values that name no member; Multiply treats every
			// unrecognized order as Replace.
			get { return (GFX.MatrixOrder)_Order.Value; }
			set { _Order.SetValue((int)value); }
		}

        [Category("Matrix")]
        [CMODEL.VBindable(CMODEL.VBindableSupport.GetOnly)]
        public Microsoft.DirectX.Matrix Result
        {
            // Read-only for bindings; the value changes only through Multiply.
            get { return _Result.Value;}
        }

        [Category("Matrix")]
        [CMODEL.VBindable(Substitutable = true)]
        public Microsoft.DirectX.Matrix Base
        {
            get { return _Base.Value; }
            set { _Base.SetValue(value); }
        }

        /// <summary>
        /// Follows the System.ComponentModel Reset&lt;Property&gt; naming for Base. It restores the
        /// identity the constructor uses by assigning Value directly rather than through SetValue.
        /// </summary>
        private void ResetBase()
        {
            _Base.Value = Microsoft.DirectX.Matrix.Identity;
        }
        #endregion

        /// <summary>
        /// Writes base-class state, then version 1, then Order, Result and Base. Deserialize must
        /// read in exactly this order, and subclasses append their own block after this one.
        /// </summary>
        protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Order);
            serializer.Write(_Result);
            serializer.Write(_Base);
        }

        protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Pairs with WriteVersion(1). The reads replace the value objects the constructor
            // created, so each cast assumes the stream holds these types at these positions.
            deserializer.ReadVersion(1);
            _Order = (CMODEL.VInt32)deserializer.ReadObject();
            _Result = (CMODEL.VMatrix)deserializer.ReadObject();
            _Base = (CMODEL.VMatrix)deserializer.ReadObject();
        }

        /// <summary>
        /// Computes Result from m and Base by Order. Replace and any unrecognized value copy m,
        /// Append computes m × Base, and Premultiply computes Base × m. In DirectX's row-vector
        /// convention, m × Base applies m first. Example: m translates by (1,0,0) and Base scales
        /// by 2. Append maps the origin to (2,0,0), while Premultiply maps it to (1,0,0). The
        /// method always returns true.
        /// </summary>
        protected virtual bool Multiply(Microsoft.DirectX.Matrix m)
        {
            switch ((GFX.MatrixOrder)_Order.Value)
            {
                case GFX.MatrixOrder.Replace:
                default:
                    _Result.Value = m;
                    break;
                case GFX.MatrixOrder.Append:
                    _Result.Value = Microsoft.DirectX.Matrix.Multiply(m, _Base.Value);
                    break;
                case GFX.MatrixOrder.Premultiply:
                    _Result.Value = Microsoft.DirectX.Matrix.Multiply(_Base.Value, m);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Multiplies whenever F1 or F2 is in groups, using whatever matrix the subclass left. It
        /// adds ForegroundRenderer even when Result ends up unchanged, and returns groups holding
        /// neither flag untouched.
        /// </summary>
        protected override CMODEL.BGroup ValidateComponent2(GFX.VRenderer renderer, GFX.VDevice device, CMODEL.BGroup groups)
        {
            if ((groups & (CMODEL.BGroup.F1 | CMODEL.BGroup.F2)) != CMODEL.BGroup.None)
            {
                Multiply(matrix);
                groups |= CMODEL.BGroup.ForegroundRenderer;
            }

            return groups;
        }

    }

	/// <summary>
	/// Supplies a rotation about one principal axis as the local matrix for the base multiply.
	/// </summary>
	[Zalrafen.Kernel.CModel.ClassIcon("Icons.MRotation.png", "Zalrafen.Nodes.Design")]
    [CMODEL.VToolBoxItem(
        "Rotation XYZ",
        "Rotation",
        "Icons.MRotation.png",
        "Zalrafen.Nodes.Design",
        BaseItem = typeof(MatrixTransformation),
        ParentItem = typeof(MatrixTransformation))]
    [Category("Logic")]
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
	public class MatrixRotationXYZ : MatrixTransformation
	{
		/// <summary>
		/// Stored in _Axis as integers: X is 0, Y is 1 and Z is 2.
		/// </summary>
		public enum XYZ
		{
			X, Y, Z
		}

		/// <summary>
		/// Both parameters are registered under F1, the only group this class's ValidateComponent2
		/// tests before rebuilding matrix.
		/// </summary>
		protected CMODEL.VInt32		_Axis;
		/// <summary>
		/// Angle is in degrees with no range limit; the conversion to radians happens in
		/// ValidateComponent2.
		/// </summary>
		protected CMODEL.VSingle	_Angle;

		protected override IO.VEdition Edition { get { return IO.VEdition.BASIC; } }

		/// ------------------------------------------------------------------
		public MatrixRotationXYZ(CMODEL.VSite site, string name)
			: base(site, name)
		{
			_Axis  = new CMODEL.VInt32(CMODEL.BGroup.F1, this, 0);
			_Angle = new CMODEL.VSingle(CMODEL.BGroup.F1, this, 0);
		}

		/// ------------------------------------------------------------------
		[CMODEL.MinMax(float.MinValue, float.MaxValue, 1.0f)]
		[DefaultValue(0.0f)]
		[Category("Rotation")]
		public XYZ Axis { get { return (XYZ)_Axis.Value; } set { _Axis.SetValue((int)value); } }

		/// ------------------------------------------------------------------
		[CMODEL.MinMax(float.MinValue, float.MaxValue, 1.0f)]
		[DefaultValue(0.0f)]
		[Category("Rotation")]
		public float Angle { get { return _Angle.Value; } set { _Angle.SetValue(value); } }

		/// ------------------------------------------------------------------
		protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
		{
			// The base block comes first, then this class's own version and values. A new field
			// must be written here and read at the same position in Deserialize.
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Axis);
			serializer.Write(_Angle);
		}

		/// ------------------------------------------------------------------
		protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			_Axis  = (CMODEL.VInt32)deserializer.ReadObject();
			_Angle = (CMODEL.VSingle)deserializer.ReadObject();
		}

		/// <summary>
		/// Rebuilds matrix only when F1 is flagged, then always delegates so the base multiplies
		/// with the new or cached matrix. The rebuild must come before the base call, or the base
		/// would multiply the previous pass's rotation.
		/// </summary>
		protected override CMODEL.BGroup ValidateComponent2(GFX.VRenderer renderer, GFX.VDevice device, CMODEL.BGroup groups)
		{
			if ((groups & CMODEL.BGroup.F1) != CMODEL.BGroup.None)
			{
				switch ((XYZ)_Axis.Value)
				{
					case XYZ.X:
						// Converts degrees to radians: an Angle of 90 gives 90 / 180 × π = π/2.
						// The rotation is periodic, so 450 acts like 90.
						matrix = Microsoft.DirectX.Matrix.RotationX(_Angle.Value / 180.0f * (float)Math.PI);
                        break;
					case XYZ.Y:
						matrix = Microsoft.DirectX.Matrix.RotationY(_Angle.Value / 180.0f * (float)Math.PI);
                        break;
                    case XYZ.Z:
                        matrix = Microsoft.DirectX.Matrix.RotationZ(_Angle.Value / 180.0f * (float)Math.PI);
                        break;
					// An Axis value outside 0–2 yields identity. Replace then publishes identity,
					// and Append or Premultiply publish Base unchanged.
					default:
						matrix = Microsoft.DirectX.Matrix.Identity;
						break;
				}
			}

			return base.ValidateComponent2(renderer, device, groups);
		}


	}

	/// <summary>
	/// Supplies a per-axis scale, with each factor multiplied by a shared All factor.
	/// </summary>
	[Zalrafen.Kernel.CModel.ClassIcon("Icons.MScaling.png", "Zalrafen.Nodes.Design")]
    [CMODEL.VToolBoxItem(
        "Scaling",
        "Scaling",
        "Icons.MScaling.png",
        "Zalrafen.Nodes.Design",
        BaseItem = typeof(MatrixTransformation),
        ParentItem = typeof(MatrixTransformation))]
    [Category("Logic")]
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
    public class MatrixScaling : MatrixTransformation
    {
        public enum XYZ
        {
            X,
            Y,
            Z
        }

        /// <summary>
        /// A uniform multiplier applied on top of X, Y and Z. With all four at their default of 1,
        /// the scale is identity.
        /// </summary>
        protected CMODEL.VSingle _All;
		protected CMODEL.VSingle _X;
		protected CMODEL.VSingle _Y;
		protected CMODEL.VSingle _Z;

		protected override IO.VEdition Edition { get { return IO.VEdition.BASIC; } }

		/// ------------------------------------------------------------------
		public MatrixScaling(CMODEL.VSite site, string name)
			: base(site, name)
		{
			_X    = new CMODEL.VSingle(CMODEL.BGroup.F1, this, 1);
			_Y    = new CMODEL.VSingle(CMODEL.BGroup.F1, this, 1);
			_Z    = new CMODEL.VSingle(CMODEL.BGroup.F1, this, 1);
            _All = new CMODEL.VSingle(CMODEL.BGroup.F1, this, 1);
        }

		/// ------------------------------------------------------------------
		[Category("Scaling")]
        [DefaultValue(1.0f)]
        [CMODEL.MinMax(float.MinValue, float.MaxValue, 1.0f)]
        public float All { get { return _All.Value; } set { _All.SetValue(value); } }

        /// <summary>
        /// Factors may be zero or negative, and ValidateComponent2 passes them through without
        /// clamping. A zero factor flattens that axis, and a negative one mirrors it.
        /// </summary>
        [Category("Scaling")]
		[DefaultValue(1.0f)]
        [CMODEL.MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float X { get { return _X.Value; }		set { _X.SetValue(value); } }

		/// ------------------------------------------------------------------
		[Category("Scaling")]
		[DefaultValue(1.0f)]
        [CMODEL.MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float Y { get { return _Y.Value; }		set { _Y.SetValue(value); } }

		/// ------------------------------------------------------------------
		[Category("Scaling")]
		[DefaultValue(1.0f)]
        [CMODEL.MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float Z { get { return _Z.Value; }		set { _Z.SetValue(value); } }

		/// ------------------------------------------------------------------
		protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);

			// All is written ahead of X, Y and Z, and Deserialize reads it first too; the two
			// sequences must stay in step.
			serializer.Write(_All);
            serializer.Write(_X);
			serializer.Write(_Y);
			serializer.Write(_Z);
		}

		/// ------------------------------------------------------------------
		protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			_All = (CMODEL.VSingle)deserializer.ReadObject();
            _X = (CMODEL.VSingle)deserializer.ReadObject();
			_Y = (CMODEL.VSingle)deserializer.ReadObject();
			_Z = (CMODEL.VSingle)deserializer.ReadObject();
		}

		protected override CMODEL.BGroup ValidateComponent2(GFX.VRenderer renderer, GFX.VDevice device, CMODEL.BGroup groups)
		{
			// Rebuilds the scale only on F1, then delegates so the base multiplies even on passes
			// carrying only F2.
			if ((groups & CMODEL.BGroup.F1) != CMODEL.BGroup.None)
			{
                float all = _All.Value;
                // Each axis factor is multiplied by All: All 2, X 1, Y 0.5 and Z 3 give Scaling(2,
                // 1, 6).
                matrix = Microsoft.DirectX.Matrix.Scaling(_X.Value * all, _Y.Value * all, _Z.Value * all);
			}

			return base.ValidateComponent2(renderer, device, groups);
		}

	}

	/// <summary>
	/// Supplies a translation by (X, Y, Z) as the local matrix.
	/// </summary>
	[Zalrafen.Kernel.CModel.ClassIcon("Icons.MTranslation.png", "Zalrafen.Nodes.Design")]
    [CMODEL.VToolBoxItem(
        "Translation",
        "Translation",
        "Icons.MTranslation.png",
        "Zalrafen.Nodes.Design",
        BaseItem = typeof(MatrixTransformation),
        ParentItem = typeof(MatrixTransformation))]
    [Category("Logic")]
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
    public class MatrixTranslate : MatrixTransformation
	{
		public enum XYZ
		{
			X, Y, Z
		}

		/// <summary>
		/// Offsets registered under F1 and starting at 0, so the first F1 pass produces an identity
		/// local matrix.
		/// </summary>
		protected CMODEL.VSingle _X, _Y, _Z;

		protected override IO.VEdition Edition { get { return IO.VEdition.BASIC; } }

		/// ------------------------------------------------------------------
		public MatrixTranslate(CMODEL.VSite site, string name)
			: base(site, name)
		{
			_X = new CMODEL.VSingle(CMODEL.BGroup.F1, this, 0);
			_Y = new CMODEL.VSingle(CMODEL.BGroup.F1, this, 0);
			_Z = new CMODEL.VSingle(CMODEL.BGroup.F1, this, 0);
		}

		/// ------------------------------------------------------------------
		[DefaultValue(0.0f)]
		[CMODEL.MinMax(float.MinValue, float.MaxValue, 1.0f)]
        [Category("Translate")]
        public float X
		{
			get { return _X.Value; }
			set { _X.SetValue(value); }
		}

		/// ------------------------------------------------------------------
		[DefaultValue(0.0f)]
		[CMODEL.MinMax(float.MinValue, float.MaxValue, 1.0f)]
		[Category("Translate")]
		public float Y
		{
			get { return _Y.Value; }
			set { _Y.SetValue(value); }
		}

		/// ------------------------------------------------------------------
		[DefaultValue(0.0f)]
		[CMODEL.MinMax(float.MinValue, float.MaxValue, 1.0f)]
		[Category("Translate")]
		public float Z
		{
			get { return _Z.Value; }
			set { _Z.SetValue(value); }
		}

		/// ------------------------------------------------------------------
		protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
		{
			// Writes X, Y and Z after the base block; Deserialize reads them back in the same
			// order.
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_X);
			serializer.Write(_Y);
			serializer.Write(_Z);
		}

		/// ------------------------------------------------------------------
		protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			_X = (CMODEL.VSingle)deserializer.ReadObject();
			_Y = (CMODEL.VSingle)deserializer.ReadObject();
			_Z = (CMODEL.VSingle)deserializer.ReadObject();
		}

		/// <summary>
		/// Follows the same pattern as the other subclasses: rebuild on F1 first, then let the base
		/// multiply.
		/// </summary>
		protected override CMODEL.BGroup ValidateComponent2(GFX.VRenderer renderer, GFX.VDevice device, CMODEL.BGroup groups)
		{
			if ((groups & CMODEL.BGroup.F1) != CMODEL.BGroup.None)
			{
				// In DirectX's row-vector layout the offsets sit in the fourth row, so with Append
				// the translation is applied before Base. For example, X = 5 with Base scaling by
				// 2 moves the origin to (10,0,0).
				matrix = Microsoft.DirectX.Matrix.Translation(_X.Value, _Y.Value, _Z.Value);
			}

			return base.ValidateComponent2(renderer, device, groups);
		}
	}

	/// <summary>
	/// Derives directly from VComponent rather than MatrixTransformation, so it has no Order, Base
	/// or cached matrix; it copies one of eight inputs to MatrixOut.
	/// </summary>
	[Zalrafen.Kernel.CModel.ClassIcon("Icons.MSwitch.png", "Zalrafen.Nodes.Design")]
	[CMODEL.VToolBoxItem(
		"Matrix Switch", 
		"Switch", 
		"Icons.MSwitch.png",
		"Zalrafen.Nodes.Design",
		ParentItem = typeof(MatrixTransformation))]
	[Category("Logic")]
    [CMODEL.SortAttribute(60)]
	[System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
    [CMODEL.PropertyBindingTransformer("MatrixIn0", "MatrixOut")]
	public class MatrixSwitch : CMODEL.VComponent
	{
		/// <summary>
		/// Shares F1 with all eight inputs, and F1 is the only group ValidateComponent2 tests.
		/// </summary>
		private CMODEL.VInt32 _Index;

		/// <summary>
		/// Each input starts at identity, so selecting an unset input publishes identity.
		/// </summary>
		protected CMODEL.VMatrix _MatrixIn0, _MatrixIn1, _MatrixIn2, _MatrixIn3, _MatrixIn4, _MatrixIn5, _MatrixIn6, _MatrixIn7;
		/// <summary>
		/// Starts as the zero matrix until the first pass carrying F1 copies an input into it.
		/// </summary>
		protected CMODEL.VMatrix _MatrixOut;

		protected override IO.VEdition Edition { get { return IO.VEdition.BASIC; } }
		/// <summary>
		/// F1 is the only input group; the output's ForegroundRenderer group is added by
		/// ValidateComponent2 instead.
		/// </summary>
		protected override CMODEL.BGroup InputGroups { get { return CMODEL.BGroup.F1; } }

		/// ------------------------------------------------------------------
		public MatrixSwitch(CMODEL.VSite site, string name)
			: base(site, name)
		{
            _Index     = new CMODEL.VInt32(CMODEL.BGroup.F1, this, 0);

            _MatrixIn0 = new CMODEL.VMatrix(CMODEL.BGroup.F1, this, Microsoft.DirectX.Matrix.Identity);
            _MatrixIn1 = new CMODEL.VMatrix(CMODEL.BGroup.F1, this, Microsoft.DirectX.Matrix.Identity);
            _MatrixIn2 = new CMODEL.VMatrix(CMODEL.BGroup.F1, this, Microsoft.DirectX.Matrix.Identity);
            _MatrixIn3 = new CMODEL.VMatrix(CMODEL.BGroup.F1, this, Microsoft.DirectX.Matrix.Identity);
            _MatrixIn4 = new CMODEL.VMatrix(CMODEL.BGroup.F1, this, Microsoft.DirectX.Matrix.Identity);
            _MatrixIn5 = new CMODEL.VMatrix(CMODEL.BGroup.F1, this, Microsoft.DirectX.Matrix.Identity);
            _MatrixIn6 = new CMODEL.VMatrix(CMODEL.BGroup.F1, this, Microsoft.DirectX.Matrix.Identity);
            _MatrixIn7 = new CMODEL.VMatrix(CMODEL.BGroup.F1, this, Microsoft.DirectX.Matrix.Identity);

            _MatrixOut = new CMODEL.VMatrix(CMODEL.BGroup.ForegroundRenderer, this, Microsoft.DirectX.Matrix.Zero);
		}
		
		// -------------------------------------------------------------------------------
		#region Bindable Properties

		[Category("Matrix")]
		[CMODEL.VBindable]
        [System.ComponentModel.DefaultValue(0)]
        [CMODEL.MinMax(0, 7)]
        public int Index { get { return _Index.Value; } set { _Index.SetValue(value); } }

        [Category("Matrix")]
        public Microsoft.DirectX.Matrix MatrixIn0 { get { return _MatrixIn0.Value; } set { _MatrixIn0.SetValue(value); } }

        /// <summary>
        /// Reset&lt;Property&gt; methods for each input restore the constructor's identity by
        /// assigning Value directly; one follows each input property.
        /// </summary>
        private void ResetMatrixIn0() { _MatrixIn0.Value = Microsoft.DirectX.Matrix.Identity; }

        [Category("Matrix")]
        public Microsoft.DirectX.Matrix MatrixIn1 { get { return _MatrixIn1.Value; } set { _MatrixIn1.SetValue(value); } }

        private void ResetMatrixIn1() { _MatrixIn1.Value = Microsoft.DirectX.Matrix.Identity; }

        [Category("Matrix")]
        public Microsoft.DirectX.Matrix MatrixIn2 { get { return _MatrixIn2.Value; } set { _MatrixIn2.SetValue(value); } }

        private void ResetMatrixIn2() { _MatrixIn2.Value = Microsoft.DirectX.Matrix.Identity; }

        [Category("Matrix")]
        public Microsoft.DirectX.Matrix MatrixIn3 { get { return _MatrixIn3.Value; } set { _MatrixIn3.SetValue(value); } }

        private void ResetMatrixIn3() { _MatrixIn3.Value = Microsoft.DirectX.Matrix.Identity; }

        [Category("Matrix")]
        public Microsoft.DirectX.Matrix MatrixIn4 { get { return _MatrixIn4.Value; } set { _MatrixIn4.SetValue(value); } }

        private void ResetMatrixIn4() { _MatrixIn4.Value = Microsoft.DirectX.Matrix.Identity; }

        [Category("Matrix")]
        public Microsoft.DirectX.Matrix MatrixIn5 { get { return _MatrixIn5.Value; } set { _MatrixIn5.SetValue(value); } }

        private void ResetMatrixIn5() { _MatrixIn5.Value = Microsoft.DirectX.Matrix.Identity; }

        [Category("Matrix")]
        public Microsoft.DirectX.Matrix MatrixIn6 { get { return _MatrixIn6.Value; } set { _MatrixIn6.SetValue(value); } }

        private void ResetMatrixIn6() { _MatrixIn6.Value = Microsoft.DirectX.Matrix.Identity; }

        [Category("Matrix")]
        public Microsoft.DirectX.Matrix MatrixIn7 { get { return _MatrixIn7.Value; } set { _MatrixIn7.SetValue(value); } }

        private void ResetMatrixIn7() { _MatrixIn7.Value = Microsoft.DirectX.Matrix.Identity; }

        [CMODEL.VBindable(CMODEL.VBindableSupport.GetOnly)]
        [Category("Matrix")]
        public Microsoft.DirectX.Matrix MatrixOut { get { return _MatrixOut.Value; } }
		#endregion

        /// <summary>
        /// Writes Index, the eight inputs in numeric order, and the current MatrixOut. Deserialize
        /// reads the same ten objects back in the same order.
        /// </summary>
        protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Index);
            serializer.Write(_MatrixIn0);
            serializer.Write(_MatrixIn1);
            serializer.Write(_MatrixIn2);
            serializer.Write(_MatrixIn3);
            serializer.Write(_MatrixIn4);
            serializer.Write(_MatrixIn5);
            serializer.Write(_MatrixIn6);
            serializer.Write(_MatrixIn7);
            serializer.Write(_MatrixOut);
        }

        protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _Index = (CMODEL.VInt32)(deserializer.ReadObject()); 
            _MatrixIn0 = (CMODEL.VMatrix)(deserializer.ReadObject());
            _MatrixIn1 = (CMODEL.VMatrix)(deserializer.ReadObject());
            _MatrixIn2 = (CMODEL.VMatrix)(deserializer.ReadObject());
            _MatrixIn3 = (CMODEL.VMatrix)(deserializer.ReadObject());
            _MatrixIn4 = (CMODEL.VMatrix)(deserializer.ReadObject());
            _MatrixIn5 = (CMODEL.VMatrix)(deserializer.ReadObject());
            _MatrixIn6 = (CMODEL.VMatrix)(deserializer.ReadObject());
            _MatrixIn7 = (CMODEL.VMatrix)(deserializer.ReadObject());
            _MatrixOut = (CMODEL.VMatrix)(deserializer.ReadObject());
        }

        /// <summary>
        /// Copies the selected input to MatrixOut on passes carrying F1 and reports
        /// ForegroundRenderer only when SetValue returns true.
        /// </summary>
        protected override CMODEL.BGroup ValidateComponent2(GFX.VRenderer renderer, GFX.VDevice device, CMODEL.BGroup groups)
        {
            if ((groups & CMODEL.BGroup.F1) != CMODEL.BGroup.None)
            {
                // Masking with 7 keeps idx in 0–7 whatever Index holds, so exactly one branch
                // below runs. Index 9 selects input 1, and Index −1, with all bits set, selects
                // input 7.
                int idx = (this._Index.Value) & 7;
                // Holds SetValue's return value from the one branch that runs; it stays false only
                // if that call returns false.
                bool changed = false;
                if (idx == 0) changed = _MatrixOut.SetValue(_MatrixIn0.Value);
                else if (idx == 1) changed = _MatrixOut.SetValue(_MatrixIn1.Value);
                else if (idx == 2) changed = _MatrixOut.SetValue(_MatrixIn2.Value);
                else if (idx == 3) changed = _MatrixOut.SetValue(_MatrixIn3.Value);
                else if (idx == 4) changed = _MatrixOut.SetValue(_MatrixIn4.Value);
                else if (idx == 5) changed = _MatrixOut.SetValue(_MatrixIn5.Value);
                else if (idx == 6) changed = _MatrixOut.SetValue(_MatrixIn6.Value);
                else if (idx == 7) changed = _MatrixOut.SetValue(_MatrixIn7.Value);


                // MatrixTransformation adds ForegroundRenderer on every pass that multiplies, but
                // this component adds it only when SetValue returned true.
                if (changed) groups |= CMODEL.BGroup.ForegroundRenderer;
            }
            
            // Groups without F1 come back unchanged, leaving MatrixOut as it was.
            return groups;
        }

    }

}
