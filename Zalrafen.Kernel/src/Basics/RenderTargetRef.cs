/*
 * RenderTargetRef redirects rendering of its subtree into the texture of a referenced
 * render-target resource, with an optional depth-stencil, during the first render pass. Changes to
 * its properties and device events invalidate group A. ValidateComponent2 then caches the colour
 * and depth-stencil textures and invalidates the viewport and render setup of the nested ABS node.
 * ABS.Setup binds those textures, saves the device's viewport-nesting state and pushes itself as
 * viewport, projection and view provider. ABS.Restore generates mipmaps and pops the same state
 * before putting the saved values back. PSGlobalTexture and RGGlobalTexture build texture
 * resources that wrap engine textures looked up by a DeviceTexResource id.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Sys;

using Zalrafen.Kernel.MetaData;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using IGlobalComponent = Zalrafen.Kernel.CModel.IGlobalComponent;

namespace Zalrafen.Basics
{
    #region Docu

    #endregion
    /// <summary>
    /// Node whose two properties both sit in BGroup.A, so any edit ends up in the BGroup.A branch
    /// of ValidateComponent2.
    /// </summary>
    [MetaDataAttribute()]
    public class RenderTargetRef : VSingleLinkable,
        IBBSumBlocker, IGlobalComponent, IManagedCategories
    {
        /// <summary>
        /// Accepts only VResTextureDepthStencil resources (type given at construction), which
        /// ValidateComponent2 and ABS.Setup rely on when casting Value.
        /// </summary>
        protected VResourceProperty _RenderTarget;
        /// <summary>
        /// Category order handed out by GetSortedCats; the strings must match the VCategory names
        /// used on the properties below.
        /// </summary>
        [Localizable( false )]
        private static readonly string[] SORTED = new string[] {
            "RenderTarget",
            "RenderMode"
        };

        /// <summary>
        /// Holds a YesNo as an int; ABS.RenderSetupFlags switches on the raw value rather than
        /// going through the ScreenAligned property.
        /// </summary>
        private VInt32 _ScreenAligned;

        protected override BGroup InputGroups
        {
            get { return BGroup.A; }
        }

        public RenderTargetRef( VSite site, string name )
            :
            base( site, name )
        {
            _RenderTarget = new VResourceProperty( BGroup.A, this, typeof( VResTextureDepthStencil ) );
            _RenderTarget.Favored = true;
            _ScreenAligned = new VInt32( BGroup.A, this, 0 );
        }

        #region RenderTarget

        [VCategory( "RenderTarget" )]
        [VBindable()]
        public VResTexture RenderTarget
        {
            // The cast is to the base VResTexture, so callers see any VResTextureDepthStencil as a
            // plain texture.
            get { return (VResTexture)_RenderTarget.Value; }
            set { _RenderTarget.SetValue( value ); }
        }

        #endregion
        #region RenderMode

        [VCategory( "RenderMode" )]
        [DefaultValue( YesNo.Inherit )]
        [Sort( 1, 0 )]
        public YesNo ScreenAligned
        {
            // The stored int is cast straight back to YesNo, so the setter and getter round-trip
            // any enum value.
            get { return (YesNo)_ScreenAligned.Value; }
            set { _ScreenAligned.SetValue( (int)value ); }
        }

        #endregion

        /// <summary>
        /// Writes the version and then the two properties; Deserialize must read them back in
        /// exactly this order.
        /// </summary>
        protected override void Serialize( ISerializer serializer, StreamingContext context )
        {
            base.Serialize( serializer, context );
            serializer.WriteVersion( 3 );
            serializer.Write( _RenderTarget );
            serializer.Write( _ScreenAligned );
        }

        protected override void Deserialize( IDeserializer deserializer, StreamingContext context )
        {
            base.Deserialize( deserializer, context );
            deserializer.ReadVersion( 3 );
            // The fields are replaced by the deserialized objects, so the instances created in the
            // constructor are discarded.
            _RenderTarget = (VResourceProperty)deserializer.ReadObject();
            _ScreenAligned = (VInt32)deserializer.ReadObject();
        }

        /// <summary>
        /// Cached by ValidateComponent2 and read by ABS; if the resource is null or invalid, the
        /// previous values are kept.
        /// </summary>
        private bool withDS;
        private VTexture rt;
        private VTexture ds;
        protected override BGroup ValidateComponent2( VRenderer renderer, VDevice device, BGroup groups )
        {
            if ( ( groups & BGroup.A ) != 0 )
            {
                var vrt = _RenderTarget.Value as VResTextureDepthStencil;
                if ( vrt != null && vrt.IsValid )
                {

                    rt = vrt.RenderTarget;
                    ds = vrt.DepthStencil;
                    // Decides whether ABS.Setup binds the colour target alone or together with the
                    // depth-stencil.
                    withDS = ds != null;

                }
                // absNodes is only present once an ABS node exists, so the first validation can
                // run without one.
                if ( absNodes != null )
                {
                    // Makes ABS.Validate2 recompute its viewport from the possibly resized target
                    // and refresh its render setup.
                    absNodes.Invalidate( AbsGroup.Viewport | AbsGroup.RenderSetup );
                }
            }

            return groups;
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            // The ABS constructor reads rt immediately, so the viewport starts at the target's
            // size when one is already cached.
            return new ABS( this );
        }

        #region IBBSumBlocker

        /// <summary>
        /// Abstract render node that makes the referenced texture the active target and supplies
        /// viewport, projection and view for everything rendered beneath it.
        /// </summary>
        private class ABS : AbsNode, IAbsViewport, IAbsProjection, IAbsView, IAbsRenderSetup
        {
            RenderTargetRef rendertarget;
            Viewport viewport;
            /// <summary>
            /// Reset to false in Setup so the first ApplyViewport clears the target; once true,
            /// later applies leave the content alone.
            /// </summary>
            bool VP_Cleared = false;

            /// <summary>
            /// Device viewport state captured in Setup and written back at the end of Restore, so
            /// nesting works when targets are stacked.
            /// </summary>
            bool saveNestedViewport;
            Viewport saveResultViewport;
            public ABS( RenderTargetRef rendertarget )
                : base( rendertarget )
            {
                this.rendertarget = rendertarget;
                // Without a live target the viewport stays a default struct until Validate2 fills
                // it in.
                if ( rendertarget.rt != null && !rendertarget.rt.Disposed )
                {
                    viewport.X = 0;
                    viewport.Y = 0;
                    viewport.Width = rendertarget.rt.SizeX;
                    viewport.Height = rendertarget.rt.SizeY;
                }

            }

            /// <summary>
            /// Recomputes only what is flagged. Inactive nodes copy the parent viewport; active
            /// ones cover the whole target, so a 1024x512 texture gives (0, 0, 1024, 512).
            /// </summary>
            protected override void Validate2( VRenderer renderer, VDevice device, bool manualBlocked )
            {
                if ( !manualBlocked )
                {
                    if ( ( InvalidGroups & AbsGroup.InactiveViewport ) != 0 )
                    {
                        if ( Inactive )
                        {
                            viewport = Viewport.GetViewport( device );
                        }
                        else if ( rendertarget.rt != null && !rendertarget.rt.Disposed )
                        {
                            viewport.X = 0;
                            viewport.Y = 0;
                            viewport.Width = rendertarget.rt.SizeX;
                            viewport.Height = rendertarget.rt.SizeY;

                        }
                        InvalidateViewport();
                    }
                    if ( ( InvalidGroups & AbsGroup.InactiveProjection ) != 0 )
                    {
                        InvalidateProjection();
                    }
                    // A view change also invalidates the projection, because projections may
                    // depend on the view.
                    if ( ( InvalidGroups & AbsGroup.InactiveView ) != 0 )
                    {
                        InvalidateView();
                        InvalidateProjection();
                    }
                }
            }
            /// <summary>
            /// True only between Setup and Restore in pipe mode with ClusteredLogAdaption; it makes
            /// RenderSetupFlags pick SubViewport instead of Ortho for ScreenAligned=No.
            /// </summary>
            private bool modifySubVPProjection;
            /// <summary>
            /// Returns true only after it has pushed the target and view state; Restore undoes this
            /// under the same rt check.
            /// </summary>
            protected override bool Setup( VRenderer renderer, VDevice device, VRenderContext context )
            {
                // only first pass:
                if ( MachineManager.LocalInternal[rendertarget.Site.PipeIndexPositive].RenderSetup.CurrentPassIndex >= 1 ) return false;

                // Reads the machine for this site's pipe index to decide whether sub-viewport
                // projection applies.
                if ( MachineManager.LocalInternal[rendertarget.Site.PipeIndexPositive].RenderSetupMode == VRenderSetupMode.PipeMode &&
                    MachineManager.LocalInternal[rendertarget.Site.PipeIndexPositive].GetActiveMachineRenderTechnique() == VRenderSetupTechnique.ClusteredLogAdaption
                    )
                {
                    modifySubVPProjection = true;
                }

                if ( rendertarget.rt != null && !rendertarget.rt.Disposed )
                {
                    var vrt = rendertarget._RenderTarget.Value as VResTextureDepthStencil;
                    // Flags the resource, so NeedCopy is set on every frame this node renders into
                    // it.
                    if ( vrt != null ) vrt.NeedCopy = true;

                    if ( rendertarget.withDS )
                    {
                        device.VRS.RenderTarget.Setup( rendertarget.rt, rendertarget.ds );
                    }
                    else
                    {
                        device.VRS.RenderTarget.Setup( rendertarget.rt );
                    }

                    // The target is applied before the viewport is pushed, so the clear in
                    // ApplyViewport hits the new target.
                    device.VRS.RenderTarget.Apply( false );

                    // The device values are saved before being overwritten, so Restore can bring
                    // back the outer target's viewport.
                    saveNestedViewport = device.IsViewportNested;
                    saveResultViewport = device.ResultViewport;
                    device.IsViewportNested = true;
                    device.ResultViewport = viewport;

                    // Makes sure this pass starts with a clear of the freshly bound target.
                    VP_Cleared = false;
                    // Pushes this node as provider; the device calls back into ApplyViewport,
                    // ApplyProjection and ApplyView.
                    device.VRS.Viewport.Setup( this );
                    device.VRS.Projection.Setup( this );
                    device.VRS.View.Setup( this );

                    return true;
                }
                return false;
            }

            internal Zalrafen.Kernel.Layers.LayoutEngine _layoutEngine = new Zalrafen.Kernel.Layers.LayoutEngine();

            protected override void Restore( VRenderer renderer, VDevice device, Zalrafen.Kernel.Gfx.VRenderContext context )
            {

                // only first pass:
                if ( MachineManager.LocalInternal[rendertarget.Site.PipeIndexPositive].RenderSetup.CurrentPassIndex >= 1 ) return;

                // Cleared before the pass check below would matter, so the pipe-mode flag never
                // outlives the frame that set it.
                modifySubVPProjection = false;
                if ( rendertarget.rt != null && !rendertarget.rt.Disposed )
                {
                    // VP_Cleared is set before Viewport.Apply, so that apply does not clear away
                    // the scene before the boxes are drawn over it.
                    if ( ( renderer.RenderFlags & VRenderFlags.ShowBoundingBoxes ) != 0 )
                    {
                        VP_Cleared = true;
                        device.VRS.Viewport.Apply( false );
                        device.RenderAbsBoundingBoxes( device, this );
                    }

                    if ( ( renderer.InRendererEditModeFlags & VRendererEditModeFlags.EditModeActive ) != 0 )
                    {
                        device.RenderSceneEditingOverlay( this );
                    }

                    // Mipmaps are built on the texture still on top, before Restore pops it.
                    var rtop = device.VRS.RenderTarget.GetTopRenderTarget();
                    if ( rtop != null ) EngineApi.GenerateMipmapsDX11( rtop.Handle.Handle, 0 );
                    // Pops happen in the reverse of the Setup order: target first, then viewport,
                    // projection and view, then the saved device fields.
                    device.VRS.RenderTarget.Restore();
                    device.VRS.RenderTarget.Apply( false );

                    device.VRS.Viewport.Restore();
                    device.VRS.Projection.Restore();
                    device.VRS.View.Restore();

                    device.ResultViewport = saveResultViewport;
                    device.IsViewportNested = saveNestedViewport;
                }
            }



            #region IAbsViewport Members

            public Zalrafen.Kernel.Engine.Viewport RootViewport
            {
                get
                {
                    // An inactive node defers to the parent's viewport instead of its own.
                    return Inactive ? Viewport.RootViewport : viewport;
                }
            }

            public void ApplyViewport( VDevice device )
            {
                if ( Inactive )
                {
                    Viewport.ApplyViewport( device );
                    return;
                }

                // The same viewport is passed twice, and the Ortho flag is taken from this node's
                // setup flags.
                device.SetViewport( RenderSetupFlags().HasFlag( RenderSetupManipulator.Ortho ), viewport, viewport );

                if ( !VP_Cleared )
                {
                    // Depth and stencil are cleared only when a depth-stencil is bound; colour is
                    // cleared to 0, depth to 1.0 and stencil to 0.
                    if ( device.VRS.RenderTarget.IsDepthStencilOnTop )
                    {
                        EngineApi.ClearViewport( TargetFlag.Color | TargetFlag.Depth | TargetFlag.Stencil, 0, 1.0f, 0 );
                    }
                    else
                    {
                        EngineApi.ClearViewport( TargetFlag.Color, 0, 1.0f, 0 );
                    }
                    VP_Cleared = true;
                }
            }

            /// <summary>
            /// In cluster space the machine maps the target viewport; otherwise it is returned
            /// unchanged.
            /// </summary>
            public Zalrafen.Kernel.Engine.Viewport GetViewport( VDevice device, bool inClusterSpace = false )
            {
                if ( !inClusterSpace ) return viewport;
                return MachineManager.LocalInternal[rendertarget.Site.PipeIndexPositive].GetClusterViewport( viewport );
            }

            public Zalrafen.Kernel.Engine.Viewport ViewportD3D
            {
                get
                {
                    return viewport;
                }
            }

            /// <summary>
            /// Reads and writes the parent's flag when inactive, so the node is transparent to
            /// clear tracking in that state.
            /// </summary>
            bool IAbsViewport.Cleared
            {
                get
                {
                    return Inactive ? Viewport.Cleared : VP_Cleared;
                }
                set
                {
                    if ( Inactive )
                    {
                        Viewport.Cleared = value;
                        return;
                    }
                    VP_Cleared = value;
                }
            }

            public Zalrafen.Kernel.Layers.LayoutEngine Layoutengine
            {
                get {
                    // Reset to the current viewport size on every read, so the layout always
                    // matches the target.
                    _layoutEngine.Reset( viewport.Width, viewport.Height );
                    return _layoutEngine;
                }
            }

            #endregion

            #region IAbsProjection Members

            /// <summary>
            /// When the caller allows projection changes, this node's own flags replace
            /// allowedSetup; otherwise the caller's flags are passed through.
            /// </summary>
            SlimDX.Matrix IAbsProjection.GetProjectionMatrix( VDevice device, RenderSetupManipulator allowedSetup, Viewport? viewport )
            {
                if ( allowedSetup.HasFlag( RenderSetupManipulator.AllowProjection ) )
                    return Projection.GetProjectionMatrix( device, RenderSetupFlags(), viewport );
                else
                    return Projection.GetProjectionMatrix( device, allowedSetup, viewport );
            }

            void IAbsProjection.ApplyProjection( VDevice device, RenderSetupManipulator allowedSetup )
            {
                if ( allowedSetup.HasFlag( RenderSetupManipulator.AllowProjection ) )
                {
                    Projection.ApplyProjection( device, RenderSetupFlags() );
                }
                else
                {
                    Projection.ApplyProjection( device, allowedSetup );
                }
            }

            #endregion

            #region IAbsView Members

            SlimDX.Matrix IAbsView.ViewMatrix
            {
                // The view matrices come from the inherited View provider; this node changes only
                // the setup flags used in ApplyView.
                get { return View.ViewMatrix; }
            }

            SlimDX.Vector3 IAbsView.ViewDirection
            {
                get
                {
                    return View.ViewDirection;
                }
            }

            SlimDX.Vector3 IAbsView.ViewPosition
            {
                get
                {
                    return View.ViewPosition;
                }
            }

            SlimDX.Matrix IAbsView.ViewOrigin
            {
                get
                {
                    return View.ViewOrigin;
                }
            }

            void IAbsView.ApplyView( VDevice device, RenderSetupManipulator allowedSetup )
            {
                if ( allowedSetup.HasFlag( RenderSetupManipulator.AllowProjection ) )
                {
                    View.ApplyView( device, RenderSetupFlags() );
                }
                else
                {
                    View.ApplyView( device, allowedSetup );
                }
            }

            #endregion

            #region IAbsRenderSetupProvider
            /// <summary>
            /// Yes gives no flags. No gives Rotate|PipeMode plus SubViewport or Ortho. Any other
            /// value takes the inherited flags with ExceptPipeMode added and Ortho removed.
            /// currentFlags is used only in that last case.
            /// </summary>
            public RenderSetupManipulator RenderSetupFlags( RenderSetupManipulator currentFlags = RenderSetupManipulator.NULL )
            {
                switch ( rendertarget._ScreenAligned.Value )
                {
                    case (int)YesNo.Yes:
                        return 0;
                    case (int)YesNo.No:
                        return modifySubVPProjection ? RenderSetupManipulator.Rotate | RenderSetupManipulator.PipeMode | RenderSetupManipulator.SubViewport : RenderSetupManipulator.Ortho | RenderSetupManipulator.Rotate | RenderSetupManipulator.PipeMode;
                    default:
                        return RenderSetup.RenderSetupFlags( currentFlags | RenderSetupManipulator.ExceptPipeMode ) & ~RenderSetupManipulator.Ortho;
                }
            }


            #endregion

        }

        #endregion

        /// <summary>
        /// Only activation and device events trigger work; the other lifecycle callbacks do
        /// nothing.
        /// </summary>
        public void Deactivate()
        {

        }

        /// <summary>
        /// Device reset, device creation and activation all route through NeedRegenTexture.
        /// </summary>
        public void DeviceReset( VRenderer renderer )
        {
            NeedRegenTexture( renderer );
        }

        public void DeviceCreated( VRenderer renderer )
        {
            NeedRegenTexture( renderer );
        }

        public void Activate( VRenderer renderer, int delay )
        {
            NeedRegenTexture( renderer );
        }

        private void NeedRegenTexture( VRenderer renderer )
        {
            // Reruns the BGroup.A branch of ValidateComponent2, which re-reads rt and ds after the
            // device has changed.
            Invalidate( BGroup.A );

        }

        public void SceneHierarchyModified()
        {

        }

        #region IManagedCategories Members

        public bool CanSort
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the shared static array, so callers must not modify it.
        /// </summary>
        public String[] GetSortedCats()
        {
            return SORTED;
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Parameter set keyed only by the engine texture id, so requests with equal ids carry
    /// identical parameters.
    /// </summary>
    internal struct PSGlobalTexture : IResourcePSName
    {
        public DeviceTexResource Id;
        public PSGlobalTexture( DeviceTexResource id )
        {
            Id = id;
        }
        public string GetResourcePSName()
        {
            // Builds the resource name from the id's ToString followed by " Texture".
            return Id.ToString() + " Texture";
        }
    }

    /// <summary>
    /// Generator for textures the engine already owns; only the static SINGLETON instance can
    /// exist.
    /// </summary>
    internal class RGGlobalTexture : IResourceGeneratorEx
    {
        public static RGGlobalTexture SINGLETON = new RGGlobalTexture();

        private RGGlobalTexture()
        {
        }

        #region IResourceGeneratorEx Members

        /// <summary>
        /// Regenerates into the existing resource with its stored parameter set; creator is null,
        /// so the name becomes the id followed by a space.
        /// </summary>
        public void DeviceReset( VResourceManager manager, VDevice vDevice, VResource res )
        {
            GenerateResource( null, manager, res, res.ParameterSet, vDevice );
        }

        /// <summary>
        /// Detaches the texture while the device is lost; DeviceReset attaches a new one.
        /// </summary>
        public void DeviceLost( VResourceManager manager, VDevice vDevice, VResource res )
        {
            ( (VResTexture)res ).SetTexture( null, null );
        }

        #endregion

        #region IResourceGenerator Members

        /// <summary>
        /// Wraps the engine texture for ps.Id in a new VTexture, then either updates the reuse
        /// resource or creates a new VResTexture.
        /// </summary>
        public VResource GenerateResource( IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device )
        {
            PSGlobalTexture ps = (PSGlobalTexture)parameterSet;
            string rname = ps.Id.ToString() + " " + ( creator != null ? creator.Name : "" );
            VTexture texture = new VTexture( EngineApi.GetTexResource( ps.Id ) );
            // The handle comes from EngineApi.GetTexResource rather than being created here, so
            // the wrapper is marked not to destroy it.
            texture.DontDestoryTextureHandle = true;

            // Updating an existing VResTexture in place lets holders of that resource see the new
            // texture without rebinding.
            if ( reuse != null && reuse is VResTexture )
            {
                VResTexture r = (VResTexture)reuse;
                r.SetTexture( texture, rname );
                return reuse;
            }

            return new VResTexture( manager, device, texture, rname );
        }

        public MemoryPools ResourceMemoryPool
        {
            // Both generators report video memory and the shared texture performance token.
            get { return MemoryPools.Video; }
        }

        public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
        {
            get { return VResourceManager.VResTextureToken; }
        }

        #endregion
    }
}
