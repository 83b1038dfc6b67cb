/*
 * Turns an SVG document, supplied by a subclass through Document, into a texture that other nodes
 * can use, and rasterizes it either synchronously or in the background. In withSize mode the user
 * sets Width, Height and ASync, and the loader then reports the resulting texture size and fires
 * Loaded or Failed events. Without withSize those members are hidden, and NotifyLayout derives the
 * raster size, scale and translation from the layout engine. Both paths write sizeX, sizeY, scale
 * and translate, which CreatePS packs into the parameter struct when Validate asks the ASyncHelper
 * to fetch or create the texture. When an asynchronous result arrives, its callback invalidates
 * BGroup.B, which starts the next Validate and lets that call adopt the finished texture.
 */
namespace Zalrafen.Kernel.Nodes.Material
{
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Engine;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using static Zalrafen.ImageProc.SvgToTexture;
    using Zalrafen.Kernel.Layers;
    using System;
    using System.Drawing;
    using System.Runtime.Serialization;
    using System.ComponentModel;

    ///////////////////////////////////////////////////////////////////////////
    [MetaData] public abstract class PgSvgLoader : PgTextureSource, IValueGenerator
    {
        /// <summary>
        /// Chooses between the two modes: user-sized (true) or layout-driven (false). It is
        /// serialized and is also read by ASyncHelper to decide whether texture size and events are
        /// reported.
        /// </summary>
        protected bool withSize;

        /// <summary>
        /// Reads as 0 and ignores writes unless withSize is set; AdjustSize treats 0 or a negative
        /// value as "not specified".
        /// </summary>
        [VCategory("Drawing"), DefaultValue(0), Sort(10)]
        public int Width
        {
            get { return !withSize ? 0 : _Width.Value; }
            set { if (withSize)  _Width.SetValue(value); }
        }

        [VCategory("Drawing"), DefaultValue(0), Sort(11)]
        public int Height
        {
            get { return !withSize ? 0 : _Height.Value; }
            set { if (withSize)  _Height.SetValue(value); }
        }

        /// <summary>
        /// Only honoured in withSize mode; otherwise Validate always gets false here and rasterizes
        /// synchronously.
        /// </summary>
        [VCategory("Drawing"), DefaultValue(0), Sort(20)]
        public bool ASync
        {
            get { return !withSize ? false : _ASync.Value; }
            set { if (withSize)  _ASync.SetValue(value); }
        }

        /// <summary>
        /// Output only, written by ASyncHelper after a texture is adopted in withSize mode: the
        /// rasterized width, or 0 when the texture is invalid.
        /// </summary>
        [VBindable(VBindableSupport.Source), VCategory("Texture"), Sort( 1)]
        public int TextureWidth
        {
            get { return _TextureWidth.Value; }
        }

        [VBindable(VBindableSupport.Source), VCategory("Texture"), Sort( 2)]
        public int TextureHeight
        {
            get { return _TextureHeight.Value; }
        }

        /// <summary>
        /// Inputs live in BGroup.B, so changing them triggers re-rasterization; the texture-size
        /// outputs live in BGroup.b.
        /// </summary>
        protected VInt32   _Width,   _Height;
        protected VBoolean _ASync;
        protected VInt32   _TextureWidth, _TextureHeight;
        private VGroupEvent _Loaded;
        private VGroupEvent _Failed;

        /// <summary>
        /// Only the user-facing inputs are exposed, and only in withSize mode; layout-driven
        /// loaders have nothing to expose.
        /// </summary>
        public override void ExposeToSolidLayer()
        {
            if (withSize)
            {
                _Width .Expose(null, "Layer");
                _Height.Expose(null, "Layer");
                _ASync.Expose(null, "Layer");
            }
        }

        /// <summary>
        /// The members are dereferenced here, so they must already exist before this body runs. The
        /// rasterizer is not a serialized member and is built last.
        /// </summary>
        public PgSvgLoader(IGroupProperty groupProperty, PropertyGroupPreset preset, bool withSize) : base(groupProperty, preset)
        {
            this.withSize = withSize;

            if (!withSize)
            {
                _Width.Hidden = true;
                _Height.Hidden = true;
                _ASync.Hidden = true;
                _TextureWidth.Hidden = true;
                _TextureHeight.Hidden = true;
                _Loaded.Hidden = true;
                _Failed.Hidden = true;
            }
            CreateHelpers();
        }

        protected override void CreateMembers()
        {
            base.CreateMembers();
            _Width = new VInt32 (BGroup.B, Component, 0);
            _Height = new VInt32 (BGroup.B, Component, 0);
            _ASync = new VBoolean(BGroup.B, Component, false);
            _TextureWidth  = new VInt32(BGroup.b, Component, 0);
            _TextureHeight = new VInt32(BGroup.b, Component, 0);
            _Loaded = new VGroupEvent(this, "Loaded", "*");
            _Failed = new VGroupEvent(this, "Failed", "*");
        }

        /// <summary>
        /// Field order must match Deserialize exactly; the version number lets older streams be
        /// read with fewer fields.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(4);
            serializer.Write(withSize);
            serializer.Write(_Width);
            serializer.Write(_Height);
            serializer.Write(_ASync);
            serializer.Write(_TextureWidth);
            serializer.Write(_TextureHeight);
            serializer.Write(_Loaded);
            serializer.Write(_Failed);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            // Version gates: up to 1 has no ASync (defaults to false); up to 2 stops after _ASync
            // and leaves texture sizes and events null for OnDeserialization; 3 stores the events
            // as VStaticEvents, which are parked as late data; 4 and later reads VGroupEvents
            // directly.
            var v = deserializer.ReadVersion(4);
            withSize = deserializer.ReadBoolean();
            _Width  = (VInt32)deserializer.ReadObject();
            _Height = (VInt32)deserializer.ReadObject();
            _ASync  = (1 < v) ? (VBoolean)deserializer.ReadObject() : (_ASync = new VBoolean(BGroup.B, Component, false));
            if (2 < v)
            {
                _TextureWidth  = (VInt32)deserializer.ReadObject();
                _TextureHeight = (VInt32)deserializer.ReadObject();
                if (3 < v)
                {
                    _Loaded = (VGroupEvent)deserializer.ReadObject();
                    _Failed = (VGroupEvent)deserializer.ReadObject();
                }
                else
                {        
                    deserializer.AddLateData(this, "_Loaded", (VStaticEvent)deserializer.ReadObject());
                    deserializer.AddLateData(this, "_Failed", (VStaticEvent)deserializer.ReadObject());
                }
            }
            // The rasterizer is not stored in the stream, so it is rebuilt after every load.
            CreateHelpers();
        }

