/*
 * Abstract base for mask effects: subclasses implement CreateEffectGroupIPP, which a masked group
 * calls with the pipeline head it saved before running its effects. MaskVignette is a shared
 * helper: it turns vignette or border settings into transform, shape and fuzz vectors, then hands
 * them to the current pipeline state.
 */
#region Using directives

using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Vector3 = Zalrafen.Kernel.Engine.Vector3;
using Vector4 = Zalrafen.Kernel.Engine.Vector4;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;
using System;
using Zalrafen.Kernel.CModel;

#endregion
namespace Zalrafen.Kernel.Layers
{
	/// <summary>
	/// Base class for masks
	/// </summary>
	[MetaData]
	public abstract class PgIppBaseMask : PgIppEffect
	{
		public abstract void CreateEffectGroupIPP(IppBuilder bld, LayoutEngine layout, IppState groupHead, Matrix33ST? groupHeadMat);

		public PgIppBaseMask(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
		{
		}

		protected override void CreateMembers()
		{
			base.CreateMembers();
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			// The version is written after the base data, and Deserialize reads it back in the
			// same order.
			serializer.WriteVersion(1);
		}


		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
		}

		public void MaskVignette(int stage, IppState before, IppBuilder bld, LayoutEngine layout, bool BuildDirectionBorder, float Radius, float Fuzz, float Gamma, float CenterX, float CenterY, float StraightX, float StraightY, bool AspectStretch, float Aspect, Matrix33ST? groupHeadMat)
		{
			Vector4 base_transform = new Vector4();
			Vector4 mask = new Vector4();
			Vector4 fuzz = new Vector4();

			// aspectx is sqrt(2)^Aspect, so Aspect 0 gives 1 and Aspect 2 gives 2. The x scale is
			// aspectx and the y scale is 1/aspectx.
			float aspectx = Misc.Pow(1.4142135f, Aspect);

			if (!AspectStretch)
				aspectx *= Misc.Sqrt(layout.displayAspectWithoutPixel);

			base_transform.x = 1.0f * aspectx;

			if (!AspectStretch)
				base_transform.x *= layout.pixelAspect;

			base_transform.y = 1.0f / aspectx;

			// The x offset equals (u - CenterX - 0.5) * scale, so with CenterX 0 the coordinate
			// 0.5 maps to 0.
			base_transform.z = -(CenterX + 0.5f) * base_transform.x;
			base_transform.w = -(CenterY + 0.5f) * base_transform.y;
			float clusterScale = System.Math.Max(layout.clusterSizeX, layout.clusterSizeY) * 0.5f;
			base_transform.z += layout.margin.t.x * base_transform.x;
			base_transform.w += layout.margin.t.y * base_transform.y;
			base_transform.x *= layout.margin.s.x;
			base_transform.y *= layout.margin.s.y;

			if (BuildDirectionBorder)
			{
				float PA = !AspectStretch ? layout.pixelAspect : 1.0f;

				// XFuzz is the reciprocal of the fuzz width, capped at half the larger cluster
				// size. If Fuzz or StraightMax is 0, the float division gives infinity, and the
				// cap applies.
				float StraightMax = (float)System.Math.Max(0, System.Math.Min(aspectx, 1.0f / aspectx) - StraightX - StraightY);
				float XFuzz = (float)System.Math.Min(1.0f / System.Math.Min(Fuzz, StraightMax), clusterScale);
				float RadiusAdjust = Radius * 0.5f;
				float a1 = 0.5f * PA * aspectx - RadiusAdjust - StraightX * 0.5f;
				float b1 = 0.5f / aspectx - RadiusAdjust - StraightY * 0.5f;

				// If a half-extent goes negative, the radius is shrunk to fit that axis. Then it
				// is kept at least 0.5/XFuzz. Example: aspectx 1, PA 1, Radius 0.2, no straights
				// and Fuzz 0.1 give XFuzz 10 and mask (0.4, 0.4, 0.1, Gamma).
				if (a1 < 0 && a1 < b1)
				{
					RadiusAdjust = 0.5f * PA * aspectx - StraightX * 0.5f;
				}

				if (b1 < 0 && b1 < a1)
				{
					RadiusAdjust = 0.5f / aspectx - StraightY * 0.5f;
				}

				RadiusAdjust = (float)System.Math.Max(0.5f / XFuzz, RadiusAdjust);

				a1 = (float)System.Math.Max(0, 0.5f * PA * aspectx - RadiusAdjust - StraightX * 0.5f);
				b1 = (float)System.Math.Max(0, 0.5f / aspectx - RadiusAdjust - StraightY * 0.5f);
				mask.Set(a1, b1, RadiusAdjust, Gamma);
				fuzz.Set(XFuzz, XFuzz, Gamma, 0);
			}
			else
			{
				// Without a border, the mask vector holds the half-straight lengths and half the
				// radius, and only fuzz.x is used.
				float XFuzz = (float )System.Math.Min(1.0f / Fuzz, clusterScale);
				float StraightMaxX = (float) System.Math.Max(0, StraightX * 0.5f);
				float StraightMaxY = (float) System.Math.Max(0, StraightY * 0.5f);
				mask.Set(StraightMaxX, StraightMaxY, Radius * 0.5f, Gamma);
				fuzz.Set(XFuzz, 0, 0, 0);
			}



			bld.Current.MaskVignette(stage, before, base_transform, mask, fuzz, groupHeadMat);
		}
	}

}
