#if !RENDERER_SCRIPT

using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;

using Zalrafen.Kernel ;
using IxsaZa;
using Zalrafen.Kernel.Remoting ;
using Zalrafen.Kernel.CModel ;
using Zalrafen.Kernel.Sys ;

using Syncfusion.Windows.Forms.Tools;
using Syncfusion.Windows.Forms.Tools.XPMenus;
using Zalrafen.Kernel.Timeline;
using System.Windows.Forms.Design;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.IO;

#if ENABLE_REMOTING
using Zalrafen.Designer.Connectors.Remote;
#endif

namespace Zalrafen.Designer
{
    internal partial class PropertyEditor : PanControl, IServiceProvider, IWindowsFormsEditorService
    {
        private partial class PropertyNode : TreeNode, IContextSender
        {
            partial class ProfileEditor : IPropTypeEditor
            {
                private void DoPopup(int x, int y)
                {
                    if (!popupInited)
                    {
                        PopupMenu menu = new PopupMenu();
                        menu.SynchronousPopup = true;
                        var parent = new ParentBarItem();
                        menu.ParentBarItem = parent;

                        var opset = ActiveProfile.Profile == null ? null : ActiveProfile.Profile[hwType];
                        if (opset == null)
                            return;

                        int cnt = 0;
                        foreach (HardwareEntry op in opset)
                        {
                            BarItem item = new BarItem(op.ToString());

                            item.Tag = cnt;
                            item.Checked = (paintValue is short && cnt == (short)paintValue);
                            item.Click += new EventHandler(bi_Click);

                            parent.Items.Add(item);
                            cnt++;

                        }

                        popupValue = null;
                        menu.Show(propNode.propertyEditor, new Point(x, y));
                        if (popupValue != null)
                        {
                            try
                            {
                                propNode.pt.SetValue(popupValue);
                                UpdateValue();
                            }
                            catch { }
                        }
                    }
                }

                void bi_Click(object sender, EventArgs e)
                {
                    popupValue = ((BarItem)sender).Tag;
                }

                private void editDone(object sender, LabelEditEventArgs e)
                {
                    try
                    {
                        if (e.Result == DialogResult.OK)
                            Update();
                    }
                    catch (Exception ex)
                    {
                        VLog.Error("PE", "Failed to set Value", ex, VPopup.ShowAlways);
                    }
                }

                public bool OnMouseUp(MouseEventArgs e)
                {
                    return false;
                }

                public void OnMouseMove(MouseEventArgs e)
                {
                    Point p = new Point(e.X + typeEditRect.X - editRect.Width, e.Y);
                    bool b = typeEditRect.Contains(p);
                    if (b != typeEditHot)
                    {
                        typeEditHot = b;
                        propNode.propertyEditor.Invalidate();
                    }
                 }

                public void OnExpand() { }
                public bool CanUpDown{ get { return false; } }
                public bool CanReset { get { return true; }}
                public bool CanResetNow { get { return this.canResetNow; } }
            }
        }

        [DynamicHintTag("PropertyEditor.MethodNode")]
        private class MethodNode : TreeNode, IContextSender
        {
            static Image defaultIcon = Zalrafen.Kernel.IO.ResourceHelper.GetImage(typeof(MethodNode), "Images.MethodInvoke.ico");
            static ImageAttributes shadowAttr;

            private int monitorCount;
            static ExposeForm exposeForm;

            static MethodNode()
            {
                ColorMatrix m = new ColorMatrix();
                m.Matrix00 = m.Matrix11 = m.Matrix22 = 0;
                m.Matrix33 = .5f;
                shadowAttr = new ImageAttributes();
                shadowAttr.SetColorMatrix(m);
            }

            public override bool Collapsed
            {
                get
                {
                    return false;
                }
                set
                {
                }
            }

            public override bool Exposable
            {
                get
                {
                    return !isExtProxy && methods[0].Owner.Parent != null;
                }
            }

            public void UpdateMonitorValue()
            {
                int c = 0;
                for (int i = 0; i < this.methods.Length; i++)
                    c = Math.Max(c, Shared.VDesigner.ZalrafenDesigner.GetMonitorCounter(this.methods[i]));
                if (c != monitorCount)
                {
                    monitorCount = c;
                    this.propertyEditor.Invalidate();
                }
            }

