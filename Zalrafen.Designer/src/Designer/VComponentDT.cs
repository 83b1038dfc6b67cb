/*
 * Per-component designer state stored on an IVComponent through its DesignTag: grid position,
 * collapsed property-grid categories, annotations and their boxes, icon, zoom, selected animation
 * and content family settings. Get creates the tag the first time it is asked for and stores it on
 * the component. The private constructor seeds collapsed categories from IManagedCategories, the
 * small flag from SmallAttribute, and the hint tag. Serialize writes a version-6 record.
 * Deserialize reads each field according to the stored version and parks some values, which
 * OnDeserialization then turns into live state. The class also serves its icon through IHasIcon,
 * and its hint tag and HE annotation through IDynamicHintProvider.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Design;
using System.Collections;
using System.Runtime.Serialization;
using Zalrafen.Designer.Shared;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using System.Collections.Generic;
using Zalrafen.Kernel.Animation;

namespace Zalrafen.Designer
{
	// VDesignerTag
	internal class VComponentDT : 
		IVSerializable, // DesignTag is Serializable!
		IDeserializationCallback,
        IHasIcon,
        IDynamicHintProvider
	{
        /// <summary>
        /// Set to true by the constructor when the component's type, or a base type, carries
        /// SmallAttribute; saved from record version 4 onward.
        /// </summary>
        private bool smallInCE = false;
        /// <summary>
        /// Small flag for CE
        /// </summary>
        public bool SmallInCE
        {
            get { return smallInCE; }
            set { smallInCE = value; }
        }

        private Point position = Point.Empty;
		/// <summary>
		/// Position on an ObjectMapEditor Surface
		/// </summary>
		public Point Position
		{
			// With SnapToGrid on, each coordinate is rounded down to a multiple of 16, toward
			// negative infinity: 37 becomes 32; for -5, (5-1)&~15 is 0, plus 16 gives -16; -16
			// stays -16.
			set 
			{
				position = value;
				if (VDesigner.Config.TreeEditors.SnapToGrid)
				{
					if (position.X >= 0) position.X = position.X & ~15;
				    else position.X= -(((-position.X - 1) & ~15)+16);
					if (position.Y >= 0) position.Y = position.Y & ~15;
					else position.Y= -(((-position.Y - 1) & ~15)+16);
				}
			}
			get { return position; }
		}

		// Object Tree

		/// <summary>
		/// A collection of collapsed categories for CPropertyGrid. 
		/// Created in the CPropertyGrid and preserved for session (not serialized).
		/// </summary>
		public Hashtable collapsedCategories;

        private float contentZoom = 0;
        /// <summary>
        /// Zoom - (only) for ContentEditor
        /// </summary>
        public float ContentZoom
        {
            get
            {
                // Zero, whether unset or assigned, reads as 1 and is stored as 1.
                if (contentZoom == 0) contentZoom = 1;
                return contentZoom;
            }
            set { contentZoom = value; }
        }

        private ContentFamilies families = null;
        /// <summary>
        /// Gets the enabled ContenFamilies
        /// </summary>
        public ContentFamilies Families
        {
            get 
            {
                // Built lazily, and only for IVContainer components; for any other component it
                // stays null unless it was deserialized.
                if (families == null && Component is IVContainer)
                    families = new ContentFamilies((IVContainer)Component);
                return families; 
            }
        }

        public static VComponentDT SetFamily(IVComponent component, Guid family)
        {
            // For a non-null component, Get creates the tag if needed, so the family is always
            // assigned to the tag stored on the component.
            if (component == null) return null;
            VComponentDT dt = Get(component);
            dt.Family = family;
            return dt;
        }


        // Icon
        private IconDT iconDT = null;
		/// <summary>
		/// Icon for ObjectMap or Tree
		/// </summary>
		public IconDT Icon
		{ 
			set { iconDT = value; }
			get 
			{
				// Built from the component on first use unless one was assigned or restored from a
				// saved image.
				if (iconDT == null) iconDT = new IconDT(Component);
				return iconDT; 
			}
		}

		private Animation selectedAnimation = null;
		/// <summary>
		/// "SelectedAnim", the Animation that is selected. ObjMapEd only.
		/// </summary>
		public Animation SelectedAnimation
		{
			set
			{
				// The Disposed subscription moves to the new animation, so only the current one is
				// watched.
				if (selectedAnimation != value)
				{
					if (selectedAnimation != null) selectedAnimation.Disposed -= new EventHandler(selectedAnimation_Disposed);
					
                    selectedAnimation = value;
					
                    if (selectedAnimation != null) selectedAnimation.Disposed += new EventHandler(selectedAnimation_Disposed);

				}
			}
			get { return selectedAnimation; }
		}

		private void selectedAnimation_Disposed(object sender, EventArgs e)
		{
			// Clearing through the setter also removes the handler from the disposed animation.
			SelectedAnimation = null;
		}

		public string AnnotationHE;
        public string AnnotationCE;

		public Rectangle AnnotationBoxHE = Rectangle.Empty;
        public Rectangle AnnotationBoxCE = Rectangle.Empty;
        public Rectangle AnnoCloseHE = System.Drawing.Rectangle.Empty;
        public Rectangle AnnoCloseCE = System.Drawing.Rectangle.Empty;

        public Rectangle RectangleContent = System.Drawing.Rectangle.Empty;

        public Rectangle RectangleHText = System.Drawing.Rectangle.Empty;
        public Rectangle RectangleCText = System.Drawing.Rectangle.Empty;

		private bool contentCollapsed = false;

		/// <summary>
		/// SelectionMode is used by ViewController
		/// </summary>
		public SelectionMode SelectionMode;

        /// <summary>
        /// TreeEditor pan position
        /// </summary>
        public Point TreePanPosition = new Point(0, 0);

		/// <summary>
		/// True, if in ObjMapEd the Content-View is selected.
		/// </summary>
		public bool ContentCollapsed
		{
			set { contentCollapsed = value; }
			get { return contentCollapsed; }
		}
		
		#region Constructor
		
		/// <summary>
		/// The family that is displayed on the given component.
		/// </summary>
		public Guid Family;
		
		public IVComponent Component;
		private VComponentDT(IVComponent component)
		{
			Component = component;

			if (Component is IManagedCategories)
			{
				IManagedCategories mc = (IManagedCategories)Component;

				string[] list = mc.GetDefaultCollapsed();
				if (list != null)
					for (int i = 0; i < list.Length; ++i)
					{
						SetCategoryCollapsed(list[i], true);
					}
			}

            // Inherited SmallAttribute declarations count too, because inherit is true.
            if (component.GetType().GetCustomAttributes(typeof(SmallAttribute), true).Length>0)
            {
                this.smallInCE = true;
            }

			// The hint tag depends on Component; OnDeserialization recomputes it after Component
			// is replaced.
			GetDynamicHintTag();
		}

		/// <summary>
		/// Used by CModel objects to get their DesignerTag.
		/// </summary>
		/// <param name="component">The component to get the tag for</param>
		/// <returns>The DesignerTag</returns>
		public static VComponentDT Get(IVComponent component)
		{
			if (component == null) return null;
			VComponentDT dt = component.DesignTag as VComponentDT;
			// if not found - create
			if (dt == null)
			{
				dt = new VComponentDT(component);
				// Storing the new tag on the component makes later Get calls return this same
				// instance.
				component.DesignTag = dt;
			}
			return dt;
		}
		#endregion

		#region CollapsedCategory Members

		/// <summary>
		/// Used by PropertyGrid to determine if a category is collapsed.
		/// </summary>
		/// <param name="category">The category to get the status for</param>
		/// <returns>The status</returns>
		public bool GetCategoryCollapsed(string category)
		{
			// Only the presence of the key means collapsed; the stored value is ignored.
			if (category == null || collapsedCategories == null || collapsedCategories.Count == 0) return false;
			return collapsedCategories.ContainsKey(category);
		}

		/// <summary>
		/// Used by PropertyGrid to set the collapsed status of a given category.
		/// </summary>
		/// <param name="category">The category to set</param>
		/// <param name="collapsed">The status to set</param>
		public void SetCategoryCollapsed(string category, bool collapsed)
		{
			if (category == null) return;
			if (collapsed)
			{
				if (collapsedCategories == null) collapsedCategories = new Hashtable();
				// The value is always null; the table is used as a set of category names, created
				// on the first collapse.
				collapsedCategories[category] = null;
			}
			else
			{
				if (collapsedCategories != null) collapsedCategories.Remove(category);
			}
		}
		
		#endregion

		#region IVSerializable Members
		public void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
		{
			// The field order below must match Deserialize, whose version checks assume this
			// layout for version 6.
			serializer.WriteVersion(6, Zalrafen2008.R5_16, "Content Family", true);
			
			serializer.Write(Component);
			serializer.Write(position.X);
			serializer.Write(position.Y);

			string[] cc = null;
			if (collapsedCategories != null)
			{
				cc = new string[collapsedCategories.Count];
				collapsedCategories.Keys.CopyTo(cc, 0);
			}
			serializer.Write(cc);
			serializer.Write(contentCollapsed);
            serializer.Write(AnnotationHE);
            serializer.Write(AnnotationCE);
			// Box coordinates are cast to Int16, so only values between -32768 and 32767 come back
			// unchanged.
			serializer.Write((Int16)AnnotationBoxHE.X);
			serializer.Write((Int16)AnnotationBoxHE.Y);
			serializer.Write((Int16)AnnotationBoxHE.Width);
			serializer.Write((Int16)AnnotationBoxHE.Height);
            serializer.Write((Int16)AnnotationBoxCE.X);
            serializer.Write((Int16)AnnotationBoxCE.Y);
            serializer.Write((Int16)AnnotationBoxCE.Width);
            serializer.Write((Int16)AnnotationBoxCE.Height);
            // Only a manually set icon image is saved; otherwise null is written.
            serializer.Write(iconDT != null && iconDT.IsManualIcon ? iconDT.Image : null);
            serializer.Write(this.smallInCE); // v4
            serializer.Write(this.Family);
            // The field is written rather than the property, so a never-built families object is
            // saved as null.
            serializer.Write(this.families);
            serializer.Write(contentZoom);
		}

		public void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
		{
			short version = deserializer.ReadVersion(6);

			Component = (IVComponent)deserializer.ReadObject();
			// Coordinates are read raw, then passed through the Position setter so they snap to
			// the current grid setting.
			position.X = deserializer.ReadInt32();
			position.Y = deserializer.ReadInt32();
			Position = position; // make sure it fits to the current grid
			// Collapsed categories are held here and applied in OnDeserialization.
			deserCollCats = (string[])deserializer.ReadObject();
			contentCollapsed = deserializer.ReadBoolean();
			AnnotationHE = deserializer.ReadString();
            // Version-1 records have no CE annotation or boxes; those keep their current values,
            // Empty on a new instance.
            if (version >= 2)
            {
                AnnotationCE = deserializer.ReadString();
                AnnotationBoxHE = new Rectangle(deserializer.ReadInt16(), deserializer.ReadInt16(), deserializer.ReadInt16(), deserializer.ReadInt16());
                AnnotationBoxCE = new Rectangle(deserializer.ReadInt16(), deserializer.ReadInt16(), deserializer.ReadInt16(), deserializer.ReadInt16());
            }
            // Older records fall back to defaults: no saved icon before 3, not small before 4,
            // Guid.Empty family and null families before 5, zoom 1 before 6.
            this.deser_Icon = version < 3 ? null : (System.Drawing.Image)deserializer.ReadObject();
            this.smallInCE = version >= 4 ? deserializer.ReadBoolean() : false;
            // The read Guid is passed through ContentFamilies.GetSurrogateId before it becomes
            // Family.
            this.Family = version < 5 ? Guid.Empty : ContentFamilies.GetSurrogateId(deserializer, deserializer.ReadGuid());
            this.families = version < 5 ? null : (ContentFamilies)deserializer.ReadObject();
            this.contentZoom = version < 6 ? 1 : deserializer.ReadSingle();
		}

		string[] deserCollCats = null;

		public void OnDeserialization(object sender)
		{
			// Categories are added through SetCategoryCollapsed, so they merge with any already
			// collapsed, and the temporary array is then released.
			if (deserCollCats != null)
			{
				for(int i = 0; i < deserCollCats.Length; i++)
				{
					SetCategoryCollapsed(deserCollCats[i], true);
				}
				deserCollCats = null;
			}

			GetDynamicHintTag();

            // The saved image becomes a manual icon; without one, Icon is built lazily from the
            // component.
            if (deser_Icon != null)
            {
                iconDT = new IconDT(deser_Icon);
                deser_Icon = null;
            }
		}        
		#endregion

        System.Drawing.Image IHasIcon.Icon
        {
            get { return Icon.Image; }
        }

        System.Drawing.Image deser_Icon = null;

        #region IDynamicHintProvider Members
        private string dhTag = null;
        void GetDynamicHintTag()
        {
            // The tag comes from DynamicHintTagAttribute if the component has one; otherwise it is
            // the component type's full name.
            DynamicHintTagAttribute dh = (DynamicHintTagAttribute)TypeDescriptor.GetAttributes(Component)[typeof(DynamicHintTagAttribute)];
            if (dh != null) dhTag = dh.Tag;
            else dhTag = Component.GetType().FullName;
        }

        string IDynamicHintProvider.UseTag
        {
            get { return dhTag; }
        }

        string IDynamicHintProvider.Title
        {
            // Title and Text are left null; only UseTag and the HE annotation as Description carry
            // data.
            get { return null; }
        }

        string IDynamicHintProvider.Description
        {
            get { return AnnotationHE; }
        }

        string IDynamicHintProvider.Text
        {
            get { return null; }
        }
        #endregion


    }
}
