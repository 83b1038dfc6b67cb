/*
 * Concrete scene users, each passing its SceneUserType to SceneUserBase and otherwise forwarding
 * calls to SceneManager or the concrete SceneHandle. Presentation users load from a stream and
 * queue load and validate commands. Remote users stand for one numbered output channel. Designer
 * users ingest, load, rename and swap scenes. Renderer and port users add and remove their use of
 * a scene and pass scene events on. The types differ in the local scene object they hand out,
 * their pipe index and how they forward events.
 */
using System;
using System.IO;
using Atalasoft.Imaging;
using Zalrafen.Config;
using Zalrafen.Kernel.Animation;
using Zalrafen.Kernel.IO;
using Zalrafen.Remoting2;
using Zalrafen.Kernel.Sys;

namespace Zalrafen.Kernel.Sys
{
	#region Presentation User

	public class PresentationSceneUser : SceneUserBase
	{
		private ISceneHandle sceneHandle;

		public VScene Scene
		{
			get
			{
				// Returns null rather than a scene that the handle reports as not valid.
				if (!sceneHandle.SceneValid)
					return null;

				return sceneHandle.Scene;
			}
		}

		public PresentationSceneUser()
			: base(SceneUserType.Presentation)
		{
		}

		public PresentationSceneUser(Stream stream)
			: base(SceneUserType.Presentation)
		{
			// The stream is loaded under the fixed identity "*presentation*" rather than one taken
			// from a uri.
			this.sceneHandle = this.LoadScene(stream, "*presentation*");
		}

		public uint InsertLoadCommand(ISceneHandle sceneHandle, Uri sceneUri, Zalrafen.Remoting2.IAsyncHandler asyncHandler)
		{
			// These methods require the concrete SceneHandle; any other ISceneHandle throws
			// InvalidCastException.
			return ((SceneHandle)sceneHandle).InsertLoadCmd(this, sceneUri, asyncHandler);
		}

		public uint InsertLoadCommand(ISceneHandle sceneHandle, Stream sceneStream, Zalrafen.Remoting2.IAsyncHandler asyncHandler)
		{
			return ((SceneHandle)sceneHandle).InsertLoadCmd(this, sceneStream, asyncHandler);
		}

		public uint InsertValidateCommand(ISceneHandle sceneHandle, Zalrafen.Remoting2.IAsyncHandler asyncHandler)
		{
			return ((SceneHandle)sceneHandle).InsertValidateCmd(0, 1, asyncHandler);
		}

		public static SceneStatus GetSceneStatus(ISceneHandle sceneHandle)
		{
			// A null handle reports SceneStatus.None instead of throwing.
			if (sceneHandle == null)
				return SceneStatus.None;

			return ((SceneHandle)sceneHandle).SceneStatus;
		}
	}

	#endregion

	#region Remote User

	public class RemoteSceneUser : SceneUserBase
	{
		private int channelIndex;
		public int ChannelIndex { get { return this.channelIndex; }}

		// Constructor requires channel index
		public RemoteSceneUser(int channelIndex)
			: base(SceneUserType.RemoteRoot)
		{
			this.channelIndex = channelIndex;
		}

		/// <summary>
		/// Folder of this channel's generated files (such as virtual instrument definitions); it
		/// resolves project uris through the renderer's UriManager.
		/// </summary>
		public FilePath FilePath
		{
			// One folder per channel under the temp path, named by a letter from the index: 0
			// gives "ChannelA" and 2 gives "ChannelC". With no renderer, the UriManager passed is
			// null.
			get { return new FilePath(Path.Combine(Path.GetTempPath(), "Zalrafen", "Channel" + (char)(65 + channelIndex)), Zalrafen.Kernel.CModel.VCommonRemoting2.Renderer?.UriManager); }
		}

		public override string Identity
		{
			get
			{
				// For example, channel 1 on a machine named Host gives "Host, Channel B".
				return string.Format("{0}, Channel {1}", MachineManager.Local.Name, (char)(65 + channelIndex));
			}
		}

		public override IRemoteScene GetLocalSceneObject()
		{
            // The layout scene currently on this channel, or null if that object is not an
            // IRemoteScene.
            return Zalrafen.Kernel.CModel.VCommonRemoting2.Renderer.RenderLayoutManager.GetCurrentLayoutScene(channelIndex) as Zalrafen.Remoting2.IRemoteScene;
        }

		protected override int? GetPipeIndex(int? bestFound)
		{
			// Ignores bestFound and gives each channel its own negative index: 0 gives -1 and 1
			// gives -2.
			return -(ChannelIndex + 1);
		}
	}

	#endregion

	#region Designer User

	public class DesignerSceneUser : SceneUserBase
	{
		public DesignerSceneUser()
			: base(SceneUserType.Designer)
		{
		}

		public void IngestScene(VScene scene, Uri sceneUri)
		{
			// The handle's Uri is set only when ingestion returned a handle.
			ISceneHandle sceneHandle = this.IngestScene(scene, SceneTools.GetIdentity(sceneUri), sceneUri);
			if (sceneHandle != null)
				sceneHandle.Uri = sceneUri;
		}

		public void SaveDesignerScene(ISceneHandle sceneHandle, Uri sceneUri, UriManager uriManager, PublishContext publishContext, AtalaImage snapShot)
		{
			SaveScene(sceneHandle, sceneUri, uriManager, publishContext, snapShot);
		}

