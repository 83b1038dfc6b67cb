/*
 * A ListView that lists typefaces either as a flat Details list with "family style" rows, or as
 * tiles grouped under family headers. SetFonts rebuilds every item and group from an array,
 * skipping bold- or oblique-simulated faces unless told to show them. It keeps that array and flag
 * so toggling ShowFontGroups can rebuild from the same input. SelectTypeface and GetSelectedFont
 * map between the list selection and VTypeface2 values through FontNode items, which also colour
 * system-source fonts by their WindowsXP and WindowsVista flags.
 */
using System;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Zalrafen.Kernel;
using Zalrafen.Fonts;
using System.Drawing;
using System.Collections.Generic;
namespace Zalrafen.Designer.Fonts
{
	public partial class VFontTreeView : ListView
	{
		/// <summary>
		/// Maps a family name to its group during a grouped rebuild; cleared at the start of every
		/// SetFonts.
		/// </summary>
		private Dictionary<string, ListViewGroup> families;
		/// <summary>
		/// The last array given to SetFonts, reused when grouping is toggled; null until SetFonts
		/// is first called.
		/// </summary>
		private VTypeface2[] typefaces;
		private ColumnHeader columnHeader;

		private bool showGroups;
        private bool _showSimulatedStyles;

		private partial class FontNode : ListViewItem
		{
			private VTypeface2 typeface;

			/// <summary>
			/// Inside a family group the row shows the style alone ("s" format, e.g. "BoldItalic");
			/// without groups it shows the family name before the style.
			/// </summary>
			public FontNode(VTypeface2 typeface, bool showGroups)
			{
				this.Typeface = typeface;
				string style = typeface.ToString("s", null);
				this.Text = showGroups ? style : typeface.ToString("g", null) + " " + style;
			}

			public VTypeface2 Typeface
			{
				get { return typeface; }
				// System-source faces not flagged WindowsXP get a colour: VistaFontColor if
				// flagged WindowsVista, otherwise NonStdFontColor. Every other face, or a null
				// one, gets Color.Empty, the list's default colour.
				set 
				{ 
					typeface = value;
					if (typeface != null && typeface.IsSystemSource && !typeface.WindowsXP)
					{
						if (typeface.WindowsVista)
						{
							base.ForeColor = VistaFontColor;
						}
						else
						{
							base.ForeColor = NonStdFontColor;
						}
					}
					else
					{
						base.ForeColor = Color.Empty;
					}
				}
			}
		}

        private static Color NonStdFontColor = Color.FromArgb(255, 0, 0);
		private static Color VistaFontColor = Color.FromArgb(128, 0, 0);

		public VFontTreeView()
		{
			families = new Dictionary<string, ListViewGroup>();
			columnHeader = Columns.Add("header");
		}

		public bool ShowFontGroups
		{
			set 
			{
				// Only a real change rebuilds the items, because row text depends on grouping;
				// ShowGroups, View and column width are applied on every set.
				if (showGroups != value)
				{
					showGroups = value;
					SetFonts(typefaces, _showSimulatedStyles, null);
				}

				ShowGroups = value;
				base.View = value ? System.Windows.Forms.View.Tile : System.Windows.Forms.View.Details; 
				// A width of -1 sizes the column to its widest item.
				columnHeader.Width = -1;
			}

			get { return showGroups; }
		}

		public bool SelectTypeface(VTypeface2 typeface)
		{
			// Before SetFonts has run there are no rows to search.
			if (typefaces == null) return false;

			foreach (FontNode node in this.Items)
			{
				// The first item whose typeface Equals the argument is selected.
				if (node.Typeface.Equals(typeface))
				{
                    // remove all selections before selecting node
                    foreach (ListViewItem item in this.Items)
                    {
                        // Clearing the other selections leaves the match as the only selected row.
                        item.Selected = false;
                    }
					node.Selected = true;
					node.EnsureVisible();
					// Select moves input focus to the list.
					Select();
					return true;
				}
			}

			return false;
		}

        public void SetFonts(VTypeface2[] typefaces, bool showSimulatedStyles, ProgressItem progress)
		{
			// BeginUpdate suspends redrawing during the rebuild; the finally block makes sure
			// EndUpdate runs, even on the early return.
			BeginUpdate();
			try
			{
				this.typefaces = typefaces;
                _showSimulatedStyles = showSimulatedStyles;
				families.Clear();
				this.Items.Clear();
				this.Groups.Clear();

				if (typefaces != null  && typefaces.Length > 0)
				{
					List<FontNode> nodes = new List<FontNode>();
					foreach (VTypeface2 typeface in typefaces)
					{
                        // Progress advances once for every typeface, including those skipped
                        // below.
                        if (progress != null) progress.Increase(typeface.Source);
                        if (!showSimulatedStyles && (typeface.IsBoldSimulated || typeface.IsObliqueSimulated))
                        {
                            continue;
                        }
						ListViewGroup group = null;
						if (showGroups)
						{
							string family = typeface.ToString("g", null);						
							if (!families.TryGetValue(family, out group))
							{
								group = new ListViewGroup(family);
								families.Add(family, group);
							}
						}
                        
						FontNode node = new FontNode(typeface, showGroups);
						// Tag holds the group only for now, because groups must be added to the
						// list, sorted, before items can be assigned to them; the loop below moves
						// it to Group and clears Tag.
						node.Tag = group;
						nodes.Add(node);
					}

					if (showGroups)
					{
						ListViewGroup[] gArray = new ListViewGroup[families.Values.Count];
						families.Values.CopyTo(gArray, 0);
						// Groups are sorted by header, ignoring case, so "arial" and "Arial"
						// compare equal.
						Array.Sort(gArray, compareGroups);
						this.Groups.AddRange(gArray);
					}

					foreach (FontNode node in nodes)
					{
						node.Group = (ListViewGroup)node.Tag;
						node.Tag = null;
                        this.Items.Add(node);
					}
				}
				else
				{
					// A null or empty array leaves the list empty; this return skips the column
					// resize below.
					return;
				}
			}
			finally
			{
				EndUpdate();
			}

			columnHeader.Width = -1;
		}

		private int compareGroups(ListViewGroup a, ListViewGroup b)
		{            
			if(a == null && b == null) return 0;
			// A null group sorts after any non-null one.
			if(a == null) return 1;
			if(b == null) return -1;
			return String.Compare(a.Header,b.Header,true);
		}
		
		public VTypeface2 GetSelectedFont()
		{
			// With several rows selected, only the first selected item is reported.
			if (SelectedItems.Count <= 0) return null;

			if (SelectedItems[0] is FontNode)
			{
				return ((FontNode)SelectedItems[0]).Typeface;
			}
			else
			{
				return null;
			}
		}
	}
}
