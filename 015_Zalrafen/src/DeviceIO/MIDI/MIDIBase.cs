/*
 * Wraps MIDI devices as graph components: an abstract base opens a device through the renderer's
 * resource manager and caches the channel, VResMidi owns the opened device, and five output
 * components each send one kind of channel message. Pins belong to either the Init group (device
 * ID, send triggers) or I2 (channel and message values). Each subclass's ValidateComponent2 copies
 * its I2 values into plain fields and then calls the base, which requests the device on Init and
 * copies the channel on I2. Send handlers read only those cached fields. Serialization writes base
 * data first, then each subclass's version and pins, and deserialization reads them back in the
 * same order.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Profile;

namespace Zalrafen.DeviceIO.MIDI
{
	//////////////////////////////////////////////////////////////////////////////
	//
	// MIDI Base
	//
	//////////////////////////////////////////////////////////////////////////////

	[Serializable]
	[VToolBoxItem("MIDI", "", "Icons.MIDI.png", "Zalrafen.Nodes.Design")]
	[ClassIcon("Icons.MIDI.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[Category("I/O")]
	[Zalrafen.Kernel.CModel.Sort(300)]
	public abstract class VMidiBase : VComponent, IValueGenerator, IManagedCategories
	{
		/// <summary>
		/// Parameter set handed to the resource manager to describe the device to open: the
		/// profile-relative device ID and whether it is an output. The direction is kept as the int
		/// 0 or 1 in _IsOutput and read back through IsOutput.
		/// </summary>
		private struct PS
		{
			public int DeviceID;
			public int _IsOutput;

			public bool IsOutput { get { return _IsOutput != 0; } }

			/// <summary>
			/// Maps true to 1 and false to 0, so IsOutput returns the same flag that was passed in.
			/// </summary>
			public PS(int DeviceID, bool IsOutput)
			{
				this.DeviceID = DeviceID;
				this._IsOutput = IsOutput ? 1 : 0;
			}

			/// <summary>
			/// Produces text such as "Midi OUT DeviceID 2" for an output with device ID 2.
			/// </summary>
			public override string ToString()
			{
				return string.Format("Midi {0} DeviceID {1}", IsOutput ? "OUT" : "IN", DeviceID);
			}
		}

		/// <summary>
		/// Generator with no state that opens the device described by a PS; the one shared instance
		/// serves every MIDI component.
		/// </summary>
		private class RG : IResourceGenerator
		{
			public static RG SINGLETON = new RG();

			/// <summary>
			/// The parameter set must be a boxed PS, otherwise the cast throws. The PS device ID is
			/// translated into a hardware ID through the active profile's MIDI in or out set before
			/// the device is opened. Any failure, including no active profile or no matching set,
			/// leaves midi null, yet a resource is still returned, so callers get a VResMidi whose
			/// IsValid is false instead of a null resource.
			/// </summary>
			public VResource GenerateResource(
				IVComponent creator,
				VResourceManager manager,
				VResource reuse,
				System.ValueType parameterSet,
				VDevice device)
			{
				PS ps = (PS)parameterSet;

				VResMidi r = null;
				MidiBase midi = null;

				try
				{
					// IsOutput picks both the profile set type and the device class: outputs are
					// opened as MidiOut, inputs as MidiIn.
					if (ps.IsOutput)
					{
						// Only open one midi output device
						if (Sys.ActiveProfile.Profile != null)
						{
							// The as cast yields null when the profile entry is not an
							// IMidiOut_Set, and the device then stays unopened.
							IMidiOut_Set set = Sys.ActiveProfile.Profile[HardwareSetType.MIDIout] as IMidiOut_Set;
							if (set != null)
							{
								try
								{ midi = new MidiOut(set.GetDeviceID(ps.DeviceID)); }
								catch (Exception e)
								{ VLog.Error("MIDI Out", "couldn't open MIDI device", e); }
							}
						}
					}
					else
					{
						// Only open one midi input device
						if (Sys.ActiveProfile.Profile != null)
						{
							// Same lookup for inputs; a profile entry that is not an IMidiIn_Set
							// leaves midi null.
							IMidiIn_Set set = Sys.ActiveProfile.Profile[HardwareSetType.MIDIin] as IMidiIn_Set;
							if (set != null)
							{
								try
								{
									// Inputs are started straight after they are opened, before
									// being wrapped in the resource.
									midi = new MidiIn(set.GetDeviceID(ps.DeviceID), true);
									((MidiIn)midi).Start();
								}
								catch (Exception e)
								{ VLog.Error("MIDI In", "couldn't open MIDI device", e); }
							}
						}
					}

				}
				catch (Exception) { }

				// Give it to the resource manager
				if (reuse == null)
				{
					// A new resource takes ownership of midi, which may be null; it is marked
					// profile dependent just like a reused one.
					r = new VResMidi(manager, midi);

					/////////////////////////
					// Register for auto reset
					r.IsProfileDependent = true;
				}
				else
				{
					// On reuse the existing resource must be a VResMidi; SetMidi disposes the
					// device it held before storing the new one, so the old handle is released
					// even when the new open failed.
					r = (VResMidi)reuse;

					r.SetMidi(midi);

					/////////////////////////
					// Register for auto reset
					r.IsProfileDependent = true;
				}

				// The returned resource is never null, whether or not a device was opened.
				return r;
			}
		}


		/// <summary>
		/// Device ID pin in the Init group, the group ValidateComponent2 answers by requesting the
		/// device again; output subclasses expose it as DeviceID.
		/// </summary>
		protected VInt32 _DeviceID;
		/// <summary>
		/// Channel pin in the I2 group, 1 to 16 by its MinMax attribute; senders subtract 1 to get
		/// the zero-based MIDI channel.
		/// </summary>
		protected VInt32 _Channel;
		/// <summary>
		/// Resource holding the opened device; it stays null until ValidateComponent2 runs with the
		/// Init group, and is passed back to the resource manager on each later request.
		/// </summary>
		protected VResMidi resMidi;
		/// <summary>
		/// Copy of _Channel.Value taken during validation; send handlers read this field rather
		/// than the pin.
		/// </summary>
		protected int channel;

		/// <summary>
		/// Selects the direction placed in the PS; VMidiOut returns true, so its subclasses always
		/// get a MidiOut.
		/// </summary>
		protected abstract bool IsOut { get; }

		///////////////////////////////////////////////////////////////////////

		protected override BGroup InputGroups { get { return BGroup.Init | BGroup.I2; } }

		///////////////////////////////////////////////////////////////////////

		[VBindable]
		[MinMax(1, 16)]
		[Category("Channel")]
		[System.ComponentModel.DefaultValue(1)]
		public int Channel { get { return _Channel.Value; } set { _Channel.SetValue(value); } }

		///////////////////////////////////////////////////////////////////////
		// Constructor

		///////////////////////////////////////////////////////////////////////
		public VMidiBase(VSite site, string name)
			: base(site, name)
		{
			// Defaults are device ID 0 and channel 1, matching the DefaultValue attributes on the
			// properties.
			_DeviceID = new VInt32(BGroup.Init, this, 0);
			_Channel = new VInt32(BGroup.I2, this, 1);
		}

		/////////////////////////////////////////////////////////////////////////
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// Base data goes first, then a version marker and the two pins; Deserialize reads them
			// back in exactly this order.
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_DeviceID);
			serializer.Write(_Channel);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			// The pins are replaced by the deserialized objects rather than updated in place, so
			// the read order must mirror Serialize.
			_DeviceID = (VInt32)deserializer.ReadObject();
			_Channel = (VInt32)deserializer.ReadObject();
		}

		//////////////////////////////////////////////////////////////////////////////
		// Validate the IO

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// With Init set, the device is requested again with a fresh PS built from the current
			// device ID and direction; the current resMidi goes along so the manager can hand it
			// to GenerateResource as the resource to reuse.
			if ((groups & BGroup.Init) != 0)
			{
				resMidi = (VResMidi)renderer.ResourceManager.GetResource(
					this,
					resMidi,
					RG.SINGLETON,
					new PS(_DeviceID.Value, IsOut));
			}

			if ((groups & BGroup.I2) != 0)
			{
				// The channel is cached without clamping; a value outside 1 to 16 makes every send
				// return early.
				channel = _Channel.Value;
			}

			// All requested groups are reported back unchanged, whether or not the device opened.
			return groups;
		}

		/////////////////////////////////////////////////////////////////////////
		// IManagedCategories

		public bool CanSort { get { return true; } }

		/// <summary>
		/// No property category starts collapsed.
		/// </summary>
		public string[] GetDefaultCollapsed()
		{
			return new string[] { };
		}

		/// <summary>
		/// Categories are listed with Device first, then Channel.
		/// </summary>
		public String[] GetSortedCats()
		{
			return new String[] {
				"Device",
				"Channel",
			};
		}

		///////////////////////////////////////////////////////////////////////
	}


	/////////////////////////////////////////////////////////////////////////
	// VResMidi

	public class VResMidi : VResource
	{
		/// <summary>
		/// The owned device, or null when opening failed or after disposal.
		/// </summary>
		MidiBase midi;

		/// <summary>
		/// IsValid and IsAlive apply the same test: a device is present and has not been disposed.
		/// </summary>
		public override bool IsValid
		{
			get { return midi != null && !midi.IsDisposed; }
		}

		public override bool IsAlive
		{
			get { return midi != null && !midi.IsDisposed; }
		}

		/// <summary>
		/// Value and Midi both return the raw device, which may be null.
		/// </summary>
		public override object Value
		{
			get { return midi; }
		}

		public MidiBase Midi
		{
			get { return midi; }
		}

		/// <summary>
		/// The current device is disposed and cleared before the new one is stored, so this
		/// resource owns at most one device at a time; null is accepted and leaves the resource
		/// invalid.
		/// </summary>
		public void SetMidi(MidiBase midi)
		{
			// First, let's delete the old device
			DisposeResource();

			this.midi = midi;
		}

		/// <summary>
		/// The base receives a null value and the type MidiBase; the device itself is stored
		/// through SetMidi, whose dispose step finds nothing to release on a new object.
		/// </summary>
		public VResMidi(VResourceManager manager, MidiBase midi)
			: base(manager, null, typeof(MidiBase))
		{
			SetMidi(midi);
		}

		/// <summary>
		/// Dispose errors are swallowed so cleanup always reaches base.DisposeResource, and the
		/// field is cleared so a second call leaves the device alone.
		/// </summary>
		protected override void DisposeResource()
		{
			if (midi != null)
			{
				try { midi.Dispose(); }
				catch { }
				midi = null;
			}

			base.DisposeResource();
		}
	}


	//////////////////////////////////////////////////////////////////////////////
	//
	// MIDI Out base
	//
	//////////////////////////////////////////////////////////////////////////////

	[Serializable]
	[VToolBoxItem("MIDI Out", "", "Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design", ParentItem=typeof(VMidiBase), BaseItem = typeof(VMidiBase))]
	[ClassIcon("Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[Category("I/O")]
	public abstract class VMidiOut : VMidiBase, IValueGenerator
	{
		///////////////////////////////////////////////////////////////////////

		protected override bool IsOut { get { return true; } }

		///////////////////////////////////////////////////////////////////////

		[VProfile(HardwareSetType.MIDIout)]
		[VBindable, Category("Device"), MinMax(0), System.ComponentModel.DefaultValue(0)]
		public int DeviceID { get { return _DeviceID.Value; } set { _DeviceID.SetValue(value); } }


		///////////////////////////////////////////////////////////////////////
		// Constructor

		///////////////////////////////////////////////////////////////////////
		public VMidiOut(VSite site, string name)
			: base(site, name)
		{ }

		/////////////////////////////////////////////////////////////////////////
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// VMidiOut has no fields of its own and writes only a version marker after the base
			// data, which Deserialize reads at the same point.
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);
		}
	}


	//////////////////////////////////////////////////////////////////////////////
	//
	// MIDI Out Note
	//
	//////////////////////////////////////////////////////////////////////////////

	[Serializable]
	[VToolBoxItem("Note On/Off", "Note", "Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VMidiOut), BaseItem = typeof(VMidiOut))]
	[ClassIcon("Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[Category("I/O")]
	public class VMidiOutNote : VMidiOut, IValueGenerator
	{
		///////////////////////////////////////////////////////////////////////

		protected VInt32 _Note;
		/// <summary>
		/// Note and velocity pins in the I2 group, defaulting to 0 and limited to 0 to 127 by
		/// attribute.
		/// </summary>
		protected VInt32 _Velocity;

		/// <summary>
		/// Copies taken from the pins during validation; SendNote reads these.
		/// </summary>
		int note;
		int velocity;

		/// <summary>
		/// Triggers in the Init group, created with the names of the NoteOn and NoteOff handlers
		/// below and serialized with the component.
		/// </summary>
		VStaticMethod _NoteOn;
		VStaticMethod _NoteOff;

		///////////////////////////////////////////////////////////////////////

		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.I2; } }

		///////////////////////////////////////////////////////////////////////

		[VBindable, Category("Note"), MinMax(0, 127), System.ComponentModel.DefaultValue(0)]
		public int Note { get { return _Note.Value; } set { _Note.SetValue(value); } }
		[VBindable, Category("Note"), MinMax(0, 127), System.ComponentModel.DefaultValue(0)]
		public int Velocity { get { return _Velocity.Value; } set { _Velocity.SetValue(value); } }

		///////////////////////////////////////////////////////////////////////
		// Constructor

		///////////////////////////////////////////////////////////////////////
		public VMidiOutNote(VSite site, string name)
			: base(site, name)
		{
			_Note = new VInt32(BGroup.I2, this, 0);
			_Velocity = new VInt32(BGroup.I2, this, 0);

			_NoteOn = new VStaticMethod(BGroup.Init, this, "NoteOn", "NoteOn");
			_NoteOff = new VStaticMethod(BGroup.Init, this, "NoteOff", "NoteOff");
		}

		/// <summary>
		/// Both handlers ignore their arguments and differ only in the flag passed to SendNote:
		/// true for note on, false for note off.
		/// </summary>
		[Category("Send")]
		void NoteOn(Object sender, EventArgs e)
		{
			// Send the note:
			SendNote(true);
		}
		[Category("Send")]
		void NoteOff(Object sender, EventArgs e)
		{
			// Send the note:
			SendNote(false);
		}

		/////////////////////////////////////////////////////////////////////////
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// After the VMidiOut data come the version, the two value pins and then the two
			// triggers; Deserialize reads them in this order.
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Note);
			serializer.Write(_Velocity);

			serializer.Write(_NoteOn);
			serializer.Write(_NoteOff);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			_Note = (VInt32)deserializer.ReadObject();
			_Velocity = (VInt32)deserializer.ReadObject();

			_NoteOn = (VStaticMethod)deserializer.ReadObject();
			_NoteOff = (VStaticMethod)deserializer.ReadObject();
		}

		//////////////////////////////////////////////////////////////////////////////
		// Validate the IO

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Note and velocity are refreshed before calling the base, which then refreshes the
			// channel and, on Init, the device.
			if ((groups & BGroup.I2) != 0)
			{
				// Update the note and velocity state from the pins
				note = _Note.Value;
				velocity = _Velocity.Value;
			}

			// The base result, which is groups unchanged, is passed on.
			return base.ValidateComponent2(renderer, device, groups);
		}

		///////////////////////////////////////////////////////////////////////
		// The actual work

		///////////////////////////////////////////////////////////////////////
		void SendNote(bool on)
		{
			// Check for correct ranges
			if (note < 0 ||
				note > 127 ||
				velocity < 0 ||
				velocity > 127 ||
				channel < 1 ||
				channel > 16)
				return;

			// Check for a valid resource
			if (!resMidi.IsValid)
				return;

			// Reached only when note and velocity are 0 to 127, channel is 1 to 16 and a device is
			// open; otherwise the call returns without sending. Channel 1 goes out as 0 and
			// channel 16 as 15. Any exception from the device is swallowed, so a failed send
			// leaves no trace.
			try
			{
				((MidiOut)resMidi.Midi).Note(channel - 1, note, velocity, on);
				return;
			}
			catch
			{ }
		}
	}

	//////////////////////////////////////////////////////////////////////////////
	//
	// MIDI Out Control Change
	//
	//////////////////////////////////////////////////////////////////////////////

	[Serializable]
	[VToolBoxItem("Control Change", "CtrlChg", "Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VMidiOut), BaseItem = typeof(VMidiOut))]
	[ClassIcon("Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[Category("I/O")]
	public class VMidiOutControlChange : VMidiOut, IValueGenerator
	{
		///////////////////////////////////////////////////////////////////////

		protected VInt32 _Controller;
		/// <summary>
		/// Controller number and value pins in the I2 group, both 0 to 127 by attribute and
		/// defaulting to 0.
		/// </summary>
		protected VInt32 _Data;

		/// <summary>
		/// Validation copies read by Send.
		/// </summary>
		int controller;
		int data;

		/// <summary>
		/// Single Init-group trigger created with the name of the Send handler below.
		/// </summary>
		VStaticMethod _Send;

		///////////////////////////////////////////////////////////////////////

		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.I2; } }

		///////////////////////////////////////////////////////////////////////

		[Category("Controller")]
		[VBindable, System.ComponentModel.DefaultValue(0), MinMax(0, 127)]
		public int Controller { get { return _Controller.Value; } set { _Controller.SetValue(value); } }
		[Category("Controller")]
		[VBindable, MinMax(0, 127), System.ComponentModel.DefaultValue(0)]
		public int Data { get { return _Data.Value; } set { _Data.SetValue(value); } }

		///////////////////////////////////////////////////////////////////////
		// Constructor

		///////////////////////////////////////////////////////////////////////
		public VMidiOutControlChange(VSite site, string name)
			: base(site, name)
		{
			_Controller = new VInt32(BGroup.I2, this, 0);
			_Data = new VInt32(BGroup.I2, this, 0);

			_Send = new VStaticMethod(BGroup.Init, this, "Send", "Send");
		}

		/// <summary>
		/// Checks the cached controller, data and channel against their ranges and the resource for
		/// validity; any failure returns without sending anything.
		/// </summary>
		[Category("Send")]
		void Send(Object sender, EventArgs e)
		{
			// Check for correct ranges
			if (controller < 0 ||
				controller > 127 ||
				data < 0 ||
				data > 127 ||
				channel < 1 ||
				channel > 16)
				return;

			// Check for a valid resource
			if (!resMidi.IsValid)
				return;

			// Sends on the zero-based channel, so channel 10 becomes 9; exceptions from the device
			// are discarded.
			try
			{
				((MidiOut)resMidi.Midi).ControlChange(channel - 1, controller, data);
				return;
			}
			catch
			{ }
		}

		/////////////////////////////////////////////////////////////////////////
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// Order is base data, version, controller, data and then the trigger; Deserialize
			// reads the same sequence.
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Controller);
			serializer.Write(_Data);

			serializer.Write(_Send);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			_Controller = (VInt32)deserializer.ReadObject();
			_Data = (VInt32)deserializer.ReadObject();

			_Send = (VStaticMethod)deserializer.ReadObject();
		}

		//////////////////////////////////////////////////////////////////////////////
		// Validate the IO

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Controller and data are cached before the base runs, so they are current when Send
			// fires after validation.
			if ((groups & BGroup.I2) != 0)
			{
				// Update the controller and data state from the pins
				controller = _Controller.Value;
				data = _Data.Value;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}
	}


	//////////////////////////////////////////////////////////////////////////////
	//
	// MIDI Out Program Change
	//
	//////////////////////////////////////////////////////////////////////////////

	[Serializable]
	[VToolBoxItem("Control Program", "CtrlPrg", "Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VMidiOut), BaseItem = typeof(VMidiOut))]
	[ClassIcon("Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[Category("I/O")]
	public class VMidiOutProgramChange : VMidiOut, IValueGenerator
	{
		///////////////////////////////////////////////////////////////////////

		protected VInt32 _Program;
		/// <summary>
		/// Program number copied from the pin during validation and read by Send.
		/// </summary>
		int program;

		/// <summary>
		/// Init-group trigger created with the name of the Send handler below.
		/// </summary>
		VStaticMethod _Send;

		///////////////////////////////////////////////////////////////////////

		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.I2; } }

		///////////////////////////////////////////////////////////////////////

		[VBindable, Category("Program"), MinMax(0, 127), System.ComponentModel.DefaultValue(0)]
		public int Program { get { return _Program.Value; } set { _Program.SetValue(value); } }

		///////////////////////////////////////////////////////////////////////
		// Constructor

		///////////////////////////////////////////////////////////////////////
		public VMidiOutProgramChange(VSite site, string name)
			: base(site, name)
		{
			_Program = new VInt32(BGroup.I2, this, 0);

			_Send = new VStaticMethod(BGroup.Init, this, "Send", "Send");
		}

		/// <summary>
		/// Only the program and channel are range checked here, since a program change carries a
		/// single data value.
		/// </summary>
		[Category("Send")]
		void Send(Object sender, EventArgs e)
		{
			// Check for correct ranges
			if (program < 0 ||
				program > 127 ||
				channel < 1 ||
				channel > 16)
				return;

			// Check for a valid resource
			if (!resMidi.IsValid)
				return;

			// A program of 5 on channel 1 goes out as program 5 on channel 0; device exceptions
			// are swallowed.
			try
			{
				((MidiOut)resMidi.Midi).ProgramChange(channel - 1, program);
				return;
			}
			catch
			{ }
		}

		/////////////////////////////////////////////////////////////////////////
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// Base data, version, program pin, then trigger; Deserialize mirrors this order.
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Program);

			serializer.Write(_Send);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			_Program = (VInt32)deserializer.ReadObject();

			_Send = (VStaticMethod)deserializer.ReadObject();
		}

		//////////////////////////////////////////////////////////////////////////////
		// Validate the IO

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Program is cached before the base refreshes the channel and device.
			if ((groups & BGroup.I2) != 0)
			{
				// Update the program state from the pins
				program = _Program.Value;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}
	}


	//////////////////////////////////////////////////////////////////////////////
	//
	// MIDI Out Polyphonic Aftertouch
	//
	//////////////////////////////////////////////////////////////////////////////

	[Serializable]
	[VToolBoxItem("Polyphonic Aftertouch", "PolyAT", "Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VMidiOut), BaseItem = typeof(VMidiOut))]
	[ClassIcon("Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[Category("I/O")]
	public class VMidiOutPolyphonicAftertouch : VMidiOut, IValueGenerator
	{
		///////////////////////////////////////////////////////////////////////

		protected VInt32 _Note;
		/// <summary>
		/// Note and pressure pins in the I2 group, both 0 to 127 by attribute and defaulting to 0.
		/// </summary>
		protected VInt32 _Pressure;

		/// <summary>
		/// Validation copies read by Send.
		/// </summary>
		int note;
		int pressure;

		/// <summary>
		/// Init-group trigger created with the name of the Send handler below.
		/// </summary>
		VStaticMethod _Send;

		///////////////////////////////////////////////////////////////////////

		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.I2; } }

		///////////////////////////////////////////////////////////////////////

		[VBindable, Category("Note"), MinMax(0, 127), System.ComponentModel.DefaultValue(0)]
		public int Note { get { return _Note.Value; } set { _Note.SetValue(value); } }
		[VBindable, Category("Note"), MinMax(0, 127), System.ComponentModel.DefaultValue(0)]
		public int Pressure { get { return _Pressure.Value; } set { _Pressure.SetValue(value); } }

		///////////////////////////////////////////////////////////////////////
		// Constructor

		///////////////////////////////////////////////////////////////////////
		public VMidiOutPolyphonicAftertouch(VSite site, string name)
			: base(site, name)
		{
			_Note = new VInt32(BGroup.I2, this, 0);
			_Pressure = new VInt32(BGroup.I2, this, 0);

			_Send = new VStaticMethod(BGroup.Init, this, "Send", "Send");
		}

		/// <summary>
		/// Sends nothing unless note and pressure are 0 to 127, the channel is 1 to 16 and the
		/// resource is valid.
		/// </summary>
		[Category("Send")]
		void Send(Object sender, EventArgs e)
		{
			// Check for correct ranges
			if (note < 0 ||
				note > 127 ||
				pressure < 0 ||
				pressure > 127 ||
				channel < 1 ||
				channel > 16)
				return;

			// Check for a valid resource
			if (!resMidi.IsValid)
				return;

			// Pressure applies to one note on the zero-based channel; exceptions from the device
			// are discarded.
			try
			{
				((MidiOut)resMidi.Midi).PolyphonicAftertouch(channel - 1, note, pressure);
				return;
			}
			catch
			{ }
		}

		/////////////////////////////////////////////////////////////////////////
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// Base data, version, note, pressure, then trigger; Deserialize reads the same
			// sequence.
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Note);
			serializer.Write(_Pressure);

			serializer.Write(_Send);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			_Note = (VInt32)deserializer.ReadObject();
			_Pressure = (VInt32)deserializer.ReadObject();

			_Send = (VStaticMethod)deserializer.ReadObject();
		}

		//////////////////////////////////////////////////////////////////////////////
		// Validate the IO

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Both values are cached before the base runs, so Send sees the pin values from the
			// last validation.
			if ((groups & BGroup.I2) != 0)
			{
				// Update the note and pressure state from the pins
				note = _Note.Value;
				pressure = _Pressure.Value;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}
	}


	//////////////////////////////////////////////////////////////////////////////
	//
	// MIDI Out Channel Aftertouch
	//
	//////////////////////////////////////////////////////////////////////////////

	[Serializable]
	[VToolBoxItem("Channel Aftertouch", "ChnAT", "Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design", ParentItem = typeof(VMidiOut), BaseItem = typeof(VMidiOut))]
	[ClassIcon("Icons.MIDI_OUT.png", "Zalrafen.Nodes.Design")]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	[Category("I/O")]
	public class VMidiOutChannelAftertouch : VMidiOut, IValueGenerator
	{
		///////////////////////////////////////////////////////////////////////

		protected VInt32 _Pressure;
		/// <summary>
		/// Pressure copied from the pin during validation; a single value covers the whole channel.
		/// </summary>
		int pressure;

		/// <summary>
		/// Init-group trigger created with the name of the Send handler below.
		/// </summary>
		VStaticMethod _Send;

		///////////////////////////////////////////////////////////////////////

		protected override BGroup InputGroups { get { return base.InputGroups | BGroup.I2; } }

		///////////////////////////////////////////////////////////////////////

		[VBindable, Category("Aftertouch"), MinMax(0, 127), System.ComponentModel.DefaultValue(0)]
		public int Pressure { get { return _Pressure.Value; } set { _Pressure.SetValue(value); } }

		///////////////////////////////////////////////////////////////////////
		// Constructor

		///////////////////////////////////////////////////////////////////////
		public VMidiOutChannelAftertouch(VSite site, string name)
			: base(site, name)
		{
			_Pressure = new VInt32(BGroup.I2, this, 0);

			_Send = new VStaticMethod(BGroup.Init, this, "Send", "Send");
		}

		/// <summary>
		/// Returns without sending unless pressure is 0 to 127, the channel is 1 to 16 and a device
		/// is open.
		/// </summary>
		[Category("Send")]
		void Send(Object sender, EventArgs e)
		{
			// Check for correct ranges
			if (pressure < 0 ||
				pressure > 127 ||
				channel < 1 ||
				channel > 16)
				return;

			// Check for a valid resource
			if (!resMidi.IsValid)
				return;

			// Channel 16 goes out as 15; exceptions from the device are swallowed.
			try
			{
				((MidiOut)resMidi.Midi).ChannelAftertouch(channel - 1, pressure);
				return;
			}
			catch
			{ }
		}

		/////////////////////////////////////////////////////////////////////////
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			// Base data, version, pressure pin, then trigger; Deserialize mirrors this order.
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);

			serializer.Write(_Pressure);

			serializer.Write(_Send);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

			deserializer.ReadVersion(1);

			_Pressure = (VInt32)deserializer.ReadObject();

			_Send = (VStaticMethod)deserializer.ReadObject();
		}

		//////////////////////////////////////////////////////////////////////////////
		// Validate the IO

		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Pressure is refreshed before the base updates the channel and, on Init, the device.
			if ((groups & BGroup.I2) != 0)
			{
				// Update the pressure state from the pins
				pressure = _Pressure.Value;
			}

			return base.ValidateComponent2(renderer, device, groups);
		}
	}
}
