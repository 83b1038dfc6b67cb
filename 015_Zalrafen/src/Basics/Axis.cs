/*
 * Builds a local transform for a scene node from position, rotation in degrees, rotation center,
 * per-axis scaling times one overall factor, and scaling center. When the Layout group is being
 * validated, ValidateComponent2 copies those values into the Data struct, turns them into
 * useMatrix, publishes that matrix through the World value and raises the Animator group. The
 * nested render node multiplies useMatrix onto the device's current world transform during Setup
 * and restores the previous one afterwards. Bounding-box data and GetLocalMatrix read what the
 * last validation cached, and serialization stores all seventeen values in one fixed order.
 */
using System;
using System.Runtime.Serialization;

using Microsoft.DirectX;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using T = Zalrafen.Kernel.Sys.AbsGroup;

namespace Zalrafen.Basics
{
	[VToolBoxItem("Axis", "", "Icons.Axis.png", "Zalrafen.Nodes.Design")]
	[DynamicHintTag("Zalrafen.Basics.Axis")]
	[ClassIcon("Icons.Axis.png", "Zalrafen.Nodes.Design")]
	[Sort(1)]
	[System.ComponentModel.Category("World")]
	[Serializable]
	public class Axis : VSingleLinkable, IManagedCategories, IAbsBoundingBox, ILocalTransformation
	{
		/// <summary>
		/// Degrees per radian, about 57.2958; rotation values are divided by it, so 90 becomes
		/// about 1.5708 radians.
		/// </summary>
		protected const float RAD = (float)(180 / System.Math.PI);

		/// <summary>
		/// Render-side node for one Axis; it reads the owner's useMatrix at setup time and holds no
		/// transform values of its own.
		/// </summary>
		private class ABS : AbsNode, IAbsWorld
		{
			Axis axis;
			/// <summary>
			/// Combined matrix computed in Setup and handed out through WorldMatrix and ApplyWorld.
			/// </summary>
			Matrix world;

			public ABS(Axis axis)
				: base(axis)
			{
				this.axis = axis;
			}

			Matrix IAbsWorld.WorldMatrix
			{
				get { return world; }
			}

			/// <summary>
			/// Writes the combined matrix into the device's world transform.
			/// </summary>
			void IAbsWorld.ApplyWorld(VDevice device)
			{
				device.Device.Transform.World = world;
			}

			/// <summary>
			/// Composes the local matrix with whatever world transform the device holds at this
			/// point, then registers this node with the world stack; it always reports success.
			/// </summary>
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Local matrix on the left, so with Direct3D row vectors the local transform is
				// applied first and the inherited transform second.
				world = axis.useMatrix * device.Device.Transform.World;
				device.VRS.World.Setup(this);
				return true;
			}

