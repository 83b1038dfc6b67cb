/*
 * Models one menu or toolbar item as a designer-aware component that stores its caption, ID,
 * image, shortcut, merge and flag settings and reports each real change through OnPropertyChanged
 * so hosts can repaint or re-layout. Boolean settings share one bit-packed state field read and
 * written through GetState and SetState. The Manager setter keeps the owning manager's Items
 * collection in sync, and while a manager is attached the Text, ID and CategoryIndex setters ask
 * it whether an ID is valid before storing one. Perform* methods are the entry points for user
 * actions: they apply customization and enabled gating, then call the protected dispatchers that
 * raise the events. Setting UpdateUIOnAppIdle subscribes to Application.Idle and Dispose
 * unsubscribes; serialization writes twelve values and replays them through the same setters.
 */
namespace Syncfusion.Windows.Forms.Tools.XPMenus
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.Text;
    using System.Runtime.Serialization;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Windows.Forms;
    using Syncfusion;
    using Syncfusion.ComponentModel;
    using Syncfusion.Documentation;
    using Syncfusion.Windows.Forms;
    using Syncfusion.Windows.Forms.Design;    
    using Syncfusion.Windows.Forms.Tools.Design;

    [Serializable]
    [DesignTimeVisible(false)]
	[ToolboxItem(false)]
    [Designer(typeof(BarItemDesigner))]
    public class BarItem : Component, IChangeNotifyingItem, ICloneable, IDataBindingSupport, ICustomTypeDescriptor, ISerializable
    {
		/// <summary>
		/// Each flag is a distinct bit in state, so GetState and SetState can test and flip one
		/// without touching the others. Disabled and not-recently-used are stored inverted, so the
		/// zero state that Init writes means enabled, unchecked and recently used.
		/// </summary>
		internal const int STATE_MDILIST	= 0x00000008;
		internal const int STATE_CHECKED	= 0x00000004;
		internal const int STATE_DISABLED	= 0x00000010;
		internal const int STATE_VISIBLE	= 0x00000020;
		internal const int STATE_ISNOT_RECENTLYUSEDITEM	= 0x00000080;

		/// <summary>
		/// OR of the five flag bits, 0x08|0x04|0x10|0x20|0x80 = 0xBC.
		/// </summary>
		internal const int STATE_CLONE_MASK = STATE_CHECKED 
										| STATE_DISABLED
										| STATE_VISIBLE
										| STATE_MDILIST
										| STATE_ISNOT_RECENTLYUSEDITEM;

        // we're supposed to be serializable
        private PaintStyle paintStyle = PaintStyle.Default;

		/// <summary>
		/// Backing field for Manager; writing it directly skips the Items add and remove that the
		/// Manager setter performs.
		/// </summary>
		internal BarManager barManager = null;

		/// <summary>
		/// -1 is the initial value and matches the DefaultValue attribute on ImageIndex.
		/// </summary>
		private int				imageIndex = -1;		

		/// <summary>
		/// Bit set of the STATE_* flags; only GetState and SetState read or change it.
		/// </summary>
		private int		state;
		private Shortcut		shortcut;
		private MenuMerge		mergeType;
		private int				mergeOrder;
		private object tag;

		private EventHandler		onClick;
		private EventHandler		onSelect;
		private EventHandler		onUnselect;       
		private SyncfusionPropertyChangedEventHandler		onPropertyChanged;
		private DrawToolbarItemEventHandler onDrawToolbarItem;
		private ContainmentChangedEventHandler		onContainmentChanged;
		private CanDropEventHandler	onCanDragDrop;                

		private EventHandler				onUpdateUI;
		private ProvideFontInfoEventHandler onProvideFontInfo;

		private string						text = string.Empty;
		private string						id = string.Empty;
		private int							categoryIndex = -1;
		/// <summary>
		/// Null means no custom text, so ShortcutText falls back to text derived from the Shortcut
		/// value.
		/// </summary>
		private string						shortcutText = null;
		/// <summary>
		/// Null means the ImageList getter falls back to the manager's list; largeImageList follows
		/// the same rule for LargeImageList.
		/// </summary>
		private ImageList					imageList = null;
		private ImageList					largeImageList = null;
		private string						tooltip = string.Empty;
		private bool						customizable = true;
		/// <summary>
		/// True only while OnIdle is subscribed to Application.Idle, because the UpdateUIOnAppIdle
		/// setter adds and removes the handler only when this value flips.
		/// </summary>
		private bool						m_uiUpdateOnAppIdle = false;
		private bool						m_bDrawImageMirrored = false;

		/// <summary>
		/// The shorter constructors all forward to the seven-argument one with MenuMerge.Add, merge
		/// order 0 and no popup or select handlers.
		/// </summary>
		public BarItem()
			:this(MenuMerge.Add,0,Shortcut.None, "", null, null, null)
		{}

		public BarItem(string text)
			:this(MenuMerge.Add,0,Shortcut.None, text, null, null, null)
		{}

		public BarItem(string text, EventHandler onClick)
			:this(MenuMerge.Add, 0,Shortcut.None, text, onClick, null, null)
		{}

		public BarItem(string text, EventHandler onClick, Shortcut shortcut)
			:this(MenuMerge.Add, 0,shortcut, text, onClick, null, null)
		{}


		public BarItem(MenuMerge mergeType,
						int mergeOrder,
						Shortcut shortcut,
						string text,
						EventHandler onClick,
						EventHandler onPopup,
						EventHandler onSelect)
		{
			Init(mergeType,
				 mergeOrder,
				 shortcut,
				 text,
				 onClick,
				 onPopup,
				 onSelect);
		}

        private void Init(MenuMerge mergeType,
                           int mergeOrder,
                           Shortcut shortcut,
                           string text,
                           EventHandler onClick,
                           EventHandler onPopup,
                           EventHandler onSelect)
        {
            // Zeroing state first makes Enabled and IsRecentlyUsedItem true and Checked false.
            // Visible is then set through its property so the visible bit is the only one raised;
            // no notification reaches anyone yet because no PropertyChanged handler can be
            // attached during construction.
            this.state = 0;
            this.imageIndex = -1;
            this.mergeType = mergeType;
            this.mergeOrder = mergeOrder;
            this.shortcut = shortcut;
            this.text = text;
            // Adding a null handler leaves the delegate field unchanged, so callers may pass null
            // for onClick or onSelect.
            this.onClick += onClick;
            this.onSelect += onSelect;
            this.Visible = true;
            this.paintStyle = PaintStyle.Default;
        }


        protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				// Clears the manager's selection when it points at this item, so the manager does
				// not keep a reference to a disposed item.
				if(Manager != null && Manager.SelectedItem == this)
					Manager.SelectedItem = null;
				// A newly created delegate for the same target and method removes the existing
				// subscription, so disposing stops idle callbacks that UpdateUIOnAppIdle started.
				Application.Idle -= new EventHandler(OnIdle);
			}
			base.Dispose(disposing);
		}

		[DocumentationExcludeAttribute]
		protected System.ComponentModel.Design.ComponentDesigner Designer
		{
			get
			{
				// Looks up the designer host service through the component's site and asks it for
				// this item's designer.
				return (GetService(typeof(IDesignerHost)) as IDesignerHost).GetDesigner(this) as ComponentDesigner;
			}
		}


		[DocumentationExcludeAttribute]
		protected bool GetState(int flag)
		{
			// Any overlapping bit counts as set. Example: state 0x24 (visible and checked) with
			// flag 0x10 gives 0, so false; with flag 0x04 it gives 4, so true.
			return ((state & flag) > 0);
		}
		
		[DocumentationExcludeAttribute]
		protected bool SetState(int flag, bool value)
		{
			// Returns true only when the bit actually changes, which is how property setters
			// decide whether to raise a notification.
			if (GetState(flag) != value)
			{
				if (value)
					state |= flag;
				else
					state &= ~flag;

				return true;
			}

			return false;
		}

		//events

		[Category("Action"),Description("Occurs when the menu item is clicked by the user.")]
		public event EventHandler Click
		{
			// Handlers stored here run from OnItemClicked after the manager has been told about
			// the click.
			add
			{
				onClick += value;
			}
			remove
			{
				onClick -= value;
			}
		}

		[Category("Action"), Description("Occurs when the user selects a BarItem during menu navigation using mouse or keyboard.")]
        public event EventHandler Selected
		{
			// OnSelected runs these handlers only for an enabled item, and it sets the manager's
			// SelectedItem only when at least one handler is attached.
			add
			{
				onSelect += value;
			}
			remove
			{
				onSelect -= value;
			}
		}

		[Category("Action"), Description("Occurs when the item has be unselected during user navigation via mouse or keyboard.")]
        public event EventHandler Unselected
		{
			// OnUnselected runs these handlers only for an enabled item and clears the manager's
			// SelectedItem only when at least one handler is attached.
			add
			{
				onUnselect += value;
			}
			remove
			{
				onUnselect -= value;
			}
		}

		[Category("Property Changed"), Description("Occurs when a Property's value changes in this object.")]
        public event SyncfusionPropertyChangedEventHandler PropertyChanged
		{
			// Raised by setters only on an actual change; the args carry an effect of None, Layout
			// or Paint and, for a few properties, the old and new values.
			add
			{
				onPropertyChanged += value;
			}
			remove
			{
				onPropertyChanged -= value;
			}
		}

		[Browsable(false),DocumentationExcludeAttribute]
		public event DrawToolbarItemEventHandler DrawToolbarItem
		{
			// OnDrawToolbarItem returns true whenever any handler is attached, and false
			// otherwise.
			add
			{
				onDrawToolbarItem += value;
			}
			remove
			{
				onDrawToolbarItem -= value;
			}
		}

		[Category("Layout"),Description("Occurs when a BarItem gets added to or removed from a ParentBarItem or Bar.")]
        public event ContainmentChangedEventHandler ContainmentChanged
		{
			// Raised only through OnContainmentChanged, which callers outside this class invoke.
			add
			{
				onContainmentChanged += value;
			}
			remove
			{
				onContainmentChanged -= value;
			}
		}

		[Category("Drag Drop"), Description("Occurs when a BarItem gets dragged over a ParentBarItem or Bar during user-customization.")]
        public event CanDropEventHandler CanDragDrop
		{
			// Raised only through OnCanDragDrop, which forwards the caller's args to the handlers.
			add
			{
				onCanDragDrop += value;
			}
			remove
			{
				onCanDragDrop -= value;
			}
		}

		[Category("Appearance"),Description("Occurs when the BarItem.UpdateUIOnAppIdle or BarManager.UpdateUIMFCStyle flag is set to true.")]
		public event EventHandler UpdateUI
		{
			// Fired by OnIdle on each idle pass while UpdateUIOnAppIdle is true, and on demand by
			// PerformUpdateUI.
			add
			{
				onUpdateUI += value;
			}
			remove
			{
				onUpdateUI -= value;
			}
		}

        [Category("Appearance"), Description("Lets you provide a custom font for this bar item.")]
        public event ProvideFontInfoEventHandler ProvideFontInfo
        {
            add
            {
                // Raised only through OnProvideFontInfo, which passes the caller's args to the
                // handlers.
                onProvideFontInfo += value;
            }
            remove
            {
                onProvideFontInfo -= value;
            }
        }

        // properties
        [Description("Indicates the behavior of this bar item when its bar is merged with another."),
        DefaultValue(MenuMerge.Add),
        Category("Appearance")]
        public virtual MenuMerge MergeType
        {
            get
            {
                return this.mergeType;
            }
            set
            {
                // Merge settings report effect None, unlike PaintStyle, Text and Visible, which
                // report Layout.
                if (this.mergeType != value)
                {
                    this.mergeType = value;
                    this.OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.None, "MergeType", null, null));
                }
            }
        }

		[DefaultValue(true)]
		[Category("Behavior"),Description("Specifies whether or not this item will participate in user customization.")]
        public virtual bool Customizable
		{
			get
			{
				return customizable;
			}
			set
			{
				// Notifies only when the value actually changes.
				if(customizable != value)
				{
					customizable = value;
					OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.None,"MergeType",null,null));
				}
			}
		}

        [Category("Appearance"),
        DefaultValue(0),
        Description("Gets or sets a value indicating the relative position of the menu item when it is merged with another.")]
        public virtual int MergeOrder
        {
            get
            {
                return this.mergeOrder;
            }
            set
            {
                if (this.mergeOrder != value)
                {
                    this.mergeOrder = value;
                    this.OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.None, "MergeOrder", null, null));
                }
            }
        }

        [Description("Indicates the painting style when placed in a menu or toolbar."),
        DefaultValue(PaintStyle.Default),
        Category("Appearance"),
        Localizable(true)
        ]
        public virtual PaintStyle PaintStyle
        {
            get
            {
                return this.paintStyle;
            }
            set
            {
                if (this.paintStyle != value)
                {
                    this.paintStyle = value;
                    // Reports a Layout effect because the painting style takes part in layout.
                    this.OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.Layout, "PaintStyle", null, null));
                }
            }
        }

        [Category("Appearance")]
        [DefaultValue(true)]
        [Description("Gets or sets a value indicating whether the menu item is enabled.")]
        [Localizable(true)]
        public virtual bool Enabled
        {
            get
            {
                return !GetState(STATE_DISABLED);
            }
            set
            {
                // Stored inverted: enabling clears the disabled bit. SetState returns false for a
                // no-op, so setting the same value twice raises nothing.
                if (SetState(STATE_DISABLED, !value))
                    OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.None, "Enabled", null, null));
            }
        }

		[DefaultValue(false)]
		[Category("Appearance"),Description("Determines whether the BarItem should be drawn with a Checked appearance.")]
		public virtual bool Checked
		{
			get
			{
			    return GetState(STATE_CHECKED);
			}
			set
			{
			    // Notifies with a Layout effect only when the checked bit actually flips.
			    if (SetState(STATE_CHECKED, value))
			        OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.Layout, "Checked", null, null));
			}
		}

        [TypeConverter(typeof(ImageIndexConverter))]
        [DefaultValue(-1)]
		[Category("Appearance")]
		[Editor(typeof(ImageIndexEditor), typeof(System.Drawing.Design.UITypeEditor))]
        [Description("Gets or sets the index value of the image displayed in the BarItem.")]
		[Localizable(true)]
		public virtual int ImageIndex
		{
			get
			{
			    return imageIndex;		 
			}
			set
			{
			    // Any integer is stored as given; the getter does not compare it with the image
			    // list.
			    if (imageIndex != value)
			    {
			        imageIndex = value;   
			        OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.None, "ImageIndex", null, null));
			    }
			}
		}

		[Category("Appearance"),Description("ImageList to use when the BarManager is in LargeIcons mode.")]
		public virtual ImageList LargeImageList
		{
			get
			{
			    // An item-level list takes precedence; otherwise the manager's large list is
			    // returned, and null when there is neither.
			    if (largeImageList != null)
			        return largeImageList;
			    if (barManager != null)
			        return barManager.LargeImageList;
			    return null;
			}
			set
			{
				largeImageList = value;
			}
		}

		private bool ShouldSerializeLargeImageList()
		{
			// Persists the list only when it was set on the item and differs from the manager's.
			// Example: an item showing the manager's list returns false, so no duplicate reference
			// is written.
			if(largeImageList == null || (barManager != null && barManager.LargeImageList == largeImageList))
				return false;
			return true;
		}

		private void ResetLargeImageList()
		{
			// Clearing the field makes the getter fall back to the manager's list again.
			largeImageList = null;
		}

		[Category("Appearance"),Description("Gets or sets the ImageList that contains the images to display in the Label control.")]
		public virtual ImageList ImageList
		{
			get
			{
			    // Same fallback as LargeImageList: item list, then manager list, then null. The
			    // setter raises no property-changed notification.
			    if (imageList != null)
			        return imageList;
			    if (barManager != null)
			        return barManager.ImageList;
			    return null;
			}
			set
			{
				imageList = value;
			}
		}

		private bool ShouldSerializeImageList()
		{
			// Skips persisting a list that is null or the same instance the manager already
			// provides.
			if(imageList == null || (barManager != null && barManager.ImageList == imageList))
				return false;
			return true;
		}

		private void ResetImageList()
		{
			imageList = null;
		}

		[DefaultValue(true)]
		[Description("Changes the BarItems visibility when placed in a menu or toolbar.")]
		[Category("Appearance")]
		[Localizable(true)]
		public virtual bool Visible
		{
			get
			{
			    return GetState(STATE_VISIBLE);
			}
			set
			{
			    // Notifies with a Layout effect only on an actual change of the visible bit.
			    if (SetState(STATE_VISIBLE, value))
			        OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.Layout, "Visible", null, null));
			}
		}

		[TypeConverter(typeof(StringConverter))]
		[Description("An object that contains data about this BarItem.")]
		[Category("Misc")]
		[DefaultValue(null)]
		public virtual object Tag
		{
			get
			{
				return tag;
			}
			set
			{
				// Stored as given, with no notification.
				tag = value;
			}
		}
		[Category("Appearance"),
        Description("The BarItem's caption."),
        Localizable(true),
        MergableProperty(false),
        Bindable(BindableSupport.Yes),
        DefaultValue("")]
		public virtual string Text
		{
			get
			{
				return text;
			}
			set
			{
				// Only a real change updates the ID and notifies. Because ID is assigned first,
				// its Paint notification fires before the Layout notification for Text.
				if(text != value)
				{
					text = value;
					if(this.barManager != null)
					{
						if(ID == string.Empty || IDGenerator.IsAutoGeneratedID(ID))
						{
							string newid = text;
							// Starts from the caption and asks IDGenerator for successive
							// candidates until the manager accepts one. Example: text "Open" when
							// "Open" is already taken moves on to the next generated candidate
							// until it is valid.
							while(!barManager.Items.IsValidItemID(this,newid))
							{
								newid = IDGenerator.GetNextID(newid);
							}
							ID = newid;
						}
					}
					else if(ID == string.Empty && value != string.Empty)
					{
						ID = text;
					}
					OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.Layout,"Text",null, null));
				}
			}
		}

		[Category("ID"),
        MergableProperty(false), 
        Description("The BarItem's ID.")]
		public virtual string ID
		{
			get
			{
				return id;
			}
			set
			{
				if(id != value)
				{
						// With a manager, a rejected ID shows a message and returns, leaving the
						// old ID in place; without a manager any value is accepted.
						if(this.barManager != null && 
							!barManager.Items.IsValidItemID(this,value))
						{
							// The design-time message uses fixed text, while the runtime message
							// comes from a resource string formatted with the rejected value.
							if(barManager.DesignMode)
								MessageBox.Show(@"ID Update Failed. A BarItem with the same ID value already exists in the BarManager. Set the ID value of this BarItem to be unique.");
							else
								MessageBox.Show(SR.GetString("DuplicateNameWarning", value));
							return;
						}

					id = value;
					// Reports a Paint effect, unlike Text, which reports Layout.
					OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.Paint,"ID",null, null));
				}
			}
		}

		[Category("Appearance"),
         Description("The BarItem's tooltip."),
         Localizable(true),
        MergableProperty(false), 
        DefaultValue(""),
        Bindable(BindableSupport.Yes)]
		public virtual string Tooltip
		{
			get
			{
				return tooltip;
			}
			set
			{
				// Stored without notification.
				tooltip = value;
			}
		}

		[Category("ID"),Description("The Category under which this BarItem will be listed in the Customization Dialog.")]
		public virtual int CategoryIndex
		{
			get
			{
				return categoryIndex;
			}
			set
			{
				if(categoryIndex != value)
				{
					// Only an upper bound is checked: with 3 categories, 3 and above are rejected
					// and 2 is accepted. The message appears only at design time; at run time the
					// value is dropped silently.
					if(barManager != null && 
					   (barManager.Categories.Count <= value) )
					{
						if(barManager.DesignMode)
							MessageBox.Show("Category Update Failed. The new value exceeded the available Categories count. Please specify a value less than "+barManager.Categories.Count);
						return;
					}
					int oldvalue = categoryIndex;
					categoryIndex = value;
					// When an item first gets a category (moving from -1), its current ID is made
					// valid in the manager; if the ID is already valid the loop does not run and
					// assigning the same ID is a no-op.
					if((categoryIndex != -1) && (oldvalue == -1) && (barManager != null))
					{
						string newid = ID;
						while(!barManager.Items.IsValidItemID(this,newid))
						{
							newid = IDGenerator.GetNextID(newid);
						}
						ID = newid;
					}
					OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.Layout,"CategoryIndex",null,null));
				}
			}
		}

        [Description("Indicates the shortcut key associated with the menu item."),
        DefaultValue(Shortcut.None),
        Category("Behavior"),
        Localizable(true)]
        public virtual Shortcut Shortcut
        {
            get
            {
                return this.shortcut;
            }
            set
            {
                if (this.shortcut != value)
                {
                    // The old value is kept so the notification can carry both old and new
                    // shortcuts.
                    Shortcut oldShortcut = this.shortcut;
                    this.shortcut = value;

                    // Clearing the shortcut also discards any custom text, so ShortcutText returns
                    // empty instead of stale text.
                    if (this.shortcut == Shortcut.None)
                        this.shortcutText = null;

                    this.OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.None, "Shortcut", oldShortcut, this.shortcut));
                }
            }
        }

		[Category("Behavior"),
         Localizable(true),
        Description("Specifies the custom shortcut text to be used in the display.")]
		public virtual string ShortcutText
		{
			get
			{
				// Custom text wins; otherwise None gives an empty string, and any other shortcut
				// is formatted by the Keys converter from its integer value.
				return shortcutText != null ? shortcutText :
					(Shortcut == Shortcut.None ? string.Empty :
					TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString((int)Shortcut));
			}
			set
			{
				if(this.shortcutText != value)
				{
					this.shortcutText = value;
					OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.None, "ShortcutText", null, null));
				}
			}
		}

		[DocumentationExcludeAttribute]
		public void ResetShortcutText()
		{
			// Null returns the getter to its derived text.
			this.ShortcutText = null;
		}

		[DocumentationExcludeAttribute]
		public bool ShouldSerializeShortcutText()
		{
			// Persists only explicitly set text; derived text is rebuilt from Shortcut on load.
			return (this.shortcutText != null);
		}

        [RefreshProperties(RefreshProperties.All),
        EditorBrowsable(EditorBrowsableState.Never),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
        Category("ID"),
        Description("The BarManager to which this BarItem will be parented to.")]
        public virtual BarManager Manager
        {
            get
            {
                return barManager;
            }
            set
            {
                // Leaving the old manager clears its selection if it points here and removes the
                // item from its Items; joining the new manager adds the item. The IndexOf checks
                // keep it from being added twice or removed when it is absent.
                if (barManager != value)
                {
                    if (barManager != null && barManager.Items.IndexOf(this) != -1)
                    {
                        if (barManager.SelectedItem == this)
                            barManager.SelectedItem = null;
                        barManager.Items.Remove(this);
                    }
                    barManager = value;
                    if (barManager != null && -1 == barManager.Items.IndexOf(this))
                        barManager.Items.Add(this);
                }
            }
        }

		[Description("Indicate whether this bar item will appear in it's	parent's partial menus list."), 
		DefaultValue(true),
		Category("Appearance"),
		Localizable(true)]
		public virtual bool IsRecentlyUsedItem
		{
			get
			{
				return !GetState(STATE_ISNOT_RECENTLYUSEDITEM);
			}
			set
			{
				// Stored inverted, so the default zero state reads as true; notifies with a Layout
				// effect only on a real change.
				if (SetState(STATE_ISNOT_RECENTLYUSEDITEM,!value))
				{
					OnPropertyChanged(new SyncfusionPropertyChangedEventArgs(PropertyChangeEffect.Layout, "IsRecentlyUsedItem", null, null));
				}
			}
		}


        [DefaultValue(false),
        Category("Behavior"),
        Description("Specifies whether the UpdateUI event should be fired in the next Application Idle event.")]
        public bool UpdateUIOnAppIdle
        {
            get
            {
                return m_uiUpdateOnAppIdle;
            }
            set
            {
                // Respond only if the state changed, otherwise ignore
                if (m_uiUpdateOnAppIdle != value)
                {
                    m_uiUpdateOnAppIdle = value;
                    if (m_uiUpdateOnAppIdle)
                        Application.Idle += new EventHandler(OnIdle);
                    else
                        Application.Idle -= new EventHandler(OnIdle);
                }
            }
        }

        [Obsolete("This property is obsolete, please use the UpdateUIOnAppIdle instead."),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
        Browsable(false)]
        public bool UpdateUIRequired
        {
            get
            {
                // Forwards to UpdateUIOnAppIdle, so both names share one subscription.
                return UpdateUIOnAppIdle;
            }
            set
            {
                UpdateUIOnAppIdle = value;
            }
        }

		[DefaultValue(false)]
        [Browsable(false)]

		[Category("Appearance")]
		public bool DrawImageMirrored
		{
			get
			{
				return m_bDrawImageMirrored;
			}
			set
			{
				if( value != m_bDrawImageMirrored)
				{
					m_bDrawImageMirrored = value;
					// Carries the old value, which is simply the negation of the new one for a
					// bool.
					this.OnPropertyChanged( new SyncfusionPropertyChangedEventArgs(
						PropertyChangeEffect.None,"DrawImageMirrored",!value, value));
				}
			}
		}

        private void OnIdle(object sender, EventArgs e)
        {
            // Rechecks the flag, so no UpdateUI fires while the flag is false.
            if (UpdateUIOnAppIdle)
            {
				OnUpdateUI(EventArgs.Empty);
            }
        }

        #region ICloneable Members
        object ICloneable.Clone()
        {
            // The explicit interface member forwards to the virtual Clone, so overrides also apply
            // through ICloneable.
            return Clone();
        }
        #endregion

        public virtual object Clone()
        {
            // Builds a plain BarItem and copies settings into it; handlers, Visible, image lists,
            // Tag, Customizable and Manager are not copied.
            BarItem newMenuItem = new BarItem();
            CopyTo( newMenuItem );
            return newMenuItem;
        }

        public virtual void CopyTo( BarItem barItem )
        {
            // CategoryIndex and Text are set before ID because both can assign an ID; setting ID
            // last leaves the source's ID. Example: source Text "Save", ID "Save1" into a fresh
            // clone with no manager: Text makes the ID "Save", then ID overwrites it with "Save1".
            // If the target has a manager, the manager's ID checks apply to each step.
            barItem.CategoryIndex = this.CategoryIndex;
            barItem.Checked = this.Checked;
            barItem.Enabled = this.Enabled;
            barItem.ImageIndex = this.ImageIndex;
            barItem.MergeOrder = this.MergeOrder;
            barItem.MergeType = this.MergeType;
            barItem.PaintStyle = this.PaintStyle;
            barItem.Shortcut = this.Shortcut;
            barItem.Text = this.Text;
            barItem.Tooltip = this.Tooltip;
            barItem.ID = this.ID;
        }

		#region ISerializable Members
        /// <summary>
        /// Chains to the default constructor for defaults, then applies each entry through the
        /// public setters so their checks and side effects run. Unknown names fall through the
        /// switch and are ignored.
        /// </summary>
        protected BarItem(SerializationInfo info, StreamingContext context) : this() 
        {
            foreach (SerializationEntry entry in info)
            {
                switch (entry.Name)
                {
                    case "CategoryIndex":
                        // Integers and booleans are parsed from their string form, with integers
                        // using the invariant culture.
                        CategoryIndex = int.Parse(entry.Value.ToString(), CultureInfo.InvariantCulture);
                        break;
                    case "Checked":
                        Checked = bool.Parse(entry.Value.ToString());
                        break;
                    case "Enabled":
                        Enabled = bool.Parse(entry.Value.ToString());
                        break;
                    case "ImageIndex":
                        ImageIndex = int.Parse(entry.Value.ToString(), CultureInfo.InvariantCulture);
                        break;
                    case "MergeOrder":
                        MergeOrder = int.Parse(entry.Value.ToString(), CultureInfo.InvariantCulture);
                        break;
                    case "MergeType":
                        MergeType = (MenuMerge)entry.Value;
                        break;
                    case "PaintStyle":
                        PaintStyle = (PaintStyle)entry.Value;
                        break;
                    case "Shortcut":
                        Shortcut = (Shortcut)entry.Value;
                        break;
                    case "Text":
                        Text = (string)entry.Value;
                        break;
                    case "Tooltip":
                        Tooltip = (string)entry.Value;
                        break;
                    case "ID":
                        ID = (string)entry.Value;
                        break;
                    case "Manager":
                        // Goes through the Manager setter, so the item joins that manager's Items
                        // collection. If entries arrive in the order GetObjectData writes them,
                        // Text and ID are applied before a manager exists and skip its uniqueness
                        // checks.
                        Manager = (BarManager)entry.Value;
                        break;
                }
            }
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes the same twelve names the deserialization constructor reads; Visible, Tag,
            // image lists and Customizable are not included.
            info.AddValue("CategoryIndex", CategoryIndex);
            info.AddValue("Checked", Checked);
            info.AddValue("Enabled", Enabled);
            info.AddValue("ImageIndex", ImageIndex);
            info.AddValue("MergeOrder", MergeOrder);
            info.AddValue("MergeType", MergeType);
            info.AddValue("PaintStyle", PaintStyle);
            info.AddValue("Shortcut", Shortcut);
            info.AddValue("Text", Text);
            info.AddValue("Tooltip", Tooltip);
            info.AddValue("ID", ID);
            info.AddValue("Manager", Manager);
        }

		#endregion

        // methods
		/// <summary>
		/// Performs UpdateUI.
		/// </summary>
        public void PerformUpdateUI()
        {
            // Unlike OnIdle, fires UpdateUI whatever the value of UpdateUIOnAppIdle.
            OnUpdateUI(EventArgs.Empty);
		}

		/// <summary>
		/// Performs Click event of this BarItem.
		/// </summary>
        public void PerformClick()
        {
			// The click is recorded for recent-use tracking only outside customization and only
			// when a main frame manager exists; OnItemClicked still runs in every case.
			if(Manager != null && !Manager.Customizing && Manager.MainFrameBarManager != null)
                Manager.MainFrameBarManager.RecordRecentlyUsedItemClicked( this );
			OnItemClicked(EventArgs.Empty);
		}

		/// <summary>
		/// Performs Selected event of this BarItem.
		/// </summary>
        public void PerformSelected()
        {
			// Selection events are suppressed while the manager is customizing; OnSelected also
			// ignores disabled items.
			if (Manager != null && Manager.Customizing) 
				return;

            OnSelected(EventArgs.Empty);
        }

		/// <summary>
		/// Performs Unselected event of this BarItem.
		/// </summary>
        public void PerformUnselected()
        {
			// Same customization gate as PerformSelected, before OnUnselected applies its enabled
			// check.
			if (Manager != null && Manager.Customizing) 
				return;

            OnUnselected(EventArgs.Empty);
        }

        // IDataBindingSupport implementation
        [Browsable(false)]
        [DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden )]
        public new bool DesignMode
        {
            get
            {
                // Exposes the protected Component.DesignMode for IDataBindingSupport;
                // GetProperties also reads it.
                return base.DesignMode;
            }
        }

        [Category("Data"),
        Description("Lets you data-bind certain properties of the BarItem."),
		RefreshProperties(RefreshProperties.All),
		ParenthesizePropertyName(true),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
#pragma warning disable 618
        TypeConverter(typeof(ControlBindingsConverter))]
