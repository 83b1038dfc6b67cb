/*
 * Holds one process-wide set of zoom and scroll values, absolute and relative for each axis. It
 * raises the static Changed event whenever Set stores a different set. The static constructor
 * calls Reset, so the state starts at zoom 1 and scroll 0.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Zalrafen.Kernel.Gfx
{
	public class ViewControl
	{
		static ViewControl()
		{
			Reset();
		}

		public static event EventHandler Changed;

		public static float ZoomX { get; private set; }
		public static float ZoomY { get; private set; }

		public static float ScrollX { get; private set; }
		public static float ScrollY { get; private set; }

		public static float ZoomXRel { get; private set; }
		public static float ZoomYRel { get; private set; }

		public static float ScrollXRel { get; private set; }
		public static float ScrollYRel { get; private set; }

		public static bool IsDefault
		{
			get
			{
				return (
					(ZoomX == 1.0f) && (ZoomY == 1.0f) &&
					(ZoomXRel == 1.0f) && (ZoomYRel == 1.0f) &&
					(ScrollX == 0.0f) && (ScrollY == 0.0f) &&
					(ScrollXRel == 0.0f) && (ScrollYRel == 0.0f)
					);
			}
		}

		public static void Set(float zoomX, float zoomY, float zoomXRel, float zoomYRel, float scrollX, float scrollY, float scrollXRel, float scrollYRel)
		{
			// Changed fires only when at least one of the eight values differs, using exact float
			// comparison. The sender is typeof(ViewControl) because there is no instance.
			if ((ZoomX != zoomX) ||
				(ZoomY != zoomY) ||
				(ZoomXRel != zoomXRel) ||
				(ZoomYRel != zoomYRel) ||
				(ScrollX != scrollX) ||
				(ScrollY != scrollY) ||
				(ScrollXRel != scrollXRel) ||
				(ScrollYRel != scrollYRel))
			{
				ZoomX = zoomX;
				ZoomY = zoomY;
				ZoomXRel = zoomXRel;
				ZoomYRel = zoomYRel;
				ScrollX = scrollX;
				ScrollY = scrollY;
				ScrollXRel = scrollXRel;
				ScrollYRel = scrollYRel;

				if (Changed != null) Changed(typeof (ViewControl), EventArgs.Empty);
			}
		}

		public static void Reset()
		{
			Set(1, 1, 1, 1, 0, 0, 0, 0);
		}

        [Conditional("DEBUG")]
        [Localizable(false)]
        internal static void DebugPrint()
        {
        }
	}
}
