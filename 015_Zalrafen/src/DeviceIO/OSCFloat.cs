/*
 * Exposes up to four numeric arguments of a matched OSC message as float values. OSCBase does the
 * receiving and address matching. This class adds four VSingle fields in the Events group and
 * serializes them after the base data. Its GetValues override converts each supported argument to
 * float and stores it in the next free slot.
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
    [Serializable, VToolBoxItem("OSC Float", "Float*", "Icons.OSC_IN.png", "Zalrafen.Nodes.Design",
        ParentItem = typeof(DeviceIO.OSCBase), BaseItem = typeof(DeviceIO.OSCBase)), ClassIcon("Icons.OSC_IN.png", "Zalrafen.Nodes.Design"), Sort(321)]
    [Category("I/O")]
    public class OSCFloat : OSCBase
    {
		/// <summary>
		/// There is no setter; the value changes only when GetValues stores an argument.
		/// </summary>
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public float Arg1
		{
			get { return _Arg1.Value; }
		}
		
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public float Arg2
		{
			get { return _Arg2.Value; }
		}
		
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public float Arg3
		{
			get { return _Arg3.Value; }
		}
		
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public float Arg4
		{
			get { return _Arg4.Value; }
		}
		
        /// <summary>
        /// Slots for the first four usable arguments; they start at 0 and keep their previous value
        /// when a message carries fewer arguments.
        /// </summary>
        protected VSingle _Arg1, _Arg2, _Arg3, _Arg4;

        public OSCFloat(VSite site, string name)
            : base(site, name)
        {
			this._Arg1 = new VSingle(Zalrafen.Kernel.CModel.BGroup.Events, this, 0.0F);
			this._Arg2 = new VSingle(Zalrafen.Kernel.CModel.BGroup.Events, this, 0.0F);
			this._Arg3 = new VSingle(Zalrafen.Kernel.CModel.BGroup.Events, this, 0.0F);
			this._Arg4 = new VSingle(Zalrafen.Kernel.CModel.BGroup.Events, this, 0.0F);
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
			_Arg1 = (VSingle) deserializer.ReadObject();
			_Arg2 = (VSingle) deserializer.ReadObject();
			_Arg3 = (VSingle) deserializer.ReadObject();
			_Arg4 = (VSingle) deserializer.ReadObject();
        }

        #endregion

        #region Filter & Handle Messages

        /// <summary>
        /// Each non-null float, int, bool, long, ulong or string takes the next slot, and nulls and
        /// other types are skipped without using one. For args [true, a byte array, 3, 2.5f] this
        /// gives Arg1 = 1, Arg2 = 3, Arg3 = 2.5, with Arg4 unchanged. The cast to object[] is
        /// outside the try.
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
                            if (index == 1)
                                this._Arg1.SetValue((float)a);
                            if (index == 2)
                                this._Arg2.SetValue((float)a);
                            if (index == 3)
                                this._Arg3.SetValue((float)a);
                            if (index == 4)
                                this._Arg4.SetValue((float)a);
						}
                        else
                            if (a is int)
                            {
                                index++;
                                if (index == 1)
                                    this._Arg1.SetValue((float)(int)a);
                                if (index == 2)
                                    this._Arg2.SetValue((float)(int)a);
                                if (index == 3)
                                    this._Arg3.SetValue((float)(int)a);
                                if (index == 4)
                                    this._Arg4.SetValue((float)(int)a);
							}
                            else
                                if (a is bool)
                                {
                                    // true maps to 1 and false to 0.
                                    index++;
                                    if (index == 1)
                                        this._Arg1.SetValue(((bool)a) ? 1f : 0f);
                                    if (index == 2)
                                        this._Arg2.SetValue(((bool)a) ? 1f : 0f);
                                    if (index == 3)
                                        this._Arg3.SetValue(((bool)a) ? 1f : 0f);
                                    if (index == 4)
                                        this._Arg4.SetValue(((bool)a) ? 1f : 0f);
								}
                                else
                                    if (a is long)
                                    {
                                        // Integers larger than 2^24 in magnitude can lose their
                                        // low digits as float; 16777217 becomes 16777216.
                                        index++;
                                        if (index == 1)
                                            this._Arg1.SetValue((float)(long)a);
                                        if (index == 2)
                                            this._Arg2.SetValue((float)(long)a);
                                        if (index == 3)
                                            this._Arg3.SetValue((float)(long)a);
                                        if (index == 4)
                                            this._Arg4.SetValue((float)(long)a);
									}
                                    else
                                        if (a is ulong)
                                        {
                                            index++;
                                            if (index == 1)
                                                this._Arg1.SetValue((float)(ulong)a);
                                            if (index == 2)
                                                this._Arg2.SetValue((float)(ulong)a);
                                            if (index == 3)
                                                this._Arg3.SetValue((float)(ulong)a);
                                            if (index == 4)
                                                this._Arg4.SetValue((float)(ulong)a);
										}
                                        else
                                            if (a is string)
                                            {
                                                // float.Parse uses the current culture. Text it
                                                // cannot read, such as "abc", throws after index was
                                                // raised, so that slot keeps its old value and the
                                                // error is logged.
                                                index++;
                                                if (index == 1)
                                                    this._Arg1.SetValue(float.Parse((string)a));
                                                if (index == 2)
                                                    this._Arg2.SetValue(float.Parse((string)a));
                                                if (index == 3)
                                                    this._Arg3.SetValue(float.Parse((string)a));
                                                if (index == 4)
                                                    this._Arg4.SetValue(float.Parse((string)a));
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