#pragma warning restore 618
        public ControlBindingsCollection DataBindings
        {
            get
            {
                // Returns the collection of the manager's form, shared by every item on that form,
                // or null when there is no manager or form.
                if (Manager != null && Manager.Form != null)
                    return Manager.Form.DataBindings;
                return null;
            }
        }

        string IDataBindingSupport.PropertyNamePrefix
        {
            get
            {
                // Prefixes the ID so items' entries in the shared form bindings can be told apart.
                // Example: ID "Open" gives "MenuItem:Open"; changing the ID changes the prefix.
                return "MenuItem:" + this.ID;
            }
        }

        // dispatcher methods
        [DocumentationExcludeAttribute, Browsable(false)]
        protected internal virtual bool OnDrawToolbarItem(DrawToolbarItemEventArgs eventArgs)
        {
            // The true result only means a handler was attached.
            if (onDrawToolbarItem != null)
            {
                onDrawToolbarItem(this, eventArgs);
                return true;
            }
            else
                return false;
        }

        protected internal virtual void OnPropertyChanged(SyncfusionPropertyChangedEventArgs args)
        {
            // Every setter's notification passes through here; being virtual, derived items can
            // intercept or add to it.
            if (onPropertyChanged != null)
            {
                onPropertyChanged(this, args);
            }
        }

        protected internal virtual void OnCanDragDrop(CanDragDropEventArgs args)
        {
            if (onCanDragDrop != null)
            {
                // Handlers receive the caller's args object, so values they set on it are visible
                // to the caller afterwards.
                onCanDragDrop(this, args);
            }
        }

		protected internal virtual void OnUpdateUI(EventArgs args)
		{
			if (onUpdateUI != null)
            {
                // Called from both OnIdle and PerformUpdateUI.
                onUpdateUI(this, args );
            }
		}

        protected internal virtual void OnProvideFontInfo(ProvideFontInfoEventArgs args)
        {
            if (onProvideFontInfo != null)
            {
                // Handlers receive the caller's args object, so values they set on it are visible
                // to the caller afterwards.
                onProvideFontInfo(this, args);
            }
        }

        protected internal virtual void OnContainmentChanged(ContainmentChangedEventArgs args)
        {
            if (onContainmentChanged != null)
            {
                // Forwards the caller's args to the handlers.
                onContainmentChanged(this, args);
            }
        }

		protected virtual void OnItemClicked(EventArgs args)
        {
			// The manager hears about the click before the item's own Click handlers run.
			if (Manager != null)
				Manager.OnItemClicked(new BarItemClickedEventArgs(this));
				
			if (onClick != null)
            {
                onClick(this, args);
            }
        }

        protected virtual void OnSelected(EventArgs args)
        {
            // A disabled item ignores selection entirely.
            if (Enabled == false)
                return;

			if(onSelect != null)
			{
				// SelectedItem is set before the handlers run, so they see this item as selected.
				if(Manager != null)
					Manager.SelectedItem = this;

				onSelect(this,args);
			}
        }

		protected virtual void OnUnselected(EventArgs args)
		{
			// Mirrors OnSelected: disabled items are ignored and the selection is cleared only
			// when handlers exist.
			if (Enabled == false)
                return;

			if(onUnselect != null)
			{
				if(Manager != null)
					Manager.SelectedItem = null;

				onUnselect(this,args);
			}
		}

		//ICustomTypeDescriptor Impl.
		AttributeCollection ICustomTypeDescriptor.GetAttributes()
		{
			// Passing true for noCustomTypeDesc makes TypeDescriptor read the class's own metadata
			// instead of calling back into this implementation, which would recurse. The other
			// members below pass true for the same reason.
			return TypeDescriptor.GetAttributes(this,true);
		}

		string ICustomTypeDescriptor.GetClassName()
		{
			return TypeDescriptor.GetClassName(this,true);
		}

		string ICustomTypeDescriptor.GetComponentName()
		{
			return TypeDescriptor.GetComponentName(this,true);
		}

		TypeConverter ICustomTypeDescriptor.GetConverter()
		{
			return TypeDescriptor.GetConverter(this,true);
		}

		EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
		{
			return TypeDescriptor.GetDefaultEvent(this,true);
		}

		PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
		{
			return TypeDescriptor.GetDefaultProperty(this,true);
		}

		object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
		{
			return TypeDescriptor.GetEditor(this,editorBaseType,true);
		}

		EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
		{
			return TypeDescriptor.GetEvents(this,true);
		}

		EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
		{
			return TypeDescriptor.GetEvents(this,attributes,true);
		}

		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
		{
			// Routes through the filtered overload so both entry points share the design-time
			// adjustment.
			return ((ICustomTypeDescriptor)this).GetProperties(null);
		}

		[DocumentationExcludeAttribute]
		protected virtual StringCollection GetPropertiesToDisableInDesignTime()
		{
			// Base items list only CategoryIndex; derived items can override to add names.
			StringCollection strCol = new StringCollection();
			strCol.Add( "CategoryIndex" );
			return strCol;
		}

		//Disable CategoryIndex so as to avoid assemblies that use BarManager dependency
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
		{
			// Descriptors are returned unchanged unless the item is in design mode with no manager
			// attached.
			PropertyDescriptorCollection properties =
				TypeDescriptor.GetProperties(this, attributes, true);
			//Bug fix #6778, when barmanager is not a child componenet in winform designer the properties list can't be modified.
			if(Manager == null && DesignMode)
			{                
				StringCollection str = GetPropertiesToDisableInDesignTime();
				ArrayList arrList = new ArrayList();
				foreach(PropertyDescriptor propertyDescriptor in properties)
				{
					// Each listed property is replaced by a MyReadOnlyPropertyDescriptor built
					// from the original descriptor and a copy of its attributes; every other
					// descriptor passes through as is.
					if(str.Contains(propertyDescriptor.Name))
					{
						// Copies the AttributeCollection into an array because the wrapper is
						// constructed from an Attribute[].
						Attribute[] attr = new Attribute[propertyDescriptor.Attributes.Count];
						int count = 0;
						foreach(Attribute attribute in propertyDescriptor.Attributes)
						{
							attr[count++] = attribute;
						}
						arrList.Add(new MyReadOnlyPropertyDescriptor(propertyDescriptor, attr));
					}
					else
					{
						arrList.Add(propertyDescriptor);
					}
				}
				// The ArrayList is copied to an array because PropertyDescriptorCollection is
				// built from a PropertyDescriptor[].
				PropertyDescriptor[] propDescArr = new PropertyDescriptor[arrList.Count];
				int index = 0;
				foreach(PropertyDescriptor propertyDescriptor in arrList)
				{
					propDescArr[index++] = propertyDescriptor;
				}
				properties = new PropertyDescriptorCollection(propDescArr);
			}
			return properties;
		}

		object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
		{
			// Every descriptor is owned by this item, so property edits apply to it.
			return this;
		}
        
	}
}
