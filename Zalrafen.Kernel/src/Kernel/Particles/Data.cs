/*
 * Three emit-data property groups copy per-particle values from the `data` array inherited from
 * PgEmitDataArray into an interleaved float buffer. In that buffer each particle takes
 * layout.Stride floats, and each attribute sits at its own offset given by EmitDataLayout.
 * PgEmitDataMulti reads a packed float array whose record shape comes from the Attributes flags,
 * so Validate must run with group A set before UpdateParticleData can copy anything. The two color
 * classes read System.Drawing.Color values and scale each byte channel to 0..1. Particles beyond
 * the supplied data receive fixed default values.
 */
using System;
using System.Linq;
using System.Drawing;
using System.ComponentModel;
using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Particles
{
    [MetaData]
    public class PgEmitDataMulti : PgEmitDataArray<float>
    {
        /// <summary>
        /// Stored as an int and cast to ParaEmitDataAttr in Validate; the default is the enum's
        /// zero value, meaning no attribute flags.
        /// </summary>
        [OrdinaryProperty(BGroup = BGroup.A, Sort = 10, Default = default(ParaEmitDataAttr), PropertyType = typeof(ParaEmitDataAttr))]
        protected VInt32 Attributes;

        public override string DisplayName
        {
            get { return DN; }
        }

        public override string StaticName
        {
            get { return DN; }
        }

        /// <summary>
        /// Cached copies refreshed only when Validate sees group A. Until then attributes has no
        /// flags and dataStride is 0, so UpdateParticleData neither copies nor writes defaults for
        /// this group.
        /// </summary>
        ParaEmitDataAttr attributes;
        int dataStride;

        /// <summary>
        /// Reports the cached flags, so it follows the last Validate rather than the live property
        /// value.
        /// </summary>
        internal override ParaEmitDataAttr RequiredAttributes { get { return this.attributes; } }

        public PgEmitDataMulti(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        public override void Validate(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, ref BGroup groups)
        {
            base.Validate(renderer, device, ref groups);

            // Group A changing also flags layout and data as changed. It adds BGroup.pg to the
            // caller's groups through the ref parameter.
            if (groups.HasFlag(BGroup.A))
            {
                layoutChange = true;
                dataChange = true;
                groups |= BGroup.pg;

                attributes = (ParaEmitDataAttr)Attributes.Value;

                // The stride is the sum of each flagged attribute's
                // width. For example, Position + Color + Size gives 3 + 4 + 1 = 8 floats per
                // particle.
                dataStride = 0;
                // The order of these checks matches the order in which UpdateParticleData consumes
                // source floats; the widths here must stay equal to the floats read there per
                // attribute.
                if (attributes.HasFlag(ParaEmitDataAttr.Position)) { dataStride += 3; }
                if (attributes.HasFlag(ParaEmitDataAttr.Speed)) { dataStride += 3; }
                if (attributes.HasFlag(ParaEmitDataAttr.Forward)) { dataStride += 3; }
                if (attributes.HasFlag(ParaEmitDataAttr.Tangent)) { dataStride += 3; }
                if (attributes.HasFlag(ParaEmitDataAttr.Color)) { dataStride += 4; }
                if (attributes.HasFlag(ParaEmitDataAttr.Size)) { dataStride++; }
                if (attributes.HasFlag(ParaEmitDataAttr.Width)) { dataStride++; }
                if (attributes.HasFlag(ParaEmitDataAttr.Length)) { dataStride++; }
                if (attributes.HasFlag(ParaEmitDataAttr.Rotation)) { dataStride++; }
                if (attributes.HasFlag(ParaEmitDataAttr.Lifetime)) { dataStride++; }
            }
        }

        /// <summary>
        /// Writes each particle i at dest[i * layout.Stride + offset] for every flagged attribute,
        /// so dest must span count particles of layout.Stride floats.
        /// </summary>
        internal override void UpdateParticleData(int count, ref EmitDataLayout layout, float[] dest)
        {
            // srcPos runs continuously across particles because source records are packed back to
            // back with no padding. Within a record the fixed order is Position, Speed, Forward,
            // Tangent, Color, Size, Width, Length, Rotation, Lifetime.
            int srcPos = 0;

            int dataCount = 0;

            // The dataStride check avoids dividing by zero when no attribute is flagged.
            if(data != null && dataStride > 0)
            {
                // Integer division drops a partial trailing record. For example, 20 floats at
                // stride 8 give 2 records: with count 5, particles 0 and 1 are copied, 2 to 4 get
                // defaults, and the last 4 floats are ignored.
                dataCount = System.Math.Min(count, data.Length / dataStride);
                for (int i = 0; i < dataCount; i++)
                {
                    int destPos = i * layout.Stride;

                    if (attributes.HasFlag(ParaEmitDataAttr.Position))
                    {
                        // Destination offsets come from the layout, independent of source order,
                        // so a record's packed order need not match the buffer's arrangement.
                        dest[destPos + layout.PosOffset] = data[srcPos++];
                        dest[destPos + layout.PosOffset + 1] = data[srcPos++];
                        dest[destPos + layout.PosOffset + 2] = data[srcPos++];
                    }

                    if (attributes.HasFlag(ParaEmitDataAttr.Speed))
                    {
                        dest[destPos + layout.SpeedOffset] = data[srcPos++];
                        dest[destPos + layout.SpeedOffset + 1] = data[srcPos++];
                        dest[destPos + layout.SpeedOffset + 2] = data[srcPos++];
                    }

                    if (attributes.HasFlag(ParaEmitDataAttr.Forward))
                    {
                        dest[destPos + layout.ForwardOffset] = data[srcPos++];
                        dest[destPos + layout.ForwardOffset + 1] = data[srcPos++];
                        dest[destPos + layout.ForwardOffset + 2] = data[srcPos++];
                    }

                    if (attributes.HasFlag(ParaEmitDataAttr.Tangent))
                    {
                        dest[destPos + layout.TangentOffset] = data[srcPos++];
                        dest[destPos + layout.TangentOffset + 1] = data[srcPos++];
                        dest[destPos + layout.TangentOffset + 2] = data[srcPos++];
                    }

                    if (attributes.HasFlag(ParaEmitDataAttr.Color))
                    {
                        dest[destPos + layout.ColorAlphaOffset] = data[srcPos++];
                        dest[destPos + layout.ColorAlphaOffset + 1] = data[srcPos++];
                        dest[destPos + layout.ColorAlphaOffset + 2] = data[srcPos++];
                        dest[destPos + layout.ColorAlphaOffset + 3] = data[srcPos++];
                    }

                    if (attributes.HasFlag(ParaEmitDataAttr.Size)) { dest[destPos + layout.SizeOffset] = data[srcPos++]; }
                    if (attributes.HasFlag(ParaEmitDataAttr.Width)) { dest[destPos + layout.WidthOffset] = data[srcPos++]; }
                    if (attributes.HasFlag(ParaEmitDataAttr.Length)) { dest[destPos + layout.LengthOffset] = data[srcPos++]; }
                    if (attributes.HasFlag(ParaEmitDataAttr.Rotation)) { dest[destPos + layout.SpriteRotationOffset] = data[srcPos++]; }
                    if (attributes.HasFlag(ParaEmitDataAttr.Lifetime)) { dest[destPos + layout.LifetimeOffset] = data[srcPos++]; }
                }
            }

            // Starts where copied data ended, so it runs zero times when data covered every
            // particle. It also fills all particles when data is null or no full record exists.
            for (int i = dataCount; i < count; i++)
            {
                int destPos = i * layout.Stride;

                // Defaults are position at the origin, Speed and Forward (0,0,1), Tangent (0,1,0),
                // opaque white color, and 1 for every scalar, including Rotation and Lifetime.
                if (attributes.HasFlag(ParaEmitDataAttr.Position))
                {
                    dest[destPos + layout.PosOffset] = 0;
                    dest[destPos + layout.PosOffset + 1] = 0;
                    dest[destPos + layout.PosOffset + 2] = 0;
                }

                if (attributes.HasFlag(ParaEmitDataAttr.Speed))
                {
                    dest[destPos + layout.SpeedOffset] = 0;
                    dest[destPos + layout.SpeedOffset + 1] = 0;
                    dest[destPos + layout.SpeedOffset + 2] = 1;
                }

                if (attributes.HasFlag(ParaEmitDataAttr.Forward))
                {
                    dest[destPos + layout.ForwardOffset] = 0;
                    dest[destPos + layout.ForwardOffset + 1] = 0;
                    dest[destPos + layout.ForwardOffset + 2] = 1;
                }

                if (attributes.HasFlag(ParaEmitDataAttr.Tangent))
                {
                    dest[destPos + layout.TangentOffset] = 0;
                    dest[destPos + layout.TangentOffset + 1] = 1;
                    dest[destPos + layout.TangentOffset + 2] = 0;
                }

                if (attributes.HasFlag(ParaEmitDataAttr.Color))
                {
                    dest[destPos + layout.ColorAlphaOffset] = 1;
                    dest[destPos + layout.ColorAlphaOffset + 1] = 1;
                    dest[destPos + layout.ColorAlphaOffset + 2] = 1;
                    dest[destPos + layout.ColorAlphaOffset + 3] = 1;
                }

                if (attributes.HasFlag(ParaEmitDataAttr.Size)) { dest[destPos + layout.SizeOffset] = 1; }
                if (attributes.HasFlag(ParaEmitDataAttr.Width)) { dest[destPos + layout.WidthOffset] = 1; }
                if (attributes.HasFlag(ParaEmitDataAttr.Length)) { dest[destPos + layout.LengthOffset] = 1; }
                if (attributes.HasFlag(ParaEmitDataAttr.Rotation)) { dest[destPos + layout.SpriteRotationOffset] = 1; }
                if (attributes.HasFlag(ParaEmitDataAttr.Lifetime)) { dest[destPos + layout.LifetimeOffset] = 1; }
            }

        }
    }

    /// <summary>
    /// Supplies only the RGB part of particle color from an array of Color values, one entry per
    /// particle.
    /// </summary>
    [MetaData]
    public class PgEmitDataColor : PgEmitDataArray<Color>
    {
        public override string DisplayName
        {
            get { return DN; }
        }

        public override string StaticName
        {
            get { return DN; }
        }

        public PgEmitDataColor(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        internal override ParaEmitDataAttr RequiredAttributes { get { return ParaEmitDataAttr.Color; } }

        /// <summary>
        /// Only the three RGB floats at ColorAlphaOffset are written, for copied and default
        /// particles alike. The fourth float in that slot keeps whatever dest already held.
        /// </summary>
        internal override void UpdateParticleData(int count, ref EmitDataLayout layout, float[] dest)
        {
            int dataCount = 0;

            if(data != null)
            {
                // Extra entries beyond count are ignored; shortfall is padded below.
                dataCount = System.Math.Min(count, data.Length);

                for (int i = 0; i < dataCount; i++)
                {
                    int destPos = i * layout.Stride + layout.ColorAlphaOffset;

                    // Byte channels map to 0..1 by multiplying by 1/255; for example R = 128
                    // becomes about 0.502.
                    dest[destPos] = data[i].R * (1.0f / 255.0f);
                    dest[destPos + 1] = data[i].G * (1.0f / 255.0f);
                    dest[destPos + 2] = data[i].B * (1.0f / 255.0f);
                }
            }

            // Particles without a color entry, or all of them when data is null, get white RGB
            // (1,1,1).
            for (int i = dataCount; i < count; i++)
            {
                int destPos = i * layout.Stride + layout.ColorAlphaOffset;

                dest[destPos] = 1;
                dest[destPos + 1] = 1;
                dest[destPos + 2] = 1;
            }

        }
    }

    /// <summary>
    /// Same as PgEmitDataColor but also copies each color's alpha channel into the fourth float of
    /// the color slot.
    /// </summary>
    [MetaData]
    public class PgEmitDataColorAlpha : PgEmitDataArray<Color>
    {
        public override string DisplayName
        {
            get { return DN; }
        }

        public override string StaticName
        {
            get { return DN; }
        }

        public PgEmitDataColorAlpha(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        internal override ParaEmitDataAttr RequiredAttributes { get { return ParaEmitDataAttr.Color; } }

        /// <summary>
        /// Fills all four floats at ColorAlphaOffset per particle, with channels scaled by 1/255 as
        /// in PgEmitDataColor.
        /// </summary>
        internal override void UpdateParticleData(int count, ref EmitDataLayout layout, float[] dest)
        {
            int dataCount = 0;

            if(data != null)
            {
                dataCount = System.Math.Min(count, data.Length);

                for (int i = 0; i < dataCount; i++)
                {
                    int destPos = i * layout.Stride + layout.ColorAlphaOffset;

                    dest[destPos] = data[i].R * (1.0f / 255.0f);
                    dest[destPos + 1] = data[i].G * (1.0f / 255.0f);
                    dest[destPos + 2] = data[i].B * (1.0f / 255.0f);
                    dest[destPos + 3] = data[i].A * (1.0f / 255.0f);
                }
            }

            // Uncovered particles become opaque white (1,1,1,1), matching the color default
            // PgEmitDataMulti writes.
            for (int i = dataCount; i < count; i++)
            {
                int destPos = i * layout.Stride + layout.ColorAlphaOffset;

                dest[destPos] = 1;
                dest[destPos + 1] = 1;
                dest[destPos + 2] = 1;
                dest[destPos + 3] = 1;
            }

        }
    }

}
