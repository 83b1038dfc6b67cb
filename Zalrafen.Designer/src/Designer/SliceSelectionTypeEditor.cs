/*
 * Supplies a property-grid drop-down that lets the user pick one slice of the animation owned by
 * the AnimController being edited. EditValue gathers the slice names, sorts them and fills a popup
 * menu. It then pumps application events until the menu closes. The click handler stores the
 * chosen Slice in the shared result field, and EditValue returns that slice's name. If nothing is
 * clicked, or the control, controller or animation is missing, the incoming value is returned
 * unchanged.
 */
using System;
using System.Drawing.Design;
using System.Windows.Forms;
using System.ComponentModel;

using Syncfusion.Windows.Forms.Tools;
using Syncfusion.Windows.Forms.Tools.XPMenus;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Designer;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer.Wizards
{
	public class SliceSelectionTypeEditor : UITypeEditor
	{
		/// <summary>
		/// Slice picked in the current popup; bi_Click writes it and EditValue reads it once the
		/// menu has closed.
		/// </summary>
		private object result;

		public SliceSelectionTypeEditor ()
		{
		}

		public override UITypeEditorEditStyle GetEditStyle (System.ComponentModel.ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.DropDown;
		}

		public override bool GetPaintValueSupported (ITypeDescriptorContext context) 
		{
			return false;
		}

		public override void PaintValue (System.Drawing.Design.PaintValueEventArgs e)
		{
			return;
		}
		
		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			if (context != null)
			{
				Control ctl = (Control)context.GetService (typeof (Control));

				if (ctl != null)
				{
					AnimController ac = context.Instance as AnimController;

					if (ac != null)
					{
						IAnimation a = ac.Animation;

						if (a != null)
						{
							ISliceCollection slices = a.Slices;

							int count = slices.Count;

							if (count > 0)
							{
								string [] itemTexts = new string [count];
								Slice [] items = new Slice [count];

								slices.CopyTo (items, 0);

								for (int i=0;i<count;i++)
								{
									string name = items[i].Name;
									if (name == null) name = "";
									itemTexts[i] = name;
								}

								// Sorts the names and reorders the slices in step with them, so
								// names "b","a" become "a","b" and each item's tag still matches
								// its text.
								Array.Sort (itemTexts, items);

								PopupMenu popup = new PopupMenu ();
								ParentBarItem group = new ParentBarItem ();
								popup.ParentBarItem = group;

								for (int i=0;i<count;i++)
								{
									BarItem bi = new BarItem (itemTexts[i]);
									bi.Tag = items[i];
									bi.Checked = value == bi.Tag;
									bi.Click += new EventHandler (bi_Click);
									group.Items.Add (bi);
								}
	
								// Cleared before showing so that a pick from an earlier popup is
								// not mistaken for this one.
								this.result = null;
								popup.Show (ctl, ctl.PointToClient (Control.MousePosition));
					
								while (popup.IsShowing ())
								{
									VDesigner.ZalrafenDesigner.DoApplicationEvents (); 
								}
	
								if (result is Slice)
								{
									return ((Slice)result).Name;
								}
							}
						}
					}
				}
			}

			return value;
		}

		private void bi_Click(object sender, EventArgs e)
		{
			this.result = ((BarItem)sender).Tag;
		}
	}
}
