/*
 * Chooses which graphics adapter a window should render on, using each adapter's screen rectangle
 * from EngineApi. AdapterFromWindow picks the adapter whose screen covers the largest part of the
 * window's client area. GetAutomaticAdapter starts from that choice and reports the adapter's
 * screen through its out parameters. In fullscreen design mode it moves to a different adapter,
 * preferring one with the same master adapter as the window's screen.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Zalrafen.Kernel.Engine;

namespace Zalrafen.Kernel.Sys
{
    public class Direct3DManager
    {
        #region Static Interop stuff

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow", ExactSpelling = true)]
        private static extern IntPtr MonitorFromWindow(HandleRef handle, int flags);
        #endregion

        public static Zalrafen.Kernel.Engine.Rect GetScreenForDxAdapter(int adapter)
        {
            AdapterInfo info = default(AdapterInfo);
            EngineApi.GetAdapterInfo(adapter, ref info);
            return info.Position;
        }

        public static int GetAutomaticAdapter(Control window, bool fullscreen, bool designMode)
        {
            bool isSameScreen;
            Zalrafen.Kernel.Engine.Rect screen4VirtualFS;
            return GetAutomaticAdapter(window, fullscreen, designMode, out isSameScreen, out screen4VirtualFS);
        }

        public static int AdapterFromWindow(Control window)
        {
            // Client area in screen coordinates, so it can be compared with adapter positions.
            Zalrafen.Kernel.Engine.Rect formSize = new Zalrafen.Kernel.Engine.Rect(window.RectangleToScreen(window.ClientRectangle));

            int adapter = 0;
            int adapterCount = EngineApi.GetAdapterCount();


            // Find Adapter with max overlap
            int max = -1;

            for (int i = 0; i < adapterCount; i++)
            {
                AdapterInfo info = default(AdapterInfo);
                EngineApi.GetAdapterInfo(i, ref info);

                Zalrafen.Kernel.Engine.Rect overlap = formSize;
                overlap.And(info.Position);

                int size = overlap.SizeX * overlap.SizeY;

                // Adapters that do not overlap the window are skipped, and ties keep the lower
                // index. With no overlap at all, adapter 0 is returned. Example: an 800x600 area
                // lying 300 px on adapter 0 and 500 px on adapter 1 scores 180000 against 300000,
                // so adapter 1 wins.
                if ((size > max) && size > 0)
                {
                    max = size;
                    adapter = i;
                }
            }
            return adapter;
        }


        /// <summary>
        /// isSameScreen tells whether the returned adapter is the window's own, and
        /// screen4VirtualFS is the returned adapter's screen rectangle.
        /// </summary>
        public static int GetAutomaticAdapter(Control window, bool fullscreen, bool designMode, out bool isSameScreen, out Zalrafen.Kernel.Engine.Rect screen4VirtualFS)
        {
            isSameScreen = false;
            screen4VirtualFS = new Zalrafen.Kernel.Engine.Rect();

            // A null window yields adapter 0, isSameScreen false and an empty rectangle.
            if (window == null) return 0;

            int adapter = AdapterFromWindow(window);


            AdapterInfo info = default(AdapterInfo);
            EngineApi.GetAdapterInfo(adapter, ref info);
            screen4VirtualFS = info.Position;

            isSameScreen = true;

            if (fullscreen & designMode)
            {
                int adapterCount = EngineApi.GetAdapterCount();
                // Saved before the loop because each query below overwrites info.
                int master = info.MasterAdapter;
                int winadapter = adapter;

                for (int i = 0; i < adapterCount; i++)
                {
                    if (i != winadapter)
                    {
                        if (EngineApi.GetAdapterInfo(i, ref info) != 0) 
                        {
                            // The first other adapter whose query returns nonzero becomes the
                            // fallback; isSameScreen doubles as the flag that one has been taken.
                            if (isSameScreen)
                            {
                                isSameScreen = false;
                                screen4VirtualFS = info.Position;
                                adapter = i;
                            }

                            // An adapter sharing the window's master adapter overrides the
                            // fallback and ends the search.
                            if (master == info.MasterAdapter)
                            {
                                isSameScreen = false;
                                screen4VirtualFS = info.Position;
                                adapter = i;
                                break;
                            }
                        }
                    }
                }
            }

            return adapter;
        }

    }
}
