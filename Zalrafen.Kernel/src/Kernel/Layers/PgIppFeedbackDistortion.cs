/*
 * Defines a settings group of one texture source and eight float values: X and Y offsets, X, Y and
 * overall scales, rotation, amount and aspect. CreateMembers builds each value holder with its
 * starting value and tags it with BGroup.A. The public properties read and write through those
 * holders. Serialize writes the holders after the base data, and Deserialize reads them back in
 * the same order. Validate then turns a BGroup.A change flag into an added BGroup.pg flag.
 */
namespace Zalrafen.Kernel.Layers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Nodes.Material;

    using Float = System.Single;
        
    /// <summary>
    /// Each public property is a thin wrapper: the getter returns the holder's Value and the setter
    /// calls SetValue, so the holder fields must exist before any property is used.
    /// </summary>
    [MetaData]
    public class PgIppFeedbackDistortion : DeferrablePropertyGroup
    {
        /// <summary>
        /// Holds the chosen texture source as a nested property group; Deserialize replaces this
        /// instance, so a reference kept from before a load still points at the old holder.
        /// </summary>
        protected VGroupProperty<PgTextureSource>          _Texture;
        /// <summary>
        /// The float holders are built in CreateMembers and also replaced wholesale by Deserialize,
        /// in the same way as _Texture.
        /// </summary>
        protected VSingle                                  _OffsetX;
        protected VSingle                                  _OffsetY;
        protected VSingle                                  _ScaleX;
        protected VSingle                                  _ScaleY;
        protected VSingle                                  _ScaleAll;
        protected VSingle                                  _Rotation;
        protected VSingle                                  _Amount;
        protected VSingle                                  _Aspect;
        
        /// <summary>
        /// No presets are offered for this group.
        /// </summary>
        internal static readonly IEnumerable<PropertyGroupPreset> PRESETS = new PropertyGroupPreset[]
        {            
        };

        public override String StaticName { get { return DN; } }
        public override String DisplayName { get { return ""; } }

        /// <summary>
        /// The texture cannot be bound. Sort values group the editor order: 41 for the texture, 51
        /// to 56 for offsets, scales and rotation, and 61 to 62 for amount and aspect.
        /// </summary>
        [VBindable(VBindableSupport.None)]
        [Sort(41)]
        [PropertyGroupOption(typeof(PgTextureLoader), typeof(PgTextureProperty))]
        public PgTextureSource Texture { get { return _Texture.Value; } set { _Texture.SetValue(value); } }
        /// <summary>
        /// The offsets accept the full float range, with an edit step of 0.001.
        /// </summary>
        [Sort(51)]
        [System.ComponentModel.DefaultValue(0.0f)]
        [MinMax(Float.MinValue, Float.MaxValue, 0.001f)]
        public Float OffsetX { get { return _OffsetX.Value; } set { _OffsetX.SetValue(value); } }
        [Sort(52)]
        [System.ComponentModel.DefaultValue(0.0f)]
        [MinMax(Float.MinValue, Float.MaxValue, 0.001f)]
        public Float OffsetY { get { return _OffsetY.Value; } set { _OffsetY.SetValue(value); } }
        /// <summary>
        /// Scales are percentages, so the default 100 reads as 100% on each axis.
        /// </summary>
        [Sort(53)]
        [System.ComponentModel.DefaultValue(100.0f)]
        [MinMax(Float.MinValue, Float.MaxValue, 0.1f)]
        [Percentage]
        public Float ScaleX { get { return _ScaleX.Value; } set { _ScaleX.SetValue(value); } }
        [Sort(54)]
        [System.ComponentModel.DefaultValue(100.0f)]
        [MinMax(Float.MinValue, Float.MaxValue, 0.1f)]
        [Percentage]
        public Float ScaleY { get { return _ScaleY.Value; } set { _ScaleY.SetValue(value); } }
        [Sort(55)]
        [System.ComponentModel.DefaultValue(100.0f)]
        [MinMax(Float.MinValue, Float.MaxValue, 0.1f)]
        [Percentage]
        public Float ScaleAll { get { return _ScaleAll.Value; } set { _ScaleAll.SetValue(value); } }
        /// <summary>
        /// Rotation is unbounded, like the offsets, but uses a coarser step of 0.1.
        /// </summary>
        [Sort(56)]
        [System.ComponentModel.DefaultValue(0.0f)]
        [MinMax(Float.MinValue, Float.MaxValue, 0.1f)]
        public Float Rotation { get { return _Rotation.Value; } set { _Rotation.SetValue(value); } }
        /// <summary>
        /// Kept within -1 to 1 in steps of 0.001.
        /// </summary>
        [Sort(61)]
        [System.ComponentModel.DefaultValue(0.0f)]
        [MinMax(-1.0f, 1.0f, 0.001f)]
        public Float Amount { get { return _Amount.Value; } set { _Amount.SetValue(value); } }
        [Sort(62)]
        [System.ComponentModel.DefaultValue(0.0f)]
        [MinMax(Float.MinValue, Float.MaxValue, 0.001f)]
        public Float Aspect { get { return _Aspect.Value; } set { _Aspect.SetValue(value); } }

        /// <summary>
        /// Passes the group property and preset straight to the base; this constructor adds no
        /// setup of its own.
        /// </summary>
        public PgIppFeedbackDistortion(IGroupProperty groupProperty, PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
            
        }

        protected override void CreateMembers()
        {
            // Base members are created before this group's own members.
            base.CreateMembers();

            // All members share BGroup.A, which is the flag Validate checks.
            _Texture = new VGroupProperty<PgTextureSource>(this, BGroup.A);
            // The texture starts on the PgTextureLoader preset, the first option offered on the
            // Texture property.
            _Texture.SelectPreset<PgTextureLoader>(null);
            // The offsets, scales, rotation and aspect start at the same values their DefaultValue
            // attributes give: 0 for the offsets, rotation and aspect, and 100 for the scales.
            _OffsetX = new VSingle(BGroup.A, Component, 0.000000f);
            _OffsetY = new VSingle(BGroup.A, Component, 0.000000f);
            _ScaleX = new VSingle(BGroup.A, Component, 100.000000f);
            _ScaleY = new VSingle(BGroup.A, Component, 100.000000f);
            _ScaleAll = new VSingle(BGroup.A, Component, 100.000000f);
            _Rotation = new VSingle(BGroup.A, Component, 0.000000f);
            // Amount starts at 0.01, which is inside its -1 to 1 range.
            _Amount = new VSingle(BGroup.A, Component, 0.010000f);
            _Aspect = new VSingle(BGroup.A, Component, 0.000000f);
        }

        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            // The base data is written first, so a reader meets the base block before this group's
            // version number; Deserialize mirrors this by calling the base first.
            base.Serialize(serializer, context);

            // Version 1 covers this exact field list and order, which Deserialize reads back one
            // for one.
            serializer.WriteVersion(1);
            // The texture holder goes first, followed by the eight floats in their declared order.
            serializer.Write(_Texture);
            serializer.Write(_OffsetX);
            serializer.Write(_OffsetY);
            serializer.Write(_ScaleX);
            serializer.Write(_ScaleY);
            serializer.Write(_ScaleAll);
            serializer.Write(_Rotation);
            serializer.Write(_Amount);
            serializer.Write(_Aspect);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            // Must read the members in exactly the order Serialize writes them; a changed order or
            // field list needs a new version number on both sides.
            deserializer.ReadVersion(1);
            // Each cast fails with an InvalidCastException if the stream holds a different type at
            // that position, for example a stream whose fields were written in another order.
            _Texture = (VGroupProperty<PgTextureSource>)deserializer.ReadObject();
            _OffsetX = (VSingle)deserializer.ReadObject();
            _OffsetY = (VSingle)deserializer.ReadObject();
            _ScaleX = (VSingle)deserializer.ReadObject();
            _ScaleY = (VSingle)deserializer.ReadObject();
            _ScaleAll = (VSingle)deserializer.ReadObject();
            _Rotation = (VSingle)deserializer.ReadObject();
            _Amount = (VSingle)deserializer.ReadObject();
            _Aspect = (VSingle)deserializer.ReadObject();
        }

        /// <summary>
        /// The groups value is passed by ref and is only ever widened here; if BGroup.A is absent,
        /// the caller's flags come back unchanged.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // Every member is created in BGroup.A, so a change to any setting also flags BGroup.pg
            // here.
            if (groups.HasFlag(BGroup.A))
            {
                // The OR keeps every flag the caller already set: a groups value holding only A
                // leaves holding A and pg.
                groups |= BGroup.pg;
            }
        }
    }
}
