/*
 * Runs a prepared ActionStack of template actions for one scene port, one validation pass at a
 * time, and builds such stacks from template URIs or serialized template data. Process walks the
 * stack from currentActionIndex and returns whenever a step has to wait: a scene load or
 * validation command, a TakeAction without a pending Take, an unreached Wait state, or an
 * interlaced frame. The next call resumes at the same index. Asynchronous commands report back
 * through IAsyncHandler, which clears runningCmd or records the error. A run ends when the index
 * passes the stack's end or Cancel is called; either way the port's actionProcessor is cleared.
 */
using System;
using System.IO;
using System.Threading;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Remoting2;
using Zalrafen.Remoting4;
using Zalrafen.Remoting4.SceneModel;
using State = Zalrafen.Remoting4.SceneModel.State;
using Zalrafen.Remoting4.Templates;
using Zalrafen.Remoting4.Templates.Internal;

namespace Zalrafen.Kernel.Sys
{
	public abstract partial class ScenePortBase
	{
		/// <summary>
		/// Serves as the namespace callback for TemplateData deserialization. A namespace found in
		/// prj.Templates becomes the event's template; an unknown one throws ArgumentException,
		/// which aborts the whole deserialization.
		/// </summary>
		private sealed class TemplateResolver
		{
			/// <summary>
			/// Must be assigned before ResolveTemplate runs; LoadTemplateData sets it right after
			/// construction.
			/// </summary>
			public ProjectTemplates prj;

			internal void ResolveTemplate(object s, ResolveTemplateEventArgs e)
			{
				Template tpl;
				if (this.prj.Templates.TryGetValue(e.Namespace, true, out tpl))
				{
					e.Template = tpl;
					return;
				}

				throw new ArgumentException(string.Format(SR.E22503, e.Namespace));
			}
		}

		/// <summary>
		/// ScenePortBase holds the running instance in its actionProcessor field and drives it from
		/// ProcessActionProcessor. Installing a new instance through ActivateActionProcessor
		/// cancels the previous one.
		/// </summary>
		internal class ActionProcessor : IActionProcessor, IAsyncHandler
		{
			private ActionStack actionStack;
			/// <summary>
			/// Built on the first Scrub call after scrubReady is set, then reused for later scrub
			/// positions.
			/// </summary>
			private ScrubStateTable<IAnimation> stateTable;

			private ScenePortBase scenePort;
			/// <summary>
			/// startScene is the port's scene when the processor was built. targetScene is the
			/// scene a LoadSceneAction found or loaded. sceneActive is the scene that animations
			/// are looked up in.
			/// </summary>
			private ISceneHandle startScene;
			private ISceneHandle targetScene;
			private ISceneHandle sceneActive;

			/// <summary>
			/// Id of the asynchronous load or validate command in flight, 0 when none. Callbacks
			/// carrying another id are ignored.
			/// </summary>
			private uint runningCmd;
			/// <summary>
			/// Set by ASyncError for the running command and checked by Process on its next visit
			/// to a LoadSceneAction.
			/// </summary>
			private Exception runningCmdException;
			/// <summary>
			/// True while a validate command for targetScene has been queued but validation has not
			/// yet been seen as finished.
			/// </summary>
			private bool validateQueued;
			private TakeInfo takeInfo;
			private int currentActionIndex;
			/// <summary>
			/// Number of Take calls not yet consumed by a TakeAction. Scrub raises it to 10000 so
			/// takes no longer stop the run.
			/// </summary>
			private int pendingTakes;
			/// <summary>
			/// Starts at -1, so the first TakeAction always fires its take-info event.
			/// </summary>
			private int lastTakeIndex;
			private bool scrubbing;
			/// <summary>
			/// Set once a scrubbing run passes its first SceneInitAction or UseSceneAction. From
			/// then on Process does nothing and Scrub positions the animations.
			/// </summary>
			private bool scrubReady;

			public IScenePort ScenePort { get { return scenePort; } }

			public TakeInfo TakeInfo { get { return takeInfo; } }

			public int CurrentTakeIndex { get { return lastTakeIndex; } }

			[System.Diagnostics.Conditional("DEBUG")]
			internal void Dump()
			{
			}

