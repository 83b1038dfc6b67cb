/*
 * Loads an animation rig resource from a URI and evaluates it into skinning and world matrices,
 * optionally blended with a list of mixer items. ValidateComponent2 handles this in order by dirty
 * group. Group A fetches the resource through the resource manager, using the RG generator and a
 * PS parameter set. Group B turns the Simple or Timeline mode settings into the main evaluation
 * parameters. Every pass then builds the blend list from the main parameters and the enabled mixer
 * items, runs the evaluation and publishes both matrix arrays. Mixer items read the loaded rig
 * through their owning component and fill in their own evaluation parameters in their Validate
 * methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using SlimDX;
using Zalrafen.FileFormat;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using static Zalrafen.Kernel.Tools.PerfMon;
using Zalrafen.Utilities;
using URI = System.Uri;

namespace Zalrafen.Basics
{
	[MetaData]
	public class GeoAnimationRig : VComponent, IUriLoader
	{
		#region Init / Kill

		public GeoAnimationRig(VSite site, string name)
			: base(site, name)
		{
		}

		protected override void Dispose(bool disposing)
		{
			// The field is cleared before RemoveCreator is called, so code running during removal
			// sees no rig on this component.
			var rig = animRig;
			animRig = null;
			rig?.RemoveCreator(this);
			base.Dispose(disposing);
		}

		#endregion

		#region Props

		/// <summary>
		/// Stored as an int in AnimationMode. Simple places the main pose by Progress within the
		/// slice's time range, and Timeline uses the Time value directly.
		/// </summary>
		private enum AnimRigAnimMode
		{
			Simple = 0,
			Timeline = 1
		}

		[Editor("Zalrafen.Designer.UriUITypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[DataPool(DataPoolEx.VZWorldRig, DataPoolExtensions = new[] { "vzrig" })]
		[OrdinaryProperty(null, Sort = 11, Category = "Rig", BGroup = BGroup.A, Default = null)]
		internal VUri File;

		[OrdinaryProperty(null, Sort = 12, Category = "Rig", BGroup = BGroup.A, Default = true)]
		internal VBoolean AutoUpdate;

		[Editor("Zalrafen.Designer.Wizards.AnimRigSliceSelectionTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
		[OrdinaryProperty(null, Sort = 21, Category = "Animation", BGroup = BGroup.B)]
		internal VString SliceName;

		[OrdinaryProperty(null, Sort = 22, Category = "Animation", BGroup = BGroup.B, PropertyType = typeof(AnimRigAnimMode), Default = AnimRigAnimMode.Simple, InitialWhenDeserializing = AnimRigAnimMode.Timeline)]
		internal VInt32 AnimationMode;

		[OrdinaryProperty(null, Sort = 23, Category = "Animation", BGroup = BGroup.B, Step = 0.01f, Default = 0.0f)]
		internal VSingle Time;

		/// <summary>
		/// Percentage from 0 to 100, mapped to the selected slice's minT..maxT range in Simple mode
		/// only.
		/// </summary>
		[OrdinaryProperty(null, Sort = 24, Category = "Animation", BGroup = BGroup.B, Min = 0.0f, Max = 100.0f, Step = 0.1f, Default = 0.0f, DisplayMode = MinMaxDisplayMode.Bar, Percentage = true)]
		internal VSingle Progress;

		[PropertyGroupOption(typeof(PgMixerFromAnimSimple), typeof(PgMixerFromAnimTimeline), Label = "Animation Mixer")]
		[OrdinaryProperty(null, Sort = 30, Category = "Animation", BGroup = BGroup.C)]
		internal VGroupPropertyList<PgMixerItemBase> Mixer;

	    [OrdinaryProperty(null, Sort = 50, Category = "Output", BGroup = BGroup.a)]
	    internal VArray<Matrix> SkinningMatrices;

	    [OrdinaryProperty(null, Sort = 51, Category = "Output", BGroup = BGroup.a)]
	    internal VArray<Matrix> WorldMatrices;

	    #endregion

		/// <summary>
		/// Set in group A validation and read by the mixer items through their Component, so they
		/// see the same slice list as the main settings.
		/// </summary>
		internal VResAnimationRig animRig;

		protected override BGroup InputGroups => BGroup.A | BGroup.B | BGroup.C | BGroup.PG;

	    /// <summary>
	    /// Null while no rig is loaded; every slice lookup below tolerates that.
	    /// </summary>
	    public IReadOnlyList<VResAnimationRig.SliceDef> Slices => animRig?.Slices;

		URI[] IUriLoader.GetURIs(UriManager uriManager, object context)
		{
			// The optimization context gets the module's optimized URI list, and any other context
			// gets just the single File URI.
			return context == VModule.OptimizationContext
				? VModule.OptimizeUriLoader(File)
				: new[] {File.Value};
		}

		/// <summary>
		/// With test set, this only reports whether the URI may be replaced, which is refused when
		/// File is bound. Otherwise it stores the new URI and invalidates File's group, so the rig
		/// is requested again on the next validation.
		/// </summary>
		public bool SetNewUri(URI newUri, URI oldUri, bool test)
		{
			if (!test)
			{
				File.SetValue(newUri);
				Invalidate(File.BGroup);
			}
			else if (File.IsBound)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Parameter set handed to the resource manager, which gives it to RG.GenerateResource; it
		/// carries the URI and whether the file should be watched.
		/// </summary>
		private struct PS : IResourceMessage, IResourcePSName
		{
			public URI URI;
			public bool autoUpdate;

			public PS(URI uri, bool auto)
			{
				URI = uri;
				autoUpdate = auto;
			}

			public override string ToString()
			{
				return "PS AnimRig (" + (URI?.ToString() ?? "<null>") + ")";
			}

			public ResourceMessageEventArgs GetMessage()
			{
				return new ResourceMessageEventArgs(SR.E20231, (URI?.ToString() ?? "<null>"));
			}

			public string GetResourcePSName()
			{
				return "Animation Rig Loader: " + (URI?.ToString() ?? "<empty>");
			}
		}

		private class RG : IResourceGenerator
		{
			public static RG Singleton = new RG();

			/// <summary>
			/// Reads the rig document from the URI and builds a native rig from its resources root.
			/// If any step fails, the error is logged and a resource with a zero blob and zero
			/// sizes is still returned. A null URI also yields that empty resource.
			/// </summary>
			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				uint blobLen, dataLen;
				IntPtr data;

				var ps = (PS) parameterSet;

				var blob = IntPtr.Zero;
				uint blobSize = 0;
				uint dataSize = 0;
				var dataBlob = IntPtr.Zero;

				URI reload = null;

				if (ps.URI != null)
				{
					try
					{
						using (var strm = manager.Renderer.UriManager.GetReadStream(ps.URI))
							using (var doc = new Document())
							{
								bool dr = false;
								// The document is read from a native handle supplied by the stream
								// adapter, and its success flag is captured through the closure
								// into dr.
								StreamToNativeAdapter.DoStream(strm, h => dr = doc.Read(h, manager.Renderer.UriManager.GetSize(ps.URI), (sObjectType) VObjectTypes.Resources));
								if (dr)
								{
									var h = EngineApi.CreateAnimationRig();
									try
									{
										if (doc.CreateAnimationRig(h, doc.FindRootObject((sObjectType) VObjectTypes.Resources), out blobLen, out dataLen, out data))
										{
											blob = h;
											blobSize = blobLen;
											dataSize = dataLen;
											dataBlob = data;

											// Ownership of the native rig passes to blob here.
											// Zeroing h stops the finally block from destroying
											// the handle the new resource now holds; on the
											// failure path the handle is destroyed.
											h = IntPtr.Zero;
										}
										else
											throw new Exception(SR.E20232);
									}
									finally
									{
										EngineApi.DestroyAnimationRig(h);
									}
								}
								else
									throw new InvalidOperationException(SR.E20233);
							}
					}
					catch (Exception ex)
					{
						VLog.Error(creator, string.Format(SR.E20276, ps.URI), ex);
					}

					// The watch URI is set whenever auto update is on, even if loading failed
					// above.
					if (ps.autoUpdate)
						reload = ps.URI;
				}

				URI u = reload;
				var res = new VResAnimationRig(manager, blob, blobSize, dataBlob, dataSize);
				if (u != null)
					res.Watch(u);
				return res;
			}

			public MemoryPools ResourceMemoryPool => MemoryPools.System;

			public Token PerformanceToken => VResourceManager.VResGeometryToken;
		}

		/// <summary>
		/// Native evaluation buffers for skinning and world transforms, sized by the rig in group A
		/// validation.
		/// </summary>
		private Matrix44[] results;
		private Matrix44[] resultw;
		
		/// <summary>
		/// Converted copies of results and resultw that are published as outputs; they are
		/// reallocated only when the rig is reloaded.
		/// </summary>
		private Matrix[] outSkinMatrices;
		private Matrix[] outWorldMatrices;
		private AnimRigEvalPara evalpara1;
		/// <summary>
		/// Blend list passed to Eval. It is only ever enlarged, and entries past the count given to
		/// Eval are ignored.
		/// </summary>
		private AnimRigEvalPara[] allevalpara;

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
	    {

            if ((groups & BGroup.A) != BGroup.None)
            {
                // The previous rig is passed as the reuse argument when the resource is requested
                // again.
                animRig = (VResAnimationRig)renderer.ResourceManager.GetResource(this, animRig, RG.Singleton, new PS(File.Value, AutoUpdate.Value), device);
                // prepare the result:
                results = animRig.AllocResult();
	            resultw = animRig.AllocResult();
                outSkinMatrices = new Matrix[results.Length];
                outWorldMatrices = new Matrix[results.Length];

                foreach (var pg in Mixer.Value)
                {
                    pg.Value.OnResourceLoaded(animRig);
                }

                // check for valid slice:
                var sname = SliceName.Value;
                var slices = Slices;
	            // If the stored slice name is not in the new rig, it resets to the first slice and
	            // forces group B, so the main time is derived again from that slice.
	            if (slices != null && slices.Count > 0 && !slices.Any(s => s.Name == sname))
                {
                    SliceName.SetValue(slices[0].Name);
                    groups |= BGroup.B;
                }
            }

            if ((groups & BGroup.B) != BGroup.None)
            {
                // set visible property:
                var isSrt = AnimationMode.Value == (int)AnimRigAnimMode.Simple;
                if (Time.Hidden != isSrt)
                {
                    Time.Hidden = isSrt;
                    Global.GLOBALBRIDGE?.RefreshEditors(this);
                }
                if (Progress.Hidden == isSrt)
                {
                    Progress.Hidden = !isSrt;
                    Global.GLOBALBRIDGE?.RefreshEditors(this);
                }
                
                // get slices:                
                var sname = SliceName.Value;
                var slices = Slices;
                // A slice name that is not found falls back to index 0.
                int sidx = 0;
                if (slices != null)
                    for (int i = 0; i < slices.Count; i++)
                        if (slices[i].Name == sname)
                        {
                            sidx = i;
                            break;
                        }

                // animate:
                evalpara1.Slice = sidx;
                // Without a slice list the Simple mode also falls back to the raw Time value.
                if (isSrt && (slices != null && slices.Count > sidx))
                {
                    var prg = Progress.Value / 100f;
                    // Linear interpolation within the slice range: for minT 2, maxT 6 and Progress
                    // 25, prg is 0.25, giving 0.75*2 + 0.25*6 = 3.
                    evalpara1.Time = (1f - prg) * slices[sidx].minT + prg * slices[sidx].maxT;
                }
                else
                    evalpara1.Time = Time.Value;

                evalpara1.Amount = 1;
                
            }

            // count enabled:
            int allCnt = 1;
            foreach(var pg in Mixer.Value)
            {
                var mi = pg.Value;
                if(mi.IsEnabled)
                {
                    if (mi.evalpara.Amount == 1)
                        allCnt = 0;

                    allCnt++;
                }
            }

            if (allevalpara == null || allCnt > allevalpara.Length)
                allevalpara = new AnimRigEvalPara[allCnt];

            // The fill pass repeats the same reset rule, so the entries end at index 0 and the
            // final allCnt equals the counted size.
            allCnt = 0;
            allevalpara[allCnt++] = evalpara1;
            foreach (var pg in Mixer.Value)
            {
                var mi = pg.Value;
                if (mi.IsEnabled)
                {
                    if (mi.evalpara.Amount == 1)
                        allCnt = 0;
                    allevalpara[allCnt++] = mi.evalpara;
                }
            }
            
            // Eval is given the live count rather than the array length, so stale entries past it
            // are not blended.
            if(animRig != null)
            {
                animRig.Eval(allevalpara, allCnt, results, resultw);
                for (int i = 0; i < results.Length; i++)
                {
                    // The native 4x4 results are converted to SlimDX matrices for the output
                    // properties.
                    outSkinMatrices[i] = results[i].ToSlim();
                    outWorldMatrices[i] = resultw[i].ToSlim();
                }
            }
            
            // assign results:
            SkinningMatrices.SetValue(outSkinMatrices);
            WorldMatrices.SetValue(outWorldMatrices);
            groups |= BGroup.a;

            // need to call base, because there are sub-properties

            return base.ValidateComponent2(renderer, device, groups);
	    }
        
        #region PropertyGroups

        /// <summary>
        /// Base for mixer entries. Each entry owns one evaluation parameter set, and its Amount
        /// percentage becomes the blend weight in group B. The constructor calls OnResourceLoaded
        /// when the owning rig is already loaded, so entries added after loading still get their
        /// slice checked.
        /// </summary>
        [MetaData]
        public abstract class PgMixerItemBase : DeferrablePropertyGroup, IDynamicIcon
        {
            [OrdinaryProperty(null, Sort = 100, Category = "Animation", BGroup = BGroup.B, Min = 0.0f, Max = 100.0f, Step = 0.1f, Default = 100.0f, DisplayMode = MinMaxDisplayMode.Bar, Percentage = true)]
            internal VSingle Amount;

            internal AnimRigEvalPara evalpara;

            protected PgMixerItemBase(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
            {
                var rig = (Component as GeoAnimationRig)?.animRig;
                if(rig!=null)
                {
                    OnResourceLoaded(rig);
                }
            }

            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                base.Validate(renderer, device, ref groups);
                if ((groups & BGroup.B) != BGroup.None)
                {
                    // An Amount of 100 gives exactly 1, which makes the component start its blend
                    // list at this entry.
                    evalpara.Amount = Amount.Value / 100f;
                    groups |= BGroup.pg;
                }
            }

            public virtual void OnResourceLoaded(VResAnimationRig rig) {}

            public Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
            {
                return classIconProvider.GetClassIcon(GetType());
            }
        }

        /// <summary>
        /// Adds per-entry slice selection. When a rig loads, a slice name missing from it is
        /// replaced by the first slice, and group A is invalidated so Validate finds the slice
        /// again. Validate stores the matching slice in curSlice and its index in the parameters,
        /// with index 0 when the name is not found.
        /// </summary>
        [MetaData]
        public abstract class PgMixerFromAnimBase : PgMixerItemBase
        {
            [Editor("Zalrafen.Designer.Wizards.AnimRigSliceSelectionTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
            [OrdinaryProperty(null, Sort = 10, Category = "Animation", BGroup = BGroup.A)]
            internal VString SliceName;

            protected VResAnimationRig.SliceDef curSlice;

            protected PgMixerFromAnimBase(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
            {
            }

            public override void OnResourceLoaded(VResAnimationRig rig)
            {
                var sname = SliceName.Value;
                var slices = (Component as GeoAnimationRig).Slices;
                if (slices != null && slices.Count > 0)
                {
                    if (!slices.Any(s => s.Name == sname))
                    {
                        SliceName.SetValue(slices[0].Name);
                    }
                }

                Invalidate(BGroup.A);
            }


            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
            {
                base.Validate(renderer, device, ref groups);

                if ((groups & BGroup.A) != BGroup.None)
                {
                    var sname = SliceName.Value;
                    var slices = (Component as GeoAnimationRig).Slices;
                    var sidx = 0;
                    if (slices != null)
                        for (var i = 0; i < slices.Count; i++)
                            if (slices[i].Name == sname)
                            {
                                curSlice = slices[i];
                                sidx = i;
                                break;
                            }

                    // The slice index is written, and pg flagged, only when it actually changes.
                    if(evalpara.Slice!=sidx)
                    {
                        evalpara.Slice = sidx;
                        groups |= BGroup.pg;
                    }
                }
            }
        }

        [MetaData]
        public class PgMixerFromAnimSimple : PgMixerFromAnimBase
	    {
	        public PgMixerFromAnimSimple(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
	        {
	        }

	        [OrdinaryProperty(null, Sort = 22, Category = "Animation", BGroup = BGroup.B, Min = 0.0f, Max = 100.0f, Step = 0.1f, Default = 0.0f, Percentage = true, DisplayMode = MinMaxDisplayMode.Bar)]
	        internal VSingle Progress;

	        public override string StaticName => DN;

	        public override string DisplayName => DN;

	        /// <summary>
	        /// Shows the selected slice name, or the class's default tag while no slice name is
	        /// set.
	        /// </summary>
	        public override string IconTag => string.IsNullOrWhiteSpace(SliceName.Value) ? Kernel.MetaData.PropertyGroups.PgMixerFromAnimSimple_TAG : SliceName.Value;

            /// <summary>
            /// base.Validate runs first so that curSlice has been updated under group A before the
            /// Progress mapping uses it. The mapping is the same as the component's Simple mode:
            /// Progress 50 on a slice from 0 to 4 gives time 2.
            /// </summary>
            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
	        {
	            base.Validate(renderer, device, ref groups);

                if ((groups & BGroup.B) != BGroup.None)
                {
                    var prg = Progress.Value / 100f;
                    evalpara.Time = (1f - prg) * curSlice.minT + prg * curSlice.maxT;

                    groups |= BGroup.pg;
                }
            }
        }

	    [MetaData]
	    public class PgMixerFromAnimTimeline : PgMixerFromAnimBase
	    {
	        public PgMixerFromAnimTimeline(IGroupProperty groupProperty, PropertyGroupPreset preset) : base(groupProperty, preset)
	        {
	        }

	        [OrdinaryProperty(null, Sort = 22, Category = "Animation", BGroup = BGroup.B, Step = 0.01f, Default = 0.0f)]
            internal VSingle Time;

	        public override string StaticName => DN;

	        public override string DisplayName => DN;

	        public override string IconTag => string.IsNullOrWhiteSpace(SliceName.Value) ? Kernel.MetaData.PropertyGroups.PgMixerFromAnimTimeline_TAG : SliceName.Value;

            /// <summary>
            /// Uses Time unchanged as the evaluation time; the slice index still comes from the
            /// base class.
            /// </summary>
            public override void Validate(VRenderer renderer, VDevice device, ref BGroup groups)
	        {
	            base.Validate(renderer, device, ref groups);

	            if ((groups & BGroup.B) != BGroup.None)
	            {
	                evalpara.Time = Time.Value;
	                groups |= BGroup.pg;
	            }
	        }
        }

        #endregion
	}
}
