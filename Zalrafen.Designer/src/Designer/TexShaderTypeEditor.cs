/*
 * Supplies a property-grid drop-down for choosing a texture shading preset or for opening the
 * custom texture shader editor. One popup menu is built on first use and shared by all editor
 * instances. Each EditValue call checks the item that matches the current value, marks itself as
 * the active editor and shows the menu. It then pumps application events until the menu closes and
 * acts on the item that was clicked.
 */
using System;
using System.Drawing.Design;
using System.Windows.Forms;
using System.ComponentModel;

using Syncfusion.Windows.Forms.Tools;
using Syncfusion.Windows.Forms.Tools.XPMenus;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Designer;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Designer.Wizards
{
	public class TexShaderTypeEditor : UITypeEditor
	{
		/// <summary>
		/// Built once and reused, so its click handlers stay bound to the instance that built it;
		/// the handler therefore writes through active rather than this.
		/// </summary>
		private static PopupMenu popup;
		private static TexShaderTypeEditor active;
		private string result;

		public TexShaderTypeEditor ()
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

		
		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			if (context != null)
			{
				Control ctl = (Control)context.GetService (typeof (Control));

				if (ctl != null)
				{
					VTextureShading tex = (VTextureShading)value;

					if (popup == null)
					{
						popup = new PopupMenu ();

						ParentBarItem group = new ParentBarItem ();

						BarItem bi = null;

						popup.ParentBarItem = group;

						string [] presets = VTextureShading.PresetNames;
						for (int i=0;i<presets.Length;i++)
						{
							bi = new BarItem (presets[i]);
							bi.Tag = presets[i];
							bi.Click += new EventHandler (bi_Click);
							group.Items.Add (bi);
						}
	
						bi = new BarItem ("Custom");
						bi.Tag = null;
						bi.Click += new EventHandler (bi_Click);
						group.Items.Add (bi);
						group.BeginGroupAt (bi);
					}
					
					string cur = VTextureShading.GetPresetName (tex);

					foreach (BarItem bi in popup.ParentBarItem.Items)
					{
						bi.Checked = Object.Equals (bi.Tag, cur);
					}

					// Marks that nothing was clicked, kept apart from null, which is the Custom
					// item's tag and opens the shader editor window instead of returning a new
					// value.
					this.result = "\0";
					active = this;
					popup.Show (ctl, ctl.PointToClient (Control.MousePosition));
					
					while (popup.IsShowing ())
					{
						VDesigner.ZalrafenDesigner.DoApplicationEvents (); 
					}

					if (this.result != "\0")
					{
						if (this.result == null)
						{
							VDesigner.ZalrafenDesigner.SetWindowVisibility (DesignerWindow.TextureShaderEditor, true);									
						}
						else
						{
							return new VTextureShading (this.result);
						}
					}
				}
			}

			return value;
		}

		private void bi_Click(object sender, EventArgs e)
		{
			active.result = (string)(((BarItem)sender).Tag);
		}
	}
}
