/*
 * Defines four render-graph nodes: one copies the current render target into a texture it
 * publishes as output, and three narrow the device's replay filter or clip plane mask while the
 * subtree below them is set up. Each node keeps its editable settings in V-typed properties tagged
 * with a BGroup. ValidateComponent2 copies them into plain private fields when their group is
 * invalid, and the rendering calls read only those copies. The filter nodes save device state in
 * SetupAbs and write it back in RestoreAbs, so each restore depends on the values saved by the
 * setup before it. Serialize writes a version and then the properties in a fixed order, which
 * Deserialize must read back in the same order.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Gfx;
using System;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Kernel.Layers;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Engine;
using System.ComponentModel;

namespace Zalrafen.Basics
{
    #region Render Snapshot Node
    /// <summary>
    /// Captures what has been rendered so far into a texture sized to the layout's render
    /// rectangle. The node also publishes that texture's width and height as bindable outputs. The
    /// texture is owned by a nested render-time object, and this node only republishes it through
    /// UpdateTexture.
    /// </summary>
    [MetaData]
    public class RenderSnapshotNode : VSingleLinkable
    {
        //--- Inputs ---
        protected VBoolean _Mipmaps;
        /// <summary>
        /// Flag if Mipmaps should be generated or not
        /// </summary>
        [Sort(11), VCategory("Misc"), DefaultValue(false)]
        public bool Mipmaps { get { return _Mipmaps.Value; } set { _Mipmaps.SetValue(value); } }

        /// <summary>
        /// Copy of Mipmaps taken in ValidateComponent2. The nested render object reads this copy,
        /// not the property, when it decides whether to recreate the texture.
        /// </summary>
        public bool mipmaps;

        //--- Outputs ---
        protected VResourceProperty _Texture;
        /// <summary>
        /// The created texture
        /// </summary>
        [Sort(21), VCategory("Texture"), VBindable(VBindableSupport.Source)]
        public VResTexture Texture { get { return (VResTexture)_Texture.Value; } }

        /// <summary>
        /// Filled in only by UpdateTexture. Stays 0 until a texture exists, and goes back to 0 when
        /// a null texture is published.
        /// </summary>
        protected VInt32 _TextureWidth;
        /// <summary>
        /// Texture width in pixels
        /// </summary>
        [Sort(22), VCategory("Texture"), VBindable(VBindableSupport.Source)]
        public int TextureWidth { get { return _TextureWidth.Value; } set { _TextureWidth.SetValue(value); } }

        protected VInt32 _TextureHeight;
        /// <summary>
        /// Texture height in pixels
        /// </summary>
        [Sort(23), VCategory("Texture"), VBindable(VBindableSupport.Source)]
        public int TextureHeight { get { return _TextureHeight.Value; } set { _TextureHeight.SetValue(value); } }

        /// <summary>
        /// Group C is included so that the invalidation UpdateTexture raises reaches
        /// ValidateComponent2 for this node.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.A | BGroup.B | BGroup.C | BGroup.PG; } }

        /// <summary>
        /// Publishes a texture and its size on the output properties, for example 1920 and 1080 for
        /// a 1920x1080 texture, or 0 and 0 for null. Invalidating C makes ValidateComponent2 add
        /// group a, the group the outputs were created in, so bound consumers revalidate.
        /// </summary>
        protected void UpdateTexture(Zalrafen.Kernel.Gfx.VResTexture tex)
        {
            int sx = 0;
            int sy = 0;

            if (tex != null)
            {
                sx = tex.Texture.Info.SizeX;
                sy = tex.Texture.Info.SizeY;
            }
            _Texture.Value = tex;
            this.TextureWidth = sx;
            this.TextureHeight = sy;

            this.Invalidate(BGroup.C);
        }

        public RenderSnapshotNode(VSite site, string name)
            : base(site, name)
        {
            // The input belongs to group A and the three outputs to group a. ValidateComponent2
            // relies on this split.
            _Mipmaps = new VBoolean(BGroup.A, (VComponent)this, false);
            _Texture = new VResourceProperty(BGroup.a, (VComponent)this, typeof(Zalrafen.Kernel.Gfx.VResTexture));
            _TextureWidth = new VInt32(BGroup.a, (VComponent)this, 0);
            _TextureHeight = new VInt32(BGroup.a, (VComponent)this, 0);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 1 here must match the ReadVersion(1) in Deserialize. The four Write calls
            // below must stay in the same order as the four ReadObject calls there.
            serializer.WriteVersion(1, Zalrafen6.V6_05, "Render Snapshot");

            //--- Inputs ---
            serializer.Write(_Mipmaps);

            //--- Outputs ---
            serializer.Write(_Texture);
            serializer.Write(_TextureWidth);
            serializer.Write(_TextureHeight);
        }

        /// <summary>
        /// Replaces the property objects built by the constructor with the stored ones, read in the
        /// order Serialize wrote them.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            //--- Inputs ---
            _Mipmaps = (VBoolean)deserializer.ReadObject();

            //--- Outputs ---
            _Texture = (VResourceProperty)deserializer.ReadObject();
            _TextureWidth = (VInt32)deserializer.ReadObject();
            _TextureHeight = (VInt32)deserializer.ReadObject();
        }

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);
        }

        /// <summary>
        /// A change in A or PG refreshes the mipmaps copy and invalidates recording on the
        /// render-side nodes, so Setup runs again and can recreate the texture. A change in C,
        /// raised by UpdateTexture, is widened to include group a so the output properties are
        /// revalidated. The widened group set is what gets returned.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & (BGroup.A | BGroup.PG)) != 0)
            {
                this.mipmaps = Mipmaps;
                if (absNodes != null)
                    absNodes.Invalidate(AbsGroup.Recording);
            }

            if ((groups & BGroup.C) != 0)
            {
                groups |= BGroup.a;
            }

            return groups;
        }


        /// <summary>
        /// Each render-side node keeps a back reference to this node so Setup can read mipmaps and
        /// call UpdateTexture.
        /// </summary>
        protected override AbsNodeBase CreateAbsNode()
        {
            return new ABS(this);
        }

        #region ABS stuff

        /// <summary>
        /// Render-time side of the snapshot node. It passes viewport and camera queries on to
        /// Viewport and Camera, and in Setup it creates or reuses the output texture and copies the
        /// current target into it.
        /// </summary>
        private class ABS : AbsNode, IAbsViewport, IAbsCamera
        {
            private RenderSnapshotNode rootNode;

            private IntPtr TexturePtr = IntPtr.Zero;
            private TextureHandle TextureHandle = TextureHandle.Null;

            /// <summary>
            /// Cached output texture, together with the mip setting it was created with. Setup
            /// compares both against the current request to decide whether a new texture is needed.
            /// </summary>
            private VResTexture OutputTex;
            private bool OutputTexMipmaps;

            public ABS(RenderSnapshotNode rn) : base(rn)
            {
                rootNode = rn;
            }

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
            }

            public Viewport RootViewport { get { return Viewport.RootViewport; } }
            public Viewport ViewportD3D { get { return Viewport.ViewportD3D; } }
            public Viewport GetViewport(VDevice device, bool inClusterSpace = false)
            { return Viewport.GetViewport(device, inClusterSpace); }
            public void ApplyViewport(VDevice device) { Viewport.ApplyViewport(device); }
            public bool Cleared { get { return Viewport.Cleared; } set { Viewport.Cleared = value; } }
            public LayoutEngine Layoutengine { get { return Viewport.Layoutengine; } }
            bool IAbsCamera.isUnitPixels { get { return Camera.isUnitPixels; } }

            /// <summary>
            /// Size comes from the layout's render rectangle. The format starts at 8 bits per
            /// channel and is replaced according to the bits-per-channel part of the 3D root's
            /// G-buffer spec. For example, with a 1920x1080 rectangle and Bpc16_Float, the texture
            /// is 1920x1080 A16B16G16R16_F. If no 3D root is found, R8G8B8A8 is kept.
            /// </summary>
            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                int sx = Layoutengine.renderRect.SizeX;
                int sy = Layoutengine.renderRect.SizeY;
                Zalrafen.Kernel.Engine.PixelFormat fmt = PixelFormat.R8G8B8A8;

                Layer3DRoot l3dr = GetLayer3DRoot(this, true);
                if (l3dr != null)
                {
                    RenderRequirements rr = l3dr.GetRenderRequirements();

                    IppGBufferSpec rs = Layer3DRoot.SpecFromReq(rr, null, out bool _);
                    {
                        switch (rs & IppGBufferSpec.BpcMask)
                        {
                            case IppGBufferSpec.Bpc10: fmt = PixelFormat.R10G10B10A2; break;
                            case IppGBufferSpec.Bpc16_Float: fmt = PixelFormat.A16B16G16R16_F; break;
                            case IppGBufferSpec.Bpc32_Float: fmt = PixelFormat.A32B32G32R32_F; break;
                            default: fmt = PixelFormat.R8G8B8A8; break;
                        }
                    }
                }

                // A new texture is requested only when there is none yet, or when its width,
                // height, format or mip setting differs from the current one. Resizing from
                // 1280x720 to 1920x1080 triggers a request, while an unchanged frame reuses the
                // cached texture.
                if ((OutputTex == null) || OutputTex.Texture.Info.SizeX != sx || OutputTex.Texture.Info.SizeY != sy || OutputTex.Texture.Info.Format != fmt || OutputTexMipmaps != rootNode.mipmaps)
                {
                    OutputTexMipmaps = rootNode.mipmaps;
                    CreateTexturePara cr = new CreateTexturePara();
                    cr.Flags = CreateTextureFlag.DynamicRenderTarget;
                    cr.SizeX = sx;
                    cr.SizeY = sy;
                    cr.Format = fmt;
                    // One level means no mip chain. When mipmaps are on, 0 levels is combined with
                    // Autogenerate.
                    cr.Mipmaps = 1;
                    if (OutputTexMipmaps)
                    {
                        cr.Mipmaps = 0;
                        cr.Flags |= CreateTextureFlag.Autogenerate;
                    }

                    // The previous texture is passed in with creation parameters keyed by the
                    // node's ID, and the result is published through UpdateTexture.
                    OutputTex = (VResTexture)renderer.ResourceManager.GetResource(rootNode, OutputTex, CreateTextureRG.Singleton,
                        new CreateTexturePS(cr, rootNode.ID), device);

                    rootNode.UpdateTexture(OutputTex);
                }

                // The copy into the texture runs on every Setup call, whether or not the texture
                // was just recreated.
                if ((OutputTex != null))
                {
                    EngineApi.CopyTarget(OutputTex.Texture.Handle);
                }
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
            }
        }
        #endregion
    }
    #endregion Render Snapshot Node

    #region Mirror Filter Node
    /// <summary>
    /// Limits replay to one of four mirror filter bits under a chosen condition. Depending on
    /// UseClipPlane, it either clears or sets that mirror's clip plane bits in the device mask. The
    /// display name is derived from Select and cannot be edited.
    /// </summary>
    [MetaData]
    public class MirrorFilter : VSingleLinkable
    {
        protected VInt32 _Select;
        [Sort(10, 1), VCategory("Filter"), VisualAttribute(VisualFlag.RepaintAll), DefaultValue(FilterEnum.A)]
        public FilterEnum Select { get { return (FilterEnum)_Select.Value; } set { _Select.SetValue((int)value); } }

        protected VInt32 _Condition;
        [Sort(11, 1), VCategory("Filter"), VisualAttribute(VisualFlag.RepaintAll), DefaultValue(MirrorCondition.BeforeMirror)]
        public MirrorCondition Condition { get { return (MirrorCondition)_Condition.Value; } set { _Condition.SetValue((int)value); } }

        protected VBoolean _UseClipPlane;
        [Sort(12, 1), VCategory("Filter"), VisualAttribute(VisualFlag.RepaintAll), DefaultValue(true)]
        public bool UseClipPlane { get { return _UseClipPlane.Value; } set { _UseClipPlane.SetValue(value); } }

        protected override BGroup InputGroups { get { return BGroup.A; } }

        public override bool CanChangeName { get { return false; } }
        /// <summary>
        /// Yields names such as "MirrorFilterA" or "MirrorFilterD"; assigned values are discarded.
        /// </summary>
        public override string Name { get { return $"MirrorFilter{Select}"; } set { /* NOTHING */ } }

        /// <summary>
        /// State saved by SetupAbs for RestoreAbs. OldClipPlaneMask is null when no clip plane
        /// change was made.
        /// </summary>
        private ReplayFilter OldFilterMask, OldFilterValue;
        private byte? OldClipPlaneMask;
        private ReplayFilterChange condition;
        private int select;
        private bool useclipplane;

        /// <summary>
        /// Each value is used as a shift count, so A to D map to filter bits 1, 2, 4 and 8.
        /// </summary>
        public enum FilterEnum
        {
            A = 0, B = 1, C = 2, D = 3
        }
        /// <summary>
        /// SetupAbs casts these values straight to ReplayFilterChange, so each number must match
        /// the member of that enum it is meant to select.
        /// </summary>
        public enum MirrorCondition
        {
            Always = 0,
            BehindMirror = 1,
            BeforeMirror = 2
        }

        public MirrorFilter(VSite site, string name)
            : base(site, name)
        {
            // All three settings are in group A, which is this node's only input group.
            _Select = new VInt32(BGroup.A, this, 0) { Favored = true };
            _Condition = new VInt32(BGroup.A, this, (int)MirrorCondition.BeforeMirror) { Favored = true };
            _UseClipPlane = new VBoolean(BGroup.A, this, true) { Favored = true };
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Select);
            serializer.Write(_Condition);
            serializer.Write(_UseClipPlane);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Select = (VInt32)deserializer.ReadObject();
            _Condition = (VInt32)deserializer.ReadObject();
            _UseClipPlane = (VBoolean)deserializer.ReadObject();
        }

        /// <summary>
        /// Copies the settings only when group A is invalid. Otherwise the copies from the last
        /// validation stay in use.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                select = (int)Select;
                condition = (ReplayFilterChange)(int)Condition;
                useclipplane = UseClipPlane;
            }
            return groups;
        }

        /// <summary>
        /// Saves the current filter mask and value, then applies bit 1 shifted by the selected
        /// index, for example 4 for C, with the chosen condition. The clip plane mask is only
        /// touched when the index is inside the device's mirror clip plane table. Outside that
        /// range OldClipPlaneMask stays null and RestoreAbs leaves the mask alone.
        /// </summary>
        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            OldFilterMask = device.GfxState.ReplayFilterMask;
            OldFilterValue = device.GfxState.ReplayFilterValue;

            ReplayFilter f = (ReplayFilter)(1 << select);
            device.GfxState.ChangeReplayFilter(f, condition);

            OldClipPlaneMask = null;
            if (select >= 0 && select < device.GfxStateTracker.MirrorClipPlaneFilter.Length)
            {
                OldClipPlaneMask = device.GfxState.ClipPlaneMask;
                // With mask 0b111 and table entry 0b010, true gives 0b101 (bits cleared) and false
                // gives 0b111 (bits set). The result is narrowed back to a byte.
                if (useclipplane)
                    device.GfxState.ClipPlaneMask = (byte)(device.GfxState.ClipPlaneMask & ~device.GfxStateTracker.MirrorClipPlaneFilter[select]);
                else
                    device.GfxState.ClipPlaneMask = (byte)(device.GfxState.ClipPlaneMask | device.GfxStateTracker.MirrorClipPlaneFilter[select]);
            }

            return true;
        }

        /// <summary>
        /// Writes back the filter mask and value saved by the last SetupAbs, and the clip plane
        /// mask only if one was saved.
        /// </summary>
        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            device.GfxState.ReplayFilterMask = OldFilterMask;
            device.GfxState.ReplayFilterValue = OldFilterValue;

            if (OldClipPlaneMask != null)
                device.GfxState.ClipPlaneMask = OldClipPlaneMask.Value;
        }
    }
    #endregion

    #region Cubemap Filter Node
    /// <summary>
    /// Limits replay to one of two cubemap filter bits under a chosen condition, without touching
    /// clip planes. The display name follows Select.
    /// </summary>
    [MetaData]
    public class CubemapFilter : VSingleLinkable
    {
        protected VInt32 _Select;
        [Sort(10, 1), VCategory("Filter"), VisualAttribute(VisualFlag.RepaintAll), DefaultValue(FilterEnum.A)]
        public FilterEnum Select { get { return (FilterEnum)_Select.Value; } set { _Select.SetValue((int)value); } }

        protected VInt32 _Condition;
        [Sort(11, 1), VCategory("Filter"), VisualAttribute(VisualFlag.RepaintAll), DefaultValue(MirrorCondition.Outside)]
        public MirrorCondition Condition { get { return (MirrorCondition)_Condition.Value; } set { _Condition.SetValue((int)value); } }

        protected override BGroup InputGroups { get { return BGroup.A; } }

        public override bool CanChangeName { get { return false; } }
        public override string Name { get { return $"CubemapFilter{Select}"; } set { /* NOTHING */ } }

        private ReplayFilter OldFilterMask, OldFilterValue;
        private ReplayFilterChange condition;
        private int select;

        public enum FilterEnum
        {
            A = 0, B = 1
        }
        /// <summary>
        /// Cast directly to ReplayFilterChange in ValidateComponent2, so the numbers must line up
        /// with that enum.
        /// </summary>
        public enum MirrorCondition
        {
            Always = 0,
            InReflection = 1,
            Outside = 2
        }

        public CubemapFilter(VSite site, string name)
            : base(site, name)
        {
            _Select = new VInt32(BGroup.A, this, 0) { Favored = true };
            _Condition = new VInt32(BGroup.A, this, (int)MirrorCondition.Outside) { Favored = true };
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Select);
            serializer.Write(_Condition);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Select = (VInt32)deserializer.ReadObject();
            _Condition = (VInt32)deserializer.ReadObject();
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                select = (int)Select;
                condition = (ReplayFilterChange)(int)Condition;
            }
            return groups;
        }

        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            OldFilterMask = device.GfxState.ReplayFilterMask;
            OldFilterValue = device.GfxState.ReplayFilterValue;

            // Shifting 16 gives bit 16 for A and 32 for B, above the bits 1 to 8 that MirrorFilter
            // uses.
            ReplayFilter f = (ReplayFilter)(16 << select);
            device.GfxState.ChangeReplayFilter(f, condition);
            return true;
        }

        /// <summary>
        /// Relies on the mask and value saved by the preceding SetupAbs.
        /// </summary>
        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            device.GfxState.ReplayFilterMask = OldFilterMask;
            device.GfxState.ReplayFilterValue = OldFilterValue;
        }
    }
    #endregion

    #region ClipPlane Filter Node
    /// <summary>
    /// Clears or sets the clip plane bits of one of four entries in the device's clip plane table,
    /// without changing the replay filter. The display name follows Select.
    /// </summary>
    [MetaData]
    public class ClipPlaneFilter : VSingleLinkable
    {
        protected VInt32 _Select;
        [Sort(10, 1), VCategory("Filter"), VisualAttribute(VisualFlag.RepaintAll), DefaultValue(FilterEnum.A)]
        public FilterEnum Select { get { return (FilterEnum)_Select.Value; } set { _Select.SetValue((int)value); } }

        protected VBoolean _UseClipPlane;
        [Sort(12, 1), VCategory("Filter"), VisualAttribute(VisualFlag.RepaintAll), DefaultValue(true)]
        public bool UseClipPlane { get { return _UseClipPlane.Value; } set { _UseClipPlane.SetValue(value); } }

        protected override BGroup InputGroups { get { return BGroup.A; } }

        public override bool CanChangeName { get { return false; } }
        public override string Name { get { return $"ClipPlaneFilter{Select}"; } set { /* NOTHING */ } }

        private ReplayFilter OldFilterMask, OldFilterValue;
        private byte? OldClipPlaneMask;
        private bool useclipplane;
        private int select;

        public enum FilterEnum
        {
            A = 0, B = 1, C = 2, D = 3
        }

        public ClipPlaneFilter(VSite site, string name)
            : base(site, name)
        {
            _Select = new VInt32(BGroup.A, this, 0) { Favored = true };
            _UseClipPlane = new VBoolean(BGroup.A, this, true) { Favored = true };
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Select);
            serializer.Write(_UseClipPlane);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            _Select = (VInt32)deserializer.ReadObject();
            _UseClipPlane = (VBoolean)deserializer.ReadObject();
        }

        /// <summary>
        /// Copies Select and UseClipPlane only when group A is invalid.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                select = (int)Select;
                useclipplane = UseClipPlane;
            }
            return groups;
        }

        /// <summary>
        /// The replay filter mask and value are saved even though this node does not change them,
        /// and RestoreAbs writes both back. The clip plane mask is saved and changed only when the
        /// index passes the range check. Otherwise OldClipPlaneMask stays null.
        /// </summary>
        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            OldFilterMask = device.GfxState.ReplayFilterMask;
            OldFilterValue = device.GfxState.ReplayFilterValue;

            OldClipPlaneMask = null;
            if (select >= 0 && select < device.GfxStateTracker.MirrorClipPlaneFilter.Length)
            {
                OldClipPlaneMask = device.GfxState.ClipPlaneMask;
                if (useclipplane)
                    device.GfxState.ClipPlaneMask = (byte)(device.GfxState.ClipPlaneMask & ~device.GfxStateTracker.ClipPlaneFilter[select]);
                else
                    device.GfxState.ClipPlaneMask = (byte)(device.GfxState.ClipPlaneMask | device.GfxStateTracker.ClipPlaneFilter[select]);
            }
            return true;
        }

        /// <summary>
        /// The clip plane mask is restored only when SetupAbs saved one. The replay filter values
        /// are always written back.
        /// </summary>
        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            device.GfxState.ReplayFilterMask = OldFilterMask;
            device.GfxState.ReplayFilterValue = OldFilterValue;

            if (OldClipPlaneMask != null)
                device.GfxState.ClipPlaneMask = OldClipPlaneMask.Value;
        }
    }
    #endregion

}
