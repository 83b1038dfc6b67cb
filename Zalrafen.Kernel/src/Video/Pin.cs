/*
 * Wraps one DirectShow pin and records its name, direction, category and media types when the pin
 * is constructed. The name and direction come from QueryPinInfo. The category GUID is read through
 * IKsPropertySet when the pin supports it and mapped onto PinCategory. Video stream capabilities
 * are built only on first access and then cached.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalrafen.Video
{
    public sealed class Pin
    {
        private DShowInternal.IPin pin;
        private BaseFilter baseFilter;
        private string name;
        private PinDirection direction;
        private PinCategory category;
        private MediaTypeCollection mediaTypes;
        /// <summary>
        /// Stays null until VideoConfigCaps is first read.
        /// </summary>
        private VideoStreamConfigCapsCollection vidCaps;

        internal DShowInternal.IPin IPin
        {
            get { return pin; }
        }

        public BaseFilter Filter
        {
            get { return baseFilter; }
        }

        public string Name
        {
            get { return name; }
        }

        public PinDirection Direction
        {
            get { return direction; }
        }

        public PinCategory Category
        {
            get { return category; }
        }

        public MediaTypeCollection MediaTypes
        {
            get { return mediaTypes; }
        }

        /// <summary>
        /// The first read queries the pin's stream capabilities. Later reads return that same
        /// collection even if the device's formats change in the meantime.
        /// </summary>
        public VideoStreamConfigCapsCollection VideoConfigCaps
        {
            get
            {
                if (vidCaps == null)
                    vidCaps = new VideoStreamConfigCapsCollection(this);
                return vidCaps;
            }
        }

        internal Pin(BaseFilter baseFilter, DShowInternal.IPin pin)
        {
            this.baseFilter = baseFilter;
            this.pin = pin;

            DShowInternal.PIN_INFO info;
            pin.QueryPinInfo(out info);
            name = info.Name;
            // Any direction other than Output is treated as Input.
            direction = info.Direction == DShowInternal.PIN_DIRECTION.Output ? PinDirection.Output : PinDirection.Input;

            //query the pin category from the property set
            Guid categoryGuid = Guid.Empty;
            DShowInternal.IKsPropertySet propertySet = pin as DShowInternal.IKsPropertySet;
            if (propertySet != null)
            {
                int returned;
                Guid propSetId = DShowInternal.AMPROPSETID_Pin;
                // Property id 0 of the AMPROPSETID_Pin set is the pin category, returned as a
                // 16-byte GUID.
                propertySet.Get(ref propSetId, 0, IntPtr.Zero, 0, out categoryGuid, Marshal.SizeOf(typeof(Guid)), out returned);
            }

            // Known category GUIDs map to their PinCategory values; any other GUID, including
            // Guid.Empty, becomes Unknown.
            if (categoryGuid == DShowInternal.PIN_CATEGORY_ANALOGVIDEOIN)
                category = PinCategory.AnalogVideoIn;
            else if (categoryGuid == DShowInternal.PIN_CATEGORY_CAPTURE)
                category = PinCategory.Capture;
            else if (categoryGuid == DShowInternal.PIN_CATEGORY_CC)
                category = PinCategory.CC;
            else if (categoryGuid == DShowInternal.PIN_CATEGORY_EDS)
                category = PinCategory.EDS;
            else if (categoryGuid == DShowInternal.PIN_CATEGORY_NABTS)
                category = PinCategory.NABTS;
            else if (categoryGuid == DShowInternal.PIN_CATEGORY_PREVIEW)
                category = PinCategory.Preview;
            else if (categoryGuid == DShowInternal.PIN_CATEGORY_STILL)
                category = PinCategory.Still;
            else if (categoryGuid == DShowInternal.PIN_CATEGORY_TELETEXT)
                category = PinCategory.Teletext;
            else if (categoryGuid == DShowInternal.PIN_CATEGORY_TIMECODE)
                category = PinCategory.Timecode;
            else if (categoryGuid == DShowInternal.PIN_CATEGORY_VBI)
                category = PinCategory.VBI;
            else if (categoryGuid == DShowInternal.PIN_CATEGORY_VIDEOPORT)
                category = PinCategory.VideoPort;
            else if (categoryGuid == DShowInternal.PIN_CATEGORY_VIDEOPORT_VBI)
                category = PinCategory.VideoPort_VBI;
            else
                category = PinCategory.Unknown;

            // Media types are built eagerly here, unlike VideoConfigCaps, which waits for first
            // use.
            mediaTypes = new MediaTypeCollection(this);
        }

        public override string ToString()
        {
            // For example, a pin named Video in the capture category that sends data out gives
            // "Pin Video Capture Output".
            return string.Format("Pin {0} {1} {2}", name, category, direction);
        }
    }
}
