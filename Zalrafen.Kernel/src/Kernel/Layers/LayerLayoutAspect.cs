/*
 * Fits the layer's rectangle and viewport to a fixed Horizontal:Vertical ratio, shrinking one axis
 * and placing the result by the relation's X or Y alignment. Whenever group A is invalidated,
 * Validate caches the clamped ratio terms in h and v and picks the dynamic-layout level. DoLayout
 * then reads those cached values, so Validate must run before it. Serialize writes format version
 * 2. Deserialize also accepts version 1, where an extra alignment value is read and converted into
 * the relation after loading.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
    [MetaData()]
    public class LayerLayoutAspect : LayerLayoutOnScreen
    {
        /// <summary>
        /// Stored ratio terms in group A; the raw values may be zero or negative, so other code
        /// reads them through Horizontal/Vertical or the cached h and v.
        /// </summary>
        private VInt32 _Horizontal;
        private VInt32 _Vertical;

        public override string StaticName { get { return DN; } }

        public override string DisplayName
        {
            // Shows the ratio, for example "16 x 9" with the starting values.
            get { return $"{Horizontal} x {Vertical}"; }
        }

        public LayerLayoutAspect(CModel.IGroupProperty groupProperty,
            CModel.PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void OnSourceModified()
        {
            // Invalidating group A makes the next Validate recompute h, v and isDynamic before
            // DoLayout uses them.
            Invalidate(BGroup.A);
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            // Starting values 16 and 9 match the DefaultValue attributes on Horizontal and
            // Vertical.
            _Horizontal = new VInt32(BGroup.A, Component, 16) { Favored = true };
            _Vertical = new VInt32(BGroup.A, Component, 9) { Favored = true };
        }

        /// <summary>
        /// The getter never returns less than 1, so a stored 0 or negative value cannot reach the
        /// ratio divisions; the setter stores the value unchanged.
        /// </summary>
        [VCategory("Layout"), DefaultValue(16)]
        [VBindable]
        [MinMax(1, int.MaxValue, 1)]
        [Sort(1)]
        public int Horizontal { get { return Math.Max(1, _Horizontal.Value); } set { _Horizontal.SetValue(value); } }

        [VCategory("Layout"), DefaultValue(9)]
        [VBindable]
        [MinMax(1, int.MaxValue, 1)]
        [Sort(2)]
        public int Vertical { get { return Math.Max(1, _Vertical.Value); } set { _Vertical.SetValue(value); } }

        /// <summary>
        /// Copies of Horizontal and Vertical cached by Validate and read by DoLayout.
        /// </summary>
        private int h, v;
        /// <summary>
        /// Set by Validate; tells the layout engine whether position or size can change between
        /// frames.
        /// </summary>
        private LayoutEngine.DynamicLayout isDynamic;


        /// <summary>
        /// Does nothing while the layer is disabled; otherwise shrinks fitRect, copies it to
        /// displayRect, and then applies the same shrink to the integer viewport.
        /// </summary>
        internal override void DoLayout(LayoutEngine layout)
        {
            if (IsEnabled)
            {
                // Both values are one ratio unit in pixels: screenRatio is the fit width divided
                // by h and scaled by pixelAspect, and layerRatio is the fit height divided by v.
                // Both are taken before fitRect changes.
                var screenRatio = (float)layout.fitRect.SizeX / (h) * layout.pixelAspect;
                var layerRatio = (float)layout.fitRect.SizeY / v;

                // Rect too wide for the ratio, so the width shrinks: at 2560x1080 with 16:9 and
                // pixelAspect 1, screenRatio is 160 and layerRatio is 120, so sx is 120 * 16 =
                // 1920.
                if (screenRatio > layerRatio)
                {
                    var sx = layerRatio * h / layout.pixelAspect;
                    // Only the three listed alignments move an edge; any other value leaves the
                    // width unchanged.
                    switch (Relation.GetAlignmentX())
                    {
                        case VAlignmentX.Left:
                            layout.fitRect.x1 = layout.fitRect.x0 + sx;
                            break;
                        case VAlignmentX.Center:
                            layout.fitRect.x0 = layout.fitRect.CenterX - sx * 0.5f;
                            layout.fitRect.x1 = layout.fitRect.x0 + sx;
                            break;
                        case VAlignmentX.Right:
                            layout.fitRect.x0 = layout.fitRect.x1 - sx;
                            break;
                    }
                }
                else
                {
                    // Rect too tall, so the height shrinks: at 1920x1200 with 16:9, screenRatio is
                    // 120, so sy is 1080, and Center gives y0 = 600 - 540 = 60 and y1 = 1140.
                    var sy = screenRatio * v;
                    var ayh = Relation.GetAlignmentY();
                    switch (ayh)
                    {
                        case VAlignmentY.Top:
                            layout.fitRect.y1 = layout.fitRect.y0 + sy;
                            break;
                        case VAlignmentY.Center:
                            layout.fitRect.y0 = layout.fitRect.CenterY - sy * 0.5f;
                            layout.fitRect.y1 = layout.fitRect.y0 + sy;
                            break;
                        case VAlignmentY.Bottom:
                            layout.fitRect.y0 = layout.fitRect.y1 - sy;
                            break;
                    }
                }
                // The display rect becomes the fitted rect before the dynamic level is reported,
                // so both agree.
                layout.displayRect = layout.fitRect;
                layout.UpgradeDynamic(isDynamic);

                // Repeats the same axis choice and the same sx or sy on the viewport, truncating
                // each edge to an int.
                var vp = layout.viewportV4;
                if (screenRatio > layerRatio)
                {
                    var sx = layerRatio * h / layout.pixelAspect;
                    switch (Relation.GetAlignmentX())
                    {
                        case VAlignmentX.Left:
                            vp.x1 = (int)(vp.x0 + sx);
                            break;
                        case VAlignmentX.Center:
                            vp.x0 = (int)(vp.CenterX - sx * 0.5f);
                            vp.x1 = (int)(vp.x0 + sx);
                            break;
                        case VAlignmentX.Right:
                            vp.x0 = (int)(vp.x1 - sx);
                            break;
                    }
                }
                else
                {
                    var sy = screenRatio * this.v;
                    var ayh = Relation.GetAlignmentY();
                    switch (ayh)
                    {
                        case VAlignmentY.Top:
                            vp.y1 = (int)(vp.y0 + sy);
                            break;
                        case VAlignmentY.Center:
                            vp.y0 = (int)(vp.CenterY - sy * 0.5f);
                            vp.y1 = (int)(vp.y0 + sy);
                            break;
                        case VAlignmentY.Bottom:
                            vp.y0 = (int)(vp.y1 - sy);
                            break;
                    }
                }
                layout.viewportV4 = vp;
            }
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The version number and then the two members are written in the order Deserialize
            // reads them.
            serializer.WriteVersion(2);
            serializer.Write(_Horizontal);
            serializer.Write(_Vertical);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Version 1 and 2 streams both start with the two ratio members.
            var v = deserializer.ReadVersion(2);
            _Horizontal = (VInt32)deserializer.ReadObject();
            _Vertical = (VInt32)deserializer.ReadObject();
            // Version 1 streams carry an extra alignment value after the ratio members; it is read
            // here so the stream stays in step.
            if (v == 1)
            {
                // old then read those, and convert them
                VInt32 oldAlign = (VInt32)deserializer.ReadObject();
                // The conversion is deferred to a Layer-rank callback, so Relation is updated
                // after loading rather than while the stream is still being read.
                deserializer.AddDeserializationCallback(DeserializationCallbackRank.Layer, o =>
                {
                    var rel = Relation;
                    // Maps each old combined alignment to a pair of X and Y alignments; any other
                    // old value keeps the current alignments, but Relation is still reassigned.
                    switch ((SolidMappingAlignment)oldAlign.Value)
                    {
                        case SolidMappingAlignment.Center:
                            rel = rel.SetAlignmentX(VAlignmentX.Center);
                            rel = rel.SetAlignmentY(VAlignmentY.Center);
                            break;
                        case SolidMappingAlignment.LeftTop:
                            rel = rel.SetAlignmentX(VAlignmentX.Left);
                            rel = rel.SetAlignmentY(VAlignmentY.Top);
                            break;
                        case SolidMappingAlignment.RightBottom:
                            rel = rel.SetAlignmentX(VAlignmentX.Right);
                            rel = rel.SetAlignmentY(VAlignmentY.Bottom);
                            break;
                    }
                    Relation = rel;
                    // The temporary member is disposed once its value has been copied.
                    oldAlign.Dispose();
                    return;
                }, null);
            }
        }

        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            // Runs only when group A is invalidated, which OnSourceModified also triggers.
            if (groups.HasFlag(BGroup.A))
            {
                h = Misc.Clamp(Horizontal, 1, int.MaxValue);
                v = Misc.Clamp(Vertical, 1, int.MaxValue);

                isDynamic = LayoutEngine.DynamicLayout.Off;
                // A bound relation moves only the position; a bound ratio term changes the size,
                // so the later check overrides Pos with Size.
                if (_Relation.IsBound) isDynamic = LayoutEngine.DynamicLayout.Pos;
                if (_Horizontal.IsBound || _Vertical.IsBound) isDynamic = LayoutEngine.DynamicLayout.Size;

                // Adds group pg so later validation steps for this layer also run.
                groups |= BGroup.pg;
            }
        }

    }
}
