/*
 * Layer3D is a layer container around a Layer3DRoot. It passes layout changes and presets to that
 * root, reads rendering-mode and distortion flags from it, and reads or rewrites resource URIs
 * through the property groups. Adding or removing a slave node invalidates cached abs-node groups.
 * That invalidation walks the layer, its root and each slave node's parent. The layer counts as
 * resolved while at least one resolver is recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Zalrafen.Kernel.Layers
{


	[MetaData]
	public class Layer3D :
		BaseLayerContainer<Layer3DRoot>, Zalrafen.Kernel.CModel.IUriLoader, IResolvableLayer 
	{

		#region Overrides

		public override string Description { get { return SR.Layer_Description_3D_Layer; } }

		public override bool CanNavigateToContent { get { return true; } }


		/// <summary>
		/// Returns true if the root level is set to Legacy Rendering Mode. If this is set, the layer
		/// behaves differently!
		/// </summary>
		public override bool IsLegacyMode
		{
			// False while no root is attached.
			get { return root != null && root.IsLegacyRendering; }
		}

        /// <summary>
        /// Returns true if the root is set to Legacy or Light Rendering Mode.
        /// </summary>
        public override bool IsLegacyModeAdvanced
        {
            get { return root != null && root.IsLegacyOrLightRendering; }
        }

        public enum ContentTypes
		{
			/// <summary>Keeps the current engine.</summary>
			Default = -1,
			Advanced = 0,
			HDR,
		}

		public override void NotifyLayout(LayoutEngine layout)
		{
			base.NotifyLayout(layout);
			// Skips the root refresh when the layout change is only a size change, or when there
			// is no root.
			if (layout.dynamicLayout != LayoutEngine.DynamicLayout.Size && root != null)
			{
				root.OnLayoutChanged();
			}
		}

		public Layer3D(Zalrafen.Kernel.CModel.VSite site, string name)
			: base(site, name)
        {
            // Every root property descriptor named CameraCamera is exposed with the arguments
            // "Camera" and "3D".
            foreach (var descriptor in this.Root.Properties.OfType<CModel.VPropertyDescriptor>())
            {   
                if (descriptor.Name == "CameraCamera")
                {
                    descriptor.VProperty.Expose("Camera", "3D");
                }             
            }            
        }

		public void ApplyPreset(ContentTypes preset)
		{
			root.ApplyPreset(preset);
		}






		protected override void Serialize(IO.ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 0 is written after the base data. Deserialize reads it at the same point, so
			// the two must stay in step.
			serializer.WriteVersion(0);
		}

		protected override void Deserialize(IO.IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(0);
		}

		public override void DoLayout(LayoutEngine layout)
		{
			base.DoLayout(layout);
			// A distorting root asks the layout engine for a margin.
			if (this.root != null && this.root.IsDistorting)
			{
				layout.needsMargin = true;
			}
		}
		#endregion

		#region IUriLoader Members
		public Uri[] GetURIs(IO.UriManager uriManager, object context)
		{
			var l = new List<Uri>();
			GetResourceURIsFromPropertyGroups(uriManager, context, l);
			return l.ToArray();
		}

		/// <summary>
		/// Always reports success. With test true nothing is replaced.
		/// </summary>
		public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			if (!test)
				ReplaceURIsInPropertyGroups(oldUri, newUri);
			return true;
		}
		#endregion

		#region Slave Nodes

		internal void AddSlaveNode(CModel.VLinkable owner)
		{
			if (owner == null)
			{
				return;
			}

			if (slaveNodes == null)
			{
				slaveNodes = new List<CModel.VLinkable>();
			}
			// A List allows duplicates, so an owner added twice needs two removals.
			slaveNodes.Add(owner);

			this.InvalidateSlaveNodes(true);
		}
		internal void RemoveSlaveNode(CModel.VLinkable owner)
		{
			if (owner == null || this.slaveNodes == null)
			{
				return;
			}
			if (slaveNodes.Remove(owner))
			{
				this.InvalidateSlaveNodes(true);
			}
		}

		
		/// <summary>
		/// View and Projection are always invalidated; Camera only when asked. AddSlaveNode and
		/// RemoveSlaveNode both pass true.
		/// </summary>
		internal void InvalidateSlaveNodes(bool withAbsCamera)
		{
			Kernel.Sys.AbsGroup g = Kernel.Sys.AbsGroup.View
				| Kernel.Sys.AbsGroup.Projection;
			if (withAbsCamera)
			{
				g |= Kernel.Sys.AbsGroup.Camera;
			}

			InvalidateWithRoot(this, g);
		}

		/// <summary>
		/// Recursion stops at null or at a linkable with no abs nodes. For example, a layer with
		/// AbsNodeCount 0 invalidates neither its root nor any slave parents.
		/// </summary>
		private static void InvalidateWithRoot(CModel.VLinkable linkable, Kernel.Sys.AbsGroup groups)
		{
			if (linkable != null && linkable.AbsNodeCount > 0)
			{
				linkable.AbsNodes.Invalidate(groups);
				CModel.IVLinkableContainer container = linkable as CModel.IVLinkableContainer;
				if (container != null)
				{
					InvalidateWithRoot(container.Root as CModel.VLinkable, groups);
					if (container is Layer3D)
					{
						Layer3D l3 = (Layer3D)container;
						if (l3.slaveNodes != null)
						{
							foreach (var n in l3.slaveNodes)
							{
								// Slave nodes themselves are not invalidated here, only their
								// parents and whatever those parents contain.
								InvalidateWithRoot(n.Parent as CModel.VLinkable, groups);
							}
						}
					}
				}
			}
		}
		#endregion

		#region IResolvableLayer


		/// <summary>
		/// A null set yields null, and null &gt; 0 is false.
		/// </summary>
		bool IResolvableLayer.IsResolved => _resolvedBy?.Count > 0;

		void IResolvableLayer.Resolved(LayerResolver resolver)
		{
			if (resolver != null)
			{
				if (_resolvedBy == null)
				{
					_resolvedBy = new HashSet<LayerResolver>();
				}
				// A resolver already in the set is not added again.
				bool added = _resolvedBy.Add(resolver);
			}
		}

		void IResolvableLayer.Unresolved(LayerResolver resolver)
		{
			if (resolver != null)
			{
				// Does nothing if no resolver was ever recorded.
				bool? removed = _resolvedBy?.Remove(resolver);
			}
		}
		#endregion


		/// <summary>
		/// Both collections are created lazily on first add.
		/// </summary>
		List<CModel.VLinkable> slaveNodes = null;
		HashSet<LayerResolver> _resolvedBy = null;

	}
}