			public ActionProcessor(
				ScenePortBase scenePort,
				TakeInfo takeInfo,
				ActionStack actionStack,
				ISceneHandle currentScene,
				bool scrubbing)
			{
				this.scenePort = scenePort;
				this.actionStack = actionStack;
				this.stateTable = null;

				this.takeInfo = takeInfo;

				this.startScene = currentScene;
				this.sceneActive = startScene;
				this.lastTakeIndex = -1;
				this.scrubbing = scrubbing;
			}

			/// <summary>
			/// Lets the run pass one more TakeAction. The effect shows on the next Process call,
			/// not immediately.
			/// </summary>
			public void Take()
			{
				pendingTakes++;
			}

			/// <summary>
			/// The sync flag loads and validates scenes inline within this call, but it only counts
			/// when the run starts at index 0. In async mode each load, each validation and each
			/// SceneInitAction takes at least one call of its own.
			/// </summary>
			public void Process(VRenderer renderer, bool sync)
			{
				if (scrubReady)
					return;

				VScene scene = scenePort.Site as VScene;

				if (scene == null)
					return;

				if (scene.SceneHandle == null)
					return;

				SceneHandle sceneHandle = scene.SceneHandle as SceneHandle;

				if (sceneHandle == null)
					return;

				// Once part of the stack has run asynchronously, later steps keep going
				// asynchronously too.
				if (currentActionIndex > 0)
				{
					sync = false;     // we cannot go sync mode when inside of the actionstack   only at the beginning
				}

				try
				{
					for (; currentActionIndex < actionStack.Count; currentActionIndex++)
					{
						if (scrubReady)
							return;

						ActionBase ab = actionStack[currentActionIndex];

						if (ab is ActionError)
						{
							VLog.Error(scenePort, ab.ToString(), VPopup.Never);
						}
						else if (ab is ActionWarning)
						{
							VLog.Warning(scenePort, ab.ToString(), VPopup.Never);
						}
						else if (ab is LoadSceneAction)
						{
							LoadSceneAction load = (LoadSceneAction)ab;
							// A null targetScene means this is the first visit to the
							// LoadSceneAction. A reusable scene is searched for before any new
							// load is started.
							if (targetScene == null)
							{
								if (VLog.IsDebugLevel)
									VLog.Debug("ActionProcessor", string.Format("{0}, {1} @ [{2}]", scenePort.Name, ab, VRenderer.INSTANCE.ClusterFrameCounter));

								SceneHandle sh = ((VScene)scenePort.Site).SceneHandle as SceneHandle;

								Uri uri = SceneUserBase.GetSceneUri(load.SceneIdentity);

								// The reuse search and the UseScene registrations happen under the
								// shared scene-user lock, so another port cannot claim the same
								// scene at the same time.
								lock (SceneUserBase.SyncObject)
								{
									// The host scene's own scenes are searched first. The designer
									// scene user's scenes are searched only when nothing is found
									// there.
									foreach (ISceneHandle s in sh.Scenes)
									{
										if (CanUseScene(s, uri, scenePort.portSceneUser))
										{
											targetScene = s;
											scenePort.portSceneUser.UseScene(targetScene);
											sh.UseScene(targetScene);

											// When the port's abs nodes are all blocked, a
											// validation error is logged, because the scene will
											// not be validated while the port is blocked.
											if (scenePort.AllAbsBlocked)
												LogValidationError(uri);

											break;
										}
									}

									if (targetScene == null)
									{
										if (Global.GLOBALBRIDGE != null && Global.GLOBALBRIDGE.DesignerSceneUser != null)
										{
											foreach (ISceneHandle s in Global.GLOBALBRIDGE.DesignerSceneUser.Scenes)
											{
												if (CanUseScene(s, uri, scenePort.portSceneUser))
												{
													targetScene = s;
													scenePort.portSceneUser.UseScene(targetScene);
													sh.UseScene(targetScene);

													if (scenePort.AllAbsBlocked)
														LogValidationError(uri);

													break;
												}
											}
										}
									}

									if (targetScene != null)
									{
										if (VLog.IsDebugLevel)
											VLog.Debug("Actionprocessor", string.Format("{0}, use {1}", scenePort, targetScene.InstanceId));

										// Decrementing before continue makes the loop's increment
										// land on this same LoadSceneAction again. It is then
										// re-run with targetScene set and goes through the
										// completion and validation checks.
										currentActionIndex--; // Retry this LoadScene
										continue;
									}
								}

								// In sync mode the scene is loaded in place and marked Loaded. A
								// failed load cancels the whole run.
								if (sync)
								{
									try
									{
										targetScene = sh.LoadScene(uri, renderer.UriManager);
										((SceneHandle)targetScene).SceneStatus = Zalrafen.Remoting2.SceneStatus.Loaded;
									}
									catch (Exception e)
									{
										VLog.Error(scenePort, "Failed to load scene", e, VPopup.Never);
										Cancel();
										return;
									}
								}
								else
								{
									try
									{
										// In async mode a fresh handle is created and registered,
										// and a load command is queued with this processor as
										// handler. The method then returns and waits for the next
										// pass.
										lock (SceneUserBase.SyncObject)
										{
											targetScene = sh.CreateSceneHandle(uri);

											scenePort.portSceneUser.UseScene(targetScene);
										}

										runningCmdException = null;
										runningCmd = ((SceneHandle)targetScene).InsertLoadCmd(sh, uri, this);
									}
									catch (Exception e)
									{
										VLog.Error(scenePort, "Failed to load scene", e, VPopup.Never);
										Cancel();
									}
									finally
									{
										if (scenePort.AllAbsBlocked)
											LogValidationError(uri);
									}
									return;
								}
							}

							// DidCompleteLoading is stored on the action itself, so this check is
							// skipped after the load has succeeded once. Until then each pass
							// polls the scene's status bits.
							if (!sync && !load.DidCompleteLoading)
							{
								if (runningCmdException != null)
								{
									VLog.Error(scenePort, "Failed to load scene", runningCmdException, VPopup.Never);
									Cancel();
									return;
								}

								SceneStatus loadStatus = ((SceneHandle)targetScene).SceneStatus;
								if ((loadStatus & SceneStatus.Loaded) != 0)
								{
									runningCmd = 0;
									load.DidCompleteLoading = true;
								}
								else
								{
									// A status with error bits cancels the run. Any other
									// incomplete status just waits for another pass.
									if ((loadStatus & SceneStatus.ErrorMask) != 0)
									{
										VLog.Error(scenePort, "load scene failed", null, VPopup.Never);
										Cancel();
									}
									return;
								}
							}

							// Only the first entry of the action's Data is applied to the new
							// scene's data.
							if (load.Data != null)
								targetScene.Scene.SceneData.ApplyData(load.Data[0].GetDataStorage());

							if (sync)
							{
								scenePort.ValidateModule(renderer, targetScene, true);
								continue;
							}

							// validateQueued stays false until validation has been queued; the
							// handlers set runningCmd to 0 when a command ends, so the status check
							// below decides.
							if (!validateQueued)
							{
								validateQueued = true;
								runningCmdException = null;
								// The validate command asks for one tree per connect node of the
								// port, using the port's local bounding-box validation type.
								runningCmd = ((SceneHandle)targetScene).InsertValidateCmd(0, scenePort.connectNodeList.Count, scenePort.GetLocalBBValidationType(), null, this);
								return;
							}

							if (runningCmdException != null)
							{
								VLog.Error(scenePort, "Scene validation failed", runningCmdException, VPopup.Never);
								Cancel();
								return;
							}

							SceneStatus validateStatus = ((SceneHandle)targetScene).SceneStatus;
							// Both bits must be present. Loaded alone returns and waits, while
							// Loaded together with Validated falls through.
							if ((validateStatus & (SceneStatus.Validated | SceneStatus.Loaded)) != (SceneStatus.Validated | SceneStatus.Loaded))
								return;
							// Resetting the flag lets a later LoadSceneAction in the same stack
							// queue its own validation.
							validateQueued = false;
						}
						else if (ab is UseSceneAction)
						{
							// Registers the active scene again with the host scene handle (skipped
							// when a designer user already holds it) and with the port's own scene
							// user.
							if (sceneActive != null)
							{
								if (VLog.IsDebugLevel)
									VLog.Debug("ActionProcessor", string.Format("{0}, {1} @ [{2}]", scenePort.Name, ab, VRenderer.INSTANCE.ClusterFrameCounter));

								SceneHandle sh = ((VScene)scenePort.Site).SceneHandle as SceneHandle;

								if ((sceneActive.UsedBy & SceneUserType.Designer) == 0)
									sh.UseScene(sceneActive);
								scenePort.portSceneUser.UseScene(sceneActive);

								if (scrubbing)
									scrubReady = true;
							}
						}
						else if (ab is ClearAction)
						{

							if (VLog.IsDebugLevel)
								VLog.Debug("ActionProcessor", string.Format("{0}, {1} @ [{2}]", scenePort.Name, ab, VRenderer.INSTANCE.ClusterFrameCounter));

							((IScenePort)scenePort).SetCurrentScene(renderer, null);
							sceneActive = null;
						}
						else if (ab is SceneInitAction)
						{
							// The finally block marks scrubReady even if activation throws, so a
							// scrubbing run stops here either way.
							try
							{
								if (targetScene != null)
								{
									if (VLog.IsDebugLevel)
										VLog.Debug("ActionProcessor", string.Format("{0}, {1} @ [{2}]", scenePort.Name, ab, VRenderer.INSTANCE.ClusterFrameCounter));

									scenePort.portSceneUser.UseScene(targetScene);

									TemplateData data = ((SceneInitAction)ab).Data;
									if (data != null)
										targetScene.Scene.SceneData.ApplyData(data[0].GetDataStorage());

									((IScenePort)scenePort).SetCurrentScene(renderer, targetScene);
									((IScenePort)scenePort).Activate(renderer);
									if (sceneActive != null && ((SceneInitAction)ab).Release)
									{
										SceneHandle sh = ((VScene)scenePort.Site).SceneHandle as SceneHandle;
										sh.ReleaseScene(sceneActive);
									}
									sceneActive = targetScene;
									if (!sync)
									{
										// Returning skips the loop's own increment, so the index
										// is advanced by hand. In async mode each scene switch
										// therefore ends the pass.
										currentActionIndex++;
										return;
									}
								}
								else
								{
									if (VLog.IsDebugLevel)
										VLog.Debug("ActionProcessor", string.Format("{0}, {1} @ [{2}]", scenePort.Name, ab, VRenderer.INSTANCE.ClusterFrameCounter));

									// Without a target scene, the action's data goes onto the
									// scene that is already active.
									if (sceneActive != null)
									{
										TemplateData data = ((SceneInitAction)ab).Data;
										if (data != null)
											sceneActive.Scene.SceneData.ApplyData(data[0].GetDataStorage());
									}
								}
							}
							finally
							{
								if (scrubbing)
									scrubReady = true;
							}
						}
						else if (ab is TakeAction)
						{
							TakeAction take = (TakeAction)ab;

							// The event fires only when the index changes. A re-visit after
							// waiting for a Take does not fire it again.
							if (lastTakeIndex != take.TakeInfoIndex)
							{
								if (VLog.IsDebugLevel)
									VLog.Debug("ActionProcessor", string.Format("{0}, {1} @ [{2}]", scenePort.Name, ab, VRenderer.INSTANCE.ClusterFrameCounter));

								lastTakeIndex = take.TakeInfoIndex;

								sceneHandle.ScheduleTakeInfoEvent(takeInfo, take.TakeInfoIndex);

								scenePort.NotifyTakeInfoEvent(takeInfo, take.TakeInfoIndex);
							}

							// Consumes one pending Take and moves on. Without one, the run stops
							// on this action and retries on the next pass.
							if (pendingTakes > 0)
							{
								pendingTakes--;
								continue;
							}
							else
							{
								return;
							}
						}
						else if (ab is JumpAction)
						{
							if (VLog.IsDebugLevel)
								VLog.Debug("ActionProcessor", string.Format("{0}, {1} @ [{2}]", scenePort.Name, ab, VRenderer.INSTANCE.ClusterFrameCounter));

							JumpAction jump = (JumpAction)ab;

							// The animation comes from sceneActive. A missing animation is logged
							// and the action is skipped.
							IAnimation anim = GetAnimationByReference(jump.AnimationRef);

							if (anim != null)
							{
								anim.JumpAction(jump.StateID, jump.Data);
							}
							else
							{
								VLog.Error(scenePort, string.Format("Animation not found: {0}", jump), VPopup.Never);
							}
						}
						else if (ab is PlayAction)
						{
							if (VLog.IsDebugLevel)
								VLog.Debug("ActionProcessor", string.Format("{0}, {1} @ [{2}]", scenePort.Name, ab, VRenderer.INSTANCE.ClusterFrameCounter));

							PlayAction play = (PlayAction)ab;

							IAnimation anim = GetAnimationByReference(play.AnimationRef);

							if (anim != null)
							{
								MachineManagerInternal localMachine = MachineManager.LocalInternal;
								// On an interlaced output the Play waits while the cluster frame
								// counter is even. For example, counter 100 returns here and the
								// action is retried on a later pass with an odd counter.
								if (localMachine[scene.PipeIndexPositive].GetVideoOut().IsInterlaced
									&& (renderer.ClusterFrameCounter % 2) == 0)
								{
									VLog.Debug(scenePort, string.Format("Play Cmd needs to wait for one frame @ [{0}]", renderer.ClusterFrameCounter));
									return;
								}

								// A Play without a duration uses 10.
								anim.PlayAction(play.Connection, play.Duration ?? 10f, play.Data);
							}
							else
							{
								VLog.Error(scenePort, string.Format("Animation not found: {0}", play), VPopup.Never);
							}
						}
						else if (ab is WaitAction)
						{
							WaitAction wait = (WaitAction)ab;

							IAnimation anim = GetAnimationByReference(wait.AnimationRef);

							if (anim != null)
							{
								HostStatus hostStatus = anim.PlayActionStatus;

								// Waits until the animation reports being in the requested state.
								// A missing animation is logged and does not block the run.
								if (hostStatus.IsState && hostStatus.State == wait.StateID)
								{
									// alright, the wait state has been reached
								}
								else
								{
									return;
								}
							}
							else
							{
								VLog.Error(scenePort, string.Format("Animation not found: {0}", wait), VPopup.Never);
							}
						}
						else if (ab is DelayAction)
						{
							if (VLog.IsDebugLevel)
								VLog.Debug("ActionProcessor", string.Format("{0}, {1} @ [{2}]", scenePort.Name, ab, VRenderer.INSTANCE.ClusterFrameCounter));

							// A DelayAction is only logged. It does not hold up the following
							// actions.
							DelayAction delay = (DelayAction)ab;
						}
						else
						{
							VLog.Error(scenePort, string.Format("unknown action: {0}", ab), VPopup.Never);
						}
					}
				}
				finally
				{
					// This runs after every return too, but only acts when the index has passed
					// the stack's end. Completion is then reported with takeInfo.Count as the
					// index, and the port drops this processor.
					if (currentActionIndex >= actionStack.Count)
					{
						sceneHandle.ScheduleTakeInfoEvent(takeInfo, takeInfo.Count);

						scenePort.NotifyTakeInfoEvent(takeInfo, takeInfo.Count);

						scenePort.actionProcessor = null;
					}
				}
			}

