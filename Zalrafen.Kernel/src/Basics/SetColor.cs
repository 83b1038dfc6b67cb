/*
 * Provides a scene node that applies a color and an alpha value to the rendering that follows it,
 * and that can turn itself into a v6 material. ValidateComponent2 copies the group A inputs into
 * the state_ fields and tracks whether a zero alpha blocks rendering. The nested ABS node reads
 * those fields to compute its effective alpha and invalidates dependents when blocking changes. It
 * also pushes the material state in Setup and pops it in Restore. The same snapshot drives the
 * designer icon, which is redrawn after each group A validation.
 */
namespace Zalrafen.Basics
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Runtime.Serialization;
	using System.Xml.Serialization;
	using System.ComponentModel;
	using Zalrafen;
	using Zalrafen.Kernel;
	using Zalrafen.Kernel.CModel;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.Engine;
	using Zalrafen.Kernel.Sys;
	using Eng = Zalrafen.Kernel.Engine;
	using Eng2 = Zalrafen.Kernel.Engine;
	using Gfx = Zalrafen.Kernel.Gfx;
	using Gfx2 = Zalrafen.Kernel.Gfx;
	using Zalrafen.Kernel.Gfx;
	

	//----------------------
	/// <summary>
	///  Sets the ambient color that is used for all subsequent render operations.<p>The supplied value merely overrides the material color - the color gets affected by all active lights.<p>If you need a color that is independent from lighting calculations use a Layer or the [Ambient] Material instead.<h1>Inactive</h1>If the inactive input is set (true, 1) the <b>SetColor</b> will ignore the provided color and instead use the color id from the parent node.</summary>
	[MetaData]	
	public class SetColor : Zalrafen.Basics.MaterialBase, IDynamicIcon, Zalrafen.Kernel.CModel.ILegacyComponentResolvable
	{
	
	// ------------------------------------------------ v6 ------------------------------------------------
	

		protected override BGroup InputGroups { get { return BGroup.A; } }
		
		private VColor _Color;
		[VBindable]
		[VCategory("Color")]
		[WithAlpha(false)]
		[DefaultValue(typeof(System.Drawing.Color), "White")]
		[Visual(VisualFlag.RepaintAll)]
		public System.Drawing.Color Color { get { return _Color.Value; } set { _Color.SetValue(value); } }
		
		/// <summary>
		/// Reports whether this node can be replaced by a MaterialV6 and, unless justTest is set,
		/// performs the swap. A non-null string names why it cannot be replaced, and null means it
		/// can be or has been. sort and resolvingNodes are assigned before any check, so they are
		/// set on every return path.
		/// </summary>
		string Zalrafen.Kernel.CModel.ILegacyComponentResolvable.AutoResolve(bool justTest, out int sort, out int resolvingNodes)
		{
			sort = (10);
			resolvingNodes = 1;
			
			if (!ResolveHelper.IsType<SetColor>(this))
				return "Invalid Type";
			
			if (ResolveHelper.IsBoundOrExposed(_AlphaBlock))
				return "AlphaBlock bound or exposed";
			
			if (ResolveHelper.IsBoundOrExposed(_AlphaRelation))
				return "AlphaRelation bound or exposed";
			
			// st receives the bindings found here and is handed to the ReBind calls below.
			VBinding[] st, tt;
			if (ResolveHelper.IsAnyBound(this, null, out st, out tt,
				"Inactive", "Blocked", "AlphaValue", "Color"))
				return "Properties or methods are bound";
			
			// Everything below changes the graph, so a test run ends after the checks above.
			if (!justTest)
			{
				var mat = new Zalrafen.Kernel.Nodes.Material.MaterialV6(Site, Name);
				// Selects the PgLightingNoLight preset model starting from the white base color
				// preset; the next line replaces that white with this node's Color.
				var baseColor = mat.MaterialDefinition.SetPresetLightingModel<
						Zalrafen.Kernel.Nodes.Material.PgLightingNoLight>(
						Zalrafen.Kernel.Nodes.Material.PgLightingBaseColor.PRESET_WHITE, false);
				
				baseColor.BaseColor = Color;
				
				mat.MaterialDefinition.AlphaValue = AlphaValue;
				// AlphaRelation and AlphaBlock map onto flag bits; for example, Relative with
				// AlphaBlock on gives Relative | Blocking.
				var alphaFlags = Zalrafen.Kernel.Nodes.Material.AlphaFlagsEnum.None;
				if ((AlphaRelation == VRelation.Relative))
					alphaFlags |= Zalrafen.Kernel.Nodes.Material.AlphaFlagsEnum.Relative;
				if (AlphaBlock)
					alphaFlags |= Zalrafen.Kernel.Nodes.Material.AlphaFlagsEnum.Blocking;
				mat.MaterialDefinition.AlphaFlags = alphaFlags;
				
				// The same property names carry over to the material, except Color, which moves to
				// BaseColor on the lighting preset.
				ResolveHelper.ReBind(mat, "Inactive", this, "Inactive", st);
				ResolveHelper.ReBind(mat, "Blocked", this, "Blocked", st);
				ResolveHelper.ReBind(mat, "AlphaValue", this, "AlphaValue", st);
				ResolveHelper.ReBind(baseColor, "BaseColor", "Color", st);
		
				// The material takes over this node's links first, and only then is this node
				// disposed.
				ResolveHelper.ExchangeLinkable(this, mat);
				this.Dispose();
			}
			
			return null;
		}


		
		/// <summary>
		/// All four inputs belong to group A, so a change to any of them runs the group A branch of
		/// ValidateComponent2. AlphaValue starts at 100 percent and AlphaBlock starts on.
		/// </summary>
		public SetColor(VSite site, string name)
			: base(site, name)
		{
			_Color = new VColor(BGroup.A, this, System.Drawing.Color.White);
			_AlphaValue = new VSingle(BGroup.A, this, 100f);
			_AlphaRelation = new VInt32(BGroup.A, this, 0);
			_AlphaBlock = new VBoolean(BGroup.A, this, true);

			_Color.Favored = true;
			_AlphaValue.Favored = true;
		}
		
		/// <summary>
		/// AlphaValue is stored in percent, 0 to 100, and is converted to a 0..1 fraction during
		/// validation.
		/// </summary>
		protected internal VSingle _AlphaValue;
		[VCategory("Alpha")]
		[DefaultValue(100f)]
		[Percentage]
		[MinMax(0f, 100f, 1f)]
		[Visual(VisualFlag.RepaintAll)]
		[Sort(1)]
		public float AlphaValue { get { return _AlphaValue.Value; } set { _AlphaValue.SetValue(value); } }
		
		protected VInt32 _AlphaRelation;
		[VCategory("Alpha")]
		[DefaultValue(VRelation.Relative)]
		[Sort(2)]
		public VRelation AlphaRelation { get { return (VRelation)_AlphaRelation.Value; } set { _AlphaRelation.SetValue((int)value); } }
		
		protected internal VBoolean _AlphaBlock;
		[VCategory("Alpha")]
		[DefaultValue(true)]
		[Sort(3)]
		public bool AlphaBlock { get { return _AlphaBlock.Value; } set { _AlphaBlock.SetValue(value); } }
		
		/// <summary>
		/// Writes the base data, a version tag of 1 and then the four inputs; Deserialize must read
		/// them back in exactly this order.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			
			serializer.WriteVersion(1);
			
			serializer.Write(_Color);
			serializer.Write(_AlphaValue);
			serializer.Write(_AlphaRelation);
			serializer.Write(_AlphaBlock);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Replaces the input objects created by the constructor with the stored ones, in the
			// order Serialize wrote them.
			deserializer.ReadVersion(1);
			
			_Color = (VColor)(deserializer.ReadObject());
			_AlphaValue = (VSingle)(deserializer.ReadObject());
			_AlphaRelation = (VInt32)(deserializer.ReadObject());
			_AlphaBlock = (VBoolean)(deserializer.ReadObject());
		}
		
		
		/// <summary>
		/// Snapshot of the inputs taken in ValidateComponent2, read by ABS and by the icon.
		/// </summary>
		private bool state_alphablock;
		private float state_alpha;
		private VRelation state_alpha_relation;
		private SlimDX.Color4 state_color;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
				// unblocked is a one-pass signal for ABS.Validate. It is cleared on every group A
				// validation and set only when this pass leaves the blocked state.
				unblocked = false;

				state_alphablock = _AlphaBlock.Value;
				// Converts percent to a fraction and clamps it: 150 becomes 1.5 and then 1, while
				// -20 becomes 0.
				state_alpha = _AlphaValue.Value / 100f;
				if (state_alpha < 0) state_alpha = 0;
				else if (state_alpha > 1) state_alpha = 1;
				state_alpha_relation = (VRelation)_AlphaRelation.Value;
				state_color = new SlimDX.Color4(_Color.Value);

				iconValid = false;

				if (absNodes != null)
				{
					absNodes.Invalidate(AbsGroup.Alpha);
				}

				// Enters the blocked state when AlphaBlock is on and alpha is exactly 0, and
				// invalidates the reverse nodes so they see the change.
				if (state_alphablock)
				{
					if (state_alpha == 0)
					{
						blocking = true;
						if (absNodes != null)
						{
							absNodes.InvalidateRevNodes();
						}
					}
				}
				// Leaves the blocked state when alpha rises or AlphaBlock is turned off. The block
				// above only sets blocking when alpha is 0 with AlphaBlock on, so this fires only
				// for a node blocked on an earlier pass.
				if (blocking)
				{
					if (state_alpha > 0 || !state_alphablock)
					{
						blocking = false;
						unblocked = true;

						if (absNodes != null)
						{
							absNodes.InvalidateRevNodes();
						}
					}
				}
			}

			return groups;
		}

		private bool blocking;
		private bool unblocked;

		protected override AbsNodeBase CreateAbsNode()
		{
			return new ABS(this);
		}

		/// <summary>
		/// Render node for SetColor: resolves the effective alpha in Validate and applies it, with
		/// the color, around the rendering of what follows.
		/// </summary>
		private class ABS : AbsNode, IAbsAlpha
		{
			SetColor setColor;

			VRelation relation;
			float alphaValue;

			public ABS(SetColor setColor)
				: base(setColor)
			{
				this.setColor = setColor;
			}

			/// <summary>
			/// Starting at -1 makes the first validation count as a change for any alpha of zero or
			/// more.
			/// </summary>
			float prevAlpha = -1;

			public override void Validate(VRenderer renderer, VDevice device)
			{
				if ((InvalidGroups & AbsGroup.InactiveAlpha) != 0)
				{
					// Relative alpha is scaled by Alpha.AlphaValue; for example, 0.5 with an
					// Alpha.AlphaValue of 0.8 gives 0.4.
					float newAlpha = setColor.state_alpha;
					VRelation newRelation = setColor.state_alpha_relation;
					if (newRelation == VRelation.Relative)
					{
						newAlpha = newAlpha * this.Alpha.AlphaValue;
					}
					// When inactive, this node's own alpha is ignored and Alpha.AlphaValue is
					// passed through as absolute.
					if (setColor.__inactive)
					{
						newAlpha = this.Alpha.AlphaValue;
						newRelation = VRelation.Absolute;
					}

					bool prevWasBlocked = false;

					// Read before alphaValue is overwritten, because AutoBlocked depends on
					// alphaValue.
					if (this.AutoBlocked)
						prevWasBlocked = true;

					relation = newRelation;
					alphaValue = newAlpha;

					if (prevWasBlocked && !this.AutoBlocked)
					{
						setColor.absNodes.InvalidateRevNodes();
					}

					// A changed alpha, or a component that just left blocking, triggers the
					// blocking or alpha invalidation that matches the new state.
					if (prevAlpha != alphaValue || setColor.unblocked)
					{
						prevAlpha = alphaValue;
						if (this.AutoBlocked)
							this.InvalidateBlocking();
						else
							this.InvalidateAlpha();

						if (setColor.unblocked)
							this.InvalidateBlocking();
					}
				}

				base.Validate(renderer, device);
			}

			protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
			{
				// The relation is Absolute because any relative factor was already applied in
				// Validate.
				device.VRS.Material.Setup(alphaValue, VRelation.Absolute, setColor.state_color);
				
				return true;
			}

			protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
			{
				device.VRS.Material.Restore();
			}

			public VRelation Relation
			{
				get
				{
					return relation;
				}
			}

			public float AlphaValue
			{
				get
				{
					return alphaValue;
				}
			}

			public bool AutoBlocked
			{
				get
				{
					// Uses the effective alpha, so a Relative alpha multiplied by an
					// Alpha.AlphaValue of 0 also blocks.
					return setColor.state_alphablock && alphaValue == 0;
				}
			}
		}

		private bool iconFailed;
		private bool iconValid;
		private System.Drawing.Image iconResult;
		/// <summary>
		/// The template is shared by all instances, while iconResult is each instance's own
		/// drawable copy.
		/// </summary>
		private static System.Drawing.Image iconTemplate;

		/// <summary>
		/// Returns null outside design mode or once fetching the template has failed. Otherwise it
		/// redraws the cached icon only when validation has cleared iconValid.
		/// </summary>
		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			if (iconFailed || !VRenderer.DesignMode)
				return null;

			if (iconTemplate == null)
			{
				iconValid = false;
				iconTemplate = classIconProvider.GetClassIcon<SetColor>();
				if (iconTemplate == null)
				{
					iconFailed = true;
					return null;
				}
			}

			if (iconResult == null)
			{
				iconResult = new System.Drawing.Bitmap(iconTemplate);
			}

			if (!iconValid)
			{
				using (var gr = System.Drawing.Graphics.FromImage(iconResult))
				{
					var ci = Zalrafen.Designer.Shared.UIStyle.IconManager.LookupImage("NodeIcons.Color.Alpha");

					// SourceCopy overwrites every pixel, which erases the swatch drawn on an
					// earlier redraw.
					gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
					gr.DrawImage(ci, 0, 0, iconResult.Width, iconResult.Height);

					gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

					var color = System.Drawing.Color.FromArgb(state_color.ToArgb());
					// The fraction becomes an 8-bit alpha; for example, 0.5 gives 127.
					var alpha = (int)(255 * this.state_alpha); if (alpha < 0) alpha = 0; else if (alpha > 255) alpha = 255;
					color = System.Drawing.Color.FromArgb(alpha, color);

					var rect = Zalrafen.Designer.Shared.UIStyle.WithDpi(new System.Drawing.RectangleF(6.25f, 6, 19, 19));

					// SourceOver blends the semi-transparent swatch over the background drawn
					// above.
					gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
					gr.FillEllipse(new System.Drawing.SolidBrush(color), rect);
				}
				
				iconValid = true;
			}

			return iconResult;
		}
	}
}
