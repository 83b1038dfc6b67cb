using System;
using System.ComponentModel;
using SlimDX;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes.Material;

namespace Zalrafen.ImageProc
{
	/// <summary>
	/// Base of the texture mapping nodes (015's TextureMappingBase on the current API): a derived class builds
	/// <see cref="matrix"/> (raising group a) and <see cref="mappingData"/> (groups b, c); this class combines the
	/// matrix with Base according to Order and publishes both through the Matrix and Mapping outputs.
	/// </summary>
	[Zalrafen.Kernel.MetaData]
	public class TextureMappingBase : VComponent
	{
		protected VInt32 _Order;

		[VBindable]
		[Category("Matrix")]
		[DefaultValue(MatrixOrder.Append)]
		public MatrixOrder Order
		{
			get { return (MatrixOrder)_Order.Value; }
			set { _Order.SetValue((int)value); }
		}

		protected VValueType _Mapping;

		[VBindable(VBindableSupport.Source)]
		[Category("Mapping")]
		public MappingData Mapping
		{
			get { return (MappingData)_Mapping.Value; }
		}

		protected VMatrix _Matrix;

		[VBindable(VBindableSupport.Source)]
		[Category("Mapping")]
		public Matrix Matrix
		{
			get { return _Matrix.Value; }
		}

		protected VMatrix _Base;

		[Category("Matrix")]
		[VBindable(Substitutable = true)]
		public Matrix Base
		{
			get { return _Base.Value; }
			set { _Base.SetValue(value); }
		}

		protected override BGroup InputGroups
		{
			get { return base.InputGroups | BGroup.D; }
		}

		protected Matrix matrix = Matrix.Identity;

		/// <summary>
		/// Filled by derived classes and pushed into _Mapping on each validation; reset to DEFAULT after loading.
		/// </summary>
		protected MappingData mappingData = MappingData.DEFAULT;

		public TextureMappingBase(VSite site, string name)
			: base(site, name)
		{
			_Order = new VInt32(BGroup.D, this, (int)MatrixOrder.Append);
			_Base = new VMatrix(BGroup.D, this, Matrix.Identity);
			_Matrix = new VMatrix(BGroup.a | BGroup.d, this, Matrix.Identity);
			_Mapping = new VValueType(BGroup.a | BGroup.b | BGroup.c | BGroup.d, this, MappingData.DEFAULT);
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
			int version = deserializer.ReadVersion(2);
			this._Order = (VInt32)deserializer.ReadObject();
			this._Mapping = (VValueType)deserializer.ReadObject();
			this._Base = (VMatrix)deserializer.ReadObject();
			// Version 1 streams carry no matrix, so a fresh identity matrix takes its place.
			if (version >= 2) this._Matrix = (VMatrix)deserializer.ReadObject();
			else _Matrix = new VMatrix(BGroup.a | BGroup.d, this, Matrix.Identity);
			this.mappingData = MappingData.DEFAULT;
		}

		/// <summary>
		/// Combines the derived-class matrix with Base according to Order: Append applies the matrix first, then
		/// Base; Prepend applies Base first, then the matrix; Override ignores Base.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & (BGroup.a | BGroup.D)) != 0)
			{
				switch ((MatrixOrder)_Order.Value)
				{
					case MatrixOrder.Append:
						mappingData.Transformation = Matrix.Multiply(matrix, _Base.Value);
						break;
					case MatrixOrder.Prepend:
						mappingData.Transformation = Matrix.Multiply(_Base.Value, matrix);
						break;
					default:
						mappingData.Transformation = matrix;
						break;
				}
				_Matrix.Value = mappingData.Transformation;
				groups |= BGroup.d;
			}

			if ((groups & (BGroup.a | BGroup.b | BGroup.c | BGroup.d)) != 0)
				_Mapping.Value = mappingData;
			return groups;
		}

		/// <summary>
		/// Carries the mapping over onto a material's texture stage when a legacy SetTexture is converted. Returns
		/// null on success, or why it cannot; only mapping types that know the new stage can.
		/// </summary>
		[Localizable(false)]
		internal virtual string _AutoResolve(PgTextureStage textureStage)
		{
			return "Can't handle mapping type";
		}
	}
}
