/*
 * Configures a repeater particle module by copying editable properties into a ParaRepeater
 * parameter block. Init adds the Repeater module to the stream and writes Flags and PathOut once.
 * Update rewrites the remaining fields only while changedFlag is set, and converts units on the
 * way. Scales are multiplied by ScaleAll, rotations in degrees become fractions of a turn, and the
 * random values are clamped to fixed ranges.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine.Particles;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Particles
{
	[MetaData]
	public class PgRepeater : PgParticleModule, IDynamicIcon
	{
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 1, Default = 2, Step = 1, Min=1, Max = 65536)]
		protected VInt32 RepeatCount;

		/// <summary>
		/// Flags and PathOut are in group A, and of the code shown only Init reads them.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.A, Sort = 2, Default = ParaRepeaterFlags.RepeatingNonIndependant, PropertyType = typeof(ParaRepeaterFlags))]
		protected VInt32 Flags;

		[OrdinaryProperty(BGroup = BGroup.A, Sort = 3, Default = PathDest.PathDestination, PropertyType = typeof(PathDest))]
		protected VInt32 PathOut;


		/// <summary>
		/// Each axis scale is multiplied by ScaleAll in Update, so ScaleAll acts as a uniform
		/// factor over these three.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 10, Category = "Scale", Group = 1, Default = 1F, Step = 0.1F)]
		protected VSingle ScaleX;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 11, Category = "Scale", Group = 1, Default = 1F, Step = 0.1F)]
		protected VSingle ScaleY;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 12, Category = "Scale", Group = 1, Default = 1F, Step = 0.1F)]
		protected VSingle ScaleZ;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 13, Category = "Scale", Group = 1, Default = 1F, Step = 0.1F)]
		protected VSingle ScaleAll;


		[OrdinaryProperty(BGroup = BGroup.B, Sort = 20, Category = "Rotate", Group = 2, Default = 0F, Step = 1F)]
		protected VSingle RotateX;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 21, Category = "Rotate", Group = 2, Default = 0F, Step = 1F)]
		protected VSingle RotateY;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 22, Category = "Rotate", Group = 2, Default = 0F, Step = 1F)]
		protected VSingle RotateZ;


		[OrdinaryProperty(BGroup = BGroup.B, Sort = 30, Category = "Translate", Group = 3, Default = 0F, Step = 0.01F, Initial = 0.5F)]
		protected VSingle TranslateX;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Category = "Translate", Group = 3, Default = 0F, Step = 0.01F)]
		protected VSingle TranslateY;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Category = "Translate", Group = 3, Default = 0F, Step = 0.01F)]
		protected VSingle TranslateZ;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 40, Category = "Pivot", Group = 4, Default = 0F, Step = 0.01F)]
		protected VSingle PivotX;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 41, Category = "Pivot", Group = 4, Default = 0F, Step = 0.01F)]
		protected VSingle PivotY;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 42, Category = "Pivot", Group = 4, Default = 0F, Step = 0.01F)]
		protected VSingle PivotZ;

		/// <summary>
		/// Copied unchanged into the block's Size field.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 51, Group = 4, Default = 1F, Step = 0.01F)]
		protected VSingle Size;



		
		/// <summary>
		/// The 0..63 range is enforced twice: once here by the property limits and again by the
		/// clamp in Update.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 61, Group = 5, Default = 0, Step = 1, Min = 0, Max = 63)]
		protected VInt32 RandomSeed;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 62, Group = 5, Default = 0F, Step = 0.01F, Min = 0F, Max = 1F)]
		protected VSingle RandomRotate;

		/// <summary>
		/// The editor range of -1..1 is doubled in Update, so the block sees values from -2 to 2.
		/// </summary>
		[OrdinaryProperty(BGroup = BGroup.B, Sort = 63, Group = 5, Default = 0F, Step = 0.01F, Min = -1F, Max = 1F)]
		protected VSingle RandomSize;


		[OrdinaryProperty(BGroup = BGroup.B, Sort = 71, Category = "RandomTranslate", Group = 6, Default = 0F, Step = 0.01F)]
		protected VSingle RandomTranslateX;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 72, Category = "RandomTranslate", Group = 6, Default = 0F, Step = 0.01F)]
		protected VSingle RandomTranslateY;

		[OrdinaryProperty(BGroup = BGroup.B, Sort = 73, Category = "RandomTranslate", Group = 6, Default = 0F, Step = 0.01F)]
		protected VSingle RandomTranslateZ;



		public override ParticleModuleType ModuleType { get { return ParticleModuleType.Special; } }
		public override string StaticName { get { return DN; } }

		public PgRepeater(IGroupProperty groupProperty, PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		/// <summary>
		/// Per-stream state: the module handle from the base type plus a typed pointer into its
		/// parameter block.
		/// </summary>
		unsafe class Instance : ParticleModuleInstance
		{
			public ParaRepeater* Para;
		}

		internal override unsafe ParticleModuleInstance Init(ParticleStream stream, VRenderer renderer, VDevice device)
		{
			var inst = new Instance();
			inst.Pg = this;
			IntPtr p;
			inst.Module = stream.AddModule(ModuleName.Repeater, out p);
			inst.Para = (ParaRepeater*)p;

			// Flags and PathOut are written only here. Changing them later does not reach an
			// existing instance through Update.
			inst.Para->Flags = (ParaRepeaterFlags)Flags.Value;
            inst.Para->PathOut = (PathDest)PathOut.Value;

			return inst;
		}

        internal override unsafe void Update(ParticleModuleInstance geninst, ref Matrix44A ms2ws, bool matrixchanged)
		{
			var inst = geninst as Instance;
			// The whole block is gated by changedFlag. When it is clear, no parameter is touched,
			// and every field keeps its last written value.
			if (inst.Module != null && changedFlag)
			{



				// Math.Max keeps the count at least 1 even if the property holds 0 or a negative
				// number. For example, 0 becomes 1.
				inst.Para->RepeatCount = Math.Max(1, RepeatCount.Value);

				// Example: ScaleX 2 with ScaleAll 0.5 gives an x scale of 1, and ScaleAll 0
				// collapses all three axes to 0.
				var sa = ScaleAll.Value;
				inst.Para->Scale.Set(
					ScaleX.Value * sa,
					ScaleY.Value * sa,
					ScaleZ.Value * sa
					);

				// Degrees are divided by 360, so 90 becomes 0.25 and 360 becomes 1. Values past
				// 360 are passed on as more than one turn.
				inst.Para->Rotate.Set(
					RotateX.Value / 360f,
					RotateY.Value / 360f,
					RotateZ.Value / 360f
					);

				inst.Para->Translate.Set(
					TranslateX.Value,
					TranslateY.Value,
					TranslateZ.Value
					);

				inst.Para->Pivot.Set(
					PivotX.Value,
					PivotY.Value,
					PivotZ.Value
					);

				inst.Para->Size = Size.Value;

				// The value is clamped to 0..63 before the cast to uint, so a negative property
				// value cannot wrap to a large unsigned number.
				inst.Para->RandSeed = (uint)Zalrafen.Kernel.Engine.Misc.Clamp(RandomSeed.Value, 0, 63);

				inst.Para->RandTranslate.Set(
					RandomTranslateX.Value,
					RandomTranslateY.Value,
					RandomTranslateZ.Value
					);

				// The doubling maps 0.3 to 0.6. The clamp keeps the result within -2..2 even if
				// the property holds a value outside -1..1.
				inst.Para->RandSize = Zalrafen.Kernel.Engine.Misc.Clamp(RandomSize.Value * 2, -2, 2);
				// RandRotate is bounded to 0..1, matching the property's own limits.
				inst.Para->RandRotate = Zalrafen.Kernel.Engine.Misc.Clamp(RandomRotate.Value, 0, 1);
			}
		}

		

		#region IDynamicIcon Members

		public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(typeof(PgRepeater));
		}

		#endregion
	}
}
