/*
 * Describes a port: a named, numbered slot in a site that holds one current scene at a time and
 * can be activated and deactivated. Switching its scene and changing its activation both take the
 * renderer as an argument. Templates, action processors and takes drive what it shows, and it
 * exposes a scheduler and port flags.
 */
using System;

namespace Zalrafen.Kernel.Sys
{
    public interface IScenePort
    {
        CModel.VSite Site { get; }
        int Ordinal { get; }
        string Name { get; }

        ISceneHandle GetCurrentScene();
        bool Controllable { get; }
        void SetCurrentScene(Gfx.VRenderer renderer, ISceneHandle sceneHandle);

        bool Active { get; }
        void Activate(Gfx.VRenderer renderer);
        void Deactivate(Gfx.VRenderer renderer);

        System.Drawing.Image Image { get; }

        void NotifySceneRenamed(ISceneHandle sceneHandle);
        bool CheckForRecursion(ISceneHandle sceneHandle);

        ISceneHandle PortHost { get; }

        void ConnectInterfaces();
        void DisconnectInterfaces();

        /// <summary>
        /// Template returns an IActionProcessor for a given take ID, and LastTakeID and Take work
        /// with Guids of the same kind.
        /// </summary>
        Remoting4.Templates.TakeInfo ActivateTemplate(Remoting4.TransitionOptions options, string data);
        Remoting4.Templates.TakeInfo DeactivateTemplate(Remoting4.TransitionOptions options, Uri templateOrHost);
        IActionProcessor Template(Remoting4.TransitionOptions options, object data, Guid takeID);
        void ActivateActionProcessor(IActionProcessor actionProcessor);
        IActionProcessor CurrentActionProcessor { get; }
        Guid LastTakeID { get; }
        void Take(Guid takeInfoID);
        void Set(Uri template, string[] properties, object[] values, string[] methods, object[] args);

        IPortScheduler Scheduler { get; }
        Remoting4.PortFlags PortFlags { get; }
        Layers.CameraInfo DefaultCameraOverride { get; }
    }
}