            public override bool UnExpose_or_UnExternalize(bool justTest)
            {
                if (methods != null && methods.Length > 0)
                {
                    if (methods[0].Exposing != null)
                    {
                        if(!justTest)
                            methods[0].Unexpose(true);
                        return true;
                    }
                    if (methods[0].External != null)
                    {
                        if (!justTest)
                            methods[0].UnmakeExtern();
                        return true;
                    }
                }
                return false;
            }

            public override bool IsExposed
            {
                get
                {
                    if (isExtProxy)
                        return false;

                    if (methods != null && methods.Length > 0)
                        return methods[0].IsExposed;
                    return false;
                }
            }

            public override void Expose(bool exposeDialog, bool allowInterfacePopup)
            {
                if (isExtProxy)
                    return;

                try
                {
                    if (methods.Length != 1)
                        return;

                    foreach (VMethod m in methods)
                        if (m.IsExternal)
                            return;

                    if (allowInterfacePopup && propertyEditor.OnShowContext?.Invoke(propertyEditor, this, new IMember[] { methods[0] }, "expose_to_interface") == true)
                    {
                        ShowingContext();
                        return;
                    }

                    foreach (VMethod m in methods)
                        m.Expose(null);

                    if (exposeDialog)
                        if (methods.Length == 1)
                        {
                            if (exposeForm == null)
                                exposeForm = new ExposeForm();
                            DialogResult r = exposeForm.ShowExposeDialog((IMethodEventAttributes)methods[0].Exposing);

                            switch (r)
                            {
                                case DialogResult.Cancel:
                                    break;
                                case DialogResult.Abort:
                                    methods[0].Unexpose(true);
                                    break;
                                case DialogResult.OK:
                                    break;
                            }
                        }
                }
                catch (Exception e)
                {
                    VLog.Error("PE", "Error exposing Method", e, VPopup.ShowAlways);
                }

                propertyEditor.Invalidate();
            }

