/*
 * Exposes up to four arguments of a matched OSC message as int values. OSCBase does the receiving
 * and address matching. This class adds four VInt32 fields in the Events group and serializes them
 * after the base data. Its GetValues override converts each supported argument to int and stores
 * it in the next free slot.
 */
using System;

using DirectX = Microsoft.DirectX;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.OSC;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace DeviceIO
{
    [Serializable, VToolBoxItem("OSC Integer", "Int*", "Icons.OSC_IN.png", "Zalrafen.Nodes.Design",
        ParentItem = typeof(DeviceIO.OSCBase), BaseItem = typeof(DeviceIO.OSCBase)), ClassIcon("Icons.OSC_IN.png", "Zalrafen.Nodes.Design"), Sort(322),
        EditorBrowsable(EditorBrowsableState.Advanced), Category("I/O")]
    public class OSCInt : OSCBase
    {
		/// <summary>
		/// There is no setter; the value changes only when GetValues stores an argument.
		/// </summary>
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public int Arg1
		{
			get { return _Arg1.Value; }
		}
		
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public int Arg2
		{
			get { return _Arg2.Value; }
		}
		
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public int Arg3
		{
			get { return _Arg3.Value; }
		}
		
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public int Arg4
		{
			get { return _Arg4.Value; }
		}
		
        /// <summary>
        /// Slots for the first four usable arguments; they start at 0 and keep their previous value
        /// when a message carries fewer arguments.
        /// </summary>
        protected VInt32 _Arg1, _Arg2, _Arg3, _Arg4;

        public OSCInt(VSite site, string name)
            : base(site, name)
        {
			this._Arg1 = new VInt32(Zalrafen.Kernel.CModel.BGroup.Events, this, 0);
			this._Arg2 = new VInt32(Zalrafen.Kernel.CModel.BGroup.Events, this, 0);
			this._Arg3 = new VInt32(Zalrafen.Kernel.CModel.BGroup.Events, this, 0);
			this._Arg4 = new VInt32(Zalrafen.Kernel.CModel.BGroup.Events, this, 0);
		}

        #region Serialize / Deserialize

        /// <summary>
        /// Written after the OSCBase data under its own version 1; Deserialize reads the four slots
        /// back in this order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(1);
			serializer.Write(_Arg1);
			serializer.Write(_Arg2);
			serializer.Write(_Arg3);
			serializer.Write(_Arg4);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
			_Arg1 = (VInt32)deserializer.ReadObject();
			_Arg2 = (VInt32)deserializer.ReadObject();
			_Arg3 = (VInt32)deserializer.ReadObject();
			_Arg4 = (VInt32)deserializer.ReadObject();
        }

        #endregion

        #region Filter & Handle Messages

        /// <summary>
        /// Each non-null float, int, bool, long, ulong or string takes the next slot, and nulls and
        /// other types are skipped without using one. For args [2.6f, null, false, 7] this gives
        /// Arg1 = 3, Arg2 = 0, Arg3 = 7, with Arg4 unchanged. The cast to object[] is outside the
        /// try.
        /// </summary>
        protected override void GetValues(OscElement element)
        {
            int index = 0;
            foreach (object a in (object[])element.Args)
            {
                try
                {
                    if (a != null)
                    {
                        if (a is float)
                        {
                            // index is raised before the value is stored, so a slot whose
                            // conversion throws is still used up.
                            index++;
                            // Math.Round rounds halves to the even neighbour, so 2.5f gives 2 and
                            // 3.5f gives 4.
                            if (index == 1)
                                this._Arg1.SetValue((int)Math.Round((float)a));
                            if (index == 2)
                                this._Arg2.SetValue((int)Math.Round((float)a));
                            if (index == 3)
                                this._Arg3.SetValue((int)Math.Round((float)a));
                            if (index == 4)
                                this._Arg4.SetValue((int)Math.Round((float)a));
						}
                        else
                            if (a is int)
                            {
                                index++;
                                if (index == 1)
                                    this._Arg1.SetValue((int)a);
                                if (index == 2)
                                    this._Arg2.SetValue((int)a);
                                if (index == 3)
                                    this._Arg3.SetValue((int)a);
                                if (index == 4)
                                    this._Arg4.SetValue((int)a);
							}
                            else
                                if (a is bool)
                                {
                                    // true maps to 1 and false to 0.
                                    index++;
                                    if (index == 1)
                                        this._Arg1.SetValue(((bool)a) ? 1 : 0);
                                    if (index == 2)
                                        this._Arg2.SetValue(((bool)a) ? 1 : 0);
                                    if (index == 3)
                                        this._Arg3.SetValue(((bool)a) ? 1 : 0);
                                    if (index == 4)
                                        this._Arg4.SetValue(((bool)a) ? 1 : 0);
								}
                                else
                                    if (a is long)
                                    {
                                        // In the default unchecked context these casts keep only
                                        // the low 32 bits, so 4294967297 becomes 1. If overflow
                                        // checking is on, the cast throws and is logged like any
                                        // other error.
                                        index++;
                                        if (index == 1)
                                            this._Arg1.SetValue((int)(long)a);
                                        if (index == 2)
                                            this._Arg2.SetValue((int)(long)a);
                                        if (index == 3)
                                            this._Arg3.SetValue((int)(long)a);
                                        if (index == 4)
                                            this._Arg4.SetValue((int)(long)a);
									}
                                    else
                                        if (a is ulong)
                                        {
                                            index++;
                                            if (index == 1)
                                                this._Arg1.SetValue((int)(ulong)a);
                                            if (index == 2)
                                                this._Arg2.SetValue((int)(ulong)a);
                                            if (index == 3)
                                                this._Arg3.SetValue((int)(ulong)a);
                                            if (index == 4)
                                                this._Arg4.SetValue((int)(ulong)a);
										}
                                        else
                                            if (a is string)
                                            {
                                                // int.Parse uses the current culture and accepts
                                                // only whole numbers. "1.5" or "abc" throws after
                                                // index was raised, so that slot keeps its old value
                                                // and the error is logged.
                                                index++;
                                                if (index == 1)
                                                    this._Arg1.SetValue(int.Parse((string)a));
                                                if (index == 2)
                                                    this._Arg2.SetValue(int.Parse((string)a));
                                                if (index == 3)
                                                    this._Arg3.SetValue(int.Parse((string)a));
                                                if (index == 4)
                                                    this._Arg4.SetValue(int.Parse((string)a));
											}
                    }
                }
                catch (Exception ex)
                {
                    // Logs and goes on with the next argument, so one bad argument does not stop
                    // the rest.
                    VLog.Error("OSC", "Error obtaining arguments", ex);
                }
                // Stops once four slots are filled; later arguments are ignored.
                if (index == 4)
                    return;
            }
        }

        #endregion

    }
}
