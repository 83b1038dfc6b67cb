/*
 * Defines run levels and the IRunlevel contract, plus the delegates and event kinds for scene
 * notifications and the flags that classify scene users. An IRunlevel exposes a Filter of run
 * levels and a Priority, and receives OnInit and OnExit with a level. OnExit returns a bool while
 * OnInit returns nothing. IRuntimeRunner switches projects by file name or GUID.
 */
using System;

namespace Zalrafen.Kernel.Sys
{
    /// <summary>
    /// Each level is its own bit, so a Filter can hold several levels, for example Device |
    /// Resource = 12.
    /// </summary>
    [Flags]
    public enum Runlevel : int
    {
        Initial = 1,
        Machine = 2,
        Device = 4,
        Resource = 8,
        ScreenSize = 16,
    }

    public enum RunlevelPriority : int
    {
        Machine = 0,
        Normal = 1,
    }

    /// <summary>
    /// Scene events carry the event type, the scene handle, the user and two untyped data slots.
    /// </summary>
    public delegate void SceneEventHandler(SceneEventType eventType, ISceneHandle scene, ISceneUser user, object data, object data2);
    public delegate void SceneModelInvalidatedEventHandler(ISceneHandle scene);

    public enum SceneEventType : int
    {
        None = 0,
        Undefined = 1,
        UserUseScene = 2,
        UserUnuseScene = 3,
        SceneAdded = 4,
        SceneRemoved = 5,
        SceneRenamed = 6,
        SceneInstanceChanged = 7,
        SceneNeedSaveChanged = 8,
        MethodCalled = 9,
        EventFired = 10,
        AnimationStateChanged = 11,
        PipeIndiciesChanged = 12,
        SceneModelUpdated = 13,
        SceneLoaded = 14,
        SceneDisposing = 15,
        SceneDisposed = 16,
        SceneUnused = 17,
        PortAcquired = 18,
        PortReleased = 19,
        SceneUserAdded = 20,
        SceneUserRemoved = 21,
        LayerShowing = 22,
        LayerShown = 23,
        LayerHiding = 24,
        LayerHidden = 25,
        MethodCall = 26,
        EventCall = 27,
        LifecycleStarting = 28,
        LifecycleStarted = 29,
        TrackingError = 30,
        TrackingStatistic = 31,
    }

    public delegate void SceneStatusChangedEventHandler(ISceneHandle scene);

    [Flags]
    public enum SceneUserType : int
    {
        None = 0,
        RemoteRoot = 1,
        Designer = 1 << 1,
        Presentation = 1 << 2,
        RemoteScene = 1 << 3,
        Renderer = 1 << 4,
        Port = 1 << 5,
        Tester = 1 << 6,
        DesignerThumbnailRenderer = 1 << 7,
        Any = 255,

        /// <summary>
        /// Any covers the low eight bits (255), and clearing RemoteScene (8) from it leaves 247.
        /// </summary>
        AnyExceptSceneReference = Any & ~RemoteScene,

        /// <summary>
        /// A scene attached to another one. It lies above the eight bits of Any, so a filter names it
        /// beside Any to include it.
        /// </summary>
        Attachment = 1 << 8,
    }

    public interface IRunlevel
    {
        void OnInit(Runlevel level);
        bool OnExit(Runlevel level);

        Runlevel Filter { get; }
        RunlevelPriority Priority { get; }
    }

    public interface IRuntimeRunner
    {
        void SwitchProject(String filenameOrGuid);
    }
}