			private void LogValidationError(Uri sceneUri)
			{
				if (sceneUri != null)
				{
					VLog.Error(scenePort, string.Format(
						"Scene {0} in ScenePort/LayerPort '{1}' on Machine: ID [{2}] Group [{3}] cannot be validated because the Port node is deactivated (blocked) for some reasons. "
						+ "This will prevent Templates from being taken. Set the DisableLayerCulling property on the according Port Layer to fix this behavior!",
						sceneUri, scenePort.Name, MachineManager.LocalInternal.ID, MachineManager.LocalInternal.GroupID), 
						VPopup.Never);
				}
			}

			/// <summary>
			/// A scene is reusable only if it has no error bits, no owning port, the same URI, and
			/// no Port-type user other than this port's user. For example, a scene already used by
			/// another port is rejected even when its URI matches.
			/// </summary>
			private static bool CanUseScene(ISceneHandle sh, Uri uri, PortSceneUser pUser)
			{
				if ((sh.SceneStatus & SceneStatus.ErrorMask) != 0)
					return false;

				if (sh.Port == null && sh.Uri == uri)
				{
					foreach (ISceneUser u in sh.Users)
					{
						if (u.UserType == SceneUserType.Port && u != pUser)
						{
							return false;
						}
					}

					return true;
				}

				return false;
			}

