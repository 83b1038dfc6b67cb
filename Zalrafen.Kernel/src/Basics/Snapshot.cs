using System;
using System.Runtime.Serialization;
using System.Drawing;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.ImageProc;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using static Zalrafen.Kernel.Tools.PerfMon;
using MetaData = Zalrafen.Kernel.MetaData;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Basics
{
    #region Docu

    /// <summary>The snapshot node captures the current render target (frame buffer) as a texture. 
    /// The "Succeeded" event of the snapshot node is fired as soon as the snapshot
    /// has been taken. The snapshot node is
    /// typically used by feedbacks that render other directors on top of the result of
    /// the directors drawn before, or by any other node that needs the copy of a
    /// frame buffer as texture. Snapshot provides the input to those nodes.
    /// <p/>
    /// The resulting texture has the size and pixel format of the captured render target.
    /// <p/>
    /// Attention: the resulting snapshot is output as TEXTURE by the snapshot node,
    /// since the data is snatched from VRAM to RAM, which would require too much
    /// time.
    /// </summary> 
    /// 
    /// With the method ReleaseShutter, a shutter can be set that defines the exact moment,
    /// when the snapshot is taken. This allows to update the snapshot on an irregular basis
    /// (e.g. after a particular animation is finished) rather than continuously.
    /// This can save processing power. The actual snapshot is taken
    /// before the next frame is presented. A snapshot can only be taken in between rendered
    /// frames (they cannot be interrupted).
    /// 
    #endregion
    [MetaDataAttribute()]
    public class Snapshot : TextureBase, IDynamicIcon
    {

        #region Docu

        #endregion
        /// <summary>
        /// Fires once after each snapshot, through group a.
        /// </summary>
        private VStaticEvent _Succeeded;
        private VStaticMethod _Shutter;

        protected override BGroup InputGroups
        {
            get { return BGroup.A | BGroup.B; }
        }

        public Snapshot( VSite site, string name )
            : base( site, name )
        {
            // Calling ReleaseShutter invalidates group B, which arms a capture for the next
            // present.
            _Shutter = new VStaticMethod( BGroup.A, this, "Shutter", "ReleaseShutter" );
            _Shutter.Category = "Shutter";
            _Shutter.Description = MetaData.Nodes.Snapshot_Shutter_Tooltip;

            _Succeeded = new VStaticEvent( BGroup.a, this, "Succeeded", "Shutter", MetaData.Nodes.Snapshot_Event_Succeeded, "*" );

            // The guid and counter make every capture's parameter set distinct, so the resource
            // manager builds a fresh resource instead of returning a cached one.
            guid = Guid.NewGuid();
            counter = 0;
        }

        protected override void Serialize( ISerializer serializer, StreamingContext context )
        {
            base.Serialize( serializer, context );
            serializer.WriteVersion( 2 );
            serializer.Write( _Shutter );
            serializer.Write( _Succeeded );
        }

        protected override void Deserialize( IDeserializer deserializer, StreamingContext context )
        {
            base.Deserialize( deserializer, context );
            deserializer.ReadVersion( 2 );
            _Shutter = (VStaticMethod)deserializer.ReadObject();

            // Not serialized; a loaded node starts a new sequence.
            guid = Guid.NewGuid();
            counter = 0;

            _Succeeded = (VStaticEvent)deserializer.ReadObject();

        }

        Guid guid;
        long counter;
        
        #region Methods

        [VCategory( "Shutter" )]
        [ManagedIcon( "AppIcons.ToolBar.Snapshot" )]
        void ReleaseShutter( object sender, EventArgs e )
        {
            Invalidate( BGroup.B );
        }

        #endregion

        bool tookNewSnapshot = false;
        protected override BGroup ValidateComponent2( VRenderer renderer, VDevice device, BGroup groups )
        {
            
            if ( ( groups & BGroup.A ) != 0 )
            {
                // Set by OnBeforeDevicePresent; it is turned into group a here so the Succeeded
                // event's group is validated.
                if ( tookNewSnapshot )
                {
                    tookNewSnapshot = false;
                    groups |= BGroup.a;
                }

                if ( Texture == null )
                {
                    // Until the first capture, the node shows the engine's global snapshot
                    // texture.
                    _Texture.Value = renderer.ResourceManager.GetResource( this, _Texture.Value, RGGlobalTexture.SINGLETON, new PSGlobalTexture( DeviceTexResource.Snapshot ), device );
                }
            }

            if ( ( groups & BGroup.B ) != 0 )
            {
                this.renderer = renderer;
                this.device = device;

                // The first validation of group B, at start-up, only records state; each later
                // shutter subscribes for one capture.
                if ( initialized )
                {
                    device.BeforeDevicePresent += OnBeforeDevicePresent;
                }
                initialized = true;
            }

            return groups;
        }


        bool initialized = false;
        VRenderer renderer;
        VDevice device;
        /// <summary>
        /// Runs once per subscription because it unsubscribes itself; it must not be reached before
        /// renderer and device are set.
        /// </summary>
        void OnBeforeDevicePresent( object sender, EventArgs e )
        {
            int pipeIndex = 0;
            pipeIndex = Site.PipeIndexPositive;

            // A new counter value turns each capture into a new parameter set, e.g. counter 3
            // gives PS(guid, 3, pipe).
            counter++;

            _Texture.Value = renderer.ResourceManager.GetResource( this, _Texture.Value, RG.SINGLETON, new PS( guid, counter, pipeIndex ), device );
            device.BeforeDevicePresent -= OnBeforeDevicePresent;
            tookNewSnapshot = true;
            Invalidate( BGroup.A );
            _Succeeded.EnqueueFire( EventArgs.Empty );
        }

        #region IDynamicIcon Members

        public Image GetImage( IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer )
        {
            VResTexture t = Texture;
            if ( t != null )
            {
                Image i = t.GetIcon( renderer );
                if ( i != null ) return i;
            }
            return classIconProvider.GetClassIcon( GetType() );
        }

        #endregion

        #region RG
        struct PS : IResourcePSName
        {
            public Guid Guid;
            public long Counter;
            public int PipeIndex;
            public PS( Guid Guid, long Counter, int pipeIndex )
            {
                this.Guid = Guid;
                this.Counter = Counter;
                PipeIndex = pipeIndex;
            }
            public string GetResourcePSName()
            {
                // Every capture has the same display name, whatever its guid or counter.
                return string.Format( "Snapshot Texture", new object[] { } );
            }
        }
        internal class RG : IResourceGeneratorEx
        {
            public static readonly RG SINGLETON = new RG();

            private RG()
            {
            }

            #region IResourceGeneratorEx Members

            public void DeviceReset( VResourceManager manager, VDevice vDevice, VResource res )
            {
                GenerateResource( null, manager, res, res.ParameterSet, vDevice );
            }

            public void DeviceLost( VResourceManager manager, VDevice vDevice, VResource res )
            {
                ( (VResTexture)res ).SetTexture( null, null );
            }

            #endregion

            #region IResourceGenerator Members

            /// <summary>
            /// Copies the current frame into a dynamic texture, reusing the old texture when size
            /// and format match.
            /// </summary>
            public VResource GenerateResource( IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device )
            {
                VTexture rtexture = null;
                VTexture rt = null;
                string rname = "Snapshot " + ( creator != null ? creator.Name : "" );
                // Check if we can reuse the old rt:
                if ( reuse != null && reuse is VResTexture )
                {
                    VResTexture r = (VResTexture)reuse;
                    rt = r.Texture;
                }

                try
                {
                    PS t = (PS)parameterSet;
                    using ( SnapshotContext context = new SnapshotContext( device, t.PipeIndex ) )
                    {
                        VTexture rtexturetemp = context.Snapshot( false );
                        int tx = rtexturetemp.SizeX;
                        int ty = rtexturetemp.SizeY;
                        PixelFormat tf = rtexturetemp.Info.Format;

                        int tx1 = 0;
                        int ty1 = 0;
                        PixelFormat tf1 = 0;

                        if ( rt != null )
                        {
                            rtexture = rt;
                            tx1 = rtexture.SizeX;
                            ty1 = rtexture.SizeY;
                            tf1 = rtexture.Info.Format;
                        }

                        // The texture is recreated on any change of width, height or format,
                        // because StretchRect copies into a texture of the same shape.
                        if ( rt == null || tx1 != tx || ty1 != ty || tf1 != tf )
                        {
                            // Kill old rt:
                            if ( rt != null )
                                rt.Dispose();

                            CreateTexturePara createTexture = new CreateTexturePara();
                            createTexture.Flags = CreateTextureFlag.PoolDefault |
                                                 CreateTextureFlag.Dynamic;
                            createTexture.SizeX = tx;
                            createTexture.SizeY = ty;
                            createTexture.Format = tf;
                            // Created with a single mip level.
                            createTexture.Mipmaps = 1;
                            createTexture.Gamma = GammaEnum.Enabled;

                            rt = new VTexture( ref createTexture );
                            rtexture = rt;
                        }

                        EngineApi.StretchRect( rtexturetemp.Handle, rtexture.Handle, 0, 0 );
                        // The temporary capture is disposed after the copy; only the copy is kept.
                        rtexturetemp.Dispose();
                    }
                }
                catch ( Exception e )
                {
                    // A failed capture is logged but not raised, so the method still returns a
                    // resource, possibly with a stale or null texture.
                    VLog.Error( creator, "Snapshot failed.", e, VPopup.Never );
                }

                // Check if we are really allowed to reuse the r:
                if ( reuse != null && reuse is VResTexture )
                {
                    VResTexture r = (VResTexture)reuse;

                    r.SetTexture( rt, rname );
                    return r;
                }

                return new VResTexture( manager, device, rt, rname );
            }

            public MemoryPools ResourceMemoryPool
            {
                get { return MemoryPools.Video; }
            }

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResTextureToken; }
            }

            #endregion
        }
        #endregion
    }
}
