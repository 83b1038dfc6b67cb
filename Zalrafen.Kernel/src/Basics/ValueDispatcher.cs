/*
 * Three designer components built on VComponent. ValueDispatcher writes its Input to one of 2 to 8
 * outputs, picked by Index plus Offset, and keeps the other outputs at Default. EventDispatcher
 * fires one of a resizable list of events, picked the same way. ExternalLicense loads a public
 * static method by reflection from the assembly named in Class and publishes what it returns. In
 * each component, settings live in property wrappers in BGroup.A, and ValidateComponent2 (where
 * present) recomputes when A is dirty and returns the output groups whose values changed. Each
 * Deserialize must read fields in exactly the order its Serialize writes them.
 */
using System;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

using System.ComponentModel;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Zalrafen.Designer.Shared;

namespace Zalrafen.Basics
{
	/// <summary>
	/// Generic router from one input to a fixed set of outputs. VPROPERTY must have a (BGroup,
	/// component, value) constructor and implement ISetValue&lt;PRIMITIVE&gt;, because both are
	/// used through reflection and a cast.
	/// </summary>
	[Creator("Zalrafen.Designer.Wizards.DispatcherCreator, Zalrafen.Designer", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer")]
    [ MetaData() ]
	public class ValueDispatcher<PRIMITIVE, VPROPERTY> : VComponent
		where VPROPERTY : VProperty
	{

		#region Constructor
        /// <summary>
        /// Input and Default start from the same value. For Color this is Black instead of the
        /// struct default. outputCount is clamped to 2..8, so 0 gives 2 and 10 gives 8. This keeps
        /// every output index inside the eight-entry OutputBGroups table.
        /// </summary>
        public ValueDispatcher(VSite site, string name, int outputCount) : base(site, name)
		{
            // Init _Input
            PRIMITIVE v_Input = default(PRIMITIVE);
            if (typeof(PRIMITIVE) == typeof(System.Drawing.Color))
                v_Input = (PRIMITIVE)(object)System.Drawing.Color.Black;

            _Input = (VPROPERTY)Activator.CreateInstance(typeof(VPROPERTY), BGroup.A, this, v_Input);
			_Input.Favored = true;

            // Init Default
            _Default = (VPROPERTY)Activator.CreateInstance(typeof(VPROPERTY), BGroup.A, this, v_Input);
			
			// Init _Index
            _Index = new VInt32(BGroup.A, this, 0);
			_Index.Favored = true;

            // Init _Offset
            _Offset = new VInt32(BGroup.A, this, 0);

            // Init _HoldLastValue
            _HoldLastValue = new VBoolean(BGroup.A, this, true);

			// Init _Reset
			_Reset = new VStaticMethod(BGroup.A, this, "Reset", "Reset");

			// Clamp to max
			if (outputCount < 2) outputCount = 2;
			else if (outputCount > 8) outputCount = 8;
			count = outputCount;

			// Init outputs
			_Outputs = new VPROPERTY[count];
			for (int i = 0; i < count; i++)
			{
				// Each output gets its own change group (output 0 uses a, output 3 uses d) and is
				// published as a dynamic property named Output0, Output1 and so on.
				_Outputs[i] = (VPROPERTY)Activator.CreateInstance(typeof(VPROPERTY), OutputBGroups[i], this, default(PRIMITIVE));
				VDynamicPropertyDescriptor desc = new VDynamicPropertyDescriptor(string.Format("Output{0}", i), "Output", false, _Outputs[i], typeof(PRIMITIVE));
				this.Properties.Add(desc);
			}
		}
		#endregion

        /// <summary>
        /// The cast throws InvalidCastException if VPROPERTY does not implement
        /// ISetValue&lt;PRIMITIVE&gt;. Callers treat a true result as "value changed" and only then
        /// raise that output's group.
        /// </summary>
        private static bool SetValue(VPROPERTY vProp, PRIMITIVE value)
        {
            ISetValue<PRIMITIVE> setValue = (ISetValue<PRIMITIVE>)vProp;
            return setValue.SetValue(value);
        }

		#region ICmp-Properties
		[VBindable]
		[Sort(0)]
		[VCategory("Input")]
		[WithAlpha(true)]
		public PRIMITIVE Input
		{
			get { return (PRIMITIVE)_Input.Value; }
			set { SetValue(_Input, value); }
		}

		[VBindable]
		[Sort(1)]
		[VCategory("Input")]
		public PRIMITIVE Default
		{
			get { return (PRIMITIVE)_Default.Value; }
			set { SetValue(_Default, value); }
		}

		[VBindable]
		[Sort(2)]
		[VCategory("Input")]
		[DefaultValue(0)]
		[MinMax(0)]
		public int Index
		{
			get { return _Index.Value; }
			set { _Index.SetValue(value); }
		}

        [VBindable]
        [Sort(3)]
        [VCategory("Input")]
        [DefaultValue(0)]
        public int Offset
        {
            get { return _Offset.Value; }
            set { _Offset.SetValue(value); }
        }

        [VBindable]
        [Sort(4)]
        [VCategory("Input")]
        [DefaultValue(true)]
        public bool HoldLastValue
        {
            get { return _HoldLastValue.Value; }
            set { _HoldLastValue.SetValue(value); }
        }

		#endregion

		#region Component internal properties
		protected VPROPERTY _Input;
        protected VPROPERTY _Default;
		protected VInt32 _Index;
        protected VInt32 _Offset;
        protected VBoolean _HoldLastValue;
		#endregion

		#region Method
		private VStaticMethod _Reset;
		#endregion

		#region ICmp-ToolFunctions

		[VCategory("Input")]
        [Sort(10)]
		[ManagedIcon("AppIcons.Misc.Reset")]
        [Zalrafen.Kernel.HelpDescription("Resets all value to the default value except the currently indexed output.")]
        void Reset(object sender, EventArgs e)
		{
            // Every output except the one at Index gets Default. Output 2 is skipped when Index is
            // 2, even if Offset moves the live output elsewhere. Groups of outputs that actually
            // changed are kept in resetBGroups, and BGroup.A is invalidated so the next validation
            // pass reports them.
            for (int i = 0; i < count; i++)
            {
                BGroup group = BGroup.None;
                if(i != this.Index && SetValue(_Outputs[i], Default))
                    group |= OutputBGroups[i];

                resetBGroups |= group;
                Invalidate(BGroup.A);
            }
		}

		#endregion

		#region Internal Component Definitions

		protected override BGroup InputGroups { get { return BGroup.A; } }
        private static readonly BGroup[] OutputBGroups = new BGroup[] 
        { BGroup.a, BGroup.b, BGroup.c, BGroup.d, BGroup.e, BGroup.f, BGroup.g, BGroup.h }; 

		public const int MaxOutputs = 8;
        public const int MaxIndex = MaxOutputs - 1;

        /// <summary>
        /// Number of live outputs: the clamped constructor value, or the number of tags restored by
        /// OnDeserialization.
        /// </summary>
        int count;
        VPROPERTY[] _Outputs;
        /// <summary>
        /// Null until the first validation pass. After that it holds the last Index+Offset, even
        /// when that value was out of range.
        /// </summary>
        int? prevIndex = null;
        /// <summary>
        /// Output groups changed by Reset that have not yet been returned from ValidateComponent2.
        /// </summary>
        BGroup resetBGroups = BGroup.None;

        /// <summary>
        /// Valid output indices run from 0 to count-1. With 4 outputs, -1 and 4 are rejected.
        /// </summary>
        bool IsValidIndex(int index)
        {
            if (index < 0) return false;
            if (index >= count) return false;
            return true;
        }

		/// <summary>
		/// Trace with 4 outputs, HoldLastValue false, prevIndex 1, Index 2, Offset 1: output 1 goes
		/// back to Default, output 3 receives Input, and prevIndex becomes 3. With Index 3 and
		/// Offset 1 the target 4 is invalid, so nothing is written, yet prevIndex still becomes 4.
		/// On the next pass nothing is cleared, because 4 fails IsValidIndex.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if (groups.HasFlag(BGroup.A))
			{
                bool hold = HoldLastValue;
                var input = Default;

                // Runs only on the first pass, so every output starts at Default before one of
                // them receives Input.
                if(!prevIndex.HasValue)
                    for (int i = 0; i < count; i++)
                    {
                        if (SetValue(_Outputs[i], input))
                            groups |= OutputBGroups[i];
                    }

                // When HoldLastValue is true, the previously selected output keeps the last Input
                // it got instead of going back to Default.
                if (prevIndex.HasValue && !hold && IsValidIndex(prevIndex.Value))
                {
                    // clear last value
                    if (SetValue(_Outputs[prevIndex.Value], input))
                        groups |= OutputBGroups[prevIndex.Value];
                }

                int newIndex = Index;
                newIndex += Offset;

                if (IsValidIndex(newIndex))
                {
                    // set new value
                    if (SetValue(_Outputs[newIndex], Input))
                        groups |= OutputBGroups[newIndex];
                }
                prevIndex = newIndex;

                // Folds in the groups changed by an earlier Reset call, then clears them so they
                // are reported only once.
                groups |= resetBGroups;
                resetBGroups = BGroup.None;
            }

			return groups;
		}
		#endregion

		#region Serialize/Deserialize
		/// <summary>
		/// After the fixed fields, one tag is written for each dynamic output descriptor, followed
		/// by a null terminator. Deserialize depends on that terminator to find the end of a list
		/// of any length.
		/// </summary>
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

			serializer.WriteVersion(1);
            serializer.Write(_Input);
            serializer.Write(_Default);
            serializer.Write(_Index);
            serializer.Write(_Offset);
            serializer.Write(_HoldLastValue);
            serializer.Write(_Reset);

            // The following is needed to be able to deserialize "weakly" against output count changes
            foreach (System.ComponentModel.PropertyDescriptor pd in this.Properties)
            {
                VDynamicPropertyDescriptor desc = pd as VDynamicPropertyDescriptor;
                if (desc != null)
                    serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(desc));
            }
            serializer.WriteNull();
        }