        /// <summary>
        /// Repairs members that older streams did not contain, then disposes any legacy static
        /// events parked by Deserialize rather than reusing them.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            // Both texture-size members are read together, so checking one is enough.
            if (_TextureWidth == null)
            {
                _TextureWidth  = new VInt32(BGroup.b, Component, 0);
                _TextureHeight = new VInt32(BGroup.b, Component, 0);
            }
            if (_Loaded == null)
            {
                _Loaded = new VGroupEvent(this, "Loaded", "*");
                _Failed = new VGroupEvent(this, "Failed", "*");
            }
            VStaticEvent e = null;
            foreach (string s in new[]{"_Loaded", "_Failed"})
                if (((IDeserializer)sender).TryGetLateData(this, s, ref e))
                    e.Dispose();

            base.OnDeserialization(sender);
        }
        ///////////////////////////////////////////////////////////////////////////

        public override void InvalidateResource()
        {
            VResTexture res = rasterizer.Resource;
            if (res != null)
            {
                res.ForceRecreation();
                res.Dispose();
            }
        }
        public VResTexture GetTextureRes()
        {
            return rasterizer.Resource;
        }

        public override VTexture GetTexture()
        {
            VResTexture res = rasterizer.Resource;
            return (res == null) ? null : res.Texture;
        }

        /// <summary>
        /// Always reports non-empty, even before any texture exists.
        /// </summary>
        public override bool GetTextureEmpty()
        {
            return false;
        }

        /// <summary>
        /// Falls back to the dummy handle while there is no texture, or the texture is not yet
        /// valid.
        /// </summary>
        public override TextureHandle GetTextureHandle()
        {
            VResTexture res = rasterizer.Resource;
            return (res != null) && (res.Texture != null) && (res.Texture.IsValid) ? res.Texture.Handle : TextureHandle.Dummy;
        }

        /// <summary>
        /// Has a side effect: it marks the layout as image-based whenever dynamic layout is on,
        /// which NotifyLayout later relies on. It returns the SVG's own size, or false with 0×0
        /// when there is no document.
        /// </summary>
        public override bool GetContentAspect(LayoutEngine layout, out float w, out float h)
        {
            layout.layoutIsImage = layout.dynamicLayout != LayoutEngine.DynamicLayout.Off;
            var svg = Document?.SvgDocument;
            if (svg != null)
            {
                var sz = Zalrafen.ImageProc.SvgTools.GetSize(svg);
                w = sz.Width;
                h = sz.Height;
                return true;
            }
            w = h = 0;
            return false;
        }

        /// <summary>
        /// Only used in withSize mode. For example, Width 200 and Height 0 call GetSize(svg, 200,
        /// null), so the missing dimension comes from GetSize. Scale and translation are reset to
        /// identity because user sizing applies no layout transform.
        /// </summary>
        protected void AdjustSize()
        {
            if (withSize)
            {
                int? x = _Width .Value;
                int? y = _Height.Value;
                if (x <= 0) x = null;
                if (y <= 0) y = null;
                var svg = Document?.SvgDocument;
                var sz = Zalrafen.ImageProc.SvgTools.GetSize(svg, x, y);
                (sizeX, sizeY) = (sz.Width, sz.Height);
                (scale, translate) = (new Vector2(1, 1), new Vector2(0, 0));
            }
        }

        /// <summary>
        /// Only used in layout-driven mode, where the raster size follows the layout instead of the
        /// user.
        /// </summary>
        protected internal override void NotifyLayout(LayoutEngine layout)
        {
            if (!withSize)
            {
                Matrix33ST pre = Matrix33ST.Identity;
                int newSizeX = 0;
                int newSizeY = 0;
                if (layout.layoutIsImage)
                {
                    // Size-driven dynamic layout targets the machine rectangle; any other image
                    // layout targets the render rectangle.
                    if (layout.dynamicLayout == LayoutEngine.DynamicLayout.Size)
                    {
                        newSizeX = layout.machineRect.SizeX;
                        newSizeY = layout.machineRect.SizeY;
                    }
                    else
                    {
                        newSizeX = layout.renderRect.SizeX;
                        newSizeY = layout.renderRect.SizeY;
                    }
                    var svg = Document?.SvgDocument;
                    if (svg != null)
                    {
                        var sz = Zalrafen.ImageProc.SvgTools.GetSize(svg);
                        int w = sz.Width;
                        int h = sz.Height;
                        // A zero dimension would divide by zero, so in that case the target size
                        // is left unchanged.
                        if (w > 0 && h > 0)
                        {
                            // Shrinks whichever axis exceeds the SVG aspect ratio, using integer
                            // division. Example: target 400×400 with SVG 200×100 gives 400*100/200
                            // = 200 < 400, so the height becomes 200 and the result is 400×200.
                            if (newSizeY > newSizeX * h / w)
                                newSizeY = newSizeX * h / w;
                            else if (newSizeX > newSizeY * w / h)
                                newSizeX = newSizeY * w / h;
                        }
                    }
                }
                else 
                {
                    // For non-image layouts, the fit-to-display mapping and the margin are folded
                    // into the rasterization transform. The layout's fitRect and margin are then
                    // reset, because that transform is now carried by scale and translate.
                    Matrix33ST probe = Matrix33ST.CalcTransform(layout.fitRect, layout.displayRect);
                    pre = Matrix33ST.Mul(probe, layout.margin);
                    newSizeX = layout.renderRect.SizeX;
                    newSizeY = layout.renderRect.SizeY;
                    layout.fitRect = layout.displayRect;
                    layout.margin = Matrix33ST.Identity;
                }
                // Both branches derive scale and translation from pre, which stays identity for
                // image layouts.
                Vector2 newScale = pre.s;
                Vector2 newTranslate = new Vector2(pre.t.x, pre.t.y);
                // Orientations from MirrorDownwardDiagonal onward turn the image by 90 degrees, so the texture axes swap.
                if (layout.orientation >= SolidLayerRoot.OrientationEnum.MirrorDownwardDiagonal)
                {
                    int s = newSizeX;
                    newSizeX = newSizeY;
                    newSizeY = s;
                }
                // Invalidates only on a real change, so repeated layout passes with the same
                // result do not re-rasterize.
                if (newSizeX != sizeX || newSizeY != sizeY || scale.x != newScale.x || scale.y != newScale.y || translate.x != newTranslate.x || translate.y != newTranslate.y)
                {
                    (sizeX, sizeY) = (newSizeX, newSizeY);
                    (scale, translate) = (newScale, newTranslate);
                    Invalidate(BGroup.B);
                }
            }
        }

        /// <summary>
        /// Captures the size and transform as they are at call time; ASyncHelper calls this during
        /// Validate, after AdjustSize or NotifyLayout has set them.
        /// </summary>
        private SvgTexPS CreatePS(bool isAsync)
        {
            return new SvgTexPS(Document, sizeX, sizeY, scale, translate, isAsync);
        }

        /// <summary>
        /// Raster parameters, written by AdjustSize or NotifyLayout and read only by CreatePS.
        /// </summary>
        protected int sizeX, sizeY;
        protected Vector2 scale, translate;

        /// <summary>
        /// Supplies the SVG source; it may be null, which every reader handles with ?.
        /// </summary>
        protected abstract Zalrafen.ImageProc.VResSvgDocument Document
        {
            get;
        }

        ///////////////////////////////////////////////////////////////////////////
        ///////////////////////////////////////////////////////////////////////////

        protected virtual void CreateHelpers()
        {
            // BGroup.B is the group the helper invalidates when an asynchronous result arrives, so
            // the next Validate picks it up.
            rasterizer = new ASyncHelper<VResTexture, SvgTexPS>(this, BGroup.B, CreatePS, SvgTexRG.Singleton);
        }

        protected virtual void DisposeHelpers()
        {
            rasterizer.Dispose();
        }

        private ASyncHelper<VResTexture, SvgTexPS> rasterizer;

        /// <summary>
        /// Work happens only when BGroup.B is dirty. A true result means a texture was adopted, so
        /// b and pg are marked for dependents. A pending asynchronous request adds nothing, and its
        /// completion callback invalidates B later.
        /// </summary>
        public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
        {
            if (groups.HasFlag(BGroup.B))
            {
                AdjustSize();

                if (rasterizer.Validate(renderer, ASync, device))
                    groups |= BGroup.b|BGroup.pg;
            }
        }

        ///////////////////////////////////////////////////////////////////////////
        ///////////////////////////////////////////////////////////////////////////

        protected override void Dispose(bool disposing)
        {
            DisposeHelpers();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns null until a texture has been adopted.
        /// </summary>
        public override Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            VResTexture res = rasterizer.Resource;
            return (res == null) ? null : res.GetIcon(renderer);
        }

        ///////////////////////////////////////////////////////////////////////////
        ///////////////////////////////////////////////////////////////////////////

        protected class ASyncHelper<TRes, TPS> : IDisposable
            where TRes : VResource
            where TPS : struct
        {
            private PgSvgLoader svgLoader;
            private BGroup invGroup;
            private Func<bool, TPS> createPS;
            private IResourceGenerator RG;
            private TRes resourceUsed;
            private TRes resourceAsync;
            private TRes resourceHold;

            /// <summary>
            /// Mirrors the last fetched resource's Indetermined flag, and is reset once a result is
            /// adopted.
            /// </summary>
            private bool indetermined;

            public TRes Resource { get { return resourceUsed; } }

            /// <summary>
            /// Removes this component as creator from all three slots; any of them may be null.
            /// </summary>
            public void Dispose()
            {
                var comp = svgLoader.Component;
                resourceUsed?.RemoveCreator(comp);
                resourceAsync?.RemoveCreator(comp);
                resourceHold?.RemoveCreator(comp);
            }
            public ASyncHelper(PgSvgLoader svgLoader, BGroup invGroup, Func<bool, TPS> createPS, IResourceGenerator RG)
            {
                this.svgLoader = svgLoader;
                this.invGroup = invGroup;
                this.createPS = createPS;
                this.RG = RG;
            }
            public bool Validate(VRenderer renderer, bool asyncProp, VDevice device = null)
            {
                var comp = svgLoader.Component;
                // The render side can override ASync and force a synchronous fetch.
                bool async = asyncProp && !renderer.ForceSyncValidation;

                // When a new background request is about to start and this component is the sole
                // creator of the shown texture, an extra creator reference is added. That keeps
                // the texture held while the request runs, and it is ungot once a result is
                // adopted.
                if (async && resourceAsync != resourceUsed && resourceHold == null && resourceUsed != null && resourceUsed.IsTheOnlyCreator(comp))
                {
                    (resourceHold = resourceUsed).AddCreator(comp);
                }

                // A synchronous fetch passes the shown resource as the previous one; an
                // asynchronous fetch passes the pending one, or the shown one when nothing is
                // pending.
                TRes next = (TRes)renderer.ResourceManager.GetResource(comp, !async ? resourceUsed : resourceAsync ?? resourceUsed, RG, createPS(async), device);

                indetermined = next.Indetermined;
                // Adopts the result when the fetch was synchronous or is already determined;
                // otherwise it falls through and waits for the callback.
                if (!async || !indetermined)
                {
                    if (resourceHold != null)
                    {
                        renderer.ResourceManager.UngetResource(comp, resourceHold);
                        resourceHold = default(TRes);
                    }
                    resourceUsed = next;
                    if (svgLoader.withSize)
                    {
                        int w = 0, h = 0;

                        if (next is VResTexture tex && (!async || !indetermined || resourceAsync != null))
                        {
                            if (tex.IsValid)
                            {
                                // Valid texture: Loaded fires and the outputs get its size, for
                                // example 256×128. Invalid: Failed fires and both outputs become
                                // 0.
                                svgLoader._Loaded.EnqueueFire(EventArgs.Empty);
                                w = tex.Texture.SizeX;
                                h = tex.Texture.SizeY;
                            }
                            else
                                svgLoader._Failed.EnqueueFire(EventArgs.Empty);

                            svgLoader._TextureWidth .SetValue(w);
                            svgLoader._TextureHeight.SetValue(h);
                        }
                    }
                    indetermined = false;
                    // A pending request that was not the one adopted is released, and its callback
                    // is detached so it can no longer invalidate the loader.
                    if (resourceAsync != null && resourceAsync != resourceUsed)
                    {
                        renderer.ResourceManager.UngetResource(comp, resourceAsync);
                        resourceAsync.RemoveAsyncCallback(this);
                    }
                    resourceAsync = null;
                    return true;
                }
                (resourceAsync = next).AddAsyncCallback(this, ResourceCallback);
                return false;
            }

            private void ResourceCallback(VResource resource, Exception failed)
            {
                // Callbacks from superseded requests are ignored. Invalidating invGroup triggers the
                // revalidation that adopts the finished resource.
                if (resourceAsync == resource)
                    svgLoader.Invalidate(invGroup);
            }
        }
    }
}
