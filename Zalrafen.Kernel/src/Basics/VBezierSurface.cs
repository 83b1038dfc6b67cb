/*
 * Defines a scene node that draws a Bezier surface from a grid of 2D control points, with
 * tessellation, soft edges and ramp values taken from a VShapeData record that is loaded by node
 * name through VRemoteShaping. Pin edits and shape changes only mark state dirty.
 * ValidateComponent2 then copies pin values into cached fields and, when the mesh is invalid,
 * clamps the tessellation levels and builds a ParameterSet, which GetGeometryUnchecked hands to
 * the resource manager with the RG generator. PreviousRenderMesh and AfterRenderMesh set up and
 * restore texture, alpha and line state around the mesh, optionally with a test pattern texture.
 * In overlay mode the nested BezierABS replaces world, view and projection with a fixed
 * orthographic camera framing the unit square around the origin.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Sys;
using Zalrafen.Shader;
using Vector3 = SlimDX.Vector3;
using Matrix = SlimDX.Matrix;
using Vector2 = SlimDX.Vector2;
using Zalrafen.Kernel.Tools;
using System.ComponentModel;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Bezier Surface node
	/// </summary>
	[Localizable(false), MetaData]
	public class VBezierSurface : VMeshBase, IManagedCategories, IZalrafenShape, IValueGenerator
	{
		/// <summary>
		/// Stored as an int in _Texture and copied into ParameterSet.Texturable, so switching it
		/// changes parameter set equality and forces a new mesh.
		/// </summary>
		public enum TextureMode
		{
			Flat,
			Overlap,
		}

		/// <summary>
		/// Pins read during validation: A-group pins feed the alpha cache, B-group pins feed
		/// overlay, and _Texture sits in both B and Z so a change reaches the mesh rebuild.
		/// </summary>
		protected VInt32 _AlphaRelation;
		private VInt32 _AlphaMode;
		protected VBoolean _Overlay;
		protected VBoolean _Wireframe;
		protected VInt32 _Texture;

		/// <summary>
		/// Texture stage used for normal drawing: the colour passes through from the current stage
		/// and the alpha is multiplied by the texture factor.
		/// </summary>
		private static VTextureState TS;
		/// <summary>
		/// Upper bound applied to every tessellation level before a ParameterSet is built; the
		/// lower bound is 1.
		/// </summary>
		private const int MAX_TESS = 32;

		/// <summary>
		/// Texture stage used for untextured wireframe drawing, where both colour and alpha come
		/// from the diffuse vertex colour.
		/// </summary>
		private static VTextureState NoTexTS;

		/// <summary>
		/// Fills the two static stage descriptions once. Usage is set to Custom so the listed ops
		/// and args are the ones applied.
		/// </summary>
		static VBezierSurface()
		{
			TS.Usage = VStructUsage.Custom;
			TS.ColorOp = LegacyTextureOp.SelectArg1;
			TS.ColorArg1 = LegacyTextureArg.Current;
			TS.AlphaOp = LegacyTextureOp.Modulate;
			TS.AlphaArg1 = LegacyTextureArg.Current;
			TS.AlphaArg2 = LegacyTextureArg.TFactor;

			NoTexTS.Usage = VStructUsage.Custom;
			NoTexTS.ColorOp = LegacyTextureOp.SelectArg1;
			NoTexTS.ColorArg1 = LegacyTextureArg.Diffuse;
			NoTexTS.AlphaOp = LegacyTextureOp.SelectArg1;
			NoTexTS.AlphaArg1 = LegacyTextureArg.Diffuse;
		}

		/// <summary>
		/// Creates the pins, installs the default 6 x 4 grid and then tries to replace it with a
		/// stored shape matching the node name.
		/// </summary>
		public VBezierSurface(VSite site, string name)
			: base(site, name)
		{
			// The wireframe pin is in group z (lower case). Group Z (upper case) is the one
			// ValidateComponent2 uses for the mesh.
			_Wireframe = new VBoolean(BGroup.z, this, false);
			_AlphaRelation = new VInt32(BGroup.A, this, 0);
			_Overlay = new VBoolean(BGroup.B, this, true);
			_AlphaMode = new VInt32(BGroup.A, this, (int)AlphaBlendingMode.AlphaBlended);
			_Texture = new VInt32(BGroup.B | BGroup.Z, this, 0);

			_Overlay.Favored = true;

			// Must run before TryLoadSystemShape so shapeData and controlPoints are set even when
			// no stored shape exists or loading throws.
			shapeData = GetDefaultShapeData();

			TryLoadSystemShape();
		}

		/// <summary>
		/// Adds B and Z so overlay, texture and mesh changes are validated in addition to the base
		/// groups.
		/// </summary>
		protected override BGroup InputGroups
		{
			get { return base.InputGroups | BGroup.B | BGroup.Z; }
		}

		/// <summary>
		/// Relative when the pin holds VRelation.Relative. ValidateComponent2 reduces it to the
		/// alphaRelative flag.
		/// </summary>
		[VCategory("Alpha"), DefaultValue(VRelation.Relative)]
		public VRelation AlphaRelation
		{
			get { return (VRelation)_AlphaRelation.Value; }
			set { _AlphaRelation.SetValue((Int32)value); }
		}

		[VBindable, VCategory("Alpha"), DefaultValue( AlphaBlendingMode.AlphaBlended ) ]
		public AlphaBlendingMode AlphaMode
		{
			get { return (AlphaBlendingMode)_AlphaMode.Value; }
			set { _AlphaMode.SetValue((int)value); }
		}

		[VCategory("Mode"), DefaultValue(true)]
		public bool Overlay
		{
			get { return _Overlay.Value; }
			set { _Overlay.SetValue(value); }
		}

		[VCategory("Mode"), DefaultValue(false), VBindable(VBindableSupport.Source)]
		public bool Wireframe
		{
			get { return _Wireframe.Value; }
			set { _Wireframe.SetValue(value); }
		}

		[VCategory("Texture"), DefaultValue(TextureMode.Flat)]
		public TextureMode Texture
		{
			get { return (TextureMode)_Texture.Value; }
			set { _Texture.SetValue((int)value); }
		}

		/// <summary>
		/// Writes the fields in a fixed order under version 5. Deserialize reads them back in the
		/// same order, so the two methods must change together.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(5);
			serializer.Write(_Wireframe);
			serializer.Write(_AlphaRelation);
			serializer.Write(_Overlay);
			// The shape is stored as bytes. It is turned back into a VShapeData only in
			// OnDeserialization.
			serializer.Write(shapeData.ToBytes());
			serializer.Write(_AlphaMode);
			serializer.Write(_Texture);
		}

		/// <summary>
		/// Reads the pins in the order Serialize wrote them. The shape bytes are only parked in
		/// _shapeData here and converted after deserialization completes.
		/// </summary>
		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(5);
			_Wireframe = (VBoolean)deserializer.ReadObject();
			_AlphaRelation = (VInt32)deserializer.ReadObject();
			_Overlay = (VBoolean)deserializer.ReadObject();
			_shapeData = (byte[])deserializer.ReadObject();
			_AlphaMode = (VInt32)deserializer.ReadObject();
			_Texture = (VInt32)deserializer.ReadObject();
		}

		/// <summary>
		/// Rebuilds the shape from the parked bytes, then lets a stored shape for the node name
		/// override it. Wireframe is always turned off after loading.
		/// </summary>
		protected override void OnDeserialization(object sender)
		{
			// With no stored bytes, the default shape set by the constructor stays in place.
			if (_shapeData != null)
			{
				((IZalrafenShape)this).ShapeData = VShapeData.CreateFromBytes(_shapeData);
			}
			
			TryLoadSystemShape();

			_Wireframe.SetValue(false);

			base.OnDeserialization(sender);
		}

		/// <summary>
		/// The shape ID is the node name, so a rename triggers a lookup of the shape stored under
		/// the new name.
		/// </summary>
		protected override void OnNameChanged()
		{
			TryLoadSystemShape();

			base.OnNameChanged();
		}

		/// <summary>
		/// Wraps LoadSystemShape so a failed lookup only logs a warning and keeps the current
		/// shapeData.
		/// </summary>
		void TryLoadSystemShape()
		{
			try
			{
				((IZalrafenShape)this).LoadSystemShape();
			}
			catch( Exception e )
			{
				VLog.Warning( this, string.Format( "Error loading SystemShape {0}", Name), e, VPopup.Never);
				
			}
		}

		/// <summary>
		/// The BezierABS node supplies the overlay camera and render setup for this surface.
		/// </summary>
		protected override AbsNodeBase CreateAbsNode()
		{
			return new BezierABS(this);
		}

		/// <summary>
		/// _shapeData holds serialized shape bytes between Deserialize and OnDeserialization. The
		/// fields after it cache pin values and dirty flags used during validation and rendering.
		/// </summary>
		private byte[] _shapeData;
		private bool alphaRelative;
		private AlphaBlendingMode alphaMode;
		private bool overlay;
		private ParameterSet ps;
		private bool wireFrameMode;
		private TextureMode lastTextureMode;
		private bool wireFrameModeValid;
		private bool meshValid;

		/// <summary>
		/// Uses ps as built by the last mesh rebuild in ValidateComponent2, together with the RG
		/// generator, to fetch or reuse the geometry resource.
		/// </summary>
		protected override VResGeometry GetGeometryUnchecked(VRenderer renderer, VDevice device, VResGeometry oldGeometry)
		{
			base.GetGeometryUnchecked(renderer, device, oldGeometry);

			return (VResGeometry)renderer.ResourceManager.GetResource(this, oldGeometry, RG.SINGLETON, this.ps, device);
		}

		/// <summary>
		/// Handles the groups in A, B, Z order, then passes the possibly widened group set on to
		/// the base class.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				alphaRelative = _AlphaRelation.Value == (int)VRelation.Relative;
				alphaMode = (AlphaBlendingMode)_AlphaMode.Value;
			}

			// BezierABS switches its world, view and projection on overlay, so those abs groups
			// are invalidated whenever overlay may have changed.
			if ((groups & BGroup.B) != 0)
			{
				overlay = _Overlay.Value;

				if (this.absNodes != null)
				{
					absNodes.Invalidate(AbsGroup.World | AbsGroup.View | AbsGroup.Projection);
					absNodes.InvalidateRevNodes();
				}
			}

			if ((groups & BGroup.Z) != 0)
			{
				// The wireframe test flag is set through IZalrafenShape.WireframeTest outside
				// validation; it is copied into the bindable pin here and also dirties group z and
				// the mesh.
				if (!this.wireFrameModeValid)
				{
					_Wireframe.SetValue(this.wireFrameMode);
					groups |= BGroup.z;
					this.wireFrameModeValid = true;
					this.meshValid = false;
				}
				// The texture mode is compared with the last value used, because the pin shares
				// group Z with other triggers.
				if (lastTextureMode != (TextureMode)_Texture.Value)
				{
					lastTextureMode = (TextureMode)_Texture.Value;
					this.meshValid = false;
				}

				// Rebuilds the mesh parameters once, covering all triggers: shape change, test
				// pattern, wireframe or texture mode.
				if (!this.meshValid)
				{
					// A valid test pattern overrides wireframe, so the mesh is built as triangles
					// for the pattern to cover.
					bool wire = wireFrameMode;
					testPatternRes = (TestPatternRES)renderer.ResourceManager.GetResource(this, testPatternRes, TestPatternRG.SINGLETON, new TestPatternPS(testPattern), device);
					if (testPatternRes.IsValid)
					{
						wire = false;
					}
					// Clamps each centre level into 1..32, for example 0 becomes 1 and 40 becomes
					// 32.
					ushort tessx = shapeData.TesselationX;
					ushort tessy = shapeData.TesselationY;
					if (tessx < 1)
					{
						tessx = 1;
					}
					else if (tessx > MAX_TESS)
					{
						tessx = MAX_TESS;
					}
					if (tessy < 1)
					{
						tessy = 1;
					}
					else if (tessy > MAX_TESS)
					{
						tessy = MAX_TESS;
					}

					// The soft-edge levels are clamped the same way. ParameterSet later zeroes any
					// level whose edge width is 0 or less.
					ushort tableSE = shapeData.TesselationSoftedgeTop;
					ushort tableSW = shapeData.TesselationSoftedgeBottom;
					ushort tableNE = shapeData.TesselationSoftedgeLeft;
					ushort tableNW = shapeData.TesselationSoftedgeRight;

					if (tableSE < 1)
					{
						tableSE = 1;
					}
					else if (tableSE > MAX_TESS)
					{
						tableSE = MAX_TESS;
					}
					if (tableSW < 1)
					{
						tableSW = 1;
					}
					else if (tableSW > MAX_TESS)
					{
						tableSW = MAX_TESS;
					}
					if (tableNE < 1)
					{
						tableNE = 1;
					}
					else if (tableNE > MAX_TESS)
					{
						tableNE = MAX_TESS;
					}
					if (tableNW < 1)
					{
						tableNW = 1;
					}
					else if (tableNW > MAX_TESS)
					{
						tableNW = MAX_TESS;
					}

					
					// Soft-edge widths are given as percentages and divided by 100, so 10 becomes
					// 0.1. The control point array is cloned, so later shape edits cannot alter a
					// parameter set that was already built.
					ps = new ParameterSet(shapeData.ControlPointsX, shapeData.ControlPointsY, tessx, tessy,
					                      tableSE, tableSW, tableNE, tableNW,
					                      shapeData.SoftedgeTop/100f, shapeData.SoftedgeBottom/100f,
					                      shapeData.SoftedgeLeft/100f, shapeData.SoftedgeRight/100f,
										  (SlimDX.Vector2[])this.controlPoints.Clone(),
										  (TextureMode)_Texture.Value, wire, shapeData.RampLowLeft, shapeData.RampLowRight, shapeData.RampLowTop, shapeData.RampLowBottom, shapeData.RampInner, shapeData.RampLX1, shapeData.RampLY1, shapeData.RampLX2, shapeData.RampLY2, shapeData.RampRX1, shapeData.RampRY1, shapeData.RampRX2, shapeData.RampRY2, shapeData.RampTX1, shapeData.RampTY1, shapeData.RampTX2, shapeData.RampTY2, shapeData.RampBX1, shapeData.RampBY1, shapeData.RampBX2, shapeData.RampBY2);
					
					// Set before the geometry invalidation so the next GetGeometryUnchecked uses
					// this ps.
					meshValid = true;

					if (this.absNodes != null)
					{
						absNodes.Invalidate(AbsGroup.Geometry);
						absNodes.InvalidateRevNodes();
					}
					// Clears the cached bounding box flag, since the control points may have
					// moved.
					this.haveBB = false;
				}

			}

			return base.ValidateComponent2(renderer, device, groups);
		}

		/// <summary>
		/// Chooses between untextured line drawing and textured drawing. In the textured branch the
		/// pattern stage, if any, is set up before the main stage and blending.
		/// </summary>
		protected override void PreviousRenderMesh(VDevice device, VRenderContext context)
		{
			if ((wireFrameMode) && (!testPatternRes.IsValid))
			{
				// No texture is bound. NoTexTS draws colour and alpha from the diffuse vertex
				// colour.
				device.VRS.Texture.Setup(VTextureStage.Next, (VTexture)null, NoTexTS);
				device.VRS.RenderOptions.SetupLine(true, true);
			}
			else
			{
				if (this.testPatternRes.IsValid)
				{
					this.testPatternRes.PreviousRenderMesh(device,context);
				}
				device.VRS.Texture.Setup(VTextureStage.Next, (VTexture)null, TS);
				// Each case sets state that AfterRenderMesh restores in the matching case. A mode
				// not listed here sets no blending.
				switch (alphaMode)
				{
					case AlphaBlendingMode.AlphaBlended:
						device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, global::Zalrafen.Kernel.Engine.Blending.AlphaBlend, global::Zalrafen.Kernel.Engine.Blending.AlphaBlend);
						break;
					case AlphaBlendingMode.Additive:
						device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, global::Zalrafen.Kernel.Engine.Blending.Additive, global::Zalrafen.Kernel.Engine.Blending.Additive);
						break;
					// Overwrite also switches the alpha function off. AfterRenderMesh restores it
					// after the blending.
					case AlphaBlendingMode.Overwrite:
						device.VRS.AlphaFunction.Setup(YesNo.No);
						device.VRS.AlphaBlending.Setup(YesNo.Yes, YesNo.No, global::Zalrafen.Kernel.Engine.Blending.Overwrite, global::Zalrafen.Kernel.Engine.Blending.Overwrite);
						break;
				}
			}
		}

		/// <summary>
		/// Undoes PreviousRenderMesh in reverse order. The branch condition must match the one used
		/// there, or state would be restored that was never set.
		/// </summary>
		protected override void AfterRenderMesh(VDevice device, VRenderContext context)
		{
			if ((wireFrameMode) && (!testPatternRes.IsValid))
			{
				device.VRS.Texture.Restore();
				device.VRS.RenderOptions.Restore();
			}
			else
			{
				device.VRS.Texture.Restore();
				switch (alphaMode)
				{
					case AlphaBlendingMode.AlphaBlended:
						device.VRS.AlphaBlending.Restore();
						break;
					case AlphaBlendingMode.Additive:
						device.VRS.AlphaBlending.Restore();
						break;
					case AlphaBlendingMode.Overwrite:
						device.VRS.AlphaBlending.Restore();
						device.VRS.AlphaFunction.Restore();
						break;
				}
				// The test pattern stage was set up first, so it is restored last.
				if (testPatternRes.IsValid)
				{
					testPatternRes.AfterRenderMesh(device,context);
				}
			}
		}

		#region IZalrafenShape Members
		/// <summary>
		/// Replaces shapeData with the shape stored under the node name. Empty or whitespace names
		/// leave the shape unchanged.
		/// </summary>
		void IZalrafenShape.LoadSystemShape()
		{
			string shapePath = ((IZalrafenShape) this).ID;

			if (shapePath == null || shapePath.Trim() == "")
			{
				return;
			}

			((IZalrafenShape)this).ShapeData = VRemoteShaping.LoadVShapeData(shapePath);
			
			// The IsInfoLevel check avoids formatting the message when info logging is off.
			if (VLog.IsInfoLevel)
			{
				VLog.Info("Bezier Surface", string.Format("SystemShape {0} loaded", Name), VPopup.Never );
			}
		}

		string IZalrafenShape.ID
		{
			get { return Name; }
		}

		/// <summary>
		/// Name of the test pattern chosen via SetTestPattern. It is null when none is selected and
		/// becomes TestPatternPS.Name on the next rebuild.
		/// </summary>
		private string testPattern = null;

		/// <summary>
		/// Only records the name and dirties the mesh. The texture is fetched during the next
		/// Z-group validation.
		/// </summary>
		void IZalrafenShape.SetTestPattern(string name)
		{
			this.testPattern = name;
			this.meshValid = false;
		}

		private VShapeData shapeData;

		/// <summary>
		/// Setting a shape invalidates the mesh and regenerates controlPoints from its flat float
		/// array.
		/// </summary>
		VShapeData IZalrafenShape.ShapeData
		{
			get { return shapeData; }
			set
			{
				shapeData = value;
				meshValid = false;
				controlPoints = GenerateVector2Array(shapeData.ControlPoints);
			}
		}

		/// <summary>
		/// Writes the current shape under the node name, the counterpart of LoadSystemShape.
		/// </summary>
		void IZalrafenShape.SaveSystemShape()
		{
			VRemoteShaping.SaveVShapeData(((IZalrafenShape)this).ID, shapeData);
		}

		private TestPatternRES testPatternRes;

		bool IZalrafenShape.WireframeTest
		{
			get
			{
				return wireFrameMode;
			}
			set
			{
				this.wireFrameMode = value;
				this.wireFrameModeValid = false;
			}
		}

		#endregion
		/// <summary>
		/// Control points as vectors, rebuilt whenever shapeData is set. They are cloned into each
		/// ParameterSet.
		/// </summary>
		private Vector2[] controlPoints;

		/// <summary>
		/// Pairs consecutive floats into vectors, so [1, 2, 3, 4] becomes (1,2) and (3,4). A null
		/// input gives null.
		/// </summary>
		private static Vector2[] GenerateVector2Array(float[] values)
		{
			if(values == null)
			{
				return null;
			}

			int l = values.Length;
			SlimDX.Vector2[] res = new SlimDX.Vector2[l / 2];
			int c = 0;
			for(int i = 0; i < l; i += 2)
			{
				res[c].X = values[i];
				res[c++].Y = values[i + 1];
			}
			return res;
		}

		/// <summary>
		/// Builds a 6 x 4 grid spanning -0.5..0.5 on both axes, with no soft edges and 12 x 12
		/// tessellation. As a side effect it also sets controlPoints.
		/// </summary>
		private VShapeData GetDefaultShapeData()
		{
			VShapeData res = new VShapeData();

			res.ControlPointsX = 6;
			res.ControlPointsY = 4;

			res.SoftedgeTop = 0.0f;
			res.SoftedgeBottom = 0.0f;
			res.SoftedgeLeft = 0.0f;
			res.SoftedgeRight = 0.0f;

			res.TesselationX = 12;
			res.TesselationY = 12;

			// Soft-edge levels of 1 still produce no edge rows, since the edge widths are 0 and
			// ParameterSet zeroes those levels.
			res.TesselationSoftedgeTop = 1;
			res.TesselationSoftedgeBottom = 1;
			res.TesselationSoftedgeLeft = 1;
			res.TesselationSoftedgeRight = 1;

			int x = res.ControlPointsX;
			int y = res.ControlPointsY;

			int op = 0;

			float[] cp = new float[x * y * 2];

			// Spacing between grid points: 1/5 = 0.2 along the 6 points and 1/3 along the 4.
			float a = 1.0f / (float)(x - 1);
			float b = 1.0f / (float)(y - 1);

			// The outer loop walks the 6 columns and the inner loop the 4 rows, so points are
			// stored column by column. Column 1, row 2 gives (0.2 - 0.5, 0.5 - 2/3) = (-0.3,
			// -0.1667).
			for (int iy = 0; iy < x; iy++)
			{
				for (int ix = 0; ix < y; ix++)
				{
					cp[op++] = ((float)iy * a) - .5f;
					cp[op++] = .5f - (float)ix * b;
				}
			}

			res.ControlPoints = cp;
			controlPoints = GenerateVector2Array(cp);

			// Default ramp values; ramp positions use 20 and 80 on each side.
			res.RampInner = 100;
			res.RampLX1 = 20;
			res.RampLY1 = 20;
			res.RampLX2 = 80;
			res.RampLY2 = 80;
			res.RampRX1 = 20;
			res.RampRY1 = 20;
			res.RampRX2 = 80;
			res.RampRY2 = 80;
			res.RampTX1 = 20;
			res.RampTY1 = 20;
			res.RampTX2 = 80;
			res.RampTY2 = 80;
			res.RampBX1 = 20;
			res.RampBY1 = 20;
			res.RampBX2 = 80;
			res.RampBY2 = 80;

			return res;
		}

		/// <summary>
		/// Render-state node for the surface. In overlay mode it supplies an identity world, a
		/// fixed camera and an orthographic projection. Otherwise it forwards to the inherited
		/// World, View, Projection and Viewport.
		/// </summary>
		private class BezierABS : VMeshBase.ABS, IAbsWorld, IAbsProjection, IAbsView, IAbsViewport, IAbsRenderSetup 
		{
			private VBezierSurface bezierSurface;
			/// <summary>
			/// Overlay camera: at (0,0,30) looking at the origin with Y up, so the z = 0 surface
			/// plane lies between the near and far planes of PROJ.
			/// </summary>
			private static Matrix WORLD = MatrixEx.Identity;
			private static Vector3 VIEWP = new Vector3(0, 0, 30);
			private static Vector3 VIEWD = new Vector3(0, 0, -1);
			private static Matrix VIEW = Matrix.LookAtRH(VIEWP, new Vector3(0, 0, 0), Vector3Ex.Y);
			private Matrix PROJ;
			
			public BezierABS(VBezierSurface bezierSurface)
				: base(bezierSurface)
			{
				this.bezierSurface = bezierSurface;
			}

			/// <summary>
			/// Reacts to the inactive flags by invalidating the matching parts. PROJ is recomputed
			/// only when both the inactive viewport and viewport bits are set.
			/// </summary>
			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked)
				{
					if ((this.InvalidGroups & AbsGroup.InactiveWorld) != 0)
					{
						this.InvalidateWorld();
					}

					if ((this.InvalidGroups & AbsGroup.InactiveView) != 0)
					{
						this.InvalidateView();
					}

					if ((this.InvalidGroups & AbsGroup.InactiveProjection) != 0)
					{
						this.InvalidateProjection();
					}

					if (((this.InvalidGroups & AbsGroup.InactiveViewport) != 0) && ((this.InvalidGroups & AbsGroup.Viewport) != 0))
					{
						Viewport vp = this.Viewport.GetViewport(device);
						float w = vp.Width;
						float h = vp.Height;
						// Frames -0.5..0.5, shifted by half a pixel. For an 800-pixel width, l =
						// -0.499375 and r = 0.500625. A zero width or height leaves that axis
						// unshifted.
						float l = -0.5f + (w > 0 ? 0.5f / w : 0);
						float r = 0.5f + (w > 0 ? 0.5f / w : 0);
						float b = -0.5f - (h > 0 ? 0.5f / h : 0);
						float t = 0.5f - (h > 0 ? 0.5f / h : 0);
						this.PROJ = Matrix.OrthoOffCenterRH(l, r, b, t, 1, 10000);

						this.InvalidateProjection();
						this.InvalidateViewport();
					}

					base.Validate2(renderer, device, manualBlocked);
				}
			}

			/// <summary>
			/// In overlay mode pushes this node's viewport, world, view and projection, changes the
			/// z function and sets a white material. Restore pops them.
			/// </summary>
			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (bezierSurface.overlay)
				{
					device.VRS.Viewport.Setup(this);
					device.VRS.World.Setup(this);
					device.VRS.View.Setup(this);
					device.VRS.Projection.Setup(this);
					// Both flags are No, so depth handling differs from the scene defaults for the
					// overlay pass.
					device.VRS.ZFunction.Setup(YesNo.No, YesNo.No);
					device.VRS.Material.Setup(1f, VRelation.Relative, new SlimDX.Color4(unchecked((int)0xFFFFFFFF)));
				}

				return base.Setup(renderer, device, context);
			}

			/// <summary>
			/// Restores exactly what Setup pushed, gated by the same overlay flag. If overlay
			/// changed between Setup and Restore, the pushes and restores would no longer match.
			/// </summary>
			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				if (bezierSurface.overlay)
				{
					device.VRS.Viewport.Restore();
					device.VRS.World.Restore();
					device.VRS.View.Restore();
					device.VRS.Projection.Restore();
					device.VRS.Material.Restore();
					device.VRS.ZFunction.Restore();
				}

				base.Restore(renderer, device, context);
			}

			/// <summary>
			/// Overlay returns no flags, so the fixed projection is applied without setup
			/// manipulation.
			/// </summary>
			public RenderSetupManipulator RenderSetupFlags(RenderSetupManipulator currentFlags = 0)
			{
				return bezierSurface.overlay ? (RenderSetupManipulator)0 : this.RenderSetup.RenderSetupFlags(currentFlags);
			}

			public void ApplyWorld(VDevice device)
			{
				if (bezierSurface.overlay)
				{
					device.GfxState.SetMs2Ws(ref WORLD);
				}
				else
				{
					this.World.ApplyWorld(device);
				}
			}

			public GeoSystem GetGeoSystem
			{
				get { return this.World.GetGeoSystem; }
			}

			public Matrix WorldMatrix
			{
				get { return bezierSurface.overlay ? WORLD : this.World.WorldMatrix; }
			}

			/// <summary>
			/// A null device also yields the overlay projection, so callers without a device get
			/// PROJ even outside overlay mode.
			/// </summary>
			public Matrix GetProjectionMatrix(VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport)
			{
				return bezierSurface.overlay || device == null ? this.PROJ : this.Projection.GetProjectionMatrix(device, allowedSetup, viewport);
			}

			public void ApplyProjection(VDevice device, RenderSetupManipulator allowedSetup)
			{
				if (bezierSurface.overlay)
				{
					device.SetTransformRef(TransformState.Projection, RenderSetupFlags(), ref PROJ);
				}
				else
				{
					this.Projection.ApplyProjection(device, allowedSetup);
				}
				
			}

			public Matrix ViewMatrix
			{
				get { return bezierSurface.overlay ? VIEW : this.View.ViewMatrix; }
			}

			/// <summary>
			/// Returns the fixed overlay camera position whether or not overlay is on.
			/// ViewDirection behaves the same way.
			/// </summary>
			public Vector3 ViewPosition
			{
				get { return VIEWP; }
			}

			public void ApplyView(VDevice device, RenderSetupManipulator allowedSetup)
			{
				if (bezierSurface.overlay)
				{
					device.GfxState.SetWs2Cs(ref VIEW);
				}
				else
				{
					this.View.ApplyView(device, allowedSetup);
				}
				
			}

			public Vector3 ViewDirection
			{
				get { return VIEWD; }
			}

			public Matrix ViewOrigin
			{
				get { return this.View.ViewOrigin; }
			}

			public Viewport RootViewport
			{
				get { return this.Viewport.RootViewport; }
			}

			public void ApplyViewport(VDevice device)
			{
				this.Viewport.ApplyViewport(device);
			}

			public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
			{
				return this.Viewport.GetViewport(device, inClusterSpace);
			}

			public bool Cleared
			{
				get { return this.Viewport.Cleared; }
				set { this.Viewport.Cleared = value; }
			}

			public Viewport ViewportD3D
			{
				get { return this.Viewport.ViewportD3D; }
			}

			public LayoutEngine Layoutengine
			{
				get { return this.Viewport.Layoutengine; }
			}
		}

		#region Tools
		/// <summary>
		/// Category ordering for property display: SORTED gives the order and COLLAPSED the
		/// categories shown closed by default.
		/// </summary>
		public bool CanSort
		{
			get { return true; }
		}

		[Localizable(false)] private readonly static string[] SORTED = new string[] { "Alpha", "Tessellation", "Softedge", "Mode", "Texture", "Tester", "State"};
		[Localizable(false)] private readonly static string[] COLLAPSED = new string[] { "Texture", "Tester"};

		public string[] GetDefaultCollapsed()
		{
			return COLLAPSED;
		}

		public string[] GetSortedCats()
		{
			return SORTED;
		}
		#endregion

		#region Render Stuff
		/// <summary>
		/// Describes one tessellated surface mesh. It is compared by value so equal settings can be
		/// matched against existing geometry, and it also computes the vertex and primitive counts.
		/// </summary>
		public struct ParameterSet : IResourcePSName
		{
			/// <summary>
			/// Corners of the control point bounding box at z = 0, derived from CPs in the
			/// constructor.
			/// </summary>
			public Vector3 BBC1;
			public Vector3 BBC2;

			/// <summary>
			/// Soft-edge widths as fractions (percent / 100). A value of 0 or less drops that
			/// edge's tessellation level.
			/// </summary>
			public float TopEdge;
			public float BottomEdge;
			public float LeftEdge;
			public float RightEdge;

			/// <summary>
			/// Centre levels come from TesselationX/Y, and the four side levels from the soft-edge
			/// tessellation values.
			/// </summary>
			public ushort TessLevelCenterX;
			public ushort TessLevelCenterY;
			public ushort TessLevelTop;
			public ushort TessLevelBottom;
			public ushort TessLevelLeft;
			public ushort TessLevelRight;

			/// <summary>
			/// True for line primitives, false for triangles. This changes NumPrimitives.
			/// </summary>
			public bool LineMode;

			/// <summary>
			/// Control grid size in points, e.g. 6 x 4 for the default shape.
			/// </summary>
			public ushort TessLevelCPX;
			public ushort TessLevelCPY;

			public TextureMode Texturable;

			public Vector2[] CPs;

			public Single RampLowLeft;
			public Single RampLowRight;
			public Single RampLowTop;
			public Single RampLowBottom;

			public Single RampInner;

			public Single RampLX1;
			public Single RampLY1;
			public Single RampLX2;
			public Single RampLY2;

			public Single RampRX1;
			public Single RampRY1;
			public Single RampRX2;
			public Single RampRY2;

			public Single RampTX1;
			public Single RampTY1;
			public Single RampTX2;
			public Single RampTY2;

			public Single RampBX1;
			public Single RampBY1;
			public Single RampBX2;
			public Single RampBY2;

			#region Equality

			/// <summary>
			/// Compares every setting and the control points by element. BBC1, BBC2 and the counts
			/// are not compared, because they follow from the compared fields.
			/// </summary>
			public override bool Equals(object obj)
			{
				if (!(obj is ParameterSet))
				{
					return false;
				}
				ParameterSet psTest = (ParameterSet)obj;
				return psTest.TopEdge == this.TopEdge &&
					psTest.BottomEdge == this.BottomEdge &&
					psTest.LeftEdge == this.LeftEdge &&
					psTest.RightEdge == this.RightEdge &&
					psTest.TessLevelCPX == this.TessLevelCPX &&
					psTest.TessLevelCPY == this.TessLevelCPY &&
					psTest.TessLevelCenterX == this.TessLevelCenterX &&
					psTest.TessLevelCenterY == this.TessLevelCenterY &&
					psTest.TessLevelTop == this.TessLevelTop &&
					psTest.TessLevelBottom == this.TessLevelBottom &&
					psTest.TessLevelLeft == this.TessLevelLeft &&
					psTest.TessLevelRight == this.TessLevelRight &&
					psTest.Texturable == this.Texturable &&
					psTest.LineMode == this.LineMode &&
					psTest.RampLowLeft == this.RampLowLeft &&
					psTest.RampLowRight == this.RampLowRight &&
					psTest.RampLowTop == this.RampLowTop &&
					psTest.RampLowBottom == this.RampLowBottom &&
					psTest.RampInner == this.RampInner &&
					psTest.RampLX1 == this.RampLX1 &&
					psTest.RampLY1 == this.RampLY1 &&
					psTest.RampLX2 == this.RampLX2 &&
					psTest.RampLY2 == this.RampLY2 &&
					psTest.RampRX1 == this.RampRX1 &&
					psTest.RampRY1 == this.RampRY1 &&
					psTest.RampRX2 == this.RampRX2 &&
					psTest.RampRY2 == this.RampRY2 &&
					psTest.RampTX1 == this.RampTX1 &&
					psTest.RampTY1 == this.RampTY1 &&
					psTest.RampTX2 == this.RampTX2 &&
					psTest.RampTY2 == this.RampTY2 &&
					psTest.RampBX1 == this.RampBX1 &&
					psTest.RampBY1 == this.RampBY1 &&
					psTest.RampBX2 == this.RampBX2 &&
					psTest.RampBY2 == this.RampBY2 &&
					this.ValuesEqual(psTest.CPs);
			}

			/// <summary>
			/// Combines the grid size with the truncated left edge. For a 6 x 4 grid with LeftEdge
			/// 0.3 this gives 604, since 0.3 truncates to 0. Equal sets always hash equally because
			/// only compared fields are used.
			/// </summary>
			public override int GetHashCode()
			{
				return (this.TessLevelCPX * 100 + this.TessLevelCPY) + (int)this.LeftEdge * 5000;
			}

			/// <summary>
			/// Two null arrays are equal and a single null is not. Non-null arrays must match in
			/// length and in every element.
			/// </summary>
			private bool ValuesEqual(Vector2[] CPs)
			{
				if (CPs != null && this.CPs != null)
				{
					int l = CPs.Length;
					if (l != this.CPs.Length)
					{
						return false;
					}
					for (int i = 0; i < l; i++)
					{
						if (!CPs[i].Equals(this.CPs[i]))
						{
							return false;
						}
					}
				}
				else if ((CPs == null && this.CPs != null) ||
					(CPs != null && this.CPs == null))
				{
					return false;
				}
				return true;
			}
			#endregion

			/// <summary>
			/// Stores the settings, zeroes side levels for edges without width, checks the control
			/// point count and derives the bounding box and the vertex and primitive counts.
			/// </summary>
			public ParameterSet(
				ushort tessLevelCPX, ushort tessLevelCPY,
				ushort tessLevelCenterX, ushort tessLevelCenterY,
				ushort tessLevelTop, ushort tessLevelBottom,
				ushort tessLevelLeft, ushort tessLevelRight,
				float topEdge, float bottomEdge,
				float leftEdge, float rightEdge,
				Vector2[] controlPoints,
				TextureMode texturable,
				bool lineMode ,
				float rampLowLeft, float rampLowRight, float rampLowTop, float rampLowBottom,
				float rampInner,
				float rampLX1, float rampLY1, float rampLX2, float rampLY2,
				float rampRX1, float rampRY1, float rampRX2, float rampRY2,
				float rampTX1, float rampTY1, float rampTX2, float rampTY2,
				float rampBX1, float rampBY1, float rampBX2, float rampBY2
				)
			{
				this.TopEdge = topEdge;
				this.BottomEdge = bottomEdge;
				this.LeftEdge = leftEdge;
				this.RightEdge = rightEdge;
				this.TessLevelCPX = tessLevelCPX;
				this.TessLevelCPY = tessLevelCPY;
				this.TessLevelCenterX = tessLevelCenterX;
				this.TessLevelCenterY = tessLevelCenterY;
				this.TessLevelTop = tessLevelTop;
				this.TessLevelBottom = tessLevelBottom;
				this.TessLevelLeft = tessLevelLeft;
				this.TessLevelRight = tessLevelRight;

				this.RampLowLeft = rampLowLeft;
				this.RampLowRight = rampLowRight;
				this.RampLowTop = rampLowTop;
				this.RampLowBottom = rampLowBottom;

				this.RampInner = rampInner;
				this.RampLX1 = rampLX1;
				this.RampLY1 = rampLY1;
				this.RampLX2 = rampLX2;
				this.RampLY2 = rampLY2;
				this.RampRX1 = rampRX1;
				this.RampRY1 = rampRY1;
				this.RampRX2 = rampRX2;
				this.RampRY2 = rampRY2;
				this.RampTX1 = rampTX1;
				this.RampTY1 = rampTY1;
				this.RampTX2 = rampTX2;
				this.RampTY2 = rampTY2;
				this.RampBX1 = rampBX1;
				this.RampBY1 = rampBY1;
				this.RampBX2 = rampBX2;
				this.RampBY2 = rampBY2;

				if (this.TopEdge <= 0)
				{
					this.TessLevelTop = 0;
				}
				if (this.BottomEdge <= 0)
				{
					this.TessLevelBottom = 0;
				}
				if (this.LeftEdge <= 0)
				{
					this.TessLevelLeft = 0;
				}
				if (this.RightEdge <= 0)
				{
					this.TessLevelRight = 0;
				}

				this.CPs = controlPoints;

				// The array may hold more points than tessLevelCPX * tessLevelCPY, but not fewer.
				// The bounding box below uses all of them.
				if(this.CPs.Length < tessLevelCPX * tessLevelCPY)
				{
					throw new ArgumentException( "Wrong number of Controlpoints", "controlPoints");
				}
				
				
				// Single pass for min and max of X and Y. An empty array leaves the float extremes
				// in the box.
				float x;
				float y;
				float minX = float.MaxValue;
				float maxX = float.MinValue;
				float minY = float.MaxValue;
				float maxY = float.MinValue;
				for (int i = 0; i < this.CPs.Length; i++)
				{
					x = this.CPs[i].X;
					y = this.CPs[i].Y;
					if (x < minX)
					{
						minX = x;
					}
					if (x > maxX)
					{
						maxX = x;
					}
					if (y < minY)
					{
						minY = y;
					}
					if (y > maxY)
					{
						maxY = y;
					}
				}
				this.BBC1 = new Vector3(minX, minY, 0);
				this.BBC2 = new Vector3(maxX, maxY, 0);

				this.Texturable = texturable;

				this.LineMode = lineMode;

				// Vertices per row and column are the sum of the levels plus one. With the default
				// 12 x 12 and no soft edges, XsTmp = YsTmp = 13 and NumVerts = 169.
				int XsTmp = (int)this.TessLevelLeft + (int)this.TessLevelCenterX + (int)this.TessLevelRight + 1;
				int YsTmp = (int)this.TessLevelTop + (int)this.TessLevelCenterY + (int)this.TessLevelBottom + 1;

				this.NumVerts = XsTmp * YsTmp;

				// Triangles: two per cell, 12 * 12 * 2 = 288 for the default.
				if(!LineMode)
				{
					this.NumPrimitives = (XsTmp - 1) * (YsTmp - 1) * 2;
				}
				else
				{
					// Lines: the horizontal segments of every row plus the vertical segments of
					// every column, 12 * 13 + 13 * 12 = 312 for the default.
					this.NumPrimitives = (XsTmp - 1) * YsTmp + XsTmp * (YsTmp - 1);
				}

				// Rejects meshes needing more than 65535 entries at three per primitive. With all
				// levels at 32, rows are 97 long and triangles number 18432, giving 55296 entries,
				// under the limit.
				if(this.NumPrimitives * 3 > 65535)
				{
					throw new ArgumentException( SR.E20272 );
				}
			}

			public readonly int NumVerts;
			public readonly int NumPrimitives;

			/// <summary>
			/// The name reports the control grid size, e.g. "Shape Surface 6 x 4".
			/// </summary>
			[Localizable(false)]
			public string GetResourcePSName()
			{
				return string.Format("Shape Surface {0} x {1}", this.TessLevelCPX, this.TessLevelCPY);
			}
		}

		/// <summary>
		/// Parameter set for the test pattern resource, keyed only by the pattern name, which may
		/// be null.
		/// </summary>
		private struct TestPatternPS
		{
			public string Name;

			public TestPatternPS(string name)
			{
				this.Name = name;
			}
		}

		/// <summary>
		/// Stateless generator used through SINGLETON. It reuses the VResPrimitive passed as reuse
		/// or creates a new one, then calls SetPrimitive on it.
		/// </summary>
		public class RG : IResourceGenerator
		{
			private RG()
			{
			}

			public static readonly RG SINGLETON = new RG();

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
			{
				ParameterSet ps = (ParameterSet)parameterSet;

				// Any reuse object that is not a VResPrimitive is replaced by a new one.
				VResPrimitive res = reuse as VResPrimitive;
				if (null == res)
				{
					res = new VResPrimitive(manager, device);
				}
				res.SetPrimitive();
				return (VResource)res;
			}

			public MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.Managed; }
			}

			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
				get { return VResourceManager.VResGeometryToken; }
			}
		}

		/// <summary>
		/// Texture resource holding a test pattern plus its filter choice and repeat scale, applied
		/// as an override stage around the mesh.
		/// </summary>
		private class TestPatternRES : VResTexture
		{
			private bool pointFilter;

			private int repeatX;
			private int repeatY;

			private Matrix mapping;

			private static VSamplerState point;
			private static VSamplerState linear;
			private static VTextureState ts;

		

			public TestPatternRES(VResourceManager resManager, VDevice device, VTexture texture, bool pointFilter, int repeatX, int repeatY)
				: base(resManager, device,texture, "ShapeTestPattern")
			{
				this.pointFilter = pointFilter;
				this.repeatX = repeatX;
				this.repeatY = repeatY;
				this.CalcMapping();
			}

			/// <summary>
			/// Builds point and linear sampler states from the default, and a first-stage texture
			/// state with two-component coordinate transform and pass-through coordinates.
			/// </summary>
			static TestPatternRES()
			{
				linear = VRSTexture.Default_SamplerState;
				linear.Usage = VStructUsage.Custom;

				point = VRSTexture.Default_SamplerState;
				point.Usage = VStructUsage.Custom;
				point.MinFilter = VTextureFilterMin.Point;
				point.MagFilter = VTextureFilterMag.Point;
				point.MipFilter = VTextureFilterMip.Point;

				ts = VRSTexture.Default_TextureState_1st_Texture;
				ts.Usage = VStructUsage.Custom;
				ts.TransformFlags = SlimDxTextureTransform.Count2;
				ts.TextureCoordinate = SlimDxTextureCoordIndex.PassThru;
				ts.AlphaArg1 = LegacyTextureArg.Current;
			}

			/// <summary>
			/// Reuse path: replaces texture and settings and recomputes the mapping, like the
			/// constructor does.
			/// </summary>
			public void SetPattern(VTexture texture, bool pointFilter, int repeatX, int repeatY)
			{
				this.SetTexture(texture, "ShapeTestPattern");
				this.pointFilter = pointFilter;
				this.repeatX = repeatX;
				this.repeatY = repeatY;
				this.CalcMapping();
			}

			/// <summary>
			/// Scales texture coordinates by the repeat counts. GridDIA gives M11 = 10 and M22 = 8.
			/// If either count is 0, the identity is kept.
			/// </summary>
			private void CalcMapping()
			{
				mapping = Matrix.Identity;
				if ((this.repeatX != 0) && (this.repeatY != 0))
				{
					mapping.M11 = this.repeatX;
					mapping.M22 = this.repeatY;
				}
			}

			/// <summary>
			/// Binds the pattern in the override stage with the chosen sampler and mapping.
			/// AfterRenderMesh restores it.
			/// </summary>
			public void PreviousRenderMesh(VDevice device, VRenderContext context)
			{
				device.VRS.Texture.Setup(VTextureStage.Override, this.Texture, ts, pointFilter ? point : linear, mapping);
			}

			public void AfterRenderMesh(VDevice device, VRenderContext context)
			{
				device.VRS.Texture.Restore();
			}
		}

		/// <summary>
		/// Maps a pattern name to an embedded PNG, filter and repeat counts. Unknown or null names
		/// produce a resource with no texture and zero repeats.
		/// </summary>
		private class TestPatternRG : IResourceGenerator
		{
			public static TestPatternRG SINGLETON = new TestPatternRG();

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				TestPatternPS ps = (TestPatternPS)parameterSet;
				
				VTexture tex = null;
				bool pointFilter = false;
				int repeatX = 0;
				int repeatY = 0;
				if (ps.Name != null)
				{
					try
					{
						// The gamma, CB100 and RGB patterns are drawn once with point filtering,
						// except GammaHV, which uses linear. The grids repeat 10 x 8 with linear
						// filtering.
						switch (ps.Name)
						{
							case "GammaH":
								tex = VTexture.FromPngResource("Nodes.Geometry.ShapePatterns.GammaH.png");
								pointFilter = true;
								repeatX = 1;
								repeatY = 1;
								break;
							case "GammaV":
								tex = VTexture.FromPngResource("Nodes.Geometry.ShapePatterns.GammaV.png");
								pointFilter = true;
								repeatX = 1;
								repeatY = 1;

								break;
							case "GammaHV":
								tex = VTexture.FromPngResource("Nodes.Geometry.ShapePatterns.GammaHV.png");
								pointFilter = false;
								repeatX = 1;
								repeatY = 1;
								break;
							case "CB100H":
								tex = VTexture.FromPngResource("Nodes.Geometry.ShapePatterns.CB100H.png");
								pointFilter = true;
								repeatX = 1;
								repeatY = 1;
								break;
							case "CB100V":
								tex = VTexture.FromPngResource("Nodes.Geometry.ShapePatterns.CB100V.png");
								pointFilter = true;
								repeatX = 1;
								repeatY = 1;
								break;
							case "GridDIA":
								tex = VTexture.FromPngResource("Nodes.Geometry.ShapePatterns.GridDIA.png");
								pointFilter = false;
								repeatX = 10;
								repeatY = 8;
								break;
							case "GridHV":
								tex = VTexture.FromPngResource("Nodes.Geometry.ShapePatterns.GridHV.png");
								pointFilter = false;
								repeatX = 10;
								repeatY = 8;
								break;
							case "RGB":
								tex = VTexture.FromPngResource("Nodes.Geometry.ShapePatterns.RGB.png");
								pointFilter = true;
								repeatX = 1;
								repeatY = 1;
								break;
						}
					}
					catch (Exception e)
					{
						// A load failure is only logged, so the resource is still returned, with
						// no texture.
						VLog.Error(creator, "Error creating Test Pattern", e, VPopup.Never);
					}
				}
				// An existing resource is updated in place rather than replaced.
				if (reuse != null)
				{
					((TestPatternRES)reuse).SetPattern(tex, pointFilter, repeatX, repeatY);
					return reuse;
				}

				return new TestPatternRES(manager, device, tex, pointFilter, repeatX, repeatY);
			}

			public MemoryPools ResourceMemoryPool
			{
				get { return MemoryPools.Managed; }
			}

			public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
			{
				get { return VResourceManager.VResMiscToken; }
			}
		}
		#endregion
	}
}
