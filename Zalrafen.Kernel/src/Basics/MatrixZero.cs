/*
 * Exposes a constant all-zero matrix as a bindable source. Validation recomputes nothing and only
 * raises output group a when group A is flagged.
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
	public sealed class MatrixZero : VComponent
	{
		VMatrix _Zero;

		protected override BGroup InputGroups
		{
			get { return BGroup.A; }
		}

		public MatrixZero (VSite site, string name) : base (site, name)
		{
			// A default-constructed SlimDX Matrix struct has all sixteen elements set to zero.
			this._Zero = new VMatrix(BGroup.a, this, new Matrix());
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Matrix")]
		public Matrix Zero { get { return _Zero.Value; } }

		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			// The version and the field come before the base data here, and Deserialize mirrors
			// that order.
			serializer.WriteVersion(100);
			serializer.Write(this._Zero);
			base.Serialize(serializer, context);
		}

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(100);
			this._Zero = (VMatrix)deserializer.ReadObject();
			base.Deserialize(deserializer, context);
		}

		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// The base ValidateComponent2 is not called, so the returned groups are this
				// method's whole result.
				groups |= BGroup.a;
			}
			return groups;
		}
	}
}