			private IAnimation GetAnimationByReference(IAnimationReference animRef)
			{
				return GetAnimationByReference(sceneActive, animRef);
			}

			/// <summary>
			/// The animation model's Tag is tried first. If it is empty, the reference is resolved
			/// again by name in sceneActive's animation templates for the same host URI. Any
			/// exception during that lookup yields null.
			/// </summary>
			public static IAnimation GetAnimationByReference(ISceneHandle sceneActive, IAnimationReference animRef)
			{
				if (animRef == null)
					return null;

				IAnimation anim = animRef.AnimationModel.Tag as IAnimation;

				if (anim == null)
				{
					try
					{
						// try to resolve animation
						if (sceneActive != null && sceneActive.SceneValid)
						{
							AnimationTemplates atemplates =
								sceneActive.Scene.SceneTemplates.Hosts[animRef.AnimationModel.Host.AbsoluteUri, true]
								as AnimationTemplates;

							if (atemplates != null)
							{
								if (atemplates.TryGetAnimation(animRef.Name, out animRef))
								{
									anim = animRef.AnimationModel.Tag as IAnimation;
								}
							}
						}
					}
					catch
					{
						// just ignore, better than taking down the game!
					}
				}

				return anim;
			}

			/// <summary>
			/// Reports index -1 as the take-info event before detaching. If the port's site is not
			/// a scene with a SceneHandle, it only detaches.
			/// </summary>
			public void Cancel()
			{
				if (scenePort.Site is VScene)
				{
					VScene scene = scenePort.Site as VScene;
					if (scene != null && scene.SceneHandle != null)
					{
						var sceneHandle = scene.SceneHandle as SceneHandle;
						if (sceneHandle != null)
						{
							sceneHandle.ScheduleTakeInfoEvent(takeInfo, -1);

							scenePort.NotifyTakeInfoEvent(takeInfo, -1);
						}
					}
				}

				scenePort.actionProcessor = null;
			}