			/// <summary>
			/// Pops the world transform that Setup registered, so later nodes see the previous
			/// world again.
			/// </summary>
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.World.Restore();
			}
		}


		/// <summary>
		/// All transform inputs are created in the Layout group, and that group is what
		/// ValidateComponent2 reacts to.
		/// </summary>
		protected override BGroup InputGroups { get { return BGroup.Layout; } }


		/// <summary>
		/// Output of the node; ValidateComponent2 overwrites it with the computed matrix whenever
		/// Layout values are revalidated.
		/// </summary>
		[VBindable(VBindableSupport.Indexed | VBindableSupport.Val)]
		[System.ComponentModel.Category("World")]
		public Matrix World { get { return _World.Value; } set { _World.SetValue(value); } }

		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("Position")]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionX { get { return _PositionX.Value; } set { _PositionX.SetValue(value); } }

		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("Position")]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionY { get { return _PositionY.Value; } set { _PositionY.SetValue(value); } }

		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("Position")]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionZ { get { return _PositionZ.Value; } set { _PositionZ.SetValue(value); } }


		/// <summary>
		/// Rotation values are in degrees and are converted to radians only inside
		/// GetResultingMatrix.
		/// </summary>
		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("Rotation")]
		[MinMax(float.MinValue, float.MaxValue, 1f)]
		public float RotationX { get { return _RotationX.Value; } set { _RotationX.SetValue(value); } }

		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("Rotation")]
		[MinMax(float.MinValue, float.MaxValue, 1f)]
		public float RotationY { get { return _RotationY.Value; } set { _RotationY.SetValue(value); } }

		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("Rotation")]
		[MinMax(float.MinValue, float.MaxValue, 1f)]
		public float RotationZ { get { return _RotationZ.Value; } set { _RotationZ.SetValue(value); } }


		/// <summary>
		/// Rotation pivot; it only changes the result when some rotation is non-zero.
		/// </summary>
		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("RotationCenter")]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float RotationCenterX { get { return _RotationCenterX.Value; } set { _RotationCenterX.SetValue(value); } }

		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("RotationCenter")]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float RotationCenterY { get { return _RotationCenterY.Value; } set { _RotationCenterY.SetValue(value); } }

		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("RotationCenter")]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float RotationCenterZ { get { return _RotationCenterZ.Value; } set { _RotationCenterZ.SetValue(value); } }


		/// <summary>
		/// Each per-axis scale is multiplied by ScalingFactorAll before use.
		/// </summary>
		[System.ComponentModel.DefaultValue(1f)]
		[System.ComponentModel.Category("Scaling")]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ScalingX { get { return _ScalingX.Value; } set { _ScalingX.SetValue(value); } }

		[System.ComponentModel.DefaultValue(1f)]
		[System.ComponentModel.Category("Scaling")]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ScalingY { get { return _ScalingY.Value; } set { _ScalingY.SetValue(value); } }

		[System.ComponentModel.DefaultValue(1f)]
		[System.ComponentModel.Category("Scaling")]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ScalingZ { get { return _ScalingZ.Value; } set { _ScalingZ.SetValue(value); } }

		/// <summary>
		/// Uniform multiplier; a factor of 0.5 with ScalingX 2 yields an effective X scale of 1.
		/// </summary>
		[System.ComponentModel.DefaultValue(1f)]
		[System.ComponentModel.Category("ScalingFactor")]
		[MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ScalingFactorAll { get { return _ScalingFactorAll.Value; } set { _ScalingFactorAll.SetValue(value); } }


		/// <summary>
		/// Scaling pivot; it only changes the result when some effective scale differs from 1.
		/// </summary>
		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("ScalingCenter")]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float ScalingCenterX { get { return _ScalingCenterX.Value; } set { _ScalingCenterX.SetValue(value); } }

		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("ScalingCenter")]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float ScalingCenterY { get { return _ScalingCenterY.Value; } set { _ScalingCenterY.SetValue(value); } }

		[System.ComponentModel.DefaultValue(0f)]
		[System.ComponentModel.Category("ScalingCenter")]
		[MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float ScalingCenterZ { get { return _ScalingCenterZ.Value; } set { _ScalingCenterZ.SetValue(value); } }



		/// <summary>
		/// Lives in the Animator group, unlike the Layout inputs, and receives the matrix computed
		/// from them.
		/// </summary>
		protected VMatrix _World;


		protected VSingle _PositionX;
		protected VSingle _PositionY;
		protected VSingle _PositionZ;

		protected VSingle _RotationX;
		protected VSingle _RotationY;
		protected VSingle _RotationZ;

		protected VSingle _RotationCenterX;
		protected VSingle _RotationCenterY;
		protected VSingle _RotationCenterZ;

		protected VSingle _ScalingX;
		protected VSingle _ScalingY;
		protected VSingle _ScalingZ;
		protected VSingle _ScalingFactorAll;

		protected VSingle _ScalingCenterX;
		protected VSingle _ScalingCenterY;
		protected VSingle _ScalingCenterZ;


		/// <summary>
		/// Initial values match the DefaultValue attributes: 1 for the three scales and the overall
		/// factor, 0 for everything else, and identity for World.
		/// </summary>
		public Axis(VSite site, string name)
			: base(site, name)
		{
			this._PositionX = new VSingle(BGroup.Layout, this, 0f);
			this._PositionY = new VSingle(BGroup.Layout, this, 0f);
			this._PositionZ = new VSingle(BGroup.Layout, this, 0f);
			this._RotationX = new VSingle(BGroup.Layout, this, 0f);
			this._RotationY = new VSingle(BGroup.Layout, this, 0f);
			this._RotationZ = new VSingle(BGroup.Layout, this, 0f);
			this._RotationCenterX = new VSingle(BGroup.Layout, this, 0f);
			this._RotationCenterY = new VSingle(BGroup.Layout, this, 0f);
			this._RotationCenterZ = new VSingle(BGroup.Layout, this, 0f);
			this._ScalingX = new VSingle(BGroup.Layout, this, 1f);
			this._ScalingY = new VSingle(BGroup.Layout, this, 1f);
			this._ScalingZ = new VSingle(BGroup.Layout, this, 1f);
			this._ScalingCenterX = new VSingle(BGroup.Layout, this, 0f);
			this._ScalingCenterY = new VSingle(BGroup.Layout, this, 0f);
			this._ScalingCenterZ = new VSingle(BGroup.Layout, this, 0f);
			this._ScalingFactorAll = new VSingle(BGroup.Layout, this, 1f);
			this._World = new VMatrix(BGroup.Animator, this, Matrix.Identity);

			// Position, rotation, scaling and the overall factor are marked favored; the two
			// center groups are not.
			_PositionX.Favored = true;
			_PositionY.Favored = true;
			_PositionZ.Favored = true;
			_RotationX.Favored = true;
			_RotationY.Favored = true;
			_RotationZ.Favored = true;
			_ScalingX.Favored = true;
			_ScalingY.Favored = true;
			_ScalingZ.Favored = true;
			_ScalingFactorAll.Favored = true;
		}

		/// <summary>
		/// Field order here must stay the same as in Deserialize, since values are read back by
		/// position only.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Deserialize reads the same version number back.
			serializer.WriteVersion(1);

			serializer.Write((object)this._PositionX);
			serializer.Write((object)this._PositionY);
			serializer.Write((object)this._PositionZ);
			serializer.Write((object)this._RotationX);
			serializer.Write((object)this._RotationY);
			serializer.Write((object)this._RotationZ);
			serializer.Write((object)this._RotationCenterX);
			serializer.Write((object)this._RotationCenterY);
			serializer.Write((object)this._RotationCenterZ);
			serializer.Write((object)this._ScalingX);
			serializer.Write((object)this._ScalingY);
			serializer.Write((object)this._ScalingZ);
			serializer.Write((object)this._ScalingCenterX);
			serializer.Write((object)this._ScalingCenterY);
			serializer.Write((object)this._ScalingCenterZ);
			serializer.Write((object)this._ScalingFactorAll);
			serializer.Write((object)this._World);

		}

		/// <summary>
		/// Replaces the objects made by the constructor with the stored ones, in the order
		/// Serialize wrote them.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			_PositionX = (VSingle)deserializer.ReadObject();
			_PositionY = (VSingle)deserializer.ReadObject();
			_PositionZ = (VSingle)deserializer.ReadObject();
			_RotationX = (VSingle)deserializer.ReadObject();
			_RotationY = (VSingle)deserializer.ReadObject();
			_RotationZ = (VSingle)deserializer.ReadObject();
			_RotationCenterX = (VSingle)deserializer.ReadObject();
			_RotationCenterY = (VSingle)deserializer.ReadObject();
			_RotationCenterZ = (VSingle)deserializer.ReadObject();
			_ScalingX = (VSingle)deserializer.ReadObject();
			_ScalingY = (VSingle)deserializer.ReadObject();
			_ScalingZ = (VSingle)deserializer.ReadObject();
			_ScalingCenterX = (VSingle)deserializer.ReadObject();
			_ScalingCenterY = (VSingle)deserializer.ReadObject();
			_ScalingCenterZ = (VSingle)deserializer.ReadObject();
			_ScalingFactorAll = (VSingle)deserializer.ReadObject();
			_World = (VMatrix)deserializer.ReadObject();
		}

		/// <summary>
		/// Snapshot of the effective transform inputs, with scales already multiplied by the
		/// overall factor.
		/// </summary>
		protected struct Data
		{
			public float XPos, YPos, ZPos;

			public float XRot, YRot, ZRot;
			public float XRotC, YRotC, ZRotC;

			public float XScale, YScale, ZScale;
			public float XScaleC, YScaleC, ZScaleC;

			/// <summary>
			/// Written by GetResultingMatrix; true only when it returned identity.
			/// </summary>
			public bool IsIdentity;

			/// <summary>
			/// Picks the cheapest matrix that describes the snapshot, going to the full
			/// Transformation call whenever more than one kind of change or a relevant pivot is
			/// present.
			/// </summary>
			public Matrix GetResultingMatrix()
			{
				const float a = RAD;
				bool t = false, r = false, s = false, c = false, sc = false;
				if (this.XPos != 0 || this.YPos != 0 || this.ZPos != 0) t = true;
				if (this.XRot != 0 || this.YRot != 0 || this.ZRot != 0) r = true;

				// Reset first so a snapshot that stopped being identity does not keep a stale
				// true.
				this.IsIdentity = false;

				if (this.XScale != 1 || this.YScale != 1 || this.ZScale != 1) s = true;
				if (this.XRotC != 0 || this.YRotC != 0 || this.ZRotC != 0) c = true;
				if (this.XScaleC != 0 || this.YScaleC != 0 || this.ZScaleC != 0) sc = true;

				// Pivots are ignored here because without rotation or scaling they have no effect,
				// so position 0, rotation 0 and scale 1 give identity even with non-zero centers.
				if (!t && !r && !s)
				{
					this.IsIdentity = true;
					return Matrix.Identity;
				}

				// Translation only, for example position (1,2,3) with no rotation and scale 1.
				if (t && !r && !s)
					return Matrix.Translation(this.XPos, this.YPos, this.ZPos);

				// Rotation only; yaw takes the Y angle, pitch X and roll Z.
				if (!t && r && !s)
				{
					// Without a rotation pivot a plain rotation matrix is enough; with one, the
					// general form rotates around the pivot while scale stays 1 and position 0.
					if (!c)
						return Matrix.RotationYawPitchRoll(this.YRot / (float)a, this.XRot / (float)a, this.ZRot / (float)a);

					return Matrix.Transformation(
						new Vector3(this.XScaleC, this.YScaleC, this.ZScaleC),
						Quaternion.Identity,
						new Vector3(this.XScale, this.YScale, this.ZScale),
						new Vector3(this.XRotC, this.YRotC, this.ZRotC),
						Quaternion.RotationYawPitchRoll(this.YRot / (float)a, this.XRot / (float)a, this.ZRot / (float)a),
						new Vector3(this.XPos, this.YPos, this.ZPos));
				}

				// Scaling only; a scaling pivot needs the general form, where the zero angles give
				// an identity rotation.
				if (!t && !r && s)
				{
					if (!sc)
						return Matrix.Scaling(this.XScale, this.YScale, this.ZScale);

					return Matrix.Transformation(
						new Vector3(this.XScaleC, this.YScaleC, this.ZScaleC),
						Quaternion.Identity,
						new Vector3(this.XScale, this.YScale, this.ZScale),
						new Vector3(this.XRotC, this.YRotC, this.ZRotC),
						Quaternion.RotationYawPitchRoll(this.YRot / (float)a, this.XRot / (float)a, this.ZRot / (float)a),
						new Vector3(this.XPos, this.YPos, this.ZPos));
				}

				// Any mix of translation, rotation and scaling: scale around the scaling center,
				// rotate around the rotation center, then translate.
				return Matrix.Transformation(
					new Vector3(this.XScaleC, this.YScaleC, this.ZScaleC),
					Quaternion.Identity,
					new Vector3(this.XScale, this.YScale, this.ZScale),
					new Vector3(this.XRotC, this.YRotC, this.ZRotC),
					Quaternion.RotationYawPitchRoll(this.YRot / (float)a, this.XRot / (float)a, this.ZRot / (float)a),
					new Vector3(this.XPos, this.YPos, this.ZPos));
			}
		}

		/// <summary>
		/// Last snapshot taken during Layout validation; bounding-box data is also read from it.
		/// </summary>
		protected Data current;

		/// <summary>
		/// Identity until the first Layout validation runs.
		/// </summary>
		protected Matrix useMatrix = Matrix.Identity;
		private bool useMatrixIsIdentity = false;

		/// <summary>
		/// Does work only when the Layout group is among the groups being validated and passes
		/// other groups through unchanged.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Layout) != 0)
			{
				this.current.XPos = this._PositionX.Value;
				this.current.YPos = this._PositionY.Value;
				this.current.ZPos = this._PositionZ.Value;
				this.current.XRot = this._RotationX.Value;
				this.current.YRot = this._RotationY.Value;
				this.current.ZRot = this._RotationZ.Value;

				// The overall factor is folded into each axis here, so Data never sees it
				// separately.
				float sfa = this._ScalingFactorAll.Value;

				this.current.XScale = this._ScalingX.Value * sfa;
				this.current.YScale = this._ScalingY.Value * sfa;
				this.current.ZScale = this._ScalingZ.Value * sfa;

				this.current.XScaleC = this._ScalingCenterX.Value;
				this.current.YScaleC = this._ScalingCenterY.Value;
				this.current.ZScaleC = this._ScalingCenterZ.Value;

				this.current.XRotC = this._RotationCenterX.Value;
				this.current.YRotC = this._RotationCenterY.Value;
				this.current.ZRotC = this._RotationCenterZ.Value;

				// GetResultingMatrix also sets current.IsIdentity, which is copied right after.
				this.useMatrix = this.current.GetResultingMatrix();
				this.useMatrixIsIdentity = current.IsIdentity;

				// Render nodes may not exist yet; when they do, their world matrices and reverse
				// nodes are marked stale so Setup recomputes with the new matrix.
				if (this.absNodes != null)
				{
					this.absNodes.Invalidate(T.World);
					this.absNodes.InvalidateRevNodes();
				}

				// Forces GetBoundingBoxData to rebuild its cached vectors from the new snapshot.
				haveBB = false;

				// Publishes the result and adds Animator, the group _World was created in, to the
				// returned groups.
				this._World.SetValue(this.useMatrix);
				groups = groups | BGroup.Animator;
			}

			return groups;
		}

		#region IManagedCategories Members

		/// <summary>
		/// Category names used below must match the Category attributes on the properties.
		/// </summary>
		public bool CanSort { get { return true; } }

		/// <summary>
		/// The two pivot categories start collapsed.
		/// </summary>
		public string[] GetDefaultCollapsed()
		{
			return new string[] { "RotationCenter", "ScalingCenter" };
		}

		/// <summary>
		/// Display order of the transform categories; World is not listed.
		/// </summary>
		public virtual string[] GetSortedCats()
		{
			return new string[] { "Position", "Rotation", "RotationCenter", "Scaling", "ScalingFactor", "ScalingCenter" };
		}

		#endregion


		/// <summary>
		/// Each render node holds a reference back to this Axis to read useMatrix.
		/// </summary>
		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		/// <summary>
		/// Cleared by Layout validation and by a blocked query, so the next query refills the
		/// cached vectors.
		/// </summary>
		protected bool haveBB = false;
		private Vector3 bbRotC, bbSclC, bbPos;

		#region IAbsBoundingBox Members

		/// <summary>
		/// Reports rotation center, scaling center and position for bounding-box handling, flagging
		/// each center only when it is non-zero.
		/// </summary>
		public bool GetBoundingBoxData(ref BBData bbData)
		{
			// A blocked node reports empty data, returns false and drops its cache.
			if (__blocked)
			{
				this.haveBB = false;
				bbData = new BBData();
				return false;
			}

			// Cached path: reuses vectors captured after the last validation.
			if (this.haveBB)
			{
				bbData.V1 = this.bbRotC;
				bbData.V2 = this.bbSclC;
				bbData.V3 = this.bbPos;

				bbData.Flags = AbsBBFlags.None;
				// A center of (0,0,0) sets no flag.
				if (!this.bbRotC.Equals(Vector3.Empty)) bbData.Flags |= AbsBBFlags.RotationCenterApplies;
				if (!this.bbSclC.Equals(Vector3.Empty)) bbData.Flags |= AbsBBFlags.ScaleCenterApplies;
			}
			else
			{
				// First query after a change copies pivots and position from current; scale and
				// rotation are not passed.
				this.haveBB = true;
				bbRotC.X = current.XRotC;
				bbRotC.Y = current.YRotC;
				bbRotC.Z = current.ZRotC;
				bbSclC.X = current.XScaleC;
				bbSclC.Y = current.YScaleC;
				bbSclC.Z = current.ZScaleC;
				bbPos.X = current.XPos;
				bbPos.Y = current.YPos;
				bbPos.Z = current.ZPos;

				bbData.V1 = this.bbRotC;
				bbData.V2 = this.bbSclC;
				bbData.V3 = this.bbPos;

				bbData.Flags = AbsBBFlags.None;
				if (!this.bbRotC.Equals(Vector3.Empty)) bbData.Flags |= AbsBBFlags.RotationCenterApplies;
				if (!this.bbSclC.Equals(Vector3.Empty)) bbData.Flags |= AbsBBFlags.ScaleCenterApplies;
			}

			// Both paths end with the LinkSize type and success.
			bbData.Type = AbsBoundingBoxType.LinkSize;
			return true;
		}

		#endregion

		#region ILocalTransformation Members

		/// <summary>
		/// Returns the matrix from the last Layout validation, identity before the first one,
		/// without combining parent transforms.
		/// </summary>
		public Matrix GetLocalMatrix()
		{
			return useMatrix;
		}

		#endregion
	}
}
