/*
 * Base texture-mapping node holding Order, Base, the Matrix and Mapping outputs, and the protected
 * matrix and mappingData that derived classes fill before calling its ValidateComponent2. That
 * method combines matrix with Base according to Order, copies the result into Matrix, and
 * publishes mappingData through Mapping on each call.
 */
using Microsoft.DirectX;
using System;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Amx = Microsoft.DirectX;
namespace Zalrafen.ImageProc
{
	[SmallAttribute]
	[Category("Texture")]
	[ClassIcon("Icons.Mapping.png", "Zalrafen.Nodes.Design")]
	[SortAttribute(50)]
	[VToolBoxItem("Mapping", "", "Icons.Mapping.png", "Zalrafen.Nodes.Design")]
	public class TextureMappingBase : VComponent
	{
		protected VInt32 _Order;

		[VBindable]
		[Category("Matrix")]
		[MinMax(0, 255)]
		[DefaultValue(0)]
		public MatrixOrder Order
		{
			get
			{
				return (MatrixOrder)_Order.Value;
			}
			set
			{
				_Order.SetValue((int)value);
			}
		}

		/// <summary>
		/// Created in Local, LocalMaterial and LocalGeometry, the flags derived classes add when
		/// they change mappingData.
		/// </summary>
		protected VValueType _Mapping;

		[VBindable(VBindableSupport.Get)]
		[Category("Mapping")]
		public MappingData Mapping
		{
			get
			{
				return (MappingData)(ValueType)_Mapping.Value;
			}
		}

		protected VMatrix _Matrix;

		[VBindable(VBindableSupport.Get)]
		[Category("Mapping")]
		public Amx.Matrix Matrix
		{
			get
			{
				return _Matrix.Value;
			}
		}

		protected VMatrix _Base;

		[Category("Matrix")]
		[VBindable(Substitutable = true)]
		public Amx.Matrix Base
		{
			get
			{
				return _Base.Value;
			}
			set
			{
				_Base.SetValue(value);
			}
		}

		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.Geometry;
			}
		}

		/// <summary>
		/// Must be set by the derived class before this ValidateComponent2 runs; read only when the
		/// Input flag is set.
		/// </summary>
		protected Amx.Matrix matrix;

		protected MappingData mappingData = MappingData.DEFAULT;

		public TextureMappingBase(VSite site, string name)
		: base(site, name)
		{
			_Order = new VInt32(BGroup.Input, this, 0);
			_Base = new VMatrix(BGroup.Input, this, Amx.Matrix.Identity);
			_Matrix = new VMatrix(BGroup.Local, this, Amx.Matrix.Identity);
			_Mapping = new VValueType(BGroup.Local | BGroup.LocalMaterial | BGroup.LocalGeometry, this, MappingData.DEFAULT);
		}

		private void ResetBase()
		{
			_Base.Value = Amx.Matrix.Identity;
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(2);
			serializer.Write(_Order);
			serializer.Write(_Mapping);
			serializer.Write(_Base);
			serializer.Write(_Matrix);
		}
		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Version 1 streams carry no Matrix value, so an identity one is created instead.
			int version = deserializer.ReadVersion(2);
			this._Order = (VInt32)deserializer.ReadObject();
			this._Mapping = (VValueType)deserializer.ReadObject();
			this._Base = (VMatrix)deserializer.ReadObject();
			if (version >= 2) this._Matrix = (VMatrix)deserializer.ReadObject();
			else
			{
				_Matrix = new VMatrix(BGroup.Local, this, Amx.Matrix.Identity);
			}
			// mappingData is not stored; it starts from DEFAULT and is refilled by the next
			// validation.
			this.mappingData = MappingData.DEFAULT;
		}
		protected virtual bool Multiply(Amx.Matrix m)
		{
			return true;
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Input) != 0)
			{
				// Incremental gives matrix times Base, Append gives Base times matrix, and Manual
				// or any unknown value uses matrix alone.
				switch ((MatrixOrder)_Order.Value)
				{
					case MatrixOrder.Incremental:
						mappingData.Transformation = Amx.Matrix.Multiply(matrix, _Base.Value);
						break;
					case MatrixOrder.Append:
						mappingData.Transformation = Amx.Matrix.Multiply(_Base.Value, matrix);
						break;
					case MatrixOrder.Manual:
					default:
						mappingData.Transformation = matrix;
						break;
				}
				_Matrix.Value = mappingData.Transformation;
				groups |= BGroup.Local;
			}

			// Assigned whatever flags are set, so Mapping always reflects the latest mappingData.
			_Mapping.Value = mappingData;
			return groups;
		}

	}
}