			/// <summary>
			/// Returns false until Process has reached scrubReady; the caller keeps processing
			/// until then. After that, each call jumps or scrubs every animation in the state table
			/// to the given position.
			/// </summary>
			public bool Scrub(float position, int frameTag)
			{
				scrubbing = true;
				pendingTakes = 10000;

				if (scrubReady)
				{
					if (stateTable == null)
						stateTable = new ScrubStateTable<IAnimation>(actionStack, ar => GetAnimationByReference(ar));
					stateTable.Scrub(position,
						(anim, state, data) => { if (anim != null) anim.JumpAction(state, data); },
						(anim, connection, pos, data) => { if (anim != null) anim.ScrubAction(connection, pos, data); });
					return true;
				}

				return false;
			}

			/// <summary>
			/// Clearing runningCmd does not end the wait by itself; Process decides from the scene
			/// status.
			/// </summary>
			void IAsyncHandler.SyncPoint(uint cmdID, ulong when, int tag)
			{
				if (cmdID == runningCmd)
					runningCmd = 0;
			}

			void IAsyncHandler.ASyncError(uint cmdID, ulong time, SolbeDoremotingException ex)
			{
				if (cmdID == runningCmd)
				{
					runningCmdException = ex;
					runningCmd = 0;
				}
			}
		}

