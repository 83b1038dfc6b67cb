using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace Zalrafen.OSC
{
	/// <summary>
	/// Controls that an OscManager puts into one group are sent together: when a control marked
	/// GroupTrigger changes, the values of all the group's controls go out in one bundle per
	/// manager.
	/// </summary>
	public class OscGroup : Component
	{
		private ArrayList				members = new ArrayList ();

		// --------------------------------------------------------
		public OscGroup ()
			: this (null)
		{
		}

		// --------------------------------------------------------
		public OscGroup (IContainer container)
		{
			if (container != null)
				container.Add (this);
		}

		// --------------------------------------------------------
		public void Attach (OscManager manager, Control control)
		{
			members.Add (new object[] { manager, control });
		}

		// --------------------------------------------------------
		public void Detach (OscManager manager, Control control)
		{
			for (int i = members.Count - 1; i >= 0; i--)
			{
				object[] member = (object[]) members[i];
				if (member[0] == manager && member[1] == control)
					members.RemoveAt (i);
			}
		}

		// --------------------------------------------------------
		public void Send ()
		{
			Hashtable bundles = new Hashtable ();

			foreach (object[] member in members)
			{
				OscManager manager = (OscManager) member[0];
				OscElement element = manager.Evaluate ((Control) member[1]);
				if (element == null)
					continue;

				OscBundle bundle = (OscBundle) bundles[manager];
				if (bundle == null)
					bundles[manager] = bundle = new OscBundle ();
				bundle.AddElement (element);
			}

			foreach (DictionaryEntry entry in bundles)
				((OscManager) entry.Key).Send ((OscBundle) entry.Value);
		}

	} //..end of class OscGroup

}//.. end namespace
