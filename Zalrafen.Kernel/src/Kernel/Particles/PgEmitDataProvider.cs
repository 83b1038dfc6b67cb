/*
 * Supplies per-particle values that emitters write into an interleaved float buffer.
 * PgEmitDataProvider is the abstract base: each subclass names the attribute it fills and
 * implements UpdateParticleData. PgEmitDataGeneric implements that for float arrays. It finds its
 * slot from the attribute's offset in EmitDataLayout and fills particles past the end of the array
 * according to the beyond-array mode.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;

using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using Pen = System.Drawing.Pen;

namespace Zalrafen.Kernel.Particles
{
	/// <summary>
	/// Provides particle data for use in other modules.
	/// </summary>
	[MetaData]
	public abstract class PgEmitDataProvider : DeferrablePropertyGroup, IDynamicIcon
	{
		/// <summary>
		/// Both flags start true, and Deserialize sets them true again after loading.
		/// </summary>
		public bool dataChange = true;
		public bool layoutChange = true;
		/// <summary>
		/// Stays -1 unless PgEmitDataGeneric last ran in Cut mode with data, in which case it holds
		/// the number of particles filled from the array.
		/// </summary>
		public int CurrentCount = -1;
		
		internal abstract ParaEmitDataAttr RequiredAttributes { get; }
		internal abstract void UpdateParticleData(int count, ref EmitDataLayout layout, float[] dest);

		public PgEmitDataProvider(IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 0 follows the base data, and Deserialize reads it back in the same order.
			serializer.WriteVersion(0);
		}

		protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
			// Loading resets the change flags and the count, so none of the previous values is
			// treated as current.
			this.dataChange = true;
			this.layoutChange = true;
			CurrentCount = -1;
		}

		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			return classIconProvider.GetClassIcon(GetType());
		}

		public override bool Grouped
		{
			get { return true; }
		}

		/// <summary>
		/// Chooses how particles past the end of the array are filled;
		/// PgEmitDataGeneric.UpdateParticleData handles each value.
		/// </summary>
		protected enum BeyondArrayEnum
		{
			Default,
			Wrap,
			Clamp,
			Cut
		}
	}

	[MetaData]
	public abstract class PgEmitDataGeneric : PgEmitDataArray<float>
	{
		protected abstract int ElementOffset { get; }
		protected abstract int ElementCount { get; }
		protected abstract float[] Defaults { get; }

		public PgEmitDataGeneric(IGroupProperty groupProperty, Zalrafen.Kernel.CModel.PropertyGroupPreset preset)
			: base(groupProperty, preset)
		{
		}

		internal override void UpdateParticleData(int count, ref EmitDataLayout layout, float[] dest)
		{
			int offset = 0;
			// Picks the layout offset of the one attribute this provider declares; an attribute
			// not listed here leaves offset at 0.
			switch (RequiredAttributes)
			{
				case ParaEmitDataAttr.Speed:		    offset = layout.SpeedOffset; break;
				case ParaEmitDataAttr.Forward:	        offset = layout.ForwardOffset; break;
				case ParaEmitDataAttr.ColorAlpha:	    offset = layout.ColorAlphaOffset; break;
				case ParaEmitDataAttr.Tangent:		    offset = layout.TangentOffset; break;
				case ParaEmitDataAttr.Size:			    offset = layout.SizeOffset; break;
				case ParaEmitDataAttr.Aux0:			    offset = layout.Aux0Offset; break;
				case ParaEmitDataAttr.Aux1:			    offset = layout.Aux1Offset; break;
				case ParaEmitDataAttr.Aux2:			    offset = layout.Aux2Offset; break;
				case ParaEmitDataAttr.Aux3:			    offset = layout.Aux3Offset; break;
				case (ParaEmitDataAttr)ParaEmitAttr.Animation: offset = layout.AnimationOffset; break;
				case (ParaEmitDataAttr)ParaEmitAttr.Rotation:  offset = layout.SpriteRotationOffset; break;
				case ParaEmitDataAttr.Position:  	    offset = layout.PosOffset; break;
			}
			// ElementOffset selects a sub-slot within the attribute, so element j of particle i
			// lands at dest[i * Stride + offset + j].
			offset += ElementOffset;
			int ElementCount = this.ElementCount;
			var defaults = Defaults;
			int s = 0, l = 0;
			// l counts the whole particles the array covers: with count 5, ElementCount 2 and 6
			// floats, l = min(5, 3) = 3. A null array gives l = 0, so every particle gets the
			// defaults.
			if (data != null)
				l = System.Math.Min(count, data.Length / ElementCount);
			for (int i = 0; i < l; i++)
			{
				int o = (i * layout.Stride) + offset;
				for (int j = 0; j < ElementCount; j++)
					dest[o + j] = data[s++];
			}
			// Clamp repeats the last particle's elements: in the example, particles 3 and 4 both
			// get data[4..5].
			if (beyondArray == BeyondArrayEnum.Clamp && l > 0)
			{
				for (int i = l; i < count; i++)
				{
					int o = (i * layout.Stride) + offset;
					s = (l-1) * ElementCount;
					for (int j = 0; j < ElementCount; j++)
						dest[o + j] = data[s++];
				}
			}
			else if (beyondArray == BeyondArrayEnum.Wrap && l > 0)
			{
				for (int i = l; i < count; i++)
				{
					int o = (i * layout.Stride) + offset;
					// Right after the copy loop s equals l * ElementCount, so wrapping restarts at
					// element 0: particles 3 and 4 get data[0..1] and data[2..3].
					if (s == l * ElementCount) s = 0;
					for (int j = 0; j < ElementCount; j++)
						dest[o + j] = data[s++];
				}
			}
			else
			{
				// Default, Cut, and any mode without data write Defaults, which must hold at least
				// ElementCount floats.
				for (int i = l; i < count; i++)
				{
					int o = (i * layout.Stride) + offset;
					for (int j = 0; j < ElementCount; j++)
						dest[o + j] = defaults[j];
				}
			}
			// Only Cut with data reports l (3 in the example); every other case reports -1.
			CurrentCount = (beyondArray == BeyondArrayEnum.Cut && l > 0) ? l : -1;
		}
	}
}
