/*
 * Loads an image from a URI into a Direct3D texture, either on the calling thread or on a
 * background worker that drains a static queue of load jobs. ValidateComponent2 packs the node's
 * properties into a PS value and asks the resource manager for a texture through RG. RG's JOB
 * decodes the image, converts it to 32-bit BGRA, resamples it and uploads it. The outcome comes
 * back through each creating node's Status field as a Size or an Exception, which the next
 * VoidRender pass turns into image size values and a Loaded or Failed event.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security;

using Microsoft.DirectX.Direct3D;
using Atalasoft.Imaging;
using Atalasoft.Imaging.ImageProcessing;   
   
using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Format = Microsoft.DirectX.Direct3D.Format;
using Size = System.Drawing.Size;
using Image = System.Drawing.Image;

namespace Zalrafen.ImageProc
{
	[VToolBoxItem("Image Loader Advanced", "AdvImage", "Icons.ImageToTexture.png", "Zalrafen.Nodes.Design", BaseItem = typeof(TextureBase), ParentItem = typeof(SetTexture))]
	[ClassIcon("Icons.ImageToTexture.png", "Zalrafen.Nodes.Design")]
    [Browsable(true), Category("Texture")]
	public class AdvImageToTexture : TextureBase, IValueGenerator, IDynamicIcon, IUriLoader
	{
		/// <summary>
		/// Stateless generator shared by all nodes through Singleton; it builds and rebuilds
		/// VResTexture resources from a PS parameter set.
		/// </summary>
		private class RG : IResourceGeneratorEx
		{
			public static RG Singleton = new RG();

			#region Init and Dispose

			#region IResourceGeneratorEx Member

			/// <summary>
			/// Rebuilds the texture from the resource's stored parameter set, passing the existing
			/// resource as reuse so the same VResTexture object receives the new texture; creator
			/// is null here.
			/// </summary>
			public void DeviceReset(VResourceManager manager, VDevice vDevice, VResource res)
			{
				GenerateResource(null, manager, res, res.ParameterSet, vDevice);
			}

			/// <summary>
			/// Queued jobs are dropped and the running worker is waited out before the texture is
			/// cleared, so no job can attach a texture to this resource afterwards.
			/// </summary>
			public void DeviceLost(VResourceManager manager, VDevice vDevice, VResource res)
			{
				JOB.KillAllJobs();
				((VResTexture)res).SetTexture(null, ((VResTexture)res).Name);
			}

			#endregion

			#region IResourceGenerator Member

			/// <summary>
			/// In async mode this returns at once with a resource whose texture the worker sets
			/// later; in sync mode the texture, or null on failure, is in place on return and
			/// Status has been set.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				PS ps = (PS)parameterSet;
				JOB job = new JOB((AdvImageToTexture)creator, manager, ps, device);
				VResTexture tex = null;

				// if is ASync return now and open the texture in an other thread
				if (ps.ASync)
				{
					// The existing watcher is removed first; it is added again below only when
					// AutoUpdate is set.
					if (reuse != null)
					{
						tex = ((VResTexture)reuse);
						tex.Unwatch();
					}
					else
					{
						// The new resource starts with no texture; the queued job fills it in.
						tex = new VResTexture(manager, device,  null, job.Name);
					}
					job.EnqueueJob(tex);
				}
				else // otherwise do everything in this thread
				{
					object status=null;
					Texture t = null;
					Size imagesize=new Size(0,0);
					// A load failure is not thrown to the caller: the exception becomes the status
					// and the resource gets a null texture with size 0x0.
					try
					{
						t = job.CreateTexture(out imagesize);
						status = imagesize;
					}
					catch(Exception ex)
					{
						status = ex;
					}
					if (reuse != null)
					{
						tex = ((VResTexture)reuse);
						tex.Unwatch();
						tex.SetTexture(t, job.Name, imagesize.Width, imagesize.Height);
					}
					else
					{
						tex = new VResTexture(manager, device,  t, job.Name, imagesize.Width, imagesize.Height);
					}
					// Every node sharing this resource gets the status, so each one reports Loaded
					// or Failed in its own VoidRender pass.
					foreach(object o in tex.Creators)
					{
						if (o is AdvImageToTexture)
						{
							((AdvImageToTexture)o).Status = status;
						}
					}

					// The creator also gets the status directly; when called from DeviceReset it
					// is null and the type check skips it.
					if (creator is AdvImageToTexture)
					{
						AdvImageToTexture n = (AdvImageToTexture)creator;
						n.Status = status;
					}
				}
				// HINT: adding the watcher have to be done in this thread because VResource is not Thread safe
				// (known exceptions: VResource.Unwatch(VComponent), VResource.Watch(Uri)) 
				if (ps.AutoUpdate)
				{
					tex.Watch(ps.URI);
				}
				return tex;
			}

			#endregion
			#endregion

			/// <summary>
			/// One load request: the node, manager, parameters and device, plus the target resource
			/// once enqueued; the static members form the queue that all jobs share.
			/// </summary>
			private class JOB
			{
				/// <summary>
				/// Handle of the running worker invocation; null means no worker is running, and
				/// EnqueueJob starts one only in that case.
				/// </summary>
				private static System.IAsyncResult ar;

				private static System.Collections.ArrayList jobQueue = new System.Collections.ArrayList();
				/// <summary>
				/// Maps a parameter set to its queued job, so a later request with equal parameters
				/// replaces the queued one instead of loading twice.
				/// </summary>
				private static System.Collections.Hashtable jobPS = new System.Collections.Hashtable();

				public static void KillAllJobs()
				{
					lock(typeof(JOB))
					{
						jobQueue.Clear();
						jobPS.Clear();

					}
					// Polls every 100 ms until ar is cleared, which marks the worker as finished. ar is
					// read once per round, as the worker may clear it between a check and its use.
					System.IAsyncResult running;
					while((running = ar) != null)
					{
						running.AsyncWaitHandle.WaitOne(100, false);
					}
					if(lastJob != null)
						lastJob.resource.SetTexture(null, "");
					lastJob = null;
				}

				/// <summary>
				/// Job most recently taken by the worker; KillAllJobs clears its resource's
				/// texture.
				/// </summary>
				static private JOB lastJob;


				private AdvImageToTexture adv;
				private VResourceManager manager;
				private PS ps;
				private VDevice device;
				private string name;

				public VResTexture resource;


				public JOB(AdvImageToTexture adv, VResourceManager manager, PS ps, VDevice device)
				{
					this.adv = adv;
					this.manager = manager;
					this.ps = ps;
					this.device = device;
					this.name = "<none>";
				}

				#region INNER JOB STUFF

				/// <summary>
				/// Example: with jobs A(ps1) and B(ps2) queued, a new C(ps1) removes A, leaving B
				/// then C. Only the first equal entry is removed, because jobPS holds at most one
				/// job per key.
				/// </summary>
				static private void EnqueueJob(JOB job)
				{
					lock(typeof(JOB))
					{
						if (jobPS.ContainsKey(job.ps))
						{
							JOB[] queued = (JOB[])jobQueue.ToArray(typeof(JOB));
							int count = queued.Length;
							for (int i=0; i<count; i++)
							{
								if (job.ps.Equals(queued[i].ps))
								{
									jobQueue.RemoveAt(i);
									break;
								}
							}
							jobPS.Remove(job.ps);
						}
						jobQueue.Add(job);
						jobPS[job.ps] = job;

						if(ar == null)
						{
							EventHandler ev = new EventHandler(ASYNC);
							// BeginInvoke runs ASYNC on a thread-pool thread, and DONE is called
							// when it returns; ev is passed as state so DONE can call EndInvoke.
							ar = ev.BeginInvoke(typeof(JOB), EventArgs.Empty, new System.AsyncCallback(DONE), ev);
						}
					}
				}

				[DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")] [SuppressUnmanagedCodeSecurity] 
				static extern void CopyMemory(IntPtr dst, IntPtr src, int length);

				/// <summary>
				/// Worker loop: takes the oldest job, builds its texture, hands it to the resource
				/// under a lock on the device object, sets Status on the creators, and exits once
				/// the queue is empty.
				/// </summary>
				static private void ASYNC(object sender, EventArgs e)
				{
					while(true)
					{
						// dequeue job
						JOB job = null;

						lock(typeof(JOB))
						{
							if (jobQueue.Count > 0)
							{
								job = ((JOB)jobQueue[0]);
								jobQueue.RemoveAt(0);
							}
						}

						// Recorded so KillAllJobs can clear the texture of the job in flight.
						lastJob = job;

						// execute job
						object status = null;
						try
						{
							Size size;
							Texture tex = job.CreateTexture(out size);

							lock(job.device)
							{
								// If the resource is no longer managed, the new texture is
								// disposed instead of being attached, so it is not left without an
								// owner.
								if(job.resource.StillManaged())
									job.resource.SetTexture(tex, job.resource.Name, size.Width, size.Height);
								else
								{
									tex.Dispose();
									job.resource.SetTexture(null, "");
								}
							}

							status = size;
						}
						catch(Exception ex)
						{
							// On failure the resource keeps its name but holds no texture.
							lock(job.device)
								job.resource.SetTexture(null, job.resource.Name);
							status = ex;
						}


						foreach(object comp in job.resource.Creators)
						{
							AdvImageToTexture ii = comp as AdvImageToTexture;
							if(ii != null)
								ii.Status = status;
						}

						// Exits under the same lock EnqueueJob uses to check the queue, and clears ar
						// there, so a job queued from here on starts a new worker.
						lock(typeof(JOB))
						{
							// Removing the key lets a later request with equal parameters be
							// queued again.
							jobPS.Remove(job.ps);
							if (jobQueue.Count == 0)
							{
								ar = null;
								break;
							}
						}

					} // while(true)

				}


				/// <summary>
				/// EndInvoke collects any exception the worker threw. Clearing ar under the lock
				/// lets the next EnqueueJob start a new worker, unless one has started already.
				/// </summary>
				private static void DONE(System.IAsyncResult _ar)
				{
					try
					{
						EventHandler ev = _ar.AsyncState as EventHandler;
						ev.EndInvoke(_ar);
					}
					catch(Exception ex)
					{
						Console.WriteLine("DONE: " + ex.Message);
					}
					lock(typeof(JOB))
					{
						if (ar == _ar)
							ar = null;
					}
				}

				#endregion
				public void EnqueueJob(VResTexture resource)
				{
					this.resource = resource;
					EnqueueJob(this);
				}

				public string Name
				{
					get {return name;}
				}

				#region Execution
				
				#region Texture Creation
				
				/// <summary>
				/// returns the correct size for the given resize mode.
				/// </summary>
				int GetSize(VAdvImageResize resize, int size, int max)
				{
					//calc higher size
					int high = 1;
					// Computes the smallest power of two not below size, e.g. 300 gives 512 and
					// 256 gives 256.
					while(high < size)
						high <<= 1;
					// Higher takes that power, Lower takes half of it (300 gives 256, 256 gives
					// 128), and any other mode value is used directly as a pixel count. The result
					// is then clamped to 1..max, so Higher for 5000 with a max of 4096 gives 4096.
					switch(resize)
					{
						case VAdvImageResize.Higher:
							size = high;
							break;
						case VAdvImageResize.Lower:
							size = high >> 1;
							break;
						default:
							size = (int)resize;
							break;
					}
					if(size > max)
						size = max;
					else if (size < 1)
						size = 1;
					return size;
				} 
				
				
				/// <summary>
				/// Returns an A8R8G8B8 texture of the computed size and reports the decoded image
				/// size through imageSize; on any failure it throws with imageSize empty.
				/// </summary>
				public Texture CreateTexture(out Size imageSize)
				{
					imageSize = Size.Empty;
					// A progress callback is attached only in async mode, so long decode, convert
					// and resample steps yield the worker thread.
					ProgressEventHandler prog = ps.ASync ? new ProgressEventHandler(this.Progress) : null;

					Texture ret = null;
					AtalaImage img = null;
					try
					{
						// The name is set before loading, so the resource carries the URI even
						// when the load fails.
						name = ps.URI.ToString();

						using(System.IO.Stream s = manager.Renderer.UriManager.GetReadStream(ps.URI))
							img = new AtalaImage(s, prog);

						//convert to ARGB
						if(img.PixelFormat != PixelFormat.Pixel32bppBgra)
						{
							ChangePixelFormatCommand grayCmd = new ChangePixelFormatCommand(PixelFormat.Pixel32bppBgra);
							grayCmd.Progress = prog;

							// Commands that work in place change img itself; otherwise the command
							// returns a new image, and the old one is disposed and replaced.
							if(grayCmd.InPlaceProcessing)
								grayCmd.ApplyToImage(img);
							else
							{
								AtalaImage an = grayCmd.ApplyToImage(img);
								img.Dispose();
								img = an;
							}
						}

						// Taken after format conversion but before resampling, so ImageSizeWidth
						// and ImageSizeHeight report the source dimensions.
						imageSize = img.Size;

						// calc resize values
						int w = GetSize(ps.ResizeW, img.Width, device.Device.DeviceCaps.MaxTextureWidth);
						// On square-only devices both sides then take the larger value, e.g.
						// 512x256 becomes 512x512.
						int h = GetSize(ps.ResizeH, img.Height, device.Device.DeviceCaps.MaxTextureHeight);

						// if square only as of device then square
						if(device.Device.DeviceCaps.TextureCaps.SupportsSquareOnly)
							h = w = Math.Max(h,w);


						// resample if needed
						if((w != img.Width)||(h != img.Height))
						{
							// Bicubic resampling runs only when either side differs from the
							// target size.
							ResampleCommand resCmd = new ResampleCommand(new Size(w, h), ResampleMethod.BiCubic);
							resCmd.Progress = prog;

							if(resCmd.InPlaceProcessing)
								resCmd.ApplyToImage(img);
							else
							{
								AtalaImage an = resCmd.ApplyToImage(img);
								img.Dispose();
								img = an;
							}
						}

						//calc mipmaps
						int levels = ps.GenMipMaps ? 0 : 1;

						// if texture needs no adjustment do it the fast way
						if((h == w)&&((!ps.GenMipMaps)||(device.Device.DeviceCaps.DriverCaps.CanAutoGenerateMipMap)))
						{
							// Fast path, used only when the texture is square, needs no mip maps
							// or the driver can generate them, and dynamic textures are supported:
							// level 0 is locked and pixels are copied straight in.
							if(device.Device.DeviceCaps.DriverCaps.SupportsDynamicTextures)
							{
								// Levels of 0 asks for a full mip chain, filled by
								// AutoGenerateMipMap; 1 means a single level.
								ret = new Texture(
									device.Device, 
									w, 
									h, 
									levels, 
									Usage.Dynamic | Usage.AutoGenerateMipMap, 
									Format.A8R8G8B8, 
									Pool.Default);

								Surface sf = ret.GetSurfaceLevel(0);

								int stride;
								// Discard tells Direct3D the whole level is overwritten, so its
								// old contents need not be kept.
								Microsoft.DirectX.GraphicsStream strm = sf.LockRectangle(LockFlags.Discard, out stride);


								// A single block copy of h*stride bytes is only valid when both
								// rows have the same byte stride; otherwise each row's w*4 bytes
								// are copied on their own.
								if(img.RowStride == stride)
										CopyMemory(strm.InternalData, img.ImageData, h*stride);
								else
									for(int y = 0; y < h; y++)
										CopyMemory(new IntPtr(strm.InternalData.ToInt64() + (long)y*stride), new IntPtr(img.ImageData.ToInt64() + (long)y*img.RowStride), w*4);
								sf.UnlockRectangle();
								sf.Dispose();
								img.Dispose();

								return ret;
							}
						}

						// else use the image loader
						System.IO.MemoryStream ms = new System.IO.MemoryStream();
						// Otherwise the image is written as TGA to memory and TextureLoader builds
						// the texture at w x h. The image filter is None because the image was
						// already resampled; mip levels use linear filtering, and a color key of 0
						// turns color keying off.
						try
						{
							img.Save(ms, new Atalasoft.Imaging.Codec.TgaEncoder(), prog);
							ms.Position = 0;
							ret = TextureLoader.FromStream(
								device.Device,
								ms,
								w,
								h,
								levels,
								Usage.None,
								Format.A8R8G8B8,
								Pool.Default,
								Filter.None,
								Filter.Linear,
								0);
						}
						finally
						{
							if(ms != null)
								ms.Dispose();
						}
					}
					catch(Exception ex)
					{
						// Any partly built texture is disposed before the exception is rethrown
						// for the caller to store as the status.
						imageSize = Size.Empty;
						if(ret != null)
							ret.Dispose();
						ret = null;
						throw ex;
					}
					finally
					{
						// The decoded image is released on every path, once its pixels are in
						// the texture or a load step failed.
						if(img != null)
							img.Dispose();
					}
					return ret;
				}

				private void Progress(object sender, ProgressEventArgs pe)
				{
					// this is needed to yield the thread to the kernel once in a while
					System.Threading.Thread.Sleep(0);
				}

				#endregion


				#endregion

			}

		}

		#region Inits

		/// <summary>
		/// Loads start synchronous, without auto update and with mip maps on; the resize and image
		/// size values start at 0. The size values and the Loaded and Failed events belong to the
		/// VoidRender2 group.
		/// </summary>
		public AdvImageToTexture (VSite site, string name) : base (site, name)  {
			_File = new VUri(BGroup.Render, this);
			_File.Favored = true;
			_AutoUpdate = new VBoolean(BGroup.Render, this, false);
			_ASync = new VBoolean(BGroup.Render, this, false);
			_GenMipMaps = new VBoolean(BGroup.Render, this, true);
			_ResizeWidth = new VInt32(BGroup.Render, this, 0);
			_ResizeHeight = new VInt32(BGroup.Render, this, 0);
			_ImageSizeWidth = new VInt32(BGroup.VoidRender2, this, 0);
			_ImageSizeHeight = new VInt32(BGroup.VoidRender2, this, 0);
			_Loaded = new VStaticEvent(BGroup.VoidRender2, this, "Loaded", "Status");
			_Failed = new VStaticEvent(BGroup.VoidRender2, this, "Failed", "Status");
		}


		#endregion

		/// <summary>
		/// Written after the base data under version 1; the order must match the reads in
		/// Deserialize exactly.
		/// </summary>
		protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Serialize (serializer, context);
			serializer.WriteVersion(1);

			serializer.Write(_File);
			serializer.Write(_AutoUpdate);
			serializer.Write(_ASync);
			serializer.Write(_GenMipMaps);
			serializer.Write(_ResizeWidth);
			serializer.Write(_ResizeHeight);
			serializer.Write(_ImageSizeWidth);
			serializer.Write(_ImageSizeHeight);
			serializer.Write(_Loaded);
			serializer.Write(_Failed);
		}

		protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			base.Deserialize (deserializer, context);
			deserializer.ReadVersion(1);

			_File = (VUri)deserializer.ReadObject();
			_AutoUpdate = (VBoolean)deserializer.ReadObject();
			_ASync = (VBoolean)deserializer.ReadObject();
			_GenMipMaps = (VBoolean)deserializer.ReadObject();
			_ResizeWidth = (VInt32)deserializer.ReadObject();
			_ResizeHeight = (VInt32)deserializer.ReadObject();
			_ImageSizeWidth = (VInt32)deserializer.ReadObject();
			_ImageSizeHeight = (VInt32)deserializer.ReadObject();
			_Loaded = (VStaticEvent)deserializer.ReadObject();
			_Failed = (VStaticEvent)deserializer.ReadObject();
		}





		protected override BGroup InputGroups
		{
			get {return BGroup.Render | BGroup.VoidRender;}
		}

		protected override VEdition Edition
		{
			get { return VEdition.Developer | VEdition.CG; }
		}

		#region Look n' FeelImports

		[SortAttribute(1), VBindable, DefaultValue(null), DataPool(Zalrafen.Kernel.IO.DataPool.All), Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor)), CategoryAttribute("Asset")]
		public ZalrafenUri File{get{return _File.Value;}set{_File.SetValue(value);}}
		[SortAttribute(2), VBindable, DefaultValue(false), CategoryAttribute("Asset")]
		public bool AutoUpdate {get{return _AutoUpdate.Value;}set{_AutoUpdate.SetValue(value);}}
		[SortAttribute(3), VBindable, DefaultValue(false), CategoryAttribute("Asset")]
		public bool ASync {get{return _ASync.Value;}set{_ASync.SetValue(value);}}

		[SortAttribute(4), VBindable, DefaultValue(true), CategoryAttribute("Asset")]
		public bool GenMipMaps {get{return _GenMipMaps.Value;}set{_GenMipMaps.SetValue(value);}}

		[SortAttribute(1), VBindable, DefaultValue(VAdvImageResize.Higher), CategoryAttribute("Resize")]
		public VAdvImageResize ResizeWidth {get{return (VAdvImageResize)_ResizeWidth.Value;}set{_ResizeWidth.SetValue((int)value);}}
		[SortAttribute(2), VBindable, DefaultValue(VAdvImageResize.Higher), CategoryAttribute("Resize")]
		public VAdvImageResize ResizeHeight {get{return (VAdvImageResize)_ResizeHeight.Value;}set{_ResizeHeight.SetValue((int)value);}}

		[SortAttribute(1), VBindable(VBindableSupport.Full), CategoryAttribute("ImageSize")]
		public int ImageSizeWidth{get{return _ImageSizeWidth.Value;}}
		[SortAttribute(2), VBindable(VBindableSupport.Full), CategoryAttribute("ImageSize")]
		public int ImageSizeHeight{get{return _ImageSizeHeight.Value;}}
		#endregion

		private VUri	 _File;
		private VBoolean _AutoUpdate;
		private VBoolean _ASync;
		private VBoolean _GenMipMaps;
		
		
		private VInt32 _ResizeWidth;
		private VInt32 _ResizeHeight;
		
		private VInt32 _ImageSizeWidth;
		private VInt32 _ImageSizeHeight;

		private VStaticEvent _Loaded;
		private VStaticEvent _Failed;

		private object Status;  // gets reset to null after processing, contains the status upon creation, in the creator

		/// <summary>
		/// The Render pass gets or reuses the texture for the current parameter set; if it is
		/// already valid, the sizes are set and Loaded fires. The VoidRender pass then consumes any
		/// Status left by the loading code.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & (BGroup.Render)) != 0)
			{
				// GetHashCode is passed into PS so the value can tell one node's request from
				// another's.
				VResTexture t = (VResTexture)renderer.ResourceManager.GetResource(this, 
					_Texture.Value, RG.Singleton, 
					new PS(_File.Value, _AutoUpdate.Value, _ASync.Value, _GenMipMaps.Value, 
					ResizeWidth, ResizeHeight, GetHashCode()),
					device);

				_Texture.SetValue(t);

				// reset free/loaded/...
				if (t.IsValid)
				{
					_ImageSizeWidth.SetValue(t.OriginalWidth);
					_ImageSizeHeight.SetValue(t.OriginalHeight);
					_Loaded.EnqueueFire(System.EventArgs.Empty);
					groups |= BGroup.VoidRender2;
				}


				groups |= BGroup.Init;
			}
			if (((groups & BGroup.VoidRender) != 0)&&(Status!=null)) //so we know its executed in the async thread
			{
				// A Size means the load succeeded; anything else is the exception from a failed
				// load.
				if(Status is Size)
				{
					Size size = (Size)Status;
					_ImageSizeWidth.SetValue(size.Width);
					_ImageSizeHeight.SetValue(size.Height);
					_Loaded.EnqueueFire(System.EventArgs.Empty);
					groups |= BGroup.Init;
				}
				else
				{
					_ImageSizeWidth.SetValue(0);
					_ImageSizeHeight.SetValue(0);
					_Failed.EnqueueFire(System.EventArgs.Empty);
					// A failure is logged only when a file is set, so a node with no file only
					// fires Failed.
					if(_File.Value != null)
						VLog.Error("AdvImageLoader", String.Format("Failed to load Image: {0}", File), Status as Exception);
				}
				groups |= BGroup.VoidRender2;
				Status = null; // this is important!!! reset status so the creator's dont get reset after recreation thru windows eventhandler
			}

			return groups;
		}

		/// <summary>
		/// Shows the texture's icon when there is one and falls back to the class icon otherwise.
		/// </summary>
		public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
		{
			VResTexture t = Texture;
			if(t != null)
			{
				Image img = t.GetIcon(renderer);
				if(img != null)
					return img;
			}
			return classIconProvider.GetClassIcon(GetType());
		}

		#region IUriLoader Members

		/// <summary>
		/// Returns null when no file is set or the URI is not to be serialized; otherwise returns
		/// the single file URI.
		/// </summary>
		ZalrafenUri[] IUriLoader.GetURIs(Zalrafen.Kernel.IO.UriManager uriManager)
		{
			if((_File == null)||(!_File.ShouldSerializeUri()))
				return null;
			return new ZalrafenUri[]{_File.Value};
		}
		#endregion

		/* INNER CLASS: Parameterset for TextureGenerator */
		private struct PS : IResourceMessage
		{
			/// <summary>
			/// PS is used as a Hashtable key and compared with Equals in the job queue; struct
			/// equality compares every field, so requests whose fields are all equal count as the
			/// same request.
			/// </summary>
			public ZalrafenUri URI;
			public bool AutoUpdate;
			public bool ASync;

			public bool GenMipMaps;
			public bool _dummy_;

			public VAdvImageResize ResizeW;
			public VAdvImageResize ResizeH;
			public int  Hash;

			public PS(ZalrafenUri URI, bool AutoUpdate, bool ASync, bool GenMipMaps, VAdvImageResize ResizeW, VAdvImageResize ResizeH, int Hash)
			{
				this.URI = URI;
				this.AutoUpdate = AutoUpdate;
				this.ASync = ASync;

				this.GenMipMaps = GenMipMaps;
				_dummy_ = false;

				this.ResizeW = ResizeW;
				this.ResizeH = ResizeH;
				this.Hash = 0;
			}

			public override string ToString()
			{
				return String.Format("PS ImgTexLoader ({0}, {1})", URI!=null?URI.ToString():"<null>", AutoUpdate);
			}

			#region IResourceMessage Member

			/// <summary>
			/// Message text used while the image loads, with the URI or "&lt;null&gt;" when none is
			/// set.
			/// </summary>
			public ResourceMessageEventArgs GetMessage()
			{
				return new ResourceMessageEventArgs("Loading Image {0}", URI != null ? URI.ToString() : "<null>");
			}

			#endregion
		}

	}
}