		#region loading via new api

		/// <summary>
		/// The Deactivate flag is always stripped, and every activation gets a fresh take ID.
		/// </summary>
		TakeInfo IScenePort.ActivateTemplate(TransitionOptions options, string data)
		{
			IActionProcessor processor = ((IScenePort)this).Template(options & ~TransitionOptions.Deactivate, data, Guid.NewGuid());
			((IScenePort)this).ActivateActionProcessor(processor);
			return processor.TakeInfo;
		}

		TakeInfo IScenePort.DeactivateTemplate(TransitionOptions options, Uri templateOrHost)
		{
			IActionProcessor processor = ((IScenePort)this).Template(options | TransitionOptions.Deactivate, templateOrHost, Guid.NewGuid());
			((IScenePort)this).ActivateActionProcessor(processor);
			return processor.TakeInfo;
		}

		/// <summary>
		/// Rejects processors of other types and take infos with errors. The current processor is
		/// cancelled first, so its take is reported as -1 before the new one is installed.
		/// </summary>
		void IScenePort.ActivateActionProcessor(IActionProcessor actionProcessor)
		{
			if (!(actionProcessor is ActionProcessor) || actionProcessor.TakeInfo.HasErrors)
				throw new ArgumentException(SR.E22502);

			if (this.actionProcessor != null)
				this.actionProcessor.Cancel();

			this.actionProcessor = null;
			this.actionProcessor = (ActionProcessor)actionProcessor;
		}

