/*
 * Holds an editable local transform and turns it into one matrix: position, rotation in degrees
 * with a selectable axis order, per-axis and uniform scaling, and a rotation center and a scaling
 * center. Each input is a value object in group A. When that group is validated,
 * ValidateComponent2 copies the values into the Data struct, and its GetResultingMatrix builds the
 * matrix with the simplest path that covers the non-neutral parts. The result is cached in
 * useMatrix and published through the World output in group a. The nested ABS node multiplies that
 * local matrix in front of the world matrix it inherits and passes the product to the device,
 * while GetLocalMatrix and GetBoundingBoxData read the same cached state.
 */
using System;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	/// <summary>
	/// 3D position, rotation, scaling transformation of an axis through the 3d space. The transformation process is executed in the listed order te get the final transformation/world matrix.
	/// </summary>
	[MetaData, CustomVerbs("Zalrafen.Designer.Wizards.AxisCV, Zalrafen.Designer", typeof(ICustomVerbs))]
	public class Axis : VSingleLinkable, IManagedCategories, IAbsBoundingBox, ILocalTransformation, IDoNotCount
	{
		/// <summary>
		/// Category names returned by GetDefaultCollapsed; each must match a VCategory string used
		/// on the center properties below.
		/// </summary>
		[Localizable(false)]
		private static readonly string[] COLLAPSED = new string[] { 
			"RotationCenter",
			"ScalingCenter"
		};

		/// <summary>
		/// Category order returned by GetSortedCats; every entry must match a VCategory string used
		/// below, and the World category is not listed.
		/// </summary>
		[Localizable(false)]
		private static readonly string[] SORTED = new string[] { 
			"Position",
			"Rotation",
			"RotationCenter",
			"Scaling",
            "ScalingFactor",
            "ScalingCenter"
		};
		#region Node

		/// <summary>
		/// Empty subclass of VComponentAlias&lt;Axis&gt; marked with MetaData; it adds no members
		/// of its own.
		/// </summary>
		[MetaData]
		public class AliasAxisTB : VComponentAlias<Axis>
		{
		}

		#endregion

		#region Variables
		/// <summary>
		/// Output matrix in group a; after validation it holds only the local matrix of this axis,
		/// not combined with any inherited world.
		/// </summary>
		protected VMatrix _World;
		protected VSingle _PositionX;
		protected VSingle _PositionY;
		protected VSingle _PositionZ;
		protected VSingle _RotationX;
		protected VSingle _RotationY;
		protected VSingle _RotationZ;
		/// <summary>
		/// Stored as a raw int so it fits a VInt32; it is cast to AxisRotationOrder on every read,
		/// and 0 means ZXY.
		/// </summary>
		protected VInt32  _RotationOrder;
		protected VSingle _RotationCenterX;
		protected VSingle _RotationCenterY;
		protected VSingle _RotationCenterZ;
		protected VSingle _ScalingX;
		protected VSingle _ScalingY;
		protected VSingle _ScalingZ;
		/// <summary>
		/// Uniform multiplier applied to all three per-axis scales during validation; the per-axis
		/// values themselves are left unchanged.
		/// </summary>
		protected VSingle _ScalingFactorAll;
		protected VSingle _ScalingCenterX;
		protected VSingle _ScalingCenterY;
		protected VSingle _ScalingCenterZ;
		#endregion

        /// <summary>
        /// Copied from Data.IsIdentity at validation so the ABS node can skip the matrix multiply
        /// for a neutral axis.
        /// </summary>
        private bool useMatrixIsIdentity = false;
		/// <summary>
		/// Last local matrix built by ValidateComponent2, read by the ABS node and by
		/// GetLocalMatrix; it stays the identity until the first validation.
		/// </summary>
		protected SlimDX.Matrix useMatrix = MatrixEx.Identity;
		#region c-tor
		/// <summary>
		/// All editable inputs join group A, so a change to any of them triggers the rebuild in
		/// ValidateComponent2, and _World is the only member of the output group a. Scales and the
		/// uniform factor start at 1 and everything else at 0, so a new axis yields the identity
		/// matrix.
		/// </summary>
		public Axis(VSite site, string name) : base (site, name) 
		{
            _PositionX = new VSingle(BGroup.A, this, 0);
            _PositionY = new VSingle(BGroup.A, this, 0);
            _PositionZ = new VSingle(BGroup.A, this, 0);
            _RotationX = new VSingle(BGroup.A, this, 0);
            _RotationY = new VSingle(BGroup.A, this, 0);
            _RotationZ = new VSingle(BGroup.A, this, 0);
            _RotationOrder = new VInt32(BGroup.A, this, 0);
            _RotationCenterX = new VSingle(BGroup.A, this, 0);
            _RotationCenterY = new VSingle(BGroup.A, this, 0);
            _RotationCenterZ = new VSingle(BGroup.A, this, 0);
            _ScalingX = new VSingle(BGroup.A, this, 1);
            _ScalingY = new VSingle(BGroup.A, this, 1);
            _ScalingZ = new VSingle(BGroup.A, this, 1);
            _ScalingCenterX = new VSingle(BGroup.A, this, 0);
            _ScalingCenterY = new VSingle(BGroup.A, this, 0);
            _ScalingCenterZ = new VSingle(BGroup.A, this, 0);
            _ScalingFactorAll = new VSingle(BGroup.A, this, 1);
            _World = new VMatrix(BGroup.a, this, MatrixEx.Identity);

            // Only position, rotation, the per-axis scales and the uniform factor are marked
            // favored; the centers and the rotation order are not.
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
		#endregion
		#region Getters & Setters

		/// <summary>
		/// Returns the matrix stored by the last validation, which is the local transform only;
		/// before any validation it is the identity set in the constructor.
		/// </summary>
		[VBindable(VBindableSupport.Source)]
		[VCategory("World")]
		public SlimDX.Matrix World
		{
			get
			{
				return _World.Value;
			}
		}

		[VCategory("Position"),
		 DefaultValue(0f),
		 MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionX
		{
			get { return _PositionX.Value; }
			set { _PositionX.SetValue(value); }
		}
		[VCategory("Position"),
		 DefaultValue(0f),
		 MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionY
		{
			get { return _PositionY.Value; }
			set { _PositionY.SetValue(value); }
		}
		[VCategory("Position"),
		 DefaultValue(0f),
		 MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float PositionZ
		{
			get { return _PositionZ.Value; }
			set { _PositionZ.SetValue(value); }
		}
		[VCategory("Rotation"),
		 DefaultValue(0f),
		 MinMax(float.MinValue, float.MaxValue, 1f),
         Sort(1, 0)]
		public float RotationX
		{
			get { return _RotationX.Value; }
			set { _RotationX.SetValue(value); }
		}
		[VCategory("Rotation"),
		 DefaultValue(0f),
		 MinMax(float.MinValue, float.MaxValue, 1f),
         Sort(2, 0)]
		public float RotationY
		{
			get { return _RotationY.Value; }
			set { _RotationY.SetValue(value); }
		}
		[VCategory("Rotation"),
		 DefaultValue(0f),
		 MinMax(float.MinValue, float.MaxValue, 1f),
         Sort(3, 0)]
		public float RotationZ
		{
            get { return _RotationZ.Value; }
            set { _RotationZ.SetValue(value); }
		}
        /// <summary>
        /// The declared default ZXY matches the stored int 0 that the constructor sets.
        /// </summary>
        [VCategory("Rotation"),
         DefaultValue(AxisRotationOrder.ZXY),
         Sort(4, 0)]
        public AxisRotationOrder RotationOrder
        {
            get { return (AxisRotationOrder)_RotationOrder.Value; }
            set { _RotationOrder.SetValue((int)value); }
        }

        /// <summary>
        /// The underlying int is what gets stored and serialized, so renumbering members would
        /// change which order existing data loads as.
        /// </summary>
        public enum AxisRotationOrder : int
        {
            ZXY = 0,
            ZYX = 1,
            YZX = 2,
            YXZ = 3,
            XYZ = 4,
            XZY = 5
        };

        [VCategory("RotationCenter"),
		 DefaultValue(0f),
		 MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float RotationCenterX
		{
			get { return _RotationCenterX.Value; }
			set { _RotationCenterX.SetValue(value); }
		}
        [VCategory("RotationCenter"),
		 DefaultValue(0f),
		 MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float RotationCenterY
		{
			get { return _RotationCenterY.Value; }
			set { _RotationCenterY.SetValue(value); }
		}
        [VCategory("RotationCenter"),
		 DefaultValue(0f),
		 MinMax(float.MinValue, float.MaxValue, 0.01f)]
		public float RotationCenterZ
		{
			get { return _RotationCenterZ.Value; }
			set { _RotationCenterZ.SetValue(value); }
		}
		[VCategory("Scaling"),
		 DefaultValue(1f),
		 MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ScalingX
		{
			get { return _ScalingX.Value; }
			set { _ScalingX.SetValue(value); }
		}
		[VCategory("Scaling"),
		 DefaultValue(1f),
		 MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ScalingY
		{
			get { return _ScalingY.Value; }
			set { _ScalingY.SetValue(value); }
		}
		[VCategory("Scaling"),
		 DefaultValue(1f),
		 MinMax(float.MinValue, float.MaxValue, 0.1f)]
		public float ScalingZ
		{
			get { return _ScalingZ.Value; }
			set { _ScalingZ.SetValue(value); }
		}
        [VCategory("ScalingFactor"),
         DefaultValue(1f),
         MinMax(float.MinValue, float.MaxValue, 0.1f)]
        public float ScalingFactorAll
        {
            get { return _ScalingFactorAll.Value; }
            set { _ScalingFactorAll.SetValue(value); }
        }
        [VCategory("ScalingCenter"),
         DefaultValue(0f),
         MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float ScalingCenterX
		{
			get { return _ScalingCenterX.Value; }
			set { _ScalingCenterX.SetValue(value); }
		}
        [VCategory("ScalingCenter"),
         DefaultValue(0f),
         MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float ScalingCenterY
		{
			get { return _ScalingCenterY.Value; }
			set { _ScalingCenterY.SetValue(value); }
		}
        [VCategory("ScalingCenter"),
         DefaultValue(0f),
         MinMax(float.MinValue, float.MaxValue, 0.01f)]
        public float ScalingCenterZ
		{
			get { return _ScalingCenterZ.Value; }
			set { _ScalingCenterZ.SetValue(value); }
		}

		#endregion
		#region Serialization

		/// <summary>
		/// Writes version 2 and then every value object in a fixed order. Deserialize reads them
		/// back by position only, so both lists must change together; any reordering would load
		/// older streams into the wrong fields.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
		    base.Serialize(serializer, context);
		    serializer.WriteVersion(2);
		    serializer.Write(_PositionX);
		    serializer.Write(_PositionY);
		    serializer.Write(_PositionZ);
		    serializer.Write(_RotationX);
		    serializer.Write(_RotationY);
		    serializer.Write(_RotationZ);
		    serializer.Write(_RotationCenterX);
		    serializer.Write(_RotationCenterY);
		    serializer.Write(_RotationCenterZ);
		    serializer.Write(_ScalingX);
		    serializer.Write(_ScalingY);
		    serializer.Write(_ScalingZ);
		    serializer.Write(_ScalingCenterX);
		    serializer.Write(_ScalingCenterY);
		    serializer.Write(_ScalingCenterZ);
		    serializer.Write(_ScalingFactorAll);
		    serializer.Write(_World);
            serializer.Write(_RotationOrder);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
            base.Deserialize(deserializer, context);
		    deserializer.ReadVersion(2);
		    // Each read replaces the value object created by the constructor with the one taken
		    // from the stream, cast to the same type that was written at this position.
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
            // The rotation order is read last because Serialize writes it after _World.
            _RotationOrder = (VInt32)deserializer.ReadObject();
		}

		#endregion
		#region Validate

		/// <summary>
		/// Only group A counts as input; ValidateComponent2 reacts to that bit alone.
		/// </summary>
		protected override BGroup InputGroups
		{
			get
			{
				return BGroup.A;
			}
		}

		/// <summary>
		/// Snapshot of the inputs taken during validation. Because it is a struct field,
		/// GetResultingMatrix called on it updates IsIdentity in place, and later readers such as
		/// GetLocalMatrix see that value.
		/// </summary>
		protected internal Data current;

		/// <summary>
		/// When any group A input changed, rebuilds the local matrix and adds group a to the
		/// returned set so the World output counts as changed; otherwise the incoming groups pass
		/// through unchanged.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
		    if((groups & BGroup.A) != 0) 
		    {
                current.XPos = _PositionX.Value;
                current.YPos = _PositionY.Value;
                current.ZPos = _PositionZ.Value;
                current.XRot = _RotationX.Value;
                current.YRot = _RotationY.Value;
                current.ZRot = _RotationZ.Value;
                // The uniform factor is folded into each axis scale. For example, ScalingX 2 with
                // factor 0.5 gives XScale 1, and if all three end at exactly 1 the scaling step is
                // treated as absent.
                var scalingFactorAll = _ScalingFactorAll.Value;
                current.XScale = _ScalingX.Value * scalingFactorAll;
                current.YScale = _ScalingY.Value * scalingFactorAll;
                current.ZScale = _ScalingZ.Value * scalingFactorAll;
                current.XScaleC = _ScalingCenterX.Value;
                current.YScaleC = _ScalingCenterY.Value;
                current.ZScaleC = _ScalingCenterZ.Value;
                current.XRotC = _RotationCenterX.Value;
                current.YRotC = _RotationCenterY.Value;
                current.ZRotC = _RotationCenterZ.Value;

                // ZXY goes through the parameterless builder, which always uses the yaw/pitch/roll
                // rotation; every other order needs the overload that composes per-axis
                // quaternions.
                if ((AxisRotationOrder)_RotationOrder.Value == AxisRotationOrder.ZXY)   // default rotation
                    useMatrix = current.GetResultingMatrix();
                else
                    useMatrix = current.GetResultingMatrix((AxisRotationOrder)_RotationOrder.Value);

                // Kept beside useMatrix so ABS.Validate2 can test it without reading the Data
                // struct.
                useMatrixIsIdentity = current.IsIdentity;

			    // absNodes can be null, in which case nothing is notified. Otherwise the world
			    // group and the reverse nodes are invalidated so the combined matrix gets
			    // recomputed.
			    if(absNodes != null) 
			    {
                    absNodes.Invalidate(AbsGroup.World);
                    absNodes.InvalidateRevNodes();
			    }
				// Drops the cached bounding-box data so GetBoundingBoxData rebuilds it from the
				// new snapshot.
				haveBB = false;
				_World.SetValue(useMatrix);
			    groups |= BGroup.a;
			}
			return groups;
		}

		#endregion
		#region ABS

		/// <summary>
		/// Always reports that categories can be sorted, using the list from GetSortedCats.
		/// </summary>
		public bool CanSort
		{
			get { return true; }
		}

		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		/// <summary>
		/// Virtual, so a subclass can return its own category list in place of SORTED.
		/// </summary>
		public virtual string[] GetSortedCats()
		{
			return SORTED;
		}

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		/// <summary>
		/// Render-side node of the axis: it holds the combined world matrix and hands it to the
		/// device through ApplyWorld.
		/// </summary>
		private class ABS : AbsNode, IAbsWorld
		{
			Axis axis;
			SlimDX.Matrix world;
			public ABS(Axis axis) : base(axis)
			{
				this.axis = axis;
			}
			SlimDX.Matrix IAbsWorld.WorldMatrix
			{
				get { return world; }
			}

			/// <summary>
			/// Forwards the geo system of the incoming World unchanged; the axis transform does not
			/// alter it.
			/// </summary>
			public GeoSystem GetGeoSystem
			{
				get { return World.GetGeoSystem; }
			}

			/// <summary>
			/// Passes the combined matrix from Validate2 to GfxState.SetMs2Ws; until Validate2 has
			/// run, the field holds its default value.
			/// </summary>
			void IAbsWorld.ApplyWorld(VDevice device)
			{
				//
				// display matrix
				//
				device.GfxState.SetMs2Ws(ref world);
			}

			/// <summary>
			/// Runs only when not manually blocked and the InactiveWorld group is invalid. If the
			/// axis is inactive or its local matrix is the identity, the incoming world passes
			/// through unchanged. Otherwise the local matrix is multiplied in front of it, which in
			/// SlimDX's row-vector convention applies the axis transform before the inherited one.
			/// InvalidateWorld then marks the result as changed for dependent nodes.
			/// </summary>
			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveWorld) != 0)
				{
                    if (axis.__inactive || axis.useMatrixIsIdentity)
                        world = World.WorldMatrix;
                    else
                    {
                        var worldMatrix = World.WorldMatrix;
                        SlimDX.Matrix.Multiply(ref axis.useMatrix, ref worldMatrix, out world);
                    }

					InvalidateWorld();
				}
			}
			
			/// <summary>
			/// Setup registers this node with the device's world state, and Restore calls Restore
			/// on that same state object.
			/// </summary>
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.World.Setup(this);
				return true;
			}
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.World.Restore();
			}
		}

		#endregion
		#region BB

		/// <summary>
		/// haveBB marks the cached vectors and flags as current; ValidateComponent2 and the blocked
		/// and inactive paths all clear it.
		/// </summary>
		protected bool haveBB;
		SlimDX.Vector3 bbRotC, bbSclC, bbPos;
		AbsBBFlags bbFlags;
		/// <summary>
		/// Reports the rotation center (V1), scaling center (V2) and position (V3) of the axis
		/// rather than a real box. A blocked axis returns false with default data, and an inactive
		/// one returns true with empty vectors and no flags. Otherwise the values come from the
		/// cache or are rebuilt from the last validation snapshot.
		/// </summary>
		public bool GetBoundingBoxData(ref BBData bbData)
		{
			if (__blocked)
			{
				haveBB = false;
				bbData = default(BBData);
				return false;
			}

			if (__inactive)
			{
				bbData.V1 = Vector3Ex.Empty;
				bbData.V2 = Vector3Ex.Empty;
				bbData.V3 = Vector3Ex.Empty;
				bbData.Flags = AbsBBFlags.None;
				bbData.Type = AbsBoundingBoxType.Axis;
				haveBB = false;

				return true;
			}

			if (haveBB)
			{
				bbData.V1 = bbRotC;
				bbData.V2 = bbSclC;
				bbData.V3 = bbPos;
				bbData.Flags = bbFlags;
			}
			else
			{
				// Values come from current, so they reflect the last ValidateComponent2 run, not
				// property edits made since then.
				haveBB = true;
				bbRotC.X = current.XRotC;
				bbRotC.Y = current.YRotC;
				bbRotC.Z = current.ZRotC;
				bbSclC.X = current.XScaleC;
				bbSclC.Y = current.YScaleC;
				bbSclC.Z = current.ZScaleC;
                bbPos.X = current.XPos;
                bbPos.Y = current.YPos;
                bbPos.Z = current.ZPos;

				bbData.V1 = bbRotC;
				bbData.V2 = bbSclC;
                bbData.V3 = bbPos;


				// Each center that differs from Vector3Ex.Empty sets its own flag, so both flags
				// can be on at once.
				bbFlags = AbsBBFlags.None;
				if (!bbRotC.Equals(Vector3Ex.Empty))
					bbFlags |= AbsBBFlags.RCNotAtOrigin;
				if (!bbSclC.Equals(Vector3Ex.Empty))
					bbFlags |= AbsBBFlags.SCNotAtOrigin;

				bbData.Flags = bbFlags;
			}
			// Type is set on both the cached and the freshly built path; the blocked path returns
			// before this line.
			bbData.Type = AbsBoundingBoxType.Axis;
			return true;
		}


		#endregion

		#region ILocalTransformation implementation
		/// <summary>
		/// An inactive axis reports the identity; otherwise the matrix and identity flag from the
		/// last validation are returned.
		/// </summary>
		public SlimDX.Matrix GetLocalMatrix(out bool isIdentity)
		{
			if (this.__inactive)
			{
				isIdentity = true;
				return SlimDX.Matrix.Identity;
			}
			else
			{
				isIdentity = current.IsIdentity;
				return useMatrix;
			}
		}		
		#endregion

        /// <summary>
        /// Snapshot of the transform inputs, with angles in degrees and scales already multiplied
        /// by the uniform factor. The private flags are scratch state rewritten on every
        /// GetResultingMatrix call, and IsIdentity is the only result field that is public.
        /// </summary>
        public struct Data
        {
            /// <summary>
            /// Degrees per radian, about 57.2958; every angle is divided by it, so 90 degrees
            /// becomes about 1.5708 radians.
            /// </summary>
            private static float RAD = 360 / (2 * (float)Math.PI);

            public float XPos;
            public float YPos;
            public float ZPos;

            public float XRot;
            public float YRot;
            public float ZRot;
            public float XRotC;
            public float YRotC;
            public float ZRotC;

            public float XScale;
            public float YScale;
            public float ZScale;
            public float XScaleC;
            public float YScaleC;
            public float ZScaleC;

            public bool IsIdentity;

            private bool translation;
            private bool rotation;
            private bool scaling;

            private bool rotCenter;
            private bool scalCenter;

            private bool noDefaultRotOrder;

            /// <summary>
            /// Picks the simplest builder for the parts in use: identity, pure translation, pure
            /// rotation, pure scaling, or the full Matrix.Transformation otherwise. The checks use
            /// exact float equality, so a scale of 1.0000001 counts as scaling. The rotation always
            /// uses yaw = Y, pitch = X and roll = Z.
            /// </summary>
            public SlimDX.Matrix GetResultingMatrix()
            {
                translation = true;
                rotation = true;
                scaling = true;
                if ((XPos == 0) && (YPos == 0) && (ZPos == 0))
                    translation = false;
                if ((XRot == 0) && (YRot == 0) && (ZRot == 0))
                    rotation = false;
                if ((XScale == 1) && (YScale == 1) && (ZScale == 1))
                    scaling = false;

                IsIdentity = false;

                if (!(translation || rotation || scaling))
                {
                    IsIdentity = true;
                    return MatrixEx.Identity;
                }

                // Translation only: the centers are never examined, since they have no effect
                // without rotation or scaling. For example, position (1,2,3) with zero angles and
                // unit scale gives a plain translation matrix.
                if (!(rotation || scaling))			// Delta Moves
                {
                    return SlimDX.Matrix.Translation(XPos, YPos, ZPos);
                }

                rotCenter = false;
                if ((XRotC != 0) || (YRotC != 0) || (ZRotC != 0))
                    rotCenter = true;

                // Rotation only. With a non-zero rotation center the full builder is used, and
                // because the scale is (1,1,1) and the position is zero here, the result reduces
                // to a rotation about that center.
                if (!(translation || scaling))
                {
                    if (rotCenter == false)
                    {
                        return SlimDX.Matrix.RotationYawPitchRoll(YRot / RAD, XRot / RAD, ZRot / RAD);
                    }
                    else
                    {
                        return SlimDX.Matrix.Transformation(new SlimDX.Vector3(XScaleC, YScaleC, ZScaleC),
                            SlimDX.Quaternion.Identity,
                            new SlimDX.Vector3(XScale, YScale, ZScale),
                            new SlimDX.Vector3(XRotC, YRotC, ZRotC),
                            SlimDX.Quaternion.RotationYawPitchRoll(YRot / RAD, XRot / RAD, ZRot / RAD),
                            new SlimDX.Vector3(XPos, YPos, ZPos)
                        );
                    }
                }

                // The scaling center is checked only after the rotation-only branch; it is passed
                // there too but has no effect, because the scale is (1,1,1).
                scalCenter = false;
                if ((XScaleC != 0) || (YScaleC != 0) || (ZScaleC != 0))
                    scalCenter = true;

                // Scaling only: all angles are zero here, so the rotation quaternion in the full
                // builder is the identity and only the scaling center matters.
                if (!(translation || rotation))
                {
                    if (scalCenter == false)
                    {
                        return SlimDX.Matrix.Scaling(XScale, YScale, ZScale);
                    }
                    else
                    {
                        return SlimDX.Matrix.Transformation(new SlimDX.Vector3(XScaleC, YScaleC, ZScaleC),
                            SlimDX.Quaternion.Identity,
                            new SlimDX.Vector3(XScale, YScale, ZScale),
                            new SlimDX.Vector3(XRotC, YRotC, ZRotC),
                            SlimDX.Quaternion.RotationYawPitchRoll(YRot / RAD, XRot / RAD, ZRot / RAD),
                            new SlimDX.Vector3(XPos, YPos, ZPos)
                        );
                    }
                }

                // Full case: scale about the scaling center with no scaling rotation, then rotate
                // about the rotation center, then translate, in the order Matrix.Transformation
                // composes them.
                return SlimDX.Matrix.Transformation(new SlimDX.Vector3(XScaleC, YScaleC, ZScaleC),
                    SlimDX.Quaternion.Identity,
                    new SlimDX.Vector3(XScale, YScale, ZScale),
                    new SlimDX.Vector3(XRotC, YRotC, ZRotC),
                    SlimDX.Quaternion.RotationYawPitchRoll(YRot / RAD, XRot / RAD, ZRot / RAD),
                    new SlimDX.Vector3(XPos, YPos, ZPos)
                );
            }

            /// <summary>
            /// Same shortcut logic as the parameterless overload, but when rotOrder is not ZXY the
            /// rotation is built by multiplying three single-axis quaternions in the named order.
            /// Passing ZXY gives the same result as the other overload.
            /// </summary>
            public SlimDX.Matrix GetResultingMatrix(AxisRotationOrder rotOrder)
            {
                translation = true;
                rotation = true;
                scaling = true;
                if ((XPos == 0) && (YPos == 0) && (ZPos == 0))
                    translation = false;
                if ((XRot == 0) && (YRot == 0) && (ZRot == 0))
                    rotation = false;
                if ((XScale == 1) && (YScale == 1) && (ZScale == 1))
                    scaling = false;

                IsIdentity = false;

                if (!(translation || rotation || scaling))
                {
                    IsIdentity = true;
                    return MatrixEx.Identity;
                }

                if (!(rotation || scaling))			// Delta Moves
                {
                    return SlimDX.Matrix.Translation(XPos, YPos, ZPos);
                }

                rotCenter = false;
                if ((XRotC != 0) || (YRotC != 0) || (ZRotC != 0))
                    rotCenter = true;

                // Only ZXY maps to the yaw/pitch/roll call; every other value, including an int
                // outside the enum, takes the quaternion path.
                noDefaultRotOrder = true;
                if (rotOrder == AxisRotationOrder.ZXY)
                    noDefaultRotOrder = false;

                if (!(translation || scaling))
                {
                    // A non-default order cannot use the yaw/pitch/roll matrix shortcut even
                    // without a rotation center, so it goes to the full builder with a zero
                    // rotation center.
                    if ((rotCenter == false) && (noDefaultRotOrder == false))
                    {
                        return SlimDX.Matrix.RotationYawPitchRoll(YRot / RAD, XRot / RAD, ZRot / RAD);
                    }
                    else
                    {
                        SlimDX.Quaternion quat;

                        if (noDefaultRotOrder)
                        {
                            SlimDX.Quaternion rot1, rot2, rot3;

                            if (rotOrder == AxisRotationOrder.XYZ)
                            {
                                rot1 = SlimDX.Quaternion.RotationAxis(Vector3Ex.X, XRot / RAD);
                                rot2 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Y, YRot / RAD);
                                rot3 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Z, ZRot / RAD);
                            }
                            else if (rotOrder == AxisRotationOrder.XZY)
                            {
                                rot1 = SlimDX.Quaternion.RotationAxis(Vector3Ex.X, XRot / RAD);
                                rot2 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Z, ZRot / RAD);
                                rot3 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Y, YRot / RAD);  
                            }          
                            else if (rotOrder == AxisRotationOrder.YXZ)
                            {
                                rot1 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Y, YRot / RAD);
                                rot2 = SlimDX.Quaternion.RotationAxis(Vector3Ex.X, XRot / RAD);
                                rot3 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Z, ZRot / RAD);
                            }
                            else if (rotOrder == AxisRotationOrder.YZX)
                            {
                                rot1 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Y, YRot / RAD);
                                rot2 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Z, ZRot / RAD);
                                rot3 = SlimDX.Quaternion.RotationAxis(Vector3Ex.X, XRot / RAD);
                            }
                            else
                            {
                                // Reached for ZYX and for any value not matched above, so an
                                // unknown stored order behaves like ZYX.
                                rot1 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Z, ZRot / RAD);
                                rot2 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Y, YRot / RAD);
                                rot3 = SlimDX.Quaternion.RotationAxis(Vector3Ex.X, XRot / RAD);
                            }
                            
                            // rot1 and rot2 are combined first and rot3 is multiplied onto that
                            // product. Swapping the arguments would change the orientation,
                            // because quaternion multiplication is not commutative.
                            quat = SlimDX.Quaternion.Multiply(SlimDX.Quaternion.Multiply(rot1, rot2), rot3);
                        }
                        else
                        {
                            quat = SlimDX.Quaternion.RotationYawPitchRoll(YRot / RAD, XRot / RAD, ZRot / RAD);
                        }

                        return SlimDX.Matrix.Transformation(new SlimDX.Vector3(XScaleC, YScaleC, ZScaleC),
                            SlimDX.Quaternion.Identity,
                            new SlimDX.Vector3(XScale, YScale, ZScale),
                            new SlimDX.Vector3(XRotC, YRotC, ZRotC),
                            quat,
                            new SlimDX.Vector3(XPos, YPos, ZPos)
                        );
                    }
                }

                scalCenter = false;
                if ((XScaleC != 0) || (YScaleC != 0) || (ZScaleC != 0))
                    scalCenter = true;

                // In the scaling-only branch all angles are zero, so the order cannot matter and
                // the yaw/pitch/roll call is used whatever rotOrder is.
                if (!(translation || rotation))
                {
                    if (scalCenter == false)
                    {
                        return SlimDX.Matrix.Scaling(XScale, YScale, ZScale);
                    }
                    else
                    {
                        return SlimDX.Matrix.Transformation(new SlimDX.Vector3(XScaleC, YScaleC, ZScaleC),
                            SlimDX.Quaternion.Identity,
                            new SlimDX.Vector3(XScale, YScale, ZScale),
                            new SlimDX.Vector3(XRotC, YRotC, ZRotC),
                            SlimDX.Quaternion.RotationYawPitchRoll(YRot / RAD, XRot / RAD, ZRot / RAD),
                            new SlimDX.Vector3(XPos, YPos, ZPos)
                        );
                    }
                }

                SlimDX.Quaternion quat2;

                // Same per-order quaternion construction as in the rotation-only branch above; the
                // two copies must be kept in step or the same order would produce different
                // rotations depending on which parts are active.
                if (noDefaultRotOrder)
                {
                    SlimDX.Quaternion rot1, rot2, rot3;

                    if (rotOrder == AxisRotationOrder.XYZ)
                    {
                        rot1 = SlimDX.Quaternion.RotationAxis(Vector3Ex.X, XRot / RAD);
                        rot2 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Y, YRot / RAD);
                        rot3 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Z, ZRot / RAD);
                    }
                    else if (rotOrder == AxisRotationOrder.XZY)
                    {
                        rot1 = SlimDX.Quaternion.RotationAxis(Vector3Ex.X, XRot / RAD);
                        rot2 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Z, ZRot / RAD);
                        rot3 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Y, YRot / RAD);  
                    }          
                    else if (rotOrder == AxisRotationOrder.YXZ)
                    {
                        rot1 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Y, YRot / RAD);
                        rot2 = SlimDX.Quaternion.RotationAxis(Vector3Ex.X, XRot / RAD);
                        rot3 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Z, ZRot / RAD);
                    }
                    else if (rotOrder == AxisRotationOrder.YZX)
                    {
                        rot1 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Y, YRot / RAD);
                        rot2 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Z, ZRot / RAD);
                        rot3 = SlimDX.Quaternion.RotationAxis(Vector3Ex.X, XRot / RAD);
                    }
                    else
                    {
                        rot1 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Z, ZRot / RAD);
                        rot2 = SlimDX.Quaternion.RotationAxis(Vector3Ex.Y, YRot / RAD);
                        rot3 = SlimDX.Quaternion.RotationAxis(Vector3Ex.X, XRot / RAD);
                    }

                    quat2 = SlimDX.Quaternion.Multiply(SlimDX.Quaternion.Multiply(rot1, rot2), rot3);
                }
                else
                {
                    quat2 = SlimDX.Quaternion.RotationYawPitchRoll(YRot / RAD, XRot / RAD, ZRot / RAD);
                }

                return SlimDX.Matrix.Transformation(new SlimDX.Vector3(XScaleC, YScaleC, ZScaleC),
                    SlimDX.Quaternion.Identity,
                    new SlimDX.Vector3(XScale, YScale, ZScale),
                    new SlimDX.Vector3(XRotC, YRotC, ZRotC),
                    quat2,
                    new SlimDX.Vector3(XPos, YPos, ZPos)
                );
            }
        }
	}
}
