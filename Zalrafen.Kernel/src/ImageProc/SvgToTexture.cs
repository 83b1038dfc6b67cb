/*
 * Provides a texture component that builds its texture from an SVG source picked by a loader
 * property group, either a file or inline text, along with the resource that holds a parsed SVG
 * document. SvgDocPS describes where the document comes from. SvgDocRG creates or reuses a
 * VResSvgDocument, cancels its previous load, runs a Job that parses inline or on a task, and sets
 * up file watching when auto-update is requested. When group A is invalidated, the component's
 * validation asks the loader for the texture resource.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Tools;
using M = System.Math;

namespace Zalrafen.ImageProc
{
	[MetaData]
	public partial class SvgToTexture : TextureBase, IDynamicIcon, IUriLoader
	{
		#region IUriLoader Members

		/// <summary>
		/// Collects the URIs referenced by the component's property groups into a list and returns
		/// them as an array.
		/// </summary>
		public System.Uri[] GetURIs(UriManager uriManager, object context)
		{
			var list = new System.Collections.Generic.List<System.Uri>();
			this.GetResourceURIsFromPropertyGroups(uriManager, context, list);
			return list.ToArray();
		}

		/// <summary>
		/// The group replacement runs only when test is false, and the method always reports
		/// success.
		/// </summary>
		public bool SetNewUri(System.Uri newUri, System.Uri oldUri, bool test)
		{
			if (!test)
				ReplaceURIsInPropertyGroups(oldUri, newUri);
			return true;
		}
		#endregion

		/// <summary>
		/// Holds the selected loader preset; Serialize and Deserialize store it, and
		/// ValidateComponent2 reads it through Loader.
		/// </summary>
		protected VGroupProperty<PgSvgLoader> _Loader;

		[VBindable(VBindableSupport.None)]
		[Sort(10, 1)]
		[PropertyGroupOption(new Type[] { typeof(PgSvgFileLoaderWS), typeof(PgSvgTextLoaderWS) })]
		public virtual PgSvgLoader Loader
		{
			get { return _Loader.Value ; }
			set { _Loader.SetValue(value); }
		}

		protected override BGroup InputGroups
		{
			get
			{
				// Only A and PG are declared as inputs, and ValidateComponent2 reacts to A.
				return BGroup.A | BGroup.PG;
			}
		}


		public override bool CanCollapseContent
		{
			get
			{
				return true;
			}
		}


		[MetaData]
		internal class SvgText : Zalrafen.Kernel.CModel.VComponentAlias<SvgToTexture>
		{
			/// <summary>
			/// Components created through this alias start with the text loader preset instead of
			/// the file loader that the constructor picks.
			/// </summary>
			protected override void OnInstanceCreated(SvgToTexture c)
			{
				c._Loader.SelectPreset<PgSvgTextLoaderWS>();
			}
		}

		#region Serialization & Creation

		public SvgToTexture(VSite site, string name)
			: base(site, name)
		{
			_Loader = new VGroupProperty<PgSvgLoader>(this, BGroup.A);
			// New components default to the file loader preset, shown expanded.
			_Loader.SelectPreset<PgSvgFileLoaderWS>().Collapsed = false;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// The version marker and the loader must be written in the same order that Deserialize
			// reads them, so both methods have to change together.
			serializer.WriteVersion(1);
			serializer.Write(_Loader);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion<byte>(1);
			// Replaces the loader created by the constructor with the deserialized one.
			_Loader = (VGroupProperty<PgSvgLoader>)deserializer.ReadObject();
		}
		#endregion

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// The loader is asked for its texture only when group A is in the set. If storing that
			// texture into _Texture reports a change, BGroup.a is added to the returned groups.
			if ((groups & BGroup.A) != 0)
			{
				if (_Texture.SetValue(Loader.GetTextureRes())) groups |= BGroup.a;
			}
			return groups;
		}

		public System.Drawing.Image GetImage(Zalrafen.Kernel.CModel.IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			VResTexture texture = this.Texture;
			// A missing or invalid texture falls back to the class icon for this component type.
			if (texture == null || !texture.IsValid)
			{
				return classIconProvider.GetClassIcon(this.GetType());
			}
			return texture.GetIcon(renderer);
		}

		#region Parameter Sets

		internal struct SvgDocPS : IResourceMessage, IResourcePSName
		{
			/// <summary>
			/// Each constructor sets one source: the URI constructor leaves XML null, and the XML
			/// constructor leaves Uri null and AutoUpdate false. Members that branch on the source
			/// check XML first.
			/// </summary>
			public System.Uri Uri;
			public string XML;
			public bool ASync;
			public bool AutoUpdate;

			public SvgDocPS(System.Uri Uri, bool ASync, bool AutoUpdate)
			{
				this.Uri = Uri;
				this.XML = null;
				this.ASync = ASync;
				this.AutoUpdate = AutoUpdate;
			}

			public SvgDocPS(string xml, bool ASync)
			{
				this.Uri = null;
				this.XML = xml;
				this.ASync = ASync;
				this.AutoUpdate = false;
			}

			[Localizable(false)]
			public override string ToString()
			{
				if (XML != null)
					return string.Format("SVG XML{0}", ASync ? " ASync" : "");
				if (Uri == null)
					return "<empty>";
				return string.Format("{0}{1}{2}", Uri, AutoUpdate ? " AutoUpdate" : "", ASync ? " ASync" : "");
			}

			public override int GetHashCode()
			{
				// The hash follows the same priority as ToString: XML text first, then the URI.
				// With neither set, it is 1 when AutoUpdate is true and 0 otherwise, so two empty
				// sets hash alike.
				if (XML != null)
					return XML.GetHashCode();
				if (Uri == null)
					return AutoUpdate ? 1 : 0;
				return Uri.GetHashCode();
			}

			public ResourceMessageEventArgs GetMessage()
			{
				if (XML != null)
					return new ResourceMessageEventArgs("Loading SVG XML");
				return new ResourceMessageEventArgs("Loading SVG {0}", Uri != null ? Uri.ToString() : "<null>");
			}

			public string GetResourcePSName()
			{
				if (XML != null)
					return "SVG XML";
				return string.Format("SVG: {0}", Uri != null ? Uri.ToString() : "<empty>");
			}
		}
		#endregion

		#region Perf Counter

		internal class SvgDocRG : IResourceGenerator
		{
			public static SvgDocRG Singleton = new SvgDocRG();

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				SvgDocPS p = (SvgDocPS)parameterSet;

				// URI sources are named by their invariant string form, and every inline XML
				// source is named "XML".
				string name = p.Uri != null ? UriExTypeConverter.Singleton.ConvertToInvariantString(p.Uri) : "XML";

				VResSvgDocument res;

				if (reuse == null)
				{
					res = new VResSvgDocument(manager, null, name, 0);
				}
				else
				{
					res = (VResSvgDocument)reuse;
					// A reused document stops watching its old URI before the new job loads, and
					// it is watched again below only when AutoUpdate is set.
					res.Unwatch();
				}

				// Cancel the old job
				if (res.Tag is Job) ((Job)res.Tag).Cancel();

				// Create a new job and attach it to the resource
				Job job = new Job(creator, manager, p, res, name);
				res.Tag = job;

				// Execute the job
				job.Execute();

				if (p.AutoUpdate)
				{
					// Watch is called right after Execute, so for an asynchronous load, watching
					// starts before the document arrives.
					job.Resource.Watch(p.Uri);
				}

				return job.Resource;
			}

			public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
			public PerfMon.Token PerformanceToken { get { return VResourceManager.VResMiscToken; } }

			private class Job
			{
				IVComponent creator;
				VResourceManager manager;
				SvgDocPS ps;
				/// <summary>
				/// The counter is shared by all document jobs and is used only for the ji label in
				/// ToString.
				/// </summary>
				private static int jobIndex = 0;
				CancellationTokenSource cancellation;

				public VResSvgDocument Resource { get { return res; } }
				VResSvgDocument res;
				string name;
				int ji;

				public override string ToString()
				{
					return "Job " + ji;
				}

				public Job(IVComponent creator, VResourceManager manager, SvgDocPS ps, VResSvgDocument res, string name)
				{
					this.creator = creator;
					this.manager = manager;
					this.ps = ps;
					this.res = res;
					this.name = name;
					this.ji = Interlocked.Increment(ref jobIndex);
				}

				/// <summary>
				/// Signals cancellation to a running load; clearing the field makes a second Cancel
				/// do nothing.
				/// </summary>
				public void Cancel()
				{
					if (cancellation != null) cancellation.Cancel();
					cancellation = null;
				}

				public void Execute()
				{
					if (ps.ASync)
					{
						cancellation = new CancellationTokenSource();

						res.Indetermined = true;
						var cToken = cancellation.Token;

						Task.Run(() =>
						{
							var r = LoadDocument(cToken);
							// Unlike the texture job, a document produced after cancellation is
							// simply dropped. Throwing here marks the task Canceled, so the
							// continuation leaves the resource untouched.
							cToken.ThrowIfCancellationRequested();
							return r;

						}, cToken).ContinueWith(t =>
						{
							if(t.IsCanceled) return;

							if (t.IsFaulted)
							{
								res.InvokeAsyncCallbacks(t.Exception);
								return;
							}

							// This runs on the caller's synchronization context, and a null result
							// from a failed load is still installed.
							res.SetSvgDocument(t.Result, name, 0);
							res.Indetermined = false;
							res.InvokeAsyncCallbacks(null);

						}, TaskScheduler.FromCurrentSynchronizationContext());

						return;
					}

					res.Indetermined = false;
					var doc = LoadDocument(CancellationToken.None);
					res.SetSvgDocument(doc, name, 0);
				}

				private Svg.SvgDocument LoadDocument(CancellationToken cToken)
				{
					try
					{
						long size = 0;
						// A URI takes priority over XML. If neither is usable, for example Uri is
						// null and XML is only whitespace, null is returned without logging.
						if (ps.Uri != null)
						{
							using (var stream = manager.Renderer.UriManager.GetReadStream(ps.Uri))
							{
								size = stream.Length;
								return SvgTools.Load(stream, cToken);
							}
						}
						else if (!string.IsNullOrWhiteSpace(ps.XML))
						{
							return SvgTools.Load(ps.XML, cToken);
						}
					}
					catch (Exception x)
					{
						// Exceptions, including those from opening the stream, are logged unless
						// the load was cancelled, and null is returned.
						if (!cToken.IsCancellationRequested)
							VLog.Error(creator, SR.E20819, x);
					}
					return null;
				}
			}
		}
		#endregion
	}

	public class VResSvgDocument : VResource
	{
		Svg.SvgDocument svgDocument;
		public Svg.SvgDocument SvgDocument { get { return svgDocument; } }
		/// <summary>
		/// Validity and liveness both mean only that a parsed document is present.
		/// </summary>
		public override bool IsValid { get { return svgDocument != null; } }
		public override bool IsAlive { get { return svgDocument != null; } }
		public override object Value { get { return svgDocument; } }
		string name;
		public string Name { get { return name ?? "<None>"; } }
		public override ResourceInfo ResourceInformation
		{
			get
			{
				string psName = null;

				if (ParameterSet is IResourcePSName)
				{
					psName = ((IResourcePSName)ParameterSet).GetResourcePSName();
				}

				return new ResourceInfo(ResourceCategories.Data, psName);
			}
		}

		long sizeOnDisc = 0;

		public override ResourceMemoryLoad ResourceMemoryUse
		{
			get
			{
				// While a document is present, sizeOnDisc is reported as its memory use; with no
				// document, none is reported.
				if (svgDocument == null) return ResourceMemoryLoad.None;
				return new ResourceMemoryLoad(new MemoryUsage(sizeOnDisc, true), MemoryUsage.None);
			}
		}

		public VResSvgDocument(VResourceManager manager, Svg.SvgDocument svgDocument, string name, long sizeOnDisc)
			: base(manager, null)
		{
			SetSvgDocument(svgDocument, name, sizeOnDisc);
		}

		public void SetSvgDocument(Svg.SvgDocument svgDocument, string name, long sizeOnDisc)
		{
			// Existing content is released through DisposeResource before the new document, name
			// and size are stored. The generation counter is incremented on every call, even when
			// the document is null.
			this.DisposeResource();

			this.svgDocument = svgDocument;
			this.name = name;
			this.sizeOnDisc = sizeOnDisc;
			this.generation++;
		}

		protected override void DisposeResourceInternal()
		{
			this.svgDocument = default(Svg.SvgDocument);
			base.DisposeResourceInternal();
		}

		System.Uri watchUri = null;
		public override void Watch(System.Uri uri)
		{
			// Any previous watch is dropped first, so at most one URI is watched. If registering
			// fails, the exception is swallowed and watchUri stays null, so a later Unwatch has
			// nothing to undo.
			Unwatch();
			if (uri != null)
			{
				try
				{
					ResourceManager.Renderer.UriManager.Watch(uri, this.ResourceManager, this);
					watchUri = uri;
				}
				catch
				{
					watchUri = null;
				}
			}
		}

		public override void Unwatch()
		{
			if (watchUri != null)
			{
				try
				{
					// The finally clears watchUri even when unregistering throws, so a failed
					// Unwatch is not retried while its exception still propagates.
					ResourceManager.Renderer.UriManager.Unwatch(watchUri, this.ResourceManager, this);
				}
				finally
				{
					watchUri = null;
				}
			}
		}

		[Localizable(false)]
		public override string ToString()
		{
			if (svgDocument == null)
				return "<none>";
			else
				return "SVG Document " + svgDocument.ToString();
		}
	}
}
