/*
 * Indexes a scene's tree of template hosts by their path relative to the scene, with one
 * TemplateHostHelper per host. A string such as "host/path/item" is resolved to a data item by
 * splitting it at the last slash and asking that host's helper for the rest. Successful item
 * lookups are cached under a lock. The class also maps data channels to their items; that map is
 * filled through AddChannel while the data models are indexed.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Animation;
using Zalrafen.Remoting4.SceneModel;
using String = System.String;
using Zalrafen.Remoting4.Templates;

namespace Zalrafen.Kernel.Sys
{
	class SceneModelHelper 
	{
		private SceneTemplates sceneHost;
		internal Dictionary<String, TemplateHostHelper> hostHelpers = new Dictionary<string, TemplateHostHelper>();
		private TemplateHostHelper sceneHostHelper = null;
		public TemplateHostHelper SceneHostHelper { get { return sceneHostHelper; } }

		/// <summary>
		/// Initialized inline so the map exists before the constructor builds the host helpers.
		/// </summary>
		private Dictionary<IDataChannel, DataItem> diPerChannel = new Dictionary<IDataChannel, DataItem>();
		internal void AddChannel(IDataChannel channel, DataItem di)
		{
			diPerChannel.Add(channel, di);
		}

		public DataItem this[IDataChannel channel]
		{
			get
			{
				DataItem dataItem = null;
				if (channel != null)
					diPerChannel.TryGetValue(channel, out dataItem);
				return dataItem;
			}
		}

		public SceneModelHelper(SceneModel sceneModel, SceneTemplates sceneHost)
		{
			this.sceneHost = sceneHost;
			this.AddHost(sceneHost);
		}

		private void AddHost(TemplateHost host)
		{
			// Strips the scene host's own path prefix and any trailing slashes; the scene host
			// itself yields "" and becomes sceneHostHelper.
			String hostPath = host.Fullpath.Substring(sceneHost.Fullpath.Length).TrimEnd('/');

			TemplateHostHelper hostHelper = new TemplateHostHelper(this, host, hostPath);
			// Add throws if two hosts reduce to the same relative path.
			hostHelpers.Add(hostPath, hostHelper);
			if (hostPath == "")
				sceneHostHelper = hostHelper;

			foreach (TemplateHost subHost in host.Hosts)
				this.AddHost(subHost);
		}

		public bool TryResolveLegacyExternal(string extName, out DataItem dataItem)
		{
			if (sceneHostHelper != null)
				return sceneHostHelper.TryResolveLegacyExternal(extName, out dataItem);
			
			dataItem = null;
			return false;
		}

		public IDictionary<string, DataItem> GetLegacyExternals()
		{
			if (sceneHostHelper != null)
				return sceneHostHelper.GetLegacyExternals();
			
			return null;
		}

		Dictionary<string, DataItem> cache;
		public bool TryResolve(string path, out DataItem dataItem)
		{
			// Only hits are cached, so an unresolved path is looked up again on every call; the
			// lock guards the lazily created cache.
			lock (this)
			{
				if ((cache != null) && cache.TryGetValue(path, out dataItem))
					return true;

				if (this.TryResolveInternal(path, out dataItem))
				{
					if (cache == null)
						cache = new Dictionary<string, DataItem>();
					cache.Add(path, dataItem);

					return true;
				}

				return false;
			}
		}

		private bool TryResolveInternal(string path, out DataItem dataItem)
		{
			dataItem = null;
			if (String.IsNullOrWhiteSpace(path))
				return false;

			TemplateHostHelper hostHelper = null;
			string dataItemPath;
			if ((this.TryResolve(path, out hostHelper, out dataItemPath) == false)
				|| (hostHelper.TryResolve(dataItemPath, out dataItem) == false))
				return false;

			return true;
		}

		public bool TryResolve(string path, out DataModelHelper dmh)
		{
			dmh = null;

			TemplateHostHelper hostHelper;
			string item, diName;
			// Succeeds only when the part after the host names a data model itself, which the host
			// helper signals by returning a null item name.
			if (this.TryResolve(path, out hostHelper, out item)
				&& hostHelper.TryResolve(item, out dmh, out diName)
				&& (diName == null))
				return true;

			return false;
		}

		public bool TryResolve(string path, out TemplateHostHelper hostHelper, out string dataItemPath)
		{
			hostHelper = null;
			dataItemPath = null;

			if (path == null)
				return false;

			// For example, "a/b/Car.Speed" gives host key "a/b" and item "Car.Speed". A path with
			// no slash left after the leading ones are trimmed, such as "Car.Speed", goes to the
			// scene host.
			path = path.TrimStart('/');
			int slashIndex = path.LastIndexOf('/');
			if (slashIndex < 1)
			{
				hostHelper = this.sceneHostHelper;
				dataItemPath = path;
				return true;
			}

			if (hostHelpers.TryGetValue(path.Substring(0, slashIndex), out hostHelper))
			{
                dataItemPath = path.Substring(slashIndex + 1);
                return true;
            }

			return false;
		}

		internal bool TryResolve(ChannelTreeNode treeNode, out DataItemTag dit)
		{
			dit = null;
			// Asks each host in dictionary order and returns the first match.
			foreach (KeyValuePair<string, TemplateHostHelper> kvp in hostHelpers)
			{
				if (kvp.Value.TryResolve(treeNode, out dit))
					return true;
			}

			return false;
		}
	}
}
