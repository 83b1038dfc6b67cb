/*
 * Reads one digital GPIO input from the local machine entry for this site's pipe index and
 * publishes it as the read-only State. During validation, after base validation and only when its
 * result contains BGroup.Z, it fetches the input at the current Index. It logs a missing input
 * once per index and adds BGroup.z to the result when State's SetValue reports true. State is
 * serialized after base state with version byte 1.
 */
using System;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.DeviceIO
{
    [MetaData()]
    public class GPIO_DigitalIn : GPIO_Input, IValueGenerator
    {
        
        protected VBoolean _State;

        [VCategory("GPIO")]
        [Sort(1, 0)]
        [VBindable(VBindableSupport.Source)]
        public bool State
        {
            get
            {
                return this._State.Value;
            }
        }

        /// <summary>
        /// Last index for which a missing-input error was logged; starting at -1 makes the first
        /// null result log.
        /// </summary>
        private int errorLog4Index = -1;
        
        public GPIO_DigitalIn(VSite site, string name) : 
                base(site, name)
        {
            this._State = new VBoolean(BGroup.z, this, false);
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            serializer.WriteVersion(((byte)(1)));
            serializer.Write(this._State);
        }
        
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(((byte)(1)));
            this._State = ((VBoolean)(deserializer.ReadObject()));
        }
        
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Base validation runs first, and its returned groups decide whether the input is read
            // here.
            groups = base.ValidateComponent2(renderer, device, groups);
            if (((groups & BGroup.Z)
                        != 0))
            {
                    this.startIndex = this._Index.Value;
                    bool e = false;
                    try
                    {
                        object res = Zalrafen.Kernel.Sys.MachineManager.LocalInternal[Site.PipeIndexPositive].GetGpioInput(startIndex);
                        // Logs once per index: repeated nulls at index 2 log once, and moving to
                        // index 5 logs again.
                        if (res == null && errorLog4Index != startIndex)
                        {
                            Zalrafen.Kernel.VLog.Error(this, string.Format(SR.E20048, startIndex), VPopup.Never);
                            errorLog4Index = startIndex;
                        }

                        // Only a boxed true gives true; null or any other object gives false.
                        e = true.Equals(res);
                    }
                    catch (Exception)
                    {
                    }

                    // An exception from the lookup leaves e false, so State is set to false rather
                    // than keeping its old value.
                    if (this._State.SetValue(e))
                    {
                            groups = (groups | BGroup.z);
                    }
            }
            return groups;
        }
    }
}
