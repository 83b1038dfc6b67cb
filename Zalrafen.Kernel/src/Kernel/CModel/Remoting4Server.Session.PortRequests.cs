/*
 * Handles remote requests aimed at a scene or pipe IID: reading a scene's model, getting and
 * setting data items, reading or changing which scene a port holds and whether it is active, and
 * cueing, taking or playing templates on a port. Most handlers follow the same order: check the
 * protocol version, check that the renderer and cluster clock are ready, then resolve the IID to a
 * RemoteSceneUser and instance ID with GetRemoteSceneUser. A handler either returns a response at
 * once or hands the work to the remote scene or port scheduler with an AsyncResponseTag, whose
 * callback builds the reply, and returns null. Play chains Cue and Take under one generated take
 * ID and blocks on TaskCompletionSource tags between the two steps. Take only succeeds when the
 * port's current action processor carries the same take ID and has no Tag set, so Play and the
 * Take error path clear that Tag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections;
using System.Net.Sockets;

using Zalrafen.Remoting2;
using Zalrafen.Remoting2.Scheduling;
using Zalrafen.Kernel.Sys;
using ApplicationException = System.ApplicationException;
using System.ComponentModel;
using TimeoutException = System.TimeoutException;

using Zalrafen.Remoting4;
using Zalrafen.Remoting4.SceneModel;
using Zalrafen.Kernel.CModel;
using System.Linq.Expressions;

namespace Zalrafen.Kernel.CModel
{
    public partial class Remoting4Server
    {
        internal partial class Session
        {
            #region SceneModel

            /// <summary>
            /// Shared lookup for scene-model requests; the caller supplies createResponse, which
            /// only runs once a non-null model is found, so every error reply is decided here. Pipe
            /// IIDs go through the layout manager's current layout scene, and all other IIDs go
            /// through GetRemoteSceneUser with their instance ID.
            /// </summary>
            Response Request_IID_SceneModel_Base(Request request, Func<Request, Zalrafen.Remoting4.SceneModel.SceneModel, Response> createResponse)
            {
                var version = ValidateProtocolVersion(request.ID, 1);
                if (version != null) return version;

                // The second detail string says which check failed: a missing renderer is reported
                // ahead of a missing cluster clock.
                if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.Busy, 
                    "Request IID SceneModel found renderer not ready", RENDERER == null ? "Renderer not ready": "Cluster Clock not ready");

                Zalrafen.Remoting4.SceneModel.SceneModel m = null;
                if (request.IID.IsPipe)
                {
                    // The pipe IID cast to int picks the layout slot; the 'as' cast returns null
                    // for a scene that is not a SceneUserBase, so that case is reported like a
                    // missing scene.
                    var u = RENDERER.RenderLayoutManager.GetCurrentLayoutScene((int)request.IID) as SceneUserBase;
                    if (u == null) return new ErrorResponse(request.ID, 
                        Zalrafen.Remoting4.ServerErrorCode.PortNotFound, "Layout scene not found for pipe");

                    // A pipe scene has no instance ID here, so null is passed.
                    m = u.GetSceneModel(null); 
                }
                else
                {
                    string instanceID;
                    RemoteSceneUser r;
                    if (!GetRemoteSceneUser(request.IID, out r, out instanceID)) return new ErrorResponse(request.ID,
                        Zalrafen.Remoting4.ServerErrorCode.PortNotFound, $"Scene {request.IID} doesn't exist");

                    m = r.GetSceneModel(instanceID);
                }

                // Both lookup paths end here, so a scene found without a model gives
                // SceneModelNotFound rather than PortNotFound.
                if (m == null) return new ErrorResponse(request.ID,
                    Zalrafen.Remoting4.ServerErrorCode.SceneModelNotFound, "Scene doesn't have a SceneModel", "The scene has been saved with an older version of Zalrafen");

                return createResponse(request, m);
            }

            /// <summary>
            /// Both overloads build the same "/{iid}/SceneModel" address, one without and one with
            /// an XML payload; the notification path below passes a null id because no request is
            /// being answered.
            /// </summary>
            Response CreateSceneModelResponse(int? id, Zalrafen.Remoting4.IID iid)
            {
                return new SimpleResponse($"/{iid}/SceneModel", id);
            }

            Response CreateSceneModelResponse(int? id, Zalrafen.Remoting4.IID iid, string xml)
            {
                return new SimpleResponse($"/{iid}/SceneModel", id, xml);
            }

            /// <summary>
            /// Queues a SceneModel notification for the IID and, for a non-pipe IID that is mapped
            /// to a channel, a second one under the channel's IID, so the change is announced under
            /// both addresses.
            /// </summary>
            public void AsynResponse_SceneModel(Zalrafen.Remoting4.IID iid)
            {
                // Once the session is shut down, no notification is queued.
                if (shutdown) return;

                AddResponse(CreateSceneModelResponse(null, iid));

                int channelIndex;
                // The "?" prefix plus the IID string is the same key form used with FindScene in
                // the port-status code.
                if (!iid.IsPipe && RENDERER.RenderLayoutManager.TryGetChannelIndex("?" + (string)iid, out channelIndex))
                {
                    AddResponse(CreateSceneModelResponse(null, (Zalrafen.Remoting4.IID)channelIndex));
                }
            }
            #endregion



            #region DataItem

            /// <summary>
            /// Reads one data item; the value arrives through the Get callback, so this method
            /// returns only early errors or null.
            /// </summary>
            object Request_IID_DataItem(Request request)
            {
                var version = ValidateProtocolVersion(request.ID, 1);
                if (version != null) return version;

                if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.Busy, 
                    "Request IID DataItem (get) found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");


                string instanceID; RemoteSceneUser remote;

                if (!GetRemoteSceneUser(request.IID, out remote, out instanceID))
                    return new ErrorResponse(
                        request.ID, Zalrafen.Remoting4.ServerErrorCode.PortNotFound,
                        $"Scene {request.IID} doesn't exist");

                // Drops a fixed seven-character prefix from the address and keeps the rest as the
                // data item path; an address shorter than seven characters makes Substring throw
                // ArgumentOutOfRangeException.
                string path = request.Address.Substring(7);

                // A single path is requested, so the result array is expected to hold one value.
                remote.Get(false, instanceID, request.TimeTag, new[] { path }, 
                    new AsyncResponseTag(this, (when, error, result) =>
                {
                    if (error != null)
                    {
                        // A read-only violation gets its own DataItemReadOnly code; every other
                        // error goes through TranslateError.
                        if (error.Error == SolbeDoremotingError.ReadOnlyViolation)
                            return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.DataItemReadOnly, "Get DataItem failed", error.Message);

                        return TranslateError(request.ID, "Get DataItem failed", error);
                    }

                    // The CANCEL_RESULT result is checked before the result is unpacked and
                    // becomes a Cancelled reply.
                    if (result == CANCEL_RESULT) return
                        new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.Cancelled, "Batch cancelled", "");



                    // The result is cast to ScheduledCommand and unpacked; a missing or empty
                    // array becomes UnknownError, and only the first element is used.
                    object[] r = SceneHandle.GetResultFromCommand(result as ScheduledCommand) as object[];
                    if (r == null || r.Length == 0) return
                        new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.UnknownError, "Get DataItem failed", "Internal error");


                    // No time and no port host or index are passed, so the reply uses the plain
                    // "/{iid}//{path}" form.
                    return CreateDataItemResponse(null, request.ID, request.IID, path, r[0], null, null);
                }));

                // Null is returned at once; the reply is built later by the Get callback.
                return null;
            }

            /// <summary>
            /// Writes one data item with the same lookup and path rule as the read overload, but
            /// without a protocol-version check.
            /// </summary>
            object Request_IID_DataItem(Request request, object value)
            {
                if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.Busy,
                    "Request IID DataItem (set) found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

                string instanceID; RemoteSceneUser remote;

                if (!GetRemoteSceneUser(request.IID, out remote, out instanceID))
                    return new ErrorResponse(
                        request.ID, Zalrafen.Remoting4.ServerErrorCode.PortNotFound,
                        $"Scene {request.IID} doesn't exist");

                string path = request.Address.Substring(7);


                // A missing TimeTag becomes 0 through GetValueOrDefault before the cast to ulong.
                remote.Set(false, instanceID, new[] { path }, new[] { value }, null, null, (ulong)request.TimeTag.GetValueOrDefault(), 
                    new AsyncResponseTag(this, (when, error, result) =>
                    {
                        if (error != null)
                        {
                            if (error.Error == SolbeDoremotingError.ReadOnlyViolation)
                                return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.DataItemReadOnly, "Set DataItem failed", error.Message);

                            return TranslateError(request.ID, "Set DataItem failed", error);
                        }

                        if (result == CANCEL_RESULT) return
                            new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.Cancelled, "Batch cancelled", "");


                        // On success the reply echoes the value that was sent; it is not read back
                        // from the scene.
                        return CreateDataItemResponse(null, request.ID, request.IID, path, value, null, null);
                    }));

                return null;
            }

            /// <summary>
            /// Builds a data-item reply whose address carries port details only when the
            /// session-level version field is at least 2 and both portHost and portIndex are given.
            /// Example: version 2, item "x", portIndex 3 gives "/{iid}//x+/{portHost}/03", with
            /// "+/{channel}/03" added when the host maps to a channel; the :00 format pads the
            /// index to two digits.
            /// </summary>
            Response CreateDataItemResponse(long? time, int? id, Zalrafen.Remoting4.IID iid, string dataItem, object value, Zalrafen.Remoting4.IID? portHost, int? portIndex)
            {
                SimpleResponse r;
                if (version >= 2 && portHost.HasValue && portIndex.HasValue)
                {
                    int channelIndex;
                    if (RENDERER.RenderLayoutManager.TryGetChannelIndex(portHost.Value, out channelIndex))
                    {
                        r = new SimpleResponse($"/{iid}//{dataItem}+/{portHost}/{portIndex:00}+/{(Zalrafen.Remoting4.IID)channelIndex}/{portIndex:00}", id, new[] { value });
                    }
                    else
                    r = new SimpleResponse($"/{iid}//{dataItem}+/{portHost}/{portIndex:00}", id, new[] { value });
                }
                else
                    r = new SimpleResponse($"/{iid}//{dataItem}", id, new[] { value });

                // Time stays null for request replies and carries the change time for
                // notifications.
                r.Time = time;
                return r;
            }

            /// <summary>
            /// Notifications are dropped without any error when the session is shut down or the
            /// renderer or clock is not ready.
            /// </summary>
            public void AsynResponse_DataItem(Zalrafen.Remoting4.IID iid, string dataItem, object value, long? time, Zalrafen.Remoting4.IID? portHost, int? portIndex)
            {
                if (shutdown || RENDERER == null || RENDERER.ClusterClock == null) return;

                AddResponse(CreateDataItemResponse(time, null, iid, dataItem, value, portHost, portIndex));
            }
            #endregion


            #region Port

            /// <summary>
            /// Read-only status query; it passes -1 rather than null as the scene IID because null
            /// would tell __Request_IID_Port_Status to clear the port.
            /// </summary>
            [Description("Get port status")]
            object Request_IID_Port_Status(Request request, int portIndex)
            {
                var version = ValidateProtocolVersion(request.ID, 1);
                if (version != null) return version;

                return __Request_IID_Port_Status(request, portIndex, -1, null);
            }

            /// <summary>
            /// One-argument form: a string is parsed into an int IID first, so it ends up on the
            /// int branch; null clears the port; a bool sets only the active flag, with IID.Invalid
            /// as the scene argument.
            /// </summary>
            [Description("Set port status. a1 is the scene iid to be set.")]
            object Request_IID_Port_Status(Request request, int portIndex, object a1)
            {
                var version = ValidateProtocolVersion(request.ID, 1);
                if (version != null) return version;

                string a1s = a1 as string;
                if (a1s != null)
                {
                    Zalrafen.Remoting4.IID tempIID = default(Zalrafen.Remoting4.IID);
                    if (Zalrafen.Remoting4.IID.TryFromString(a1s, out tempIID) == true)
                    {
                        a1 = (int)tempIID;
                    }
                    else
                    {
                        // A string that does not parse as an IID is rejected before any state
                        // changes.
                        return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.InternalProtocolError, "Invalid IID", "");
                    }
                }
                if (a1 == null) return __Request_IID_Port_Status(request, portIndex, null, null);
                if (a1 is bool) return __Request_IID_Port_Status(request, portIndex, (int)Zalrafen.Remoting4.IID.Invalid, (bool)a1);
                if (a1 is int) return __Request_IID_Port_Status(request, portIndex, (int)a1, null);
                // Any other argument type throws instead of returning an error response.
                throw new ArgumentException();
            }

            /// <summary>
            /// Two-argument form: a1 is the scene (null to clear, an int or an IID string) and a2
            /// must be a bool active flag; every other combination falls through to the error
            /// reply.
            /// </summary>
            [Description("Set port status. a1 is the scene iid to be set. a2 (bool) active/inactive")]
            object Request_IID_Port_Status(Request request, int portIndex, object a1, object a2)
            {
                var version = ValidateProtocolVersion(request.ID, 1);
                if (version != null) return version;


                string a1s = a1 as string;
                if (a1s != null)
                {
                    Zalrafen.Remoting4.IID tempIID = default(Zalrafen.Remoting4.IID);
                    if (Zalrafen.Remoting4.IID.TryFromString(a1s, out tempIID) == true)
                    {
                        a1 = (int)tempIID;
                    }
                    else
                    {
                        // invalid string IID
                        return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.InternalProtocolError, "Invalid IID", "");
                    }
                }

                if (a1 == null)
                {
                    // A null a1 with a non-bool a2 also falls through to the error reply.
                    if (a2 is bool) return __Request_IID_Port_Status(request, portIndex, null, (bool)a2);
                }
                else if (a1 is int && a2 is bool)
                {
                    return __Request_IID_Port_Status(request, portIndex, (int)a1, (bool)a2);
                }

                return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.InternalProtocolError, "Invalid argument for PortStatus", "");
            }

            /// <summary>
            /// Core of the port-status handlers. setIID null means set no scene on the port, a
            /// valid IID means put that scene on the port, and a pipe IID is rejected. setActive,
            /// when given, changes the active flag. When something is set, the reply comes from a
            /// callback; otherwise the current status is returned at once.
            /// </summary>
            object __Request_IID_Port_Status(Request request, int portIndex, int? setIID, bool? setActive)
            {
                if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.Busy, 
                    "Request IID Port Status found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

                RemoteSceneUser remote;
                string instanceID = null;
                if (!GetRemoteSceneUser(request.IID, out remote, out instanceID)) return new ErrorResponse(request.ID, 
                    Zalrafen.Remoting4.ServerErrorCode.PortNotFound, $"Pipe/Scene {request.IID} doesn't exist");

                // See what the user reqests ...
                ISceneHandle getIt = null;
                // Records whether SetScene must be called; an IID whose IsInvalid is true leaves
                // it false, so only the active flag (if given) is changed.
                bool callSetAndGet = false;

                // set it
                if (setIID != null)
                {
                    // The int is converted back to an IID so it can be checked as a pipe or as
                    // invalid.
                    var setIID2 = (Zalrafen.Remoting4.IID)setIID.Value;
                    if (setIID2.IsPipe) return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.PortNotFound, $"can't set pipe to a port");
                    if (!setIID2.IsInvalid)
                    {
                        int idx;
                        // The scene is looked up by its "?"-prefixed IID key; if it is not found,
                        // the request fails before anything is set.
                        getIt = SceneUserBase.FindScene("?" + (string)setIID2, out idx);
                        if (getIt == null) return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.PortNotFound, $"Scene {setIID2} doesn't exist");
                        callSetAndGet = true;
                    }
                }
                else
                {
                    // set empty
                    getIt = null;
                    // A null setIID clears the port: SetScene is called with a null scene.
                    callSetAndGet = true;
                }



                // SetGet
                if (callSetAndGet || setActive != null)
                {
                    // After the set completes, the callback reads the port's current scene and
                    // active flag and replies with the same JsonPortStatus shape as the get-only
                    // path.
                    AsyncResponseTag resp = new AsyncResponseTag(this, (when, error, result) =>
                    {
                        if (error != null)
                            return TranslateError(request.ID, "PortStatus failed", error);

                        var scene = ((IRemoteScene)remote).GetScene(instanceID, portIndex) as ISceneHandle;
                        bool active = ((IRemoteScene)remote).GetPortActive(instanceID, portIndex);

                        if (scene != null)
                            return new SimpleResponse(JsonPortStatus, null, request.Address, request.ID,
                            (int)scene.IID, active);
                        else
                            return new SimpleResponse(JsonPortStatus, null, request.Address, request.ID,
                            null, active);
                    });


                    // When both scene and active flag are set, SetScene gets a null tag and only
                    // SetPortActive carries resp, so the client receives one reply, sent after the
                    // second call.
                    if (callSetAndGet)
                    {
                        ((IRemoteScene)remote).SetScene(instanceID, portIndex, (IRemoteScene)getIt, (ulong)request.TimeTag.GetValueOrDefault(), setActive == null ? resp : null);
                    }
                    if (setActive != null) ((IRemoteScene)remote).SetPortActive(instanceID, portIndex, setActive.Value, (ulong)request.TimeTag.GetValueOrDefault(), resp);
                    return null;
                }
                // Only Get..
                else
                {
                    // Get-only path: no setter is called and the status is returned synchronously.
                    var scene = ((IRemoteScene)remote).GetScene(instanceID, portIndex) as ISceneHandle;
                    bool active = ((IRemoteScene)remote).GetPortActive(instanceID, portIndex);
                    if (scene != null)
                        return new SimpleResponse(JsonPortStatus, null, request.Address, request.ID,
                            (int)scene.IID, active);
                    else
                        return new SimpleResponse(JsonPortStatus, null, request.Address, request.ID,
                            null, active);
                };
            }

            /// <summary>
            /// Turns the status arguments into JSON fields: a[0] is the scene IID as an int,
            /// written as its IID string, or null when it is not an int; a[1] is the active flag.
            /// </summary>
            static IEnumerable<KeyValuePair<string, object>> JsonPortStatus(object state, object[] a)
            {
                yield return new KeyValuePair<string, object>("IID", a[0] is int ? (object)((Zalrafen.Remoting4.IID)(int)a[0]).ToString() : null);
                yield return new KeyValuePair<string, object>("Active", a[1]);
            }

            #endregion


            #region PlayData
            /// <summary>
            /// Plays with options 0, the default cue options.
            /// </summary>
            [Description("Play data (template or assets). Issues Cue and Take as an atomic blocking call.")]
            object Request_IID_Port_Play(Request request, int portIndex, string data)
            {
                return Request_IID_Port_Play(request, portIndex, 0, data);
            }

            [Description("Play data (template or assets). Issues Cue and Take as an atomic blocking call with cue options.")]
            object Request_IID_Port_Play(Request request, int portIndex, int options, string data)
            {
                // One freshly generated take ID links the Cue and the Take that follow.
                var takeGuid = Guid.NewGuid();
                var takeBytes = takeGuid.ToByteArray();

                // We don't want to use the timetag for both cue and take.
                var timeTag = request.TimeTag;
                // The request is cleared of its TimeTag so the cue runs without it; the saved
                // value is given only to the take request.
                request.TimeTag = null;

                // Execute Cue.
                var resp = new AsyncResponseTag(this, (when, error, result) =>
                {
                    // Translate error and exit if one occured.
                    if (error != null)
                        return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.CueFailed, "Cue for Play failed", error.Message, error);
                    // A successful cue produces no reply here; the Play reply is the
                    // SimpleResponse returned at the end.
                    return null;
                });
                // Passed as the cue tag in place of the default tuple; reading Task.Result below
                // blocks this thread until the task completes.
                var customTag = new TaskCompletionSource<(Zalrafen.Remoting4.Templates.TakeInfo info, int count, long? when)>();

                // Invoke __Request_IID_Port_Cue.
                object cueResult = __Request_IID_Port_Cue(request, portIndex, options, data, takeBytes, resp, customTag);

                // Translate error and exit if one occured.
                if (cueResult is ErrorResponse) return cueResult;

                // A faulted or cancelled task makes Result throw, and that exception is reported
                // as CueFailed.
                Zalrafen.Remoting4.Templates.TakeInfo cuedInfo;
                try
                {
                    // Clean info Tag to have it handled again by Take.
                    cuedInfo = customTag.Task.Result.info;
                    // The Tag is cleared because __Request_IID_Port_Take rejects a processor whose
                    // TakeInfo.Tag is set as "Cue/Take action already in progress".
                    cuedInfo.Tag = null;
                }
                catch (Exception ex)
                {
                    // Translate error and exit if one occured.
                    return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.CueFailed, "Cue for Play failed", ex.Message, ex);
                }

                // A null info or a Count of zero or less means there is nothing to take.
                if (!(cuedInfo?.Count > 0))
                    return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.CueFailed, "Cued item can not be taken", "");

                // Execute Take.
                var respTake = new AsyncResponseTag(this, (when, error, result) =>
                {
                    // Translate error and exit if one occured.
                    if (error != null)
                        return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.CueFailed, "Take for Play failed", error.Message, error);
                    return null;
                });
                var customTagTake = new TaskCompletionSource<(Zalrafen.Remoting4.Templates.TakeInfo info, int count, long? when)>();

                // Invoke __Request_IID_Port_Take.
                var requestTake = new Request(request.Address.Replace("Cue", "Take"), request.ID, timeTag, request.RC);
                // The new request gets the same IID so ResolvePort finds the same port;
                // String.Replace turns every "Cue" in the address into "Take".
                requestTake.IID = request.IID;
                // The same takeBytes are used, so the take matches the processor's TakeInfo.ID set
                // by the cue.
                object takeResult = __Request_IID_Port_Take(requestTake, portIndex, takeBytes, respTake, customTagTake);

                // Translate error and exit if one occured.
                if (takeResult is ErrorResponse) return takeResult;

                try
                {
                    // Clean info Tag (this may or may not have happened earlier, so do it now to be sure).
                    var (info, count, when) = customTagTake.Task.Result;
                    // Blocks again until the take task completes, then clears the Tag so later
                    // takes on this port are not refused.
                    info.Tag = null;
                }
                catch (Exception ex)
                {
                    // Translate error and exit if one occured.
                    return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.CueFailed, "Take for Play failed", ex.Message, ex);
                }

                // Success reply for the whole Play, sent after both steps have completed.
                return new SimpleResponse(request.Address, request.ID);
            }
            #endregion



            #region Cue/Take

            /// <summary>
            /// Resolves a request's IID and port index to a controllable port; it returns null on
            /// success with all out values set, or an error reply.
            /// </summary>
            ErrorResponse ResolvePort(Request request, int portIndex, out RemoteSceneUser remote, out IScenePort scenePort, out string instanceID)
            {
                // Out values are reset first so they are defined on every early return.
                scenePort = null;
                remote = null;
                instanceID = null;

                if (!GetRemoteSceneUser(request.IID, out remote, out instanceID)) return new ErrorResponse(request.ID,
                    Zalrafen.Remoting4.ServerErrorCode.PortNotFound, $"Pipe/Scene {request.IID} doesn't exist");

                ISceneHandle handle;
                // With an instance ID the scene is found by that ID; without one, the remote
                // user's local scene object is used.
                if (instanceID != null)
                {
                    int idx;
                    handle = SceneUserBase.FindScene(instanceID, out idx);
                }
                else
                {
                    handle = remote.GetLocalSceneObject() as ISceneHandle;
                }

                // A missing handle and a handle whose SceneValid is false get the same
                // PortNotFound reply.
                if (handle == null || !handle.SceneValid) return new ErrorResponse(request.ID,
                    Zalrafen.Remoting4.ServerErrorCode.PortNotFound, $"Pipe/Scene {request.IID} doesn't exist");

                try
                {
                    // An index out of range or a failed cast throws; a null entry is turned into
                    // an exception as well, so all three reach the InvalidPort reply with the
                    // exception message.
                    scenePort = (IScenePort)handle.Scene.ScenePorts[portIndex];
                    if (scenePort == null) throw new Exception($"Port {request.IID}:{portIndex} not found");
                }
                catch (Exception ex)
                {
                    return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.InvalidPort, "Invalid Port", ex.Message, ex);
                }

                // A port that is not Controllable is refused even though it exists.
                if (!scenePort.Controllable) return new ErrorResponse(request.ID,
                    Zalrafen.Remoting4.ServerErrorCode.InvalidPort, $"Port {request.IID}:{portIndex} is not controllable (locked)", "");

                return null;
            }

            /// <summary>
            /// The take ID must be a GUID string; null or unparsable text gives TakeIDInvalid.
            /// </summary>
            [Description("Cue data (template or assets)")]
            object Request_IID_Port_Cue(Request request, int portIndex, int options, string data, string takeID)
            {
                Guid g;
                if (takeID != null && Guid.TryParse(takeID, out g)) return Request_IID_Port_Cue(request, portIndex, options, data, g.ToByteArray());
                return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.TakeIDInvalid, "Invalid Take-ID", "must be a formatted GUID");
            }

            /// <summary>
            /// Cue with the default response callback and the default tag.
            /// </summary>
            [Browsable(false)]
            object Request_IID_Port_Cue(Request request, int portIndex, int options, string data, byte[] takeIDbytes)
            {
                return __Request_IID_Port_Cue(request, portIndex, options, data, takeIDbytes, null, null);
            }

            /// <summary>
            /// Core cue: it checks readiness and the take ID, resolves the port, then passes the
            /// cue to the port scheduler; Play supplies its own response tag and task tag, and the
            /// direct overloads pass null for both.
            /// </summary>
            object __Request_IID_Port_Cue(Request request, int portIndex, int options, string data, byte[] takeIDbytes, AsyncResponseTag customResponseTag, object customTag)
            {
                if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.Busy, 
                    "Request IID Port Cue found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

                // new Guid(byte[]) throws ArgumentException unless the array is exactly 16 bytes;
                // the empty GUID is rejected next.
                Guid takeID = new Guid(takeIDbytes);
                if (takeID == Guid.Empty) return new ErrorResponse(request.ID, 
                    Zalrafen.Remoting4.ServerErrorCode.TakeIDInvalid, "Invalid Take-ID", "Take-ID must not be empty");

                // Get port
                RemoteSceneUser remote;
                IScenePort scenePort;
                string instanceID;
                var ea = ResolvePort(request, portIndex, out remote, out scenePort, out instanceID);
                if (ea != null) return ea;


                // The default callback only reports errors; a successful cue produces no reply
                // from it.
                var resp = customResponseTag ?? new AsyncResponseTag(this, (when, error, result) =>
                {
                    if (error != null) return TranslateError(request.ID, "Template failed", error);
                    return null;
                });
                // The default tag records the address, the request ID and a weak reference to this
                // session, so the tag held by the scheduler does not keep the session alive.
                object tag = customTag ?? new Tuple<string, int, WeakReference<Session>>(request.Address, request.ID, new WeakReference<Session>(this));

                // The int options are cast straight to TransitionOptions; the request's TimeTag is
                // passed as is, and Play has already set it to null.
                scenePort.Scheduler.Cue(resp, takeID, (Zalrafen.Remoting4.TransitionOptions)options, data, tag, request.TimeTag);
                return null;
            }

            /// <summary>
            /// An invalid take ID string here gives TakeFailed, while the cue path gives
            /// TakeIDInvalid.
            /// </summary>
            [Description("Take previously cued take ID")]
            object Request_IID_Port_Take(Request request, int portIndex, string takeID)
            {
                Guid g;
                if (takeID != null && Guid.TryParse(takeID, out g)) return Request_IID_Port_Take(request, portIndex, g.ToByteArray());
                return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.TakeFailed, "Invalid Take ID", "");
            }

            [Browsable(false)]
            object Request_IID_Port_Take(Request request, int portIndex, byte[] takeIDbytes)
            {
                // Take with the default response callback and the default tag.
                return __Request_IID_Port_Take(request, portIndex, takeIDbytes, null, null);
            }

            /// <summary>
            /// Core take: it needs a current action processor whose TakeInfo has no Tag and carries
            /// the same take ID, then sets the Tag to claim the take and passes the take to the
            /// port scheduler.
            /// </summary>
            object __Request_IID_Port_Take(Request request, int portIndex, byte[] takeIDbytes, AsyncResponseTag customResponseTag, object customTag)
            {
                if (RENDERER == null || RENDERER.ClusterClock == null) return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.Busy, 
                    "Request IID Port Take found renderer not ready", RENDERER == null ? "Renderer not ready" : "Cluster Clock not ready");

                // The empty GUID is not checked here; it fails the take-ID comparison below unless
                // the cued ID is also empty.
                Guid takeID = new Guid(takeIDbytes);

                // Get port
                RemoteSceneUser remote;
                IScenePort scenePort;
                string instanceID;
                var ea = ResolvePort(request, portIndex, out remote, out scenePort, out instanceID);
                if (ea != null) return ea;

                // Get cued info
                IActionProcessor proc = scenePort.CurrentActionProcessor;
                // With no current processor, nothing has been cued on this port.
                if (proc == null) return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.TakeFailed, "No template cued", "");
                // A set Tag means another take already holds this cue, so a second take is
                // refused.
                if (proc.TakeInfo.Tag != null) return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.TakeFailed, "Cue/Take action already in progress", "");
                // The ID must match the one given at cue time.
                if (proc.TakeInfo.ID != takeID) return new ErrorResponse(request.ID, Zalrafen.Remoting4.ServerErrorCode.TakeFailed, "Invalid Take ID", "");

                // List this client as a taker.
                proc.TakeInfo.Tag = customTag ?? new Tuple<Response, WeakReference<Session>>(new SimpleResponse(request.Address, request.ID), new WeakReference<Session>(this));

                // On error the Tag is cleared so the cued item can be taken again.
                var resp = customResponseTag ?? new AsyncResponseTag(this, (when, error, result) =>
                {
                    if (error != null)
                    {
                        proc.TakeInfo.Tag = null;
                        return TranslateError(request.ID, "Template failed", error);
                    }
                    return null;
                });
                // The take ID and the request's TimeTag go to the scheduler; the request returns
                // null and any error reply comes from resp.
                scenePort.Scheduler.Take(resp, takeID, request.TimeTag);
                return null;
            }
            #endregion


        }
    }

}
