/*
 * Holds an axis-style transformation as separate position, rotation, rotation-order and scaling
 * values, and turns them into the shared transformation matrix during validation. CreateMembers
 * builds the value objects, Serialize and Deserialize write and read them in one fixed order, and
 * Validate copies them into a cached Axis.Data to derive useMatrix and useMatrixIsIdentity when
 * group A is flagged. The nested extraction class moves these settings off a GeoRenderer into a
 * new Axis component that takes over the renderer's incoming links, then clears the renderer's own
 * transformation preset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using SlimDX;
using SlimDX.Direct3D11;
using MapMode = SlimDX.Direct3D11.MapMode;
using System.Linq;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Utilities;

namespace Zalrafen.Basics
{
	[Zalrafen.Kernel.MetaData]
	public class PgTransformationAxis : PgTransformationBase
	{
		#region Class Extrection

		/// <summary>
		/// Extraction strategy returned by the Extraction property; it handles several property
		/// groups in one call and lets them share one Axis.
		/// </summary>
		class AxisExtraction : MemberExtraction
		{
			public AxisExtraction() : base(null) { }

			public override bool Extract(List<IMember> members)
			{
				// The groups found in members are passed on; a null result makes the whole call
				// return false.
				return Extract(GetPropertyGroups(members), members);
			}

			bool Extract(PropertyGroup[] multi, List<IMember> members)
			{
				if (multi == null) return false;

				bool ret = false;

				// One Axis is shared across the loop: the first group that qualifies creates it
				// and rewires the links, and later groups only migrate their values into that same
				// node.
				Axis newAxis = null;

				// Every group is processed even after one succeeds, and the result is true if at
				// least one group was extracted.
				foreach (var pg in multi)
					if (Extract(pg, members, ref newAxis))
						ret = true;

				return ret;
			}

			bool Extract(PropertyGroup srcPG, List<IMember> members, ref Axis newAxis)
			{
				if (srcPG == null) return false;

				GeoRenderer gr = srcPG.Component as GeoRenderer;

				// The lifted comparison is false when the renderer, its Links or its count is
				// missing, so a null renderer, null Links and empty Links all return false here.
				if (!(gr?.Links?.Count > 0)) return false;

				// Groups whose renderer transformation is not this axis type are left alone.
				if (gr.Transform.Value as PgTransformationAxis == null) return false;

				var par = srcPG.Component.Parent;

				// Updates on the parent's site, component list and links are opened here and
				// closed in reverse order in the finally block, so the batch is ended even if
				// migration throws.
				par.Site.BeginUpdate();
				par.Components.BeginUpdate();
				par.Site.BeginUpdateLinks();

				try
				{
					// create axis node

					if (newAxis == null)
					{
						// The Axis is created on the renderer's site and added to the parent's
						// components before any link is moved to it.
						newAxis = new Axis(gr.Site, "");
						
						par.Components.Add(newAxis);
						
						// Only VLink entries are moved, and they are taken into an array so the
						// loops below do not enumerate gr.Links while links are re-created and
						// disposed.
						var links = gr.Links.OfType<VLink>().ToArray();
						foreach (var l in links)
						{
							// Each source link list is re-pointed to the Axis at the same index,
							// so the Axis takes the renderer's place in that connection.
							l.LinkList.LinkTo(newAxis, l.Index);
						}
						// Old links are disposed only after every new link exists.
						foreach (var l in links)
						{
							l.Dispose();
						}
						
						// connect to geo renderer
						
						newAxis.LinkLists[0].LinkTo(gr);
					}
					
					// migrate property group (column)
					
					using (var issues = new JsonSelection.MigrationIssues(null))
					{
						// Copies all migration data from the renderer's group into the Axis;
						// problems collected by the surrounding MigrationIssues scope are logged
						// below as one error with a count and without a popup.
						newAxis.MigrateFrom(srcPG, MigrationData.All);

						if (issues.Count > 0)
						{
							VLog.Error(srcPG.Component, String.Format(SR.E20067, issues.Count, issues.AllMessages), VPopup.Never);
						}
					}

					// clean up
					
					gr.Transform.SelectPreset(null, null, MigrationData.None);

					// After its preset is cleared, the renderer's transformation is taken out of
					// the list the caller passed in.
					members.Remove(gr.Transform);
				}
				finally
				{
					par.Site.EndUpdateLinks();
					par.Components.EndUpdate();
					par.Site.EndUpdate();
				}

				// True means this group was migrated, whether or not it was the one that created
				// the Axis.
				return true;
			}
		}

		#endregion

		#region Transformation Members

		/// <summary>
		/// Backing value objects for the public properties; each is created in CreateMembers in
		/// BGroup.A or replaced by Deserialize.
		/// </summary>
		protected Zalrafen.Kernel.CModel.VSingle _PositionX;
		protected Zalrafen.Kernel.CModel.VSingle _PositionY;
		protected Zalrafen.Kernel.CModel.VSingle _PositionZ;
		protected Zalrafen.Kernel.CModel.VSingle _RotationX;
		protected Zalrafen.Kernel.CModel.VSingle _RotationY;
		protected Zalrafen.Kernel.CModel.VSingle _RotationZ;
		/// <summary>
		/// Rotation order is stored as its Int32 enum value; the RotationOrder property casts both
		/// ways.
		/// </summary>
		protected Zalrafen.Kernel.CModel.VInt32 _RotationOrder;
		protected Zalrafen.Kernel.CModel.VSingle _ScalingX;
		protected Zalrafen.Kernel.CModel.VSingle _ScalingY;
		protected Zalrafen.Kernel.CModel.VSingle _ScalingZ;
		/// <summary>
		/// Uniform factor that Validate multiplies into each per-axis scale.
		/// </summary>
		protected Zalrafen.Kernel.CModel.VSingle _ScalingFactorAll;

		[Sort(11, 1)]
		[VCategory("Position")]
		[DefaultValue(0.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
		public float PositionX
		{
			get { return _PositionX.Value; }
			set { _PositionX.SetValue(value); }
		}

		[Sort(12, 1)]
		[VCategory("Position")]
		[DefaultValue(0.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
		public float PositionY
		{
			get { return _PositionY.Value; }
			set { _PositionY.SetValue(value); }
		}

		[Sort(13, 1)]
		[VCategory("Position")]
		[DefaultValue(0.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
		public float PositionZ
		{
			get { return _PositionZ.Value; }
			set { _PositionZ.SetValue(value); }
		}

		[Sort(21, 2)]
		[VCategory("Rotation")]
		[DefaultValue(0.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 1.0f)]
		public float RotationX
		{
			get { return _RotationX.Value; }
			set { _RotationX.SetValue(value); }
		}

		[Sort(22, 2)]
		[VCategory("Rotation")]
		[DefaultValue(0.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 1.0f)]
		public float RotationY
		{
			get { return _RotationY.Value; }
			set { _RotationY.SetValue(value); }
		}

		[Sort(23, 2)]
		[VCategory("Rotation")]
		[DefaultValue(0.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 1.0f)]
		public float RotationZ
		{
			get { return _RotationZ.Value; }
			set { _RotationZ.SetValue(value); }
		}

		[Sort(24, 2)]
		[VCategory("Rotation")]
		[DefaultValue(Axis.AxisRotationOrder.ZXY)]
		public Axis.AxisRotationOrder RotationOrder
		{
			get { return (Axis.AxisRotationOrder) _RotationOrder.Value; }
			set { _RotationOrder.SetValue((Int32) value); }
		}

		[Sort(31, 3)]
		[VCategory("Scaling")]
		[DefaultValue(1.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
		public float ScalingX
		{
			get { return _ScalingX.Value; }
			set { _ScalingX.SetValue(value); }
		}

		[Sort(32, 3)]
		[VCategory("Scaling")]
		[DefaultValue(1.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
		public float ScalingY
		{
			get { return _ScalingY.Value; }
			set { _ScalingY.SetValue(value); }
		}

		[Sort(33, 3)]
		[VCategory("Scaling")]
		[DefaultValue(1.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
		public float ScalingZ
		{
			get { return _ScalingZ.Value; }
			set { _ScalingZ.SetValue(value); }
		}

		/// <summary>
		/// Sits in its own category but sorts right after the three per-axis scales.
		/// </summary>
		[Sort(34, 3)]
		[VCategory("ScalingFactor")]
		[DefaultValue(1.0f)]
		[MinMax(Single.MinValue, Single.MaxValue, 0.1f)]
		public float ScalingFactorAll
		{
			get { return _ScalingFactorAll.Value; }
			set { _ScalingFactorAll.SetValue(value); }
		}

		#endregion

		#region Transformation Constructor

		public PgTransformationAxis(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset) { }

		#endregion

		#region Static Name

		public override string StaticName => DN;

		/// <summary>
		/// Filled from the members in Validate; its GetResultingMatrix and IsIdentity give the
		/// final matrix and its identity flag.
		/// </summary>
		private Axis.Data current;

		#endregion

		#region Display Name

		public override string DisplayName
		{
			get
			{
				// useMatrixIsIdentity is only refreshed by Validate, so the name shown reflects
				// the last validation.
				if (useMatrixIsIdentity)
				{
					return Zalrafen.Kernel.MetaData.PropertyGroups.PgTransformationAxis_DN_Identity;
				}
				else
				{
					return Zalrafen.Kernel.MetaData.PropertyGroups.PgTransformationAxis_DN_Custom;
				}
			}
		}

		#endregion

		#region Grouped

		public override bool Grouped
		{
			get
			{
				return true;
			}
		}

		#endregion

		#region Extraction

		public override MemberExtractionType CanExtract
		{
			get
			{
				// Extraction is offered only when this group belongs to a GeoRenderer.
				if (Component is GeoRenderer)
					return MemberExtractionType.Hierarchy | MemberExtractionType.PerInstance;

				return MemberExtractionType.None;
			}
		}

		public override MemberExtraction Extraction
		{
			// A new extraction object is returned on each access.
			get { return new AxisExtraction(); }
		}

		#endregion

		#region Members Creation

		protected override void CreateMembers()
		{
			base.CreateMembers();

			// Position
			_PositionX = new VSingle(BGroup.A, Component, 0) { Favored = true };
			// Defaults match the DefaultValue attributes: zero position and rotation, unit scales
			// and factor, ZXY order.
			_PositionY = new VSingle(BGroup.A, Component, 0) { Favored = true };
			_PositionZ = new VSingle(BGroup.A, Component, 0) { Favored = true };
			
			// Rotation
			_RotationX = new VSingle(BGroup.A, Component, 0) { Favored = true };
			_RotationY = new VSingle(BGroup.A, Component, 0) { Favored = true };
			_RotationZ = new VSingle(BGroup.A, Component, 0) { Favored = true };
			// Unlike the other members, the rotation order is not marked Favored.
			_RotationOrder = new VInt32(BGroup.A, Component, (int)Axis.AxisRotationOrder.ZXY ) {  };
			
			// Scaling
			_ScalingX = new VSingle(BGroup.A, Component, 1) { Favored = true };
			_ScalingY = new VSingle(BGroup.A, Component, 1) { Favored = true };
			_ScalingZ = new VSingle(BGroup.A, Component, 1) { Favored = true };

			// ScalingFactorAll
			_ScalingFactorAll = new VSingle(BGroup.A, Component, 1.0f) { Favored = true };
		}

		#endregion

		#region (De-)Serialization Code

		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 1 layout is the base data followed by eleven members in this exact order;
			// Deserialize must read them in the same order.
			serializer.WriteVersion(1);

			// Position
			serializer.Write(_PositionX);
			serializer.Write(_PositionY);
			serializer.Write(_PositionZ);
			
			// Rotation
			serializer.Write(_RotationX);
			serializer.Write(_RotationY);
			serializer.Write(_RotationZ);
			serializer.Write(_RotationOrder);
			
			// Scaling
			serializer.Write(_ScalingX);
			serializer.Write(_ScalingY);
			serializer.Write(_ScalingZ);

			// ScalingFactorAll
			serializer.Write(_ScalingFactorAll);

		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			// Reads back in the write order of Serialize; each cast throws if the stream holds a
			// different type at that position.
			deserializer.ReadVersion(1);

			// Position
			_PositionX = (VSingle)deserializer.ReadObject();
			_PositionY = (VSingle)deserializer.ReadObject();
			_PositionZ = (VSingle)deserializer.ReadObject();
			
			// Rotation
			_RotationX = (VSingle) deserializer.ReadObject();
			_RotationY = (VSingle) deserializer.ReadObject();
			_RotationZ = (VSingle) deserializer.ReadObject();
			_RotationOrder = (VInt32) deserializer.ReadObject();
			
			// Scaling
			_ScalingX = (VSingle)deserializer.ReadObject();
			_ScalingY = (VSingle)deserializer.ReadObject();
			_ScalingZ = (VSingle)deserializer.ReadObject();
			
			// Scaling Factor
			_ScalingFactorAll = (VSingle)deserializer.ReadObject();
		}

		#endregion

		#region Validation

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			// All members belong to group A, so nothing is recomputed unless that flag is set.
			if ((groups & BGroup.A) != 0)
			{
				current.XPos = _PositionX.Value;
				current.YPos = _PositionY.Value;
				current.ZPos = _PositionZ.Value;
				
				current.XRot = _RotationX.Value;
				current.YRot = _RotationY.Value;
				current.ZRot = _RotationZ.Value;
				
				// Example: ScalingX 2 with ScalingFactorAll 0.5 gives XScale 1.
				float af = _ScalingFactorAll.Value;
				current.XScale = _ScalingX.Value*af;
				current.YScale = _ScalingY.Value*af;
				current.ZScale = _ScalingZ.Value*af;

				useMatrix = current.GetResultingMatrix();

				var ro = RotationOrder;

				// ZXY uses the parameterless overload; any other order is passed to
				// GetResultingMatrix.
				if (ro == Axis.AxisRotationOrder.ZXY)
				{
					useMatrix = current.GetResultingMatrix();
				}
				else
				{
					useMatrix = current.GetResultingMatrix(ro);
				}

				useMatrixIsIdentity = current.IsIdentity;

				// Adds BGroup.pg to the caller's flags to record that this group's result was
				// updated.
				groups |= BGroup.pg;
			}
		}

		#endregion
	}
}
