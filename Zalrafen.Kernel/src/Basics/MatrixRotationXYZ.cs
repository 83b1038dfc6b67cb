/*
 * Produces a rotation about one chosen coordinate axis and hands it to MatrixTransformation for
 * combining with Base. Axis and Angle are group-A inputs. When group A is flagged, validation
 * builds the rotation into the inherited matrix field, and base validation then multiplies it with
 * Base according to Order.
 */
using System;

using SlimDX;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
	[MetaData]
	public class MatrixRotationXYZ : MatrixTransformation
	{
		public enum XYZ { X , Y, Z }

		protected VInt32 _Axis;
		protected VSingle _Angle;

		public MatrixRotationXYZ (VSite site, string name) : base (site, name)
		{
			this._Axis = new VInt32(BGroup.A, this, (int) XYZ.X);
			this._Angle = new VSingle(BGroup.A, this, 0);
		}
		
		[VCategory("Rotation")]
		[System.ComponentModel.DefaultValue(XYZ.X)]
		public XYZ Axis { get { return (XYZ) _Axis.Value; } set { _Axis.SetValue((int)value); } }

		[VCategory("Rotation")]
		[System.ComponentModel.DefaultValue(0f)]
		[MinMax(float.MinValue, float.MaxValue, 1f)]
		public float Angle { get { return _Angle.Value; } set { _Angle.SetValue(value); } }

		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(this._Axis);
			serializer.Write(this._Angle);
		}

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			this._Axis = (VInt32)deserializer.ReadObject();
			this._Angle = (VSingle)deserializer.ReadObject();
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				switch ((XYZ)_Axis.Value)
				{
					case XYZ.X:
						// Angle is in degrees and is converted to radians: 90 becomes 90 / 180 * π
						// ≈ 1.5708.
						matrix = Matrix.RotationX(_Angle.Value / 180f * (float)Math.PI);
						break;

					case XYZ.Y:
						matrix = Matrix.RotationY(_Angle.Value / 180f * (float)Math.PI);
						break;

					case XYZ.Z:
						matrix = Matrix.RotationZ(_Angle.Value / 180f * (float)Math.PI);
						break;

					// An Axis outside X, Y and Z, possible because it is stored as a plain int,
					// yields the identity.
					default:
						matrix = MatrixEx.Identity;
						break;
				}
			}

			// Runs even when only group B is flagged. The matrix field then still holds the last
			// rotation, so a new Base or Order is combined with that rotation.
			return base.ValidateComponent2(renderer, device, groups);
		}
	}
}
