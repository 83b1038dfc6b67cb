/*
 * Scene node that places its children at a geographic position. Longitude, latitude and scale mode
 * are stored as group-A values. On validation they are copied into plain fields, and the attached
 * nodes are told to rebuild. Each attached ABS node asks the world's GeoSystem for a position
 * matrix, multiplies it with the parent world, and pushes the result during Setup. It pops it in
 * Restore, but only while the map license is active. The bounding box and local-matrix queries
 * read the geo matrix of the first attached node.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.License.Flow;
using Zalrafen.Basics;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Zalrafen.Basics
{
	[Zalrafen.Kernel.MetaData()]
	public class MapAxis : VSingleLinkable, IAbsBoundingBox, ILocalTransformation, ILicensedObject
	{
		#region ILicensedObject Members

		LicDetail ILicensedObject.LicenseDetail { get { return LicDetail.SC_Map; } }

		/// <summary>
		/// The license is checked on every access, so Setup and Restore follow license changes
		/// without revalidation.
		/// </summary>
		protected bool DoesOperate { get { return ((ILicensedObject)this).LicenseDetail.IsLicensed(); } }

		#endregion

		#region Fields

		protected VDouble _Longitude;
		protected VDouble _Latitude;
		protected VInt32 _ScaleMode;

		#endregion

		#region Constructors

		public MapAxis(VSite site, string name) : base(site, name)
		{
			// All three values belong to group A, the only input group InputGroups reports, so
			// editing any of them leads to ValidateComponent2.
			_Longitude = new VDouble(BGroup.A, this, 0);
			_Latitude = new VDouble(BGroup.A, this, 0);
			_ScaleMode = new VInt32(BGroup.A, this, 0);
            _Longitude.Favored = true;
            _Latitude.Favored = true;
            _ScaleMode.Favored = true;
		}

		#endregion

		#region Public Properties

		[Sort(2, 1)]
		[DefaultValue((float)0)]
		[VCategory("Position")]
		[MinMax(-180.0, 180.0, 0.01)]
        [CustomStringConverter("Zalrafen.Designer.Wizards.GeoConverterLon, Zalrafen.Designer", "Zalrafen.Designer.Wizards.GeoConverterLon, Zalrafen.Designer")]
		public double Longitude
		{
			get { return _Longitude.Value; }
			set { _Longitude.SetValue(value); }
		}

		[Sort(1, 1)]
		[DefaultValue((float)0)]
		[VCategory("Position")]
		[MinMax(-90.0, 90.0, 0.01)]
        [CustomStringConverter("Zalrafen.Designer.Wizards.GeoConverterLat, Zalrafen.Designer", "Zalrafen.Designer.Wizards.GeoConverterLat, Zalrafen.Designer")]
		public double Latitude
		{
			get { return _Latitude.Value; }
			set { _Latitude.SetValue(value); }
		}

		[Sort(1, 2)]
		[DefaultValue(0)]
		[VCategory("Scale")]
		public GeoSystem.ConvertScale ScaleMode
		{
			get { return (GeoSystem.ConvertScale)_ScaleMode.Value; }
			set { _ScaleMode.SetValue((int)value); }
		}

		#endregion

		#region Public Data

		/// <summary>
		/// These are snapshots taken in ValidateComponent2; the ABS node reads these and not the
		/// properties, so a change takes effect only after validation.
		/// </summary>
		public double posX = 0;
		public double posY = 0;
		public GeoSystem.ConvertScale scale = 0;

		#endregion

		#region Serialization

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// Version 2 added the scale mode; Deserialize reads the fields in this same order.
			serializer.WriteVersion((byte)2);
			serializer.Write(_Longitude);
			serializer.Write(_Latitude);
			serializer.Write(_ScaleMode);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			byte ver = deserializer.ReadVersion((byte)2);

			_Longitude = (VDouble)deserializer.ReadObject();
			_Latitude = (VDouble)deserializer.ReadObject();

            // Version-1 streams have no scale mode, so it starts at 0, which is ConvertScale.None.
            if (ver >= 2)
            {
                _ScaleMode = (VInt32)deserializer.ReadObject();
            }
            else
            {
                _ScaleMode = new VInt32(BGroup.A, this, 0);
            }
		}

		#endregion

		#region MVC Interface

		protected override BGroup InputGroups
		{
			get
			{
                return BGroup.A;
			}
		}

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				posX = _Longitude.Value;
				posY = _Latitude.Value;
				scale = ScaleMode;

				// Attached nodes are invalidated so they rebuild their matrices from the new
				// snapshot.
				if (absNodes != null)
				{
					absNodes.Invalidate(AbsGroup.World);
					absNodes.InvalidateRevNodes();
				}
				groups |= BGroup.a;
			}

			return groups;
		}

		#endregion

		#region ABS Class

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		class ABS : AbsNode, IAbsWorld
		{
			private MapAxis axis;
            private Zalrafen.Kernel.Engine.Matrix44A geoMatrix;
			private SlimDX.Matrix world;
            /// <summary>
            /// This holds only the geo part of the transform; it is public because
            /// GetBoundingBoxData and GetLocalMatrix read it.
            /// </summary>
            public SlimDX.Matrix useMatrix;

            SlimDX.Matrix IAbsWorld.WorldMatrix
            {
                get { return world; }
            }

            public GeoSystem GetGeoSystem
            {
                get { return World.GetGeoSystem; }
            }

            public ABS(MapAxis axis) : base(axis)
			{
				this.axis = axis;
			}
			
			void IAbsWorld.ApplyWorld(VDevice device)
			{
				device.GfxState.SetMs2Ws(ref world);
			}

			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked && (InvalidGroups & AbsGroup.InactiveWorld) != 0)
				{
                    var geo = GetGeoSystem;

                    // When the axis is inactive or the world has no geo system, children get the
                    // parent world unchanged, and useMatrix keeps its previous value.
                    if (axis.__inactive || geo == null)
                    {
                        world = this.World.WorldMatrix;
                    }
                    else
                    {
                        geoMatrix = geo.Convert(axis.posX, axis.posY, axis.scale);
                        useMatrix = geoMatrix.ToSlim();

                        var pWorld = World.WorldMatrix;

                        // The geo matrix comes first, so the geographic placement is applied in
                        // the parent's space.
                        SlimDX.Matrix.Multiply(ref useMatrix, ref pWorld, out world);
                    }

					InvalidateWorld();
				}
			}

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// Setup still returns true when unlicensed, but no world is pushed. Restore checks
				// the same condition so pushes and pops stay paired.
				if (axis.DoesOperate)
				{
					device.VRS.World.Setup(this);
				}

				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (axis.DoesOperate)
				{
					device.VRS.World.Restore();
				}
			}


		}
		#endregion


		#region Bounding Box

        public bool GetBoundingBoxData(ref BBData bbData)
        {
            // A blocked axis reports no box at all, while an inactive one reports an empty box but
            // still succeeds.
            if (__blocked)
            {
                bbData = default(BBData);
                return false;
            }

            if (__inactive)
            {
                bbData.V1 = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;
                bbData.V2 = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;
                bbData.V3 = Zalrafen.Kernel.Gfx.Vector3Ex.Empty;
                bbData.Flags = AbsBBFlags.None;
                bbData.Type = AbsBoundingBoxType.Axis;

                return true;
            }

			bbData.V1 = SlimDX.Vector3.Zero;
			bbData.V2 = SlimDX.Vector3.Zero;
			bbData.V3 = SlimDX.Vector3.Zero;
            bbData.Flags = AbsBBFlags.None;
            bbData.Type = AbsBoundingBoxType.Axis;

			if (absNodes.Count > 0)
			{
				ABS abs;
				if ((abs = (absNodes.Nodes[0] as ABS)) != null)
				{
					// V1 and V2 stay zero, and V3 carries the translation row of the geo matrix,
					// which is the map position in parent units.
					bbData.V3 = new SlimDX.Vector3(abs.useMatrix.M41, abs.useMatrix.M42, abs.useMatrix.M43);
				}
			}

            return true;
		}


        #endregion


        #region Local Transform

        /// <summary>
        /// This gives identity when inactive, when there is no geo system, or when there is no ABS
        /// node. Otherwise it gives the geo matrix without the parent world.
        /// </summary>
        public SlimDX.Matrix GetLocalMatrix(out bool isIdentity)
        {

            if (__inactive)
            {
                isIdentity = true;
                return SlimDX.Matrix.Identity;
            }

            isIdentity = false;

            if (absNodes.Count > 0)
            {
                ABS abs;
                if ((abs = (absNodes.Nodes[0] as ABS)) != null)
                {
                    if (abs.GetGeoSystem == null)
                    {
                        isIdentity = true;
                        return SlimDX.Matrix.Identity;
                    }
                    return abs.useMatrix;
                }
            }

            return SlimDX.Matrix.Identity;
        }


        #endregion
    }
}
