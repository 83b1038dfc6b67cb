/*
 * Combines a matrix produced by a subclass with a bindable Base matrix. Subclasses write the
 * protected matrix field and then call this ValidateComponent2. On group A or B it multiplies
 * matrix with Base in the order Order gives and stores the product in Result.
 */
using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
	[PropertyBindingTransformer(typeof(Matrix), typeof(VMatrix), "Base", "Result")]
	[MetaData]
	public class MatrixTransformation : VComponent
	{
		protected VInt32 _Order;
		protected VMatrix _Result;
		protected VMatrix _Base;

		protected override BGroup InputGroups
		{
			get { return BGroup.A | BGroup.B; }
		}

		public MatrixTransformation (VSite site, string name) : base (site, name)
		{
			this._Order = new VInt32(BGroup.B, this, 0);
			this._Base = new VMatrix(BGroup.B, this, MatrixEx.Identity);
			// Result is tagged with both output groups a and b, though validation here raises only
			// a.
			this._Result = new VMatrix(BGroup.a | BGroup.b, this, new Matrix());
		}

		[VBindable()]
		[VCategory("Matrix")]
		[System.ComponentModel.DefaultValue(MatrixOrder.Append)]
		[MinMax(0, 255)]
		public MatrixOrder Order { get { return (MatrixOrder) _Order.Value; } set { _Order.SetValue((int)value); } }

		[VBindable(VBindableSupport.Source)]
		[VCategory("Matrix")]
		public Matrix Result { get { return _Result.Value; } }
		public VMatrix ResultProperty { get { return _Result; } }

		[VCategory("Matrix")]
		[VBindable(Substitutable = true)]
		public Matrix Base { get { return _Base.Value; } set { _Base.SetValue(value); } }
		/// <summary>
		/// Follows the Reset-plus-property-name pattern that System.ComponentModel finds by
		/// reflection, because a Matrix cannot be given as a DefaultValue attribute. It restores
		/// Base to the identity.
		/// </summary>
		void ResetBase() { _Base.Value = MatrixEx.Identity; }

		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(this._Order);
			serializer.Write(this._Result);
			serializer.Write(this._Base);
		}

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this._Order = (VInt32)deserializer.ReadObject();
			this._Result = (VMatrix)deserializer.ReadObject();
			this._Base = (VMatrix)deserializer.ReadObject();
		}

		/// <summary>
		/// Append computes m × Base and Prepend computes Base × m. Any other Order value, which the
		/// 0 to 255 range allows, makes Result just m and ignores Base. The method returns true in
		/// every case.
		/// </summary>
		protected virtual bool Multiply(Matrix m)
		{
			switch (_Order.Value)
			{
				case (int) MatrixOrder.Append:
					_Result.Value = Matrix.Multiply(m, _Base.Value);
					break;

				case (int) MatrixOrder.Prepend:
					_Result.Value = Matrix.Multiply(_Base.Value, m);
					break;

				default:
					_Result.Value = m;
					break;
			}
			return true;
		}

		/// <summary>
		/// This stays the zero matrix unless a subclass assigns it before base validation; left at
		/// zero, Result is zero for both Append and Prepend.
		/// </summary>
		protected Matrix matrix;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & (BGroup.A | BGroup.B)) != 0)
			{
				Multiply(matrix);
				groups |= BGroup.a;
			}

			return groups;
		}
	}
}
