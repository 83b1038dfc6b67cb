/*
 * Places a layer at an explicit pixel position and size, measured against the device, the project
 * or the layer resolution as chosen by Relation. DoLayout converts the pixels to fractions of that
 * resolution and applies the relation's alignment. It writes the result to displayRect and
 * fitRect, and then repeats the math on the integer viewport. Validate tracks whether a zero or
 * negative size blocks the layer and picks the dynamic-layout level. Deserialize converts the
 * pre-version-2 integer format into the current float members through a post-load callback.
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
    public class LayerLayoutPixels : LayerLayoutOnScreen
    {
        /// <summary>
        /// Pixel geometry members in group A; Width and Height of zero or less mark the layer as
        /// blocking.
        /// </summary>
        private VSingle _X;
        private VSingle _Y;
        private VSingle _Width;
        private VSingle _Height;

        public override string StaticName { get { return DN; } }

        public override string DisplayName
        {
            // Shows the size, for example "1920 x 1080" with the starting values.
            get { return $"{Width} x {Height}"; }
        }

        /// <summary>
        /// For sources whose namespace contains LayerLayoutPercentage, returns false for the four
        /// geometry properties and true for every other name.
        /// </summary>
        protected override bool MigrateFrom(string srcNS, string name)
        {
            if (srcNS.Contains("LayerLayoutPercentage"))
            {
                if (name == "X" || name == "Y" || name == "Width" || name == "Height")
                    return false;
            }
            return true;
        }

        public LayerLayoutPixels(CModel.IGroupProperty groupProperty,
            CModel.PropertyGroupPreset preset)
            : base(groupProperty, preset)
        {
        }

        protected override void OnSourceModified()
        {
            Invalidate(BGroup.A);
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            // Starting values 0, 0, 1920 and 1080 match the DefaultValue attributes on the
            // properties.
            _X = new VSingle(BGroup.A, Component, 0) { Favored = true };
            _Y = new VSingle(BGroup.A, Component, 0) { Favored = true };
            _Width = new VSingle(BGroup.A, Component, 1920) { Favored = true };
            _Height = new VSingle(BGroup.A, Component, 1080) { Favored = true };
        }

        [VCategory("Layout"), DefaultValue(0.0f)]
        [VBindable(VBindableSupport.Both)]
        [MinMax(float.MinValue, float.MaxValue, 1f)]
        [Sort(1)]
        public float X { get { return _X.Value; } set { _X.SetValue(value); } }

        [VCategory("Layout"), DefaultValue(0)]
        [VBindable(VBindableSupport.Both)]
        [MinMax(float.MinValue, float.MaxValue, 1f)]
        [Sort(2)]
        public float Y { get { return _Y.Value; } set { _Y.SetValue(value); } }

        /// <summary>
        /// Width and Height allow 0; Validate treats 0 or less as blocking.
        /// </summary>
        [VCategory("Layout"), DefaultValue(1920)]
        [VBindable(VBindableSupport.Both)]
        [MinMax(0f, float.MaxValue, 1f)]
        [Sort(3)]
        public float Width { get { return _Width.Value; } set { _Width.SetValue(value); } }

        [VCategory("Layout"), DefaultValue(1080)]
        [VBindable(VBindableSupport.Both)]
        [MinMax(0f, float.MaxValue, 1f)]
        [Sort(4)]
        public float Height { get { return _Height.Value; } set { _Height.SetValue(value); } }

        /// <summary>
        /// Does nothing while disabled; otherwise each pixel value is turned into a fraction of the
        /// chosen resolution and then scaled to the target rect.
        /// </summary>
        internal override void DoLayout(LayoutEngine layer)
        {
            if (IsEnabled)
            {
                float uw = X;
                float uh = Y;
                float uwidth = Width;
                float uheigth = Height;

                float pixelToNormalX;
                float pixelToNormalY;
                // Only the relation bits select the reference; the alignment bits are read
                // separately below.
                switch (Relation & Relations.RelationMask)
                {
                    case Relations.RelationDevice:
                        // Device mode resets the display rect to the full device and measures
                        // pixels against the device resolution.
                        layer.displayRect = new FRect(0, 0, layer.deviceResolution.x, layer.deviceResolution.y);
                        pixelToNormalX = 1.0f / layer.deviceResolution.x;
                        pixelToNormalY = 1.0f / layer.deviceResolution.y;
                        break;
                    case Relations.RelationProject:
                        // Project mode also spans the whole device, but pixels are measured
                        // against the project resolution, so project-sized values stretch to the
                        // device.
                        layer.displayRect = new FRect(0, 0, layer.deviceResolution.x, layer.deviceResolution.y);
                        pixelToNormalX = 1.0f / layer.projectResolution.x;
                        pixelToNormalY = 1.0f / layer.projectResolution.y;
                        break;
                    default:
                    // Layer mode, and any unmatched value, keeps the incoming display rect and
                    // measures against the layer resolution.
                    case Relations.RelationLayer:
                        pixelToNormalX = 1.0f / layer.layerResolution.x;
                        pixelToNormalY = 1.0f / layer.layerResolution.y;
                        break;
                }
                var ax = Relation.GetAlignmentX();
                var ay = Relation.GetAlignmentY();
                // Converts pixels to fractions: on a 1920x1080 device, a width of 960 becomes 0.5.
                uw = uw * pixelToNormalX;
                uh = uh * pixelToNormalY;
                uwidth = uwidth * pixelToNormalX;
                uheigth = uheigth * pixelToNormalY;
                // Left and Right shift the origin by half the leftover fraction, so X is measured
                // from the aligned edge rather than from the center.
                if (ax == VAlignmentX.Left)
                    uw -= (1f - uwidth) * 0.5f;
                else if (ax == VAlignmentX.Right)
                    uw += (1f - uwidth) * 0.5f;
                if (ay == VAlignmentY.Top) uh -= (1f - uheigth) * 0.5f;
                else if (ay == VAlignmentY.Bottom) uh += (1f - uheigth) * 0.5f;
                // Trace with a 1920x1080 device and a 960x540 size: Left/Top gives uw = -0.25 *
                // 1920 + 0.5 * 960 = 0 and uh = 0, while Center gives (480, 270).
                uw *= layer.displayRect.SizeX; uh *= layer.displayRect.SizeY;
                uw += (1f - uwidth) * layer.displayRect.CenterX; uh += (1f - uheigth) * layer.displayRect.CenterY;
                // The rect is scaled by the size fractions and then moved by the offsets computed
                // above.
                layer.displayRect.Scale(uwidth, uheigth);
                layer.displayRect.Move(uw, uh);
                // The fit rect is set to the placed rect, so any later fitting starts from it.
                layer.fitRect = layer.displayRect;
                layer.UpgradeDynamic(isDynamic);

                // Recomputes the offsets from X and Y on the integer viewport's own size and
                // center, reusing the size fractions.
                var vp = layer.viewportV4;

                uw = X * pixelToNormalX;
                uh = Y * pixelToNormalY;
                if (ax == VAlignmentX.Left) uw -= (1f - uwidth) * 0.5f;
                else if (ax == VAlignmentX.Right) uw += (1f - uwidth) * 0.5f;
                if (ay == VAlignmentY.Top) uh -= (1f - uheigth) * 0.5f;
                else if (ay == VAlignmentY.Bottom) uh += (1f - uheigth) * 0.5f;
                uw *= vp.SizeX; uh *= vp.SizeY;
                uw += (1f - uwidth) * vp.CenterX; uh += (1f - uheigth) * vp.CenterY;
                vp.Scale(uwidth, uheigth);
                // Adding 0.5 before the int cast rounds non-negative offsets to the nearest pixel.
                vp.Move((int)(uw + 0.5f), (int)(uh + 0.5f));

                // To avoid overflow here if the viewport start
                // is left/under the rendering device (negative position)
                if (vp.x0 < 0) vp.x0 = 0;
                if (vp.y0 < 0) vp.y0 = 0;

                layer.viewportV4 = vp;
            }
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The version number and then the four members are written in the order Deserialize
            // reads them.
            serializer.WriteVersion(2);
            serializer.Write(_X);
            serializer.Write(_Y);
            serializer.Write(_Width);
            serializer.Write(_Height);
        }
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Streams before version 2 hold seven integer members; later streams hold the four
            // float members.
            byte version = deserializer.ReadVersion(3);
            if (version < 2)
            {
                // All seven old members are read here, whether or not they are used, to keep the
                // stream in step.
                VInt32 oldRelation = (VInt32)deserializer.ReadObject();
                VInt32 oldX = (VInt32)deserializer.ReadObject();
                VInt32 oldY = (VInt32)deserializer.ReadObject();
                VInt32 oldWidth = (VInt32)deserializer.ReadObject();
                VInt32 oldHeight = (VInt32)deserializer.ReadObject();
                VInt32 oldAlignmentX = (VInt32)deserializer.ReadObject();
                VInt32 oldAlignmentY = (VInt32)deserializer.ReadObject();

                // Fresh members with default values exist right away; the callback overwrites them
                // with the old values.
                _X = new VSingle(BGroup.A, Component, 0) { Favored = true };
                _Y = new VSingle(BGroup.A, Component, 0) { Favored = true };
                _Width = new VSingle(BGroup.A, Component, 1920) { Favored = true };
                _Height = new VSingle(BGroup.A, Component, 1080) { Favored = true };
                // Runs after loading at Layer rank: it copies the integer geometry into the floats
                // and rebuilds Relation from the old alignments and relation code, then disposes
                // every old member.
                deserializer.AddDeserializationCallback(DeserializationCallbackRank.Layer, o =>
                {
                    _X.Value = oldX.Value;
                    _Y.Value = oldY.Value;
                    _Width.Value = oldWidth.Value;
                    _Height.Value = oldHeight.Value;
                    var rel = Relation;
                    rel = rel.SetAlignmentX((VAlignmentX)oldAlignmentX.Value);
                    rel = rel.SetAlignmentY((VAlignmentY)oldAlignmentY.Value);
                    // Old relation code 0 means project, 1 means device, and any other value means
                    // layer.
                    switch (oldRelation.Value)
                    {
                        case 0: rel |= Relations.RelationProject; break;
                        case 1: rel |= Relations.RelationDevice; break;
                        default: rel |= Relations.RelationLayer; break;
                    }
                    Relation = rel;
                    oldRelation.Dispose();
                    oldX.Dispose();
                    oldY.Dispose();
                    oldHeight.Dispose();
                    oldWidth.Dispose();
                    oldAlignmentX.Dispose();
                    oldAlignmentY.Dispose();
                    return;
                }, null);
            }
            else
            {
                // Version 2 and later read the four float members in the order Serialize writes
                // them.
                _X = (VSingle)deserializer.ReadObject();
                _Y = (VSingle)deserializer.ReadObject();
                _Width = (VSingle)deserializer.ReadObject();
                _Height = (VSingle)deserializer.ReadObject();
            }
        }

        private LayoutEngine.DynamicLayout isDynamic;
        bool blocking = false;
        /// <summary>
        /// Set only by Validate, so it stays false until the first validation and can lag behind a
        /// size change until group A is validated again.
        /// </summary>
        public bool Blocking { get { return blocking; } }
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.A))
            {
                // The viewport is always invalidated; alpha is added only when the blocking state
                // flips.
                AbsGroup groupsToInvalidate = AbsGroup.Viewport;

                // For example, setting Width to 0 turns blocking on and invalidates alpha once;
                // further changes while it is still 0 do not.
                var newBlocking = Width <= 0 || Height <= 0;
                if (newBlocking != blocking)
                    groupsToInvalidate |= AbsGroup.Alpha;

                blocking = newBlocking;

                var n = Component.AbsNodes;
                // Nodes are invalidated only when the component has them.
                if (n != null) n.Invalidate(groupsToInvalidate);

                isDynamic = LayoutEngine.DynamicLayout.Off;
                // A dynamic size overrides a dynamic position, because the later check wins.
                if (_X.IsDynamic || _Y.IsDynamic) isDynamic = LayoutEngine.DynamicLayout.Pos;
                if (_Width.IsDynamic || _Height.IsDynamic) isDynamic = LayoutEngine.DynamicLayout.Size;

                // Adds group pg so later validation steps for this layer also run.
                groups |= BGroup.pg;
            }
        }
    }

}
