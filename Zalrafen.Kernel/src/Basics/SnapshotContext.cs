using System;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Gfx
{
    /// <summary>
    /// Copies what a device has rendered for one output pipe, taken while the frame's target is still
    /// bound (before the device presents it).
    /// </summary>
    public sealed class SnapshotContext : IDisposable
    {
        public SnapshotContext(VDevice device, int pipeIndex)
        {
            PipeIndex = pipeIndex;
        }

        /// <summary>The output pipe the snapshot is taken of.</summary>
        public int PipeIndex { get; private set; }

        /// <summary>
        /// The current colour target, viewport-sized, as a new texture that the caller disposes;
        /// with mipmaps a mip chain is generated for it.
        /// </summary>
        public VTexture Snapshot(bool mipmaps)
        {
            Rect viewport = new Rect();
            EngineApi.GetViewport(ref viewport);

            CreateTexturePara para = new CreateTexturePara();
            para.Flags = CreateTextureFlag.RenderTargetColor;
            para.SizeX = Math.Max(1, viewport.x1 - viewport.x0);
            para.SizeY = Math.Max(1, viewport.y1 - viewport.y0);
            para.Format = PixelFormat.A8R8G8B8;
            para.Mipmaps = 1;
            if (mipmaps)
            {
                para.Mipmaps = 0;
                para.Flags |= CreateTextureFlag.GenerateMipMap;
            }

            VTexture texture = new VTexture(ref para, IntPtr.Zero, 0);
            EngineApi.CopyTarget(texture.Handle);
            return texture;
        }

        /// <summary>The texture's pixels (32-bit BGRA, top row first) as a new image.</summary>
        public static Atalasoft.Imaging.AtalaImage SurfaceToAtalaImage(VTexture texture)
        {
            int width = Math.Max(1, texture.SizeX), height = Math.Max(1, texture.SizeY);
            byte[] pixels = new byte[width * height * 4];
            unsafe
            {
                fixed (byte* p = pixels)
                {
                    EngineApi.ReadTextureUnorm8(texture.Handle, (IntPtr)p, width * 4, width, height);
                    return new Atalasoft.Imaging.AtalaImage((IntPtr)p, width, height, Atalasoft.Imaging.PixelFormat.Pixel32bppBgra);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
