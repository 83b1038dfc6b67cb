/*
 * Blends two 4x4 matrices into a third as a graph component. MatrixA and MatrixB are the
 * endpoints, Morph is a percentage weight, and MatrixOut is a read-only result rebuilt in
 * ValidateComponent2. Each input sits in a value holder tagged with the texture group, and the
 * result sits in a holder tagged with the output group. When the texture group is validated, the
 * blend is recomputed and the output group is added to the returned flags if the output holder
 * accepts the new matrix. Serialize and Deserialize handle the four holders in one fixed order
 * under version 1.
 */
using Microsoft.DirectX;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
	using Kernel.Sys;
	using Kernel.Gfx;
	using Kernel.CModel;
	using Kernel.IO;

	[
	EditorBrowsableAttribute(EditorBrowsableState.Never), 
	Category("Logic"),
	ClassIconAttribute("Icons.MMorph.png", "Zalrafen.Nodes.Design"),
	VToolBoxItem("Matrix Morph", "Morph", "Icons.MMorph.png", "Zalrafen.Nodes.Design", ParentItem=typeof(MatrixTransformation)),
	Sort(0x3c),
	PropertyBindingTransformer("MatrixA", "MatrixOut")
	]
	public class MatrixMorph : VComponent
	{
		protected override VEdition Edition
		{
			get { return VEdition.PRO; }
		}

		#region Exposed Properties
		[Category("Matrix")]
		public Matrix MatrixA
		{
			get { return _MatrixA.Value; }
			set { _MatrixA.SetValue(value); }
		}
		/// <summary>
		/// Follows the Reset&lt;Property&gt; naming pattern that System.ComponentModel designers
		/// look for. It assigns Value directly instead of going through SetValue.
		/// </summary>
		void ResetMatrixA() { _MatrixA.Value = Matrix.Identity; }

		[Category("Matrix")]
		public Matrix MatrixB
		{
			get { return _MatrixB.Value; }
			set { _MatrixB.SetValue(value); }
		}
		void ResetMatrixB() { _MatrixB.Value = Matrix.Identity; }

		[Sort(1)]
		[Category("Matrix"), DefaultValue(0.0f), Percentage, MinMax(0f, 100f, 1f)]
		public float Morph
		{
			get { return _Morph.Value; }
			set { _Morph.SetValue(value); }
		}

		[VBindable(VBindableSupport.Get)]
		[Category("Matrix")]
		public Matrix MatrixOut
		{
			get { return _MatrixOut.Value; }
		}
		#endregion
		#region Value Properties
		protected VMatrix _MatrixA;
		protected VMatrix _MatrixB;
		protected VSingle _Morph;
		protected VMatrix _MatrixOut;
		#endregion

		protected override BGroup InputGroups { get { return BGroup.Texture; } }

		/// <summary>
		/// Every holder starts at identity or zero. MatrixOut stays Matrix.Zero until the first
		/// validation fills it.
		/// </summary>
		public MatrixMorph(VSite site, string name) : base(site, name)
		{
			_MatrixA = new VMatrix(BGroup.Texture, this, Matrix.Identity);
			_MatrixB = new VMatrix(BGroup.Texture, this, Matrix.Identity);
			_Morph = new VSingle(BGroup.Texture, this, 0);
			_MatrixOut = new VMatrix(BGroup.Output, this, Matrix.Zero);
		}

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
			serializer.Write(_MatrixA);
			serializer.Write(_MatrixB);
			serializer.Write(_Morph);
			serializer.Write(_MatrixOut);
		}

		/// <summary>
		/// Reads must follow the exact order Serialize writes. The holders are replaced with the
		/// read objects, not filled in place.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);
			_MatrixA	 = (VMatrix)deserializer.ReadObject();
			_MatrixB	 = (VMatrix)deserializer.ReadObject();
			_Morph		 = (VSingle)deserializer.ReadObject();
			_MatrixOut	 = (VMatrix)deserializer.ReadObject();
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Texture) == BGroup.Texture)
			{
				Matrix matrixA = _MatrixA.Value;
				Matrix matrixB = _MatrixB.Value;
				// Morph is stored as 0 to 100 and turned into a 0 to 1 weight here, then clamped.
				// So 150 acts as 1 (pure MatrixB) and -20 acts as 0 (pure MatrixA).
				float	 morph	= _Morph.Value / 100.0f;

				Matrix matrixOut = new Matrix();

				if (morph < 0)
					morph = 0;
				else if (morph > 1)
					morph = 1;

				float inv_morph = 1.0f-morph;
				if (inv_morph < 0)
					inv_morph = 0;
				else if (inv_morph > 1)
					inv_morph = 1;

				// Each entry is blended on its own as out = A*(1-m) + B*m. With Morph 25, m is
				// 0.25, so an entry of 2 in A and 6 in B gives 2*0.75 + 6*0.25 = 3. Because
				// entries mix linearly, a blend of two rotations is in general not a pure
				// rotation.
				matrixOut.M11 = matrixA.M11 * inv_morph + matrixB.M11 * morph;
				matrixOut.M12 = matrixA.M12 * inv_morph + matrixB.M12 * morph;
				matrixOut.M13 = matrixA.M13 * inv_morph + matrixB.M13 * morph;
				matrixOut.M14 = matrixA.M14 * inv_morph + matrixB.M14 * morph;
				matrixOut.M21 = matrixA.M21 * inv_morph + matrixB.M21 * morph;
				matrixOut.M22 = matrixA.M22 * inv_morph + matrixB.M22 * morph;
				matrixOut.M23 = matrixA.M23 * inv_morph + matrixB.M23 * morph;
				matrixOut.M24 = matrixA.M24 * inv_morph + matrixB.M24 * morph;
				matrixOut.M31 = matrixA.M31 * inv_morph + matrixB.M31 * morph;
				matrixOut.M32 = matrixA.M32 * inv_morph + matrixB.M32 * morph;
				matrixOut.M33 = matrixA.M33 * inv_morph + matrixB.M33 * morph;
				matrixOut.M34 = matrixA.M34 * inv_morph + matrixB.M34 * morph;
				matrixOut.M41 = matrixA.M41 * inv_morph + matrixB.M41 * morph;
				matrixOut.M42 = matrixA.M42 * inv_morph + matrixB.M42 * morph;
				matrixOut.M43 = matrixA.M43 * inv_morph + matrixB.M43 * morph;
				matrixOut.M44 = matrixA.M44 * inv_morph + matrixB.M44 * morph;

				// The output group is only added when SetValue returns true, and that is how the
				// change reaches the caller through the returned flags.
				if (_MatrixOut.SetValue(matrixOut))
					groups |= BGroup.Output;
			}
			return groups;
		}
	}
}
