/*
 * Exposes a constant identity matrix as a bindable source. The value is set once at construction,
 * and validation recomputes nothing; it only flags output group a whenever group A is flagged.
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
	public sealed class MatrixIdentity : VComponent
	{
		VMatrix _Identity;

		protected override BGroup InputGroups
		{
			get { return BGroup.A; }
		}

		public MatrixIdentity (VSite site, string name) : base (site, name)
		{
			this._Identity = new VMatrix(BGroup.a, this, MatrixEx.Identity);
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Matrix")]
		public Matrix Identity { get { return _Identity.Value; } }

		protected override void Serialize (ISerializer serializer, StreamingContext context)
		{
			// The version and the field are written before the base data here, and Deserialize
			// reads in this same order, so the two must change together.
			serializer.WriteVersion(100);
			serializer.Write(this._Identity);
			base.Serialize(serializer, context);
		}

		protected override void Deserialize (IDeserializer deserializer, StreamingContext context)
		{
			deserializer.ReadVersion(100);
			this._Identity = (VMatrix)deserializer.ReadObject();
			base.Deserialize(deserializer, context);
		}

		protected override BGroup ValidateComponent2 (VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				groups |= BGroup.a;
			}
			return groups;
		}
	}
}
