/*
 * Supplies designer helpers for a SlideManager. SlideManagerCV offers two verbs: one steps through
 * every slide and saves a PNG snapshot of each into a folder the user picks, and the other appends
 * a slide. PivotTypeEditor is a property drop-down that lists the slide manager's pivots sorted by
 * name and returns the clicked one. It waits for the popup by pumping application events, so the
 * click handler can set the result before EditValue returns.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Designer.Shared;
using Syncfusion.Windows.Forms.Tools.XPMenus;

namespace Zalrafen.Designer.Wizards
{
	public class SlideManagerCV : ICustomVerbs
	{
		private Zalrafen.Kernel.Sys.SlideManager sm;

		public SlideManagerCV()
		{
		}

		#region ICustomVerbs Members

		public object Instance
		{
			get { return this.sm; }
			// Anything other than a SlideManager sets sm to null, and GetVerbs then returns no
			// verbs.
			set { this.sm = value as SlideManager; }
		}

		public CustomVerb[] GetVerbs()
		{
			if (this.sm == null) return new CustomVerb[0];

			// The array order fixes the indices that InvokeVerb handles: 0 takes snapshots, 1
			// appends a slide.
			return new CustomVerb[] {
										new CustomVerb("Take Snapshots", "Take Slide Snapshots", Zalrafen.Designer.Properties.Resources._25),
										new CustomVerb("Append Slide", "Append Slide", Zalrafen.Designer.Properties.Resources.Add),
									};
		}

		public int DefaultToolboxVerb
		{
			get { return -1; }
		}

		public void InvokeVerb(int index)
		{
			if (this.sm != null)
			{
				try
				{
					switch (index)
					{
						case 0:
							{
								try
								{
									FolderBrowserDialog dlg = new FolderBrowserDialog();
									dlg.Description = "Select Snapshot Folder ...";
									dlg.ShowNewFolderButton = true;
									if (dlg.ShowDialog(VDesigner.ZalrafenDesigner.MainForm) == DialogResult.OK)
									{
										((ISlideManager)this.sm).Reset();

										// cur always holds the index of the slide just captured,
										// so the loop can tell when NextSlide stopped advancing.
										int cur = this.sm.CurrentSlideIndex;
										// Files are named after the module without its extension
										// plus a two-digit slide index, for example "Intro_03.png"
										// for slide 3 of module "Intro.xml".
										string en = Path.GetFileNameWithoutExtension(((VModule)this.sm.Site).Name);

										// The first pass presents the show and captures the first
										// slide; later passes advance. The loop ends once
										// NextSlide leaves the current index unchanged.
										for (bool first = true; ; )
										{
											if (first)
											{
												((ISlideManager)this.sm).Present();
												first = false;
											}
											else
											{
												((ISlideManager)this.sm).NextSlide();
												if (cur == this.sm.CurrentSlideIndex) break;
											}

											cur = this.sm.CurrentSlideIndex;
											string fname = Path.Combine(
												dlg.SelectedPath,
												string.Format("{0}_{1:00}.png",
												en, cur));

											using (SlimDX.Direct3D9.Surface sf = Global.Renderer.Snapshot())
											{
												if (sf != null)
												{
													using (Bitmap bmp = this.SurfaceToBitmap(sf))
													{
														if (bmp != null)
														{
															bmp.Save(fname, System.Drawing.Imaging.ImageFormat.Png);
														}
													}
												}
											}
										}
									}
								}
								catch (Exception ex)
								{
									// Snapshot failures are logged with a warning popup, while
									// other verb errors reach the outer handler, which always pops
									// up.
									VLog.Error("SlideManager", "Error taking SnapShots", ex, VPopup.Warning);
								}
								break;
							}
						case 1:
							{
								this.sm.AddSlide(false);
								break;
							}
					}
				}
				catch (Exception ex)
				{
					VLog.Error("SlideManager", "SlideManager Error", ex, VPopup.Always);
				}
			}
		}

		#endregion

		private Bitmap SurfaceToBitmap(SlimDX.Direct3D9.Surface sf)
		{
			if (sf == null) return null;

			int width = sf.Description.Width;
			int height = sf.Description.Height;

			SlimDX.DataRectangle rect = sf.LockRectangle(SlimDX.Direct3D9.LockFlags.ReadOnly);

			// The bitmap points at the locked surface memory, using the pitch as stride and
			// assuming 32-bit ARGB pixels. It must therefore be saved before the surface is
			// disposed, which the nested using blocks ensure.
			return new Bitmap(width, height, rect.Pitch, System.Drawing.Imaging.PixelFormat.Format32bppArgb, rect.Data.DataPointer);
		}
	}

	public class PivotTypeEditor : System.Drawing.Design.UITypeEditor
	{
		/// <summary>
		/// Set by the click handler and cleared before each popup, so closing the menu without a
		/// click returns the original value.
		/// </summary>
		private object result;

		public PivotTypeEditor()
		{
		}

		public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
		{
			return System.Drawing.Design.UITypeEditorEditStyle.DropDown;
		}

		public override bool GetPaintValueSupported(System.ComponentModel.ITypeDescriptorContext context)
		{
			return false;
		}

		public override void PaintValue(System.Drawing.Design.PaintValueEventArgs e)
		{
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			if (context != null)
			{
				Control control = (Control)context.GetService(typeof(Control));
				if (control != null)
				{
					ISlideManagerSlide sl = context.Instance as ISlideManagerSlide;
					if (sl != null)
					{
						SlideManager sm = sl.SlideManager;
						if (sm != null)
						{
							VSlideManagerPivot[] pivots = sm.Pivots;

							int count = pivots.Length;
							if (count > 0)
							{
								string[] pivotNames = new string[count];
								for (int i = 0; i < count; i++)
								{
									String str = pivots[i].Name;
									// Null names become empty strings so that Array.Sort can
									// compare them. The sort then reorders pivots in step with
									// their names.
									if (str == null)
										str = "";

									pivotNames[i] = str;
								}
								Array.Sort(pivotNames, pivots);

								PopupMenu pm = new PopupMenu();
								ParentBarItem pbi = new ParentBarItem();
								pm.ParentBarItem = pbi;

								for (int i = 0; i < count; i++)
								{
									BarItem bi = new BarItem(pivotNames[i]);
									bi.Tag = pivots[i];
									// Reference equality marks the pivot that is currently
									// assigned.
									bi.Checked = value == bi.Tag;
									bi.Click += new EventHandler(bi_Click);
									pbi.Items.Add(bi);
								}

								this.result = null;

								pm.Show(control, control.PointToClient(Control.MousePosition));

								// The popup is not modal, so events are pumped here until it
								// closes, which lets bi_Click run first.
								while (pm.IsShowing())
								{
									VDesigner.ZalrafenDesigner.DoApplicationEvents();
								}

								if (this.result is VSlideManagerPivot)
									return this.result;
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
