/*
 * Keeps designer-only state for a VScene: shortcut containers, the selected container, popup size,
 * the annotation flag and a list of bookmarks. Get attaches one SceneDT to each scene through the
 * scene's DesignTag and returns it on later calls. Serialize writes a version-3 record whose
 * fields Deserialize reads back in the same order, reading annotations only from version 2 and
 * bookmarks only from version 3. Bookmarks are held in deserBM until OnDeserialization builds the
 * live list and drops shortcut containers that have no Site.
 */
using System;
using System.Collections;
using System.Drawing;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Zalrafen.Designer
{
	internal sealed class SceneDT : IVSerializable, IDeserializationCallback
	{
		private VScene scene;

		/// <summary>
		/// On save, null, disposed or unsited entries are left out.
		/// </summary>
		internal IVContainer[] ShortCutContainers;
		internal IVContainer SelectedContainer;
		internal List<SceneBookmarkDT> bookmarks;
		internal bool ShowAnnotations;
		
		internal static Icon iconRoot, iconSub, iconContentSub, iconRootHL, iconSubHL, iconContentSubHL;
		
		static SceneDT ()
		{
			iconRoot		= ResourceHelper.GetIcon (typeof(SceneDT), "Images.TreeShortCutRoot.ico");
			iconSub	= ResourceHelper.GetIcon (typeof(SceneDT), "Images.TreeShortCutSub.ico");
			iconContentSub	= ResourceHelper.GetIcon (typeof(SceneDT), "Images.TreeShortCutContentSub.ico");
			iconRootHL		= ResourceHelper.GetIcon (typeof(SceneDT), "Images.TreeShortCutRootHL.ico");
			iconSubHL		= ResourceHelper.GetIcon (typeof(SceneDT), "Images.TreeShortCutSubHL.ico");
			iconContentSubHL	= ResourceHelper.GetIcon (typeof(SceneDT), "Images.TreeShortCutContentSubHL.ico");
		}

		/// <summary>
		/// Default popup size is 120 by 200, replaced by the stored values on deserialization.
		/// </summary>
		internal int shortCutPopupSizeX = 120;
		internal int shortCutPopupSizeY = 200;
		
		private SceneDT (VScene scene)
		{
			this.scene = scene;
			bookmarks	= new List<SceneBookmarkDT> ();
		}

		/// <summary>
		/// The instance is created lazily and cached in DesignTag, so repeated calls return the
		/// same object; a DesignTag holding any other type is overwritten.
		/// </summary>
		public static SceneDT Get (VScene scene)
		{
			if (scene == null) throw new ArgumentNullException ("scene");
			SceneDT ret = scene.DesignTag as SceneDT;

			if (ret == null)
			{
				ret = new SceneDT (scene);
				scene.DesignTag = ret;
			}

			return ret;
		}

		#region IVSerializable Members

		void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
		{
			// Deserialize accepts streams up to version 3, and the write order below must match
			// its read order.
			serializer.WriteVersion (3, Zalrafen2008.R5_15, "Scene", true);
			
			serializer.Write (scene);
			// A null or empty array writes a null in this slot, and the cast picks the string
			// overload of Write.
			if (ShortCutContainers == null || ShortCutContainers.Length == 0)
				serializer.Write ((string)null);
			else
			{
				ArrayList shortCuts = new ArrayList ();
				// Example: [a, disposed b, c] writes [a, c]; if every entry is filtered out, null
				// is written instead of an empty array.
				foreach (IVContainer ic in ShortCutContainers)
					if (ic != null && ! ic.IsDisposed && ic.Site != null)
						shortCuts.Add (ic);
				serializer.Write (shortCuts.Count != 0 ? (IVContainer[])shortCuts.ToArray (typeof(IVContainer)) : null);
			}
			serializer.Write (shortCutPopupSizeX);
			serializer.Write (shortCutPopupSizeY);
			serializer.Write (SelectedContainer);
			serializer.Write (ShowAnnotations);
			serializer.Write(bookmarks.ToArray());
		}

		void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			// The returned stream version gates the optional trailing fields.
			short version = deserializer.ReadVersion (3);

			scene = (VScene)deserializer.ReadObject ();
			ShortCutContainers = (IVContainer[])deserializer.ReadObject ();
			shortCutPopupSizeX = deserializer.ReadInt32 ();
			shortCutPopupSizeY = deserializer.ReadInt32 ();
			SelectedContainer = (IVContainer)deserializer.ReadObject ();
			// Version 1 streams leave ShowAnnotations at its current value, false for a new
			// instance.
			if(version >= 2)
				ShowAnnotations = deserializer.ReadBoolean() ;

			if (version >= 3)
				deserBM = (SceneBookmarkDT[] ) deserializer.ReadObject();
		}

		public void OnDeserialization(object sender)
		{
			// A null array becomes an empty list, so ShortCutContainers is not null after this
			// method.
			ArrayList shortCuts = ShortCutContainers != null ? new ArrayList (ShortCutContainers) : new ArrayList ();

			// Walks backwards so that RemoveAt does not shift entries still to be checked.
			for (int i = shortCuts.Count-1; i > 0; i--)
			{
				if (((IVContainer)shortCuts[i]).Site == null)
					shortCuts.RemoveAt (i);
			}
			
			ShortCutContainers = (IVContainer[])shortCuts.ToArray (typeof(IVContainer));

			// Streams older than version 3 end up with an empty bookmark list.
			if (deserBM != null)
				bookmarks = new List<SceneBookmarkDT>(deserBM);
			else
				bookmarks = new List<SceneBookmarkDT>();
			deserBM = null;
		}

		/// <summary>
		/// Holds bookmarks only between Deserialize and OnDeserialization.
		/// </summary>
		SceneBookmarkDT[] deserBM;
		#endregion
	}

		#region helper classes

		/// <summary>
		/// Design-Time data structure to hold a bookmark entry.
		/// </summary>
		internal sealed class SceneBookmarkDT : IVSerializable
		{
			internal string name;
			internal IVContainer container;
			internal IVComponent[] components;
			internal VLink[] links;

			/// <summary>
			/// Stores the given arrays by reference, without copying them.
			/// </summary>
			public SceneBookmarkDT(string name, IVContainer container, IVComponent[] components, VLink[] links)
			{
				this.name=name;
				this.container=container;
				this.components=components;
				this.links=links;
			}

			#region IVSerializable Members

			void IVSerializable.Serialize(ISerializer serializer, StreamingContext context)
			{
				serializer.WriteVersion(1);
				serializer.Write(name);
				serializer.Write(container);
				serializer.Write(components);
				serializer.Write(links);
			}

			void IVSerializable.Deserialize(IDeserializer deserializer, StreamingContext context)
			{
				deserializer.ReadVersion(1);
				// The name is read as a string, while the other fields go through ReadObject and
				// are cast back to their types.
				name=deserializer.ReadString();
				container=(IVContainer)deserializer.ReadObject();
				components=(IVComponent[])deserializer.ReadObject();
				links=(VLink[])deserializer.ReadObject();
			}

			#endregion
		}

		#endregion
}
