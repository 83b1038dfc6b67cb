/*
 * Generates texture resources from SVG documents. SvgTexPS carries the document reference, pixel
 * size, scale, translation and an async flag. SvgTexRG creates a VResTexture or reuses one,
 * cancels any job stored in its Tag, then attaches and runs a new Job. The Job rasterizes the
 * document either on the calling thread or on a worker task, and hands the finished texture to the
 * resource on the caller's synchronization context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.ImageProc
{
	public partial class SvgToTexture
	{
		#region Parameter Sets

		internal struct SvgTexPS : IResourceMessage, IResourcePSName
		{
			public VResourceRef<VResSvgDocument> SvgDocument;
			public int Width;
			public int Height;
			public Vector2 Scale;
			public Vector2 Translate;
			public bool ASync;

			public SvgTexPS(VResSvgDocument svgDocument, int width, int height, Vector2 scale, Vector2 translate, bool @async)
			{
				this.SvgDocument = new VResourceRef<VResSvgDocument>(svgDocument);
				this.Width = width;
				this.Height = height;
				this.Scale = scale;
				this.Translate = translate;
				this.ASync = @async;
			}

			[Localizable(false)]
			public override string ToString()
			{
				// Scale and Translate are left out of this text, so two sets that differ only in
				// those values read the same.
				return string.Format("PS SvgToTexture: {0}, Size:{1}x{2} {3}",
					SvgDocument.Resource != null ? SvgDocument.Resource.ToString() : "<null>",
					Width, Height, ASync ? "ASync" : "");
			}

			public ResourceMessageEventArgs GetMessage()
			{
				return new ResourceMessageEventArgs("Converting SVG Drawing to Texture");
			}

			public string GetResourcePSName()
			{
				return string.Format("SvgToTexture: {0}", SvgDocument.Resource != null ? SvgDocument.Resource.ToString() : "<null>");
			}
		}
		#endregion

		#region Perf Counter

		internal class SvgTexRG : IResourceGenerator
		{
			public static SvgTexRG Singleton = new SvgTexRG();

			public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
			{
				// The parameter set must be an SvgTexPS; any other boxed type makes this unboxing
				// cast throw InvalidCastException.
				var p = (SvgTexPS)parameterSet;
				var doc = (VResSvgDocument)p.SvgDocument;

				string name = (doc?.Name ?? "SVG-NULL") + " Texture";

				VResTexture res;

				// A reused resource keeps the same VResTexture object, and only its content is
				// replaced by the new job.
				if (reuse == null)
				{
					res = new VResTexture(manager, device, null, name);
				}
				else
				{
					res = (VResTexture)reuse;
				}

				// Cancel the old job
				if (res.Tag is Job) ((Job)res.Tag).Cancel();

				// Create a new job and attach it to the resource
				Job job = new Job(creator, manager, p, res, name);
				res.Tag = job;
				
				// Execute the job
				job.Execute();

				return job.Resource;


			}

			public MemoryPools ResourceMemoryPool { get { return MemoryPools.Video; } }
			public PerfMon.Token PerformanceToken { get { return VResourceManager.VResSvgToken; } }

			private class Job
			{
				IVComponent creator;
				VResourceManager manager;
				SvgTexPS ps;
				/// <summary>
				/// The counter is shared by all texture jobs and only feeds the ji label used by
				/// ToString; Interlocked keeps each label unique across threads.
				/// </summary>
				private static int jobIndex = 0;
				CancellationTokenSource cancellation;

				public VResTexture Resource { get { return res; } }
				VResTexture res;
				string name;
				int ji;

				public override string ToString()
				{
					return "Job " + ji;
				}

				public Job(IVComponent creator, VResourceManager manager, SvgTexPS ps, VResTexture res, string name)
				{
					this.creator = creator;
					this.manager = manager;
					this.ps = ps;
					this.res = res;
					this.name = name;
					this.ji = Interlocked.Increment(ref jobIndex);
				}

				/// <summary>
				/// Cancelling only signals the token: the running task checks it after Convert
				/// returns and disposes its texture, so a superseded job does not write into the
				/// shared resource.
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

						// Indetermined stays true from scheduling until the continuation installs
						// a result.
						res.Indetermined = true;
						var cToken = cancellation.Token;

						Task.Run(() =>
						{
							var r = Convert(cToken);

							if (cToken.IsCancellationRequested && r != null)
								r.Dispose();

							// Throwing with the same token that was given to Task.Run marks the
							// task Canceled rather than Faulted, and the continuation returns
							// early for Canceled tasks.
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

							// This runs on the synchronization context captured when Execute was
							// called; a null texture from a skipped or failed render is passed on
							// as is.
							res.SetTexture(t.Result, name);
							res.Indetermined = false;
							res.InvokeAsyncCallbacks(null);
						},
							TaskScheduler.FromCurrentSynchronizationContext());

						return;
					}

					// On the synchronous path the render runs on the calling thread and cannot be
					// cancelled.
					res.Indetermined = false;
					res.SetTexture(Convert(CancellationToken.None), name);
				}

				private VTexture Convert(CancellationToken cancellationToken)
				{
					VTexture temptexture = null;
					var d = (VResSvgDocument)ps.SvgDocument;

					// Rendering is skipped and null is returned unless the document is valid and
					// width, height and both scale factors are positive; for example, Width 256
					// with Height 0 yields null.
					if (d != null && d.IsValid && ps.Width > 0 && ps.Height > 0 && ps.Scale.x > 0 && ps.Scale.y > 0)
					{
						if (manager.Renderer.Progress != null) manager.Renderer.Progress.Message(SR.E20816, new object[] { d.Name });

						try
						{
							temptexture = SvgTools.CreateTexture(
								SvgTools.Render(
									d.SvgDocument,
									ps.Width > 0 ? (int?)ps.Width : null,
									ps.Height > 0 ? (int?)ps.Height : null,
									ps.Scale.x, ps.Scale.y, ps.Translate.x, ps.Translate.y, cancellationToken
								)
							, 0, true);
						}
						catch (OutOfMemoryException)
						{
							// Running out of memory is logged with its own message and no
							// exception detail. Other errors are logged only when they were not
							// caused by cancellation, and both cases return null.
							VLog.Error(creator, SR.E20817);
						}
						catch (Exception x)
						{
							if (!cancellationToken.IsCancellationRequested)
								VLog.Error(creator, SR.E20818, x);
						}
					}
					return temptexture;
				}
			}
		}
		#endregion
	}
}
