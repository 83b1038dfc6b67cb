/*
 * Positions and scales a layer's display rectangle and viewport by percentages kept as four group
 * A values. Validate, run when group A is flagged, derives the cached isFull, blocking and
 * isDynamic state and invalidates the component's nodes. DoLayout turns the percentages into
 * fractions, applies the alignment from Relation, rewrites the engine's displayRect, fitRect and
 * viewportV4, and passes the dynamic flag on. Serialization stores the four values after the base
 * data and a version number.
 */
using System;
using CModel = Zalrafen.Kernel.CModel;
using Bgroup = Zalrafen.Kernel.CModel.BGroup;
using VSingle = Zalrafen.Kernel.CModel.VSingle;
using VLink   = Zalrafen.Kernel.CModel.VLink;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class LayerLayoutPercentage : LayerLayoutOnScreen
    {
        public override string StaticName   { get { return DN;  } }

        public override string DisplayName 
        { 
            get 
            {
                // isFull is only refreshed by Validate, so the name reflects the last group A
                // validation.
                if (isFull)
                    return MetaData.PropertyGroups.LayerLayoutPercentage_DN_Full;
                return MetaData.PropertyGroups.LayerLayoutPercentage_DN_Custom;
            }
        }

        protected override
        bool MigrateFrom(string srcNS, string name)
        {
            // Returns false for X, Y, Width and Height when the source namespace contains
            // LayerLayoutPixels, and true for every other member or source.
            if(srcNS.Contains("LayerLayoutPixels"))
            {
                if (name == "X" || name == "Y" || name == "Width" || name == "Height")
                    return false;
            }

            return true;
        }



        public LayerLayoutPercentage(CModel.IGroupProperty groupProperty, CModel.PropertyGroupPreset preset)
            : base(groupProperty, preset)
        { }

        protected override void OnSourceModified()
        {
            Invalidate(CModel.BGroup.A); // invalidate A
        }
        protected override void CreateMembers()
        {
            base.CreateMembers();
            // Defaults of 0, 0, 100 and 100 mean no offset and full size, the state Validate
            // reports as isFull.
            _X = new CModel.VSingle(CModel.BGroup.A, Component, 0f);
            _Y = new CModel.VSingle(CModel.BGroup.A, Component, 0f);
            _Width  = new CModel.VSingle(CModel.BGroup.A, Component, 100f);
            _Height = new CModel.VSingle(CModel.BGroup.A, Component, 100f);
            _X.Favored = true;
            _Y.Favored = true;
            _Width.Favored = true;
            _Height.Favored = true;
        }

        #region Properties

        private CModel.VSingle _X;
        private CModel.VSingle _Y;
        private CModel.VSingle _Width;
        private CModel.VSingle _Height;

        [CModel.VCategory("Layout")]
        [CModel.MinMax(-100f ,100f )]
        [System.ComponentModel.DefaultValue(0f)]
        [CModel.Percentage, CModel.VBindable(CModel.VBindableSupport.Both), CModel.Sort(1, 0)]
        public float X { get { return _X.Value; } set { _X.SetValue(value); } }
        [CModel.VCategory("Layout")]
        [CModel.MinMax(-100f , 100f )]
        [System.ComponentModel.DefaultValue(0f)]
        [CModel.Percentage, CModel.VBindable(CModel.VBindableSupport.Both), CModel.Sort(2, 0)]
        public float Y { get { return _Y.Value; } set { _Y.SetValue(value); } }
        [CModel.VCategory("Layout")]
        [CModel.MinMax(0f,1000f )]
        [System.ComponentModel.DefaultValue(100f)]
        [CModel.Percentage, CModel.VBindable(CModel.VBindableSupport.Both), CModel.Sort(3, 0)]
        public float Width { get { return _Width.Value; } set { _Width.SetValue(value); } }
        [CModel.VCategory("Layout")]
        [CModel.MinMax(0f,1000f )]
        [System.ComponentModel.DefaultValue(100f)]
        [CModel.Percentage, CModel.VBindable(CModel.VBindableSupport.Both), CModel.Sort(4, 0)]
        public float Height { get { return _Height.Value; } set { _Height.SetValue(value); } }
        #endregion

        /// <summary>
        /// Does nothing when disabled; otherwise both rectangles get the same offset and scale.
        /// </summary>
        internal override void DoLayout(LayoutEngine layer)
        {
            if (IsEnabled)
            {
                // Example: X 0, Width 50 and Left alignment give sx 0.5, and the anchor shift by
                // half the unused width makes x -0.25; on a displayRect 1000 wide centred at 500
                // that becomes -250, then 0 once the centre term is added.
                float x  = X      / 100.0f;
                float y  = Y      / 100.0f;
                float sx = Width  / 100.0f;
                float sy = Height / 100.0f;

                var alignX = Relation.GetAlignmentX();
                var alignY = Relation.GetAlignmentY();

                // anchor correction:
                if (alignX == VAlignmentX.Left)
                    x -= (1.0f - sx) * 0.5f;
                else if (alignX == VAlignmentX.Right)
                    x += (1.0f - sx) * 0.5f;

                if(alignY == VAlignmentY.Top)
                    y -= (1.0f - sy) * 0.5f;
                else if (alignY == VAlignmentY.Bottom)
                    y += (1.0f - sy) * 0.5f;

                x *= layer.displayRect.SizeX;
                y *= layer.displayRect.SizeY;

                // (1 - sx) * CenterX is how far a point at the centre moves when scaled by sx
                // toward the origin; it is added before Scale and Move run.
                x += (1.0f - sx) * layer.displayRect.CenterX;
                y += (1.0f - sy) * layer.displayRect.CenterY;

                layer.displayRect.Scale(sx, sy);
                layer.displayRect.Move(x, y);

                layer.fitRect = layer.displayRect;


                var r = layer.viewportV4;

                // x and y were overwritten above, so they are recomputed from the raw percentages;
                // sx and sy are reused unchanged.
                x  = X      / 100.0f;
                y  = Y      / 100.0f;

                // anchor correction:
                if (alignX == VAlignmentX.Left)
                    x -= (1.0f - sx) * 0.5f;
                else if (alignX == VAlignmentX.Right)
                    x += (1.0f - sx) * 0.5f;

                if(alignY == VAlignmentY.Top)
                    y -= (1.0f - sy) * 0.5f;
                else if (alignY == VAlignmentY.Bottom)
                    y += (1.0f - sy) * 0.5f;

                x *= r.SizeX;
                y *= r.SizeY;

                x += (1.0f - sx) * r.CenterX;
                y += (1.0f - sy) * r.CenterY;

                r.Scale(sx, sy);
                // Adding 0.5 before the int cast rounds non-negative offsets to nearest, e.g. 2.6
                // to 3, while the cast truncates toward zero, so -2.7 gives -2.
                r.Move((int)(x + 0.5f), (int)(y + 0.5f));

                // Only the start coordinates are clamped at zero before the copy is stored back
                // into the engine.
                if (r.x0 < 0) r.x0 = 0;
                if (r.y0 < 0) r.y0 = 0;

                layer.viewportV4 = r;

                // isDynamic comes from the last Validate, so Validate must run before DoLayout for
                // the flag to be current.
                layer.UpgradeDynamic(isDynamic);




            }


        }

        /// <summary>
        /// This write order must match Deserialize, which replaces the members made in
        /// CreateMembers.
        /// </summary>
        protected override void Serialize(IO.ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
            serializer.Write(_X);
            serializer.Write(_Y);
            serializer.Write(_Width);
            serializer.Write(_Height);
        }
        protected override void Deserialize(IO.IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _X = (CModel.VSingle)deserializer.ReadObject();
            _Y = (CModel.VSingle)deserializer.ReadObject();
            _Width = (CModel.VSingle)deserializer.ReadObject();
            _Height = (CModel.VSingle)deserializer.ReadObject();
        }






        /// <summary>
        /// Size takes precedence over Pos when both position and size values are dynamic.
        /// </summary>
        LayoutEngine.DynamicLayout isDynamic;
        /// <summary>
        /// True while Width or Height is zero or below.
        /// </summary>
        private bool blocking;
        public bool Blocking { get { return blocking; } }

        private bool isFull;

        public override void Validate(Gfx.VRenderer renderer, Gfx.VDevice device, ref CModel.BGroup groups)
        {
            if (groups.HasFlag(CModel.BGroup.A))
            {
                var w = Width;
                var h = Height;
                isFull = (X == 0 && Y == 0 && w == 100.0f && h == 100.0f);
                Zalrafen.Kernel.Sys.AbsGroup invGroup = Zalrafen.Kernel.Sys.AbsGroup.Viewport;

                // Alpha joins the invalidation only when blocking flips, e.g. Width going from 50
                // to 0; Viewport is invalidated on every pass.
                var mblock = w <= 0.0f || h <= 0.0f;
                if(mblock != blocking)
                    invGroup |= Zalrafen.Kernel.Sys.AbsGroup.Alpha;
                blocking = mblock;

                // Nodes may be null, in which case nothing is invalidated but the state below is
                // still updated.
                Sys.AbsNodeList nodes = ((CModel.VLinkable)Component).AbsNodes;
                if (nodes != null)
                    nodes.Invalidate(invGroup);

                isDynamic = LayoutEngine.DynamicLayout.Off;
                if (_X.IsDynamic || _Y.IsDynamic)
                    isDynamic = LayoutEngine.DynamicLayout.Pos;
                if (_Width.IsDynamic || _Height.IsDynamic)
                    isDynamic = LayoutEngine.DynamicLayout.Size;

                groups |= CModel.BGroup.pg;
            }
        }

    }
}
