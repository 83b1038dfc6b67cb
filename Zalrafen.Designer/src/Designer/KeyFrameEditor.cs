/*
 * Handles clicks on animation key frames in an animation edit control. When rmb is false, boolean,
 * graph-controller and event key frames are flipped or cycled in place. Controller key frames open
 * a popup menu listing the controlled animation's states and state connections. Spline key frames
 * in diagram view raise a static event instead. A single private instance, created by a static
 * field, owns the popup, and the key frame being edited is parked in the main menu item's Tag so
 * the click handlers can apply the choice through SetState or SetConnection.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Syncfusion.Windows.Forms.Tools;
using Syncfusion.Windows.Forms.Tools.XPMenus;

using Zalrafen.Kernel.Animation;

namespace Zalrafen.Designer
{
	public class KeyFrameEditor : System.ComponentModel.Component
	{
		private static AnimationEditControl EDIT;

		PopupMenu CKF_Popup;
		ParentBarItem CKF_MainPBI;
		ParentBarItem CKF_StatePBI;
		ListBarItem CKF_StateLBI;
		ParentBarItem CKF_ConnectionPBI;
		ListBarItem CKF_ConnectionLBI;

		private System.ComponentModel.IContainer components;

		static public event EventHandler SplineKfEdit;
		
		private KeyFrameEditor()
		{
			this.InitializeComponent();
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.CKF_Popup = new Syncfusion.Windows.Forms.Tools.XPMenus.PopupMenu(this.components);
			this.CKF_MainPBI = new Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem();
			this.CKF_StatePBI = new Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem();
			this.CKF_StateLBI = new Syncfusion.Windows.Forms.Tools.XPMenus.ListBarItem();
			this.CKF_ConnectionPBI = new Syncfusion.Windows.Forms.Tools.XPMenus.ParentBarItem();
			this.CKF_ConnectionLBI = new Syncfusion.Windows.Forms.Tools.XPMenus.ListBarItem();
			// 
			// CKF_Popup
			// 
			this.CKF_Popup.ParentBarItem = this.CKF_MainPBI;
			// 
			// CKF_MainPBI
			// 
			this.CKF_MainPBI.CategoryIndex = -1;
			this.CKF_MainPBI.ID = "";
			this.CKF_MainPBI.Items.AddRange(new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem[] {
																									 this.CKF_StatePBI,
																									 this.CKF_ConnectionPBI});
			this.CKF_MainPBI.Style = Syncfusion.Windows.Forms.VisualStyle.Office2003;
			// 
			// CKF_StatePBI
			// 
			this.CKF_StatePBI.CategoryIndex = -1;
			this.CKF_StatePBI.ID = "State";
			this.CKF_StatePBI.Items.AddRange(new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem[] {
																									  this.CKF_StateLBI});
			this.CKF_StatePBI.Text = "State";
			// 
			// CKF_StateLBI
			// 
			this.CKF_StateLBI.CategoryIndex = -1;
			this.CKF_StateLBI.ID = "";
			this.CKF_StateLBI.UseNumberedList = false;
			this.CKF_StateLBI.ProvideFontInfo += new Syncfusion.Windows.Forms.Tools.XPMenus.ProvideFontInfoEventHandler(this.CKF_StateLBI_ProvideFontInfo);
			this.CKF_StateLBI.Click += new System.EventHandler(this.CKF_StateLBI_Click);
			// 
			// CKF_ConnectionPBI
			// 
			this.CKF_ConnectionPBI.CategoryIndex = -1;
			this.CKF_ConnectionPBI.ID = "Connections";
			this.CKF_ConnectionPBI.Items.AddRange(new Syncfusion.Windows.Forms.Tools.XPMenus.BarItem[] {
																											this.CKF_ConnectionLBI});
			this.CKF_ConnectionPBI.Text = "Connections";
			// 
			// CKF_ConnectionLBI
			// 
			this.CKF_ConnectionLBI.CategoryIndex = -1;
			this.CKF_ConnectionLBI.ID = "";
			this.CKF_ConnectionLBI.UseNumberedList = false;
			this.CKF_ConnectionLBI.Click += new System.EventHandler(this.CKF_ConnectionLBI_Click);
		}

		/// <summary>
		/// The first matching branch wins. Controller key frames open the popup whatever rmb is,
		/// while a KfBoolean with rmb set skips its branch and falls through to the later checks.
		/// </summary>
		internal static void Edit(AnimationEditControl edit, KeyFrameBase kf, bool rmb) {
			if(!rmb && kf is KfBoolean) {
				KfBoolean kfb = (KfBoolean)kf;
				kfb.Value = !kfb.Value;
			} else if(kf is ControllerKeyFrame) {
				Edit(edit, kf as ControllerKeyFrame);
			} else if(!rmb && kf is GraphControllerKeyFrame) {
				GraphControllerKeyFrame gckf = kf as GraphControllerKeyFrame;
				gckf.CycleValue();
			} else if(!rmb && kf is AnimEventKeyFrame) {
				AnimEventKeyFrame aekf = kf as AnimEventKeyFrame;
				aekf.CycleValue();
			} else if(kf is SplineKeyFrameBase && edit.ViewMode == AnimEditViewMode.Diagram && SplineKfEdit != null) {
				// We really want simple access here
				// Another option would be to add a property to the StandardAnimationView
				// but this would add clutter on all types of animation views while
				// this event is really only needed for the studio in diagram mode
				// so unless someone comes up with something better, this is the way it stays
				SplineKfEdit(typeof(KeyFrameEditor), EventArgs.Empty);
			}
		}

		/// <summary>
		/// The one instance that holds the popup menu items, reused by every call.
		/// </summary>
		static KeyFrameEditor keyFrameEditor = new KeyFrameEditor();

		private void CKF_StateLBI_ProvideFontInfo(object sender, Syncfusion.Windows.Forms.Tools.XPMenus.ProvideFontInfoEventArgs args)
		{
			// Shows state entries in a bold version of the supplied font.
			args.Font = new Font(args.Font, FontStyle.Bold);
		}

		internal static void Edit(AnimationEditControl edit, ControllerKeyFrame ckf) {
			keyFrameEditor.EditInternal(edit, ckf);
		}

		internal void EditInternal(AnimationEditControl edit, ControllerKeyFrame ckf) {
			CKFValue val = ckf.Value;
			
			AnimationControllerChannel ch = ckf.Collection.Channel as AnimationControllerChannel;
			if(ch != null) {
				IAnimation r = ch.ControlledAnimation;
				if(r != null) {
					State[] st = r.States;

					// Clears captions, tags and checks left over from the previous popup before
					// refilling.
					CKF_StateLBI.ChildCaptions.Clear();
					CKF_StateLBI.Tags.Clear();
					CKF_StateLBI.CheckedIndices.Clear();
					CKF_StatePBI.Checked = false;

					// SortedList orders captions alphabetically but rejects duplicate keys.
					// Repeated names get a counter, so three states named "Idle" become "Idle",
					// "Idle (1)" and "Idle (2)".
					SortedList h = new SortedList();
					h.Clear();

					for(int i=0; i<st.Length; i++) {
						string key = st[i].Name;
						int v = 0;
						while(h.ContainsKey(key)) {
							key = string.Format("{0} ({1})", st[i].Name, ++v);
						}
						h.Add(key, st[i]);
					}

					IDictionaryEnumerator en = h.GetEnumerator();
					while(en.MoveNext()) {
						CKF_StateLBI.ChildCaptions.Add((string)en.Key);
						CKF_StateLBI.Tags.Add(en.Value);
						// A state is checked only when the key frame holds a state and no
						// connection.
						if(val.State != null &&
							val.StateConnection == null && 
							en.Value.Equals(val.State)) {
							// Tags.Count-1 is the entry just added, because ChildCaptions and Tags
							// grow in step.
							CKF_StateLBI.CheckedIndices.Add(CKF_StateLBI.Tags.Count-1);
							CKF_StatePBI.Checked = true;
						}
					}

					CKF_StatePBI.Enabled = (st.Length != 0);

					StateConnectionItem[] items = r.ConnectionItems;

					CKF_ConnectionLBI.ChildCaptions.Clear();
					CKF_ConnectionLBI.Tags.Clear();
					CKF_ConnectionLBI.CheckedIndices.Clear();
					CKF_ConnectionPBI.Checked = false;

					h.Clear();

					for(int i=0; i<items.Length; i++) {
						StateConnectionItem item = items[i];
						State s;
						if(!item.Reverse)
							s = item.Connection.Mark1.State;
						else
							s = item.Connection.Mark2.State;
							
						// Prefixing the source state name makes sorting group connections by
						// state. The source is Mark1's state, or Mark2's when the item is
						// reversed.
						string key = string.Format(@"{0}\{1}", s.Name, items[i].Name);
						int v = 0;
						while(h.ContainsKey(key)) {
							key = string.Format(@"{0}\{1} ({2})", s.Name, items[i].Name, ++v);
						}
						h.Add(key, items[i]);
					}
					
					Zalrafen.Kernel.Animation.State lastState = null;
					en = h.GetEnumerator();
					while(en.MoveNext()) {
						StateConnectionItem item = (StateConnectionItem)en.Value;
						State s;
						if(!item.Reverse)
							s = item.Connection.Mark1.State;
						else
							s = item.Connection.Mark2.State;
						// When the source state changes, a "-" caption with a null tag is inserted
						// as a separator. The click handler ignores null tags.
						if(s != lastState) {
							if(lastState != null) {
								CKF_ConnectionLBI.ChildCaptions.Add("-");
								CKF_ConnectionLBI.Tags.Add(null);
							}
							lastState = s;
						}
						
						// Drops the state prefix from the key, leaving the item name with any
						// duplicate counter.
						CKF_ConnectionLBI.ChildCaptions.Add(((string)en.Key).Split(char.Parse(@"\"))[1]);
						CKF_ConnectionLBI.Tags.Add(item);
						
						// Checked only when both the connection and its direction match the key
						// frame's value.
						if(item.Connection != null && 
							item.Connection == val.StateConnection && 
							item.Reverse == val.Reverse)
						{
							CKF_ConnectionLBI.CheckedIndices.Add(CKF_ConnectionLBI.Tags.Count-1);
							CKF_ConnectionPBI.Checked = true;
						}
					}

					CKF_ConnectionPBI.Enabled = (items.Length != 0);

					// Lets the click handlers find which key frame to update.
					CKF_MainPBI.Tag = ckf;
				// Only shown when the channel is a controller channel with a controlled animation.
				// Otherwise nothing happens.
				CKF_Popup.Show(edit, edit.PointToClient(Control.MousePosition));
				}
			}
			return;
		}

		private void CKF_StateLBI_Click(object sender, System.EventArgs e)
		{
			ListBarItemClickedEventArgs args = e as ListBarItemClickedEventArgs;
			ControllerKeyFrame kf = CKF_MainPBI.Tag as ControllerKeyFrame;
			if(kf != null && args != null) {
				// Tags runs parallel to the captions, so the clicked index picks the matching
				// state.
				Zalrafen.Kernel.Animation.State st = (Zalrafen.Kernel.Animation.State)CKF_StateLBI.Tags[args.IndexClicked];
				kf.SetState(st, false);
			}
			if(EDIT != null) {
				EDIT.Invalidate();
				EDIT = null;
			}
		}

		private void CKF_ConnectionLBI_Click(object sender, System.EventArgs e)
		{
			ListBarItemClickedEventArgs args = e as ListBarItemClickedEventArgs;
			ControllerKeyFrame kf = CKF_MainPBI.Tag as ControllerKeyFrame;
			// A null tag is a separator entry and is skipped.
			if(kf != null && args != null && CKF_ConnectionLBI.Tags[args.IndexClicked] != null) {
				StateConnectionItem item = (StateConnectionItem)CKF_ConnectionLBI.Tags[args.IndexClicked];
				// Passes the item's direction on as the reverse flag.
				if(item.Reverse)
					kf.SetConnection(item.Connection, true);
				else
					kf.SetConnection(item.Connection, false);
			}
			if(EDIT != null) {
				EDIT.Invalidate();
				EDIT = null;
			}
		}
	}
}
