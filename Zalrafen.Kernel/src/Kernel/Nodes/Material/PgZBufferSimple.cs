/*
 * Defines material property groups for depth-buffer state, the color write mask and flipbook
 * playback. Each group's Validate copies its edited property values into private state fields only
 * when the incoming groups include BGroup.A. It then adds BGroup.pg and passes the groups on to
 * the base Validate. The depth groups' SetupInternal pushes that cached state onto the device and
 * remembers the GfxState values it overwrites, and RestoreInternal writes them back, so the two
 * run as a pair. PgFlipbookControl holds one selectable sub-group whose FlipbookPara is copied
 * into the material context during Setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;

using MetaDataPropertyGroups = Zalrafen.Kernel.MetaData.PropertyGroups;

namespace Zalrafen.Kernel.Nodes.Material
{
	[MetaData]
	public class PgZBufferSimple : PgZBufferBase
	{
		/// <summary>
		/// Stored as an integer property but cached as a float and handed to the z-function as the
		/// depth bias, with a slope of zero.
		/// </summary>
		[OrdinaryProperty(Default = 0, Sort = 11)]
		protected VInt32 Bias;

		/// <summary>
		/// Cached copies of the properties, filled by Validate and read only by SetupInternal, so
		/// the properties are not read during drawing.
		/// </summary>
		YesNo state_enable;
		YesNo state_write;
		float state_bias;

		/// <summary>
		/// Assigned only in Validate when group A is present; the text of Test and Write joined by
		/// ", ".
		/// </summary>
		string displayString;

		/// <summary>
		/// Single save slot for the GfxState values that SetupInternal overwrites. A second
		/// SetupInternal before RestoreInternal replaces the saved values.
		/// </summary>
		bool oldDx11DepthBias;
		float oldDepthBiasClamp;
		
		public override string StaticName
		{
			get { return DN; }
		}
		
		public override string DisplayName
		{
			get { return displayString; }
		}

		public PgZBufferSimple(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		/// <summary>
		/// When groups contains A, the cache and display text are rebuilt and pg is added, so a
		/// call with groups = A leaves groups = A|pg for the base Validate. Without A the cached
		/// state is left as it was.
		/// </summary>
		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if ((groups & BGroup.A) != BGroup.None)
			{
				state_enable = Test.Value ? YesNo.Yes : YesNo.No;
				state_write = Write.Value ? YesNo.Yes : YesNo.No;
				state_bias = Bias.Value;

				string t = state_enable == YesNo.Yes ? MetaDataPropertyGroups.PgZBufferSimple_Value_Test : MetaDataPropertyGroups.PgZBufferSimple_Value_no_Test;
				string w = state_write == YesNo.Yes ? MetaDataPropertyGroups.PgZBufferSimple_Value_Write : MetaDataPropertyGroups.PgZBufferSimple_Value_no_Write;
				displayString = t + ", " + w;

				groups |= BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}
		
		protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			// Compare function is fixed to LessEqual here and the slope argument is zero; only
			// enable, write and bias come from properties.
			device.VRS.ZFunction.Setup(state_enable, state_write, CompareFunc.LessEqual, false, state_bias, 0f);

			// Saved before the overwrite below so RestoreInternal can put the previous device
			// values back.
			oldDepthBiasClamp = device.GfxState.DepthBiasClamp;
			oldDx11DepthBias = device.GfxState.Dx11StyleDepthBias;

			// The simple variant always uses clamp 0 and DX11-style depth bias, whatever was set
			// before.
			device.GfxState.DepthBiasClamp = 0;
			device.GfxState.Dx11StyleDepthBias = true;
		}

		protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			// GfxState values are put back first, then the z-function state is restored.
			device.GfxState.DepthBiasClamp = oldDepthBiasClamp;
			device.GfxState.Dx11StyleDepthBias = oldDx11DepthBias;
			device.VRS.ZFunction.Restore();
		}
	}
	
	[MetaData]
	public class PgZBufferAdvanced : PgZBufferBase
	{
		/// <summary>
		/// Edited as a CompareFunc32 enum but stored as an int; Validate narrows it through a byte.
		/// </summary>
		[OrdinaryProperty(Default = default(CompareFunc32), PropertyType = typeof(CompareFunc32), Sort = 10)]
		internal VInt32 Function;
		[OrdinaryProperty(Default = 0, Sort = 11)]
		internal VInt32 Bias;
		[OrdinaryProperty(Default = 0f, Sort = 12)]
		internal VSingle Clamp;
		[OrdinaryProperty(Default = 0f, Sort = 13)]
		internal VSingle Slope;
		[OrdinaryProperty(Default = true, Sort = 14)]
		internal VBoolean WriteNormals;

		YesNo state_enable;
		YesNo state_write;
		bool state_writeNormals;

		CompareFunc state_func;
		int state_bias;
		float state_clamp;
		float state_slope;

		string displayString;

		bool oldDx11DepthBias;
		bool oldWriteNormals;
		float oldDepthBiasClamp;
		
		public override string StaticName
		{
			get { return DN; }
		}
		
		/// <summary>
		/// Gets the display name.
		/// </summary>
		/// <value>The display name.</value>
		/// <remarks>
		/// No null string. When no edit-time information available, return empty string!!! Critical for performance.
		/// No property access during runtime!!!
		/// </remarks>
		public override string DisplayName
		{
			get { return displayString ?? ""; }
		}

		public PgZBufferAdvanced(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if ((groups & BGroup.A) != BGroup.None)
			{
				state_enable = Test.Value ? YesNo.Yes : YesNo.No;
				state_write = Write.Value ? YesNo.Yes : YesNo.No;
				state_writeNormals = WriteNormals.Value;

				// Only the low eight bits survive the byte cast, e.g. an int of 0x103 becomes
				// CompareFunc value 3.
				state_func = (CompareFunc)(byte)Function.Value;
				state_bias = Bias.Value;
				state_clamp = Clamp.Value;
				state_slope = Slope.Value;

				// Display text is built only in design mode, or false when Component is null. At
				// runtime displayString stays null and DisplayName returns "".
				if (this.Component?.DesignMode ?? false)
				{
					List<string> sl = new List<string>(4);

					// Validate sets state_enable to either Yes or No, so exactly one of the two
					// texts is added; the same holds for state_write below.
					if (state_enable == YesNo.Yes)
					{
						sl.Add(MetaDataPropertyGroups.PgZBufferSimple_Value_Test);
					}
					else if (state_enable == YesNo.No)
					{
						sl.Add(MetaDataPropertyGroups.PgZBufferSimple_Value_no_Test);
					}

					if (state_write == YesNo.Yes)
					{
						sl.Add(MetaDataPropertyGroups.PgZBufferSimple_Value_Write);
					}
					else if (state_write == YesNo.No)
					{
						sl.Add(MetaDataPropertyGroups.PgZBufferSimple_Value_no_Write);
					}

					// Normals are mentioned only when writing them is turned off.
					if (!state_writeNormals)
					{
						sl.Add(MetaDataPropertyGroups.PgZBufferAdvanced_Value_no_WriteNormap);
					}

					// The compare function's enum name ends the list, e.g. test on, write on,
					// normals on, LessEqual gives the test text, the write text and "LessEqual"
					// joined by ", ".
					sl.Add(state_func.ToString());

					displayString = string.Join(", ", sl);
				}

				groups |= BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}

		protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			// Function, bias and slope go through the z-function; the clamp is applied separately
			// through GfxState below.
			device.VRS.ZFunction.Setup(state_enable, state_write, state_func, false, state_bias, state_slope);

			oldDepthBiasClamp = device.GfxState.DepthBiasClamp;
			oldDx11DepthBias = device.GfxState.Dx11StyleDepthBias;
			// Unlike the simple variant, WriteNormals is also saved and overridden, so
			// RestoreInternal must restore three values.
			oldWriteNormals = device.GfxState.WriteNormals;

			device.GfxState.DepthBiasClamp = state_clamp;
			device.GfxState.Dx11StyleDepthBias = true;
			device.GfxState.WriteNormals = state_writeNormals;
		}

		protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			device.GfxState.DepthBiasClamp = oldDepthBiasClamp;
			device.GfxState.Dx11StyleDepthBias = oldDx11DepthBias;
			device.GfxState.WriteNormals = oldWriteNormals;
			device.VRS.ZFunction.Restore();
		}
	}
	
	[MetaData]
	public class PgColorWrite : PgRenderOptionElement
	{
		[OrdinaryProperty(Default = true, Sort = 1)]
		protected VBoolean R;
		[OrdinaryProperty(Default = true, Sort = 2)]
		protected VBoolean G;
		[OrdinaryProperty(Default = true, Sort = 3)]
		protected VBoolean B;
		[OrdinaryProperty(Default = true, Sort = 4)]
		protected VBoolean A;

		/// <summary>
		/// Bit mask rebuilt from the four channel flags on each group-A Validate.
		/// </summary>
		ColorWriteEnable state_colorwrite;

		string displayName;

		public override Type IconClass
		{
			get { return typeof(MaterialV6.AliasColorWrite); }
		}
		
		public override string StaticName
		{
			get { return DN; }
		}
		
		public override string DisplayName
		{
			get { return displayName ?? ""; }
		}

		public PgColorWrite(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if ((groups&BGroup.A) != BGroup.None)
			{
				// Reset before OR'ing so a channel switched off is cleared. For example, R and G
				// off with B and A on gives Blue|Alpha and "BA". All off gives None and an empty
				// name.
				state_colorwrite = ColorWriteEnable.None;
				displayName = "";

				if (R.Value) { state_colorwrite |= ColorWriteEnable.Red; displayName += "R"; }
				if (G.Value) { state_colorwrite |= ColorWriteEnable.Green; displayName += "G"; }
				if (B.Value) { state_colorwrite |= ColorWriteEnable.Blue; displayName += "B"; }
				if (A.Value) { state_colorwrite |= ColorWriteEnable.Alpha; displayName += "A"; }

				groups |= BGroup.pg;
			}
			
			base.Validate(renderer, device, ref groups);
		}

		protected override void SetupInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			// Pushes the mask onto the render-option stack; RestoreInternal pops it with the
			// matching Restore.
			device.VRS.RenderOptions.Setup(state_colorwrite);
		}

		protected override void RestoreInternal(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
			device.VRS.RenderOptions.Restore();
		}
	}

	[MetaData]
	public class PgFlipbookControl : PgMaterialElement, IDynamicIcon
	{
		/// <summary>
		/// Holds exactly one of the four sub-group types listed in the option attribute; its value
		/// supplies the flipbook parameters.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.A, Sort = 200, Group = 4, AutoHide = true)]
		[PropertyGroupOption("Default", typeof(PgFlipbookControlPlayer), typeof(PgFlipbookControlFrameIndexer), typeof(PgFlipbookControlPercentageIndexer), typeof(PgFlipbookControlProperty))]
		internal VGroupProperty<PgFlipbookControlBase> Control;

		// State
		private IFlipbookControl flipbookControl;

		public override string StaticName
		{
			get { return DN; }
		}

		public override string DisplayName
		{
			get { return DN; }
		}

		public PgFlipbookControl(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if ((groups & BGroup.A) != 0) // Group A
			{
				// A missing group property or empty value leaves flipbookControl null, which Setup
				// treats as the default parameters.
				flipbookControl = Control?.Value;
			}

			base.Validate(renderer, device, ref groups);
		}

		public override void Setup(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode, MaterialContext mtrl)
		{
			// Overwrites the material's flipbook parameters every time; FlipbookPara.Default is
			// used when no control is selected.
			FlipbookPara para = flipbookControl?.FlipbookPara ?? FlipbookPara.Default;
			mtrl.flipbook = para;
		}

		/// <summary>
		/// Nothing is undone here: mtrl.flipbook keeps the value Setup wrote.
		/// </summary>
		public override void Restore(VRenderer renderer, VDevice device, VRenderContext context, AbsNodeBase absNode)
		{
		}

		public System.Drawing.Image GetImage(Zalrafen.Kernel.CModel.IClassIconProvider classIconProvider, VRenderer renderer)
		{
			// Always returns the icon registered for PgFlipbookControl, regardless of the selected
			// sub-group.
			return classIconProvider.GetClassIcon(typeof(PgFlipbookControl));
		}
		
		#region Presets

		/// <summary>
		/// Each preset selects one sub-group type in Control and shows it expanded.
		/// </summary>
		internal static PropertyGroupPreset<PgFlipbookControl> PRESET_Player = new PropertyGroupPreset<PgFlipbookControl>(
			"Player",
			(pg) =>
			{
				pg.Control.SelectPreset<PgFlipbookControlPlayer>(null).Collapsed = false;
			});

		internal static PropertyGroupPreset<PgFlipbookControl> PRESET_FrameIndexer = new PropertyGroupPreset<PgFlipbookControl>(
			"Frame Indexer",
			(pg) =>
			{
				pg.Control.SelectPreset<PgFlipbookControlFrameIndexer>(null).Collapsed = false;
			});

		internal static PropertyGroupPreset<PgFlipbookControl> PRESET_PercentageIndexer = new PropertyGroupPreset<PgFlipbookControl>(
			"Percentage Indexer",
			(pg) =>
			{
				pg.Control.SelectPreset<PgFlipbookControlPercentageIndexer>(null).Collapsed = false;
			});


		internal static PropertyGroupPreset<PgFlipbookControl> PRESET_Property = new PropertyGroupPreset<PgFlipbookControl>(
			"Property",
			(pg) =>
			{
				pg.Control.SelectPreset<PgFlipbookControlProperty>(null).Collapsed = false;
			});

		/// <summary>
		/// The four presets in the order Player, Frame Indexer, Percentage Indexer, Property.
		/// </summary>
		internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
		{
			 PRESET_Player,
			 PRESET_FrameIndexer,
			 PRESET_PercentageIndexer,
			 PRESET_Property,
		};

		#endregion
	}

	[MetaData]
	public abstract class PgFlipbookControlBase : PropertyGroup, IFlipbookControl, ISwitchableControllerInterface, IControllerInterface
	{
		/// <summary>
		/// Clamp, Wrap and Mirror share the low two bits, with Mirror = 3 = Clamp|Wrap, and form
		/// group 3. Smooth is the separate bit 4. The sub-groups keep only these three bits by
		/// masking with 0x7.
		/// </summary>
		[Flags]
		public enum FlipbookControlFlags
		{
			[GroupFlags(3, true, DisplayName="Clamp")]
			Clamp = 1,
			[GroupFlags(3, true, DisplayName="Wrap")]
			Wrap = 2,
			[GroupFlags(3, true, DisplayName = "Mirror")]
			Mirror = 3,
			[GroupFlags(4, false, DisplayName = "Smooth")]
			Smooth = 4,
		}

		public PgFlipbookControlBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		#region IFlipbookControl Members

		/// <summary>
		/// The interface getter forwards to the protected virtual property, so subclasses change
		/// the result by overriding FlipbookPara; the base returns Default.
		/// </summary>
		FlipbookPara IFlipbookControl.FlipbookPara
		{
			get { return this.FlipbookPara; }
		}

		protected virtual FlipbookPara FlipbookPara
		{
			get { return FlipbookPara.Default; }
		}

		#endregion

		/// <summary>
		/// Content cannot be extracted when the owning component is already a FlipbookControl; in
		/// every other case it can.
		/// </summary>
		public override MemberExtractionType CanExtract
		{
			get
			{
				if (Component is FlipbookControl) return MemberExtractionType.None;
				return MemberExtractionType.Content;
			}
		}

		/// <summary>
		/// Builds a new description on every read. It names PgFlipbookControlProperty as the
		/// sub-group type, FlipbookControl as the node type, and the "FlipbookRef" member used on
		/// both sides.
		/// </summary>
		public override MemberExtraction Extraction
		{
			get
			{
				return new PgToPgHostNodeExtraction(typeof(PgFlipbookControlProperty),
					"FlipbookRef",
					typeof(FlipbookControl),
					null,
					"Flipbook",
					"FlipbookRef");
			}
		}
	}

	[MetaData]
	public class PgFlipbookControlProperty : PgFlipbookControlBase
	{
		[OrdinaryProperty(BGroup = BGroup.A, Category = "Flipbook")]
		protected VController<IFlipbookControl> FlipbookRef;

		// State
		private IFlipbookControl flipbookControl;

		/// <summary>
		/// The reference variant reports None regardless of its component.
		/// </summary>
		public override MemberExtractionType CanExtract
		{
			get { return MemberExtractionType.None; }
		}


		public override string StaticName
		{
			get { return DN; }
		}

		public override string DisplayName
		{
			// Shows the referenced control's name, falling back to DN when nothing is referenced
			// or that name is null.
			get { return flipbookControl?.DisplayName ?? DN; }
		}
		
		public PgFlipbookControlProperty(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		protected override FlipbookPara FlipbookPara
		{
			get
			{
				// An unset reference yields Still, not the Default returned by the base class.
				if (flipbookControl == null) return FlipbookPara.Still;
				return flipbookControl.FlipbookPara;
			}
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if ((groups & BGroup.A) != 0) // Group A
			{
				// The reference is re-read only on a group-A validation; between those, the cached
				// control is used.
				flipbookControl = FlipbookRef.Value;

				groups |= BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}
	}

	[MetaData]
	public class PgFlipbookControlFrameIndexer : PgFlipbookControlBase
	{
		[OrdinaryProperty(0f, BGroup = BGroup.A, Category = "Flipbook", Sort = 1)]
		protected VSingle Index;

		[OrdinaryProperty(Default = FlipbookControlFlags.Wrap, PropertyType = typeof(FlipbookControlFlags), BGroup = BGroup.A, Category = "Flipbook", Sort = 2)]
		protected VInt32 Flags;

		// State
		private FlipbookPara para;

		public override string StaticName
		{
			get { return DN; }
		}

		public override string DisplayName
		{
			get { return ""; }
		}

		public PgFlipbookControlFrameIndexer(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		protected override FlipbookPara FlipbookPara
		{
			get { return para; }
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if ((groups & BGroup.A) != 0) // Group A
			{
				// Fixed frame: speed 0 and the raw index as offset. Flags = Wrap|Smooth (6) keeps
				// 6 & 7 = 6, and Local and Offset are added on top.
				para.Speed = 0;
				para.Offset = Index.Value;
				para.Flags = (TexFlipbookFlags)((byte)Flags.Value & 0x7) | TexFlipbookFlags.Local | TexFlipbookFlags.Offset;
				groups |= BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}
	}

	[MetaData]
	public class PgFlipbookControlPercentageIndexer : PgFlipbookControlBase
	{
		[OrdinaryProperty(0f, BGroup = BGroup.A, Percentage = true, Category = "Flipbook", Sort = 1, OldNames = "Index")]
		protected VSingle Position;

		[OrdinaryProperty(Default = FlipbookControlFlags.Wrap, PropertyType = typeof(FlipbookControlFlags), BGroup = BGroup.A, Category = "Flipbook", Sort = 2)]
		protected VInt32 Flags;

		// State
		private FlipbookPara para;

		public override string StaticName
		{
			get { return DN; }
		}

		public override string DisplayName
		{
			get { return ""; }
		}

		public PgFlipbookControlPercentageIndexer(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		protected override FlipbookPara FlipbookPara
		{
			get { return para; }
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{
			if ((groups & BGroup.A) != 0) // Group A
			{
				para.Speed = 0;
				// The percentage is scaled to a fraction, e.g. Position 50 gives Offset 0.5. Local
				// is added but not the Offset flag used by the frame indexer.
				para.Offset = Position.Value / 100f;
				para.Flags = (TexFlipbookFlags)((byte)Flags.Value & 0x7) | TexFlipbookFlags.Local;

				groups |= BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}
	}

	[MetaData]
	public class PgFlipbookControlPlayer : PgFlipbookControlBase
	{
		[OrdinaryProperty(100f, BGroup = BGroup.A, Percentage = true, Category = "Flipbook", Sort = 1)]
		protected VSingle Speed;

		[OrdinaryProperty(0f, BGroup = BGroup.A, Percentage = true, Category = "Flipbook", Sort = 2)]
		protected VSingle Offset;

		[OrdinaryProperty(Default = FlipbookControlFlags.Wrap, PropertyType = typeof(FlipbookControlFlags), BGroup = BGroup.A, Category = "Flipbook", Sort = 3)]
		protected VInt32 Flags;

		private FlipbookPara para;

		public override string StaticName
		{
			get { return DN; }
		}

		public override string DisplayName
		{
			get { return ""; }
		}

		public PgFlipbookControlPlayer(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		protected override FlipbookPara FlipbookPara
		{
			get { return para; }
		}

		public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
		{

			if ((groups & BGroup.A) != 0) // Group A
			{
				// Percent values become fractions, e.g. default Speed 100 gives 1.0 and Offset 25
				// gives 0.25. Only the three masked flag bits are used, with no Local or Offset
				// flag.
				para.Speed = Speed.Value / 100f;
				para.Offset = Offset.Value / 100f;
				para.Flags = (TexFlipbookFlags)((byte)Flags.Value & 0x7);
				
				groups |= BGroup.pg;
			}

			base.Validate(renderer, device, ref groups);
		}
	}

}
