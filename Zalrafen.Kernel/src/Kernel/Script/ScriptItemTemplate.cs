/*
 * Describes one entry a script editor can offer: a name, a shortcut key, a default name and a
 * prototype ScriptItem that new items are cloned from. A template without a prototype is a
 * separator. The two static separator templates mark where input and output items begin, and
 * IsInput and IsOutput report them as true or false.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.Kernel.Script
{
	public struct ScriptItemTemplate
	{
		#region Separators

		public static ScriptItemTemplate SEPARATOR_INPUT =
			new ScriptItemTemplate("*SEP_IN*", Keys.None, null, null);
		public static ScriptItemTemplate SEPARATOR_OUTPUT =
			new ScriptItemTemplate("*SEP_OUT*", Keys.None, null, null);

		#endregion

		private String name;
		private Keys shortCutKey;
		private String defaultName;
		private ScriptItem scriptItem;
		
		public String Name { get { return name; } }
		public Keys ShortCutKey { get { return shortCutKey; } }
		public String DefaultName { get { return defaultName; } }
		public ScriptItem ScriptItem { get { return scriptItem; } }

		public bool IsNamedItem { get { return scriptItem is ScriptNamedItem; } }

		/// <summary>
		/// Input/output items answer from the item itself; separators answer by name, so the input
		/// separator gives true and the output separator false; anything else gives null.
		/// </summary>
		public bool? IsInput
		{
			get
			{
				if (scriptItem is ScriptNamedInputOutputItem)
					return ((ScriptNamedInputOutputItem)scriptItem).IsInput;

				if (name == SEPARATOR_INPUT.Name)
					return true;
				if (name == SEPARATOR_OUTPUT.Name)
					return false;

				return null;
			}
		}

		public bool? IsOutput
		{
			get
			{
				if (scriptItem is ScriptNamedInputOutputItem)
					return ((ScriptNamedInputOutputItem)scriptItem).IsOutput;

				if (name == SEPARATOR_OUTPUT.Name)
					return true;
				if (name == SEPARATOR_INPUT.Name)
					return false;

				return null;
			}
		}
		public bool IsProperty { get { return scriptItem is ScriptPropertyItem; } }

		public bool IsMethod
		{
			get
			{
				return scriptItem is ScriptMethodEventItem
					&& ((ScriptMethodEventItem)scriptItem).IsMethod;
			}
		}

		public bool IsEvent
		{
			get
			{
				return scriptItem is ScriptMethodEventItem
					&& ((ScriptMethodEventItem)scriptItem).IsEvent;
			}
		}

		/// <summary>
		/// Any template built with a null item counts as a separator, not only the two static ones.
		/// </summary>
		public bool IsSeparator { get { return scriptItem == null; } }

		public Object TypeTag
		{
			get
			{
				if (scriptItem == null) return null;
				return scriptItem.TypeTag;
			}
		}

		[Localizable(false)]
		public ScriptItemTemplate(String name, Keys shortCutKey, String defaultName, ScriptItem scriptItem)
		{
			this.name = name;
			this.shortCutKey = shortCutKey;
			this.defaultName = defaultName;
			this.scriptItem = scriptItem;
		}

		/// <summary>
		/// Separators and non-named templates give null. Otherwise a clone of the prototype, not
		/// the prototype itself, gets the given name and category; a clone that is not a
		/// ScriptNamedItem also gives null.
		/// </summary>
		public ScriptItem CreateItem(String name, String category)
		{
			if (!IsNamedItem)
				return null;
			ScriptNamedItem item = scriptItem.Clone() as ScriptNamedItem;
			if (item == null)
				return null;
			item.Name = name;
			item.Category = category;
			return item;
		}
	}
}
