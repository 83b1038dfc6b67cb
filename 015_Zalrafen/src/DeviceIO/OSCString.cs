/*
 * Exposes up to four string arguments of a matched OSC message. OSCBase does the receiving and
 * address matching. This class adds four VString fields in the Events group, serializes them after
 * the base data, and copies string arguments into them in order.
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
    [Serializable, VToolBoxItem("OSC String", "String*", "Icons.OSC_IN.png", "Zalrafen.Nodes.Design",
        ParentItem = typeof(DeviceIO.OSCBase), BaseItem = typeof(DeviceIO.OSCBase)), ClassIcon("Icons.OSC_IN.png", "Zalrafen.Nodes.Design"), Sort(323),
        EditorBrowsable(EditorBrowsableState.Advanced), Category("I/O")]
    public class OSCString : OSCBase
    {
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public string Arg1
		{
			get { return _Arg1.Value; }
		}
		
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public string Arg2
		{
			get { return _Arg2.Value; }
		}
		
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public string Arg3
		{
			get { return _Arg3.Value; }
		}
		
		[Category("Arguments"), VBindable(VBindableSupport.Get)]
    	public string Arg4
		{
			get { return _Arg4.Value; }
		}
		
        /// <summary>
        /// Slots start as "" and keep their previous value when a message has fewer string
        /// arguments.
        /// </summary>
        protected VString _Arg1, _Arg2, _Arg3, _Arg4;

        public OSCString(VSite site, string name)
            : base(site, name)
        {
			this._Arg1 = new VString(Zalrafen.Kernel.CModel.BGroup.Events, this, "");
			this._Arg2 = new VString(Zalrafen.Kernel.CModel.BGroup.Events, this, "");
			this._Arg3 = new VString(Zalrafen.Kernel.CModel.BGroup.Events, this, "");
			this._Arg4 = new VString(Zalrafen.Kernel.CModel.BGroup.Events, this, "");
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
			_Arg1 = (VString)deserializer.ReadObject();
			_Arg2 = (VString)deserializer.ReadObject();
			_Arg3 = (VString)deserializer.ReadObject();
			_Arg4 = (VString)deserializer.ReadObject();
        }

        #endregion

        #region Filter & Handle Messages

        /// <summary>
        /// Only string arguments take slots, and numbers are skipped rather than converted. For
        /// args [1, "a", 2.0f, "b"] this gives Arg1 = "a" and Arg2 = "b", with Arg3 and Arg4
        /// unchanged. An exception while storing is logged, and the loop goes on.
        /// </summary>
        protected override void GetValues(OscElement element)
        {
            int index = 0;
            foreach (object a in (object[])element.Args)
            {
                try
                {
                    if (a != null && a is string)
                    {
                        index++;
                        if (index == 1)
                            this._Arg1.SetValue((string)a);
                        if (index == 2)
                            this._Arg2.SetValue((string)a);
                        if (index == 3)
                            this._Arg3.SetValue((string)a);
                        if (index == 4)
                            this._Arg4.SetValue((string)a);
				    }
                }
                catch (Exception ex)
                {
                    VLog.Error("OSC", "Error obtaining arguments", ex);
                }
                // Stops once four strings are stored; later arguments are ignored.
                if (index == 4)
                    return;
            }
        }

        #endregion
    }
}
