/*
 * Keeps graphics resources alive by reference counting. Each owning component is registered as a
 * creator, and its Disposed event removes it again. When the last creator leaves, the resource
 * disposes itself unless KeepAlive says otherwise. Disposal detaches every creator, leaves the
 * resource manager, reports GPU memory use once (tracked by memoryUseUpdatedOnRemove) and calls
 * subclass hooks. Device loss, reset and destruction go to the generator and invalidate the
 * creators. One-shot async callbacks are held in a table keyed weakly on caller objects. VTexture
 * wraps an engine texture handle with creation helpers, a one-level handle push/pop and a cached
 * Direct3D9 view, and VResGeometry declares bounds and ray-hit queries.
 */
using System;
using System.Collections;
using Zalrafen.Kernel.CModel;
using VTex = Zalrafen.Kernel.Gfx.VTexture;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace Zalrafen.Kernel.Gfx
{
    public abstract partial class VResource : IDisposable
    {
        #region Life Time Management

        /// <summary>
        /// Taken from a static counter when the object is built, so the first resource is #1, the
        /// next #2 and so on. ToString shows it.
        /// </summary>
        internal int instanceNumber = InstanceCounter++;

        /// <summary>
        /// Each AddCreator call appends one entry, so a component added twice holds two entries and
        /// needs two removals. Readers lock the list before touching it.
        /// </summary>
        private ArrayList creators = new ArrayList();

        public int CreatorsCount { get { return creators.Count; } }

        /// <summary>
        /// Returns a copy made under the lock, so callers can loop over it while creators are added
        /// or removed.
        /// </summary>
        internal object[] Creators
        {
            get
            {
                lock(creators)
                {
                    return creators.ToArray();
                }
            }
        }

        /// <summary>
        /// return null if no creator
        /// </summary>
        internal IVComponent FirstCreator
        {
            get
            {
                lock (creators)
                {
                    return creators.Count > 0 ? creators[0] as IVComponent : null;
                }
            }
        }

        // <summary>
        // Find out of a specific component is the only creator
        // </summary>
        internal bool IsTheOnlyCreator(IVComponent creator)
        {
            lock (creators)
            {
                // Compares references. A component that was added twice gives a count of 2 here,
                // so the result is false.
                return creators.Count == 1 && creators[0] == creator;
            }
        }

        /// <summary>
        /// Add the creator as a claim on the resource
        /// </summary>
        internal void AddCreator(IVComponent creator)
        {
            // The creator is needed both as the list entry and as the source of the Disposed event
            // subscribed below.
            if (creator == null)
                  throw new ArgumentNullException("creator");

            lock (creators)
            {
                creators.Add(creator);
            }

            // Disposing a creator runs creator_Disposed, which calls RemoveCreator. A component
            // need not remove itself to release its claim.
            creator.Disposed += new EventHandler(creator_Disposed);
            // A new claim means memory use must be reported again when the resource is later
            // released, so the once-only guard is cleared.
            memoryUseUpdatedOnRemove = false;
        }


        /// <summary>
        /// The result is chosen from the creator count before and after removal. With 2 creators,
        /// removing one gives 2→1 and StillUsed. Removing the last gives 1→0, and the resource
        /// disposes unless KeepAlive. Removing from an empty list gives 0→0: Disposed or KeepAlive
        /// is reported, but Dispose is not called.
        /// </summary>
        internal DisposeResult RemoveCreator(IVComponent creator)
        {
            int numCreatorsAtBeginning, numCreatorsAtEnd;

            lock (creators)
            {
                numCreatorsAtBeginning = creators.Count;
                // Delegates with the same target and method compare equal, so this new delegate
                // unsubscribes the handler that AddCreator attached.
                creator.Disposed -= new EventHandler(creator_Disposed);
                creators.Remove(creator);
                numCreatorsAtEnd = creators.Count;
            }

            // check if we need to dispose
            if(numCreatorsAtBeginning > 0 && numCreatorsAtEnd == 0)
            {
                // Only the call that takes the count to zero reaches here, so the resource is
                // disposed by that call alone.
                return InternalDisposeIfUnreferenced();
            }
            else if(numCreatorsAtEnd <= 0)
            {
                // The count was already zero, so only the status is reported and nothing is
                // disposed a second time.
                return KeepAlive ? DisposeResult.KeepAlive : DisposeResult.Disposed;
            }
            else
            {
                return DisposeResult.StillUsed;
            }
        }

        private void creator_Disposed(object sender, EventArgs e)
        {
            // The sender is the component whose Disposed event fired, and it must be an
            // IVComponent for this cast.
            RemoveCreator((IVComponent)sender);
        }

        /// <summary>
        /// Internal call during object shutdown to remove without dispose checking
        /// to prevent dual disposing and resource order chaos during shutdown
        /// </summary>
        internal void InternalRemoveCreator(IVComponent creator)
        {
            // Unlike RemoveCreator, this never disposes. Dispose uses it to detach creators
            // without calling back into itself.
            lock (creators)
                creators.Remove(creator);

            creator.Disposed -= new EventHandler(creator_Disposed);

            // GPU memory is reported only once: when the last creator leaves, the resource counts
            // memory, is not kept alive and has not yet reported since the flag was last cleared.
            // Setting the flag stops DisposeResource from reporting it again.
            if (creators.Count == 0 && isMemoryCritical && !KeepAlive && !memoryUseUpdatedOnRemove)
            {
                resManager.UpdateGPUMemoryValues(this, true);
                memoryUseUpdatedOnRemove = true;
            }
        }

        internal DisposeResult InternalDisposeIfUnreferenced()
        {
            // Any remaining creator keeps the resource, and StillUsed is returned with nothing
            // changed.
            if (creators.Count == 0)
            {
                if(KeepAlive)
                {
                    return DisposeResult.KeepAlive;
                }
                // Dispose detaches creators and leaves the manager before Disposed is returned.
                Dispose();
                return DisposeResult.Disposed;
            }
            return DisposeResult.StillUsed;
        }

        internal bool MemoryUseUpdatedOnRemove
        {
            get
            {
                return memoryUseUpdatedOnRemove;
            }
        }

        /// <summary>
        /// Subclasses return true to survive having no creators. RemoveCreator and
        /// InternalDisposeIfUnreferenced then report KeepAlive instead of disposing.
        /// </summary>
        protected virtual bool KeepAlive
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// When run by the finalizer, only DisposeUnmanagedResource runs. Managed objects such as
        /// the creators and the manager are left alone.
        /// </summary>
        ~VResource()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// On an explicit dispose, the steps run in order: detach creators, leave the manager, free
        /// the resource, stop watching, clear the parameter set. Unmanaged cleanup runs in both
        /// paths.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Works on a snapshot taken from last to first, because InternalRemoveCreator
                // changes the live list on each pass.
                object[] oldCreators = Creators;

                for (int i = oldCreators.Length - 1; i >= 0; i--)
                {
                    InternalRemoveCreator((IVComponent)oldCreators[i]);
                }

                resManager.RemoveResource(this);

                // An exception from the subclass is swallowed, so Unwatch, the parameter reset and
                // unmanaged cleanup still run.
                try
                {
                    DisposeResource();
                }
                catch { }

                Unwatch();
                // Puts back the shared boxed default of PS_NULL so the resource holds no parameter
                // set after disposal.
                parameterSet = PSNULL;
            }

            DisposeUnmanagedResource();
        }

        /// <summary>
        /// Reports freed GPU memory unless InternalRemoveCreator already did for this release, then
        /// calls the subclass hook.
        /// </summary>
        protected void DisposeResource()
        {
            if (!memoryUseUpdatedOnRemove)
            {
                resManager.UpdateGPUMemoryValues(this, true);
                memoryUseUpdatedOnRemove = true;
            }

            DisposeResourceInternal();
        }

        protected virtual void DisposeResourceInternal()
        {

        }

        protected virtual void DisposeUnmanagedResource()
        {

        }

        public override string ToString()
        {
            // Locks the instance itself, the same lock used by the async callback methods.
            lock (this)
            {
                return string.Format("#{0}: {1} [Creators={2}]", instanceNumber, GetType().Name, CreatorsCount);
            }
        }

        /// <summary>
        /// Loops over the Creators snapshot, so a creator that removes itself while being
        /// invalidated does not break the loop.
        /// </summary>
        public void InvalidateCreators()
        {
            foreach (IVComponent c in this.Creators)
            {
                c.Invalidate(BGroup.All);
                c.InvalidatePropertyGroups();
            }
        }

        /// <summary>
        /// InvalidateCreators and force a re-creation on next resource manager access
        /// </summary>
        public void ForceRecreation()
        {
            InvalidateCreators();
            // The flag is then visible through ForceUpdate. The resource itself stays valid until
            // something acts on it.
            forceUpdate = true;
        }

        /// <summary>
        /// Creators are invalidated before disposal, because Dispose detaches them and they would
        /// not be reached afterwards.
        /// </summary>
        public void DeviceDestroyed(VResourceManager manager, VDevice vDevice)
        {
            #region Invalidate all creators

            foreach (IVComponent c in this.Creators)
            {
                c.Invalidate(BGroup.All);
                c.InvalidatePropertyGroups();
            }

            #endregion

            Dispose();
        }

        /// <summary>
        /// The generator is told first, and only if it implements IResourceGeneratorEx. The
        /// creators are then invalidated. Nothing is disposed, so the resource survives for a later
        /// reset.
        /// </summary>
        public void DeviceLost(VResourceManager manager, VDevice vDevice)
        {
            IResourceGeneratorEx ex = generator as IResourceGeneratorEx;
            if (ex != null)
                ex.DeviceLost(manager, vDevice, this);

            #region Invalidate all creators

            foreach (IVComponent c in this.Creators)
            {
                c.Invalidate(BGroup.All);
                c.InvalidatePropertyGroups();
            }

            #endregion
        }

        /// <summary>
        /// Same order as DeviceLost: the extended generator is notified first, then every creator
        /// is invalidated so it rebuilds against the reset device.
        /// </summary>
        public void DeviceReset(VResourceManager manager, VDevice vDevice)
        {
            IResourceGeneratorEx ex = generator as IResourceGeneratorEx;
            if (ex != null)
                ex.DeviceReset(manager, vDevice, this);

            #region Invalidate all creators

            foreach (IVComponent c in this.Creators)
            {
                c.Invalidate(BGroup.All);
                c.InvalidatePropertyGroups();
            }

            #endregion
        }

        #endregion

        protected bool indetermined;

        public object Tag { get; set; }

        public bool Indetermined
        {
            get
            {
                return indetermined;
            }
            set
            {
                indetermined = value;
                // Changing this state clears the memory-report guard, so the next release reports
                // GPU memory use again.
                memoryUseUpdatedOnRemove = false;
            }
        }
        
        public bool DisposeOnWatchNotification = true;



        /// <summary>
        /// This resource has a resource memory use that should be taken into account when allocating -> (Sizes, mipmapping etc. might change)
        /// </summary>
        protected bool isMemoryCritical;

        /// <summary>
        /// This resource has not been properly initialized because it could not be created. Recreated if profile changes. 
        /// </summary>
        private bool isProfileDependent;
        /// <summary>
        /// Set by ForceRecreation and readable or resettable through ForceUpdate.
        /// </summary>
        private bool forceUpdate;
        /// <summary>
        /// Marks that CreateIcon has been tried, whether it worked or not.
        /// </summary>
        private bool infoCreationDone;


        #region Generator and static helpers


        /// <summary>
        /// Only the manager is checked for null. The device may be null and can be set later with
        /// SetDevice.
        /// </summary>
        protected VResource(VResourceManager resManager, VDevice device)
        {
            if (resManager == null)
                throw new ArgumentNullException("resManager");

            this.resManager = resManager;
            this.device = device;
        }

        /// <summary>
        /// False when there is no manager; otherwise the manager answers.
        /// </summary>
        public bool StillManaged()
        {
            if (resManager == null)
                return false;
            return resManager.StillManaged(this);
        }
        
        public virtual void Watch(Uri uri)
        {
        }

        public virtual void Unwatch()
        {
        }

        public abstract bool IsAlive { get; }

        public abstract object Value { get; }

        public abstract bool IsValid { get; }

        public abstract ResourceMemoryLoad ResourceMemoryUse { get; }

        public abstract ResourceInfo ResourceInformation { get; }

        public bool IsMemoryCritical { get { return isMemoryCritical; } }

        public bool IsProfileDependent { get { return isProfileDependent; } set { isProfileDependent = value; } }

        public bool ForceUpdate { get { return forceUpdate; } set { forceUpdate = value; } }

        private System.Drawing.Bitmap icon;



        public System.Drawing.Bitmap Icon
        {
            get
            {
                return GetIcon(null);
            }
        }

        /// <summary>
        /// Creates the icon once. The flag is set before CreateIcon runs, so a failing or
        /// null-returning CreateIcon is not retried until ClearIcon resets it. The renderer from
        /// the first call decides the cached icon.
        /// </summary>
        public virtual System.Drawing.Bitmap GetIcon(VRenderer renderer)
        {
            if (!infoCreationDone)
            {
                infoCreationDone = true;
                try
                {
                    icon = CreateIcon(renderer);
                }
                catch
                {
                }
            }
            return icon;
        }

        protected virtual System.Drawing.Bitmap CreateIcon(VRenderer renderer)
        {
            return null;
        }

        /// <summary>
        /// Drops the cached icon and allows the next GetIcon to call CreateIcon again.
        /// </summary>
        protected virtual void ClearIcon()
        {
            icon = null;
            infoCreationDone = false;
        }

        VResourceManager resManager;
        public VResourceManager ResourceManager { get { return resManager; } }

        IResourceGenerator generator;
        public IResourceGenerator Generator { get { return generator; } }

        /// <summary>
        /// Only stored here. DeviceLost and DeviceReset use it when it implements
        /// IResourceGeneratorEx.
        /// </summary>
        internal void SetGenerator(IResourceGenerator generator)
        {
            this.generator = generator;
        }

        VDevice device;
        public VDevice Device { get { return device; } }
        public void SetDevice(VDevice device)
        {
            this.device = device;
        }

        ValueType parameterSet;
        public ValueType ParameterSet { get { return parameterSet; } }

        /// <summary>
        /// The value is checked by the manager first, so the field is assigned only if that call
        /// returns normally.
        /// </summary>
        internal void ChangeParameterSet(ValueType parameterSet)
        {
            VResourceManager.CheckParameterSet(parameterSet);
            this.parameterSet = parameterSet;
        }

        Exception lastError;
        public virtual Exception LastError { get { return lastError; } }

        public void SetLastError(Exception ex)
        {
            lastError = ex;
        }

        public ushort Generation { get { return generation; } }

        /// <summary>
        /// Only exposed here as Generation; subclasses set the value.
        /// </summary>
        protected ushort generation;

        /// <summary>
        /// Guard that makes GPU memory release reported once per release. AddCreator and the
        /// Indetermined setter clear it, and InternalRemoveCreator and DisposeResource set it.
        /// </summary>
        protected bool memoryUseUpdatedOnRemove;

        #endregion

        // store callbacks using conditionalweaktable, that is indexed by it keys, but contains values that are only collected if the key objects are still referenced
        System.Runtime.CompilerServices.ConditionalWeakTable<object, Action<VResource, Exception>> resourceCallbacks;
        /// <summary>
        /// Static, so the reflected PropertyInfo is looked up once and shared by all resources.
        /// </summary>
        static PropertyInfo resourceCallbacks_Values;

        /// <summary>
        /// Holds one callback per key object. A new callback for the same key replaces the old one,
        /// because the table's Add throws on an existing key. The entry holds no strong reference
        /// to the key, so it can vanish if the key is collected before the callbacks run.
        /// </summary>
        internal void AddAsyncCallback(object obj, Action<VResource, Exception> resourceCallback)
        {
            lock (this)
            {
                if (resourceCallbacks == null)
                {
                    resourceCallbacks = new ConditionalWeakTable<object, Action<VResource, Exception>>();
                }
                else
                {
                    // Removes any earlier entry for this key so the Add below does not throw.
                    resourceCallbacks.Remove(obj);
                }
                resourceCallbacks.Add(obj, resourceCallback); // from now on, if obj is not strongly referened anymore (not in a list or whatever),
                                                              // it's entry can be removed by the garbage collector.
                if (resourceCallbacks_Values == null)
                {
                    // we use reflection to get to the .Values property, because there is no other
                    // public/internal method to get at the values
                    resourceCallbacks_Values = resourceCallbacks.GetType().GetProperty("Values", BindingFlags.Instance | BindingFlags.NonPublic);
                }
            }
        }

        internal void RemoveAsyncCallback(object obj)
        {
            lock (this)
            {
                if (resourceCallbacks != null)
                {
                    resourceCallbacks.Remove(obj);
                }
            }
        }

        /// <summary>
        /// Runs every stored callback with this resource and the given exception, all under the
        /// instance lock, then drops the table. Each callback fires at most once, and a later
        /// AddAsyncCallback starts a new table.
        /// </summary>
        internal void InvokeAsyncCallbacks(Exception ex)
        {
            lock (this)
            {
                if (resourceCallbacks != null)
                {
                    // Reads the table's values through the reflected non-public property, since
                    // the table itself offers no way to list them.
                    var values = resourceCallbacks_Values.GetValue(resourceCallbacks) as System.Collections.Generic.ICollection<Action<VResource, Exception>>;
                    foreach (var action in values)
                    {
                        action(this, ex);
                    }
                    resourceCallbacks = null;
                }
            }
        }

        /// <summary>
        /// Starts at 1, and each new resource takes the current value and moves it on by one.
        /// </summary>
        private static int InstanceCounter = 1;
        /// <summary>
        /// One boxed default of PS_NULL shared by all resources, used to clear parameterSet on
        /// dispose.
        /// </summary>
        static ValueType PSNULL = default(PS_NULL);
    }

    public partial class VTexture : IDisposable
    {
        /// <summary>
        /// Copy of the texture's creation parameters. Every handle change refreshes it from the
        /// handle, and the size, format and flag properties read from it.
        /// </summary>
        private Zalrafen.Kernel.Engine.CreateTexturePara para;
        /// <summary>
        /// Set by PushHandle and cleared by PopHandle.
        /// </summary>
        private bool Pushed = false;
        /// <summary>
        /// When true, Dispose and UpdateHandle leave the engine handle alive. The Direct3D9
        /// constructor sets it, and UpdateHandle takes it from its argument.
        /// </summary>
        public bool DontDestoryTextureHandle = false;

        public Zalrafen.Kernel.Engine.TextureHandle Handle
        {
            get { return handle; }
        }

        public Zalrafen.Kernel.Engine.CreateTexturePara Info
        {
            get
            {
                return para;
            }
        }

        public int SizeX
        {
            get { return para.SizeX; }
        }

        public int SizeY
        {
            get { return para.SizeY; }
        }

        public bool IsValid
        {
            get { return handle.IsValid; }
        }

        public bool IsCubemap
        {
            get { return (para.Flags & Zalrafen.Kernel.Engine.CreateTextureFlag.Cubemap) != 0; }
        }
        public bool IsVolume
        {
            get { return (para.Flags & Zalrafen.Kernel.Engine.CreateTextureFlag.Volume) != 0; }
        }
        public bool IsTexture2dArray
        {
            get { return (para.Flags & Zalrafen.Kernel.Engine.CreateTextureFlag.Texture2DArray) != 0; }
        }
        public bool IsTexture2d
        {
            // Only the cubemap and volume flags are checked, so a 2D array texture also counts as
            // 2D here.
            get { return (!IsCubemap && !IsVolume); }
        }
        public int MultisampleType
        {
            get { return para.MsType; }
        }
        public int MultisampleQuality
        {
            get { return para.MsQuality; }
        }

        /// <summary>
        /// Empty, so a collected texture frees nothing; the engine handle is released only through
        /// Dispose.
        /// </summary>
        ~VTexture()
        {

        }

        /// <summary>
        /// Starts as the null handle; Dispose skips null, dummy and unowned handles.
        /// </summary>
        private Zalrafen.Kernel.Engine.TextureHandle handle = Zalrafen.Kernel.Engine.TextureHandle.Null;
        /// <summary>
        /// Holds the one handle saved by PushHandle. It is null when nothing is pushed.
        /// </summary>
        private Zalrafen.Kernel.Engine.TextureHandle pushedhandle = Zalrafen.Kernel.Engine.TextureHandle.Null;
        /// <summary>
        /// The stored copy is passed by reference to the engine, so any fields the engine writes
        /// into it are kept in para.
        /// </summary>
        public VTexture(ref Zalrafen.Kernel.Engine.CreateTexturePara p, IntPtr data, Int64 size)
        {
            para = p;
            handle = Zalrafen.Kernel.Engine.EngineApi.CreateTexture(ref para, data, size);
        }

        public VTexture(ref Zalrafen.Kernel.Engine.CreateTexturePara p) : this(ref p, IntPtr.Zero, 0) { }

        public VTexture(ref Zalrafen.Kernel.Engine.CreateTextureExPara p, IntPtr data, Int64 size)
        {
            handle = Zalrafen.Kernel.Engine.EngineApi.CreateTextureEx(ref p, data, size);
            // Extended parameters are not kept; the standard info is read back from the new
            // handle.
            para = handle.GetInfo();
        }

        /// <summary>
        /// Wraps a Direct3D9 texture or surface that the caller owns: it has no engine handle, and
        /// GetDxTexture hands the texture on.
        /// </summary>
        public VTexture(SlimDX.Direct3D9.Resource dx)
        {
            DontDestoryTextureHandle = true;
            DxTexture = dx as SlimDX.Direct3D9.BaseTexture;
            if (DxTexture != null) para.ComTexture = dx.ComPointer; else if (dx != null) para.ComSurface = dx.ComPointer;
        }

        public VTexture(Zalrafen.Kernel.Engine.TextureHandle hnd)
        {
            handle = hnd;
            // A dummy handle skips GetInfo, so DummyTexture keeps default parameters.
            if (!handle.IsDummy)
                para = handle.GetInfo();
        }

        
        /// <summary>
        /// Set by the Direct3D9 constructor when it wraps a plain surface, or read from the engine
        /// handle's info.
        /// </summary>
        public IntPtr DXSurfLevel0 { get { return para.ComSurface; } }

        public event EventHandler HandleChanged;

        /// <summary>
        /// Saves only one level. A second push before a pop overwrites the saved handle, and that
        /// handle can no longer be restored. Neither push nor pop destroys a handle.
        /// </summary>
        public void PushHandle(Zalrafen.Kernel.Engine.TextureHandle newhnd)
        {
            pushedhandle = handle;
            handle = newhnd;
            Pushed = true;
            para = handle.GetInfo();
            if (HandleChanged != null)
                HandleChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Restores the saved handle and clears the slot. Info is refreshed and HandleChanged is
        /// raised, the same as for a push.
        /// </summary>
        public void PopHandle()
        {
            handle = pushedhandle;
            pushedhandle = Zalrafen.Kernel.Engine.TextureHandle.Null;
            Pushed = false;
            para = handle.GetInfo();
            if (HandleChanged != null)
                HandleChanged(this, EventArgs.Empty);
        }


        SlimDX.Direct3D9.BaseTexture DxTexture;
        public SlimDX.Direct3D9.BaseTexture GetDxTexture()
        {
            // The wrapper is built on first use and cached until the COM texture changes. It stays
            // null while the engine reports no COM texture.
            if (DxTexture != null && DxTexture.ComPointer != Info.ComTexture)
            {
                // The engine's COM texture differs from the one wrapped, for example after a push,
                // pop or UpdateHandle, so the stale wrapper is disposed.
                DxTexture.Dispose();
                DxTexture = null;
            }
            if (DxTexture == null && Info.ComTexture != IntPtr.Zero)
            {
                // The cubemap flag decides which Direct3D9 wrapper type is built from the pointer.
                if ((Info.Flags & Zalrafen.Kernel.Engine.CreateTextureFlag.Cubemap) != 0)
                    DxTexture = SlimDX.Direct3D9.CubeTexture.FromPointer(Info.ComTexture);
                else
                    DxTexture = SlimDX.Direct3D9.Texture.FromPointer(Info.ComTexture);
            }

            return DxTexture;
        }

        /// <summary>
        /// The Direct3D9 texture behind this one (see GetDxTexture), for code that draws with
        /// Direct3D9 itself; null for a cube texture or none.
        /// </summary>
        public static explicit operator SlimDX.Direct3D9.Texture(VTexture texture)
        {
            return texture == null ? null : texture.GetDxTexture() as SlimDX.Direct3D9.Texture;
        }
        
 

        /// <summary>
        /// Shared instance around the engine's dummy handle. Dispose and UpdateHandle never destroy
        /// the dummy handle.
        /// </summary>
        public static VTexture DummyTexture = new VTexture(Zalrafen.Kernel.Engine.TextureHandle.Dummy);

        /// <summary>
        /// Decodes an image embedded in the assembly that holds VDevice, using the stb loader, and
        /// uploads it as a single texture. HDR images become 32-bit float RGB in linear gamma;
        /// others become 8-bit RGBA in sRGB.
        /// </summary>
        public static VTexture FromPngResource([System.ComponentModel.Localizable(false)] string name)
        {
            Sys.AltonaLite.LoadImageResultStb imgres = new Sys.AltonaLite.LoadImageResultStb();

            var stream = typeof(Gfx.VDevice).Assembly.GetManifestResourceStream(name);

            int len = (int)stream.Length;
            byte[] buffer = new byte[len];
            stream.Read(buffer, 0, len);
            // Decoding failure throws a plain Exception with no message; no texture is created.
            if (!Sys.AltonaLite.LoadImageStb(buffer, true, ref imgres))
                throw new Exception();

            Zalrafen.Kernel.Engine.CreateTextureExPara p = new Engine.CreateTextureExPara();

            if (imgres.IsHdr != 0)
                p.Flags = Zalrafen.Kernel.Engine.CreateTextureExFlags.SourceComponents3UInt32;

            p.SizeX = (uint)imgres.SizeX;
            p.SizeY = (uint)imgres.SizeY;
            // Bytes per source row: 3 uint components for HDR, 4 bytes otherwise. A 256-pixel-wide
            // image gives 256 × 12 = 3072 bytes for HDR, or 256 × 4 = 1024 for LDR.
            p.SourcePitch = (uint)(imgres.SizeX * (imgres.IsHdr != 0 ? 3 * sizeof(uint) : 4));
            p.DestFormat = imgres.IsHdr != 0 ? Zalrafen.Kernel.Engine.PixelFormat.R32G32B32F : Zalrafen.Kernel.Engine.PixelFormat.R8G8B8A8Uint;
            p.DestMipmaps = 0;
            p.Gamma = imgres.IsHdr != 0 ? Zalrafen.Kernel.Engine.GammaEnum.Lin : Zalrafen.Kernel.Engine.GammaEnum.Srgb;
            
            // Source size is pitch times height, so a 256×256 LDR image passes 1024 × 256 = 262144
            // bytes. The result wraps the handle and owns it.
            VTexture res = new VTexture(Zalrafen.Kernel.Engine.EngineApi.CreateTextureEx(ref p, imgres.Data, p.SourcePitch * p.SizeY));
            // The decoded pixels are freed only after CreateTextureEx has returned.
            Sys.AltonaLite.FreeImageStb(ref imgres);

            return res;
        }

        #region Change and update Handles

        /// <summary>
        /// Does nothing when the handle value is unchanged. Otherwise it destroys the current
        /// handle, unless it is unowned or the dummy. It then takes the new handle, records from
        /// dontdestroy whether it may be destroyed later, refreshes Info and raises HandleChanged.
        /// </summary>
        public void UpdateHandle(Zalrafen.Kernel.Engine.TextureHandle hnd, bool dontdestroy = false)
        {
            if (hnd.Handle != this.Handle.Handle)
            {
                if (!DontDestoryTextureHandle && this.Handle.Handle != Zalrafen.Kernel.Engine.TextureHandle.Dummy.Handle)
                    this.Handle.Destroy();

                handle = hnd;
                DontDestoryTextureHandle = dontdestroy;
                para = handle.GetInfo();

                if (HandleChanged != null)
                    HandleChanged(this, EventArgs.Empty);
            }

        }

        // Allow TextureRes to be null
        public static bool Update(ref VTexture tex, Zalrafen.Kernel.Engine.TextureHandle hnd)
        {
            // Handle is null?
            if (hnd.IsNull)
            {
                // Texture exists
                if (tex != null)
                {
                    // -> Destroy texture
                    tex.Dispose();

                    tex = null;
                    // True tells the caller the reference changed, here to null.
                    return true;
                }

                // -> No changes
                return false;
            }

            // Texture does not exist
            if (tex == null)
            {
                // Create one
                tex = new VTexture(hnd);
                // The new wrapper owns the handle and destroys it on Dispose.
                return true;
            }

            // Handle didn't change
            if (tex.Handle.Handle == hnd.Handle)
                return false;

            // Update texture
            tex.Dispose();
            // Disposing the old wrapper destroys its handle unless that handle was marked as not
            // owned, and the new wrapper takes ownership of hnd.
            tex = new VTexture(hnd);
            return true;
        }

        #endregion

        #region Static creation helpers
        /// <summary>
        /// Builds a color render target that supports interop. ShaderResource is added only when it
        /// must be sampled. It has one mip level and the given multisampling.
        /// </summary>
        public static VTexture CreateColorTarget(int sx, int sy, Zalrafen.Kernel.Engine.PixelFormat format, int mstype, int msqual, Zalrafen.Kernel.Engine.GammaEnum gamma, bool canBeUsedAsTexture)
        {
            Zalrafen.Kernel.Engine.CreateTexturePara p = new Zalrafen.Kernel.Engine.CreateTexturePara();

            p.Flags = Zalrafen.Kernel.Engine.CreateTextureFlag.RenderTargetColor | Zalrafen.Kernel.Engine.CreateTextureFlag.AllowInterop;

            if (canBeUsedAsTexture)
                p.Flags |= Zalrafen.Kernel.Engine.CreateTextureFlag.ShaderResource;

            p.SizeX = sx;
            p.SizeY = sy;
            p.Format = format;
            p.Mipmaps = 1;
            // Multisample type and quality are cut to a byte, so values over 255 wrap, for example
            // 300 becomes 44.
            p.MsType = (byte)mstype;
            p.MsQuality = (byte)msqual;
            p.Gamma = gamma;

            return new VTexture(ref p);
        }


        /// <summary>
        /// Depth-stencil target with one mip level and no gamma. It has no ShaderResource flag, so
        /// it is not made for sampling.
        /// </summary>
        public static VTexture CreateDepthTarget(int sx, int sy, Zalrafen.Kernel.Engine.PixelFormat format, int mstype, int msqual)
        {
            Zalrafen.Kernel.Engine.CreateTexturePara p = new Zalrafen.Kernel.Engine.CreateTexturePara();

            p.Flags = Zalrafen.Kernel.Engine.CreateTextureFlag.RenderTargetDepthStencil | Zalrafen.Kernel.Engine.CreateTextureFlag.AllowInterop;
            p.SizeX = sx;
            p.SizeY = sy;
            p.Format = format;
            p.Mipmaps = 1;
            p.MsType = (byte)mstype;
            p.MsQuality = (byte)msqual;
            p.Gamma = Zalrafen.Kernel.Engine.GammaEnum.none;

            return new VTexture(ref p);
        }

        /// <summary>
        /// Color target that can always be sampled. Multisampling fields keep their defaults.
        /// </summary>
        public static VTexture CreateRenderTexture(int sx, int sy, Zalrafen.Kernel.Engine.PixelFormat format, bool automipmap, Zalrafen.Kernel.Engine.GammaEnum gamma)
        {
            Zalrafen.Kernel.Engine.CreateTexturePara p = new Zalrafen.Kernel.Engine.CreateTexturePara();

            p.Flags = Zalrafen.Kernel.Engine.CreateTextureFlag.RenderTargetColor | Zalrafen.Kernel.Engine.CreateTextureFlag.ShaderResource | Zalrafen.Kernel.Engine.CreateTextureFlag.AllowInterop;

            if (automipmap)
                p.Flags |= Zalrafen.Kernel.Engine.CreateTextureFlag.MipMap;

            p.SizeX = sx;
            p.SizeY = sy;
            p.Format = format;
            // With auto-mipmapping, the MipMap flag is set and Mipmaps is 0; without it, the
            // texture has exactly one level.
            p.Mipmaps = automipmap ? 0 : 1;
            p.Gamma = gamma;

            return new VTexture(ref p);
        }
        #endregion
        
        private bool disposed = false;
        public bool Disposed { get { return disposed; } }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Later calls return here, so the handle is released at most once.
            if (disposed)
                return;

            disposed = true;

            // Only real, owned handles are freed. The dummy handle, the null handle and handles
            // marked not to be destroyed are left alone.
            if (handle.Handle != Zalrafen.Kernel.Engine.TextureHandle.Dummy.Handle && !handle.IsNull && !DontDestoryTextureHandle)
            {
                // dirty approach: check if thread is the mainThread, apart from the fact, that this is MT unsafe, this works at runtime, 
                // since tex was created on the main thread either way
                if (System.Threading.Thread.CurrentThread.ManagedThreadId == Sys.MachineManagerInternal.mainThreadId)
                    handle.Destroy();
                else
                    Engine.EngineApi.RecycleTextureDelayed(handle);
            }

            // The cached Direct3D9 view is disposed too, so GetDxTexture would build a fresh one.
            if (DxTexture != null)
            {
                DxTexture.Dispose();
                DxTexture = null;
            }

            // Clears the handle on every dispose, including when it was not destroyed.
            handle.Clear();
        }
    }

    /// <summary>
    /// Adds bounds and ray-hit queries for the whole mesh and for single subsets. Each returns a
    /// bool alongside its out values.
    /// </summary>
    public abstract class VResGeometry : VResource
    {
        public abstract bool GetBoundingBox(out SlimDX.Vector3 bbMin, out SlimDX.Vector3 bbMax);
        public abstract bool GetBoundingBox(int subsetID, out SlimDX.Vector3 bbMin, out SlimDX.Vector3 bbMax);
        public abstract bool GetBoundingSphere(out SlimDX.Vector3 center, out float radius);
        public abstract bool GetBoundingSphere(int subsetID, out SlimDX.Vector3 center, out float radius);
        public abstract bool MeshIntersected(SlimDX.Vector3 rayPos, SlimDX.Vector3 rayDir);
        public abstract bool MeshIntersected(SlimDX.Vector3 rayPos, SlimDX.Vector3 rayDir, out float distance);
        public abstract bool MeshSubsetIntersected(SlimDX.Vector3 rayPos, SlimDX.Vector3 rayDir, int subsetID, float frame, out float distance);

        /// <summary>
        /// Passes both arguments on, so a null manager throws in the base constructor.
        /// </summary>
        public VResGeometry(VResourceManager resManager, VDevice device) : base(resManager, device)
        {

        }
    }
}