        /// <summary>
        /// Reads tags until the null terminator, so files written with any output count load. The
        /// tags are parked as late data under "props". The descriptors themselves are rebuilt in
        /// OnDeserialization.
        /// </summary>
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _Input = (VPROPERTY)deserializer.ReadObject();
            _Default = (VPROPERTY)deserializer.ReadObject();
            _Index = (VInt32)deserializer.ReadObject();
            _Offset = (VInt32)deserializer.ReadObject();
            _HoldLastValue = (VBoolean)deserializer.ReadObject();
            _Reset = (VStaticMethod)deserializer.ReadObject();

            // The following is needed to be able to deserialize "weakly" against output count changes
            List<VDynamicPropertyDescriptor.SerialisationTag> list = new List<VDynamicPropertyDescriptor.SerialisationTag>();
            while (true)
            {
                VDynamicPropertyDescriptor.SerialisationTag obj
                    = (VDynamicPropertyDescriptor.SerialisationTag)deserializer.ReadObject();
                if (obj == null) break;
                else list.Add(obj);
            }
            deserializer.AddLateData(this, "props", list);
		}

        /// <summary>
        /// Takes count from the number of stored tags instead of the constructor clamp, and
        /// rebuilds each output array entry from its tag's descriptor. If no late data is found,
        /// count and _Outputs stay as they were.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            List<VDynamicPropertyDescriptor.SerialisationTag> props;
            if (((IDeserializer)sender).TryGetLateData(this, "props", out props))
            {
                count = props.Count;
                _Outputs = new VPROPERTY[count];
                for (int i = 0; i < count; i++)
                {
                    VDynamicPropertyDescriptor desc = props[i].Create();
                    _Outputs[i] = (VPROPERTY)desc.VProperty;
                    this.Properties.Add(desc);
                }
            }
        }

		#endregion
	}

    /// <summary>
    /// Fires one of a resizable list of events when its Invoke method is called. The event is
    /// chosen by Index, or by the incoming integer argument, plus Offset.
    /// </summary>
    [CustomVerbs("Zalrafen.Designer.Wizards.DispatcherCV, Zalrafen.Designer", typeof(ICustomVerbs))]
    [ MetaData() ]
	public class EventDispatcher : VComponent
	{

		#region Constructor
		/// <summary>
		/// Begins with four events, Event00 to Event03.
		/// </summary>
		public EventDispatcher(VSite site, string name) : base(site, name)
		{
			_Invoke = new VStaticMethod(BGroup.A, this, "Invoke", "Method_Invoke");
			_Index = new VInt32(BGroup.A, this,0);
			_Offset = new VInt32(BGroup.A, this, 0);
			_Index.Favored = true;
			_UseIncomingArgument = new VBoolean(BGroup.A, this, false);
			_Delay = new VInt32(BGroup.A, this,0);

            // init with 4 events
            AddEvent(4);
        }
		#endregion

		#region Method
		[VCategory("Event")]
		[Sort(1)]
		void Method_Invoke(object sender, EventArgs e)
		{
			// A negative Delay is treated as 0.
			int delay = Math.Max(Delay, 0);

			// With UseIncomingArgument set, the index comes from a VEventArgsInt32. Any other
			// argument type makes the call do nothing, instead of falling back to Index.
			int index = Index;
			if (UseIncomingArgument)
			{
				VEventArgsInt32 intArg = e as VEventArgsInt32;
				if (intArg == null) return;
				index = intArg.Arg;
            }

            // Example: Offset 2 and an incoming argument of 1 fire Event03. A result below 0 or at
            // or beyond the event count is silently dropped.
            index += Offset;

            int numEvents = _Events != null ? _Events.Length : 0;
            if (index < 0 || index >= numEvents) return;

            // The event is queued with the delay instead of being raised at once.
            _Events[index].EnqueueFire(EventArgs.Empty, delay);
		}
		#endregion

		#region ICmp-Properties
		[VBindable]
		[Sort(2)]
		[VCategory("Event")]
		[DefaultValue(0)]
		public int Index
		{
			get { return _Index.Value; }
			set { _Index.SetValue(value); }
		}

        [VBindable]
        [Sort(3)]
        [VCategory("Event")]
        [DefaultValue(0)]
        public int Offset
        {
            get { return _Offset.Value; }
            set { _Offset.SetValue(value); }
        }

		[VBindable]
		[Sort(4)]
		[VCategory("Event")]
		[DefaultValue(false)]
		public bool UseIncomingArgument
		{
			get { return _UseIncomingArgument.Value; }
			set { _UseIncomingArgument.SetValue(value); }
		}

		[VBindable]
		[Sort(5)]
		[VCategory("Event")]
		[DefaultValue(0)]
		[MinMax(0)]
		[Unit("f")]
		public int Delay
		{
			get { return _Delay.Value; }
			set { _Delay.SetValue(value); }
		}
		
		
		#endregion

		#region Component internal properties
		private VStaticMethod _Invoke;
		private VDynamicEvent[] _Events;
		protected VInt32 _Index;
		protected VInt32 _Offset;
		protected VBoolean _UseIncomingArgument;
		protected VInt32 _Delay;
		#endregion

		#region ICmp-ToolFunctions
		/// <summary>
		/// Adding is allowed while fewer than 64 events exist. AddEvent itself does not check this
		/// limit.
		/// </summary>
		public bool CanAdd() 
        {
            int numEvents = _Events != null ? _Events.Length : 0;
            return numEvents < 0x40;
        }
		/// <summary>
		/// Appends n events and numbers them after the existing ones. With 4 events and n 2, the
		/// new ones are Event04 and Event05. All events share change group a.
		/// </summary>
		public void AddEvent(int n)
        {
            int numEvents = _Events != null ? _Events.Length : 0;
            Array.Resize<VDynamicEvent>(ref _Events, numEvents + n);
            for (int i = 0; i < n; i++)
            {
                VDynamicEvent ev = new VDynamicEvent(BGroup.a, this);
                ev.Category = "Events";
                ev.Name = string.Format("Event{0:00}", numEvents + i);
                _Events[numEvents + i] = ev;
            }
		}

		/// <summary>
		/// Keeps at least one event. RemoveEvent itself only stops at an empty array.
		/// </summary>
		public bool CanRemove() 
        {
            int numEvents = _Events != null ? _Events.Length : 0;
            return numEvents > 1;
        }
        /// <summary>
        /// Only the last event is removed, and it is disposed before the array shrinks.
        /// </summary>
        public void RemoveEvent()
        {
            if (_Events == null || _Events.Length == 0) return;
            ((IDisposable)_Events[_Events.Length - 1]).Dispose();
            Array.Resize<VDynamicEvent>(ref _Events, _Events.Length - 1);
		}
		#endregion

		#region Internal Component Definitions
		protected override BGroup InputGroups { get { return BGroup.A; } }
		#endregion

		#region Serialize/Deserialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);

            serializer.WriteVersion(1);
            serializer.Write(_Invoke);
            serializer.Write(_Index);
            serializer.Write(_Offset);
            serializer.Write(_UseIncomingArgument);
            // The whole event array is written as one object, so its length round-trips with it.
            serializer.Write(_Events);
            serializer.Write(_Delay);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);
            _Invoke = (VStaticMethod)deserializer.ReadObject();
            _Index = (VInt32)deserializer.ReadObject();
            _Offset = (VInt32)deserializer.ReadObject();
            _UseIncomingArgument = (VBoolean)deserializer.ReadObject();
            _Events = (VDynamicEvent[])deserializer.ReadObject();
            _Delay = (VInt32)deserializer.ReadObject();
        }
		#endregion
	}

}

