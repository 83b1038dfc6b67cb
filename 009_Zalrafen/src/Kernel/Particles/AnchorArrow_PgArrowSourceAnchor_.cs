using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.CModel;
using Zalrafen.Basics;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Particles
{
	partial class AnchorArrow
	{
		/// <summary>
		/// Base type for arrow sources. Each source adds its emitter module to the stream, adjusts
		/// the extruder parameters, and returns its segment count every frame.
		/// </summary>
		[MetaData]
		protected abstract class PgArrowSourceBase : PropertyGroup
		{
			protected PgArrowSourceBase(IGroupProperty groupProperty, PropertyGroupPreset preset)
				: base(groupProperty, preset)
			{
			}

			public abstract void CreateParticleStream(ParticleStream stream);
			public abstract unsafe void SetExtruderPara(ParaWriteExtruder* para);
			/// <summary>
			/// Returns the number of arrow segments; 0 means nothing is computed or rendered this
			/// frame.
			/// </summary>
			public abstract int Update(ref Matrix44A ms2ws);
		}


		[MetaData]
		protected partial class PgArrowSourceAnchor : PgArrowSourceBase
		{
			[OrdinaryProperty(BGroup = BGroup.B, Sort = 11)]
			protected VController<IWorldAnchor> Anchor;
			IWorldAnchor anchor;


			enum MultiModeEnum { FromCenter, Linked, LinkedWithTipAtEnd, Single };
			[OrdinaryProperty(BGroup = BGroup.B, Sort = 12, PropertyType = typeof(MultiModeEnum), Default = MultiModeEnum.Linked)]
			protected VInt32 MultiMode;
			MultiModeEnum multiMode;

			[OrdinaryProperty(BGroup = BGroup.B, Sort = 31, Group = 3, Min = float.MinValue, Max = float.MaxValue, Default = 0.0f, Step = 0.1f, Initial = 0.5f)]
			protected VSingle AbsoluteArcHeight;
			float absoluteArcHeight;

			[OrdinaryProperty(BGroup = BGroup.B, Sort = 32, Group = 3, Min = float.MinValue, Max = float.MaxValue, Default = 0.0f, Step = 0.01f, Initial = 0.1f)]
			protected VSingle RelativeArcHeight;
			float relativeArcHeight;

			[OrdinaryProperty(BGroup = BGroup.B, Sort = 34, Group = 3, Min = float.MinValue, Max = float.MaxValue, Default = 66.6f, Step = 0.1f, Percentage = true)]
			protected VSingle Curvature;
			float curvature;

			[OrdinaryProperty(BGroup = BGroup.B, Sort = 36, Group = 3, Min = 0f, Max = float.MaxValue, Default = 0f, Step = 0.01f)]
			protected VSingle ShortenShaft;
			float shortenShaft;

			ParticleModule Emitter;
			unsafe ParaEmitData* EmitterPara;
			const int EmitterVertices = 2;
			EmitterVertex[] EmitterData;


			List<Matrix44A> anchorMatrixList;

			struct EmitterVertex
			{
				public Vector41 Pos;
				public Vector40 Forward;
				public Vector40 UpVector;
			}

			public PgArrowSourceAnchor(IGroupProperty groupProperty, PropertyGroupPreset preset)
				: base(groupProperty, preset)
			{
				this.Collapsed = false;
			}

			public override string StaticName
			{
				get
				{
					return DN;
				}
			}

			public override string DisplayName
			{
				get
				{
					return null;
				}
			}

			public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
			{
				if ((groups & BGroup.B) != 0)
				{
					anchor = Anchor.Value;
					absoluteArcHeight = AbsoluteArcHeight.Value;
					relativeArcHeight = RelativeArcHeight.Value;
					// Curvature is entered as a percentage and stored as a fraction, so 66.6
					// becomes 0.666.
					curvature = Curvature.Value / 100.0f;
					// The raw integer is clamped to 0 to 3, so that any stored value maps onto one
					// of the four MultiModeEnum members.
					multiMode = (MultiModeEnum)Misc.Clamp(MultiMode.Value, 0, 3);
					shortenShaft = ShortenShaft.Value;
				}
			}

			public unsafe override void CreateParticleStream(ParticleStream stream)
			{
				IntPtr dataptr;
				Emitter = stream.AddModule(ModuleName.PKSYS_MODID_EMITDATA, out dataptr);
				EmitterPara = (ParaEmitData*)dataptr;


				EmitterPara->Ms2Ws = Zalrafen.Kernel.Engine.Matrix44A.Identity;
				EmitterPara->Attributes = ParaEmitDataAttr.DefaultAttributeFlags;
				// The emitter is fixed at two vertices, with MaxCount and CurrentCount both set to
				// EmitterVertices.
				EmitterPara->MaxCount = EmitterVertices;
				EmitterPara->CurrentCount = EmitterVertices;
				EmitterPara->NoNormalization = 1;
			}

			public unsafe override void SetExtruderPara(ParaWriteExtruder* para)
			{
				para->Interpolation = 2;
				// For LinkedWithTipAtEnd the shortening amount is negated; for example, 0.2
				// becomes -0.2.
				para->ShortenSpline = shortenShaft * (multiMode == MultiModeEnum.LinkedWithTipAtEnd ? -1 : 1);
			}
		}

	}
}