            public override void EditInterface()
            {

                if (isExtProxy)
                    return;

                try
                {
                    foreach (VMethod m in methods)
                        if (m.IsExternal)
                            return;

                    if (methods.Length == 1 && methods[0] is IMethodEventAttributes && methods[0] is IInterfaceMember)
                    {
                        var attr = (IMethodEventAttributes)methods[0];
                        IInterfaceMember iface = (IInterfaceMember)methods[0];
                        if (iface.InterfaceMemberStatus == VInterfaceMemberStatus.NotInterface)
                            iface.MakeInterface();

                        if (iface.Owner is VModuleMainContainer)
                            if (iface is VExposedMethod)
                            {
                                attr = ((VExposedMethod)iface).ConnectedPortProxy;
                                iface = ((VExposedMethod)iface).ConnectedPortProxy;
                            }
                            else
                            {
                                attr = null;
                                iface = null;
                            }

                        if (iface != null && iface.InterfaceMemberStatus != VInterfaceMemberStatus.NotInterface)
                        {
                            if (exposeForm == null)
                                exposeForm = new ExposeForm();
                            DialogResult r = exposeForm.ShowExposeDialog(attr);

                            switch (r)
                            {
                                case DialogResult.Cancel:
                                    break;
                                case DialogResult.Abort:
                                    iface.UnmakeInterface();
                                    VDesigner.NotifyEditors(this, EditorServiceType.Refresh, null);
                                    break;
                                case DialogResult.OK:
                                    break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    VLog.Error("PE", "Error edit interface Method", e, VPopup.ShowAlways);
                }

                propertyEditor.Invalidate();
            }

            public override void Extern(bool externDialog)
            {
                if (isExtProxy)
                    return;

                try
                {
                    if (methods != null && methods.Length == 1)
                    {
                        bool hadExtern = false;
                        if (!methods[0].IsExternal)
                        {
                            methods[0].MakeExtern();
                            hadExtern = true;
                        }

                        if (externDialog)
                        {
                            switch (ExternalForm.ShowDialog(Global.Mainform, methods[0].External))
                            {
                                case DialogResult.OK:
                                    break;
                                case DialogResult.Cancel:
                                    if (hadExtern)
                                        methods[0].UnmakeExtern();
                                    break;
                                case DialogResult.Abort:
                                    methods[0].UnmakeExtern();
                                    break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    VLog.Error("PE", "externalize method failed", e, VPopup.ShowAlways);
                }
            }



            public override void OnDragDrop(DragEventArgs e, bool doDrop)
            {

            }

            #region .ctor()

            public MethodNode(PropertyEditor propertyEditor, TreeNode parent, VMethod[] methods, bool isExtProxy)
                : this(propertyEditor, parent, methods)
            {
                this.isExtProxy = isExtProxy;
                if (isExtProxy && methods[0].External != null)
                    this.displayName = methods[0].External.Name;
            }

            public MethodNode(PropertyEditor propertyEditor, TreeNode parent, VMethod[] methods)
                : base(propertyEditor, parent)
            {
                this.methods = methods;
                this.collapsed = false;
                this.displayName = methods[0].Name;

                image = methods[0].Image;
                if (image == null && (methods[0] is VStaticMethod))
                    image = IconDT.GetIcon(((VStaticMethod)methods[0]).MethodInfo);
                if (image == null)
                    image = defaultIcon;

                foreach (VMethod method in methods)
                {
                    if (bound)
                        break;
                    foreach (VBinding b in method.Owner.Sources)
                    {
                        VEventBinding eb = b as VEventBinding;
                        if (eb != null && eb.Method == method)
                        {
                            bound = true;
                            break;
                        }
                    }
                }

            }

            #endregion

            #region IContextSenderOverrides

            public override string GetHint(string tag)
            {
                if (tag == TagExposed)
                {
                    if (methods != null && methods.Length == 1)
                    {
                        if (methods[0].Exposing != null)
                            return methods[0].Exposing + "\nRight Click to un-expose";
                        if (methods[0].External != null)
                            return methods[0].External + "\nRight Click to un-externalize";
                        if (isExtProxy)
                            return null;
                        return string.Concat(
                            "Click to Expose Method to higher Container Level or\n",
                            "Ctrl-Click to Externalize it for external Control\n",
                            "Double Click to edit options");
                    }
                    return null;
                }
                if (methods[0].Owner.Parent != null)
                    return methods[0].Description + "\nDrag&Drop this method to an Event of another Node bind it";
                return methods[0].Description + "\nExposed method of the scene, double click to create an interface on the current port";

            }

            public override void Dump(string indent)
            {
                
            }

            public override string GetHintTag(out string customDescription)
            {
                return methods[0].GetDynamicHintTag(out customDescription);
            }

            public override string GetTag(int x, int y)
            {
                if (methods[0].Owner.Parent != null)
                    if (rPB.Contains(x, y))
                        return TagExposed;
                if (rLabel.Contains(x, y))
                {
                    if (x - rLabel.X <6)
                        return TagFavored;
                    return TagLabel;
                }
                if (rWidth.Contains(x,y))
                    return TagWidth;
                if (rWidth2.Contains(x, y))
                    return TagWidth2;
                if (rButton.Contains(x, y))
                    return TagButton;
                return null; 
            }

            private Rectangle rPB, rLabel, rEdit, rButton, rWidth, rWidth2;

            static string TagExposed = "PropertyEditor.Method.Expose";
            static string TagLabel = "*";
            static string TagFavored = "F";
            static string TagEdit = "PropertyEditor.Method.Edit";
            static string TagButton = "PropertyEditor.Method.Button";
            static string TagWidth = "PropertyEditor.Method.Width";
            static string TagWidth2 = "PropertyEditor.Method.Width2";


            public override void Paint(int height, PaintEventArgs e, ref Point pos, ref int max, bool justMeasure)
            {
                 height = 18;
                int dp = 0;
                if (methods[0] is IInterfaceMember && ((IInterfaceMember)methods[0]).InterfaceMemberStatus != VInterfaceMemberStatus.NotInterface)
                {
                    e.Graphics.TranslateTransform(0,1);
                    pos.Y++;
                    dp = 1;
            }
	
                rPB = new Rectangle(0, 0, 0 + EXPOSED_WIDTH, height);
                rLabel = new Rectangle(rPB.Right, 0, propertyEditor.labelWidth, height);
                rEdit = new Rectangle(rLabel.Right, 0, propertyEditor.editWidth, height);
                rWidth = new Rectangle(rEdit.Left-1, rEdit.Top, 3, rEdit.Height); 
                rWidth2 = new Rectangle(rEdit.Right-1, rEdit.Top, 3 ,rEdit.Height); 
                rButton = new Rectangle(rEdit.Left + 8, rEdit.Top + rEdit.Height / 2 - 7, 16, 16); 

                absRect = new Rectangle(0, 0, rPB.Width + rLabel.Width + rEdit.Width, height);
                absRect.Offset(pos);
                if (absRect.Right > max)
                    max = absRect.Right;

                bool hot = (propertyEditor.hotNode == this);
                Pen p = propertyEditor.GetForePen(hot, false);
                Brush fr = propertyEditor.GetForeBrush(hot, false);
                Brush bsel = propertyEditor.GetSelBrushTr(false);

                if (!justMeasure)
                {
                    Graphics g = e.Graphics;

                    int cy = rPB.Top + rPB.Height / 2;

                    if (Exposable && !propertyEditor.favoredOnly)
                    {
                        g.DrawLine(p, this.rLabel.Left + 5, this.rLabel.Top, this.rLabel.Left + 5, this.rLabel.Bottom);
                        if (methods[0].Favored)
                        {
                            g.FillRectangle(fr, rLabel.Left + 2, rLabel.Top + 2, 2, rLabel.Height - 3);
                        }
                    }

                    ExposedState s = this.methods[0] != null ?
                        (this.methods[0].IsExposedInterface ? ExposedState.ExposedInterface :
                            (this.methods[0].IsExposed ? ExposedState.Exposed : this.methods[0].IsExternal ? ExposedState.Extern : ExposedState.None))
                        : ExposedState.None;

                    if (Exposable)
                        PaintExposed(g, rPB, s, hot && TagExposed == propertyEditor.hotTag);

                    if (bound)
                       g.FillRectangle(this.propertyEditor.GetSelBrushTr(false), rLabel);

                    if (monitorCount > 0)
                    {
                        var editor = Shared.VDesigner.PropertyEditor;
                        if (editor != null)
                            if (editor.GetMonitor())
                            using (Brush b = new SolidBrush(Color.FromArgb(monitorCount * MONITOR_ALPHA_FACTOR, 255, 0, 0)))
                                g.FillRectangle(b, rLabel);
                    }
                        
                
                    Rectangle r = rLabel;
                    r.Width -= 4;
                    r.X += 4;
                    g.DrawString(displayName, propertyEditor.Font, fr, r, methodLabelFormat); 
                    g.DrawRectangle(p, rLabel);
                    if (dp == 1)
                    {
                        Rectangle r2 = rLabel;
                        r2.Inflate(1, 1);
                        g.DrawRectangle(p, r2);
                    }
                    int state = (hot ? 4 : 0) | (propertyEditor.hotTag == TagButton ? 2 : 0) | (this.mayClick ? 1 : 0);

                    if (logicTable[state])
                    {
                         Rectangle r2 = rButton;
                        g.DrawImage(
                            image,
                            r2, 0, 0, image.Width, image.Height,
                            GraphicsUnit.Pixel,
                            shadowAttr
                            );
                        r2.Offset(-1, -1);
                        g.DrawImage(
                            image,
                            r2, 0, 0, image.Width, image.Height,
                            GraphicsUnit.Pixel
                            );
                    }
                    else
                    {
                        g.DrawImage(image, this.rButton, 0, 0, image.Width, image.Height,GraphicsUnit.Pixel);
                    }

                    if (dp == 1)
                    {
                        g.FillRectangle(new SolidBrush(Color.FromArgb(128, propertyEditor.BackColor)),
                            0, -1, absRect.Width, height + 3);
                    }
                }

                int d = height + 2 + dp;
                e.Graphics.TranslateTransform(0, d );
                pos.Y += d;
            }


            public override bool OnMouseDown(MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    string tag = propertyEditor.hotTag;

                    if (tag == TagExposed)
                    {
                        mayExpose = e.Clicks;
                        mayExposeNode = propertyEditor.hotNode;
                        return true;
                    }

                    if (tag == TagButton)
                    {
                        this.mayClick = true;
                        propertyEditor.Invalidate();
                        return true;
                    }

                    if (tag == TagWidth)
                    {
                        dragWidth = true;
                        dragWidth2 = false;
                        dragWidthStartPos = new Point(e.X,e.Y);
                        dragWidthStart = propertyEditor.labelWidth;
                        Cursor.Current = Cursors.VSplit;
                        return true;
                    }

                    if (tag == TagWidth2)
                    {
                        dragWidth = true;
                        dragWidth2 = true;
                        dragWidthStartPos = new Point(e.X,e.Y);
                       dragWidthStart = propertyEditor.editWidth;
                        Cursor.Current = Cursors.VSplit;
                        return true;
                    }

                    if (tag == TagFavored && e.Clicks == 2 && e.Button == MouseButtons.Left && methods != null && methods.Length > 0 && methods[0] != null)
                    {
                        bool f;
                        f = !methods[0].Favored;
                        foreach (VMethod m in methods)
                        {
                            m.Favored = f;
                        }
                        this.propertyEditor.Invalidate();
                        return false;
                    }

                    if (tag == TagLabel && e.Clicks == 2 && e.Button == MouseButtons.Left)
                    {

                        if (methods.Length > 0 && methods[0] is IInterfaceMember)
                        {

                            IInterfaceMember iface = (IInterfaceMember)methods[0];

                            this.EditInterface();
                            propertyEditor.SelectedObjects = propertyEditor.selectedObjects;
                        }
                        return false;
                    }
                }
                if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right)
                {
                    string tag = propertyEditor.hotTag;

                    if (tag == TagExposed)
                    {
                        this.mayExpose = e.Clicks;
                        this.mayExposeNode = propertyEditor.hotNode;
                        return true;
                    }

                    this.mayStartDragDrop = true;
                    this.mayStartDragDropRightMouse = e.Button == MouseButtons.Right;
                    this.mayStartDragDropPos = new Point(e.X, e.Y);

                    if (tag == TagLabel && e.Button == MouseButtons.Right && !isExtProxy)
                    {
                        this.propertyEditor.StartMemberContextMenu(this, GetMembers());
                        return false;
                    }

                }

                if (this.propertyEditor.hotTag == TagEdit)
                {
                    return false;
                }

                return false;
            }

            public override IMember[] GetMembers()
            {
                IMember[] mm = new IMember[methods.Length];
                for (int i = 0; i < methods.Length; i++)
                    mm[i] = methods[i];
                return mm;
            }

            public override bool OnMouseUp(MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Right)
                {
                    propertyEditor.StopMemberContextMenu();
                    if (mayExpose > 0)
                    {
                        int cnt = mayExpose;
                        mayExpose = 0;
                        if (mayExposeNode != null
                            && propertyEditor.hotTag == TagExposed
                            && mayExposeNode == propertyEditor.hotNode)
                        {
                            if (mayExposeNode.UnExpose_or_UnExternalize(true))
                            {
                                if (cnt == 1)
                                {
                                    mayExposeNode.UnExpose_or_UnExternalize(false);
                                    this.propertyEditor.Invalidate();
                                }
                            }
                        }
                        mayExposeNode = null;
                        return true;
                    }
                }
                if (e.Button == MouseButtons.Left)
                {

                    if (dragWidth)
                    {
                        dragWidth = false;
                        return true;
                    }

                    if (mayStartDragDrop)
                        mayStartDragDrop = false;

                    if (mayExpose > 0)
                    {
                        int cnt = mayExpose;
                        mayExpose = 0;
                        if (mayExposeNode != null && propertyEditor.hotTag == TagExposed && mayExposeNode == propertyEditor.hotNode)
                        {
                            if (cnt == 1)
                            {
                                if ((ModifierKeys & Keys.Control) == 0)
                                    mayExposeNode.Expose(false, true);
                                else
                                    mayExposeNode.Extern(false);
                            }
                            else
                                if (mayExposeNode.IsExposed)
                                    mayExposeNode.Expose(true, true);
                                else
                                    mayExposeNode.Extern(true);
                        }
                        mayExposeNode = null;
                        return true;
                    }

                    if (mayClick)
                    {
                        this.propertyEditor.Invalidate();
                        if (propertyEditor.hotTag == TagButton)
                        {
                            try
                            {
                                foreach (var m in this.methods)
                                    m.EnqueueCall(this, null, 0);
                            }
                            catch (Exception ex)
                            {
                                VLog.Error("PE", "Invokation failed", ex, VPopup.ShowAlways);
                            }
                            
                            propertyEditor.root.UpdateRecursive();
                        }
                        mayClick = false;
                        return true;
                    }
                }

                return false;
            }

            private VMethod[] methods;

            static bool[] logicTable = { false, true, false, true, false, true, true, false };
            bool mayClick = false;
            int mayExpose = 0;
            TreeNode mayExposeNode = null;

            bool mayStartDragDrop = false;
            bool mayStartDragDropRightMouse = false;
            Point mayStartDragDropPos;

            bool dragWidth = false;
            bool dragWidth2 = false;

            Point dragWidthStartPos;
            int dragWidthStart;




            public void ShowingContext()
            {
                this.mayStartDragDrop = false;

                this.mayExpose = 0;
                this.mayClick = false;
            }

            public override void OnMouseMove(MouseEventArgs e)
            {
                if (this.mayStartDragDrop)
                {

                    int dx = Math.Abs(this.mayStartDragDropPos.X - e.X);
                    int dy = Math.Abs(this.mayStartDragDropPos.Y - e.Y);
                    if (dx >= 2 || dy >= 2)
                    {
                        this.propertyEditor.StopMemberContextMenu();
                        this.mayStartDragDrop = false;
                        if (!isExtProxy)
                            propertyEditor.StartDragDrop(methods, mayStartDragDropRightMouse);
                    }
                }
                if (this.dragWidth)
                {
                    int nw = dragWidthStart + (e.X - dragWidthStartPos.X);
                    if (nw < 16)
                        nw = 16;
                    if (dragWidth2)
                        propertyEditor.EditWidth = nw;
                    else
                        propertyEditor.LabelWidth = nw;
                    propertyEditor.Invalidate();
                }
                if (!dragWidth)
                {
                    if (this.mayStartDragDrop)
                    {
                    }
                    else
                    {
                        if (propertyEditor.hotTag == TagWidth || propertyEditor.hotTag == TagWidth2)
                            Cursor.Current = Cursors.VSplit;
                        else
                            Cursor.Current = Cursors.Default;
                    }

                }

            }

            #endregion

            Image image;
            string displayName;
            bool bound;
            bool isExtProxy;

        }

        [DynamicHintTag("PropertyEditor.EventNode")]
        private partial class EventNode : TreeNode, IContextSender
        {
            int monitorCount;
            static Image eventIcon;
            public VEvent[] events;
            static ExposeForm exposeForm;

            public override bool Collapsed
            {
                get
                {
                    return false;
                }
                set
                {
                }
            }

            public override bool Exposable
            {
                get
                {
                    return !isExtProxy && events[0].Owner.Parent != null;
                }
            }

            string displayName;
            bool isExtProxy;

			private Rectangle rPB, rLabel, rEdit, rButton, rWidth, rWidth2;

			static string TagExposed = "PropertyEditor.Event.Expose";
			static string TagLabel = "*";
			static string TagFavored = "F";
			static string TagWidth = "PropertyEditor.Event.Width";
			static string TagWidth2 = "PropertyEditor.Event.Width2";

			private bool   dragWidth=false;
			private bool   dragWidth2=false;

			private Point  dragWidthStartPos;
			private int    dragWidthStart;

			private         int mayExpose = 0;
			TreeNode        mayExposeNode = null;

		}
	}
    
}
#endif
