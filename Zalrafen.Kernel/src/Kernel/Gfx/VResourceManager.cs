/*
 * Caches graphics resources keyed by their parameter-set value, in two hashtables that hold only
 * weak references: one for device-dependent resources and one for device-independent ones.
 * GetResource is the central path: it releases or keeps the caller's old resource, looks for a
 * live cached entry, and otherwise has the generator build one, then registers it, adds the caller
 * as a creator and adds its video memory to the running counters. UngetResource and the dispose
 * results decide whether an unused resource leaves the cache or is pinned in refHolder so its weak
 * reference survives. Device events, file-watch notifications and font or emoji changes are
 * forwarded to, or invalidate, the live cached resources.
 */
namespace Zalrafen.Kernel.Gfx
{
	using Kernel;
	using System;
	using System.Diagnostics;
	using System.ComponentModel;
	using System.Collections;
	using System.Collections.Generic;
	using Zalrafen.Kernel.IO;
	using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Sys;
	using Zalrafen.License;
    using static Zalrafen.Kernel.Tools.PerfMon;

    [Localizable(false)]
    public sealed class VResourceManager: IWatchNotify, IDisposable
    {
		/// <summary>
		/// Entered just before GetResource locks on the generator's type and left as soon as that
		/// lock is held, so it measures only the wait for that lock.
		/// </summary>
		public static Token VResGenLock = new Token("C:WaitForResGen",0xFF00AAFF);
		// these are used, so never remove them!
		public static Token VResNewToken        = new Token("C:NewResourceGen",0xFF00FFFF);
		public static Token VResTextureToken    = new Token("C:TextureResourceGen",0xFF00FFBF);
		public static Token VResVideoInToken    = new Token("C:VideoInputResourceGen",0xFF00FFCF);
		public static Token VResMovieToken      = new Token("C:MovieResourceGen",0xFF00FFDF);
		public static Token VResSvgToken        = new Token("C:SVG-Rasterizer",0xFF00FFBF);
		public static Token VResTextToken       = new Token("C:TextResourceGen",0xFF20FFBF);
        public static Token VResOpenCC          = new Token("C:OpenCC",0xFF20FFBF);
        public static Token VResGeometryToken   = new Token("C:GeometryResourceGen",0xFF00BFFF);
        public static Token VResXMLToken        = new Token("C:XMLResourceGen",0xFF20BFFF);
        public static Token VResShaderToken     = new Token("C:ShaderResourceGen",0xFF40FFFF);
		public static Token VResMiscToken       = new Token("C:ResourceGen",0xFF00BFBF);
		
		private VRenderer renderer;
        /// <summary>
        /// Gates the ResourceMessage event that GetResource raises when it generates a new resource
        /// whose parameter set implements IResourceMessage.
        /// </summary>
        private bool resourceMessagesEnabled;
        /// <summary>
        /// Shared by all calls but touched only on the main thread: it is restarted at the start of
        /// GetResource and read after generation to detect slow creations.
        /// </summary>
        private Stopwatch stopwatch;
        
        public VRenderer Renderer { get { return this.renderer; } }
        public bool ResourceMessagesEnabled 
        { 
            get { return this.resourceMessagesEnabled; } 
            set { this.resourceMessagesEnabled = value; }
        }

        public event ResourceMessageHandler ResourceMessage;

        private void OnResourceMessages(ResourceMessageEventArgs rme)
        {
            if (this.ResourceMessage != null)
                this.ResourceMessage(this, rme);
        }

        private void OnResourceMessages(string msg)
        {
            if (this.ResourceMessage != null)
                this.ResourceMessage(this, new ResourceMessageEventArgs(msg));
        }

        /// <summary>
        /// Only invalidates the creators of matching resources; the font resources stay cached and
        /// undisposed.
        /// </summary>
        public void NotifyProjectFontsChanged()
        {
            this.InvalidateFonts(false);
        }

        /// <summary>
        /// Unlike a project font change, this also drops the matching font resources from the cache
        /// and disposes them.
        /// </summary>
        public void NotifyCharacterSetsChanged()
        {
            this. InvalidateFonts(true);
        }