namespace Zalrafen.Basics
{
    /// <summary>
    /// Calls a license-checking method named by Class and exposes its integer result, its message
    /// text and the drive-letter/serial information from LicInfo.GetSerials.
    /// </summary>
    [ MetaData() ]
	public class ExternalLicense : VComponent
	{
		#region Constructor
		/// <summary>
		/// Class, Vendor and Product are inputs in group A. The three results are outputs in group
		/// a.
		/// </summary>
		public ExternalLicense(VSite site, string name) : base(site, name)
		{
			_Class = new VString(BGroup.A, this, "");
			_Vendor = new VString(BGroup.A, this, "");
			_Product = new VString(BGroup.A, this, "");

			_ResultValue = new VInt32(BGroup.a, this, 0);
			_ResultString = new VString(BGroup.a, this, "");
            _DongleInfo = new VArray<string>(BGroup.a, this, null);
		}
		#endregion

		#region Properties
		[VCategory("License")]
		[DefaultValue("")]
		public string Class
		{
			get { return _Class.Value; }
			set { _Class.SetValue(value); }
		}

		[VCategory("License")]
		[DefaultValue("")]
		public string Vendor
		{
			get { return _Vendor.Value; }
			set { _Vendor.SetValue(value); }
		}

		[VCategory("License")]
		[DefaultValue("")]
		public string Product
		{
			get { return _Product.Value; }
			set { _Product.SetValue(value); }
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Result")]
		public int ResultValue
		{
			get { return _ResultValue.Value; }
		}

		[VBindable(VBindableSupport.Source)]
		[VCategory("Result")]
		public string ResultString
		{
			get { return _ResultString.Value; }
		}

        [VBindable(VBindableSupport.Source)]
        [VCategory("Result")]
        public string[] DongleInfo
        {
            get { return _DongleInfo.Value; }
        }
        #endregion

        #region Component internal properties
        protected VString _Class;
		protected VString _Vendor;
		protected VString _Product;

		protected VInt32 _ResultValue;
		protected VString _ResultString;
        protected VArray<string> _DongleInfo;
        #endregion

		#region Internal Component Definitions

		protected override BGroup InputGroups { get { return BGroup.A; } }

		#endregion

		#region Serialize/Deserialize
		protected override void Serialize(ISerializer serializer, StreamingContext context)
		{
			base.Serialize(serializer, context);
			// Version 2 includes _DongleInfo. Deserialize reads exactly version 2 in the same
			// order.
			serializer.WriteVersion(2);
			serializer.Write(_Class);
			serializer.Write(_Vendor);
			serializer.Write(_Product);

			serializer.Write(_ResultValue);
			serializer.Write(_ResultString);
			serializer.Write(_DongleInfo);
		}

		protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
		{
			base.Deserialize(deserializer, context);
			deserializer.ReadVersion(2);
			_Class = (VString)deserializer.ReadObject();
			_Vendor = (VString)deserializer.ReadObject();
			_Product = (VString)deserializer.ReadObject();

			_ResultValue = (VInt32)deserializer.ReadObject();
			_ResultString = (VString)deserializer.ReadObject();
            _DongleInfo = (VArray<string>)deserializer.ReadObject();
		}

		#endregion

		#region Execution

		/// <summary>
		/// Each time an input changes, the license method is called again. Group a is raised if any
		/// of the three results changed.
		/// </summary>
		protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			if ((groups & BGroup.A) != 0)
			{
                string resultString;
                string[] dongleInfo;

                int resultValue = ValidateLicense(Class, Vendor, Product, out resultString, out dongleInfo);

                if (_ResultString.SetValue(resultString)) groups |= BGroup.a;
				if (_ResultValue.SetValue(resultValue)) groups |= BGroup.a;
                if (_DongleInfo.SetValue(dongleInfo)) groups |= BGroup.a;
            }
			return groups;
		}
		#endregion

