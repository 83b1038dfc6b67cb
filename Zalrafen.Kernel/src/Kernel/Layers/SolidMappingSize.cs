/*
 * Provides size-based solid mappings that shape the layout's fit rectangle and then apply the
 * underscan percentage through the shared size layout. PgSolidMappingSize owns Underscan, records
 * in Validate whether it is dynamic, and passes that state to the layout. Stretch uses the plain
 * size layout, Crop enlarges one axis of the fit rect so the target covers it, and Fit shrinks one
 * axis so the target fits inside. Extended chooses among these three at run time from SizeMode.
 * Crop and Fit change only one axis of layout.fitRect, chosen by comparing the axis scales, and
 * then call DoSizeLayout on the adjusted layout. Every class serializes its base first, then a
 * version marker, then its own fields.
 */
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using System.ComponentModel;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public abstract partial class PgSolidMappingSize : PgSolidMappingBase
    {
        public override string DisplayName
        {
            // Shows the underscan with one decimal; for example, 100 becomes "100.0%".
            get { return string.Format("{0:0.0}%", Underscan); }
        }

        /// <summary>
        /// Percent, 0..100 per its MinMax attribute. Every layout path in these classes ends in
        /// DoSizeLayout with this value.
        /// </summary>
        protected VSingle _Underscan;
        [Sort(10, 1)]
        [DefaultValue(100f)]
        [MinMax(0f, 100f, 0.1f)]
        [Percentage]
        public float Underscan
        {
            get
            {
                return _Underscan.Value;
            }

            set
            {
                _Underscan.SetValue(value);
            }
        }

        public PgSolidMappingSize(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Underscan = new VSingle(BGroup.A, Component, 100);
        }

        override protected void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_Underscan);
        }

        override protected void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _Underscan = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// Set in Validate and read by MappingUpdateDynamic and by the Crop, Fit and Extended
        /// DoLayout overrides. It keeps its last value until group A is validated again.
        /// </summary>
        protected LayoutEngine.DynamicLayout isDynamic;
        /// <summary>
        /// Acts only when group A is flagged: it resets the cached state to Off, raises it to Size
        /// if Underscan is dynamic, and only then calls the base. For other groups, the base
        /// Validate is not called at all.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                isDynamic = LayoutEngine.DynamicLayout.Off;
                if (_Underscan.IsDynamic) isDynamic = LayoutEngine.DynamicLayout.Size;

                base.Validate(renderer, device, ref groups);
            }
        }

        public override void MappingUpdateDynamic(LayoutEngine layout)
        {
            // Passes the state cached by Validate, so it reflects the current Underscan only after
            // Validate has run for group A.
            layout.UpgradeDynamic(isDynamic);
        }

        public override void DoLayout(LayoutEngine layout, int tx, int ty)
        {
            // A disabled mapping leaves the layout untouched. This base version does not pass the
            // dynamic state to the layout; the Crop, Fit and Extended overrides do.
            if (IsEnabled)
            {
                DoSizeLayout(layout, tx, ty, Underscan);
            }
        }

    }

    [MetaData]
    public class PgSolidMappingStretch : PgSolidMappingSize
    {
        public override string StaticName { get { return DN; } }

        public PgSolidMappingStretch(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }


        override protected void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Only a version marker follows the base data, and Deserialize reads the same marker
            // back.
            serializer.WriteVersion(1);

        }

        override protected void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

        }

    }

    [MetaData]
    public abstract class PgSolidMappingSizeAlign : PgSolidMappingSize
    {
        /// <summary>
        /// Stored as an int in a VInt32 and cast to and from SolidMappingAlignment by the property.
        /// </summary>
        protected VInt32 _Align;
        [Sort(11, 1)]
        [DefaultValue(SolidMappingAlignment.Center)]
        public SolidMappingAlignment Align
        {
            get
            {
                return (SolidMappingAlignment)_Align.Value;
            }

            set
            {
                _Align.SetValue((int)value);
            }
        }


        public PgSolidMappingSizeAlign(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();

            _Align = new VInt32(BGroup.A, Component, 0);
        }

        override protected void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

            serializer.Write(_Align);
        }

        override protected void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            _Align = (VInt32)deserializer.ReadObject();
        }

    }

    [MetaData]
    public class PgSolidMappingCrop : PgSolidMappingSizeAlign
    {
        public override string StaticName { get { return DN; } }

        public PgSolidMappingCrop(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        override protected void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

        }

        override protected void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

        }

        public override void DoLayout(LayoutEngine layout, int tx, int ty)
        {
            if (IsEnabled)
            {
                DoCropLayout(layout, tx, ty, Underscan, Align);
                layout.UpgradeDynamic(isDynamic);
            }
        }

        /// <summary>
        /// Compares how far the fit rect scales the target on each axis, with the width scaled by
        /// the pixel aspect. It enlarges the tighter axis so the target covers the rect on both
        /// axes, and alignment decides which edge of that axis stays fixed. Example: a 1920x1080
        /// rect, a 1000x1000 target and pixel aspect 1 give scaleX 1.92 and scaleY 1.08, so the
        /// else branch sets the height to 1920, running from -420 to 1500 when aligned Center.
        /// </summary>
        internal static void DoCropLayout(LayoutEngine layout, int tx, int ty, float underScan, SolidMappingAlignment alignment)
        {
            float scaleX = (layout.fitRect.SizeX / tx) * layout.pixelAspect;
            float scaleY = layout.fitRect.SizeY / ty;

            float sx;
            // Width is the tighter fit, so the new width sx = scaleY * tx / pixelAspect is larger
            // than the current width.
            if (scaleX < scaleY)
            {
                sx = scaleY * tx / layout.pixelAspect;
                // An alignment value other than these three leaves this axis unchanged.
                switch (alignment)
                {
                    case SolidMappingAlignment.LeftTop: layout.fitRect.x1 = layout.fitRect.x0 + sx; break;
                    // x0 must be assigned before x1, because x1 is computed from the new x0 while
                    // CenterX is read before x0 changes.
                    case SolidMappingAlignment.Center: layout.fitRect.x0 = layout.fitRect.CenterX - sx * 0.5f; layout.fitRect.x1 = layout.fitRect.x0 + sx; break;
                    case SolidMappingAlignment.RightBottom: layout.fitRect.x0 = layout.fitRect.x1 - sx; break;
                }
            }
            else
            {
                // Height is the tighter fit or the two are equal; here sx holds the new height,
                // scaleX * ty.
                sx = scaleX * ty;
                switch (alignment)
                {
                    case SolidMappingAlignment.LeftTop: layout.fitRect.y1 = layout.fitRect.y0 + sx; break;
                    case SolidMappingAlignment.Center: layout.fitRect.y0 = layout.fitRect.CenterY - sx * 0.5f; layout.fitRect.y1 = layout.fitRect.y0 + sx; break;
                    case SolidMappingAlignment.RightBottom: layout.fitRect.y0 = layout.fitRect.y1 - sx; break;
                }
            }
            // Runs after the one-axis change, so the size layout works on the enlarged fit rect.
            DoSizeLayout(layout, tx, ty, underScan);

        }


    }

    [MetaData]
    public class PgSolidMappingFit : PgSolidMappingSizeAlign
    {
        public override string StaticName { get { return DN; } }

        public PgSolidMappingFit(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
        }

        override protected void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);

        }

        override protected void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

        }

        public override void DoLayout(LayoutEngine layout, int tx, int ty)
        {
            if (IsEnabled)
            {
                DoFitLayout(layout, tx, ty, Underscan, Align);
                layout.UpgradeDynamic(isDynamic);
            }
        }

        /// <summary>
        /// Mirrors DoCropLayout with the comparison reversed, shrinking the axis that has more room
        /// so the target fits inside the rect. With the same 1920x1080 rect and 1000x1000 target,
        /// scaleX 1.92 exceeds scaleY 1.08, so the width becomes 1080 and, when aligned Center,
        /// runs from 420 to 1500.
        /// </summary>
        internal static void DoFitLayout(LayoutEngine layout, int tx, int ty, float underScan, SolidMappingAlignment alignment)
        {
            float scaleX = (layout.fitRect.SizeX / tx) * layout.pixelAspect;
            float scaleY = layout.fitRect.SizeY / ty;

            float sx;

            if (scaleX > scaleY)
            {
                sx = scaleY * tx / layout.pixelAspect;
                switch (alignment)
                {
                    case SolidMappingAlignment.LeftTop: layout.fitRect.x1 = layout.fitRect.x0 + sx; break;
                    case SolidMappingAlignment.Center: layout.fitRect.x0 = layout.fitRect.CenterX - sx * 0.5f; layout.fitRect.x1 = layout.fitRect.x0 + sx; break;
                    case SolidMappingAlignment.RightBottom: layout.fitRect.x0 = layout.fitRect.x1 - sx; break;
                }
            }
            else
            {
                sx = scaleX * ty;
                switch (alignment)
                {
                    case SolidMappingAlignment.LeftTop: layout.fitRect.y1 = layout.fitRect.y0 + sx; break;
                    case SolidMappingAlignment.Center: layout.fitRect.y0 = layout.fitRect.CenterY - sx * 0.5f; layout.fitRect.y1 = layout.fitRect.y0 + sx; break;
                    case SolidMappingAlignment.RightBottom: layout.fitRect.y0 = layout.fitRect.y1 - sx; break;
                }
            }
            // Fit assigns the adjusted rect to displayRect before the size layout; Crop does not,
            // so there displayRect keeps the value it already had.
            layout.displayRect = layout.fitRect;
            DoSizeLayout(layout, tx, ty, underScan);
        }

    }
    [MetaData]
    public class PgSolidMappingExtended : PgSolidMappingSizeAlign
    {
        /// <summary>
        /// Raw int behind SizeMode, serialized after the Align data written by
        /// PgSolidMappingSizeAlign.
        /// </summary>
        protected VInt32 _SizeMode;
        public override string StaticName { get { return DN; } }

        [Sort(9, 1)]
        [DefaultValue(SolidMappingExtended.Stretch)]
        public SolidMappingExtended SizeMode
        {
            get
            {
                return (SolidMappingExtended)_SizeMode.Value;
            }

            set
            {
                _SizeMode.SetValue((int)value);
            }
        }

        public PgSolidMappingExtended(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            _SizeMode = new VInt32(BGroup.A, Component, 0);
        }

        override protected void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_SizeMode);
        }

        override protected void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _SizeMode = (VInt32)deserializer.ReadObject();
        }

        public override void DoLayout(LayoutEngine layout, int tx, int ty)
        {
            if (IsEnabled)
            {
                // Stretch and any unlisted value use the plain size layout. Crop and Fit reuse the
                // static helpers with this mapping's Underscan and Align.
                switch (SizeMode)
                {
                    case SolidMappingExtended.Stretch:
                    default: PgSolidMappingSize.DoSizeLayout(layout, tx, ty, Underscan); break;
                    case SolidMappingExtended.Crop: PgSolidMappingCrop.DoCropLayout(layout, tx, ty, Underscan, Align); break;
                    case SolidMappingExtended.Fit: PgSolidMappingFit.DoFitLayout(layout, tx, ty, Underscan, Align); break;
                }
                // The chosen mode above has already applied Underscan, so only the dynamic state
                // is passed on here.
                layout.UpgradeDynamic(isDynamic);
            }
        }


    }

}
