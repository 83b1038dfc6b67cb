/*
 * Builds the internal default layout scene: a new scene with one normal-blend layer, ingested
 * through the given scene user and marked as an internal scene with Writing status.
 */
using System;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Layers;

namespace Zalrafen.Kernel.Gfx
{
    internal static class VSceneGenerator
    {
        public const string EMPTY = "*DefaultLayout*";

        public static ISceneHandle GetDefaultLayout(ISceneUser sceneUser)
        {
            return GetInternalLayout(sceneUser, EMPTY);
        }

        public static ISceneHandle GetInternalLayout(ISceneUser sceneUser, string layoutIdentity)
        {
            VScene scene = null;
            // Only the EMPTY identity is supported; any other identity throws.
            if (layoutIdentity == EMPTY)
            {
                scene = CreateDefaultLayout();
            }
            else
            {
                throw new Exception("unknown layout: " + layoutIdentity);
            }

            var handle = sceneUser.IngestScene(scene, layoutIdentity, null);
            ((SceneHandle)handle).IsInternalScene = true;
            ((SceneHandle)handle).SceneStatus = Zalrafen.Remoting2.SceneStatus.Writing;

            return handle;
        }

        private static VScene CreateDefaultLayout()
        {
            VScene scene = new VScene();
            scene.BeginUpdate();

            var layer = (SceneLayer)LayerManager.AddLayer(scene.MainContainer, new SceneLayer(scene, ""));
            layer.Blending.Mode = LayerBlending.BlendModes.Normal;
            scene.EndUpdate();
            // Cleared after the layer is added, so the generated scene does not count as having
            // unsaved changes.
            scene.NeedSave = false;
            return scene;
        }
    }
}
