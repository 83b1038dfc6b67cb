/*
 * Pixel space defined by a fixed Width by Height, 1920 by 1080 unless changed, with both values
 * non-bindable and kept in group A. Validate only adds pg when group A is flagged, and
 * serialization stores the two values after the base data and a version number.
 */
using System;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class LayerPixelSpaceRedefinition : LayerPixelSpace
    {
        public override string StaticName { get { return DN; } }
        /// <summary>
        /// Formats the current size, e.g. "1920 x 1080" for the defaults.
        /// </summary>
        public override string DisplayName { get { return String.Format("{0} x {1}", Width, Height); } }

        public LayerPixelSpaceRedefinition(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            // Both sizes belong to group A, the group Validate checks.
            _Width = new CModel.VSingle(CModel.BGroup.A, Component, 1920f) { Favored = true };
            _Height = new CModel.VSingle(CModel.BGroup.A, Component, 1080f) { Favored = true };
        }

        private CModel.VSingle _Width;
        private CModel.VSingle _Height;

        /// <summary>
        /// The lower bound of 0 allows a zero width or height.
        /// </summary>
        [CModel.VCategory("Layout")]
        [System.ComponentModel.DefaultValue(1920)]
        [CModel.VBindable(CModel.VBindableSupport.None), CModel.Sort(3, 0)]
        [CModel.MinMax(0f, float.MaxValue, 1f)]
        public float Width { get { return _Width.Value; } set { _Width.SetValue(value); } }

        [CModel.VCategory("Layout")]
        [System.ComponentModel.DefaultValue(1080)]
        [CModel.VBindable(CModel.VBindableSupport.None), CModel.Sort(4, 0)]
        [CModel.MinMax(0f, float.MaxValue, 1f)]
        public float Height { get { return _Height.Value; } set { _Height.SetValue(value); } }

        /// <summary>
        /// Width then Height after the version, the same order Deserialize reads them back in,
        /// replacing the members from CreateMembers.
        /// </summary>
        protected override void Serialize(IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_Width);
            serializer.Write(_Height);
        }
        protected override void Deserialize(IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Width = (CModel.VSingle)deserializer.ReadObject();
            _Height = (CModel.VSingle)deserializer.ReadObject();
        }
        /// <summary>
        /// Nothing is recomputed here and base.Validate is not called; group A only pulls in pg.
        /// </summary>
        public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref CModel.BGroup groups)
        {
            if (groups.HasFlag(CModel.BGroup.A))
                groups |= CModel.BGroup.pg;
        }
    }
}
