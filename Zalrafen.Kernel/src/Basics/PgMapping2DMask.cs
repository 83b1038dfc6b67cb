/*
 * Holds a 2D mask mapping's alignment, position, scaling and rotation as group-A members and turns
 * them into two 3x3 transforms. CreateMembers builds the members with their initial values.
 * Serialize and Deserialize carry the members in one fixed order, and the typed properties read
 * and write through them. When Validate sees group A flagged, it rebuilds Transformation and
 * TransformationForShowMask from the current values and adds BGroup.pg to the caller's groups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	[Zalrafen.Kernel.MetaData]
	public partial class PgMapping2DMask : DeferrablePropertyGroup
	{
		internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[] {
		};

		public PgMapping2DMask(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
		{
		}

		#region Static and Display Names

		public override string StaticName
		{
			get { return DN; }
		}
		public override string DisplayName
		{
			get { return ""; }
		}

		#endregion

		#region Property Definition

		/// <summary>
		/// Alignment enums are stored as ints in VInt32 members and cast back on read, so the
		/// enum's numeric values are what gets saved.
		/// </summary>
		protected Zalrafen.Kernel.CModel.VInt32 _AlignX;
		[VCategory("Align")]
		[DefaultValue(VAlignmentX.Center)]
		[Sort(100, 1)]
		public VAlignmentX AlignX
		{
			get { return (VAlignmentX) this._AlignX.Value; }
			set { _AlignX.SetValue((int) value); }
		}
		protected Zalrafen.Kernel.CModel.VInt32 _AlignY;
		[VCategory("Align")]
		[DefaultValue(VAlignmentY.Center)]
		[Sort(101, 1)]
		public VAlignmentY AlignY
		{
			get { return (VAlignmentY) this._AlignY.Value; }
			set { _AlignY.SetValue((int) value); }
		}
		protected Zalrafen.Kernel.CModel.VSingle _PositionX;
		[VCategory("Position")]
		[DefaultValue(0f)]
		[MinMax(float.MinValue,float.MaxValue,0.1f)]
		[Sort(102, 2)]
		public float PositionX
		{
			get { return this._PositionX.Value; }
			set { _PositionX.SetValue(value); }
		}
		protected Zalrafen.Kernel.CModel.VSingle _PositionY;
		[VCategory("Position")]
		[DefaultValue(0f)]
		[MinMax(float.MinValue,float.MaxValue,0.1f)]
		[Sort(103, 2)]
		public float PositionY
		{
			get { return this._PositionY.Value; }
			set { _PositionY.SetValue(value); }
		}
		protected Zalrafen.Kernel.CModel.VSingle _ScalingX;
		[VCategory("Scaling")]
		[DefaultValue(1f)]
		[MinMax(float.MinValue,float.MaxValue,0.01f)]
		[Sort(104, 3)]
		public float ScalingX
		{
			get { return this._ScalingX.Value; }
			set { _ScalingX.SetValue(value); }
		}
		protected Zalrafen.Kernel.CModel.VSingle _ScalingY;
		[VCategory("Scaling")]
		[DefaultValue(1f)]
		[MinMax(float.MinValue,float.MaxValue,0.01f)]
		[Sort(105, 3)]
		public float ScalingY
		{
			get { return this._ScalingY.Value; }
			set { _ScalingY.SetValue(value); }
		}
		protected Zalrafen.Kernel.CModel.VSingle _ScalingFactorAll;
		[VCategory("ScalingFactor")]
		[DefaultValue(1f)]
		[MinMax(float.MinValue,float.MaxValue,0.01f)]
		[Sort(106, 3)]
		public float ScalingFactorAll
		{
			get { return this._ScalingFactorAll.Value; }
			set { _ScalingFactorAll.SetValue(value); }
		}
		protected Zalrafen.Kernel.CModel.VSingle _RotationZ;
		[VCategory("Rotation")]
		[DefaultValue(0f)]
		[MinMax(float.MinValue,float.MaxValue,1f)]
		[Sort(107, 4)]
		public float RotationZ
		{
			get { return this._RotationZ.Value; }
			set { _RotationZ.SetValue(value); }
		}

		/// <summary>
		/// Only Validate writes these, and only when group A is flagged; until then they keep their
		/// previous or default values.
		/// </summary>
		public Matrix33 Transformation;
		public Matrix33 TransformationForShowMask;
		
		#endregion

		#region Member Creation, Serialization and Validation / User methods

		/// <summary>
		/// The initial values of 0 and 1 for position, scaling and rotation match the DefaultValue
		/// attributes, and every member joins group A, the group that Validate checks.
		/// </summary>
		protected override void CreateMembers()
		{
			base.CreateMembers();
			_AlignX = new Zalrafen.Kernel.CModel.VInt32(BGroup.A, this.Component, 0);
			_AlignY = new Zalrafen.Kernel.CModel.VInt32(BGroup.A, this.Component, 0);
			_PositionX = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this.Component, 0f);
			_PositionY = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this.Component, 0f);
			_ScalingX = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this.Component, 1f);
			_ScalingY = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this.Component, 1f);
			_ScalingFactorAll = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this.Component, 1f);
			_RotationZ = new Zalrafen.Kernel.CModel.VSingle(BGroup.A, this.Component, 0f);
		}
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Members follow the version marker in the same order that Deserialize reads and casts
			// them, so changing the order on one side only misaligns every later read.
			serializer.WriteVersion(1);
			serializer.Write(_AlignX);
			serializer.Write(_AlignY);
			serializer.Write(_PositionX);
			serializer.Write(_PositionY);
			serializer.Write(_ScalingX);
			serializer.Write(_ScalingY);
			serializer.Write(_ScalingFactorAll);
			serializer.Write(_RotationZ);
		}
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			byte version = deserializer.ReadVersion(2);
			_AlignX = (Zalrafen.Kernel.CModel.VInt32) deserializer.ReadObject();
			_AlignY = (Zalrafen.Kernel.CModel.VInt32) deserializer.ReadObject();
			_PositionX = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
			_PositionY = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
			_ScalingX = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
			_ScalingY = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
			_ScalingFactorAll = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
			_RotationZ = (Zalrafen.Kernel.CModel.VSingle) deserializer.ReadObject();
		}
		
		public override void Validate(VRenderer renderer, VDevice device, ref Zalrafen.Kernel.CModel.BGroup groups)
		{
			if( groups.HasFlag( BGroup.A ) )
			{
				// Handle Align
				float scaleValueX;
				// Alignment offsets are half a unit: Left gives -0.5, Right gives 0.5 and anything
				// else gives 0. On Y, Bottom gives 0.5 and Top gives -0.5.
				switch(AlignX)
				{
					case VAlignmentX.Left:
						scaleValueX = -0.5f;
					break;
					case VAlignmentX.Right:
						scaleValueX = 0.5f;
					break;
					default:
						scaleValueX = 0.0f;
					break;
				}

				float scaleValueY;
				switch(AlignY)
				{
					case VAlignmentY.Bottom:
						scaleValueY = 0.5f;
					break;
					case VAlignmentY.Top:
						scaleValueY = -0.5f;
					break;
					default:
						scaleValueY = 0.0f;
					break;
				}

				// Handle Scaling

				float scalingX = 1.0f / (ScalingX * ScalingFactorAll);
				
				// Each scaling is the reciprocal of the axis scale times ScalingFactorAll, so
				// ScalingY 2 with a factor of 1 gives 0.5. A zero product gives infinity under
				// float division rather than an exception.
				float scalingY = 1.0f / (ScalingY * ScalingFactorAll);
				

				// Handle Position
				float posX = this.PositionX;
				float posY = this.PositionY;

				// Handle Rotation
				var m = Matrix33.EulerXYZ(0, 0, (-this.RotationZ) * (float)global::System.Math.PI * 2.0f / (360.0f));
				// This matrix rotates by the negated angle, converted from degrees to radians, so
				// 90 becomes -π/2. Its i components take the X scaling and its j components take
				// the Y scaling.
				m.i.x *= scalingX;
				m.i.y *= scalingX;
				m.j.x *= scalingY;
				m.j.y *= scalingY;
				
				// With no rotation and ScalingX 2, m.i.x is 0.5 and k.x becomes posX + 0.25 for
				// Left, posX + 0.5 for Center and posX + 0.75 for Right. At scale 1, all three
				// give posX + 0.5.
				m.k.x = posX - scaleValueX * m.i.x - scaleValueY * m.i.y + 0.5f + scaleValueX;
				m.k.y = posY - scaleValueX * m.j.x - scaleValueY * m.j.y + 0.5f + scaleValueY;
				Transformation = m;

				// The display matrix uses the positive angle and scales x components by the X
				// factor and y components by the Y factor. Its offset uses each alignment value
				// plus 0.5.
				m = Matrix33.EulerXYZ(0, 0, this.RotationZ * (float)global::System.Math.PI * 2.0f / (360.0f));
				m.i.x *= scalingX;
				m.i.y *= scalingY;
				m.j.x *= scalingX;
				m.j.y *= scalingY;
				
				// With no rotation and ScalingX 2, k.x becomes posX for Left, posX + 0.25 for
				// Center and posX + 0.5 for Right.
				m.k.x = posX - (scaleValueX + 0.5f) * m.i.x - (scaleValueY + 0.5f) * m.j.x + 0.5f + scaleValueX;
				m.k.y = posY - (scaleValueX + 0.5f) * m.i.y - (scaleValueY + 0.5f) * m.j.y + 0.5f + scaleValueY;
				TransformationForShowMask = m;

				// Sets BGroup.pg in the caller's groups through the ref parameter. Without group
				// A, neither the matrices nor the groups change.
				groups |= BGroup.pg;
			}
		}
		#endregion
	}
}
