/*
 * Handles per-IID remote requests on a session: pipe snapshots, pipe warmup, scene load, status,
 * scene lists, the scene model, validate, release and port lists. Most handlers follow the same
 * order. They check the protocol version, then check that the renderer and its cluster clock
 * exist, then resolve the IID to a remote scene user and hierarchy path. Each handler then returns
 * one of three things: an ErrorResponse, an immediate SimpleResponse, or null when an
 * AsyncResponseTag callback will build the reply later. The Status and Ports builders are shared
 * with the AsynResponse_ methods, which push unsolicited replies (null request id) through
 * AddResponse.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Xml;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

using System.Windows.Markup;


using Atalasoft.Imaging;

using SlimDX.Direct3D9;

using Zalrafen.Remoting2;
using Zalrafen.Remoting4;
using Zalrafen.Remoting4.Internal;

using Zalrafen.Kernel.Sys;
using Zalrafen.OSC;



#region Aliases
using IID = Zalrafen.Remoting4.IID;
#endregion

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

using Zalrafen.Kernel.Tools;
using Zalrafen.Utilities;

using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Sys.Properties;

using Atalasoft.Imaging.ImageProcessing;
using Atalasoft.Imaging.Codec;


namespace Zalrafen.Kernel.CModel
{
    public partial class Remoting4Server
    {
		
		internal partial class Session
		{
			#region Request_IID_Snapshot
			/// <summary>
			/// Takes a snapshot of a pipe, optionally crops it to (rX, rY, rW, rH), optionally
			/// resamples it to width x height, converts the pixel format and encodes it as fmt.
			/// Example: a 1920x1080 snapshot with rect 0,0,0,0 skips the crop; width 4000 clamps to
			/// 1920 and height 0 stays 0, so no resample happens.
			/// </summary>
			Response Request_IID_Snapshot(Request request, int fmt, int width, int height, int rX, int rY, int rW, int rH, int filter, bool withAlpha)
			{
				var err = ValidateProtocolVersion(request.ID);
				if (err != null) return err;

				// The detail string tells which of the two is missing: the renderer itself or its
				// cluster clock.
				if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, ServerErrorCode.InvalidOperation, "Request IID Snapshot found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

				// Only pipes
				if (!request.IID.IsPipe) return new ErrorResponse(request.ID, ServerErrorCode.MissingIID, string.Format("IID {0} is not a pipe", request.IID));

				// This lookup gates the snapshot: a pipe number with no remote scene user yields
				// MissingIID before any image is taken.
				RemoteSceneUser rsu;
				if (!VCommonRemoting2.GetRemoteSceneUser((int)request.IID, out rsu))
				{
					return new ErrorResponse(request.ID, ServerErrorCode.MissingIID, string.Format("Pipe {0} doesn't exist", request.IID));
				}

				// From here on img is reassigned by each processing step, and the finally block
				// disposes whatever img refers to last, including on early error returns.
				var img = VCommonRemoting2.Renderer.Device.SnapshotAI(((int)request.IID));
				try
				{
					// The bounds check below uses Right = rX + rW and Bottom = rY + rH. For
					// example, rX 100 with rW 1900 on a 1920-wide image gives Right 2000, which is
					// rejected.
					var subArea = new System.Drawing.Rectangle(rX, rY, rW, rH);

					// Validate/Upate sub area
					if (subArea.Left < 0 || subArea.Top < 0 || subArea.Right > img.Width || subArea.Bottom > img.Height)
						return new ErrorResponse(request.ID, ServerErrorCode.InvalidParameter, "Invalid Sub Area", subArea.ToString());

					// System.Drawing treats a rectangle as empty only when X, Y, Width and Height
					// are all zero, so only 0,0,0,0 skips the crop.
					if (!subArea.IsEmpty)
						img = AtalaImageProcessing.ApplyImageCommand(img, new CropCommand(subArea), false);

					// Resize
					if (width < 0) width = 0; else if (width > img.Width) width = img.Width;
					// Clamping to the cropped size means the image is never scaled up. Negative
					// values become 0.
					if (height < 0) height = 0; else if (height > img.Height) height = img.Height;

					// Resampling runs only when both dimensions are positive; a 0 in either keeps
					// the cropped size.
					if (width > 0 && height > 0)
					{					
						// filter 1 selects CubicMitchell and 2 selects BSpline5; any other value
						// keeps Subpixel.
						ResampleMethod rsFilter = ResampleMethod.Subpixel;

						switch (filter)
						{
							case 1: rsFilter = ResampleMethod.CubicMitchell; break;
							case 2: rsFilter = ResampleMethod.BSpline5;  break;
						}

						// Scale it
						img = AtalaImageProcessing.ApplyImageCommand(img, new ResampleCommand(new System.Drawing.Size(width, height), rsFilter), false);
					}

					// withAlpha selects 32bpp BGRA, otherwise 24bpp BGR. Conversion runs only when
					// the current format differs.
					if (withAlpha)
					{ if (img.PixelFormat != Atalasoft.Imaging.PixelFormat.Pixel32bppBgra) img = AtalaImageProcessing.ApplyImageCommand(img, new ChangePixelFormatCommand(Atalasoft.Imaging.PixelFormat.Pixel32bppBgra), false); }
					else
					{ if (img.PixelFormat != Atalasoft.Imaging.PixelFormat.Pixel24bppBgr) img = AtalaImageProcessing.ApplyImageCommand(img, new ChangePixelFormatCommand(Atalasoft.Imaging.PixelFormat.Pixel24bppBgr), false); }

					// Both stay null unless one of the four supported formats matches.
					string mt = null;
					byte[] buf = null;

					// ToArray copies the encoded bytes out before the stream is disposed.
					using (var ms = new MemoryStream())
					{
						// An unknown fmt is rejected only here, after all cropping and resampling
						// work is done; the finally block still disposes the image.
						switch ((ImageFormat)fmt)
						{
							case ImageFormat.BMP:
								img.Save(ms, new BmpEncoder(), null);

								buf = ms.ToArray();
								mt = MimeTypeDescriptor.BMP.MimeType;
								break;

							case ImageFormat.JPG:
								img.Save(ms, new JpegEncoder(), null);
								buf = ms.ToArray();
								mt = MimeTypeDescriptor.JPEG.MimeType;
								break;

							case ImageFormat.PNG:
								img.Save(ms, new PngEncoder(), null);
								buf = ms.ToArray();
								mt = MimeTypeDescriptor.PNG.MimeType;
								break;

							case ImageFormat.TIF:
								img.Save(ms, new TiffEncoder(), null);
								buf = ms.ToArray();
								mt = MimeTypeDescriptor.TIF.MimeType;
								break;

							default:
								return new ErrorResponse(request.ID, ServerErrorCode.InvalidParameter, "Invalid image format");
						}

						// The reply address is "/<IID>/Snapshot", and the MIME type matches the
						// encoder chosen above.
						return new SimpleResponse(string.Format("/{0}/Snapshot", request.IID), request.ID, buf) { MimeType = mt };
					}
				}
				finally
				{
					// Runs on every return path after SnapshotAI, so the final image is released
					// even when an error response is returned.
					img.Dispose();
				}

			}

			/// <summary>
			/// Uses warmup level 2 when the request gives none.
			/// </summary>
			Response Request_IID_Warmup(Request request)
			{
				return Request_IID_Warmup(request, 2);
			}

			/// <summary>
			/// Requires the renderer's UriManager and cluster clock, a publish context from the
			/// project file, a pipe IID inside the local pipe count, and a current layout scene for
			/// that pipe. It then calls WarmupPipe and replies with an empty SimpleResponse at the
			/// request address.
			/// </summary>
			Response Request_IID_Warmup(Request request, int level)
			{

				// The null-conditional also covers a null RENDERER, so both cases give the same
				// error.
				if (RENDERER?.UriManager == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, ServerErrorCode.InvalidOperation, "Request Zalrafen Initialize found renderer not ready", "Renderer not ready");

				var pc = System.UriManagerEx.GetProjectFile(RENDERER.UriManager)?.PublishContext;

				if (pc == null) return new ErrorResponse(request.ID, ServerErrorCode.InvalidOperation, "Request Zalrafen Initialize requires a Zalrafen Publish Context", "No Zalrafen Publish Context");

				// Only pipes
				if (!request.IID.IsPipe) return new ErrorResponse(request.ID, ServerErrorCode.MissingIID, string.Format("IID {0} is not a pipe", request.IID));

				// Validate access
				int pipe = (int)request.IID;

				// Range check against the local machine's pipes: with PipeCount 4, pipes 0 to 3
				// pass and 4 is rejected.
				if (pipe < 0 || pipe >= MachineManager.LocalInternal.PipeCount) return new ErrorResponse(request.ID, ServerErrorCode.MissingIID);

				// The "as" cast makes a layout scene of any other type count as not found.
				var _scene = RENDERER?.RenderLayoutManager?.GetCurrentLayoutScene(pipe) as SceneHandle;

				if (_scene == null) return new ErrorResponse(request.ID, ServerErrorCode.MissingIID, "Layout Scene not found");

				server.WarmupPipe(pipe, level, pc);

				return new SimpleResponse(request.Address, request.ID);
			}

			#endregion

			#region Load
			/// <summary>
			/// Uses LoadFlags.New when no flags are given.
			/// </summary>
			private object Request_IID_Load(Request request, string identity)
			{
				return Request_IID_Load(request, identity, (int) LoadFlags.New);
			}

			/// <summary>
			/// Returns an ErrorResponse, an immediate SimpleResponse, or null. Null means the
			/// AsyncResponseTag callback will produce the reply once loading finishes.
			/// </summary>
			private object Request_IID_Load(Request request, string identity, int loadFlags)
			{

				var _err = ValidateProtocolVersion(request.ID);

				if (_err != null) return _err;

				if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, ServerErrorCode.InvalidOperation, "Request IID Load found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

				LoadFlags lf = (LoadFlags) loadFlags;

				// At least one of Existing or New must be set; flags 0, or IfLoadedAsyncResult
				// alone, are rejected.
				if ((lf & LoadFlags.Existing) == 0 && (lf & LoadFlags.New) == 0)
					return new ErrorResponse(request.ID, ServerErrorCode.InvalidParameter, "Invalid LoadFlags", "At least New or Existing must be specified");


				string hierarchyPath;
				RemoteSceneUser remote;
				// Besides the remote user, the lookup yields the hierarchy path that the load and
				// the other scene calls operate on.
				if (!GetRemoteSceneUser(request.IID, out remote, out hierarchyPath))
				{
					return new ErrorResponse(request.ID, ServerErrorCode.MissingIID, string.Format("Pipe {0} doesn't exist", request.IID));
				}

				IRemoteScene rs = null;
				bool isNew = false;
				
				// The callback resolves the loaded scene from the command result via
				// GetSceneFromLoadCommand. An error or a missing scene becomes a TranslateError
				// response.
				uint rsrc = remote.LoadSceneWithFlags(hierarchyPath, identity, lf, out rs, out isNew, new AsyncResponseTag(this, (tick, error, result) =>
					{
						var asyncScene = SceneHandle.GetSceneFromLoadCommand(result);

						if (error != null || asyncScene == null)
						{
							return TranslateError(request.ID, "Load failed", error);
						}
				
						// The lambda captures the isNew local, so it reports the value that
						// LoadSceneWithFlags stored there.
						return new SimpleResponse(JsonLoad, null, request.Address, request.ID, (int)asyncScene.IID, isNew);
					}));

				// Scene found - send response directly
				if (rsrc == 0) return new SimpleResponse(JsonLoad, null, request.Address, request.ID, (int)((SceneHandle) rs).IID, isNew);

				// With IfLoadedAsyncResult set, a nonzero rsrc still gets an immediate reply built
				// from rs.
				if (lf.HasFlag(LoadFlags.IfLoadedAsyncResult)) return new SimpleResponse(JsonLoad, null, request.Address, request.ID, (int)((SceneHandle) rs).IID, isNew);
				// Null tells the caller there is no immediate reply.
				return null;
			}

			/// <summary>
			/// The arguments follow the SimpleResponse trailing values: a[0] is the scene IID as an
			/// int, written in IID string form, and a[1] is the new-scene flag.
			/// </summary>
			private static IEnumerable<KeyValuePair<string, object>> JsonLoad(object state, object[] a)
			{
				yield return new KeyValuePair<string, object>("IID", a[0] is int i ? ((IID) (i)).ToString() : null);
				yield return new KeyValuePair<string, object>("IsNew", a[1]);
			}
		    #endregion Load

			#region Status

			/// <summary>
			/// A pipe IID maps to the pipe's current layout scene. Any other IID is looked up as a
			/// scene by its string form with a "?" prefix, and the returned index is not used.
			/// </summary>
			Response Request_IID_Status(Request request)
			{
				var _err = ValidateProtocolVersion(request.ID);

				if (_err != null) return _err;

				if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, ServerErrorCode.InvalidOperation, "Request IID Status found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");


				ISceneHandle scene = null;

				if (request.IID.IsPipe)
				{
					scene = RENDERER.RenderLayoutManager.GetCurrentLayoutScene((int)request.IID);
					if (scene == null)
						return new ErrorResponse(request.ID, ServerErrorCode.MissingIID, "Layout scene not found for pipe");
				} else
				{
					int index;
					scene = SceneUserBase.FindScene("?" + (string)request.IID, out index);
					if (scene == null) return new ErrorResponse(request.ID, ServerErrorCode.MissingIID, "Scene not found");
				}

				IID iid;
				int progress;
				string identity;
				IID? portIID;
				int? portIndex;


				// Format Response
				GetSceneStatus(scene, out iid, out progress, out identity, out portIID, out portIndex);

				// Shares its formatting with AsynResponse_Status, so solicited and pushed status
				// replies look the same.
				return CreateStatusResponse(request.ID, iid, progress, identity, portIID, portIndex);
			}

			/// <summary>
			/// The address is "/&lt;iid&gt;/Status". Port data is added only when both the port IID
			/// and the port index are present, which gives four payload values instead of two.
			/// </summary>
			Response CreateStatusResponse(int? id, IID iid, int progress, string sceneIdentity, IID? portIID, int? portIndex)
			{
				if (portIID.HasValue && portIndex.HasValue)
				{
					return new SimpleResponse(JsonIIDStatus, null, string.Format("/{0}/Status", iid), id, progress, sceneIdentity, (int)portIID.Value, portIndex.Value);
				}
				else
				{
					return new SimpleResponse(JsonIIDStatus, null, string.Format("/{0}/Status", iid), id, progress, sceneIdentity);
				}
			}

			/// <summary>
			/// a[0] is progress and a[1] is identity. Four or more values only come from the port
			/// branch of CreateStatusResponse, where a[2] is the port IID and a[3] is the port
			/// index.
			/// </summary>
			static IEnumerable<KeyValuePair<string, object>> JsonIIDStatus(object state, object[] a)
			{
				yield return new KeyValuePair<string, object>("Identity", a[1]);
				yield return new KeyValuePair<string, object>("Status", a[0]);
				if (a.Length >= 4)
				{
					yield return new KeyValuePair<string, object>("IID", a[2] is int _iid ? ((IID)(_iid)).ToString() : null);
					yield return new KeyValuePair<string, object>("PID", a[3]);
				}
			}

			/// <summary>
			/// Pushes an unsolicited status update with a null request id. Nothing is sent after
			/// shutdown or while the renderer or its clock is missing.
			/// </summary>
			public void AsynResponse_Status(IID iid, int progress, string sceneIdentity, IID? portIID, int? portIndex)
			{
				if (shutdown) return;
				if (RENDERER == null || RENDERER.ClusterClock == null) return;
				AddResponse(CreateStatusResponse(null, iid, progress, sceneIdentity, portIID, portIndex));

			}
			#endregion

			#region Scenes

			#region resp.scenes

			/// <summary>
			/// Lists scenes globally when the request does not say otherwise.
			/// </summary>
			Response Request_IID_Scenes(Request request)
			{
				return Request_IID_Scenes(request, true);
			}

			/// <summary>
			/// Both modes still require the IID to resolve. Global lists every scene known to
			/// SceneUserBase; otherwise only scenes loaded under the resolved hierarchy path are
			/// listed.
			/// </summary>
			Response Request_IID_Scenes(Request request, bool global)
			{
				var _err = ValidateProtocolVersion(request.ID);
				if (_err != null) return _err;
				if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, ServerErrorCode.InvalidOperation, "Request IID Scenes found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

				string hierarchyPath;
				RemoteSceneUser remote;
				if (!GetRemoteSceneUser(request.IID, out remote, out hierarchyPath))
				{
					return new ErrorResponse(request.ID, ServerErrorCode.MissingIID, string.Format("Pipe {0} doesn't exist", request.IID));
				}
			
				if (global)
				{
					var type = SceneUserType.Any;
					// Requests with an RC context, or for a WebSocket, get IIDs as strings; all
					// others get them as ints.
					if(request.RC != null || request.ForWebSocket)
					{
						var guids = SceneUserBase.GetAllScenes(type, false, true).Select(sh => sh.IID.ToString()).ToArray();
						return new SimpleResponse(request.Address, request.ID, guids);
					}else
					{
						var iids = SceneUserBase.GetAllScenes(type, false, true).Select(sh => (int)sh.IID).ToArray();
						return new SimpleResponse(request.Address, request.ID, iids);
					}
				} else
				{
					if (request.RC != null || request.ForWebSocket)
					{
						var guids = ((IRemoteScene)remote).GetLoadedScenes(hierarchyPath).Select(rs => ((SceneHandle)rs).IID.ToString()).ToArray();
						return new SimpleResponse(request.Address, request.ID, guids);
					} else
					{
						var iids = ((IRemoteScene)remote).GetLoadedScenes(hierarchyPath).Select(rs => (int)((SceneHandle)rs).IID).ToArray();
						return new SimpleResponse(request.Address, request.ID, iids);
					}
				}
			}

			#endregion resp.scenes

			#region resp.xml

			/// <summary>
			/// The Accept header is read only when RC is present; requests without RC always get
			/// XAML.
			/// </summary>
			Response Request_IID_SceneModel(Request request)
			{
				// JSON Request?
				if (request.RC?.RequestHeader.Accept.Contains("application/json") ?? false)
				{
					return Request_IID_SceneModel_JSON(request);

				} else
				{
					return Request_IID_SceneModel_XML(request);
				}
			}

			/// <summary>
			/// The scene model is serialized with XamlWriter and passed to
			/// CreateSceneModelResponse.
			/// </summary>
			Response Request_IID_SceneModel_XML(Request request)
			{
				return Request_IID_SceneModel_Base(request, (_request, sm) =>
				{
					return CreateSceneModelResponse(_request.ID, _request.IID, System.Windows.Markup.XamlWriter.Save(sm));
				});
			}

			#endregion

			#region resp.json

			Response Request_IID_SceneModel_JSON(Request request)
			{
				return Request_IID_SceneModel_Base(request, (_request, sm) =>
				{
					// TypeNameHandling.All writes $type names into the JSON, and
					// StringEnumConverter writes enums by name; the text is sent as UTF-8 bytes.
					JsonSerializerSettings jss = new JsonSerializerSettings();

					jss.TypeNameHandling = TypeNameHandling.All;
					jss.Converters.Add(new StringEnumConverter());
					
					return new SimpleResponse(string.Format("/{0}/SceneModel", _request.IID), _request.ID, JsonConvert.SerializeObject(sm, Newtonsoft.Json.Formatting.Indented, jss ).ToUTF8Bytes()) { MimeType = "application/json" };
				});
			}

			#endregion resp.json

			#endregion Scenes

			#region validate

			/// <summary>
			/// On success this returns null; the reply comes from receiveTag, which gives an empty
			/// SimpleResponse or a translated error.
			/// </summary>
			object Request_IID_Validate(Request request)
			{
				var _err = ValidateProtocolVersion(request.ID);

				if (_err != null) return _err;

				if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, ServerErrorCode.InvalidOperation, "Request IID Validate found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

				// Pipe Scene?
				string hierarchyPath;
				RemoteSceneUser remote;
				if (!GetRemoteSceneUser(request.IID, out remote, out hierarchyPath))
				{
					return new ErrorResponse(request.ID, ServerErrorCode.MissingIID, string.Format("Pipe {0} doesn't exist", request.IID));
				}

				AsyncResponseTag receiveTag = new AsyncResponseTag(this, (tick, error, result) =>
				{
					if (error != null)
					{
						return TranslateError(request.ID, "Validation failed", error);
					}
					
					return new SimpleResponse(request.Address, request.ID);
				});

				((IRemoteScene)remote).Validate(hierarchyPath, 0, receiveTag);

				return null;
			}

			#endregion

			#region Release

			/// <summary>
			/// Follows the same pattern as validate: null return, with the release outcome
			/// delivered through receiveTag.
			/// </summary>
			object Request_IID_Release(Request request)
			{
				var _err = ValidateProtocolVersion(request.ID);

				if (_err != null) return _err;

				if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, ServerErrorCode.InvalidOperation, "Request IID Release found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

				// Pipe Scene?
				string hierarchyPath;
				RemoteSceneUser remote;
				if (!GetRemoteSceneUser(request.IID, out remote, out hierarchyPath))
				{
					return new ErrorResponse(request.ID, ServerErrorCode.MissingIID, string.Format("Scene {0} doesn't exist", request.IID));
				}

				AsyncResponseTag receiveTag = new AsyncResponseTag(this, (tick, error, result) =>
				{
					if (error != null)
					{
						return TranslateError(request.ID, "Release failed", error);
					}
					
					return new SimpleResponse(request.Address, request.ID);
				});

				((IRemoteScene)remote).ReleaseScene(hierarchyPath, 0, receiveTag);

				return null;
			}

			#endregion

			#region Ports

			/// <summary>
			/// Only checks readiness; resolving the IID and building the reply happen in
			/// CreatePortsResponse.
			/// </summary>
			Response Request_IID_Ports(Request request)
			{
				var err = ValidateProtocolVersion(request.ID);
				if (err != null) return err;

				if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, ServerErrorCode.InvalidOperation, "Request IID Ports found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

				return CreatePortsResponse(request.ID, request.IID);
			}

			/// <summary>
			/// A null id marks a pushed update. In that case, failures return null instead of an
			/// ErrorResponse, so AsynResponse_Ports sends nothing.
			/// </summary>
			Response CreatePortsResponse(int? id, IID iid)
			{
				string hierarchyPath;
				RemoteSceneUser remote;
				if (!GetRemoteSceneUser(iid, out remote, out hierarchyPath))
				{
					return id == null ? null : new ErrorResponse(id.Value, ServerErrorCode.MissingIID, string.Format("Pipe/Scene {0} doesn't exist", iid));

				}

				VComponent[] comps;
				var pis = remote.GetPorts(hierarchyPath, out comps);

				if (comps == null || pis == null) return id == null ? null : new ErrorResponse(id.Value, ServerErrorCode.Internal);

				string[] portNames = pis.Select(pi => pi.Name).ToArray();
				// Components that are not ScenePortBase get flags 0, so this array stays the same
				// length as comps.
				PortFlags[] portFlags = comps.Select(pc => (pc as ScenePortBase)?.PortFlags ?? 0).ToArray();

				return new SimpleResponse(string.Format("/{0}/Ports", iid), id, osc =>
				{
					// Using the minimum keeps indexing in range when the two arrays differ, for
					// example 3 names and 2 flags give 2 entries.
					var count = Math.Min(portNames?.Length ?? 0, portFlags?.Length ?? 0);

					// Each element is a string/int pair. In JSON mode it is written as an object
					// with Name and Flags instead.
					osc.BeginArray("si");
					for (int i = 0; i < count; i++)
					{
						if (osc.IsJson())
						{
							var jo = new JObject();
							jo.Add("Name", portNames[i]);
							jo.Add("Flags", (int)portFlags[i]);

							osc.WriteJsonObject(jo);
						}
						else
						{
							osc.BeginArrayElement();
							osc.WriteString(portNames[i]);
							osc.WriteInt32((int)portFlags[i]);
							osc.EndArrayElement();
						}
					}
					osc.EndArray();

				});
			}

			/// <summary>
			/// Pushes the port list for the IID. For a scene IID it also pushes the list for the
			/// channel index that the "?"-prefixed scene string maps to, when such a channel
			/// exists.
			/// </summary>
			public void AsynResponse_Ports(IID iid)
			{
				if (shutdown) return;
				if (RENDERER == null || RENDERER.ClusterClock == null) return;
				var resp = CreatePortsResponse(null, iid);
				if (resp != null) AddResponse(resp);
				if (!iid.IsPipe)
				{
					int i;
					if (RENDERER.RenderLayoutManager.TryGetChannelIndex("?" + (string)iid, out i))
					{
						resp = CreatePortsResponse(null, (IID)i);
						if (resp != null) AddResponse(resp);
					}
				}
			}
			#endregion

		}
    }
}