        public void NotifyProjectEmojisChanged()
        {
            this.InvalidateEmojis(true);
        }

        /// <summary>
        /// Resources are matched by runtime type name, so only classes with exactly these names are
        /// affected. Font metrics in the device-independent table only have their creators
        /// invalidated and are never removed, even when killOld is true. Fonts are first gathered
        /// into a list because RemoveResource changes the hashtable, which must not be modified
        /// while it is being enumerated.
        /// </summary>
        private void InvalidateFonts(bool killOld)
        {
            foreach (WeakReference wr in deviceIndependentRes.Values)
            {
                // Target is read into a local before IsAlive is checked, so the local keeps the
                // object alive for the rest of the iteration.
                VResource res = (VResource)wr.Target;
                if (wr.IsAlive && res != null)
                {
                    string type = res.GetType().Name;
                    if (type == "VResFontMetrics")
                    {
                        res.InvalidateCreators();
                    }
                }
            }
            
            ArrayList remove = new ArrayList();
            foreach (WeakReference wr in deviceDependentRes.Values)
            {
                VResource res = (VResource)wr.Target;
                if (wr.IsAlive && res != null)
                {
                    string type = res.GetType().Name;
                    if (type == "VResFont" || type == "VResStaticFont")
                    {
                        remove.Add(res);
                    }
                }
            }

            foreach (VResource res in remove)
            {
                res.InvalidateCreators();

                // Only with killOld is the resource dropped from its table and disposed; otherwise
                // it stays cached.
                if (killOld)
                {
                    this.RemoveResource(res);
                    res.Dispose();
                }
            }  
        }

        /// <summary>
        /// Gathers fonts from the device-dependent table and text resources from the
        /// device-independent one into one list; RemoveResource picks each resource's table from
        /// its Device, so both kinds are removed from the right table.
        /// </summary>
        private void InvalidateEmojis(bool killOld)
        {
            ArrayList remove = new ArrayList();
            foreach (WeakReference wr in deviceDependentRes.Values)
            {
                VResource res = (VResource)wr.Target;
                if (wr.IsAlive && res != null)
                {
                    string type = res.GetType().Name;
                    if (type == "VResFont" || type == "VResStaticFont")
                    {
                        remove.Add(res);
                    }
                }
            }

            foreach (WeakReference wr in deviceIndependentRes.Values)
            {
                VResource res = (VResource)wr.Target;
                if (wr.IsAlive && res != null)
                {
                    string type = res.GetType().Name;
                    if (type == "VResText")
                    {
                        remove.Add(res);
                    }
                }
            }

            foreach (VResource res in remove)
            {
                res.InvalidateCreators();

                if (killOld)
                {
                    this.RemoveResource(res);
                    res.Dispose();
                }
            }
            
        }

        /// <summary>
        /// Matches the six-argument GetResource so that call can be marshalled to the main thread
        /// through SynchronizeInvoke.
        /// </summary>
        private delegate VResource GetResourceHandler(IVComponent creator, VResource oldResource,
                                                IResourceGenerator generator, ValueType parameterSet,
                                                VDevice device, bool threadCritical);

        /// <summary>
        /// Key is the boxed parameter-set struct and value a WeakReference to the VResource, so
        /// field-wise equal parameter sets share one entry; the table alone does not keep a
        /// resource alive.
        /// </summary>
        internal Hashtable deviceIndependentRes = new Hashtable(HASH_INIT_CAP, HASH_RATIO);         
        /// <summary>
        /// Used whenever a device is passed; the key is still the parameter set alone, and the
        /// device is not part of it.
        /// </summary>
        internal Hashtable deviceDependentRes = new Hashtable(HASH_INIT_CAP, HASH_RATIO);
        /// <summary>
        /// Holds a strong reference, as a key with a null value, to resources whose dispose result
        /// was KeepAlive, so their weak cache entries stay alive with no creators; GetResource
        /// removes the entry once the resource gains a creator again.
        /// </summary>
        private Hashtable refHolder = new Hashtable();
        
        
		private const int HASH_INIT_CAP = 50;
		/// <summary>
		/// Hashtable load factor; a low value keeps more free buckets and fewer collisions at the
		/// cost of memory.
		/// </summary>
		private const float HASH_RATIO	= 0.2f;
        