        /// <summary>
        /// Shared by all instances. Records assembly names whose load or lookup already failed, so
        /// the designer popup appears only once per name while the process runs.
        /// </summary>
        static List<string> MissingLicAssemmblies = new List<string>();
        /// <summary>
        /// Always returns a value. On an empty Class or any failure, the result is 0 with an empty
        /// string, and _dongleInfo is set only from the serial lookup.
        /// </summary>
        int ValidateLicense(string _class, string _vendor, string _product, 
            out string _str, out string[] _dongleInfo)
        {
            _dongleInfo = null;

            long? serial1;
            char? driveLetter;
            long[] serials = Zalrafen.License.LicInfo.GetSerials(false, out serial1, out driveLetter);

            string class_assembly = string.Empty;

            // _dongleInfo gets one entry of the form "drive:serial", with the serial printed as
            // unsigned. It is set only when both values are present.
            if (serial1.HasValue && driveLetter.HasValue)
                _dongleInfo = new string[] { string.Format("{0}:{1}", driveLetter.Value, (ulong)serial1.Value) };

            if (!string.IsNullOrEmpty(Class))
            {
                try
                {
                    // "Class.Name, Assembly Name, Version=0.0.0.0, Culture=neutral, PublicKeyToken=1234567890"
                    var n2 = _class.IndexOf(',');
                    // The first comma splits the method path from the assembly name. It must be at
                    // position 2 or later and must not be the last character.
                    if (n2 < 2 || n2 == Class.Length - 1) throw new ArgumentException("Invalid class name");

                    var full_class = _class.Substring(0, n2);
                    class_assembly = _class.Substring(n2 + 1).Trim();

                    // The last dot splits the method path. For example, "Ns.Checker.Verify,
                    // CheckerLib" gives type "Ns.Checker", method "Verify" and assembly
                    // "CheckerLib".
                    var n1 = full_class.LastIndexOf('.');
                    if (n1 < 0 || n1 == full_class.Length - 1) throw new ArgumentException("Invalid class name");

                    if (string.IsNullOrEmpty(class_assembly))
                        throw new ArgumentException("Invalid class name");

                    var type_name = full_class.Substring(0, n1);
                    var method_name = full_class.Substring(n1 + 1);

                    // The seventh slot is null. It receives the method's out string, and
                    // reflection writes that value back into this array after Invoke.
                    var args = new object[] { _vendor, _product, GetType().Assembly.GetName().Version,
                        VCommonRemoting2.DesignMode, serial1, driveLetter, null };

                    var an = new System.Reflection.AssemblyName(class_assembly);
                    System.Reflection.Assembly ass = null;

                    // When a drive letter is known, a DLL at "<drive>:\<assembly name>.dll" is
                    // tried first. It is accepted only if its full name matches the requested one,
                    // which includes version, culture and key token when they are given. Otherwise
                    // the normal Assembly.Load lookup is used.
                    if (driveLetter != null)
                    {
                        string expected_fn = string.Format("{0}:\\{1}.dll", driveLetter, an.Name);
                        if (System.IO.File.Exists(expected_fn))
                        {
                            try
                            {
                                ass = System.Reflection.Assembly.LoadFile(expected_fn);
                                if (ass.GetName().FullName != an.FullName)
                                    throw new Exception("assembly name mismatch");
                            }
                            catch (Exception ex)
                            {
                                VLog.Error(this, SR.E20051, ex, VPopup.Never);
                                ass = null;
                            }
                        }
                    }

                    if (ass == null)
                        ass = System.Reflection.Assembly.Load(an);

                    var type = ass.GetType(type_name);

                    if (type == null)
                        throw new ArgumentException("Class not found.");

                    var method = type.GetMethod(method_name, System.Reflection.BindingFlags.Static
                        | System.Reflection.BindingFlags.Public);

                    // The method must be public and match this seven-parameter signature exactly,
                    // with a by-ref string last, and it must return int.
                    method = type.GetMethod(method_name, new[] { typeof(string), typeof(string),
                        typeof(Version), typeof(bool), Type.GetType("System.Nullable`1[System.Int64]"),
                        Type.GetType("System.Nullable`1[System.Char]"), Type.GetType("System.String&")});

                    if (method == null)
                        throw new ArgumentException("Method not found.");

                    if (method.ReturnType != typeof(int))
                        throw new ArgumentException("Invalid return type.");

                    try
                    {
                        // Exceptions thrown inside the method arrive wrapped in
                        // TargetInvocationException, so the inner exception is logged. Either
                        // failure falls through to the 0 and empty-string result.
                        int retVal = (int)method.Invoke(null, args);

                        _str = args[6] as string;
                        return retVal;
                    }
                    catch (System.Reflection.TargetInvocationException ex)
                    {
                        VLog.Error(this, SR.E20052, ex.InnerException, VPopup.DesignOnly);
                    }
                    catch (Exception ex)
                    {
                        VLog.Error(this, SR.E20052, ex, VPopup.DesignOnly);
                    }
                }
                catch (Exception ex)
                {
                    // Parsing, loading and lookup failures show a design-time popup only the first
                    // time an assembly name fails. Later failures for that name are only logged.
                    VPopup popup;
                    if (!MissingLicAssemmblies.Contains(class_assembly))
                    {
                        popup = VPopup.DesignOnly;
                        MissingLicAssemmblies.Add(class_assembly);
                    }
                    else popup = VPopup.Never;
                    VLog.Error(this, SR.E20053, ex, popup);
                }
            }

            _str = "";
            return 0;
        }
    }
}// namespace end
