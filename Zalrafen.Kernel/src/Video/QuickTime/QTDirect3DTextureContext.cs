/*
 * Wraps a QuickTime Direct3D texture visual context created on a given Direct3D9 device and pixel
 * format, and exposes its native handle to the QTObject base through Handle. The constructor
 * creates the context and then registers an image-available callback on it. Afterwards, callers
 * pump the context with DoTasks and poll IsNewImageAvailable.
 */
using System;
using SlimDX.Direct3D9;
using System.Collections.Generic;
using Zalrafen.Kernel.Native;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Video.QuickTime
{
    public class QTDirect3DTextureContext : QTObject
    {
        private IntPtr context;

        /// <summary>
        /// The delegate is kept in a field so the garbage collector does not reclaim it while
        /// native QuickTime still holds the callback pointer.
        /// </summary>
        private QT.QTVisualContextImageAvailableCallback availableDelegate;

        private Texture texture;

        private IntPtr[] lastBuffer = new IntPtr[1];

        private SlimDX.Matrix matrix = MatrixEx.Identity;

        private Dictionary<IntPtr, SlimDX.Direct3D9.Texture> usedSdxTextures = new Dictionary<IntPtr, SlimDX.Direct3D9.Texture>();


        public Texture Texture { get { return texture; } }

        protected override IntPtr Handle { get { return context; } }


        public QTDirect3DTextureContext(Device device, Format format)
        {
            QT.CheckQT();

            // The device's COM pointer and the format cast to int are passed in, and the resulting
            // handle is written into context, which Handle returns.
            QT.QTDirect3DTextureContextCreate(IntPtr.Zero, device.ComPointer, (int)format, QTDictionary.Empty, out context);

            availableDelegate = ImageAvailableCB;

            QT.QTVisualContextSetImageAvailableCallback(context, availableDelegate, IntPtr.Zero);
        }

        protected override void Dispose(bool disposing)
        {
            ReleaseLastBuffer(true);

            base.Dispose(disposing);
        }

        void ImageAvailableCB(IntPtr context, IntPtr timestamp, IntPtr userdata)
        { 
        }

        public void DoTasks()
        {
            // The zero check skips the native task call when no context handle was obtained.
            if (context != IntPtr.Zero)
            {
                QT.QTVisualContextTask(context);
            }
        }

        private void ReleaseLastBuffer(bool all)
        {
        }


        public bool IsNewImageAvailable()
        {
            return QT.QTVisualContextIsNewImageAvailable(context, IntPtr.Zero);
        }

        public SlimDX.Matrix TransformMatrix
        {
            get { return matrix; }
        }

        public bool Get()
        {
            return false;
        }
    }
}
