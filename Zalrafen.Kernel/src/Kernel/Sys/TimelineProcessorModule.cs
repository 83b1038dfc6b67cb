/*
 * Runs one timeline processor per render pipe and drives it from raw byte commands, frame
 * callbacks and renderer lifecycle events. When a renderer appears, one Instance is built per
 * pipe; when it is about to change, those instances are detached and closed. Each Instance turns
 * incoming messages into calls on its TimelineProcessor and sends state, time and render-to-disk
 * results back as raw notifications. The processor asks the Instance to create element handlers,
 * which bind timeline elements to project scenes, scene animations, template animations, playables
 * or a guide. Work that must touch the renderer is queued as actions and runs only when
 * ProcessScheduledActions drains the queue.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

using Zalrafen.Kernel;
using Zalrafen.Remoting4.AutomationModel;
using Zalrafen.Remoting4.SceneModel;
using State = Zalrafen.Remoting4.SceneModel.State;
using Zalrafen.Remoting4.Templates;
using Zalrafen.Remoting4.Timeline;

using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Timeline;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// Registered as a runlevel participant for the Machine runlevel; the per-pipe instances exist
	/// only while a renderer is present.
	/// </summary>
	class TimelineProcessorModule : IRawModule, IRunlevel
	{
		/// <summary>
		/// One entry per render pipe, indexed by pipe number; null while no renderer is set up, and
		/// every caller checks for that.
		/// </summary>
		private Instance[] instances;

		public string Name { get { return "RawTimeline"; } }

		Runlevel IRunlevel.Filter { get { return Runlevel.Machine; } }

		RunlevelPriority IRunlevel.Priority { get { return RunlevelPriority.Normal; } }

		public TimelineProcessorModule()
		{
			// Registration happens in the constructor, so OnInit and OnExit below are driven
			// through the runlevel system rather than called directly.
			Runlevels.Register(this);
		}

		public void OnInit(Runlevel level)
		{
			MachineManager.LocalInternal.RendererChanging += RendererChanging;
			MachineManager.LocalInternal.RendererChanged += RendererChanged;
		}

		private void RendererChanged(object sender, EventArgs e)
		{
			// The renderer is read back from the machine manager because the event arguments carry
			// nothing about it.
			var renderer = MachineManager.LocalInternal.Renderer;

			if(renderer != null)
			{
				// The layout-index event is what gives each instance its RemoteSceneUser and its
				// guide, so it must be subscribed before the instances need them.
				renderer.RenderLayoutManager.LayoutIndexChanged += RenderLayoutManager_LayoutIndexChanged;

				// Builds instances for pipes 0 to PipeCount-1; with PipeCount 3 the array holds
				// pipes 0, 1 and 2, matching the index byte that Execute reads.
				instances = Enumerable.Range(0, MachineManager.LocalInternal.PipeCount).Select(i => new Instance(this, i)).ToArray();
			}
		}

		void RenderLayoutManager_LayoutIndexChanged(object sender, EventArgs e)
		{
			if(instances != null)
			{
				for(int i = 0; i < instances.Length; i++)
					instances[i].OnLayoutIndexChanged();
			}
		}

		private void RendererChanging(object sender, EventArgs e)
		{
			var renderer = MachineManager.LocalInternal.Renderer;

			if(renderer != null && instances != null)
			{
				// The array is copied and the field cleared before closing, so frame, Execute and
				// scheduling calls arriving meanwhile see null and skip the old instances.
				var old = instances.ToArray();
				instances = null;
				foreach(var inst in old)
					inst.Close();
			}
		}

		public bool OnExit(Runlevel level)
		{
			MachineManager.LocalInternal.RendererChanging -= RendererChanging;
			MachineManager.LocalInternal.RendererChanged -= RendererChanged;
			return false;
		}

		void IRawModule.OnBeginFrame(VRenderer renderer, long? clusterClock)
		{
			if(instances != null)
			{
				for(int i = 0; i < instances.Length; i++)
					instances[i].OnBeginFrame(renderer.RenderToDiskState.HasFlag(VRender2DiskState.TimelineR2D), clusterClock);
			}
		}

		public byte[] Execute(byte[] data, VRenderer renderer)
		{
			// The first byte addresses the pipe; without it there is nothing to route on.
			if(data.Length < 1)
				return Instance.Response.Error("Message to short");

			// Read from a byte, so the index is 0 to 255 and is checked against the current pipe
			// count.
			int i = data[0];

			if(instances == null || (i<0) || (i>=instances.Length))
				return Instance.Response.Error(string.Format("Invalid pipe index {0}", i));

			// The whole message, pipe byte included, goes to the instance, which reads its command
			// from byte 2.
			return instances[i].Execute(data, renderer);
		}

		internal void ProcessScheduledActions(VRenderer renderer)
		{
			if(instances != null)
			{
				// Each pipe first purges its state instances and then runs its queued actions with
				// this renderer.
				for(int i = 0; i < instances.Length; i++)
					instances[i].ProcessScheduledActions(renderer);
			}
		}

		private class BaseHandler<TInstance, TTemplateHost> : BaseElementHandler<TInstance, TTemplateHost>
			where TInstance : class
			where TTemplateHost : TemplateHost
		{
			/// <summary>
			/// Gives every handler access to its pipe: the processor, the remote scene user and the
			/// action queue.
			/// </summary>
			public Instance TPM { get; private set; }

			protected BaseHandler(Instance tpm, IElement element) : base(element)
			{
				TPM = tpm;
			}
		}

		#region ProjectHandler
		/// <summary>
		/// Handles elements whose template host is a project; it loads a scene instance through the
		/// pipe's remote scene user and tracks asynchronous loads by command ID.
		/// </summary>
		private class ProjectHandler : BaseHandler<ISceneHandle, ProjectTemplates>, CModel.IAsyncHandler4, Remoting2.IAsyncHandler
		{
			/// <summary>
			/// Receives validation callbacks and ignores them, so a failing validation does not
			/// alter the handler's instance state.
			/// </summary>
			private class AsyncValidationHandler : Remoting2.IAsyncHandler
			{
				private ProjectHandler prjHandler;

				public AsyncValidationHandler(ProjectHandler prjHandler)
				{
					this.prjHandler = prjHandler;
				}

				public void ASyncError(uint cmdID, ulong time, Remoting2.SolbeDoremotingException ex)
				{
				}

				public void SyncPoint(uint cmdID, ulong when, int tag)
				{ }
			}

			public ProjectHandler(Instance tpm, IElement element) : base(tpm, element)
			{ }

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				return string.Format("{0}PRJ({1})", IsExclusive ? "!" : "", Instance);
			}

			/// <summary>
			/// Maps pending load command IDs to the instance reference whose state they settle;
			/// concurrent because the callbacks may arrive on another thread.
			/// </summary>
			private ConcurrentDictionary<uint, InstanceRef<ISceneHandle>> loadCommands = new ConcurrentDictionary<uint, InstanceRef<ISceneHandle>>();

			protected override InstanceRef<ISceneHandle> AcquireInstance()
			{
				// The scene template name comes from the default template's Tag; any missing link
				// in the chain yields null.
				var sceneTemplate = (Template.Tag as SceneTemplates)?.DefaultTemplate?.Tag as string;
				var isR2D = TPM.Processor.IsR2DActive;
				try
				{
					Remoting2.IRemoteScene assetInstance;
					bool isNew;
					uint cmdID = 0;

					// During render-to-disk no async handler is passed, so no completion callbacks
					// come back for this load.
					cmdID = TPM.RemoteSceneUser.LoadSceneWithFlags(null, sceneTemplate, LoadFlags.NotPersistent | LoadFlags.CreateInstance,
						out assetInstance, out isNew, isR2D ? null : this);

					var iRef = TimelineProcessor.GetOrAddInstance<ISceneHandle>(this, assetInstance as ISceneHandle);

					// A command ID of 0 means no command is pending, so the instance is marked
					// Loaded at once; otherwise it stays Loading until Finished or ASyncError
					// arrives.
					if(cmdID == 0)
					{
						iRef.SetState(TimelineProcessor, InstanceState.Loaded);
					}
					else
					{
						loadCommands.TryAdd(cmdID, iRef);
						iRef.SetState(TimelineProcessor, InstanceState.Loading);
					}

					return iRef;
				}
				catch(Exception)
				{
					// StartError
					var iRef = TimelineProcessor.GetOrAddInstance<ISceneHandle>(this, null);
					iRef.SetState(TimelineProcessor, InstanceState.Error);
					return iRef;
				}
			}

			protected override void ReleaseInstance()
			{
			}

			private void SetStateByCommandID(uint cmdID, InstanceState state)
			{
				InstanceRef<ISceneHandle> iRef;
				// TryRemove lets each command settle its instance only once; a callback for an
				// unknown or already handled ID is ignored.
				if(loadCommands.TryRemove(cmdID, out iRef))
				{
					iRef.SetState(TimelineProcessor, state);
				}
			}

			void Remoting2.IAsyncHandler.ASyncError(uint cmdID, ulong time, Remoting2.SolbeDoremotingException ex)
			{
				this.SetStateByCommandID(cmdID, InstanceState.Error);
			}

			void CModel.IAsyncHandler4.Cancelled(ulong when)
			{ }

			void CModel.IAsyncHandler4.Finished(uint cmdID, ulong when, object result)
			{
				this.SetStateByCommandID(cmdID, InstanceState.Loaded);
			}

			void Remoting2.IAsyncHandler.SyncPoint(uint cmdID, ulong when, int tag)
			{ }

			protected override void GotNewPriority(int? newPriority)
			{
				// Only an exclusive, loaded project reaching priority 0 schedules the SetScene
				// call; the scene is captured now, and the call runs later on the render side.
				if(newPriority == 0 && IsExclusive && this.InstanceRef.State == InstanceState.Loaded)
				{
					var rs = this.Instance as Remoting2.IRemoteScene;
					TPM.ScheduleAction(r => ((Remoting2.IRemoteScene)TPM.RemoteSceneUser).SetScene(null, 0, rs, 0, null));
				}
			}

			public override void SetPriorityAfterChildren()
			{
				// Validation runs only for a positive priority, an exclusive and loaded instance,
				// no active render-to-disk and an instance with no Port.
				if(Element.Priority > 0 && IsExclusive && this.InstanceRef.State == InstanceState.Loaded
					&& !TPM.Processor.IsR2DActive && Instance.Port == null)
				{
					(Instance as Remoting2.IRemoteScene).Validate(null, 0, new AsyncValidationHandler(this));
				}

				base.SetPriorityAfterChildren();
			}
		}
		#endregion ProjectHandler

		#region SceneHandler
		/// <summary>
		/// Handles elements whose host is a scene template set; it takes its animation from the
		/// scene loaded by the fundament's project handler.
		/// </summary>
		private class SceneHandler : BaseHandler<IAnimation, SceneTemplates>
		{
			public SceneHandler(Instance tpm, IElement element) : base(tpm, element)
			{ }

			public override string ToString()
			{
				return string.Format("{0}SCN({1})", IsExclusive ? "!" : "", Instance);
			}

			protected override InstanceRef<IAnimation> AcquireInstance()
			{
				// Depends on the fundament's handler; until that scene reference reaches Loaded
				// this returns null, leaving the element without an instance.
				var prjRef = Element.Fundament.ElementHandler.GetInstanceRef<ISceneHandle>();

				if(prjRef == null || prjRef.State < InstanceState.Loaded)
					return null;

				var animation = prjRef.Instance?.Scene?.SceneData;

				if(animation == null)
					return null;

				var sceneTemplate = prjRef.Instance.Scene.SceneTemplates;

				if(sceneTemplate == null)
					return null;

				var iRef = TimelineProcessor.GetOrAddInstance<IAnimation>(this, animation);
				iRef.SetState(TimelineProcessor, InstanceState.Loaded);

				// An existing helper in the Tag is reused, so it keeps the template host and
				// animation it was first created with.
				iRef.Tag = AnimationHelper.Create(iRef.Tag as AnimationHelper, sceneTemplate, animation as IAnimationTimelineProcessor);

				return iRef;
			}

			protected override void ReleaseInstance()
			{
			}

			protected override void GotNewPriority(int? newPriority)
			{
				// When an exclusive, loaded scene becomes priority 0, the element's template data
				// is applied to the animation directly, not through the action queue.
				if(newPriority == 0 && IsExclusive && this.InstanceRef.State == InstanceState.Loaded)
				{
					var sm = Instance as IAnimationTimelineProcessor;
					sm?.ApplyData(Element.TemplateDataElement);
				}

				base.GotNewPriority(newPriority);
			}
		}
		#endregion SceneHandler

		#region AnimationHelper
		/// <summary>
		/// Turns timeline segments and element data into jump, scrub and apply-data calls on one
		/// animation, always through the pipe's action queue.
		/// </summary>
		private class AnimationHelper
		{
			private TemplateHost host;
			private IAnimationTimelineProcessor animation;

			/// <summary>
			/// The other animations hosted next to this one; null when there are none.
			/// </summary>
			IAnimationTimelineProcessor[] others;

			private AnimationHelper(TemplateHost host,
				IAnimationTimelineProcessor animation, IAnimationTimelineProcessor[] others)
			{
				this.host = host;
				this.animation = animation;
				this.others = others;
			}

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				if(others != null)
					return string.Format("{0} ({1} others)", animation, others.Length);

				return string.Format("{0}", animation);
			}

			internal static AnimationHelper Create(AnimationHelper existing, TemplateHost host,
				IAnimationTimelineProcessor animation, IAnimationTimelineProcessor[] others = null)
			{
				// An empty array is normalised to null so ToString and callers only have to test
				// for null.
				if(others != null && others.Length == 0)
					others = null;

				// The existing helper is returned unchanged; the arguments given here are then
				// ignored.
				if(existing != null)
					return existing;

				return new AnimationHelper(host, animation, others);
			}

			private ITemplateDataElement lastTDE = null;
			/// <summary>
			/// De-duplicates template data by reference: the same object twice in a row yields null
			/// the second time, so the animation is not fed data it already has.
			/// </summary>
			private ITemplateDataElement GetTDEUpdate(ITemplateDataElement tde)
			{
				// Passing null also resets the cache: if lastTDE held an object, it becomes null
				// and the call returns null, so the next real data counts as new.
				if(ReferenceEquals(tde, lastTDE))
					return null;

				lastTDE = tde;
				return tde;
			}

			internal void EnsureOutState(Instance tpm)
			{
				tpm.ScheduleAction(r =>
				{
					if(animation != null)
					{
						var tdeUp = GetTDEUpdate(null);
						// Tries BeginDefault, then EndDefault, then Begin, stopping at the first
						// jump that succeeds; End is the last resort.
						if(!animation.JumpAction(StateType.BeginDefault, tdeUp) &&
							!animation.JumpAction(StateType.EndDefault, tdeUp) &&
							!animation.JumpAction(StateType.Begin, tdeUp))
							animation.JumpAction(StateType.End, tdeUp);
					}
				});
			}

			/// <summary>
			/// Acts only when the host is an AnimationTemplates; with any other host, or none, the
			/// segment is ignored.
			/// </summary>
			internal void ExecuteSegment(Instance tpm, ISegment seg, long timeInSegment, UpdateFlags updateFlags)
			{
				var animTemplates = host as AnimationTemplates;

				if(animTemplates != null)
				{
					int cid = seg.ConnectionID;

					// playing connection, scrubbing connection
					if(cid != 0)
					{
						// Relative position in the segment, for example 250 ticks into a 1000-tick
						// segment gives 0.25; it is computed now, not when the action runs.
						var relPos = timeInSegment / (double)seg.Duration;

						tpm.ScheduleAction(r =>
						{
							ITemplateDataElement updatedData = null;
							var curElem = seg.Element;
							if(curElem != null)
							{
								// Data from the element's out-element takes precedence over the
								// element's own data.
								updatedData = curElem.OutElement?.TemplateDataElement ?? curElem.TemplateDataElement;

								if(seg.Type == SegmentType.Transition)
								{
									var dp = animation.GetDataPointRelative(cid);

									// In a transition, before the animation's data point for this
									// connection, the previous element's data is shown; with a
									// data point of 0.5, a relative position of 0.25 uses the
									// previous element.
									if(relPos < dp && curElem.PrevElement != null)
										updatedData = curElem.PrevElement.TemplateDataElement;
								}
							}

							if(animation != null)
								animation.ScrubAction(cid, relPos,
									GetTDEUpdate(updatedData),
									updateFlags.HasFlag(UpdateFlags.MasterFlag));
						});
					}
					else
					{
						var opSid = seg.StateID;

						State state;
						IAnimationReference outAnimRef = null;
						// A state ID of 0, or one the host cannot resolve, produces no jump; the
						// resolved state's ID replaces the segment's.
						if(opSid > 0 && animTemplates.TryGetState(opSid, out outAnimRef, out state))
						{
							opSid = state.ID;
							tpm.ScheduleAction(r =>
							{
								ITemplateDataElement updatedData = null; var curElem = seg.Element;
								if(curElem != null)
								{
									updatedData = curElem.OutElement?.TemplateDataElement ?? curElem.TemplateDataElement;
								}

								if(animation != null)
									animation.JumpAction(opSid, GetTDEUpdate(updatedData));
							});
						}
					}
				}
			}

			internal void ApplyData(Instance tpm, IElement element)
			{
				ITemplateDataElement updatedData = element.OutElement?.TemplateDataElement ?? element.TemplateDataElement;
				// De-duplication happens at call time; only new data schedules an ApplyData
				// action.
				updatedData = GetTDEUpdate(updatedData);

				if(updatedData != null)
				{
					tpm.ScheduleAction(r =>
					{
						animation.ApplyData(updatedData);
					});
				}
			}
		}
		#endregion AnimationHelper

		#region AnimationHandler
		/// <summary>
		/// Handles elements of animation templates that are not single-template playables; it
		/// resolves the animation model from the scene loaded by the fundament.
		/// </summary>
		private class AnimationHandler : BaseHandler<IAnimation, AnimationTemplates>
		{
			public static IAnimationTimelineProcessor Resolve<THost>(IElementHandler handler,
				out IAnimationTimelineProcessor[] others, out THost actualHost)
				where THost : TemplateHost
			{
				others = null;
				actualHost = null;

				var element = handler.Element;

				// The fundament must hold a loaded IAnimation that is also an
				// IAnimationTimelineProcessor, or nothing is resolved.
				var prjRef = element?.Fundament?.ElementHandler?.GetInstanceRef<IAnimation>();
				if(prjRef == null || !(prjRef.Instance is IAnimationTimelineProcessor) || prjRef.State < InstanceState.Loaded)
					return null;

				var sceneObj = (prjRef.Instance as VComponent)?.Site as VScene;
				if(sceneObj == null)
					return null;
				
				// The host is looked up in the scene's template hosts by the element template
				// host's absolute URI.
				var prjHost = sceneObj.SceneTemplates?.Hosts[element.TemplateDataElement.Template.Host.AbsoluteUri, true];
				actualHost = prjHost as THost;

				// Only the AnimationTemplates type resolves an animation; for any other THost the
				// result is null, though actualHost may still be set.
				if(typeof(THost) == typeof(AnimationTemplates))
				{
					var prjType = prjHost as AnimationTemplates;
					if(prjType != null)
					{
						try
						{
							State state;
							IAnimationReference animRef;
							if(prjType.TryGetState(element.TemplateDataElement.Template.ID, out animRef, out state))
							{
								var animation = animRef?.AnimationModel?.Tag as IAnimationTimelineProcessor;

								// Every other hosted animation is collected; a model whose Tag is
								// not a timeline processor adds a null entry.
								others = prjType.HostedAnimations
									.Where(ar => ar != animRef)
									.Select(ar => ar.AnimationModel.Tag as IAnimationTimelineProcessor).ToArray();

								return animation;
							}
							else
								return null;
						}
						catch(Exception)
						{
							return null;
						}
					}
				}

				return null;
			}

			public AnimationHandler(Instance tpm, IElement element) : base(tpm, element)
			{ }

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				return string.Format("{0}SCN({1})", IsExclusive ? "!" : "", Instance);
			}

			protected override InstanceRef<IAnimation> AcquireInstance()
			{
				IAnimationTimelineProcessor[] others;
				AnimationTemplates actualHost;
				var animation = Resolve<AnimationTemplates>(this, out others, out actualHost);

				if(animation == null)
					return null;

				var iRef = TimelineProcessor.GetOrAddInstance<IAnimation>(this, animation);
				iRef.SetState(TimelineProcessor, InstanceState.Loaded);

				iRef.Tag = AnimationHelper.Create(iRef.Tag as AnimationHelper, actualHost, animation, others);

				return iRef;
			}

			protected override void ReleaseInstance()
			{
			}

			public override void ExecuteSegment(ISegment[] segs, int index, long timeInSegment, UpdateFlags updateFlags)
			{
				// Segments are only executed while this handler is exclusive and its instance is
				// loaded.
				if(IsExclusive && this.InstanceRef.State == InstanceState.Loaded)
				{
					(InstanceRef.Tag as AnimationHelper).ExecuteSegment(TPM, segs[index], timeInSegment, updateFlags);
				}
			}

			protected override void Cleanup(InstanceRef<IAnimation> inst)
			{
				(inst.Tag as AnimationHelper)?.EnsureOutState(TPM);
			}
		}
		#endregion AnimationHandler

		#region PlayableHandler

		/// <summary>
		/// Handles single-template animations as playable instances, loading and releasing them
		/// through scheduled actions and positioning them on each segment.
		/// </summary>
		private class PlayableHandler : BaseHandler<IPlayableInstance, AnimationTemplates>
		{
			/// <summary>
			/// Resolution results cached across AcquireInstance calls; once an animation is found
			/// it is not resolved again.
			/// </summary>
			IAnimationTimelineProcessor[] others;
			AnimationTemplates actualHost;
			IAnimationTimelineProcessor animation;

			IPlayable playable;

			public PlayableHandler(Instance tpm, IElement element) : base(tpm, element)
			{ }

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				return string.Format("{0}PLY({1})", IsExclusive ? "!" : "", Instance);
			}

			protected virtual bool FindAnimation(ref IAnimationTimelineProcessor a)
			{
				// Only resolves while the animation is still null; a failed try leaves it null so
				// the next acquire tries again.
				if(a == null)
                {
					a = AnimationHandler.Resolve<AnimationTemplates>(this, out others, out actualHost);
				}

				return a != null;
			}

			protected override InstanceRef<IPlayableInstance> AcquireInstance()
			{
				if(!FindAnimation(ref animation))
					return null;

				if(playable == null)
					return null;

				var pInst = playable.AcquireInstance();

				if(pInst == null)
					return null;

				var iRef = TimelineProcessor.GetOrAddInstance<IPlayableInstance>(this, pInst);
				// Starts as Loading; the scheduled load action runs later on the render side.
				iRef.SetState(TimelineProcessor, InstanceState.Loading);
				iRef.Tag = AnimationHelper.Create(iRef.Tag as AnimationHelper, actualHost, animation, others);

				var ac = iRef.Instance.CreateLoadAction(Element.TemplateDataElement);

				if(ac != null)
				{
					TPM.ScheduleAction(ac);
				}
				else
				{
					// With no load action the instance is marked LoadFailed at once, and still
					// returned so the state can be reported.
					iRef.SetState(TimelineProcessor, InstanceState.LoadFailed);
				}

				return iRef;
			}

			protected override void ReleaseInstance()
			{
				TPM.ScheduleAction(Instance.CreateReleaseAction());
			}

			protected override void GotNewPriority(int? newPriority)
			{
				var pInst = Instance;

				if(pInst != null)
				{
					// Lifted comparisons on a null priority are false, so null falls through to
					// Activate like 0; negative and positive priorities call Prepare with false
					// and true.
					if(newPriority < 0)
						pInst.Prepare(false);
					else if(newPriority > 0)
						pInst.Prepare(true);
					else
						pInst.Activate();
				}
			}

			public override void ExecuteSegment(ISegment[] segs, int index, long timeInSegment, UpdateFlags updateFlags)
			{
				if(IsExclusive && this.InstanceRef.State == InstanceState.Loaded)
				{
					var helper = InstanceRef.Tag as AnimationHelper;
					if(helper != null)
						helper.ExecuteSegment(TPM, segs[index], timeInSegment, updateFlags);

					// The out-element's segments are put before the current ones so the playable
					// can see the whole sequence.
					var outs = segs[index].Element.OutElement?.Segments;
					var allSegs = segs;
					int offset = index;

					if(outs != null)
					{
						allSegs = outs.Concat(segs).ToArray();
						// The index is shifted by the prepended count; with two out segments and
						// index 1 the same segment sits at offset 3.
						offset = outs.Length + index;
					}

                    if (TimelineProcessor?.Timebase != null)
                    {
						var i = Instance;
						// The playable reports its position in timebase ticks, which is converted
						// to seconds before use.
						var timeTicks = i.GetPosition(TimelineProcessor.Timebase, allSegs, offset, timeInSegment, updateFlags);
						var timeSec = TimelineProcessor.Timebase.ToSeconds(timeTicks);
						// With the master flag the playable is scrubbed, passing the prelude-prep
						// flag; otherwise it plays from that time.
						if(updateFlags.HasFlag(UpdateFlags.MasterFlag))
							i.Scrub(timeSec, updateFlags.HasFlag(UpdateFlags.PreludePrepRegion));
						else
							i.Play(timeSec);
					}
				}
			}
		}
		#endregion PlayableHandler

		#region GuideHandler

		/// <summary>
		/// A playable handler for the guide asset: it builds its own element and segment instead of
		/// taking them from the timeline.
		/// </summary>
		private class GuideHandler : PlayableHandler
		{
			/// <summary>
			/// A synthetic element starting at 0 with the largest possible duration, no fundament,
			/// no previous or out element and priority 0.
			/// </summary>
			class GuideElement : IElement
			{
				GuideHandler guideHandler;
				TimelineProcessor processor;
				ITemplateDataElement tde;

				ISegment[] segments;

				public GuideElement(TimelineProcessor processor, ITemplateDataElement tde)
				{
					this.processor = processor;
					this.tde = tde;

					segments = new ISegment[] { new GuideSegment(this) };
				}

				public IElementHandler ElementHandler
				{
					get
					{
						return guideHandler;
					}
					set
					{
						// Only a GuideHandler is kept; any other handler assigned here is stored
						// as null.
						guideHandler = value as GuideHandler;
					}
				}

				public long Begin
				{
					get
					{
						return 0;
					}
				}

				public long Duration
				{
					get
					{
						return long.MaxValue;
					}
				}

				public long End
				{
					get
					{
						// Begin is 0, so adding long.MaxValue cannot overflow.
						return Begin + Duration;
					}
				}

				public IElement Fundament
				{
					get
					{
						return null;
					}
				}

				public int ID
				{
					get
					{
						return -1;
					}
				}

				public int Level
				{
					get
					{
						return -1;
					}
				}

				public int NewPriority
				{
					get
					{
						return 0;
					}
				}

				public IElement PrevElement
				{
					get
					{
						return null;
					}
				}

				public IElement OutElement
				{
					get
					{
						return null;
					}
				}

				public int Priority
				{
					get
					{
						return 0;
					}
				}

				public ISegment[] Segments
				{
					get
					{
						return segments;
					}
				}

				public ITemplateDataElement TemplateDataElement
				{
					get
					{
						return tde;
					}
				}

				public TimelineProcessor TimelineProcessor
				{
					get
					{
						return processor;
					}
				}
			}

			/// <summary>
			/// The guide's single segment mirrors the element's times and uses connection 1, state
			/// 0 and the Layer type.
			/// </summary>
			class GuideSegment : ISegment
			{
				GuideElement e;

				public GuideSegment(GuideElement e)
				{
					this.e = e;
				}

				public long Begin
				{
					get
					{
						return e.Begin;
					}
				}

				public long Duration
				{
					get
					{
						return e.Duration;
					}
				}

				public long End
				{
					get
					{
						return e.End;
					}
				}

				public int ConnectionID
				{
					get
					{
						return 1;
					}
				}

				public IElement Element
				{
					get
					{
						return e;
					}
				}

				public int ElementID
				{
					get
					{
						return e.ID;
					}
				}

				public int ID
				{
					get
					{
						return -1;
					}
				}

				public int Level
				{
					get
					{
						return -1;
					}
				}

				public int StateID
				{
					get
					{
						return 0;
					}
				}

				public SegmentType Type
				{
					get
					{
						return SegmentType.Layer;
					}
				}
			}

			public static IElementHandler Create(Instance tpm, Uri assetUri)
			{
				// Fresh template data whose first element gets the asset URI as its playable
				// asset.
				var tde = (new TemplateData())[0];

				tde.Data.Playable.Asset = assetUri;
				var te = new GuideElement(tpm.Processor, tde);

				var h = new GuideHandler(tpm, te);
				// Element and handler reference each other, so the element can report its handler
				// back to the processor.
				te.ElementHandler = h;

				return h;
			}

			public GuideHandler(Instance tpm, IElement element) : base(tpm, element)
			{ }

			[System.ComponentModel.Localizable(false)]
			public override string ToString()
			{
				return string.Format("{0}Guide({1})", IsExclusive ? "!" : "", Instance);
			}

			/// <summary>
			/// Guides have no host animation and never resolve one; they go on without it.
			/// </summary>
			protected override bool FindAnimation(ref IAnimationTimelineProcessor a)
			{
				// Skips resolution, so the helper built in AcquireInstance has no host and its
				// ExecuteSegment returns without doing anything.
				return true;
			}

			protected override void GotNewPriority(int? newPriority)
			{
				base.GotNewPriority(newPriority);
			}

			public override void NotifyInstanceStateChanged()
			{
				// Any instance state change activates the guide's playable as if it had reached
				// priority 0.
				GotNewPriority(0);
			}

			public override void ExecuteSegment(ISegment[] segs, int index, long timeInSegment, UpdateFlags updateFlags)
			{
				// The given segments are replaced by the guide's own one-segment array; the index
				// is passed through as is.
				base.ExecuteSegment(base.Element.Segments, index, timeInSegment, updateFlags);
			}
		}
		#endregion GuideHandler

		#region RenderToDiskHandler

		/// <summary>
		/// Starts and stops a timeline render-to-disk job for one pipe.
		/// </summary>
		private class RenderToDiskHandler : IR2DHandler
		{
			/// <summary>
			/// Static, so a single lock is shared by the handlers of all pipes.
			/// </summary>
			private static object LOCK = new object();

			private Instance tpm;
			IR2DCallbacks callbacks;
			PlayoutConfig2 cfg;
			RenderToDisk renderToDisk;

			public RenderToDiskHandler(Instance tpm, IR2DCallbacks callbacks)
			{
				this.tpm = tpm;
				this.callbacks = callbacks;
			}

			public bool IsR2DActive
			{
				get
				{
					lock (LOCK)
					{
						// Becomes true as soon as Start succeeds, before the scheduled recording
						// action has run.
						return this.renderToDisk != null;
					}
				}
			}

			public bool Start(string jsonJob)
			{
				lock (LOCK)
				{
					Web.RenderToDiskJob job = null;
					try
					{
						// Parse failures and each missing or invalid field are logged and end with
						// false, so a bad job never starts.
						job = Utilities.JSON<Web.RenderToDiskJob>.FromJson(jsonJob);

						if (job == null)
						{
							VLog.Error(SR.R2D_Module, SR.E21409, VPopup.Never);
							return false;
						}
						if (job.Preset == null)
						{
							VLog.Error(SR.R2D_Module, SR.E21410, VPopup.Never);
							return false;
						}
						if (job.Timebase == null)
						{
							VLog.Error(SR.R2D_Module, SR.E21411, VPopup.Never);
							return false;
						}
						if (job.Duration < 0)
						{
							VLog.Error(SR.R2D_Module, SR.E21412, VPopup.Never);
							return false;
						}
					}
					catch (Exception ex)
					{
						VLog.Error(SR.R2D_Module, SR.E21413, ex, VPopup.Never);
						return false;
					}

					// Only timebases over 1000 or 1001 are accepted.
					if (job.Timebase.Denominator != 1000 && job.Timebase.Denominator != 1001)
						return false;

					// A second job on the same handler is refused while one is running.
					if (renderToDisk != null)
						return false;

					if (MachineManager.LocalInternal.Renderer == null)
						return false;

					var rtd = RenderToDisk.GetSingletonForTimelineR2D();

					// If the singleton is already bound to the current renderer, a separate
					// instance is opened for it.
					if (rtd.Renderer == MachineManager.LocalInternal.Renderer)
						rtd = RenderToDisk.Open(MachineManager.LocalInternal.Renderer);

					// Unless the job asks to show in program, the guide is disabled for the
					// duration of the job.
					if (!job.GuideFlags.HasFlag(GuideFlags.ShowInProgram))
						this.tpm.Processor.GuideDisabled = true;

					this.renderToDisk = rtd;

					tpm.ScheduleAction(renderer =>
					{
						// The configuration is built and recording started on the render side,
						// inside the scheduled action.
						var cfg = job.Preset.Config;

						// Capture runs from frame 1000 to 1000 plus the duration; a 250-frame job
						// stops at 1250. FPS is numerator / 1000, so 25000/1000 gives 25 and
						// 30000/1001 gives 30 with UseTimeBase1001 set.
						this.cfg = new PlayoutConfig2()
						{
							TimelineR2D = true,
							FireSceneEventsMode = PlayoutConfig2.SceneEventModes.None,
							TimingMode = PlayoutConfig2.TimingModes.CustomFPS,
							CapturedTime = 10.0,
							PrepareStartedFrame = 996,
							CaptureStartedFrame = 1000,
							CaptureStoppedFrame = (ulong)(1000 + job.Duration),
							CapturedInteraction = false,
							CapturedRemoteCommands = false,
							FPS = (ushort)(job.Timebase.Numerator / 1000),
							UseTimeBase1001 = job.Timebase.Denominator == 1001,

							ImageFormat = cfg.Format,
							ImageWidth = (uint)cfg.Width,
							ImageHeight = (uint)cfg.Height,
							InterlaceMode = cfg.Interlacing,
							WriteAudio = cfg.Audio != PlayoutAudio.None,
							Alpha = cfg.Alpha != Remoting2.PlayoutAlpha.None,
							AlphaOutput =
								cfg.Alpha == Remoting2.PlayoutAlpha.Straight ?
								Video.VideoPipe.StreamInfo.AlphaOutputEnum.Straight :
								cfg.Alpha == Remoting2.PlayoutAlpha.Premultiplied ?
								Video.VideoPipe.StreamInfo.AlphaOutputEnum.Premultiplied :
								default(Video.VideoPipe.StreamInfo.AlphaOutputEnum),
							EncodeFlags = 0,
							Use16Bit = false,
							BaseFilename = ToFileNamePart(job.Name) + "[" + Guid.NewGuid().ToString("N") + "]",
							OutputFolder = System.IO.Path.GetTempPath()
						};

						
						VLog.Info(string.Format(SR.E21414, this.cfg.OutputFolder, this.cfg.BaseFilename));
						renderToDisk.RenderRecordingToDisk(Progress, this.cfg, this.callbacks);
					});

					return true;
				}
			}

			public bool Stop(out string filename)
			{
				filename = null;
				lock (LOCK)
				{
					if (this.renderToDisk == null)
						return false;

					// The folder and base name are returned joined by a NUL character, and the
					// guide is re-enabled.
					this.renderToDisk = null;
					filename = this.cfg.OutputFolder + "\0" + this.cfg.BaseFilename;
					this.cfg = null;

					this.tpm.Processor.GuideDisabled = false;

					return true;
				}
			}

			void Progress(object sender, VProgressEventArgs e)
			{}

			private static string ToFileNamePart(string name)
			{
				// Null and empty names come back unchanged.
				if (string.IsNullOrEmpty(name))
					return name;

				var invalid = Path.GetInvalidFileNameChars();
				var chars = name.ToCharArray();
				for (int i = 0; i < chars.Length; i++)
				{
					// Each character that is invalid in a file name becomes an underscore, so
					// "a/b" becomes "a_b".
					if (Array.IndexOf(invalid, chars[i]) >= 0)
						chars[i] = '_';
				}
				return new string(chars);
			}
		}
		#endregion RenderToDiskHandler

		/// <summary>
		/// One pipe: owns its TimelineProcessor, builds element handlers for it, decodes raw
		/// commands and queues render-side actions.
		/// </summary>
		private class Instance : IElementHandlerFactory
		{
			/// <summary>
			/// Builds raw reply and notification messages; notifications start with the pipe index
			/// followed by a message code.
			/// </summary>
			public static class Response
			{
				public static byte[] Error(string msg)
				{
					// The placeholder first byte is overwritten with 255, so "x" encodes as 255
					// followed by the UTF-8 bytes of "x".
					var tmp = Encoding.UTF8.GetBytes("@" + msg);
					tmp[0] = 255;
					return tmp;
				}

				public static byte[] Ack = new byte[] { 1 };
				public static byte[] Nak = new byte[] { 2 };
				public static byte[] States = new byte[] { 3 };

				public static byte[] TimeChanged(byte pipeIndex, long t, bool isPlaying, bool isR2D)
				{
					// Twelve bytes: pipe, code 4, the 8-byte time in BitConverter byte order, then
					// playing and render-to-disk flags as 0 or 1.
					byte[] data = new byte[12];
					data[0] = pipeIndex;
					data[1] = 4;
					Array.ConstrainedCopy(BitConverter.GetBytes(t), 0, data, 2, 8);
					data[10] = isPlaying ? (byte)1 : (byte)0;
					data[11] = isR2D ? (byte)1 : (byte)0;
					return data;
				}

				public static byte[] R2DFinished(byte pipeIndex, bool cancelled, string filename)
				{
					filename = filename ?? "";
					var filenameLength = Encoding.UTF8.GetByteCount(filename);
					// Pipe, code 5, the cancelled flag as one byte, then the file name in UTF-8; a
					// null name sends no name bytes.
					byte[] data = new byte[3 + filenameLength];
					data[0] = pipeIndex;
					data[1] = 5;
					Array.ConstrainedCopy(BitConverter.GetBytes(cancelled), 0, data, 2, 1);
					Array.ConstrainedCopy(Encoding.UTF8.GetBytes(filename), 0, data, 3, filenameLength);
					return data;
				}
			}
			
			TimelineProcessorModule tlpm;
			int pipeIndex;

			Remoting4.MachineService.VMS2.ClientIntern vmsClient;

			public override string ToString()
			{
				return string.Format("TimelineProcessorModule Pipe #{0}", pipeIndex);
			}

			public RemoteSceneUser RemoteSceneUser { get; private set; }

			public TimelineProcessor Processor { get; private set; }
			/// <summary>
			/// Filled from any thread and emptied only by ProcessScheduledActions, with the
			/// renderer passed to each action.
			/// </summary>
			ConcurrentQueue<Action<VRenderer>> scheduledActions = new ConcurrentQueue<Action<VRenderer>>();

			public Instance(TimelineProcessorModule tlpm, int pipeIndex)
			{
				this.tlpm = tlpm;
				this.pipeIndex = pipeIndex;
				vmsClient = new Remoting4.MachineService.VMS2.ClientIntern();

				// This instance is the processor's handler factory, so the processor calls back
				// into CreateHandler and the other factory methods.
				Processor = new TimelineProcessor(this, true);

				Processor.OnR2DFinished += (cancelled, fn) =>
				{
					SendR2DFinished(cancelled, fn);
				};

				Processor.TimeChanged += (s, e) =>
				{
					SendTimeChanged(e);
				};

				Processor.OnStatesChanged = () =>
				{
					SendStateUpdate();
				};
			}

			public void Close()
			{
				Processor.Close();
			}

			public byte[] Execute(byte[] data, VRenderer renderer)
			{
				if(Processor == null)
					return Response.Error("Not yet initialized");

				// Byte 0 is the pipe and byte 2 the command, so three bytes is the minimum for any
				// message.
				if(data.Length < 3)
					return Response.Error("Message to short");

				try
				{
					switch(data[2])
					{
						case 1: // update CA

							// Commands 1, 2 and 3 carry an 8-byte position at offset 3.
							var pos = BitConverter.ToInt64(data, 3);

							// The payload starts after the position at offset 11 and runs to the
							// end of the message.
							if(Processor.ProcessUpdateMessage(pos, data, 11, data.Length-3-8))
							{
								SendStateUpdate();
								return Response.Ack;
							}
							else
								return Response.Nak;

						case 2: // scrub
							// Two boolean flags follow the position at offsets 11 and 12.
							Processor.ScrubTime(BitConverter.ToInt64(data, 3),
								BitConverter.ToBoolean(data, 11),
								BitConverter.ToBoolean(data, 12));
							return Response.Ack;

						case 3: // play
							var playPos = BitConverter.ToInt64(data, 3);

							long? argPlayPos = null;
							// long.MinValue means no position is given, so Play receives null.
							if(playPos != long.MinValue)
								argPlayPos = playPos;

							Processor.Play(argPlayPos);
							return Response.Nak;

						case 4: // stop
							Processor.Stop();
							return Response.Nak;

						// ## TimelineR2D (iteration 2) ##
						case 10:
							// The rest of the message from offset 3 is the render-to-disk job as
							// UTF-8 JSON.
							var jsonJob = System.Text.Encoding.UTF8.GetString(data, 3, data.Length - 3);

							if (Processor.StartR2D(jsonJob))
								return Response.Ack;
							else
								return Response.Nak;

						case 11:
							if (Processor.StopR2D(true))
								return Response.Ack;
							else
								return Response.Nak;

						default:
							return Response.Error(string.Format("unknown command: {0}", data[2]));
					}
				}
				catch(Exception ex)
				{
					// Any exception, including reads past the end of a short message, becomes an
					// error reply.
					return Response.Error("Internal error: " + ex.Message);
				}
			}

			public void ScheduleAction(Action<VRenderer> action)
			{
				// Null actions are dropped, so callers can pass a factory result without checking
				// it.
				if(action != null)
					scheduledActions.Enqueue(action);
			}

			internal void ProcessScheduledActions(VRenderer renderer)
			{
				// process state changes

				foreach(var state in Processor.StateInstances)
				{
					(state.InstanceObject as IStateInstance)?.Purge(Processor, state);
				}

				// process actions
				Action<VRenderer> a;
				// Actions run in queue order; one that throws is skipped and the rest still run.
				while(scheduledActions.TryDequeue(out a))
				{
					try
					{
						a(renderer);
					}
					catch(Exception)
					{
					}
				}
			}

			unsafe void SendStateUpdate()
			{
				var elements = Processor.Elements.ToArray();
				var headerSize = 1 + 1; // pipeIndex+cmd
				// Two header bytes plus six per element; three elements give 20 bytes.
				var data = new byte[headerSize + elements.Length * (4 + 2)];
				data[0] = (byte)pipeIndex;
				data[1] = Response.States[0];

				if(elements.Length > 0)
				{
					fixed(byte* bStart = &data[headerSize])
					{
						var b = bStart;
						foreach(var e in elements)
						{
							var elemId = e.ID;
							// Elements without a handler or instance reference report None.
							var elemState = e?.ElementHandler?.InstanceRef?.State ?? InstanceState.None;

							*((int*)b) = elemId;
							b += 4;
							*((short*)b) = (short)elemState;
							b += 2;
						}
					}
				}

				CModel.Remoting4Server.Notify_Raw_Response(tlpm.Name, data);
			}

			private void SendTimeChanged(TimeChangedEventArgs e)
			{
				// Time changes are only reported while playing.
				if(e.Playing)
					CModel.Remoting4Server.Notify_Raw_Response(tlpm.Name, Response.TimeChanged((byte)pipeIndex, e.Time, e.Playing, e.IsR2D));
			}

			private void SendR2DFinished(bool cancelled, string filename)
			{
				CModel.Remoting4Server.Notify_Raw_Response(tlpm.Name, Response.R2DFinished((byte)pipeIndex, cancelled, filename));
			}

			public void OnLayoutIndexChanged()
			{
				RemoteSceneUser user;
				// The remote scene user for this pipe is refreshed first, since project handlers
				// load scenes through it.
				VCommonRemoting2.GetRemoteSceneUser(pipeIndex, out user);
				RemoteSceneUser = user;

				// The guide is rebuilt after the layout change, once the new scene user is in
				// place.
				Processor.CreateGuide(true);
			}

			IElementHandler IElementHandlerFactory.CreateGuideHandler(Uri assetUri)
			{
				return GuideHandler.Create(this, assetUri);
			}

			IElementHandler IElementHandlerFactory.CreateHandler(IElement element)
			{
				var tde = element.TemplateDataElement;
				var host = tde.Template?.Host;

				// Chosen by the template's host type; an element whose host matches none of them
				// and whose ID is not 200000000 gets no handler.
				if(host is ProjectTemplates)
				{
					return new ProjectHandler(this, element); // returns ISceneHandle, uses ISceneHandle
				}
				else if(host is SceneTemplates)
				{
					return new SceneHandler(this, element); // returns IAnimation, uses ISceneHandle
				}
				else if(host is AnimationTemplates)
				{
					IAnimationReference ar;
					State state;

					// Animations from a single-template model are played as playables; all others
					// are driven as animations.
					if(((AnimationTemplates)host).TryGetState(tde.Template.ID, out ar, out state) && ar != null && ar.AnimationModel.IsSingleTemplate)
						return new PlayableHandler(this, element);
					else
						return new AnimationHandler(this, element); // returns IAnimation, uses IAnimation
				}
				else if(element.ID == 200000000)
				{
					return new GuideHandler(this, element); // returns IPlayableInstance, uses IAnimation
				}

				return null;
			}

			bool IElementHandlerFactory.TryLoadSceneModel(Uri uri, out SceneModel sm)
			{
				sm = null;

				// Requires an absolute URI under the template base with at least two path
				// segments.
				if(uri == null || !uri.IsAbsoluteUri || !Template.TEMPLATE_BASE.IsBaseOf(uri) || uri.Segments.Length < 2)
					return false;

				// Only the second segment is used: "a%7Cb/" unescapes to "a|b/", is trimmed to
				// "a|b" and becomes the asset path "a/b".
				var assetPath = Uri.UnescapeDataString(uri.Segments[1]).Trim('/').Replace('|', '/');

				// saving new assets can lead to exceptions,
				// for now we just handle them and return null
				try
				{
					sm = SceneUserBase.LoadSceneModel(assetPath);
					return sm != null;
				}
				catch(Exception ex)
				{
					VLog.Error(SR.TemplateEngine_Module, string.Format(SR.E22501, assetPath), ex, VPopup.Never);
					return false;
				}
			}

			public void OnBeginFrame(bool isR2D, long? clusterClock)
			{
				if(Processor != null)
				{
					// Play processing runs once per frame, with the render-to-disk flag and
					// cluster clock from the module.
					Processor.ProcessPlay(isR2D, clusterClock);
				}
			}

			IR2DHandler IElementHandlerFactory.CreateR2DHandler(IR2DCallbacks callbacks)
			{
				return new RenderToDiskHandler(this, callbacks);
			}
		}
	}
}
