/*
 * Selects the tab in a SandDock tab control that the mouse hovers over during a drag, once a 250
 * ms one-shot timer fires. DragOver records each newly hovered tab and starts the timer. Leaving
 * the control, dropping, or moving off every tab stops the timer and forgets the pending tab.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TD.SandDock;

namespace Zalrafen.Designer
{
  public class TabControlDragDropManager
  {
    private TD.SandDock.TabControl tabControl;
    private System.Timers.Timer timer;
    private TD.SandDock.TabPage lastPage;

    public TabControlDragDropManager(TD.SandDock.TabControl tabControl)
    {
      this.tabControl = tabControl;
      tabControl.AllowDrop = true;
      tabControl.DragOver += new System.Windows.Forms.DragEventHandler(this.tabControl_DragOver);
      tabControl.DragDrop += new System.Windows.Forms.DragEventHandler(this.tabControl_DragDrop);
      tabControl.DragLeave += new System.EventHandler(this.tabControl_DragLeave);
      tabControl.Disposed += new System.EventHandler(this.tabControl_Disposed);

      // AutoReset false makes the timer fire once per Start. SynchronizingObject runs Elapsed on
      // the tab control's UI thread, where changing SelectedPage is allowed.
      this.timer = new System.Timers.Timer(250.0);
      this.timer.BeginInit();
      this.timer.AutoReset = false;
      this.timer.SynchronizingObject = this.tabControl;
      this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
      this.timer.EndInit();
    }
    private void tabControl_Disposed(object sender, EventArgs e)
    {
      // The timer is set to null here, which is why every handler checks it before use.
      timer.Dispose(); timer = null;
    }
    private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      if (lastPage != tabControl.SelectedPage)
      {
        tabControl.SelectedPage = lastPage;
      }
    }

    private void tabControl_DragLeave(object sender, EventArgs e)
    {
      if(this.timer != null) { this.timer.Stop(); }
      this.lastPage = null;
    }
    private void tabControl_DragDrop(object sender, DragEventArgs e)
    {
      if(this.timer != null) { this.timer.Stop(); }
      this.lastPage = null;
    }
    private void tabControl_DragOver(object sender, DragEventArgs e)
    {
      // DragEventArgs carries screen coordinates, so they are converted to client coordinates for
      // the hit test.
      TD.SandDock.TabPage	tab = tabControl.GetTabPageAt(this.tabControl.PointToClient(new Point(e.X, e.Y)));
      if(tab == null)
      {
        if(this.timer != null) { this.timer.Stop(); }
        this.lastPage = null;
        return;
      }
      // Only a change of hovered tab records that tab and starts the timer; when the timer fires,
      // the last recorded tab is selected.
      if(tab != this.lastPage)
      {
        this.lastPage = tab;
        if(this.timer != null) { this.timer.Start(); }
      }
  }
  }
}
