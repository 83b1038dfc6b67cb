/*
 * Builds a categorized palette of component types by reflecting over assemblies. Each type
 * assignable to VComponent whose toolbox attribute (from metadata or from the type's attributes)
 * marks it as a toolbox item becomes a TBItem. That TBItem is either placed in the TBListView of a
 * CategoryPage for its category, or held in a pending list until its base or parent item is
 * registered. Initialize runs Clear, AddAssembly, Sort and InitializePopup; the popup clones each
 * page's list and merges open repository items into the clones on every call. CreateInstance turns
 * an item into a named component, adds it to the container and runs a wizard or default verb.
 * allItems, keyed by Type, is the lookup shared by creation, drag-drop and derivate resolution.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Fonts;
using Zalrafen.Video;
using Zalrafen.ImageProc;
using Zalrafen.License;

using Zalrafen.Repository;

using Zalrafen.Designer.Shared;

using Syncfusion.Windows.Forms;
using Syncfusion.Windows.Forms.Tools;
using Syncfusion.Windows.Forms.Tools.XPMenus;

using TD.SandDock;
using TD.SandDock.Rendering;
using Properties = Zalrafen.Designer.Properties;
using TabPage = TD.SandDock.TabPage;
using TabControl = TD.SandDock.TabControl;

namespace Zalrafen.Designer
{
	/// <summary>
	/// This control encapsulates the Zalrafen ToolBox
	/// </summary>
	internal class VToolBox : UserControl, IToolBox
	{
		/// <summary>
		/// Prefers the component's own Name. An IVComponent with an empty name falls back to its
		/// toolbox item name, which may itself be null. Any other object gives its runtime type
		/// name, and null gives "&lt;null&gt;".
		/// </summary>
		public static string GetItemDisplayName(object instance)
		{
			IVComponent comp = instance as IVComponent;
			if (comp != null)
			{
				string name = comp.Name;
				if (string.IsNullOrEmpty(name))
					return GetItemName(instance);
				return name;
			}
			else if (instance != null)
				return instance.GetType().Name;

			return "<null>";
		}

		public static string GetItemName(object instance)
		{
			// A null instance short-circuits before GetType, so no attribute lookup runs and the
			// result is null.
			VToolBoxItemAttribute att = instance == null ? null : GetToolBoxItemAttribute(instance.GetType());
			if(att != null)
				return att.Name;

			return null;
		}

		/// <summary>
		/// A type marked [MetaData] has its toolbox item and category in the metadata; others carry the attributes.
		/// </summary>
		static Zalrafen.Kernel.MetaData.MetaDataItem GetMetaData(Type t)
		{
			Zalrafen.Kernel.MetaData.MetaDataItem mdi;
			// Both tests must pass: the type itself must carry MetaDataAttribute (inherit is
			// false, so a base class marking does not count), and the manager must hold an entry
			// for it. Otherwise null tells callers to fall back to ordinary attributes.
			if (Attribute.IsDefined(t, typeof(MetaDataAttribute), false) && Zalrafen.Kernel.MetaData.MetaDataManager.TryGetMetaData(t, out mdi))
				return mdi;
			return null;
		}

		static VToolBoxItemAttribute GetToolBoxItemAttribute(Type t)
		{
			var mdi = GetMetaData(t);
			// When metadata exists it is authoritative. A metadata entry without Toolbox data
			// yields null even if the type also carries a VToolBoxItemAttribute, so AddItem skips
			// such a type.
			if (mdi != null)
				return mdi.Toolbox != null ? VToolBoxItemAttribute.FromMetaDataItem(mdi.Toolbox) : null;
			// The cast yields null when the type's attribute collection holds no
			// VToolBoxItemAttribute.
			return (VToolBoxItemAttribute)TypeDescriptor.GetAttributes(t)[typeof(VToolBoxItemAttribute)];
		}

		public static string GetItemDescription(object instance)
		{
			// Looks the attribute up on the instance rather than the type, so the result follows
			// whatever TypeDescriptor reports for that object.
			DescriptionAttribute att = (DescriptionAttribute)TypeDescriptor.GetAttributes(instance)[typeof(DescriptionAttribute)];
			if(att != null)
				return att.Description;

			return null;
		}

		/// <summary>
		/// Maps category name to its page. Every page's Controls[0] is expected to be its
		/// TBListView; casts throughout the class rely on this.
		/// </summary>
		Hashtable pages = new Hashtable();			// TabPage[]
		private System.Windows.Forms.Label nonAdvancedLabel;
		private TabControl tabControl;
		/// <summary>
		/// Holds every registered item, keyed by component Type. This includes non-browsable items
		/// and derivates or children that never appear on a page.
		/// </summary>
		Hashtable allItems = new Hashtable();		// TBItem[]
		/// <summary>
		/// Items whose BaseItem is not yet in allItems; UpdatePendingDerivates moves them to their
		/// base once it is registered.
		/// </summary>
		ArrayList pendingDerivates = new ArrayList();
		/// <summary>
		/// Items whose ParentItem is not yet in allItems; they are resolved the same way as pending
		/// derivates.
		/// </summary>
		ArrayList pendingChildren = new ArrayList();
		/// <summary>
		/// Drawn onto the faded drag image to build the cursor shown while a copy is allowed.
		/// </summary>
		internal Image plusImage;

		#region Design Flaw
		private ToolStrip toolStrip;
		private ToolStripButton toolLarge;
		private ToolStripButton toolList;
		private ToolStripButton toolAlign;
		/// <summary>
		/// Copied from configuration in Initialize. While false, items with
		/// EditorBrowsableState.Advanced are left out of allItems entirely.
		/// </summary>
		bool showAdvanced = false;
		#endregion

		#region DD Helpers
		/// <summary>
		/// Returns a DragDropObject for the given type
		/// Or null, if no Item is registered
		/// </summary>
		public object GetDragDropItem(Type tbItemType)
		{
			// Only types registered in allItems can be dragged. The wrapper carries the TBItem so
			// the drop target can later pass it to CreateInstance.
			TBItem it = allItems[tbItemType] as TBItem;
			if(it == null)
				return null;

			return new VToolBoxDragDropItem(it);
		}
		#endregion

		#region CreateInstance
		/// <summary>
		/// This method sends events to all listening plugins to proivde new instances of
		/// IVComponent.
		/// </summary>
		public IVComponent CreateInstance(Guid family, object itemTypeObject, IVContainer container, IVComponent previous)
		{
			// Entry point for callers that hold the item as an object, such as drag-drop data.
			// Anything other than a TBItem yields null.
			if(itemTypeObject is TBItem)
				return CreateInstance(family, (TBItem)itemTypeObject, container, previous, null);
			else
				return null;
		}
		public IVComponent CreateInstance(Guid family, object itemTypeObject, IVContainer container, object tbCreateInstanceData)
		{
			if(itemTypeObject is TBItem)
				return CreateInstance(family, (TBItem)itemTypeObject, container, tbCreateInstanceData);
			else
				return null;
		}
		public IVComponent CreateInstance(Guid family, Type itemType, IVContainer container, object tbCreateInstanceData)
		{
			// Finds the registered item for the type and forwards with no previous component.
			TBItem item = allItems[itemType] as TBItem;
			return CreateInstance(family, item, container, tbCreateInstanceData);
		}
		public IVComponent CreateInstance(Guid family, TBItem tbItem, IVContainer container, object tbCreateInstanceData)
		{
			return CreateInstance(family, tbItem, container, null, tbCreateInstanceData);
		}
		public IVComponent CreateInstance(Guid family, TBItem tbItem, IVContainer container, IVComponent previous, object tbCreateInstanceData)
		{
			// The item may open the derivate chooser, so comp can be of a more specific type than
			// tbItem.ItemType. A null result means creation produced nothing, for example because
			// the chooser was cancelled.
			IVComponent comp = tbItem.CreateInstance(family, container != null ? container.Site : null, container);
			if(comp == null) return null;

			// ensure we are using the correct ToolBox Item
			tbItem = (TBItem)allItems[comp.GetType()];
			// A component whose type has no registered item is returned as is: it is not added to
			// the container and no wizard runs.
			if(tbItem == null) return comp;

			// The component is added before the wizard runs, so the wizard already finds it inside
			// its container.
			if(container != null)
				container.Components.Add((VComponent)comp);

			// Run Wizard
			string type = tbItem.ToolBoxItemAttribute.WizardType;
			// Both names are resolved with Type.GetType. The wizard runs only when the base name
			// resolves exactly to IToolBoxWizard and the created object implements it.
			string baseType = tbItem.ToolBoxItemAttribute.WizardBaseType;

			if(type != null)
			{
				try
				{
					Type t = Type.GetType(type);
					Type b = Type.GetType(baseType);
					if(b == typeof(IToolBoxWizard))
					{
						IToolBoxWizard w = Activator.CreateInstance(t) as IToolBoxWizard;
						if(w != null)
						{
							// The wizard receives the whole item table, the container, the new
							// component, the caller's opaque creation data and the family.
							w.Invoke(this.allItems, container, comp, tbCreateInstanceData, family);
						}
					}
				}
				catch(Exception ex)
				{
					// Failures are logged, not rethrown, so the component stays created and inside
					// its container even when the wizard fails.
					VLog.Error("TB", "Error invoking ToolBox Wizard", ex, VPopup._Critical);
				}
			}
			else
			{
				// If no wizard, check for default tootlbox verb, and raise it if found
				ICustomVerbs vInfo = CustomVerbsAttribute.Get(comp);
				// A negative DefaultToolboxVerb means the component has no default verb to raise.
				if(vInfo != null && vInfo.DefaultToolboxVerb >= 0)
				{
					vInfo.InvokeVerb(vInfo.DefaultToolboxVerb);
				}
			}

			return comp;
		}
		#endregion

		#region Public Items
		public TBItem[] GetAllItems()
		{
			// Returns a snapshot in Hashtable enumeration order, not in sorted order.
			TBItem[] items = new TBItem[allItems.Count];
			allItems.Values.CopyTo(items, 0);
			return items;
		}
		public TBItem[] GetAllBrowsableItems()
		{
			ArrayList col = new ArrayList();
			// Scans every registered item, including derivates and children, and keeps only the
			// browsable ones.
			foreach(TBItem item in allItems.Values)
			{
				if(item.Browsable)
					col.Add(item);
			}
			return (TBItem[])col.ToArray(typeof(TBItem));
		}
		#endregion

		public VToolBox()
		{
			// Must run first, because it creates the tab control and toolbar that the following
			// lines style.
			InitializeComponent();

			tabControl.Renderer = ZalrafenStyle.TabRenderer;
			tabControl.BackColor = ZalrafenStyle.TabContainerBackground;
			BackColor = ZalrafenStyle.TabPageBackground;
			// Hovering over a tab header updates the dynamic help panel.
			tabControl.MouseMove +=new MouseEventHandler(tabControl_MouseMove);

			plusImage = ResourceHelper.GetImage(typeof(VToolBox), "ToolBox.Plus.bmp");

			ForeColor = ZalrafenStyle.DefaultForeColor;
		}

		void tabControl_MouseMove(object sender, MouseEventArgs e)
		{
			try
			{
				// Any exception from hit-testing is swallowed so mouse movement never raises
				// errors. Hovering over a non-category page or an empty area clears the help
				// object.
				TabPage p = tabControl.GetTabPageAt(e.Location);
				if(p is CategoryPage)
				{
					VDynamicHelp.SetHelpObject(p);
				}
				else
					VDynamicHelp.SetHelpObject(null);
			}
			catch
			{
			}
		}

		#region Save / Load
		/// <summary>
		/// Root of the saved toolbox layout: format version 1 followed by the pages in tab order.
		/// </summary>
		class PersistToolbox : IVSerializable
		{
			public PersistToolboxPage[] Pages;

			public PersistToolbox()
			{
			}

			#region IVSerializable Members

			public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
			{
				// Deserialize reads version 1 and then the fields, so both sides must keep the
				// same order.
				serializer.WriteVersion(1);
				serializer.Write(Pages);
			}

			public void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
			{
				deserializer.ReadVersion(1);
				Pages = (PersistToolboxPage[])deserializer.ReadObject();
			}

			#endregion
		}
		/// <summary>
		/// One saved tab. Category is the tab text, which Load uses as the matching key.
		/// </summary>
		class PersistToolboxPage : IVSerializable
		{
			public string Category;
			public bool Large, List, TopDown;

			#region IVSerializable Members

			public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
			{
				serializer.WriteVersion(1);
				serializer.Write(Category);
				serializer.Write(Large);
				serializer.Write(List);
				serializer.Write(TopDown);
			}

			public void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
			{
				deserializer.ReadVersion(1);
				// Fields are read in the order Serialize writes them: Category, Large, List,
				// TopDown.
				Category = deserializer.ReadString();
				Large = deserializer.ReadBoolean();
				List = deserializer.ReadBoolean();
				TopDown = deserializer.ReadBoolean();
			}

			#endregion
		}


		/// <summary>
		/// Records the current tab order and, for each tab, its view flags and alignment.
		/// </summary>
		internal void Save(System.IO.Stream stream)
		{
			PersistToolbox data = new PersistToolbox();

			int c = tabControl.TabPages.Count;
			data.Pages = new PersistToolboxPage[c];

			for(int i=0; i<c; i++)
			{
				// Each tab is expected to host its TBListView as its first control.
				TBListView lv = tabControl.TabPages[i].Controls[0] as TBListView;

				data.Pages[i] = new PersistToolboxPage();
				data.Pages[i].Category	= tabControl.TabPages[i].Text;
				// Only the Large and List flags are stored, and Load rebuilds the view mode from
				// these two bits alone.
				data.Pages[i].Large		= (lv.ViewMode & VListViewMode.Large) != 0;
				data.Pages[i].List		= (lv.ViewMode & VListViewMode.List) != 0;
				// Any alignment other than TopDown is saved as false and comes back as TopRight.
				data.Pages[i].TopDown	= (lv.Alignment == VListViewAlignment.TopDown);
			}

			VBinaryFormatter fr = new VBinaryFormatter();
			fr.Serialize(stream, data);
		}

		/// <summary>
		/// Reorders the existing tabs to follow the saved order and reapplies their view settings.
		/// No pages are created, so saved categories that no longer exist are ignored.
		/// </summary>
		internal void Load(System.IO.Stream stream)
		{
			VBinaryFormatter fr = new VBinaryFormatter();
			// Data of another type gives null here, and the layout is then left unchanged.
			PersistToolbox data = fr.Deserialize(stream) as PersistToolbox;

			if(data != null && data.Pages != null)
			{
				int c = tabControl.TabPages.Count;
				// The pages and their texts are snapshotted before clearing, so they can be
				// re-added in the new order.
				TabPage[] arrClone = new TabPage[c];
				string[] arrCat = new string[c];

				((ICollection)tabControl.TabPages).CopyTo(arrClone, 0);
				for(int i=0; i<c; i++)
					arrCat[i] = arrClone[i].Text;

				// Only the tab collection is emptied; the pages themselves stay in arrClone and in
				// the pages table.
				tabControl.TabPages.Clear();

				for(int i=0; i<data.Pages.Length; i++)
				{
					string cat = data.Pages[i].Category;

					for(int j=0; j<c; j++)
					{
						// Nulling arrCat[j] after a match marks that page as placed, so a category
						// saved twice is added only once. For example, saved [Light, Color] with
						// current tabs [Color, Data, Light] gives Light, Color, and then Data from
						// the loop below.
						if(arrCat[j] != null && arrCat[j] == cat)
						{
							TBListView lv = arrClone[j].Controls[0] as TBListView;
							if(lv != null)
							{
								// The mode is built from zero, the same way toolView_Click builds
								// it.
								VListViewMode mode = 0;
								if(data.Pages[i].Large) mode |= VListViewMode.Large;
								if(data.Pages[i].List) mode |= VListViewMode.List;
								lv.ViewMode = mode;
								lv.Alignment = data.Pages[i].TopDown ? VListViewAlignment.TopDown : VListViewAlignment.TopRight;
							}

							tabControl.TabPages.Add(arrClone[j]);
							arrClone[j] = null;
							arrCat[j] = null;
						}
					}
				}

				// Not loaded pages: append them now
				for(int i=0; i<c; i++)
				{
					// Pages absent from the saved data, such as newly added categories, keep their
					// original relative order at the end.
					if(arrClone[i] != null)
					{
						tabControl.TabPages.Add(arrClone[i]);
						arrClone[i] = null;
						arrCat[i] = null;
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Empties the item lookup, each page's list, the page table and the tab control. It also
		/// disposes the popup, so the next InitializePopup rebuilds it from the new pages.
		/// </summary>
		public void Clear()
		{
			allItems.Clear();
			foreach(TabPage p in pages.Values)
			{
				((TBListView)p.Controls[0]).Items.Clear();
			}

			pages.Clear();
			tabControl.TabPages.Clear();
			if(popupView != null)
			{
				popupView.Items.Clear();
				popupView.Dispose();
				popupView = null;
			}
		}

		#region Initialize
		/// <summary>
		/// Clears and initializes the toolbox with all available items
		/// </summary>
		public void Initialize()
		{
			// Read before AddAssembly, because AddItem checks showAdvanced for every type.
			this.showAdvanced = VDesigner.Config.Toolbox.ShowAdvancedItems;

			Clear();
			// Only types from the assembly that defines VComponent are added here; other
			// assemblies can be added later through AddAssembly.
			AddAssembly(typeof(VComponent).Assembly);
			// Sorting happens before InitializePopup, so the cached clones copy the sorted order.
			Sort();

			this.InitializePopup();

			// The filter notice is shown only while advanced items are hidden.
			nonAdvancedLabel.Visible = !showAdvanced;
		}
		#endregion

		#region PopupView
		/// <summary>
		/// Category menu shown inside a popup container. Choosing an entry stores that category's
		/// sub-view in the container's Tag and closes the popup as Done, so the code that opened it
		/// can show the sub-view next.
		/// </summary>
		class PopupCategoriesView : VListView
		{
			VToolBox toolBox;
			public PopupCategoriesView(VToolBox toolBox) 
				: base(false)
			{
				this.toolBox = toolBox;
				
				this.Alignment = VListViewAlignment.TopDown;
				this.ViewMode = VListViewMode.List;

				this.Selectable = false;
				this.ForeColor = ZalrafenStyle.DefaultForeColor;
				this.TabStop = true;
				this.ForceFocusOnMouseDown = false;

				this.SetStyle(ControlStyles.Selectable, true);
			}

			protected override void OnOverIndexChanged()
			{
				if(OverIndex >= 0)
                {
                    // Items here are PopupCategoryItems, which implement IDynamicHelp, so hovering
                    // shows category help.
                    VDynamicHelp.SetHelpObject(Items[OverIndex]);
				}

				base.OnOverIndexChanged ();
			}

			protected override void OnKeyDown(KeyEventArgs e)
			{
				// Only keys pressed without modifiers act as shortcuts, and the first entry with a
				// matching Key is activated; pressing T, for example, chooses the category titled
				// "Texture". The cast assumes every entry is a PopupCategoryItem, which holds
				// because only those are added.
				if(e.Modifiers == 0 && e.KeyCode != 0)
				{
					for(int i=0; i<Items.Count; i++)
					{
						VToolBox.PopupCategoryItem pci = (VToolBox.PopupCategoryItem)Items[i];
						
						if(pci.Key == e.KeyCode)
						{
							e.Handled = true;
							CLICK(i);
							return; // done
						}
					}
				}

				// Keys that match no entry fall through to normal handling.
				base.OnKeyDown(e);
			}

			protected override void OnItemClicked(int index)
			{
				base.OnItemClicked(index);
				// Runs after the base handling, so the click is processed before the popup closes.
				CLICK(index);
			}

			private delegate void CLICK_Handler(int index);
			private void CLICK(int index)
			{
				// A negative index, such as a click on empty space, or a non-category entry closes
				// a hosted popup as Canceled.
				if(index >= 0)
				{
					PopupCategoryItem pci = Items[index] as PopupCategoryItem;

					if(pci != null && this.Parent is PopupControlContainer)
					{
						((PopupControlContainer)Parent).Tag = pci.SubView;
						((PopupControlContainer)Parent).HidePopup(PopupCloseType.Done);
						return;
					}
				}

				if(this.Parent is PopupControlContainer)
				{
					((PopupControlContainer)Parent).HidePopup(PopupCloseType.Canceled);
				}
			}
		}
		/// <summary>
		/// Tab page that carries a help id. An empty Guid means no help, and then null is reported.
		/// </summary>
		class CategoryPage : TabPage, IDynamicHelp
		{
			public Guid HelpID;
			public CategoryPage(string text) : base(text)
			{}


			#region IDynamicHelp Members

			VDynamicHelpAttribute IDynamicHelp.DynamicHelp
			{
				get
				{
					if(this.HelpID == Guid.Empty) return null;
					return new VDynamicHelpAttribute(this.HelpID);
				}
			}
			Image IDynamicHelp.Image
			{
                // The help image is the tab image that SetPageImage assigned.
                get { return this.TabImage; }
			}

			#endregion

		}


		/// <summary>
		/// Menu entry that links a category title to its cloned TBListView and to a shortcut key
		/// derived from the title.
		/// </summary>
		class PopupCategoryItem : VListViewItem, IDynamicHelp
		{
			TBListView subView;
			Keys key;
			bool visible;

			/// <summary>
			/// Shared by all entries and created once, by the first entry that has a key.
			/// </summary>
			static Font myFont;
			static StringFormat myFmt;

			/// <summary>
			/// Category icon help
			/// </summary>
			public Guid HelpID;
			Image image;

			public TBListView SubView	{ get { return subView; } }
			public Keys Key				{ get { return key; } }
			/// <summary>
			/// Used by UpdateRepositoryItems to decide whether a user category entry is added back
			/// to the menu.
			/// </summary>
			public bool Visible			{ get { return visible; } set { visible = value; } }

			public PopupCategoryItem(string text, TBListView subView, Image image) 
				: base(text, null, VListViewBorder.None)
			{
				visible = true;
				this.subView = subView;
                // Kept separately from the list image for the help panel; the base constructor
                // gets a null image.
                this.image = image;
				key = GetKey(text);


				// Only entries with a shortcut get a list image. It is a generated 16x16 icon:
				// braces around the key's character.
				if(key != Keys.None)
				{
					if(myFont == null)
					{
						myFont = new Font("Arial", 10, FontStyle.Bold);
						myFmt = (StringFormat)StringFormat.GenericTypographic.Clone();
						myFmt.Alignment = StringAlignment.Center;
						myFmt.LineAlignment = StringAlignment.Center;
					}

					Bitmap bmp = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					Graphics g = Graphics.FromImage(bmp);			
					g.Clear(ZalrafenStyle.ToolboxBackground);
					g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
				
					Rectangle rect = new Rectangle(0,0,15,15);
					PaintHelper.DrawBraces(g, new Pen(Color.FromArgb(245,123,33)), rect);

					string s = key.ToString();
					// Keeps the last character of the key name: Keys.T gives "T" and Keys.D3 gives
					// "3".
					s = s.Substring(s.Length - 1, 1);

					g.DrawString(s, myFont, new SolidBrush(ZalrafenStyle.DefaultForeColor), rect, myFmt);

					Image = bmp;
				}
			}
			/// <summary>
			/// Matches titles case-insensitively, so an enum name such as "User_3" matches
			/// "user_3". Titles whose first letter is used by another title get a different letter:
			/// shader H, logic V, text X.
			/// </summary>
			static Keys GetKey(string title)
			{
				if(title == null) 
					return Keys.None;

				switch(title.ToLower())
				{
					case "animation":	return Keys.A;
					case "color":		return Keys.C;
					case "data":		return Keys.D;
					case "geometry":	return Keys.G;
					case "shader":		return Keys.H;
					case "i/o":			return Keys.I;
					case "light":		return Keys.L;
					case "slides":		return Keys.P;
					case "render options": return Keys.R;
					case "sound":		return Keys.S;
					case "texture":		return Keys.T;
					case "logic":		return Keys.V;
					case "world":		return Keys.W;
					case "text":		return Keys.X;

					// User items
					case "user_0":		return Keys.D0;
					case "user_1":		return Keys.D1;
					case "user_2":		return Keys.D2;
					case "user_3":		return Keys.D3;
					case "user_4":		return Keys.D4;
					case "user_5":		return Keys.D5;
					case "user_6":		return Keys.D6;
					case "user_7":		return Keys.D7;
					case "user_8":		return Keys.D8;
					case "user_9":		return Keys.D9;
				}

				// Any other title has no shortcut, and its entry gets no generated icon.
				return Keys.None;
			}

			#region IDynamicHelp Members
			VDynamicHelpAttribute IDynamicHelp.DynamicHelp
			{
				get
				{
					if(this.HelpID == Guid.Empty) return null;
					return new VDynamicHelpAttribute(this.HelpID);
				}
			}
			Image IDynamicHelp.Image
			{
				get { return this.image; }
			}
			#endregion
		}

		/// <summary>
		/// Created lazily by InitializePopup and disposed by Clear.
		/// </summary>
		PopupCategoriesView popupView;
        /// <summary>
        /// Holds the sorted TBListViews for given RepToolboxCategory
        /// </summary>
        Hashtable subViewsForCategory = new Hashtable();

        /// <summary>
        /// Hold the PopupCategoryItems for categories
        /// </summary>
        Hashtable popCatItemForCategory = new Hashtable();

        /// <summary>
        /// Menu entries for User_0 to User_9. UpdateRepositoryItems removes them and adds back only
        /// those that received a repository item.
        /// </summary>
        ArrayList popCatUserItems = new ArrayList();


		/// <summary>
		/// Initializes popup control for this object
		/// This is a CONTROLLER - the View itself is this object with all
		/// its items.
		/// </summary>
		public Control PopupControl
		{
			// Every access goes through InitializePopup, so repository items are refreshed each
			// time the popup control is requested.
			get
			{
				return InitializePopup();
			}
		}
		public Control InitializePopup()
		{
			// The menu is built once; later calls only run UpdateRepositoryItems.
			if(popupView == null)
			{
				popupView = new PopupCategoriesView(this);
				popupView.BeginInit();

				foreach(TabPage page in pages.Values)
				{
					// Uses the page list's cached clone. The popup and the tab share the same item
					// objects but are separate controls.
					TBListView subView = ((TBListView)page.Controls[0]).GetClone();

					PopupCategoryItem pci = new VToolBox.PopupCategoryItem(page.Text, subView, page.TabImage);
					if(page is CategoryPage)
					{
						pci.HelpID = ((CategoryPage)page).HelpID;
					}
					
					popupView.Items.Add(pci);
                    
                    // Fill the subViewsForCategory Hash
                    RepToolboxCategory tbCategory = (RepToolboxCategory)(-1);
                    // The page text is reduced to an enum name before a case-insensitive parse, so
                    // "Render Options" becomes "RenderOptions". If parsing fails, tbCategory stays
                    // at -1.
                    try 
                    {
                        string category = page.Text;
                        category = category.Replace("/", "");
                        category = category.Replace(" ", "");

                        tbCategory = (RepToolboxCategory)Enum.Parse(typeof(RepToolboxCategory), category, true);
                    }
                    catch {}

                    // Both the page and its clone are tagged with the category, so either can be
                    // mapped back to it.
                    page.Tag = tbCategory;
                    subView.Tag = tbCategory;

                    // Both tables are keyed by the enum; UpdateRepositoryItems looks them up by
                    // RepItem.Category.
                    subViewsForCategory[tbCategory] = subView;
                    popCatItemForCategory[tbCategory] = pci;

				}

                // Add additional items
                // We need to ensure, that there is a PopupCategoryItem for each user category
                // since the user can drag item to a category that de facto contains no tool box items.
				foreach(RepToolboxCategory cat in Enum.GetValues(typeof(RepToolboxCategory)))
				{
                    // Relies on User_0 through User_9 being contiguous in the enum.
                    if(cat >= RepToolboxCategory.User_0 && cat <= RepToolboxCategory.User_9)
                    {
                        string catStr = cat.ToString();
                        // These pages are never added to the tab control or to pages; they only
                        // host popup sub-views. SetPageImage has no case for the names "User_n",
                        // so it writes a console message and assigns no image.
                        TabPage page = new TabPage(catStr);

                        SetPageImage(page, catStr);

                        page.Tag = cat;
                        page.BorderStyle = TD.SandDock.Rendering.BorderStyle.None;
                        
                        TBListView tlv = new TBListView(VDesigner.ToolBox as VToolBox, page, true);
                        PopupCategoryItem pci = new VToolBox.PopupCategoryItem(catStr, tlv, page.TabImage);
                    
                        popupView.Items.Add(pci);
                        tlv.Tag = cat;
                        this.subViewsForCategory[cat] = tlv;
                        this.popCatItemForCategory[cat] = pci;
                        // Tracked separately so that empty user categories can be hidden on each
                        // refresh.
                        this.popCatUserItems.Add(pci);
                    }
				}

				popupView.Items.Sort();
                popupView.EndInit();

				this.popupView.ViewMode = VListViewMode.List;
				this.popupView.Alignment = VListViewAlignment.TopDown;
				this.popupView.Alignment = VListViewAlignment.TopRight;
				this.popupView.HPadding = 4;
				this.popupView.VPadding = 4;
				this.popupView.HGap = 0;
				this.popupView.VGap = 3;
				// The menu is sized to the visible extent of its laid-out entries.
				this.popupView.Size = new Size(this.popupView.VisibleSize.Width, this.popupView.VisibleSize.Height);
			}

			// Runs on every call, including the first one.
			UpdateRepositoryItems();

			return this.popupView;
		}

		#region CategoryPage
		/// <summary>
		/// Assigns the tab icon and, for a CategoryPage only, a help id. Names must match exactly,
		/// including case, unlike GetKey.
		/// </summary>
		private void SetPageImage(TabPage page, string category)
		{
			CategoryPage cp = page as CategoryPage;
			switch(category)
			{
				case "Animation":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Animation;
					if(cp != null) cp.HelpID = new Guid("eca7aef6-81ce-39ab-ab5c-0779ad109c82");
					break;

				case "World":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Axis;
					if(cp != null) cp.HelpID = new Guid("25867d71-2f9d-2dfb-c25b-3a63b4956a70");
					break;

				case "Color":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Color;
					if(cp != null) cp.HelpID = new Guid("3fc2b478-ad95-b521-0836-c02d1e3671bf");
					break;

				case "Data":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Data;
					if(cp != null) cp.HelpID = new Guid("ff99f78e-8950-224c-cdd9-6e8b73ddcd9e");
					break;

				case "Geometry":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Geometry;
					if(cp != null) cp.HelpID = new Guid("471667b4-4f17-8174-6512-79615a538b5d");
					break;

				case "I/O":
					page.TabImage = Zalrafen.Designer.Properties.Resources.IO;
					if(cp != null) cp.HelpID = new Guid("496849fe-9263-18f2-d411-bbd2f38bbfb6");
					break;

				case "Light":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Light;
					if(cp != null) cp.HelpID = new Guid("ac24df1a-45ac-ad72-3850-5c5fd3b1a202");
					break;

				case "Logic":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Logic;
					if(cp != null) cp.HelpID = new Guid("db506875-c231-f045-826e-8f4487928e19");
					break;

				case "Render Options":
					page.TabImage = Zalrafen.Designer.Properties.Resources.RenderOptions;
					if(cp != null) cp.HelpID = new Guid("4c29ad2b-11e4-d47c-b8c4-a5fd08af7f90");
					break;

				case "Shader":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Shader;
					if(cp != null) cp.HelpID = new Guid("2b60fd5e-abab-7a53-4ecd-cf5491c9a758");
					break;

				case "Slides":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Slides;
					if(cp != null) cp.HelpID = new Guid("a5924d6f-5377-1751-8810-c58d6d5da8eb");
					break;

				case "Sound":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Sound;
					if(cp != null) cp.HelpID = new Guid("57fd2726-78eb-33f0-4ff8-d568726cf778");
					break;

				case "Text":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Text;
					if(cp != null) cp.HelpID = new Guid("a65c0c57-7dff-7641-aa6b-509da8154e7a");
					break;

				case "Texture":
					page.TabImage = Zalrafen.Designer.Properties.Resources.Texture;
					if(cp != null) cp.HelpID = new Guid("f53de1e2-bf9a-aa5a-3ef8-6441d2db035e");
					break;

				default:
					// Unknown names are only logged; the page keeps no image and no help id.
					Console.WriteLine(String.Format("Toolbox Category Icon not found: {0}", category) );
					break;
			}
		}
		#endregion

		/// <summary>
		/// Merges repository items into the toolbox if repositories
		/// were loaded.
		/// </summary>
		private void UpdateRepositoryItems()
		{
			// Previous repository items are removed first, so repeated calls do not pile up
			// duplicates.
			foreach (TBListView tlv in subViewsForCategory.Values)
			{
				for (int i = 0; i < tlv.Items.Count; i++)
				{
					if (tlv.Items[i] is Zalrafen.Designer.TBPopup.VListViewRepItem)
					{
						tlv.Items.RemoveAt(i);
						// Stepping back re-examines index i, which now holds the item shifted down
						// by RemoveAt.
						i--;
					}
				}
			}

            // User categories start hidden; only those that receive a repository item below become
            // visible again.
            foreach(PopupCategoryItem item in this.popCatUserItems)
            {
                popupView.Items.Remove(item);
                item.Visible = false;
            }

			// Prepare changes for all sub views
			foreach(TBListView tlv in subViewsForCategory.Values)
			{
				// Each BeginInit here is matched by the EndInit in the final loop, so adds are
				// batched.
				tlv.BeginInit();
			}

			// Without a repository manager, the sub-views keep only their built-in items.
			if(VDesigner.RepositoryManager != null)
			{
				Repository.Repository[] rs = VDesigner.RepositoryManager.GetOpenRepositories();
				foreach (Repository.Repository r in rs)
				{
					RepItem[] arr = r.CollectAllToolboxItems();
					foreach (RepItem ri in arr)
					{
						// Repository items whose category has no sub-view are skipped.
						TBListView cat = (TBListView)subViewsForCategory[ri.Category];
						if (cat != null)
						{
							cat.Items.Add(new Zalrafen.Designer.TBPopup.VListViewRepItem(ri));

							// Mark the PCI item as visible - so on next popup open, it will
							// be readded.
							PopupCategoryItem popCatItem = (PopupCategoryItem)popCatItemForCategory[ri.Category];
							if (popCatItem != null)
								popCatItem.Visible = true;
						}
					}
				}
			}

			// Conclude changes for all sub views
			foreach(TBListView tlv in subViewsForCategory.Values)
			{
				tlv.EndInit();
				tlv.ViewMode = VListViewMode.LargeIconList;
				tlv.Alignment = VListViewAlignment.TopRight;
				// The sub-view is sized 100 pixels beyond its visible extent, so LayoutItems can
				// lay out the full content before the loop measures it.
				tlv.Size = new Size(tlv.VisibleSize.Width + 100, tlv.VisibleSize.Height + 100);
				tlv.ForeColor = ZalrafenStyle.DefaultForeColor;
				tlv.ForceFocusOnMouseDown = false;
				tlv.LayoutItems();

				bool finished = false;
				// Widens the view by one item column while content plus 4 is taller than 400,
				// stopping once the width passes 800. For example, a visible size of 300x900 with
				// items 64 wide and HGap 4 gives 304+68=372 wide; the loop then lays out again and
				// remeasures.
				while(!finished)
				{
					int visibleWidth = tlv.VisibleSize.Width + 4;
					int visibleHeight = tlv.VisibleSize.Height + 4;

					if(visibleHeight > 400)
					{
						visibleWidth += tlv.SizePerItem.Width + tlv.HGap;
						if(visibleWidth > 800)
						{
							finished = true;
						}
					}
					else
					{
						finished = true;
					}

					tlv.Size = new Size(visibleWidth, visibleHeight);
					tlv.LayoutItems();
				}
			}

            // Visible user entries are appended after the built-in entries rather than sorted in
            // among them.
            foreach(PopupCategoryItem item in this.popCatUserItems)
            {
                if(item.Visible)
                {
                    this.popupView.Items.Add(item);
                }
            }

			// Layout and size are recomputed because the number of entries may have changed.
			this.popupView.ViewMode = VListViewMode.List;
			this.popupView.Alignment = VListViewAlignment.TopDown;
			this.popupView.Alignment = VListViewAlignment.TopRight;
			this.popupView.HPadding = 4;
			this.popupView.VPadding = 4;
			this.popupView.HGap = 0;
			this.popupView.VGap = 3;
			this.popupView.Size = new Size(this.popupView.VisibleSize.Width, this.popupView.VisibleSize.Height);
		}
		#endregion


		#region Class TBListView
		/// <summary>
		/// Item list on a category tab or in the popup. It starts drags with custom cursors, opens
		/// the child chooser on right-click and keeps one cached clone for the popup.
		/// </summary>
		internal class TBListView : VListView
		{
			VToolBox toolBox;
			TabPage page;
			public TabPage Page {get{return page;}}

			public TBListView(VToolBox toolBox, TabPage page, bool scrollBars) : base(scrollBars)
			{
				this.toolBox = toolBox;
				this.page = page;

				Alignment = VListViewAlignment.TopDown;
				ViewMode = VListViewMode.LargeIconList;
				
				this.ItemDrag += new VItemDragEventHandler(TBListView_ItemDrag);
				this.Selectable = false;
			
				ForeColor = ZalrafenStyle.DefaultForeColor;
				HighlightColor = ZalrafenStyle.DefaultSelectedForeColor;
                
				// Lets the view take focus even though items are not selectable.
				this.SetStyle(ControlStyles.Selectable, true);
			}

			protected override void OnOverIndexChanged()
			{
				int oi = this.OverIndex;
				if(oi >= 0)
				{
					VDynamicHelp.SetHelpObject(Items[oi]);
				}
				base.OnOverIndexChanged ();
			}

			/// <summary>
			/// Built once on first request; items added to this view later are not copied into it.
			/// </summary>
			TBListView clone;
			public TBListView GetClone()
			{
				if(clone == null)
				{
					clone = new TBListView(toolBox, page, scrollBars);
					clone.BeginInit();
					foreach(VListViewItem item in this.Items)
					{
						// The same item objects are added, so the clone shares items with this
						// view.
						clone.Items.Add(item);
					}
					clone.EndInit();
					clone.ViewMode = VListViewMode.LargeIconList;
					clone.Alignment = VListViewAlignment.TopRight;
					clone.Size = new Size(clone.VisibleSize.Width + 2, clone.VisibleSize.Height + 2);
					clone.ForeColor = ZalrafenStyle.DefaultForeColor;

					// prevent overridden selection on alt tab back
					clone.ForceFocusOnMouseDown = false;
				}
				return clone;
			}

			/// <summary>
			/// Appends without sorting; Sort orders the page later.
			/// </summary>
			public void AddItem(TBItem tbItem)
			{
				Items.Add(tbItem);
			}

			#region DD Stuff
			/// <summary>
			/// Rebuilt at the start of each drag by MakeDDCursors and used by OnGiveFeedback.
			/// </summary>
			Cursor ddCursorYes, ddCursorNo;

			/// <summary>
			/// Images that are not Bitmaps give null cursors, so the default drag cursors are used.
			/// </summary>
			public void MakeDDCursors(VListViewItem item)
			{
				if(item.Image is Bitmap)
				{
					Bitmap bmp = (Bitmap)item.Image;	// get image, in case of repository elements it may be Icon or something
		
					bool memoryRetryAttemped = false;
					while(true)
					{
						try
						{
							System.Drawing.Imaging.ImageAttributes imageAttributes = new System.Drawing.Imaging.ImageAttributes();
							System.Drawing.Imaging.ColorMatrix colorMatrix = new System.Drawing.Imaging.ColorMatrix();
							// Matrix33 scales alpha, so the copy is drawn at half opacity.
							colorMatrix.Matrix33 = 0.5F;
							imageAttributes.SetColorMatrix(colorMatrix);
							// The canvas is 5 pixels larger than the image in each direction.
							Bitmap _bmp  = new Bitmap(bmp.Width + 5, bmp.Height + 5, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
							Graphics _g = Graphics.FromImage(_bmp);
							_g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height),  
								0,0,bmp.Width,  
								bmp.Height,GraphicsUnit.Pixel,imageAttributes);
							// The "no" cursor is taken before the plus sign is drawn; the same
							// bitmap then receives the plus in its lower-right corner and becomes
							// the "yes" cursor. Both hotspots are at (16,16).
							ddCursorNo = GraphicsTools.GetTransparentCursor(_bmp, new Point(16,16));
							_g.DrawImage(toolBox.plusImage, bmp.Width-toolBox.plusImage.Width, bmp.Height-toolBox.plusImage.Height );

							ddCursorYes = GraphicsTools.GetTransparentCursor(_bmp, new Point(16,16));
						}
						catch(OutOfMemoryException)
						{
							// in certain cases (repository items w/ unusual bitmap formats)
							// drawing fails. In case it happens, we convert the bitmap once
							// and try again.
							if(!memoryRetryAttemped)
							{
								try
								{
									// The flag is set first, so a failure during conversion is not
									// retried.
									memoryRetryAttemped = true;
									Atalasoft.Imaging.AtalaImage atalaImage = Atalasoft.Imaging.AtalaImage.FromBitmap(bmp);
									bmp = atalaImage.ToBitmap();
									atalaImage.Dispose();
									// Repeats the drawing with the converted bitmap.
									continue;
								}
								catch
								{
									// we tried it, but didn't succeed -> give up
									ddCursorYes = null;
									ddCursorNo = null;
								}
							}
						}
						catch
						{
							// Any other failure leaves null cursors, so the default cursors are
							// shown.
							ddCursorYes = null;
							ddCursorNo = null;
						}

						// Leaves the loop after success or after a handled failure.
						break;
					}
				}
				else
				{
					ddCursorYes = null;
					ddCursorNo = null;
				}
			}

			void TBListView_ItemDrag(VListView listView, VItemDragEventArgs e)
			{
				VListViewItem item = listView.OverItem;
				if(item != null)
				{
					// Cursors must exist before DoDragDrop, since OnGiveFeedback is raised during
					// the drag.
					MakeDDCursors(item);

					// Hide popup
					if(this.TopLevelControl is PopupHost)
					{
						// A popup host is closed as Done before the drag starts, so the popup no
						// longer covers the designer during the drag.
						PopupHost h = (PopupHost)this.TopLevelControl;
						((IPopupChild)h.PopupControlContainer).HidePopup(PopupCloseType.Done);
					}

					if(item is TBItem)
					{
						// Toolbox items are dragged wrapped; repository items drag their RepItem
						// directly, so drop targets receive either kind of data.
						DoDragDrop(new VToolBoxDragDropItem((TBItem)item), DragDropEffects.Copy | DragDropEffects.Scroll);
					}
					else if(item is TBPopup.VListViewRepItem)
					{
						DoDragDrop(((TBPopup.VListViewRepItem)item).RepItem, DragDropEffects.Copy | DragDropEffects.Scroll);
					}
				}
			}
			#endregion

			protected override void OnMouseDown(MouseEventArgs e)
			{
				base.OnMouseDown (e);
				// A right-click on an item that has children opens the chain of child choosers.
				if(e.Button == MouseButtons.Right && OverItem is TBItem && ((TBItem)OverItem).HasChildren)
				{
					TBItem parent = (TBItem)OverItem;
					// This is the trick to show all children
					this.toolBox.DisplayChildren(parent, this);
				}
			}

			protected override void OnGiveFeedback(GiveFeedbackEventArgs gfbevent)
			{
				// The custom cursor is used only for the Copy effect; every other effect uses the
				// default cursors.
				if(ddCursorYes != null)
				{
					gfbevent.UseDefaultCursors = false;
					if(gfbevent.Effect == DragDropEffects.Copy)
						Cursor.Current = ddCursorYes;
					else
						gfbevent.UseDefaultCursors = true;
				}
				else
				{
					gfbevent.UseDefaultCursors = true;
				};
			}
		}
		#endregion
		#region Class TBItem
		/// <summary>
		/// One component type in the toolbox, built from its toolbox attribute and its
		/// component-model attributes. It also holds the lists of its derivates and children.
		/// </summary>
		internal class TBItem : VListViewItem, IDynamicHintProvider, IDynamicHelp
		{
			VToolBox toolBox;

			Type itemType;

			string description;
			public Type ItemType			{get{return itemType;}}
			public string Description		{get{return description;}}

			bool browsable;
			public bool Browsable			{get{return browsable;}}

			EditorBrowsableState editorBrowsable;
			public EditorBrowsableState EditorBrowsable
			{
				get{return editorBrowsable;}
			}

			int sort;
			public int Sort					{get{return sort;}}

			VDynamicHelpAttribute dynamicHelp;
			public VDynamicHelpAttribute DynamicHelp {get {return this.dynamicHelp;}}

			public bool WillShowPopup
			{
				get
				{
					// True when placing the item opens either the derivate chooser or a wizard.
					return this.HasDerivates || ToolBoxItemAttribute.WizardType != null;
				}
			}
		
			string defaultName;
			/// <summary>
			/// Falls back to the display text when the attribute gives no default name.
			/// </summary>
			public string DefaultName		{get{return defaultName == null ? Text : defaultName;}}

			string dhTag;
			string IDynamicHintProvider.UseTag		{get{return dhTag;}}
			string IDynamicHintProvider.Title		{get{return Text;}}
			string IDynamicHintProvider.Text		{get{return null;}}
			string IDynamicHintProvider.Description	{get{return null;}}


			/// <summary>
			/// Orders by Sort value first and then by Text; for example, Sort 10 "B" comes before
			/// Sort 20 "A". Any object that is not a TBItem throws, so a list can be sorted only
			/// when all its items are TBItems.
			/// </summary>
			public override int CompareTo(object obj)
			{
				TBItem o = obj as TBItem;
				if(o == null)
					throw new ArgumentException();

				if(sort == o.sort)
					return this.Text.CompareTo(o.Text);
				else
					return sort.CompareTo(o.sort);
			}

			/// <summary>
			/// Border and icon are set up lazily on the first read of Image.
			/// </summary>
			bool imageGen = false;
            public override Image Image
            {
                get
                {
                    if(imageGen == false)
                    {
                        // The flag is set before the work, so this runs once even if the icon
                        // fails to load or the setter below triggers another read.
                        imageGen = true;
                        if (typeof(VComponent).IsAssignableFrom(itemType))
                        {
                            if (typeof(VLinkable).IsAssignableFrom(itemType))
                                this.Border = VListViewBorder.HBraces;
                            else
                                this.Border = VListViewBorder.VBraces;

                            // Items with children are drawn with a deeper border.
                            if (HasChildren)
                                this.BorderDepth = 3;
                        }
                        else
                            this.Border = VListViewBorder.None;


                        if (tbAttr.HasIcon)
                        {
                            try
                            {
                                if (tbAttr.IconAssembly != null)
                                    this.Image = ResourceHelper.GetImage(tbAttr.IconAssembly, tbAttr.Icon);
                                else
                                    this.Image = ResourceHelper.GetImage(itemType, tbAttr.Icon);
                            }
                            catch (Exception) { }
                        }
                    }

                    return base.Image;
                }
                set
                {
                    base.Image = value;
                }
            }

			VToolBoxItemAttribute tbAttr;
			public VToolBoxItemAttribute ToolBoxItemAttribute
			{
				get
				{
					return tbAttr;
				}
			}

			public bool HasWizard
			{
				get
				{
					return this.ToolBoxItemAttribute.WizardType != null;
				}
			}

			ArrayList derivates;
			public bool HasDerivates
			{
				get
				{
					return derivates != null ? derivates.Count > 0 : false;
				}
			}
			/// <summary>
			/// Returns fixed lists for VTextProvider and for TextureBase instead of the registered
			/// derivates. The TextureBase list applies only while ComplexTexture is off, and the
			/// professional license adds AdvImageToTexture.
			/// </summary>
			public TBItem[] GetDerivates()
			{
				// Without registered derivates the result is empty, even for the two special
				// types.
				if(derivates == null)
					return new TBItem[0];

				if(itemType == typeof (VTextProvider))
				{
					return new TBItem[] 
						{(TBItem)toolBox.allItems[typeof (BlockText)],
							(TBItem)toolBox.allItems[typeof (BlockTextEnriched)],
							(TBItem)toolBox.allItems[typeof (ScrollText)]};

				}

				if(itemType == typeof (TextureBase))
				{
					if(VDesigner.Config.Toolbox.ComplexTexture == false)
					{
						if(LicInfo.ProfessionalFeatures)
						{
							return new TBItem[] 
								{(TBItem)toolBox.allItems[typeof (AdvImageToTexture)], 
									(TBItem)toolBox.allItems[typeof (ImageLoader)],
									(TBItem)toolBox.allItems[typeof (DDSLoader)],
									(TBItem)toolBox.allItems[typeof (ImageProc.FNG.TextureGenerator)],
									(TBItem)toolBox.allItems[typeof (ImageSequenceTexture)],
									(TBItem)toolBox.allItems[typeof (AVITexture)],
									(TBItem)toolBox.allItems[typeof (QuicktimeAnimation)],
									(TBItem)toolBox.allItems[typeof (QuicktimeMovie)],
									(TBItem)toolBox.allItems[typeof (VideoTexture)]};
						}
						else
						{
							return new TBItem[] 
								{(TBItem)toolBox.allItems[typeof (ImageLoader)],
									(TBItem)toolBox.allItems[typeof (DDSLoader)],
									(TBItem)toolBox.allItems[typeof (ImageProc.FNG.TextureGenerator)],
									(TBItem)toolBox.allItems[typeof (ImageSequenceTexture)],
									(TBItem)toolBox.allItems[typeof (AVITexture)],
									(TBItem)toolBox.allItems[typeof (QuicktimeAnimation)],
									(TBItem)toolBox.allItems[typeof (QuicktimeMovie)],
									(TBItem)toolBox.allItems[typeof (VideoTexture)]};
						}
					}
				}

				
				// Registered derivates come back in the order they were resolved.
				return (TBItem[])derivates.ToArray(typeof(TBItem));
			}

			ArrayList children;
			public bool HasChildren
			{
				get
				{
					return children != null ? children.Count > 0 : false;
				}
			}
			public TBItem[] GetChildren()
			{
				if(children == null)
					return new TBItem[0];

				return (TBItem[])children.ToArray(typeof(TBItem));
			}

			/// <summary>
			/// With derivates, the user picks the type in a dialog, which can go several levels
			/// deep. Otherwise the item's own type and default name are used.
			/// </summary>
			public Type GetTypeToUse(out string defaultName)
			{
				if(HasDerivates)
				{
					return toolBox.GetTypeToUse(this, out defaultName);
				}
				else
				{
					defaultName = this.defaultName;
					return ItemType;
				}
			}
			public IVComponent CreateInstance(Guid family, VSite site, IVContainer containerForNames)
			{
				string defaultName;
				Type defaultType = GetTypeToUse(out defaultName);

				// A '*' in the default name becomes the first free number in the container. For
				// "Light*" with Light1 and Light2 taken, the tries are Light1, Light2, and then
				// Light3 is chosen. Without a container the '*' is removed, giving "Light".
				if(defaultName != null && defaultName.IndexOf('*') >= 0)
				{
					if(containerForNames != null)
					{
						int cnt = 1;
						while(true)
						{
							string s = defaultName.Replace("*", cnt.ToString());
							if(containerForNames.Components[s] == null)
							{
								defaultName = s;
								break;
							}
							cnt++;
						}
					}
					else
					{
						defaultName = defaultName.Replace("*","");
					}
				}

				// Create Instance of Component
				IVComponent newComp = null;
				// defaultType is null when the chooser was cancelled, and the method then returns
				// null.
				object[] creatorAtt = defaultType == null ? null : defaultType.GetCustomAttributes(typeof(CreatorAttribute), true); 
				if(creatorAtt != null && creatorAtt.Length > 0)
				{
					{
						try
						{
							string typeName = ((CreatorAttribute)creatorAtt[0]).EditorBaseTypeName;
							Type t = Type.GetType(typeName);
							// A creator is used only when EditorBaseTypeName resolves to
							// IComponentCreator. It receives the main form, type, site, name and
							// family.
							if(t == typeof (Zalrafen.Designer.Shared.IComponentCreator))
							{
								IComponentCreator scc = ((CreatorAttribute)creatorAtt[0]).CreateInstance() as IComponentCreator;
								newComp = scc.CreateInstance(Global.Mainform, defaultType, site, defaultName, family);
								VComponentDT.SetFamily(newComp, family);
								return newComp;
							}
						}
						catch(Exception ex)
						{
							// On failure the error is logged and plain construction below is tried
							// instead.
							VLog.Error("TB", "Error invoking ComponentCreator", ex, VPopup._Critical);
						}
					}
				}
				
				if(defaultType != null)
				{
					// The type must have a constructor taking a site and a name.
					newComp = (IVComponent)Activator.CreateInstance(defaultType, new object[] {site, defaultName});
					VComponentDT.SetFamily(newComp, family);
				}
				return newComp;
			}

			public void AddChild(TBItem child)
			{
				if(this.children == null)
					this.children = new ArrayList();
				this.children.Add(child);
			}

			public void AddDerivate(TBItem derivate)
			{
				if(this.derivates == null)
					this.derivates = new ArrayList();
				this.derivates.Add(derivate);
			}

			public TBItem(VToolBox toolBox, Type t, VToolBoxItemAttribute tbAttr)
			{
				this.tbAttr = tbAttr;

				this.toolBox = toolBox;
				this.itemType = t;

				if(!typeof(VLinkable).IsAssignableFrom(t))
					this.ForeColor = Color.FromArgb(245,123,33);

				// DefaultName later falls back to Text when this is null.
				this.defaultName = tbAttr.DefaultName;

				// Description
				description = ((DescriptionAttribute)TypeDescriptor.GetAttributes(t)[typeof(DescriptionAttribute)]).Description;

				this.Text = tbAttr.Name;
				this.browsable = ((BrowsableAttribute)TypeDescriptor.GetAttributes(t)[typeof(BrowsableAttribute)]).Browsable;

				EditorBrowsableAttribute ebAtt = (EditorBrowsableAttribute)TypeDescriptor.GetAttributes(t)[typeof(EditorBrowsableAttribute)];
				// EditorBrowsableAttribute has no default instance, so its absence is checked
				// explicitly and treated as Always.
				this.editorBrowsable = ebAtt == null ? EditorBrowsableState.Always : ebAtt.State;

				// Dynamic Help
				this.dynamicHelp = (VDynamicHelpAttribute)TypeDescriptor.GetAttributes(t)[typeof(VDynamicHelpAttribute)];

				// DHint
				DynamicHintTagAttribute dhAtt = (DynamicHintTagAttribute)TypeDescriptor.GetAttributes(t)[typeof(DynamicHintTagAttribute)];
				if(dhAtt != null)
					dhTag = dhAtt.Tag;
				else
					dhTag = t.FullName;

				// Sort
				SortAttribute sortAtt = (SortAttribute)TypeDescriptor.GetAttributes(t)[typeof(SortAttribute)];
				// Types without a SortAttribute get 9999999 and sort after items with explicit
				// values.
				this.sort = sortAtt != null ? sortAtt.Value : 9999999;
			}

			/// <summary>
			/// In list mode the name is already visible, so only the description is shown; in other
			/// modes the name comes first. Notes about children and about disabled,
			/// professional-only items are appended on new lines. The result can be null.
			/// </summary>
			public override string GetItemToolTip(VListViewMode viewMode)
			{
				string temp = null;
				if( (viewMode & VListViewMode.List) != 0)
				{
					if(this.description != null && this.description.Length > 0) 
						temp = this.description;
					else 
						temp = null;
				}
				else
				{
					if(this.description != null && this.description.Length > 0) 
						temp = this.Text + "\n" + this.description;
					else 
						temp = this.Text;
				}

				if(this.HasChildren)
				{
					if(temp == null) temp = "";
					else temp += "\n";
					temp += "(Press right mouse button to display child components)";
				}

				if(!Enabled)
				{
					if(temp == null) temp = "";
					else temp += "\n";

					// Enabled was set from the edition check in AddItem(Type).
					temp += Mainform.ONLY_PRO;
				}

				return temp;
			}
		}
		#endregion

		/// <summary>
		/// Pending links are resolved only after every type has been added, so a base or parent
		/// that appears later in the assembly still resolves. Links still unresolved stay pending
		/// for later assemblies.
		/// </summary>
		public void AddAssembly(System.Reflection.Assembly ass)
		{
			foreach(Type t in ass.GetTypes())
			{
				if(typeof(VComponent).IsAssignableFrom(t))
					AddItem(t);
			}

			UpdatePendingDerivates();
		}

		public void UpdatePendingDerivates()
		{
			// Walks backwards so that RemoveAt does not shift entries that have not been visited
			// yet.
			for(int i=pendingDerivates.Count-1; i>=0; i--)
			{
				TBItem derivate = (TBItem)pendingDerivates[i];
				TBItem baseParent = (TBItem)allItems[derivate.ToolBoxItemAttribute.BaseItem];
				if(baseParent != null)
				{
					baseParent.AddDerivate(derivate);
					pendingDerivates.RemoveAt(i);
				}
			}

			for(int i=pendingChildren.Count-1; i>=0; i--)
			{
				TBItem child = (TBItem)pendingChildren[i];
				TBItem parent = (TBItem)allItems[child.ToolBoxItemAttribute.ParentItem];
				if(parent != null)
				{
					parent.AddChild(child);
					pendingChildren.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Sorts the items in the toolbox
		/// </summary>
		public void Sort()
		{
			// Orders each page's list by TBItem.CompareTo.
			foreach(TabPage p in pages.Values)
			{
				((TBListView)p.Controls[0]).Items.Sort();
			}
		}

		/// <summary>
		/// Adds the item to the appropriate category pages
		/// </summary>
		/// <param name="t"></param>
		public void AddItem(Type t)
		{
			VToolBoxItemAttribute tbAttr = GetToolBoxItemAttribute(t);
			// Types without a toolbox attribute, or with IsToolBoxItem false, are ignored.
			if(tbAttr == null || tbAttr.IsToolBoxItem == false)
				return;

			EditionBrowsableAttribute editionAttr = (EditionBrowsableAttribute)TypeDescriptor.GetAttributes(t)[typeof(EditionBrowsableAttribute)];
			// A type restricted to another edition is still added, but disabled, and its tooltip
			// then shows the professional-only note.
			if((editionAttr != null) && (editionAttr.Equals(LicInfo.EditionBrowsable) == false))
			{
				AddItem(t, tbAttr, false);
			}
			else
			{
				AddItem(t, tbAttr, true);
			}
		}

		/// <summary>
		/// Actually adds the item, use from either AddItem methods
		/// </summary>
		/// <param name="t"></param>
		/// <param name="tbAttr"></param>
		/// <param name="enabled"></param>
		private void AddItem(Type t, VToolBoxItemAttribute tbAttr, bool enabled)
		{
			// In case this is a base item ....
			if(tbAttr.HasBaseItem || tbAttr.HasParentItem)
			{
				TBItem derivate = new TBItem(this, t, tbAttr);
				derivate.Enabled = enabled;
				if(this.showAdvanced || derivate.EditorBrowsable != EditorBrowsableState.Advanced)
				{
					if(derivate.Browsable)
					{
						// Hashtable.Add throws on a duplicate key, so each type can be registered
						// only once between calls to Clear.
						allItems.Add(t, derivate);
						if(tbAttr.HasBaseItem)
							pendingDerivates.Add(derivate);

						if(tbAttr.HasParentItem)
							pendingChildren.Add(derivate);
					}
				}
			}
			else
			{
				TBItem tbItem = new TBItem(this, t, tbAttr);
                tbItem.Enabled = enabled;

				// hide invisible stuff
				if(!tbItem.Browsable)
				{
					// Non-browsable types stay available for lookup and creation but are placed on
					// no page.
					allItems.Add(t, tbItem);
					return;
				}

				if(this.showAdvanced || tbItem.EditorBrowsable != EditorBrowsableState.Advanced)
				{
					allItems.Add(t, tbItem);

					// Default category
					var mdi = GetMetaData(t);
					// The category comes from metadata first, then VCategoryAttribute, then
					// CategoryAttribute.
					CategoryAttribute cat = mdi != null && mdi.Category != null ? new CategoryAttribute(mdi.Category) : (CategoryAttribute)TypeDescriptor.GetAttributes(t)[typeof(VCategoryAttribute)];
					if(cat == null)
						cat = (CategoryAttribute)TypeDescriptor.GetAttributes(t)[typeof(CategoryAttribute)];

					TabPage page = (TabPage)pages[cat.Category];
					// The first item of a new category creates its page with a filling TBListView
					// and registers the page in pages and in the tab control.
					if(page == null)
					{
						page = new CategoryPage(cat.Category);
						SetPageImage((CategoryPage)page, cat.Category);

						page.BackColor = ZalrafenStyle.TabPageBackground;
						TBListView tlv = new TBListView(this, page, true);
						page.Controls.Add(tlv);
						tlv.Dock = DockStyle.Fill;

						tlv.BackColor = Color.Transparent;

						pages.Add(cat.Category, page);
						tabControl.TabPages.Add(page);
						// Keeps the toolbar buttons in line with whichever page is selected.
						UpdateButtons();
					}

					TBListView lv = (TBListView)page.Controls[0];
                    lv.AddItem(tbItem);
				}
			}
		}


		/// <summary>
		/// Returns the type to use for the given ToolBoxItem.
		/// </summary>
		/// <returns></returns>
		public Type GetTypeToUse(TBItem tbItem, out string defaultName)
		{
			// One chooser form is created and reused for derivate and child dialogs.
			if(derivateForm == null)
				derivateForm = new ToolBoxDerivateForm(this);

			TBItem derivate = derivateForm.ShowDialog(tbItem.GetDerivates(), false, null);
			if(derivate != null)
			{
				if(derivate.HasDerivates)
				{
					// A chosen derivate that has its own derivates opens another chooser level.
					return GetTypeToUse(derivate, out defaultName);
				}
				else
				{
					defaultName = derivate.DefaultName;
					return derivate.ItemType;
				}
			}
			else
			{
				// A cancelled chooser gives a null type and a null name.
				defaultName = null;
				return null;
			}
		}

		ToolBoxDerivateForm derivateForm;
		/// <summary>
		/// Shows the parent's children; picking a child that has children of its own opens the next
		/// level, and any other result ends the loop.
		/// </summary>
		internal void DisplayChildren(TBItem parent, Control dragDropControl)
		{
			if(derivateForm == null)
				derivateForm = new ToolBoxDerivateForm(this);

			TBItem tmpParent = parent;
			while(true)
			{
				TBItem child = derivateForm.ShowDialog(tmpParent.GetChildren(), true, dragDropControl);
				if(child != null && child.HasChildren)
				{
					tmpParent = child;
					continue;
				}
				else break; // while
			} // while
		}

        #region Button Callbacks
		/// <summary>
		/// Keeps the toolbar in step with the newly selected page.
		/// </summary>
		private void tabControl1_SelectedPageChanged(object sender, EventArgs e)
		{
			UpdateButtons();
		}
		/// <summary>
		/// Toggles the clicked button and rebuilds the selected list's mode from the Large and List
		/// buttons. Alignment is TopDown when the align button is checked and TopRight otherwise.
		/// Nothing changes when no page is selected.
		/// </summary>
		private void toolView_Click(object sender, EventArgs e)
		{
			TBListView lv = tabControl.SelectedPage != null ? (TBListView)tabControl.SelectedPage.Controls[0] : null; 
			if(lv != null)
			{
				if(sender == toolLarge)
					toolLarge.Checked = !toolLarge.Checked;
				
				if(sender == toolList)
					toolList.Checked = !toolList.Checked;

				if(sender == toolAlign)
					toolAlign.Checked = !toolAlign.Checked;

				VListViewMode mode = 0;

				if(toolLarge.Checked)
					mode |= VListViewMode.Large;

				if(toolList.Checked)
					mode |= VListViewMode.List;

				lv.ViewMode = mode;
				lv.Alignment = toolAlign.Checked ? VListViewAlignment.TopDown : VListViewAlignment.TopRight;
			}
		}

		/// <summary>
		/// Reads back the same mapping that toolView_Click and Save use; with no selected page, all
		/// buttons are cleared.
		/// </summary>
		private void UpdateButtons()
		{
			TBListView lv = tabControl.SelectedPage != null ? (TBListView)tabControl.SelectedPage.Controls[0] : null;
			toolLarge.Checked = lv != null ? (lv.ViewMode & VListViewMode.Large) != 0 : false;
			toolList.Checked = lv != null ? (lv.ViewMode & VListViewMode.List) != 0 : false;

			toolAlign.Checked = lv != null ? lv.Alignment == VListViewAlignment.TopDown : false;
		}
        #endregion
		#region Dispose
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VToolBox));
			this.nonAdvancedLabel = new System.Windows.Forms.Label();
			this.tabControl = new TD.SandDock.TabControl();
			this.toolStrip = new System.Windows.Forms.ToolStrip();
			this.toolLarge = new System.Windows.Forms.ToolStripButton();
			this.toolList = new System.Windows.Forms.ToolStripButton();
			this.toolAlign = new System.Windows.Forms.ToolStripButton();
			this.toolStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// nonAdvancedLabel
			// 
			this.nonAdvancedLabel.AutoSize = true;
			this.nonAdvancedLabel.BackColor = System.Drawing.Color.Transparent;
			this.nonAdvancedLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.nonAdvancedLabel.Location = new System.Drawing.Point(0, 307);
			this.nonAdvancedLabel.Name = "nonAdvancedLabel";
			this.nonAdvancedLabel.Size = new System.Drawing.Size(476, 13);
			this.nonAdvancedLabel.TabIndex = 5;
			this.nonAdvancedLabel.Text = "Toolbox is currently filtered. Reveal advanced nodes by accessing Tools/Options in" +
				" the main menu.";
			this.nonAdvancedLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// tabControl
			// 
			this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl.Location = new System.Drawing.Point(24, 0);
			this.tabControl.Name = "tabControl";
			this.tabControl.Renderer = new TD.SandDock.Rendering.WhidbeyRenderer();
			this.tabControl.Size = new System.Drawing.Size(608, 307);
			this.tabControl.TabIndex = 6;
			this.tabControl.TabLayout = TD.SandDock.TabLayout.MultiLine;
			this.tabControl.SelectedPageChanged += new System.EventHandler(this.tabControl1_SelectedPageChanged);
			// 
			// toolStrip
			// 
			this.toolStrip.Dock = System.Windows.Forms.DockStyle.Left;
			this.toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolLarge,
            this.toolList,
            this.toolAlign});
			this.toolStrip.Location = new System.Drawing.Point(0, 0);
			this.toolStrip.Name = "toolStrip";
			this.toolStrip.Size = new System.Drawing.Size(24, 307);
			this.toolStrip.TabIndex = 7;
			this.toolStrip.Text = "toolStrip1";
			// 
			// toolLarge
			// 
			this.toolLarge.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolLarge.Image = ((System.Drawing.Image)(resources.GetObject("toolLarge.Image")));
			this.toolLarge.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolLarge.Name = "toolLarge";
			this.toolLarge.Size = new System.Drawing.Size(21, 20);
			this.toolLarge.Text = "Large Icons";
			this.toolLarge.Click += new System.EventHandler(this.toolView_Click);
			// 
			// toolList
			// 
			this.toolList.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolList.Image = ((System.Drawing.Image)(resources.GetObject("toolList.Image")));
			this.toolList.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolList.Name = "toolList";
			this.toolList.Size = new System.Drawing.Size(21, 20);
			this.toolList.Text = "View List";
			this.toolList.Click += new System.EventHandler(this.toolView_Click);
			// 
			// toolAlign
			// 
			this.toolAlign.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolAlign.Image = ((System.Drawing.Image)(resources.GetObject("toolAlign.Image")));
			this.toolAlign.ImageTransparentColor = System.Drawing.Color.Magenta;
			this.toolAlign.Name = "toolAlign";
			this.toolAlign.Size = new System.Drawing.Size(21, 20);
			this.toolAlign.Text = "Arrange Top-Down";
			this.toolAlign.Click += new System.EventHandler(this.toolView_Click);
			// 
			// VToolBox
			// 
			this.Controls.Add(this.tabControl);
			this.Controls.Add(this.toolStrip);
			this.Controls.Add(this.nonAdvancedLabel);
			this.Name = "VToolBox";
			this.Size = new System.Drawing.Size(632, 320);
			this.toolStrip.ResumeLayout(false);
			this.toolStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void bi_Unselected(object sender, EventArgs e)
		{
			VDesigner.DynamicHint.Clear();
		}
		/// <summary>
		/// The hint key is "Toolbox." followed by the bar item's ID; for any other sender the hint
		/// is cleared.
		/// </summary>
		private void bi_Selected(object sender, EventArgs e)
		{
			BarItem bi = sender as BarItem;
			if(bi != null)
			{
				VDesigner.DynamicHint.SetHint("Toolbox." + bi.ID);
			}
			else
				VDesigner.DynamicHint.Clear();
		}
    }
}
