/*
 * Supplies reference matrices for particle module setup through an abstract group and two
 * variants. Each variant answers GetMatrixDruingSetup with an optional matrix and a flag saying
 * whether the result can change over time. The identity variant always returns the identity with
 * the flag cleared. The anchor variant combines the inverse of ms2ws with the first usable anchor
 * matrix and sets the flag.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Basics;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public abstract class PgRefMatrix : PropertyGroup
	{
		#region CTOR

		/// <summary>
		/// The standard constructor for PgRefMatrix
		/// </summary>
		/// <param name="groupProperty"></param>
		/// <param name="preset"></param>
		public PgRefMatrix(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty,preset)
		{
		}

		#endregion


		#region Saving and Loading

		/// <summary>
		/// Save the data of this reference matrix along with its version
		/// </summary>
		protected override sealed void Serialize(ISerializer serializer,
			System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize (serializer,context);
			// The version follows the base data, and Deserialize reads it in the same order, so
			// the two methods must change together.
			serializer.WriteVersion(0);
		}

		/// <summary>
		/// Deserializes the data of this reference matrix.
		/// </summary>
		protected override sealed void Deserialize(IDeserializer deserializer,
			System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize (deserializer,context);
			deserializer.ReadVersion(0);
		}

		#endregion

		/// <summary>
		/// Make property values available in hot thread
		/// </summary>
		/// <param name="renderer"></param>
		/// <param name="device"></param>
		/// <param name="groups"></param>
		public override void Validate(VRenderer renderer, VDevice device, 
			ref BGroup groups)
		{
			// Only a group A change adds pg; other groups pass through unchanged.
			if (groups.HasFlag(BGroup.A))
				groups |= BGroup.pg;
		}

		/// <summary>
		/// A null result means no matrix is available.
		/// </summary>
		internal abstract Matrix44A? GetMatrixDruingSetup(out bool continuousUpdate,
			ref Matrix44A ms2ws);
	}

	[MetaData]
	public class PgRefMatrixIdentity : PgRefMatrix
	{
		#region Fields
		public override String StaticName
		{
			get {return DN;}
		}

		public override String DisplayName
		{
			get { return DN; }
		}
		#endregion

		#region CTOR

		/// <summary>
		/// The standard constructor for PgRefMatrixIdentity
		/// </summary>
		/// <param name="groupProperty"></param>
		/// <param name="preset"></param>
		public PgRefMatrixIdentity(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty,preset)
		{
		}


		#endregion


		internal override Matrix44A? GetMatrixDruingSetup(out bool continuousUpdate,
			ref Matrix44A ms2ws)
		{
			continuousUpdate = false;
			return Matrix44A.Identity;
		}
	}

	[MetaData]
	public class PgRefMatrixAnchor : PgRefMatrix
	{
		#region Fields
		public override String StaticName
		{
			get {return DN;}
		}

		public override String DisplayName
		{
			get { return DN; }
		}
		#endregion

		[OrdinaryProperty(BGroup = BGroup.B, Category = "Anchor", Favored = true)]
		protected VController<IWorldAnchor> Anchor;

		IWorldAnchor AnchorRef;

		#region CTOR

		/// <summary>
		/// The standard constructor for PgRefMatrixAnchor
		/// </summary>
		/// <param name="groupProperty"></param>
		/// <param name="preset"></param>
		public PgRefMatrixAnchor(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}
		#endregion


		/// <summary>
		/// Replaces the base rule without calling it: group B, which holds Anchor, triggers pg
		/// here, and group A does not.
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if (groups.HasFlag(BGroup.B))
			{
				// A null controller leaves the cached anchor null.
				AnchorRef = (Anchor == null) ? null : Anchor.Value;
				groups |= BGroup.pg;
			}
		}


		internal override Matrix44A? GetMatrixDruingSetup(out bool continuousUpdate,
			ref Matrix44A ms2ws)
		{
			continuousUpdate = true;
			// The anchor is re-read on every call, so the value cached by Validate is refreshed
			// here.
			AnchorRef = Anchor.Value;

			// Stays null when there is no anchor or every entry is inactive or blocked.
			Matrix44A? ret = default(Matrix44A?);
			if (AnchorRef != null)
			{
				foreach (IAnchorData ad in AnchorRef.AnchorData)
				{
					// Unusable entries are skipped, and the break makes the first usable entry
					// win.
					if (ad.Inactive || ad.Blocked) continue;
					var inv = ms2ws.Invert();
					var mat = ad.Matrix;
					// The anchor matrix is converted from its slim form before it is multiplied.
					var slimmat = Matrix44A.FromSlim(ref mat);
					ret = Matrix44A.Mul(ref inv, ref slimmat);
					break;
				}
			}

			return ret;
		}
	}
}
