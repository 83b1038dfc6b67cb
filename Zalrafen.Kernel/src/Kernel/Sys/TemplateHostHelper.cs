/*
 * Wraps one template host, building a DataModelHelper for each named data model and each template,
 * and resolves host-relative item paths for SceneModelHelper. The constructor fills the lookups
 * once, and nothing here changes them later. The three-out TryResolve splits a path into a model
 * and an item name. The DataItem overload then asks that model's DataModelHelper for the item.
 * Tree-node lookups go through the named models in turn.
 */
using System;
using System.Collections.Generic;
using Zalrafen.Kernel.Animation;
using Zalrafen.Remoting4.SceneModel;
using String = System.String;
using Zalrafen.Remoting4.Templates;

namespace Zalrafen.Kernel.Sys
{
	/// <summary>
	/// Data models of one template host: named models (the "" name is the default) and one model
	/// per template.
	/// </summary>
	class TemplateHostHelper
	{
		SceneModelHelper sceneModelHelper;
		public SceneModelHelper SceneModelHelper { get { return sceneModelHelper; } }

		DataModelHelper dmDefault;
		public DataModelHelper DefaultDataModel { get { return dmDefault; } }

		string hostPath;
		public string HostPath { get { return hostPath; } }


		/// <summary>
		/// Both lookups stay null until their first entry, so every reader checks for null first.
		/// </summary>
		Dictionary<string, DataModelHelper> dmHelperByName;
		Dictionary<string, DataModelHelper> dmHelperByTemplate;

		TemplateHost host;

		internal TemplateHostHelper(SceneModelHelper sceneModelHelper, TemplateHost host, string hostPath)
		{
			// These fields are set before any DataModelHelper is built, because a named model's
			// constructor reads HostPath and SceneModelHelper from this object to fill tags and
			// register channels.
			this.sceneModelHelper = sceneModelHelper;
			this.hostPath = hostPath;
			this.host = host;

			foreach (String name in host.DataModelNames) 
			{
				if (dmHelperByName == null)
					dmHelperByName = new Dictionary<string, DataModelHelper>();

				DataModelHelper dmh = new DataModelHelper(this, host.GetDataModel(name), name);
				// Add throws on a repeated model name.
				dmHelperByName.Add(name, dmh);

				if (name == "")
					this.dmDefault = dmh;
			}

			foreach (Template t in host.Templates)
			{
				if (dmHelperByTemplate == null)
					dmHelperByTemplate = new Dictionary<string, DataModelHelper>();
				// Passing null as the model name means template items get no tags or channel
				// registration. A repeated template name throws on Add.
				dmHelperByTemplate.Add(t.Name, new DataModelHelper(this, t.DataModel, null));
			}
		}

		public bool TryResolveLegacyExternal(string extName, out DataItem dataItem)
		{
            if (dmDefault != null)
                return dmDefault.TryResolve(extName, out dataItem);

            dataItem = null;
            return false;
		}

		internal IDictionary<string, DataItem> GetLegacyExternals()
		{
			if (dmDefault != null)
				return dmDefault.Items;
			
			return null;
		}
		
		public bool TryResolve(string path, out DataItem dataItem)
		{
			dataItem = null;
			DataModelHelper dataModelHelper;
			string diName;
			// Requiring diName rejects paths that name only a model, so "$M" or "Tpl" gives false
			// here even when the model exists.
			if (TryResolve(path, out dataModelHelper, out diName)
				&& (diName != null)
				&& dataModelHelper.TryResolve(diName, out dataItem))
				return true;

			return false;
		}

		public bool TryResolve(string path, out DataModelHelper dmh, out string diName)
		{
			dmh = null;
			diName = null;

			if (path == null)
				return false;

			// ".x" means item x in the default model; "$Name.x" means a named model; "Tpl.x" means
			// a template's model. With no '.', the model alone is returned and diName stays null.
			if (path.StartsWith("."))
			{
				if (this.dmDefault == null)
					return false;
				
				dmh = this.dmDefault;
				// For example, ".a.b" gives diName "a.b". A lone "." gives "", which
				// DataModelHelper rejects.
				diName = path.Substring(1);
				return true;
			}

			if (path.StartsWith("$"))
			{
				int nameEndIndex = path.IndexOf('.');
				if (nameEndIndex < 0)
				{
					if ((dmHelperByName != null) && dmHelperByName.TryGetValue(path.Substring(1), out dmh))
					{
						diName = null;
						return true;
					}
				}
				else
				{
					// For example, "$M.a.b" has the dot at index 2, so the model name is "M" and
					// diName is "a.b".
					if ((dmHelperByName != null) && dmHelperByName.TryGetValue(path.Substring(1, nameEndIndex - 1), out dmh))
					{
						diName = path.Substring(nameEndIndex + 1);
						return true;
					}
				}
			}
			else
			{
				// An empty path selects the default model itself.
				if (path == "")
				{
					dmh = this.dmDefault;
					diName = null;
					return dmh != null;
				}

				int nameEndIndex = path.IndexOf('.');
				if (nameEndIndex < 0)
				{
					if ((dmHelperByTemplate != null) && dmHelperByTemplate.TryGetValue(path, out dmh))
					{
						diName = null;
						return true;
					}
				}
				else
				{
					// Only the first dot splits the path, so "Tpl.x.y" gives template "Tpl" and
					// diName "x.y".
					if ((dmHelperByTemplate != null) && dmHelperByTemplate.TryGetValue(path.Substring(0, nameEndIndex), out dmh))
					{
						diName = path.Substring(nameEndIndex + 1);
						return true;
					}
				}
			}

			return false;
		}

		internal bool TryResolve(ChannelTreeNode treeNode, out DataItemTag dit)
		{
			dit = null;
			// Only named models are searched; template models are skipped here.
			if (treeNode != null && dmHelperByName != null)
			{
				foreach (var val in dmHelperByName)
				{
					if (val.Value.TryResolve(treeNode, out dit))
						return true;
				}
			}
			return false;
		}
	}
}
