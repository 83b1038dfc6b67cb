/*
 * Serves as a module's top container and carries its template metadata: display name, description,
 * category, channel ids, keywords, thumbnail and thumbnail area. Each metadata setter calls
 * InvalidateModel, which notifies the site before the base. The constructor builds it around a
 * LayerContainerRoot, and LayerStatus caches a layer status derived from the children. Any
 * Components change drops that cache, so the next read recomputes it. Interface state is frozen
 * and no content can be dropped; template fields are serialized after the inherited fields under
 * their own version.
 */
using System.Runtime.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Sys;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
	#region VModuleMainContainer


	[CustomVerbs("Zalrafen.Designer.Wizards.AnimStateCV, Zalrafen.Designer", typeof(ICustomVerbs))]

	[JuicyObject(typeof(VModuleMainContainer), "Nodes", "Module Main Containers")]
	[MetaData]
	public class VModuleMainContainer : VLinkableContainer, IInstanceIcon, IThumbnail, IDoNotCount
	{
		#region Properties

		string displayName;
		string description;

		string category;
		int[] channelIds;

		string[] keywords;

		/// <summary>
		/// Returning false freezes IsInterfaceContainer, since the inherited setter checks this
		/// before changing anything.
		/// </summary>
		public override bool CanChangeInterfaceState
		{
			get { return false; }
		}

		public override bool CanDropContent(InterfaceDecl decl, bool isLinkable)
		{
			// Rejects every drop, whatever the declaration.
			return false;
		}

		public override bool ShowHE
		{
			get
			{
				// HE is hidden when LayerStatus carries Layered; a None or plain Invalid status
				// keeps it shown.
				return !LayerStatus.HasFlag(LayerHeadStatus.Layered);
			}
		}

		/// <summary>
		/// Overridden only to hide Blocked from the property grid; behaviour is the base's.
		/// </summary>
		[Browsable(false)]
		public override bool Blocked
		{
			get
			{
				return base.Blocked;
			}
			set
			{
				base.Blocked = value;
			}
		}

		[Browsable(false)]
		public override bool Inactive
		{
			get
			{
				return base.Inactive;
			}
			set
			{
				base.Inactive = value;
			}
		}

		[Localizable(false)]
		protected override System.ComponentModel.PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			// Starts from the base collection and appends the six template properties found on
			// this instance; a name that is not found is skipped.
			System.ComponentModel.PropertyDescriptorCollection p = System.ComponentModel.TypeDescriptor.GetProperties(this, attributes, true);
			System.ComponentModel.PropertyDescriptorCollection b = base.GetProperties(attributes);

			foreach (string pr in new string[] { "DisplayName", "Description", "Category", "ChannelIds", "Keywords", "ThumbnailArea" })
			{
				var prop = p[pr];
				if (prop != null)
					b.Add(prop);
			}

			return b;
		}

		bool IThumbnail.Available { get { return true; } }

		[Sort(1, 0), VCategory("Template")]
		[System.ComponentModel.DefaultValue(null)]
		public string DisplayName
		{
			// Falls back to Name while no display name is set; Serialize writes the raw field, so
			// the fallback is not saved.
			get { return displayName ?? Name; }
			set { displayName = value; InvalidateModel(); }
		}

		[Sort(2, 0), VCategory("Template")]
		[System.ComponentModel.DefaultValue(null)]
		[TextEditor(VTextType.PlainMultiLine, true)]
		[System.ComponentModel.Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(System.Drawing.Design.UITypeEditor))]
		public string Description
		{
			get { return description; }
			set { description = value; InvalidateModel(); }
		}

		[Sort(3, 0), VCategory("Template")]
		[System.ComponentModel.DefaultValue(null)]
		public string Category
		{
			get { return category; }
			set { category = value; InvalidateModel(); }
		}

		[Sort(4, 0), VCategory("Template")]
		[System.ComponentModel.DefaultValue(null)]
		public int[] ChannelIds
		{
			get { return channelIds; }
			set
			{
				// Acts only on a different array reference, and negatives are clamped to 0 in that
				// same array, so the caller's array changes too: {-3, 5} becomes {0, 5}.
				// Reassigning the same array skips clamping and InvalidateModel.
				if (channelIds != value)
				{
					channelIds = value;
					if (channelIds != null)
					{
						for (int i = 0; i < channelIds.Length; i++)
						{
							channelIds[i] = Math.Max(0, channelIds[i]);
						}
					}
					InvalidateModel();
				}
			}
		}

		[Sort(5, 0), VCategory("Template")]
		[System.ComponentModel.DefaultValue(null)]
		public string[] Keywords
		{
			get { return keywords; }
			set { keywords = value; InvalidateModel(); }
		}

		RelativeRectangle thumbnailArea;
		/// <summary>
		/// Not serialized; it exists only as the IThumbnail flag.
		/// </summary>
		bool IThumbnail.ShowThumbnailArea { get; set; }

		[Sort(6, 0), VCategory("Template")]
		[DefaultValue(typeof(RelativeRectangle), "0,0,100,100")]
		public RelativeRectangle ThumbnailArea
		{
			get
			{
				return thumbnailArea;
			}
			set
			{
				thumbnailArea = value;
				InvalidateModel();
			}
		}

		Image thumbnail;

		[Browsable(false)]
		[DefaultValue(null)]
		[VCategory("Template")]
		public Image Thumbnail
		{
			get
			{
				return thumbnail;
			}
			set
			{
				thumbnail = value;
				InvalidateModel();
			}
		}

		/// <summary>
		/// The template thumbnail also serves as this instance's icon.
		/// </summary>
		Image IInstanceIcon.Icon { get { return thumbnail; } }


		public override void InvalidateModel()
		{
			// The site is notified first, then the base handles its own invalidation.
			if (Site != null)
				Site.InvalidateModel();

			base.InvalidateModel();
		}

		#endregion

		#region public VModuleMainContainer(VSite site, string name)

		public VModuleMainContainer(VSite site, string name)
			: base(site, name, new LayerContainerRoot(site))
		{
			// Set through the property, so InvalidateModel already runs during construction.
			ThumbnailArea = new RelativeRectangle(0, 0, 100, 100);
			Components.CollectionModified += new EventHandler(Components_CollectionModified);
		}

		private void Components_CollectionModified(object sender, EventArgs e)
		{
			// Null forces LayerStatus to recompute on its next read.
			this.layerHeadStatus = null;
		}

		#region Layer Status

		LayerHeadStatus? layerHeadStatus;

		public event EventHandler LayerSelectionChanged;

		internal void OnLayerSelectionChanged()
		{
			if (LayerSelectionChanged != null)
				LayerSelectionChanged(this, null);
		}

		public event EventHandler LayerStructureChanged;

		internal void OnLayerStructureChanged()
		{
			// Raised only when Site is null or not updating, so structure changes during a site
			// update produce no event.
			if (LayerStructureChanged != null)
				if (Site == null || !Site.Updating)
					LayerStructureChanged(this, null);
		}

		public LayerHeadStatus LayerStatus
		{
			get
			{
				// Computed on the first read after construction or a Components change, then
				// reused.
				if (!this.layerHeadStatus.HasValue)
					this.layerHeadStatus = UpdateLayerHeadStatus();
				return this.layerHeadStatus.Value;
			}
		}

		/// <summary>
		/// Disposed or rootless gives Invalid; a root that is not a LayerContainerRoot gives None.
		/// Otherwise the status starts as Layered, a null child returns plain Invalid, and each
		/// linkable child other than the root that is not a BaseLayer adds Invalid. Empty is added
		/// when there is no BaseLayer. Examples: root with two BaseLayers gives Layered; root alone
		/// gives Layered|Empty; root, a BaseLayer and another linkable gives Layered|Invalid.
		/// </summary>
		private LayerHeadStatus UpdateLayerHeadStatus()
		{
			if (base.IsDisposed)
				return LayerHeadStatus.Invalid;

			if (Root == null)
				return LayerHeadStatus.Invalid;

			if (!(Root is LayerContainerRoot))
				return LayerHeadStatus.None;
			else
			{
				LayerHeadStatus status = LayerHeadStatus.Layered;

				if (Root is LayerContainerRoot)
					status = LayerHeadStatus.Layered;

				int cnt = 0;
				foreach (var comp in Components)
				{
					if (comp == null)
						return LayerHeadStatus.Invalid;

					if (comp is VLinkable && comp != Root)
					{
						if (!(comp is BaseLayer))
							status |= LayerHeadStatus.Invalid;
						else
							cnt++;
					}
				}

				if (cnt == 0)
					status |= LayerHeadStatus.Empty;
				return status;
			}
		}

		#endregion

		#endregion

		#region Serialize

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 3 of this class's own block, written after all inherited fields.
			serializer.WriteVersion(3);
			serializer.Write(displayName);
			serializer.Write(description);
			serializer.Write(keywords);
			serializer.Write(thumbnailArea);
			serializer.Write(thumbnail);
			serializer.Write(category);
			serializer.Write(channelIds);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			// Fields are assigned directly, so no clamping or InvalidateModel happens on load.
			byte version = deserializer.ReadVersion(3);

			displayName = deserializer.ReadString();
			description = deserializer.ReadString();
			keywords = (string[])deserializer.ReadObject();
			thumbnailArea = (RelativeRectangle)deserializer.ReadObject();
			thumbnail = (Image)deserializer.ReadObject();

			// Streams older than version 2 leave category null, older than 3 leave channelIds
			// null.
			category = version >= 2 ? deserializer.ReadString() : null;
			this.channelIds = version >= 3 ? (int[])deserializer.ReadObject() : null;
		}

		protected override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
			// Deserialize does not subscribe, so without this later Components changes would leave
			// a stale cached layer status.
			Components.CollectionModified += new EventHandler(Components_CollectionModified);
		}

		#endregion

		public override Image GetImage(IClassIconProvider classIconProvider, Zalrafen.Kernel.Gfx.VRenderer renderer)
		{
			if( this.Site is VScene )
			{
				var scene = (VScene)Site;
				// In a scene used by a renderer, icon variant 1 of this class is shown instead of
				// the inherited choice.
				if( scene.SceneHandle != null && scene.SceneHandle.UsedBy.HasFlag(SceneUserType.Renderer) )
					return classIconProvider.GetClassIcon(typeof(VModuleMainContainer), 1);
			}
			return base.GetImage(classIconProvider, renderer);
		}
	}
	#endregion
}