        internal VResourceManager(VRenderer renderer)
        {
            this.renderer = renderer;
            // mainThread is thread-static, so this marks only the thread that constructs a
            // manager; every other thread sees false.
            mainThread = true;
            this.stopwatch = new Stopwatch();
        }

        ~VResourceManager()
        {
            // Dispose(false) does nothing, so finalization leaves the cached resources untouched.
            Dispose(false);
        }

        public void Dispose()
		{
            Dispose(true);
            GC.SuppressFinalize(this);
		}

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeTable(deviceIndependentRes);
                DisposeTable(deviceDependentRes);
            }
        }

        /// <summary>
        /// Live resources are collected first, then the table is cleared, then each is disposed, so
        /// the Dispose calls run against an already empty table. An exception from one Dispose is
        /// swallowed so the remaining resources are still disposed.
        /// </summary>
        private void DisposeTable(Hashtable table)
        {
            List<IDisposable> disps = new List<IDisposable>();

            foreach (WeakReference wr in table.Values)
            {
                IDisposable resc = wr.Target as IDisposable;
                if (wr.IsAlive && resc != null)
                    disps.Add(resc);
            }

            table.Clear();

            foreach (IDisposable res in disps)
            {
                try { res.Dispose(); }
                catch { }
            }
        }        

		/// <summary>
		/// Only structs that are neither enums nor primitives pass: a boxed int or an enum value
		/// throws ArgumentException, while a custom struct is accepted as a cache key.
		/// </summary>
		public static void CheckParameterSet(ValueType parameterSet)
		{
			if(parameterSet == null)
				throw new NullReferenceException("Parameter Set is null!");

			Type type = parameterSet.GetType();

			if(!type.IsValueType || type.IsEnum || type.IsPrimitive)
				throw new ArgumentException("invalid resource parameter set");
		}

		/// <summary>
		/// Returns a snapshot of live resources from both tables; entries whose targets were
		/// collected are skipped but not removed.
		/// </summary>
		public ArrayList GetResourceList()
		{
			ArrayList list = new ArrayList();

			lock(this)
			{
				if(deviceIndependentRes.Count > 0)
				{
					IDictionaryEnumerator e = deviceIndependentRes.GetEnumerator();
					while(e.MoveNext())
					{
						WeakReference wr	= (WeakReference)e.Value;
						VResource temp		= wr.IsAlive ? wr.Target as VResource : null;
						if(temp != null)
							list.Add(temp);
					}
				}

				IDictionaryEnumerator ee = deviceDependentRes.GetEnumerator();
				if(deviceDependentRes.Count > 0)
				{
					IDictionaryEnumerator e = deviceDependentRes.GetEnumerator();
					while(e.MoveNext())
					{
						WeakReference wr	= (WeakReference)e.Value;
						VResource temp		= wr.IsAlive ? wr.Target as VResource : null;
						if(temp != null)
							list.Add(temp);
					}
				}
			}

			return list;
		}

        #region Memory Management

        /// <summary>
        /// Running totals in bytes, adjusted only through the update methods below.
        /// </summary>
        private long GPUmemoryUseManaged = 0;
        private long GPUmemoryUseDefault = 0;

        /// <summary>
        /// Total size of GPU memory used by resources from the Managed pool.
        /// </summary>
        public long GPUMemoryUseManaged
        {
            get { return GPUmemoryUseManaged; }
        }

        /// <summary>
        /// Total size of GPU memory used by resources from the Default pool.
        /// </summary>
        public long GPUMemoryUseDefault
        {
            get { return GPUmemoryUseDefault; }
        }

        /// <summary>
        /// Updates GPU memory size counters with value from resource.
        /// </summary>
        /// <param name="resource">VResource to account from to the total GPU memory size.</param>
        /// <param name="subtract">Whether to add or subtract the size from the counters. True value will subtract the size from the total counter. </param>
        internal void UpdateGPUMemoryValues(VResource resource, bool subtract)
        {
            // Resources flagged Indetermined are skipped, and any exception leaves the counters
            // unchanged. Managed is tested first, so a category carrying both flags counts only as
            // managed; for example, a 4 MB video load with GPUMemManaged adds 4194304 to the
            // managed total, and the same call with subtract removes it.
            if (resource != null && !resource.Indetermined)
            {
                try
                {
                    MemoryUsage usage = resource.ResourceMemoryUse.MemoryLoad_VIDEO;
                    if (usage.Size > 0)
                    {
                        ResourceInfo info = resource.ResourceInformation;

                        if (!subtract)
                        {
                            if (info.Category.HasFlag(ResourceCategories.GPUMemManaged))
                                GPUmemoryUseManaged += usage.Size;
                            else if (info.Category.HasFlag(ResourceCategories.GPUMemDefault))
                                GPUmemoryUseDefault += usage.Size;
                        }
                        else
                        {
                            if (info.Category.HasFlag(ResourceCategories.GPUMemManaged))
                                GPUmemoryUseManaged -= usage.Size;
                            else if (info.Category.HasFlag(ResourceCategories.GPUMemDefault))
                                GPUmemoryUseDefault -= usage.Size;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Adjusts the default-pool total directly by a size that no resource carries.
        /// </summary>
        internal void UpdateGPUDefaultMemoryValue(long memSize, bool subtract = false)
        {
            if (!subtract)
                GPUmemoryUseDefault += memSize;
            else
                GPUmemoryUseDefault -= memSize;
        }

        /// <summary>
        /// Reports a resource's video memory without touching the counters; it returns true only
        /// when the size is positive and one of the two pool flags is set, with managed taking
        /// priority. Unlike UpdateGPUMemoryValues it does not check Indetermined and does not catch
        /// exceptions.
        /// </summary>
        internal static bool GetGPUMemoryValues(VResource resource, out long managedMem, out long defaultMem)
        {
            managedMem = 0;
            defaultMem = 0;

            if (resource != null)
            {
                MemoryUsage usage = resource.ResourceMemoryUse.MemoryLoad_VIDEO;
                if (usage.Size > 0)
                {
                    ResourceInfo info = resource.ResourceInformation;

                    if ((info.Category & ResourceCategories.GPUMemManaged) != 0)
                    {
                        managedMem = usage.Size;
                        return true;
                    }
                    else if ((info.Category & ResourceCategories.GPUMemDefault) != 0)
                    {
                        defaultMem = usage.Size;
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion

        internal int NumberOfResources
        {
            // Includes entries whose weak references are already dead.
            get { return deviceIndependentRes.Count + deviceDependentRes.Count; }
        }

        /// <summary>
        /// Disposed drops the resource from its table; KeepAlive pins it in refHolder so it stays
        /// findable by parameter set with no creators; any other result leaves the table as it is.
        /// </summary>
        public void UngetResource(IVComponent creator, VResource resource)
        {
            if(creator != null && resource != null)
			{
				switch(resource.RemoveCreator(creator))
				{
					case DisposeResult.Disposed:
						RemoveResource(resource);
						break;
					case DisposeResult.KeepAlive:
						refHolder[resource] = null;
						break;
				}
			}
        }
        
		/// <summary>
		/// The overloads default to no device, which selects the device-independent table, and to
		/// threadCritical false.
		/// </summary>
		public VResource GetResource(IVComponent creator, VResource oldResource, 
		                             IResourceGenerator generator, ValueType parameterSet)
        {
			return GetResource(creator, oldResource, generator, parameterSet, null, false);
        }

		public VResource GetResource(IVComponent creator, VResource oldResource, 
		                     IResourceGenerator generator, ValueType parameterSet, VDevice device)
		{
			return GetResource(creator, oldResource, generator, parameterSet, device, false);
		}

		/// <summary>GetResource typed as the generator's resource class.</summary>
		public T GetResource<T>(IVComponent creator, VResource oldResource,
		                     IResourceGenerator generator, ValueType parameterSet, VDevice device) where T : VResource
		{
			// The cast throws InvalidCastException if the generator returns a resource that is not
			// a T.
			return (T)GetResource(creator, oldResource, generator, parameterSet, device, false);
		}

		public VResource GetResource(IVComponent creator, VResource oldResource, 
		                             IResourceGenerator generator, ValueType parameterSet,
		                             bool threadCritical)
		{
			return GetResource(creator, oldResource, generator, parameterSet, null, threadCritical);
		}

		public VResource GetResource(IVComponent creator, VResource oldResource, 
		                     IResourceGenerator generator, ValueType parameterSet,
		                     VDevice device,
		                     bool threadCritical)
		{
			// Off the main thread a thread-critical request is re-run through SynchronizeInvoke
			// with threadCritical false, so the marshalled call does not try to marshal again.
			if(threadCritical && !mainThread)
				return (VResource)LicInfo.SynchronizeInvoke.Invoke(
					new GetResourceHandler(GetResource),
					new object[] { creator, oldResource, generator, parameterSet, device, false });

			// Validation runs before any lock is taken or any state is changed.
			CheckParameterSet(parameterSet);

            if (mainThread) this.stopwatch.Restart();

			// obtain lock for resource (prevent crashes with shared/global resources)
			VResGenLock.EnterCpu();
			#pragma warning disable 649
			// Calls whose generators share a class are serialized, while different generator
			// classes run concurrently; that is why each table mutation below also locks the
			// hashtable itself.
			lock(generator.GetType())
			{
				VResGenLock.LeaveCpu();
				VResource res				= null;
				bool generatorUsed			= false;
				bool found					= false;

				// A forced update forgets the old resource entirely: neither its creator list nor
				// its table entry is changed below.
				if( oldResource != null && oldResource.ForceUpdate == true )
				{
					oldResource.ForceUpdate = false;
					oldResource = null;
				}

				// check oldResource & remove it if necessary
				if(oldResource != null)
				{
					// When this creator is its only user, the resource leaves the cache but is
					// kept in oldResource so it can be reused or disposed below; otherwise others
					// still use it and only this creator is detached.
					if(oldResource.IsTheOnlyCreator(creator))
					{
						oldResource.InternalRemoveCreator(creator);
						RemoveResource(oldResource);
					}
					else
					{
						oldResource.RemoveCreator(creator);
						oldResource = null;
					}
				}

				// check if a suitable resource is already there
				Hashtable hash = (device != null) ? deviceDependentRes : deviceIndependentRes;
				// Lookup relies on the parameter set's value equality, so a struct equal field by
				// field finds the existing resource.
				WeakReference wr = (WeakReference)hash[parameterSet];

				if(wr != null)
				{
					// Reading Target before IsAlive means a true IsAlive implies temp is non-null,
					// because the local now holds the object.
					VResource temp = (VResource)wr.Target;
					if(wr.IsAlive)
					{
						temp.AddCreator(creator);
						res = temp;
						found = true;
					}
					else
					{
						lock(hash)
						{
							hash.Remove(parameterSet);
						}
					}
				}

				if(!found)
				{
					// if we are here, there is no resource such as we wanted
					try
					{
						// Incremented for the whole generation and registration step and
						// decremented in the finally, even when an exception escapes.
						Runlevels.VDeviceLock.Inc();
						try
						{
							// Reuse happens when the caller's sole-user old resource has the same
							// parameter set and device; it was just removed from the table, so the
							// lookup missed it. If it has no creators and MemoryUseUpdatedOnRemove
							// is set, generatorUsed makes its video memory count again below.
							if(oldResource != null && oldResource.ParameterSet.Equals(parameterSet) && oldResource.Device == device)
							{
								// resource can be re-used.
								// -> this is even quicker than VResource::ChangeParameterSet,
								//    because CreateResource is not called in the first place!
								// which translates to: only checking ParameterSet is enough to know
								// no update is needed.
								res = oldResource;
								if (oldResource.CreatorsCount == 0 && oldResource.MemoryUseUpdatedOnRemove)
									generatorUsed = true;
							}
							else
							{
								// create new resource
								if (resourceMessagesEnabled && parameterSet is IResourceMessage)
									this.OnResourceMessages(((IResourceMessage)parameterSet).GetMessage());
								
								
								using (generator.PerformanceToken.MeasureCpu)
								{
									res = generator.GenerateResource(creator, this, oldResource, parameterSet, device);
								}

								// The device must match the table it is stored in, because
								// RemoveResource and StillManaged pick the table from Device.
								res.SetDevice(device); // needs to be same as in manager
								
								if (mainThread)
								{
									if(!VRenderer.NoStallWarnings)
									{
										// Elapsed time covers the whole call, including the lock
										// wait; for example, 22 ms outside batch rendering and
										// render-to-disk logs a warning naming the parameter set
										// through IResourcePSName or ToString.
										double total = this.stopwatch.Elapsed.TotalMilliseconds;
										if (total > 15.0 && 
											MachineManager.Local.Mode != Zalrafen.Remoting4.MachineMode.BatchRenderer &&
											MachineManager.LocalInternal.Renderer.RenderToDiskState == VRender2DiskState.Off)
										{
											VLog.Warning(creator, string.Format("Resource {0} took {1:0}ms to create and may caused rendering stalls",
												parameterSet is IResourcePSName ? ((IResourcePSName)parameterSet).GetResourcePSName() : parameterSet.ToString(),
												total),
												VPopup.Never);
										}
									}
								}
								

								generatorUsed = true;
							}
						}
						catch(Exception ex)
						{
							// Errors from reuse or generation are logged and swallowed; if no
							// resource was produced, the exception below is thrown instead.
							VLog.Error(SR.Renderer_Module, SR.E20200, ex, VPopup.Never);
						}

						if(res == null)
						{
							throw new Exception(String.Format("Internal Error: ResourceGenerator " +
								"{0} return a NULL resource", generator));
						}

						lock(hash)
						{
							hash[parameterSet] = new WeakReference(res);
						}

						// Call after we placed resourceon hash, because change parameters
						// might already re-place this resource!
						res.ChangeParameterSet( parameterSet );
						res.SetGenerator(generator);

						// add creator to new resource
						res.AddCreator(creator);
						// Once the resource has a creator again, the strong hold in refHolder is
						// no longer needed.
						refHolder.Remove(res);
					}
					finally
					{
						Runlevels.VDeviceLock.Dec();
					}
				}

                // Only freshly generated or re-counted reused resources are added; a cached
                // resource found by lookup is not counted twice.
                if (generatorUsed && res.IsMemoryCritical)
                    this.UpdateGPUMemoryValues(res, false);

				// dispose oldResouce if necessary
				if(oldResource != null)
				{
					// KeepAlive puts the old resource back into the table under its own parameter
					// set, since it was removed earlier, and pins it in refHolder.
					switch(oldResource.InternalDisposeIfUnreferenced())
					{
						case DisposeResult.StillUsed:
							break;
						case DisposeResult.Disposed:
							break;
						case DisposeResult.KeepAlive:
							lock(hash)
							{
								hash[oldResource.ParameterSet] = new WeakReference(oldResource);
							}
							refHolder[oldResource] = null;
							break;
					}
				}

				return res;
			}
			#pragma warning restore 649
		}

        /// <summary>
        /// Removes whatever entry has the resource's parameter-set key in the table chosen by its
        /// Device.
        /// </summary>
        internal void RemoveResource(VResource resource)
        {
            if (resource == null) return;

            Hashtable hashTable = (resource.Device == null) 
                                ? deviceIndependentRes 
                                : deviceDependentRes;

            if(hashTable != null)
			{
				lock(hashTable)
				{
					hashTable.Remove( resource.ParameterSet );
				}
			}
        }

        /// <summary>
        /// Returns true for any entry, including one whose weak reference is already dead.
        /// </summary>
        internal bool HasResource(ValueType parameterSet, VDevice device)
        {
            Hashtable hashTable = (device == null) 
                                ? deviceIndependentRes 
                                : deviceDependentRes;

            if(hashTable != null)
			{
				WeakReference wr = (WeakReference)hashTable[parameterSet];

				if(wr != null)
					return true;
			}

            return false;
        }

        /// <summary>
        /// True only if the cached entry still points to this exact instance; false once it has
        /// been replaced, removed or collected.
        /// </summary>
        internal bool StillManaged(VResource resource)
        {
            Hashtable hashTable = (resource.Device == null) 
                						? deviceIndependentRes : deviceDependentRes;

			if(hashTable == null) return false;

            WeakReference wr = (WeakReference)hashTable[resource.ParameterSet];

            if(wr == null) return false;
			
			return resource == wr.Target;
        }

		#region	[public Void Dump()]
		/// <summary>
		/// Dumps the Resource Counts
		/// </summary>
		[Localizable(false), Conditional("DEBUG")]
		public void Dump()
		{
            lock(this)
            {
                int indepCount = this.deviceIndependentRes.Count;
                int depCount = this.deviceDependentRes.Count;
            }
        }

		[Localizable(false), Conditional("DEBUG")]
		private void DumpTable(IDictionary table)
		{
			IDictionaryEnumerator en = table.GetEnumerator();
			while (en.MoveNext())
			{
				object wrkey = en.Key;
				WeakReference wr = (WeakReference)en.Value;
				VResource res	= wr.IsAlive ? wr.Target as VResource : null;
			}
		}

		public override string ToString()
		{
			lock(this)
			{
				int indepCount		= deviceIndependentRes.Count;
				int devices			= 1;
				int deps			= deviceDependentRes.Count;
				int total			= indepCount + deps;

				// Counts include dead entries, so a manager can report resources that have all
				// been collected.
				if(total == 0)
					return "Resource Manager: empty";
			
				return String.Format("Resource Manager: \n\n   {0} device-independent \n   {1} device-pependent on ({2} devices)" +
					"\n   {3} resources at all",
					indepCount, deps, devices, total
				);
			}
		}
		#endregion

		#region [Device Updates]
		public void DeviceDestroyed(VDevice vDevice)
		{
			IDictionary hash = deviceDependentRes;
			if(hash != null)
			{
				// The values are copied to an array first, so the resources' DeviceDestroyed
				// handlers can change the table without breaking the enumeration.
				WeakReference[] wrs = new WeakReference[hash.Values.Count];
				
				hash.Values.CopyTo(wrs, 0);

				foreach(WeakReference wr in wrs)
				{
					VResource res = wr.Target as VResource;
					if(wr.IsAlive && res != null)
					   res.DeviceDestroyed(this, vDevice);
				}
				
				deviceDependentRes.Remove(vDevice);
			}
		}

		/// <summary>
		/// Every live device-dependent resource receives the call, with the device passed along.
		/// </summary>
		public void DeviceLost(VDevice vDevice)
		{
			IDictionary hash = deviceDependentRes;
			if(hash != null)
			{
				foreach(WeakReference wr in hash.Values)
				{
					VResource res = wr.Target as VResource;
					if(wr.IsAlive && res != null)
					   res.DeviceLost(this, vDevice);
				}
			}
		}

		public void DeviceReset(VDevice vDevice)
		{
			IDictionary hash = deviceDependentRes;
			if(hash != null)
			{
				foreach(WeakReference wr in hash.Values)
				{
					VResource res = wr.Target as VResource;
					if(wr.IsAlive && res != null)
					   res.DeviceReset(this, vDevice);
				}
			}
		}
		#endregion

		#region [IWatchNotify Members]

		/// <summary>
		/// A watch notification forces recreation; a device-independent resource is also dropped
		/// from the cache and unwatched, so the next GetResource generates it again, while a
		/// device-dependent one is disposed only when DisposeOnWatchNotification is set. All
		/// exceptions are swallowed.
		/// </summary>
		public void Notify(object sender, WatcherNotificationType type, 
								object stateObject, System.Uri changedUri, System.Uri oldUri)
		{
			VResource res = stateObject as VResource;
			try
			{
				if(res != null)
				{
					res.ForceRecreation();
					if(res.Device == null)
					{
						this.RemoveResource(res);
						res.Unwatch();
					}
					else if(res.DisposeOnWatchNotification)
					{
						res.Dispose();
					}
				}
			}
			catch(Exception)
			{}
		}

		#endregion

		/// <summary>
		/// One flag per thread shared by all managers: true only on a thread that constructed a
		/// manager, and it decides marshalling and stopwatch use in GetResource.
		/// </summary>
		[ThreadStatic]
		private static bool mainThread;
    }
}
