/*
 * Connects the sound source to the designer and runtime hosts. It orders the property categories,
 * starts playback on activation only when AutoActivate is set and stops it on deactivation. It
 * exposes and replaces the file URI, and revalidates the graph controller whenever an interface
 * connection is made or broken.
 */
using System;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using System.ComponentModel;
using System.Drawing.Design;
using Zalrafen.Designer.Shared;
using Zalrafen.Sound;

namespace Zalrafen.Sound
{
	public partial class SoundSource3D : IGraphControl, IManagedCategories, Zalrafen.Kernel.CModel.IGlobalComponent, IInterfaceNotification
	{
		public bool CanSort { get { return true; } }

		[System.ComponentModel.Localizable(false)]
		static string[] SORTED = new string[] {
			"Sound", "Audio Control", "Processing", "SoundCone", "Device", "State"
		};

		public string[] GetDefaultCollapsed()
		{
			return null;
		}

		public virtual string[] GetSortedCats()
		{
			return SORTED;
		}

		public void Activate(VRenderer renderer, int delay)
		{
			// The renderer and delay are not used; activation only plays when AutoActivate is set.
			if (_AutoActivate.Value)
			{
				Play(this, System.EventArgs.Empty);
			}
		}

		public void Deactivate()
		{
			Stop(this, System.EventArgs.Empty);
		}

		public void DeviceReset(VRenderer renderer)
		{
		}

		public void DeviceCreated(VRenderer renderer)
		{
		}

		public void SceneHierarchyModified()
		{
		}

		public Uri[] GetURIs(UriManager uriManager, object context)
		{
			// Returns null when there is no file or the URI would not be serialized.
			if (this._File == null || !this._File.ShouldSerializeUri())
				return null;

			return new System.Uri[] { this._File.Value };
		}

		public bool SetNewUri(Uri newUri, Uri oldUri, bool test)
		{
			// A test call only reports whether a replacement is possible, which is refused when
			// File is bound. A real call sets the new URI and invalidates its group so the buffer
			// reloads.
			if (!test)
			{
				this._File.SetValue(newUri);
				Invalidate(this._File.BGroup);
			}
			else if (this._File.IsBound)
				return false;

			return true;
		}

		void IInterfaceNotification.Connecting(IInterfaceMember interfaceMember, IMember peer)
		{
		}
		/// <summary>
		/// Connections can change the controller value, so it is revalidated after each connect and
		/// disconnect.
		/// </summary>
		void IInterfaceNotification.Connected(IInterfaceMember interfaceMember, IMember peer)
		{
			(this as IGraphControl).ValidateControllerProperty();
		}
		void IInterfaceNotification.Disconnecting(IInterfaceMember interfaceMember, IMember peer)
		{
		}
		void IInterfaceNotification.Disconnected(IInterfaceMember interfaceMember, IMember peer)
		{
			(this as IGraphControl).ValidateControllerProperty();
		}

		public override string GetToolTip()
		{
			// Shows the file path when a file is set, otherwise the default tooltip.
			if (_File.Value != null)
			{
				return _File.Value.LocalPath;
			}
			return base.GetToolTip();
		}
	}
}