		IPortScheduler IScenePort.Scheduler
		{
			get { return scheduler; }
		}

		/// <summary>
		/// Returns null when data or prj is null. Unknown template namespaces inside data make
		/// deserialization throw.
		/// </summary>
		private static TemplateData LoadTemplateData(ProjectTemplates prj, string data)
		{
			TemplateResolver resolver=new TemplateResolver();
			resolver.prj=prj;
			if (data == null || resolver.prj == null)
				return null;

      using (StringReader sr = new StringReader(data))
        return TemplateData.Deserialize<TemplateData>(sr, false, resolver.ResolveTemplate);
    }


		/// <summary>
		/// Whitespace strings become null. An absolute-URI string or a Uri names a template, any
		/// other string is deserialized as template data, and any other type throws. Null data or
		/// the Deactivate flag produce a deactivation stack. The port lock and the scene templates'
		/// monitor are held while the action stack is built from a status snapshot.
		/// </summary>
		IActionProcessor IScenePort.Template(TransitionOptions options, object data, Guid takeID)
		{
			// convert empty strings to null
			if (data is string && string.IsNullOrWhiteSpace((string)data))
				data = null;

			// convert assets if
			var um = MachineManager.IsInitialized && MachineManager.LocalInternal.Renderer != null ? MachineManager.LocalInternal.Renderer.UriManager : null;
			data = AssetHandler.DefaultAssetHandling.HandleData(um, this.PortFlags, data);

			bool doActivation;
			Uri templateURI = null;
			TemplateData templateData = null;

			AutoResolveProjectTemplates prj = new AutoResolveProjectTemplates();

			SceneTemplates scnHost = null;
			ISceneHandle sceneHandle = null;

			lock (this)
			{
				// lock scene handle and scene for access to the scene templates
				if (this.sceneHandle != null && this.sceneHandle.SceneValid)
				{
					sceneHandle = this.sceneHandle;
					scnHost = sceneHandle.Scene.SceneTemplates;

					// The monitor keeps the scene templates from changing while prj reads them. It
					// is released in the finally block below.
					Monitor.Enter(scnHost);

			scnHost.Status = HostStatus.STATE(1, State.StateType.Loaded);

					prj.AddScene(scnHost);

			prj.Status = HostStatus.STATE(1, State.StateType.Loading);
				}

				try
				{
					if (data != null)
					{
						if (data is Uri)
						{
							templateURI = (Uri)data;
						}
				else if (data is string)
				{
					if (!Uri.TryCreate((string)data, UriKind.Absolute, out templateURI))
					{
						templateData = LoadTemplateData(prj, (string)data);

						if (templateData == null)
						  throw new ArgumentException(SR.E22504);
					}
				}
						else
						{
							throw new ArgumentException(SR.E22504);
						}

						// The Deactivate flag turns a given template or template data into a
						// deactivation of it.
						doActivation = !options.HasFlag(TransitionOptions.Deactivate);
					}
					else
					{
						doActivation = false;
					}

					if (doActivation)
					{
						Template template = null;

						if (templateData == null)
						{
						// this should get us:
						//   local templates of the scene already loaded
						//   templates new remote loaded
						if (!prj.Templates.TryGetValue(templateURI, true, out template))
						  throw new ArgumentException(string.Format(SR.E22503, templateURI));

						templateData = new TemplateData(template);
						}

						HostStatusTree status = prj.GetStatusSnapshot();

						// ForceModelReset invalidates the animation hosts in the snapshot before
						// the activation stack is computed from it.
						if (options.HasFlag(TransitionOptions.ForceModelReset))
							status.InvalidateAnimationHosts();

						ActionStack actionStack = prj.CreateActivationActionStack(
							status,
							options,
							templateData
						  );

					return new ActionProcessor(this, actionStack.GetTakeInfo(!doActivation, takeID), actionStack, sceneHandle, options.HasFlag(TransitionOptions.Scrub));
					}
					else // do deactivation
					{
						HostStatusTree status = prj.GetStatusSnapshot();

						ActionStack history = prj.CreateDeactivationActionStack(
							status,
							options,
							templateURI
						  );

						TakeInfo takeInfo = history.GetTakeInfo(!doActivation, takeID);

						return new ActionProcessor(this, takeInfo, history, sceneHandle, options.HasFlag(TransitionOptions.Scrub));
					}
				}
				finally
				{
					// prj is detached from the scene templates before the monitor is released, on
					// success and on exception alike.
					prj.RemoveAllScenes();

					if (scnHost != null)
					Monitor.Exit(scnHost);
				}
			}
		}

