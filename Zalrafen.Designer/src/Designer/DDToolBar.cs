/*
 * Raises a hover notification carrying the toolbar item index under the mouse while something is
 * dragged over the toolbar. Drag enter builds a one-shot half-second timer, drag over starts it,
 * and drag leave disposes it. When the timer fires, the mouse position is hit-tested, and handlers
 * are called only if the index differs from the last one reported.
 */
using System;
using System.Drawing;

using System.Runtime.CompilerServices;

using System.Windows.Forms;
using System.Timers;
using System.ComponentModel;

using Syncfusion.Windows.Forms.Tools.XPMenus;
using Syncfusion.Windows.Forms.Tools;

using Zalrafen.Kernel;

namespace Zalrafen.Designer
{
	delegate void DDToolBarHover(object sender, int index);

	class DDToolBar : XPToolBar
	{
		public event DDToolBarHover DDHover
		{
			// Synchronized accessors lock around subscribe and unsubscribe so concurrent changes
			// don't lose delegates.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				ddHoverHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				ddHoverHandler -= value;
			}
		}

		DDToolBarHover ddHoverHandler;
		System.Timers.Timer timer;
		int lastIndex;

		public DDToolBar()
			: base()
		{
		}

		protected override void OnDragEnter(DragEventArgs drgevent)
		{
			timer = new System.Timers.Timer();
			timer.AutoReset = false;
			timer.Interval = 500;
			timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
			// Routes Elapsed through the top-level control so the handler runs on its UI thread
			// and may read control state.
			timer.SynchronizingObject = TopLevelControl;
			// Sentinel chosen not to match a hit-test result, so the first tick after entering
			// reports its index.
			lastIndex = 9999;
			base.OnDragEnter(drgevent);
		}

		protected override void OnDragLeave(EventArgs e)
		{
			timer.Dispose();
			timer = null;
			base.OnDragLeave(e);
		}

		protected override void OnDragOver(DragEventArgs drgevent)
		{
			timer.Start();
			base.OnDragOver(drgevent);
		}

		void timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			if (ddHoverHandler != null && barRenderer != null)
			{
				Point p = PointToClient(Control.MousePosition);
				int index = barRenderer.HitTestBarItems(p);
				// Suppresses repeat notifications while the mouse stays over the same item.
				if (index != lastIndex)
				{
					lastIndex = index;
					ddHoverHandler(this, index);
				}
			}
		}
	}
}
