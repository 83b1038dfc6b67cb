/*
 * Acts as the private root template port of a 2D scene port container. It takes its name and
 * default camera override from that parent. It can't be renamed or made inactive, and its Inactive
 * property stays hidden. Deserialization reads its version marker only when the late data recorded
 * a template port version of 5 or higher.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Nodes;
using Zalrafen.Kernel.Nodes.Material;
using Zalrafen.Kernel.Sys;
using Zalrafen.Remoting4;

namespace Zalrafen.Kernel.Layers
{
	[MetaData]
	public class TemplatePortContainerRoot : TemplatePort, IVContainerRoot, IVComponent, IValidateable, IDisposableEx, IDisposable
	{
		public override CameraInfo DefaultCameraOverride => (base.Parent as Layer2DScenePortBase<TemplatePortContainerRoot>)?.DefaultCameraOverride;

		public override PortFlags PortFlags => base.PortFlags | PortFlags.Private | PortFlags.ForceStoreContent;

		[Browsable(false)]
		public override bool Inactive
		{
			// Any value assigned is dropped, and the base is always set to false.
			set
			{
				base.Inactive = false;
			}
		}

		public override string Name
		{
			get
			{
				if (base.Parent == null)
				{
					return null;
				}
				return base.Parent.Name;
			}
			// Ignored on purpose: the name always comes from the parent, and CanChangeName reports
			// false.
			set
			{
			}
		}

		public override bool CanChangeName => false;

		protected override AbsNodeConnectBase.ConnectModes ConnectionMode => AbsNodeConnectBase.ConnectModes.CompositedScene;

		bool IVContainerRoot.CanSelect => true;

		ILinkList IVContainerRoot.Out => null;

		/// <summary>
		/// Builds a new one-element array holding this root on each access.
		/// </summary>
		IVComponent[] IVContainerRoot.ForcedTreeSelection => new IVComponent[1]
		{
			this
		};

		internal TemplatePortContainerRoot(VSite site)
			: base(site, "Template Port")
		{
			_Inactive.Hidden = true;
		}

		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			byte result = 0;
			// Data stored without a template port version, or with one below 5, has no version
			// marker, so reading one would misread the stream.
			if (deserializer.TryGetLateData<byte>(this, "TemplatePortVersion", out result) && result >= 5)
			{
				deserializer.ReadVersion(1);
			}
			// Applied again after loading, matching the constructor, so deserialized instances
			// also keep Inactive hidden.
			_Inactive.Hidden = true;
		}
	}
}