		/// <summary>
		/// Takes aimed at any take ID other than the running processor's are ignored.
		/// </summary>
		void IScenePort.Take(Guid takeInfoID)
		{
			if (actionProcessor != null && actionProcessor.TakeInfo.ID == takeInfoID)
			{
				actionProcessor.Take();
			}
		}

		/// <summary>
		/// The animation name is the template name up to its last '*'. For example, "Intro*In"
		/// looks up "Intro". The call does nothing when the scene, template, animation host or
		/// animation is missing.
		/// </summary>
		void IScenePort.Set(Uri template, string[] properties, object[] values, string[] methods, object[] args)
		{
			if (this.sceneHandle != null && this.sceneHandle.SceneValid)
			{
				SceneTemplates host = this.sceneHandle.Scene.SceneTemplates;

				Template t = host.Templates[template, true];

				if (t != null)
				{
					AnimationTemplates at = t.Host as AnimationTemplates;

					if (at != null)
					{
						string an = "";

						int starIndex = t.Name.LastIndexOf('*');

						if (starIndex >= 0)
						{
							an = t.Name.Substring(0, starIndex);
						}

						IAnimationReference animRef;
						if (at.TryGetAnimation(an, out animRef))
						{
							IAnimation anim = animRef.AnimationModel.Tag as IAnimation;

							if (anim != null)
							{
								anim.Set(properties, values, methods, args);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Finds the animation through the template's state ID in its animation host. Returns null
		/// for a null template or any failed lookup.
		/// </summary>
		public static IAnimation GetAnimation2(Template t)
		{
			if (t != null)
			{
				AnimationTemplates at = t.Host as AnimationTemplates;

				if (at != null)
				{
					IAnimationReference animRef;
					State state;

					if (at.TryGetState(t.ID, out animRef, out state))
					{
						return animRef.AnimationModel.Tag as IAnimation;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// if the action processor is set, take note about the last take
		/// this is to process the Take to TakeInfoEvent during the scenePort drawing
		/// </summary>
		private ActionProcessor _actionProcessor;
		private Guid _lastTakeID;

		private ActionProcessor actionProcessor
		{
			get { return _actionProcessor; }
			// Only non-null values update _lastTakeID, so LastTakeID keeps the last installed
			// take's ID after the processor is cleared.
			set { if (value != null) this._lastTakeID = value.TakeInfo.ID; this._actionProcessor = value; }
		}

		public IActionProcessor CurrentActionProcessor
		{
			get
			{
				return this.actionProcessor;
			}
		}

		Guid IScenePort.LastTakeID
		{
			get { return this._lastTakeID; }
		}

		#endregion
	}
}
