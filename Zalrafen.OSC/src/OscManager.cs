/*
 * Lets the designer attach an OSC address, an optional group and a group-trigger flag to text
 * boxes, buttons, up-down controls and track bars, then sends values over UDP when those controls
 * change. Each control's settings live in a Values object, stored in a Hashtable keyed by the
 * control. Each Values object hooks one change event on its control. On a change it either sends a
 * one-element bundle through the manager's writer, or, for a grouped control marked as trigger,
 * asks the group to send. The writer comes from MUdpWriter.Get, which shares one UDP writer among
 * all managers whose destination resolves to the same address and port. The shared writer is
 * released through Attach and Detach.
 */
using System;
using System.Collections;

using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Zalrafen.OSC
{
	/// <summary>
	/// The designer shows these as extra properties on each control and calls GetX/SetX for them.
	/// </summary>
	[
		ProvideProperty("Address", typeof(Control)),
		ProvideProperty("Group", typeof(Control)),
		ProvideProperty("GroupTrigger", typeof(Control)),
		ToolboxBitmap(typeof(Zalrafen.OSC.OscManager), "OSC.bmp")
	]
	public class OscManager : Component, IExtenderProvider, ISupportInitialize
	{
										/// <summary>
										/// Null until a valid destination is applied outside design
										/// mode and initialization. MUdpWriter.Detach also sets it
										/// back to null, and the same object may be shared with
										/// other managers.
										/// </summary>
										private MUdpWriter		writer;

		// --------------------------------------------------------------

		private string					destIP;
		/// <summary>
		/// Starts at zero, which MUdpWriter.Get treats as no destination, so nothing is sent until
		/// a port from 1 to 65535 is set.
		/// </summary>
		private int						destPort;

		// --------------------------------------------------------------
		public string DestIP
		{
			get { return (destIP); }
			set
			{
				// Assigning the same value again does not rebuild or reattach the writer.
				if (destIP != value)
				{
					destIP = value;
					OnNetworkChanged ();
				}
			}
		}

		// --------------------------------------------------------------
		public int DestPort
		{
			get { return (destPort); }
			set
			{
				if (destPort != value)
				{
					destPort = value;
					OnNetworkChanged ();
				}
			}
		}

		// --------------------------------------------------------------
		protected virtual void OnNetworkChanged()
		{
			// Skip this while in the designer or between BeginInit and EndInit. Otherwise setting
			// DestIP and then DestPort would open a writer for a half-set destination. EndInit
			// applies the final values.
			if (DesignMode || initializing)
				return;

			// Detach first. It disposes the writer once no manager uses it, and it sets writer to
			// null.
			if (writer != null)
				writer.Detach (this);
			// Returns null when DestIP is null or cannot be parsed, or when the port is out of
			// range. In that case Send does nothing until a later change yields a writer.
			writer = MUdpWriter.Get (this);
			return;
		}

		// --------------------------------------------------------------
		public OscElement Evaluate (Control c)
		{
			// Controls with no settings get null here, and Values.Evaluate also returns null when
			// no address is set.
			Values v = (Values) values[c];
			if (v == null)
				return (null);

			return (v.Evaluate ());
		}




		// ------------------------------------------------------------
		public void Send (OscBundle bundle)
		{
			// Sending does nothing until a writer exists, for example when DestIP could not be
			// parsed.
			if (writer == null || bundle == null)
				return;

			writer.Send (bundle);
		}


		// --------------------------------------------------------------
		public OscManager()
			:this(null)
		{
		}

		// --------------------------------------------------------------
		private Hashtable				values = new Hashtable ();

		// --------------------------------------------------------------
		public OscManager (IContainer container)
		{
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			if (container != null)
				container.Add (this);
		}


		// --------------------------------------------------------------
		protected override void Dispose( bool disposing )
		{
			// Detaching removes this manager from the shared writer. If it was the last manager,
			// the writer is disposed and dropped from the static table.
			if (disposing)
			{
				if (writer != null)
					writer.Detach (this);
				writer = null;
			}

			base.Dispose( disposing );
		}






		#region IExtenderProvider Stuff
		// --------------------------------------------------------------

		[Category("OSC")]
		[DefaultValue(null)]
		public string GetAddress(Control control)
		{
			// Returning the same defaults as the DefaultValue attributes when no entry exists lets
			// the designer treat unset controls as unchanged.
			Values values = (Values) this.values[control];
			if (values == null)
				return null;

			return (values.Address);
		}

		public void SetAddress(Control control, string value)
		{
			Values values = (Values) this.values[control];
			// The per-control entry is created on first set. It is unhooked and removed once
			// Address, Group and GroupTrigger are all back to defaults.
			if (values == null)
			{	values = new Values (this, control);
				this.values[control] = values;
			}

			// The setter adds a missing leading slash, so "volume" becomes "/volume", while null
			// and "" are stored as given.
			values.Address = value;

			// Clearing the address can leave every setting at its default, which unhooks the
			// control's event and drops the entry.
			if (values.IsEmpty == true)
			{
				values.Dispose ();
				this.values.Remove (control);
			}
		}

		// --------------------------------------------------------------

		[Category("OSC")]
		[DefaultValue(null)]
		public OscGroup GetGroup(Control control)
		{
			Values values = (Values) this.values[control];
			if (values == null)
				return null;

			return (values.Group);
		}

		public void SetGroup(Control control, OscGroup value)
		{
			Values values = (Values) this.values[control];
			if (values == null)
			{	values = new Values (this, control);
				this.values[control] = values;
			}

			// Detach from the old group before attaching to the new one, so a control belongs to
			// at most one group.
			if (values.Group != value)
			{
				// The old group's Detach receives both this manager and the control.
				if (values.Group != null)
					values.Group.Detach (this, control);

				values.Group = value;

				if (values.Group != null)
					values.Group.Attach (this, control);
			}

			if (values.IsEmpty == true)
			{
				values.Dispose ();

				if (values.Group != null)
					values.Group.Detach (this, control);

				this.values.Remove (control);
			}
		}

		// --------------------------------------------------------------

		[Category("OSC")]
		[DefaultValue(false)]
		public bool GetGroupTrigger(Control control)
		{
			Values values = (Values) this.values[control];
			if (values == null)
				return false;

			return (values.GroupTrigger);
		}

		public void SetGroupTrigger(Control control, bool value)
		{
			Values values = (Values) this.values[control];
			if (values == null)
			{	values = new Values (this, control);
				this.values[control] = values;
			}

			// Unlike Address, this does not change Group, so a trigger flag alone keeps the entry
			// alive.
			values.GroupTrigger = value;

			if (values.IsEmpty == true)
			{
				values.Dispose ();
				this.values.Remove (control);
			}
		}


		// --------------------------------------------------------------
		bool IExtenderProvider.CanExtend(object extendee)
		{
			// Only these control types get the Address, Group and GroupTrigger properties in the
			// designer.
			return (Values.CanExtend (extendee));
		}

		// --------------------------------------------------------------

		#endregion // IExtenderProvider Stuff


		bool			initializing;

		// ---------------------------------------
		void ISupportInitialize.BeginInit()
		{
			// While this is set, changes to DestIP and DestPort are only stored.
			initializing = true;
		}
		// ---------------------------------------
		void ISupportInitialize.EndInit()
		{
			initializing = false;
			// Applies the final destination once, after the designer has set every property.
			OnNetworkChanged ();
		}



		// --------------------------------------------------------------
		private class MUdpWriter : UdpWriter
		{
							/// <summary>
							/// Managers currently using this writer. When the list becomes empty,
							/// the writer is removed and disposed.
							/// </summary>
							private ArrayList					managers = new ArrayList ();
							private string						key;


			/// <summary>
			/// This is shared by all managers. Those that resolve to the same "address:port" key
			/// share one writer.
			/// </summary>
			private static Hashtable	writers = new Hashtable ();

			// ------------------------------------------------
			public MUdpWriter (string key, string addr, int port)
				: base (addr, port)
			{
				// Kept so Detach can remove this writer from the static table under the same key
				// it was stored with.
				this.key = key;
			}

			// ------------------------------------------------
			public static MUdpWriter Get (OscManager m)
			{
				// --------------------------------------------
				System.Net.IPAddress addr = null;

				// A null address or a port outside 1 to 65535 skips parsing, so addr stays null
				// and no writer is returned.
				if (m.destIP != null && m.destPort > 0 && m.destPort <= 65535)
				{
					try
					{	
						// An address that cannot be parsed yields no writer, so this manager stays
						// silent.
						addr = System.Net.IPAddress.Parse (m.destIP);
					}
					catch
					{
						return (null);
					}
				}

				if (addr == null)
					return (null);

				string key = string.Format ("{0}:{1}", addr, m.destPort);

				MUdpWriter writer = (MUdpWriter) writers[key];
				if (writer == null)
				{
					// Created only when no writer exists for the key. Later managers with the same
					// key reuse this one.
					writer = new MUdpWriter (key, m.destIP, m.destPort);
					writers[key] = writer;
				}

				// Every successful Get attaches the manager. OnNetworkChanged detaches the
				// previous writer first, so a manager is attached at most once.
				writer.Attach (m);
				return (writer);
			}

			// ------------------------------------------------
			public void Attach (OscManager m)
			{
				managers.Add (m);
			}

			// ------------------------------------------------
			public void Detach (OscManager m)
			{
				// After the last manager leaves, the key is freed, and a later Get for the same
				// destination builds a new writer.
				managers.Remove (m);
				if (managers.Count == 0)
				{
					writers.Remove (key);
					Dispose ();
				}

				// Cleared even when other managers still hold the writer, because this manager no
				// longer uses it.
				m.writer = null;
			}
		}

		/// <summary>
		/// Holds one control's OSC settings and turns that control's current value into an
		/// OscElement.
		/// </summary>
		private class Values : IDisposable
		{
							private OscManager					manager;
							private Control						control;
							private string						address;
							private OscGroup					group;
							private bool						groupTrigger;

			// --------------------------------------------------------
			#region Properties
			public OscManager		Manager		{ get { return (manager); } }
			public Control			Control		{ get { return (control); } }
			public string			Address		{ get { return (address);		}
													set
													{	if (value != null && value != "" && !value.StartsWith ("/"))
															value = "/" + value;
														address = value;
													} }

			public OscGroup			Group		{ get { return (group);		}
													set	{ group = value; } }
			public bool				GroupTrigger{ get { return (groupTrigger); }
													set { groupTrigger = value; } }

			/// <summary>
			/// True only when the address is null or empty, there is no group and the trigger flag
			/// is off. The Set methods then discard the entry.
			/// </summary>
			public bool				IsEmpty		{ get { return ((address == null || address == "") && (group == null) && (groupTrigger == false)); } }
			#endregion


			// --------------------------------------------------------
			public Values (OscManager manager, Control control)
			{
				this.manager = manager;
				this.control = control;

				address		= null;
				group		= null;
				groupTrigger= false;

				// Hooking in the constructor means the control reacts as soon as an entry exists.
				// Until an address is set, Evaluate yields null, so nothing is sent.
				HookEvents ();
			}

			// --------------------------------------------------------
			public void	Dispose ()
			{
				// Must run before the entry is discarded, or the control would keep calling
				// Control_ValueChanged.
				UnhookEvents ();
			}

			// --------------------------------------------------------
			public static bool CanExtend (object extendee)
			{
				// HookEvents only handles NumericUpDown and DomainUpDown among UpDownBase types.
				// Other UpDownBase subclasses are offered the properties but get no event hooked.
				if (extendee is TextBoxBase)		return (true);
				if (extendee is ButtonBase)			return (true);
				if (extendee is UpDownBase)			return (true);
				if (extendee is TrackBar)			return (true);

				return (false);
			}

			// --------------------------------------------------------
			public void HookEvents()
			{
				// ButtonBase covers Button, CheckBox and RadioButton, so all three send on Click
				// rather than on a change of checked state. The hooks here and in UnhookEvents
				// must stay in the same order.
				if (control is ButtonBase)
					((ButtonBase)		control).Click				   += new EventHandler (Control_ValueChanged);
				else
				if (control is TextBoxBase)
					((TextBoxBase)		control).TextChanged		   += new EventHandler (Control_ValueChanged);
				else
				if (control is NumericUpDown)
					((NumericUpDown)	control).ValueChanged		   += new EventHandler (Control_ValueChanged);
				else
				if (control is DomainUpDown)
					((DomainUpDown)		control).SelectedItemChanged   += new EventHandler (Control_ValueChanged);
				else
				if (control is TrackBar)
					((TrackBar)			control).ValueChanged		   += new EventHandler (Control_ValueChanged);
			}

			// --------------------------------------------------------
			public void		UnhookEvents()
			{
				if (control is ButtonBase)
					((ButtonBase)		control).Click				   -= new EventHandler (Control_ValueChanged);
				else
				if (control is TextBoxBase)
					((TextBoxBase)		control).TextChanged		   -= new EventHandler (Control_ValueChanged);
				else
				if (control is NumericUpDown)
					((NumericUpDown)	control).ValueChanged		   -= new EventHandler (Control_ValueChanged);
				else
				if (control is DomainUpDown)
					((DomainUpDown)		control).SelectedItemChanged   -= new EventHandler (Control_ValueChanged);
				else
				if (control is TrackBar)
					((TrackBar)			control).ValueChanged		   -= new EventHandler (Control_ValueChanged);
			}


			// --------------------------------------------------------
			private void	 Control_ValueChanged (object sender, EventArgs e)
			{
				// A grouped control without GroupTrigger sends nothing from its own change.
				if (group == null)
				{
					// An ungrouped control sends its own one-element bundle on every change.
					OscBundle bundle = new OscBundle ();
					
					// Null when no address is set, and no bundle is sent then.
					OscElement element = Evaluate ();

					if (element != null)
					{
						bundle.AddElement (element);
						manager.Send (bundle);
					}
				}
				else
				if (groupTrigger)
				{
					group.Send ();
				}
			}	


			// --------------------------------------------------------
			public OscElement Evaluate ()
			{
				if (address == null || address == "")
					return (null);

				OscElement	element;

				// Button, CheckBox and RadioButton are tested one by one, so any other ButtonBase
				// subclass reaches the final branch and yields null.
				if (control is Button)
				{
					// Button
					element = new OscElement (address, new object[] { 0 } );
				}
				else
				if (control is CheckBox)
				{
					// CheckBox
					element = new OscElement (address, new object[] { ((CheckBox) control).Checked } );
				}
				else
				if (control is RadioButton)
				{
					// RadioButton
					element = new OscElement (address, new object[] { ((RadioButton) control).Checked } );
				}
				else
				if (control is TextBoxBase)
				{
					// TextBox
					element = new OscElement (address, new object[] { new OscUnicodeString (((TextBoxBase) control).Text) } );
				}
				else
				if (control is NumericUpDown)
				{
					// NumericUpDown
					element = new OscElement (address, new object[] { (float) ((NumericUpDown) control).Value} );
				}
				else
				if (control is DomainUpDown)
				{
					// DomainUpDown, with nothing to send while no item is selected
					if (((DomainUpDown) control).SelectedItem == null)
						return (null);
					// The selected item's ToString text is sent as the argument.
					element = new OscElement (address, new object[] { ((DomainUpDown) control).SelectedItem.ToString () } );
				}
				else
				if (control is TrackBar)
				{
					// TrackBar
					element = new OscElement (address, new object[] { ((TrackBar) control).Value } );
				}
				else
				{
					// Uh, Unknown!
					return (null);
				}

				// Argument types follow the control. A button sends int 0, check and radio buttons
				// send a bool, NumericUpDown turns 2.5m into 2.5f, and a TrackBar sends its int
				// position.
				return (element);
			}
	
		} //..end of class Values

	} //..end of class OscManager


}//.. end namespace
