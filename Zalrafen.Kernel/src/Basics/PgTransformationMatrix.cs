/*
 * Stores a whole transformation matrix as one bindable value and hands it unchanged to the shared
 * useMatrix field during validation. CreateMembers starts it at identity, Serialize and
 * Deserialize write and read it after the base data under version 1, and DisplayName picks its
 * identity or custom text from useMatrix.
 */
using System.ComponentModel;
using SlimDX;
using SlimDX.Direct3D11;
using MapMode = SlimDX.Direct3D11.MapMode;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Utilities;

namespace Zalrafen.Basics
{
	// DANGER:
	//
	// Pay Attention when changing/adding/deleting something here.
	//
	// All changes will have to be copied to "PgTransformationAxis"
	// which is a helper class for our Axis-Element

	[Zalrafen.Kernel.MetaData]
	public class PgTransformationMatrix : PgTransformationBase
	{
		#region Transformation Members

		/// <summary>
		/// Created in group A starting at identity, so Validate picks up each change to it.
		/// </summary>
		private Zalrafen.Kernel.CModel.VMatrix _Matrix;

		[VBindable(Substitutable = true)]
		public Matrix Matrix
		{
			get { return _Matrix.Value; }
			set { _Matrix.SetValue(value); }
		}

		private void ResetMatrix()
		{
			// Goes through the setter, so the reset passes through SetValue like any other edit.
			Matrix = MatrixEx.Identity;
		}

		#endregion

		#region Transformation Constructor

		public PgTransformationMatrix(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		#endregion

		#region Static Name

		public override string StaticName
		{
			get { return DN; }
		}

		#endregion

		#region Display Name

		public override string DisplayName
		{
			get
			{
				// Reads useMatrix, not Matrix, so the name reflects the last Validate rather than
				// the current value.
				if (useMatrix.IsIdentity)
				{
					return Zalrafen.Kernel.MetaData.PropertyGroups.PgTransformationMatrix_DN_Identity;
				}
				else
				{
					return Zalrafen.Kernel.MetaData.PropertyGroups.PgTransformationMatrix_DN_Custom;
				}
			}
		}

		#endregion

		#region Members Creation

		protected override void CreateMembers()
		{
			base.CreateMembers();
			_Matrix = new Zalrafen.Kernel.CModel.VMatrix(Zalrafen.Kernel.CModel.BGroup.A, Component, Matrix.Identity) { Favored = true };
		}

		#endregion

		#region (De-)Serialization Code

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_Matrix);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			// Replaces the member created in CreateMembers with the stored one, in the order
			// Serialize wrote it.
			_Matrix = (VMatrix)deserializer.ReadObject();
		}

		#endregion

		#region Validation

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// The matrix is copied as is, with no composition from separate parts as in the
				// axis variant.
				useMatrix = Matrix;

				useMatrixIsIdentity = useMatrix.IsIdentity;
				
				groups |= BGroup.pg;
			}
		}

		#endregion
	}

}
