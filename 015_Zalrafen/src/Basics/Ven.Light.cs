/*
 * Defines two scene-graph nodes that push material state onto the render device: SetColor handles
 * a single color plus alpha, and SetMaterial handles the full set of material colors and options.
 * Each node keeps bindable inputs, and ValidateComponent2 copies them into private state_ fields,
 * turning the 0–100 alpha percentage into 0..1. A nested ABS reads those snapshots in Setup and
 * undoes its changes in Restore. Validation also tracks auto-block transitions and clears
 * iconValid, so GetImage redraws the cached icon from the fresh state on its next call.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Diag;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Basics
{
	#region Set Color

	/// <summary> Sets the Diffuse light color </summary>
	[VToolBoxItem("Color", "", "Icons.Color.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.ColorClean.png", "Zalrafen.Nodes.Design")]
	[System.ComponentModel.Category("Color")]
	[Sort(10)]
	public class SetColor : MaterialBase, IDynamicIcon
	{
		/// <summary>
		/// Input values the user edits or binds; every one is created in the NoStateDepend group,
		/// the same group InputGroups reports.
		/// </summary>
		private VColor _Color;
		protected VSingle _AlphaValue;
		protected VInt32 _AlphaRelation;
		protected VBoolean _AlphaBlock;

		/// <summary>
		/// Snapshot of the inputs, taken by ValidateComponent2; the ABS and GetImage read these
		/// rather than the inputs, so they only change after a validation pass.
		/// </summary>
		private bool state_alphablock;
		private float state_alpha;
		private VRelation state_alpha_relation;
		private ColorValue state_color;

		#region Constructor

		protected override BGroup InputGroups
			{ get { return BGroup.NoStateDepend; } }
		/// <summary>
		/// Defaults are white, 100 percent alpha, relation 0 and alpha block on, matching the
		/// DefaultValue attributes on the properties.
		/// </summary>
		public SetColor(VSite site, string name)
			: base(site, name)
		{
			_Color = new VColor(BGroup.NoStateDepend, this, System.Drawing.Color.White);
			_AlphaValue = new VSingle(BGroup.NoStateDepend, this, 100f);
			_AlphaRelation = new VInt32(BGroup.NoStateDepend, this, 0);
			_AlphaBlock = new VBoolean(BGroup.NoStateDepend, this, true);

			_Color.Favored = true;
			_AlphaValue.Favored = true;
		}

		#endregion

        #region Properties

		[VBindable]
		[System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "White")]
		[WithAlpha(false)]
		[Zalrafen.Kernel.CModel.Visual(VisualFlag.AnyColor)]
		[System.ComponentModel.Category("Color")]
		public System.Drawing.Color Color
		{
			get { return _Color.Value; }
			set { _Color.SetValue(value); }
		}

        [MinMax(0f, 100f, 1f)]
		[Zalrafen.Kernel.CModel.Visual(VisualFlag.AnyValue)]
		[System.ComponentModel.Category("Alpha")]
		[Percentage]
		[System.ComponentModel.DefaultValue(100f)]
        public float AlphaValue
        {
			get { return _AlphaValue.Value; }
			set { _AlphaValue.SetValue(value); }
		}

		[System.ComponentModel.DefaultValue(VRelation.Zero)]
		[System.ComponentModel.Category("Alpha")]
		public VRelation AlphaRelation
		{
			// The relation is kept as an int input and cast back to the enum on read, so values
			// outside VRelation round-trip unchanged.
			get { return (VRelation)_AlphaRelation.Value; }
			set { _AlphaRelation.SetValue((int)value); }
		}

		[System.ComponentModel.DefaultValue(true)]
		[System.ComponentModel.Category("Alpha")]
		public bool AlphaBlock
		{
			get { return _AlphaBlock.Value; }
			set { _AlphaBlock.SetValue(value); }
		}

        #endregion


        #region Serialization / Cloning

        /// <summary>
        /// The base data comes first, then version 1, then the four inputs; Deserialize must read
        /// them back in exactly this order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_Color);
			serializer.Write(_AlphaValue);
			serializer.Write(_AlphaRelation);
			serializer.Write(_AlphaBlock);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			// The input objects are replaced by the ones read from the stream, not updated in
			// place.
			_Color = (VColor)deserializer.ReadObject();
			_AlphaValue = (VSingle)deserializer.ReadObject();
			_AlphaRelation = (VInt32)deserializer.ReadObject();
			_AlphaBlock = (VBoolean)deserializer.ReadObject();
		}

		#endregion

		#region Validation

        /// <summary>
        /// blocking stays true across passes while the node is auto-blocked; unblocked is true only
        /// for the pass in which blocking ended.
        /// </summary>
        private bool blocking = false;
		private bool unblocked = false;

		/// <summary>
		/// Work happens only when the Default group is being validated; groups is returned
		/// unchanged either way.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Default) != 0)
			{
				//										//
				// Validate Stored that we do not own	//
				//										//
				unblocked = false;

				//									//
				// Copy all values into the state, 	//
				// and convert what needs conversion //
				//									//

				state_alphablock = _AlphaBlock.Value;
				// Percent to fraction, then clamped: AlphaValue 150 gives 1.5, stored as 1.0; -20
				// gives -0.2, stored as 0.0.
				state_alpha = _AlphaValue.Value / 100.0f;
				if (state_alpha < 0.0f) state_alpha = 0.0f;
				else if (state_alpha > 1.0f) state_alpha = 1.0f;
				state_alpha_relation = (VRelation)_AlphaRelation.Value;
                state_color = ColorValue.FromColor(_Color.Value);

				// Forces GetImage to redraw the icon from the new state on its next call.
				iconValid = false;

				//										//
				// Invalidate all down-stream nodes		//
				//										//
				if (absNodes != null) absNodes.Invalidate(AbsGroup.Render);


				//											//
				// detect blocking and unblocking			//
				// (e.g.	if this is an auto-blocker, 	//
				//			remove all down-stream nodes)	//
				//											//
				if ((state_alphablock && (state_alpha == 0.0f)))
				{
					// Entered on every pass where alpha block is on and alpha is exactly 0, so
					// InvalidateRevNodes is called again on each such pass, not just the first.
					blocking = true;
                    if (absNodes != null) absNodes.InvalidateRevNodes();
				}
				// Cannot fire in the same pass that just set blocking, because then alpha is 0 and
				// block is on. Example: a pass with alpha 0 sets blocking; a later pass with alpha
				// 0.3 clears it, sets unblocked and calls InvalidateRevNodes once more.
				if (blocking)
					if (state_alpha > 0.0f || (!state_alphablock))
					{
						blocking = false;
						unblocked = true;

						if (absNodes != null) absNodes.InvalidateRevNodes();
					}
			}

			return groups;
		}

		#endregion

		#region Execution

		/// <summary>
		/// Each node hands its runtime work to a private ABS that reads the node's state snapshot.
		/// </summary>
		protected override AbsNodeBase CreateAbsNode()
			{ return new ABS(this); }

		//							//
		// The ABS that executes the	//
		// processing at runtime.	//
		//							//
		private class ABS : AbsNode, IAbsAlpha
		{
			/// <summary>
			/// The owning node, whose state_ fields are read at setup time.
			/// </summary>
			private SetColor setColor;
			private VRelation relation;
			private float alphaValue;
			private float prevAlpha = -1;

			public ABS(SetColor setColor)
				: base((VLinkable)setColor)
			{
				this.setColor = setColor;
			}

            /// <summary>
            /// Copies the validated alpha so the IAbsAlpha AlphaValue getter reports what was
            /// applied, then sets up the device material with the snapshot color and a Multiply
            /// relation; returns true.
            /// </summary>
            protected override bool Setup(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
            {
                //Initialize
                alphaValue = setColor.state_alpha;
                device.VRS.Material.Setup(alphaValue, VRelation.Multiply, setColor.state_color);

                return true;
            }

            /// <summary>
            /// Pairs with Setup by restoring the device material.
            /// </summary>
            protected override void Restore(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
            {
                device.VRS.Material.Restore();
            }

			#region IAbsAlpha Members

			public VRelation Relation { get { return this.relation; } }
			public float AlphaValue { get { return alphaValue; } }
			/// <summary>
			/// Reads the owner's current snapshot directly, so it follows the latest validation
			/// rather than the alpha copied in Setup.
			/// </summary>
			public bool AutoBlocked { get { return setColor.state_alphablock && setColor.state_alpha == 0; } }

			#endregion
		}

		#endregion

		#region IDynamicIcon Members

		/// <summary>
		/// iconFailed sticks per instance once the class icon could not be loaded; iconTemplate and
		/// iconRect are static and shared by all SetColor nodes, while iconResult is this node's
		/// own cached bitmap.
		/// </summary>
		private bool iconFailed;
		private bool iconValid;
		private System.Drawing.Image iconResult;
		private static System.Drawing.Image iconTemplate;
		private static System.Drawing.RectangleF iconRect;

		/// <summary>
		/// Returns the cached icon and redraws it only when iconValid is false; returns null if no
		/// class icon is available.
		/// </summary>
		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			if (iconFailed) return null;
			// The template is loaded once for the class; if the provider returns null, this
			// instance stops trying and always returns null.
			if (iconTemplate == null)
			{
				iconValid = false;
				iconTemplate = classIconProvider.GetClassIcon(this.GetType());
				if (iconTemplate == null) { iconFailed = true; return null; }
			}

			// The Bitmap copy of the template gives the result the template's size and a surface
			// that can be drawn on.
			if (iconResult == null)
				iconResult = new System.Drawing.Bitmap(iconTemplate);

			if (!iconValid)
			{
				System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(iconResult);

				// Color.Empty has ARGB 0, so the bitmap is cleared to fully transparent;
				// SourceCopy makes the next draws replace pixels instead of blending with them.
				gr.Clear(System.Drawing.Color.Empty);
				gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

				gr.DrawImage(iconTemplate, 0, 0, 32, 32);

				gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

				//Draw Circle
                System.Drawing.Color tColor = System.Drawing.Color.FromArgb(this.state_color.ToArgb());

                // Alpha fraction to byte: 0.5 gives 127.5, truncated to 127; the clamp keeps the
                // result in 0..255.
                int alpha = (int)(state_alpha * 255.0f);
                alpha = alpha < 0 ? 0 : alpha > 255 ? 255 : alpha;
                tColor = System.Drawing.Color.FromArgb(alpha, tColor);

                // For any transparency, a checker ellipse is drawn first so the partly transparent
                // color shows against it.
                if (alpha < 255)
                {
                    gr.FillEllipse(IconHelper.CheckerBrush, iconRect);
                }

                // Switching to SourceOver makes the colored ellipse blend over the checker instead
                // of overwriting it.
                gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                gr.FillEllipse(new System.Drawing.SolidBrush(tColor), iconRect);

                gr.Dispose();

				// The icon stays cached until validation clears this flag.
				iconValid = true;
			}

			return iconResult;
		}

		#endregion
	}

	#endregion

	#region Material

	/// <summary> Sets all material properties </summary>
	[VToolBoxItem("Material", "", "Icons.Material.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.Material.png", "Zalrafen.Nodes.Design")]
	[Sort(20)]
	[System.ComponentModel.Category("Color")]
	public class SetMaterial : MaterialBase, IDynamicIcon
	{
		#region Constants

		/// <summary>
		/// Shade mode and normalize start as Inherit; InheritYesNo is also passed as the third
		/// option in the ABS Setup.
		/// </summary>
		private static VShadeMode InheritShadeMode = VShadeMode.Inherit;
		private static YesNo InheritYesNo = YesNo.Inherit;

		#endregion

		#region Fields

		VInt32 _ShadeMode;
		VInt32 _Normalize;

		VColor _Diffuse;
		VColor _Emissive;
		VBoolean _SpecularOn;
		VColor _Specular;
		VColor _Ambient;
		protected VSingle _Sharpness;

		protected VSingle _AlphaValue;
		protected VInt32 _AlphaRelation;
		protected VBoolean _AlphaBlock;

		#endregion

		#region State

		//
		// while state is not read directly by the node,
		// it is stored to show state in the validation tree
		//
		// In case the ABS cant store this directly, and requires
		// several ABS and state-updates after each other it
		// could also remove while the node updates, and add it later using AbsAppend
		//
		private bool state_alphablock;
		/// <summary>
		/// Snapshot of every input, filled by ValidateComponent2 and read by the ABS and by
		/// GetImage.
		/// </summary>
		private float state_alpha;
		private VRelation state_alpha_relation;

		private ColorValue state_emissive;
		private ColorValue state_diffuse;
		private ColorValue state_ambient;
		private ColorValue state_specular;
		private bool state_specular_on;
		private float state_sharpness;

		private VShadeMode state_shadeMode;
		private YesNo state_normalize;

		#endregion

		#region Constructor

		protected override BGroup InputGroups
			{ get { return BGroup.NoStateDepend; } }
		public SetMaterial(VSite site, string name)
			: base(site, name)
		{
			// Defaults are gray ambient, white specular, dark gray diffuse, black emissive, 100
			// percent alpha and sharpness 30, matching the DefaultValue attributes.
			_Ambient = new VColor(BGroup.NoStateDepend, this, System.Drawing.Color.Gray);
			_Specular = new VColor(BGroup.NoStateDepend, this, System.Drawing.Color.White);
			_Diffuse = new VColor(BGroup.NoStateDepend, this, System.Drawing.Color.DarkGray);
			_Emissive = new VColor(BGroup.NoStateDepend, this, System.Drawing.Color.Black);
			_AlphaValue = new VSingle(BGroup.NoStateDepend, this, 100f);
			_Sharpness = new VSingle(BGroup.NoStateDepend, this, 30f);
			_SpecularOn = new VBoolean(BGroup.NoStateDepend, this, true);
			_AlphaRelation = new VInt32(BGroup.NoStateDepend, this, 0);
			_AlphaBlock = new VBoolean(BGroup.NoStateDepend, this, true);
			_ShadeMode = new VInt32(BGroup.NoStateDepend, this, (int)InheritShadeMode);
			_Normalize = new VInt32(BGroup.NoStateDepend, this, (int)InheritYesNo);

			_Ambient.Favored = true;
			_Diffuse.Favored = true;
			_Specular.Favored = true;
			_Sharpness.Favored = true;
			_AlphaValue.Favored = true;
		}

		#endregion

		#region Properties

		[System.ComponentModel.DefaultValue(VShadeMode.Inherit)]
		[System.ComponentModel.Category("Options")]
		public VShadeMode ShadeMode
		{
			get { return (VShadeMode)_ShadeMode.Value; }
			set { _ShadeMode.SetValue((int)value); }
		}

		[System.ComponentModel.Category("Options")]
		[System.ComponentModel.DefaultValue(YesNo.Inherit)]
		public YesNo Normalize
		{
			get { return (YesNo)_Normalize.Value; }
			set { _Normalize.SetValue((int)value); }
		}

		[VBindable]
		[System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "DarkGray")]
		[System.ComponentModel.Category("Material")]
		[WithAlpha(false)]
		[Sort(2)]
		public System.Drawing.Color Diffuse
		{
			get { return _Diffuse.Value; }
			set { _Diffuse.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "Black")]
		[System.ComponentModel.Category("Material")]
		[WithAlpha(false)]
		[Sort(3)]
		public System.Drawing.Color Emissive
		{
			get { return _Emissive.Value; }
			set { _Emissive.SetValue(value); }
		}

		[System.ComponentModel.Category("Material")]
		[System.ComponentModel.DefaultValue(true)]
		[Sort(6)]
		public bool SpecularOn
		{
			get { return _SpecularOn.Value; }
			set { _SpecularOn.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "White")]
		[System.ComponentModel.Category("Material")]
		[WithAlpha(false)]
		[Sort(4)]
		public System.Drawing.Color Specular
		{
			get { return _Specular.Value; }
			set { _Specular.SetValue(value); }
		}

		[VBindable]
		[System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "Gray")]
		[System.ComponentModel.Category("Material")]
		[WithAlpha(false)]
		[Sort(1)]
		public System.Drawing.Color Ambient
		{
			get { return _Ambient.Value; }
			set { _Ambient.SetValue(value); }
		}

		[MinMax(0f, 100f, 1f)]
		[System.ComponentModel.DefaultValue(30f)]
		[System.ComponentModel.Category("Material")]
		[Sort(5)]
		public float Sharpness
		{
			get { return _Sharpness.Value; }
			set { _Sharpness.SetValue(value); }
		}

		//-------------------------------------------------------------------

		[MinMax(0f, 100f, 1f)]
		[System.ComponentModel.Category("Alpha")]
		[Percentage]
		[System.ComponentModel.DefaultValue(100f)]
		[Sort(1)]
        public float AlphaValue
        {
			get { return _AlphaValue.Value; }
			set { _AlphaValue.SetValue(value); }
		}

		[System.ComponentModel.DefaultValue(VRelation.Zero)]
		[System.ComponentModel.Category("Alpha")]
		[Sort(2)]
		public VRelation AlphaRelation
		{
			get { return (VRelation)_AlphaRelation.Value; }
			set { _AlphaRelation.SetValue((int)value); }
		}

		[System.ComponentModel.DefaultValue(true)]
		[System.ComponentModel.Category("Alpha")]
		[Sort(3)]
		public bool AlphaBlock
		{
			get { return _AlphaBlock.Value; }
			set { _AlphaBlock.SetValue(value); }
		}

		#endregion

		#region Serialization / Cloning

		/// <summary>
		/// After base data and version 1, eleven inputs are written; Deserialize reads them in the
		/// same order, so adding or reordering one needs both methods changed together.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_Ambient);
			serializer.Write(_Specular);
			serializer.Write(_Diffuse);
			serializer.Write(_Emissive);
			serializer.Write(_Sharpness);
			serializer.Write(_SpecularOn);
			serializer.Write(_AlphaValue);
			serializer.Write(_AlphaRelation);
			serializer.Write(_AlphaBlock);
			serializer.Write(_ShadeMode);
			serializer.Write(_Normalize);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(1);

			_Ambient = (VColor)deserializer.ReadObject();
			_Specular = (VColor)deserializer.ReadObject();
			_Diffuse = (VColor)deserializer.ReadObject();
			_Emissive = (VColor)deserializer.ReadObject();
			_Sharpness = (VSingle)deserializer.ReadObject();
			_SpecularOn = (VBoolean)deserializer.ReadObject();
			_AlphaValue = (VSingle)deserializer.ReadObject();
			_AlphaRelation = (VInt32)deserializer.ReadObject();
			_AlphaBlock = (VBoolean)deserializer.ReadObject();
			_ShadeMode = (VInt32)deserializer.ReadObject();
			_Normalize = (VInt32)deserializer.ReadObject();
		}

		#endregion

		#region Validation

        private bool blocking = false;
		private bool unblocked = false;

		/// <summary>
		/// Same structure as SetColor's validation, extended to the extra material inputs; it only
		/// acts on the Default group and returns groups unchanged.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.Default) != 0)
			{
				//										//
				// Validate Stored that we do not own	//
				//										//
				unblocked = false;

				//									//
				// Copy all values into the state, 	//
				// and convert what needs conversion //
				//									//

				state_alphablock = _AlphaBlock.Value;
				// Example: AlphaValue 40 becomes 0.4; results outside 0..1 are clamped.
				state_alpha = _AlphaValue.Value / 100.0f;
				if (state_alpha < 0.0f) state_alpha = 0.0f;
				else if (state_alpha > 1.0f) state_alpha = 1.0f;
				state_alpha_relation = (VRelation)_AlphaRelation.Value;

				// Colors are converted to ColorValue once here, so Setup and the icon use the
				// converted values.
				state_emissive = ColorValue.FromColor(_Emissive.Value);
                state_diffuse = ColorValue.FromColor(_Diffuse.Value);
                state_ambient = ColorValue.FromColor(_Ambient.Value);
                state_specular = ColorValue.FromColor(_Specular.Value);
				
                state_specular_on = _SpecularOn.Value;
				state_sharpness = _Sharpness.Value;
				// Only negative sharpness is raised to 0; larger values pass through as entered.
				if (state_sharpness < 0) state_sharpness = 0;

				state_shadeMode = (VShadeMode)_ShadeMode.Value;
				state_normalize = (YesNo)_Normalize.Value;


				//										//
				// Invalidate all down-stream nodes		//
				//										//
                if (absNodes != null) absNodes.Invalidate(AbsGroup.Render);


				//											//
				// detect blocking and unblocking			//
				// (e.g.	if this is an auto-blocker, 	//
				//			remove all down-stream nodes)	//
				//											//
				if ((state_alphablock && (state_alpha == 0.0f)))
				{
					// As in SetColor, this runs on every pass where block is on and alpha is 0,
					// and the unblock test below cannot succeed in that same pass.
					blocking = true;
                    if (absNodes != null) absNodes.InvalidateRevNodes();
				}
				if (blocking)
					if (state_alpha > 0.0f || (!state_alphablock))
					{
						blocking = false;
						unblocked = true;

						if (absNodes != null) absNodes.InvalidateRevNodes();
					}

				//									//
				// Clear cached data
				//									//

				iconValid = false;
			}

			return groups;
		}

		#endregion

		#region Execution

		/// <summary>
		/// The ABS reads this node's state_ fields when the renderer sets it up.
		/// </summary>
		protected override AbsNodeBase CreateAbsNode()
			{ return new ABS(this); }

		//							//
		// The ABS that executes the	//
		// processing at runtime.	//
		//							//
		private class ABS : AbsNode, IAbsAlpha
		{
			private SetMaterial setMaterial;
			private VRelation relation;
			private float alphaValue;
			private float prevAlpha = -1;

			public ABS(SetMaterial setMaterial)
				: base((VLinkable)setMaterial)
			{
				this.setMaterial = setMaterial;
			}

            #region IAbsAlpha Members

			public VRelation Relation { get { return this.relation; } }
			public float AlphaValue { get { return alphaValue; } }
			public bool AutoBlocked { get { return setMaterial.state_alphablock && alphaValue == 0; } }

			#endregion

            /// <summary>
            /// Pushes the four material colors and sharpness, then the shade, normalize and
            /// specular options, all from the node's snapshot; returns true.
            /// </summary>
            protected override bool Setup(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
            {
                //Initialize
                device.VRS.Material.Setup(alphaValue, VRelation.Multiply, setMaterial.state_emissive, setMaterial.state_diffuse, setMaterial.state_ambient, setMaterial.state_specular, setMaterial.state_sharpness);
                device.VRS.MaterialOptions.Setup(setMaterial.state_shadeMode, setMaterial.state_normalize, InheritYesNo, setMaterial.state_specular_on);

                return true;
            }

            /// <summary>
            /// Restores the two device states in the reverse order of Setup.
            /// </summary>
            protected override void Restore(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context)
            {
                //Set the Material added by AbsSetup to Nothing, restoring orignal settings
                device.VRS.MaterialOptions.Restore();
                device.VRS.Material.Restore();
            }
		}

		#endregion

		#region IDynamicIcon Members

		/// <summary>
		/// As in SetColor, iconFailed and iconResult belong to this instance, while iconTemplate,
		/// iconSphere and iconRect are static and shared by all SetMaterial nodes.
		/// </summary>
		private bool iconFailed;
		private bool iconValid;
		private System.Drawing.Image iconResult;
		private static System.Drawing.Image iconTemplate, iconSphere;
		private static System.Drawing.RectangleF iconRect;

		/// <summary>
		/// Redraws the cached icon only when iconValid is false: the template as background, an
		/// ellipse backdrop, then a sphere image tinted by the material.
		/// </summary>
		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			if (iconFailed) return null;
			if (iconTemplate == null)
			{
				iconValid = false;
				iconTemplate = classIconProvider.GetClassIcon(this.GetType());
				// The sphere image is loaded once from the design assembly's resources, before the
				// template null check, so it is loaded even when the template is missing.
				if (iconSphere == null)
					iconSphere = System.Drawing.Image.FromStream(System.Reflection.Assembly.Load("Zalrafen.Nodes.Design").GetManifestResourceStream("Icons.MaterialSphere.png"));
				if (iconTemplate == null) { iconFailed = true; return null; }
			}

			if (iconResult == null)
				iconResult = new System.Drawing.Bitmap(iconTemplate);

			if (!iconValid)
			{
				System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(iconResult);

				gr.Clear(System.Drawing.Color.Empty);
				gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

				// A default ColorMatrix is the identity; setting the diagonal scales each channel.
				// The tint is diffuse plus emissive, capped at 1. Example: red diffuse 0.6 plus
				// emissive 0.5 gives 1.1, stored as 1.
				System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes();
				ColorValue c = this.state_diffuse;
				ColorValue e = this.state_emissive;
				System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix();
				cm.Matrix00 = Math.Min(1, c.Red + e.Red);
				cm.Matrix11 = Math.Min(1, c.Green + e.Green);
				cm.Matrix22 = Math.Min(1, c.Blue + e.Blue);
				// The alpha scale is the clamped alpha fraction, so at 0.4 the sphere is drawn at
				// 40 percent of its own alpha.
				cm.Matrix33 = this.state_alpha;
				ia.SetColorMatrix(cm);

				gr.DrawImage(iconTemplate, 0, 0, 32, 32);

				// Still under SourceCopy: a checker backdrop is drawn when the material is partly
				// transparent, and a solid white one otherwise.
				if (state_alpha < 1.0f)
				{
					gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

					gr.FillEllipse(IconHelper.CheckerBrush, iconRect);
				}
				else
					gr.FillEllipse(System.Drawing.Brushes.White, iconRect);

				// From here on, drawing blends, so the tinted sphere composites over the backdrop.
				gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

				// The attributes built above are applied only to this draw; the template drawn
				// earlier is untinted.
				gr.DrawImage(iconSphere, new System.Drawing.Rectangle(0, 0, 32, 32), 0, 0, 32, 32, System.Drawing.GraphicsUnit.Pixel, ia);

				gr.Dispose();
				iconValid = true;
			}

			return iconResult;
		}

		#endregion
	}

	#endregion

}
