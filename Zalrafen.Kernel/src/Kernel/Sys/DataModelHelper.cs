/*
 * Flattens a data model's tree of data items into one dictionary keyed by dotted path, so a
 * template host can resolve an item path with a single lookup. The constructor walks the tree
 * once. When a data model name is given, the walk also stamps each item's DataItemTag with its
 * full path, model name and host path, and registers the item's channel with the scene's
 * SceneModelHelper. DataItemTag then builds the item's address from those three values and caches
 * it until any of them changes.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Animation;
using Zalrafen.Remoting4.SceneModel;
using String = System.String;

namespace Zalrafen.Kernel.Sys
{
	class DataModelHelper
	{
		/// <summary>
		/// Created only when a named item is found, so it stays null for an empty or missing model,
		/// and both TryResolve methods then return false.
		/// </summary>
		Dictionary<string, DataItem> dmItems;
		public IDictionary<string, DataItem> Items { get { return dmItems; } }

		TemplateHostHelper hostHelper;
		public TemplateHostHelper HostHelper { get { return hostHelper; } }

		DataModel dataModel;
		public DataModel DataModel { get { return dataModel; } }

		public DataModelHelper(TemplateHostHelper hostHelper, DataModel dataModel, string dataModelName = null)
		{
			this.dataModel = dataModel;
			this.hostHelper = hostHelper;

			// Starts the recursion at the top level with an empty root and no parent path.
			this.CreateDataItems("", null, dataModel?.Items, dataModelName);
		}

		void CreateDataItems(string root, string path, DataItemCollection items, string dataModelName)
		{
			if (items == null)
				return;

			foreach (DataItem di in items)
			{
				if (String.IsNullOrEmpty(di.Name))
					continue;

				// A child gets its parent's path plus a dot, so item Speed under Car is keyed
				// "Car.Speed".
				string fullPath = path != null ? string.Format("{0}.{1}", path, di.Name) : di.Name;
				string dmTreeNodeTagDiFullPath = root + fullPath;
				if (dmItems == null)
					dmItems = new Dictionary<string, DataItem>();
				// An item whose path repeats an earlier one replaces it.
				dmItems[dmTreeNodeTagDiFullPath] = di;

				DataItemTag dit = null;
				// Without a model name, items are only indexed; their tags and channels are left
				// untouched.
				if (dataModelName != null)
				{
					dit = DataItemHelper.GetDataItemTag(di);
					dit.FullPath = dmTreeNodeTagDiFullPath;
					dit.DataModelName = dataModelName;
					dit.HostPath = hostHelper.HostPath;
					// AddChannel uses Dictionary.Add, so the same channel on two items throws.
					if (dit.Channel != null)
						hostHelper.SceneModelHelper.AddChannel(dit.Channel, di);
				}

				IDataItemChildren dic = di as IDataItemChildren;
				// The recursion passes fullPath rather than the root-prefixed key, so the root is
				// prepended only once to each key.
				if ((dic != null) && (dic.IsEmpty == false))
					this.CreateDataItems(root, fullPath, ((IDataItemChildren)di).Items, dataModelName);
			}
		}

		public bool TryResolve(string path, out DataItem dataItem)
		{
			dataItem = null;

			if (dmItems == null)
				return false;

			if (String.IsNullOrWhiteSpace(path))
				return false;

			// Accepts slash or dot separators and leading separators, so "/Car/Speed" becomes
			// "Car.Speed".
			path = path.Replace('/', '.').TrimStart('.');
			return dmItems.TryGetValue(path, out dataItem);
		}

		public bool TryResolve(ChannelTreeNode treeNode, out DataItemTag dit)
		{
			dit = null;
			if (treeNode != null && dmItems != null)
			{
				// Scans every item and compares its tag's node with ==; the first match in
				// dictionary order wins.
				foreach (var val in dmItems)
				{
					DataItemTag ditvNext = DataItemHelper.GetDataItemTag(val.Value);
					if (ditvNext.TreeNode == treeNode)
					{
						dit = ditvNext;
						return true;
					}
				}
			}
			return false;
		}
	}

	[System.Runtime.Serialization.DataContract]
	internal sealed class DataItemTag
	{
		/// <summary>
		/// Weak references let the tag point at the channel and the tree node without keeping them
		/// alive; once either is collected, its getter returns null.
		/// </summary>
		private WeakReference wrChannel;
		public IDataChannel Channel
		{
			get 
			{
				if (wrChannel == null)
					return null;
				return wrChannel.Target as IDataChannel;
			}
			set
			{
				wrChannel = value != null ? new WeakReference(value) : null;
			}
		}

		/// <summary>The scene's external this item stands for (VScene.AddExternals); null for a data channel's item.</summary>
		public CModel.VExternal External { get; set; }

		private WeakReference wrTreeNode;
		public ChannelTreeNode TreeNode
		{
			get
			{
				if (wrTreeNode == null)
					return null;

				return wrTreeNode.Target as ChannelTreeNode;
			}
			set
			{
				wrTreeNode = value != null ? new WeakReference(value) : null;
			}
		}

		
		private string _HostPath;
		public string HostPath
		{
			get { return _HostPath; }
			set
			{
				_HostPath = value;
				// Setting any of the three inputs to ASyncAddress clears the cached address so it
				// is rebuilt on the next read.
				_ASyncAddress = null;
			}
		}

		private string _DataModelName;
		public string DataModelName
		{
			get { return _DataModelName; }
			set
			{
				_DataModelName = value;
				_ASyncAddress = null;
			}
		}

		private string _FullPath;			// Full path within DataModel!
		public string FullPath 
		{
			get { return _FullPath; }
			set 
			{
				_FullPath = value;
				_ASyncAddress = null;
			}
		}

		private string _ASyncAddress;
		public string ASyncAddress
		{
			get
			{
				if (FullPath == null)
					return null;

				// Four forms: ".Car.Speed" with no host and no model, "$dm.Car.Speed" with model
				// dm, "sub/.Car.Speed" with host sub, and "sub/$dm.Car.Speed" with both.
				if (_ASyncAddress == null)
					if (String.IsNullOrWhiteSpace(HostPath))
						if (String.IsNullOrEmpty(DataModelName))
							_ASyncAddress = String.Format(".{0}", FullPath);
						else
							_ASyncAddress = String.Format("${0}.{1}", DataModelName, FullPath);
					else
						if (String.IsNullOrEmpty(DataModelName))
							_ASyncAddress = String.Format("{0}/.{1}", HostPath, FullPath);
						else
							_ASyncAddress = String.Format("{0}/${1}.{2}", HostPath, DataModelName, FullPath);

				return _ASyncAddress;
			}
		}

        /// <summary>
        /// Only items outside a named data model get one; "Car.Speed" becomes "/Car/Speed".
        /// </summary>
        public string LegacyExternalPath { get { return FullPath == null || !string.IsNullOrEmpty(DataModelName) ? null : "/" + FullPath.Replace('.', '/'); } }
    }
}