		public ISceneHandle LoadScene(Uri sceneUri, UriManager uriManager, string backupFile)
		{
			if (backupFile == null)
				return base.LoadScene(sceneUri, uriManager);
			else
			{
				// The scene takes its identity from sceneUri, not from the backup file's name, so
				// it loads as the scene it backs up; the file stream is closed once loading
				// returns.
				using (Stream stream = File.OpenRead(backupFile))
				{
					ISceneHandle sceneHandle = SceneManager.LoadScene(stream, SceneTools.GetIdentity(sceneUri), SceneFormat.None, this);
					VLog.Info("Scene", string.Format("Scene {0} has been loaded from backup file\n{1}", sceneHandle.Identity, backupFile), VPopup.DesignOnly);
					return sceneHandle;
				}
			}
		}

		public void RenameScene(ISceneHandle sceneHandle, Uri newSceneUri)
		{
			// The manager renames first; the handle's Uri changes and its port is told only when
			// the new uri differs from the current one.
			SceneManager.RenameScene(sceneHandle, SceneTools.GetIdentity(newSceneUri));
			if (sceneHandle != null && sceneHandle.Uri != newSceneUri)
			{
				sceneHandle.Uri = newSceneUri;
				if (sceneHandle.Port != null)
					sceneHandle.Port.NotifySceneRenamed(sceneHandle);
			}
		}

		public void SetScene(ISceneHandle sceneHandle, VScene newInstance)
		{
			SceneManager.SetScene(sceneHandle, newInstance);
		}

		public void UndoRedoSetScene(ISceneHandle sceneHandle, VScene newInstance)
		{
			SceneManager._UndoRedoSetScene(sceneHandle, newInstance);
		}

		public void UndoRedoUnsetScene(ISceneHandle sceneHandle)
		{
			SceneManager._UndoRedoUnsetScene(sceneHandle);
		}

		public void UseScene(ISceneHandle sceneHandle)
		{
			SceneManager.UseScene(sceneHandle, this);
		}

		protected override int? GetPipeIndex(int? bestFound)
		{
			return -1;
		}
	}

	#endregion

	#region Renderer User (Layout Scene)

	public class RendererSceneUser : SceneUserBase
	{
		public RendererSceneUser()
			: base(SceneUserType.Renderer)
		{
		}

		public ISceneHandle IngestScene(VScene scene, Uri sceneUri)
		{
			return this.IngestScene(scene, SceneTools.GetIdentity(sceneUri), sceneUri);
		}

		internal override void NotifyUserAboutSceneEvent(SceneEventType eventType, ISceneHandle sceneHandle, object data, object data2)
		{
			// Base handling runs first, then LayoutSceneEvent is raised with this user passed
			// along.
			base.NotifyUserAboutSceneEvent(eventType, sceneHandle, data, data2);
			if (LayoutSceneEvent != null)
				LayoutSceneEvent(eventType, sceneHandle, this, data, data2);
		}

		public void UseScene(ISceneHandle sceneHandle)
		{
			SceneManager.UseScene(sceneHandle, this);
		}

		public void UnuseScene(ISceneHandle sceneHandle)
		{
			// A null handle is ignored here, while PortSceneUser.UnuseScene passes it straight to
			// the manager.
			if (sceneHandle != null)
				SceneManager.UnuseScene(sceneHandle, this);
		}

		public override IRemoteScene GetLocalSceneObject()
		{
			// The renderer user serves as its own remote scene object.
			return this;
		}

		public event SceneEventHandler LayoutSceneEvent;
	}

	#endregion

	#region Port User

	public class PortSceneUser : SceneUserBase
	{
		private IScenePort port;
		public IScenePort Port { get { return port; } }

		public PortSceneUser(IScenePort port) : base(SceneUserType.Port)
		{
			this.port = port;
		}

		public void UseScene(ISceneHandle sceneHandle)
		{
			SceneManager.UseScene(sceneHandle, this);
		}

		public void UnuseScene(ISceneHandle sceneHandle)
		{
			SceneManager.UnuseScene(sceneHandle, this);
		}

		internal override void NotifyUserAboutSceneEvent(SceneEventType eventType, ISceneHandle sceneHandle, object data, object data2)
		{
			// Fired events also go to the SceneHandle hosting the port, before this user's own
			// base handling; other event types reach only the base.
			if (eventType == SceneEventType.EventFired)
			{
				SceneHandle sh = port.PortHost as SceneHandle;
				if (sh != null)
					sh.NotifyUserAboutSceneEvent(eventType, sceneHandle, data, data2);
			}
			base.NotifyUserAboutSceneEvent(eventType, sceneHandle, data, data2);
		}
	}

	#endregion

	#region Tester User

	internal class TesterSceneUser : SceneUserBase
	{
		internal TesterSceneUser() : base(SceneUserType.Tester)
		{
		}

		/// <summary>
		/// Both overrides only forward to the base.
		/// </summary>
		public override ISceneHandle LoadScene(Uri sceneUri, UriManager uriManager)
		{
			return base.LoadScene(sceneUri, uriManager);
		}

		public override void ReleaseScene(ISceneHandle sceneHandle)
		{
			base.ReleaseScene(sceneHandle);
		}
	}

	#endregion
}
