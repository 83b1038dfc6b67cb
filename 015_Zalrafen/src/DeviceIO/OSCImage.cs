/*
 * A node that takes an image from incoming OSC messages and publishes it with its width, height
 * and pixel format. GetValues scans a message's arguments for the first Bitmap and keeps it as an
 * AtalaImage in imageValue. ValidateValues then gets this node's image resource from the
 * renderer's resource manager through the RG generator, loads imageValue into it and refreshes the
 * three size and format values. GetImage shows that image as the node icon when it has one.
 * Serialization writes the four properties after the base state, and reads them back in the same
 * order.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.OSC;
using Zalrafen.ImageProc;

using Atalasoft.Imaging;
using Atalasoft.Imaging.Codec;

using ComponentName = System.ComponentModel.DisplayNameAttribute;
using Description = System.ComponentModel.DescriptionAttribute;
using Obsolete = System.ObsoleteAttribute;
using Zalrafen.Kernel;

namespace DeviceIO
{
    /// <summary>
    /// OSC Image
    /// </summary>
    /// <remarks>This class reacts to OSC Messages and changes its properties accordingly.
    /// </remarks>
    [Serializable, Zalrafen.Kernel.CModel.VToolBoxItem("OSC Image", "Image", "Icons.OSC_IN.png", "Zalrafen.Nodes.Design", ParentItem = typeof(OSCBase), BaseItem = typeof(OSCBase))]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [ClassIcon("Icons.OSC_IN.png", "Zalrafen.Nodes.Design")]
    [Category("I/O")]
    [Sort(325)]
    public class OSCImage : OSCBase, IDynamicIcon
    {
        #region Construction and Properties

        /// <summary>
        /// All four values are runtime-group properties; width, height and format start at 0 and
        /// the image holds no resource until ValidateValues fills it.
        /// </summary>
        public OSCImage(Zalrafen.Kernel.CModel.VSite site, string name)
            : base(site, name)
        {
            _Image = new VResourceProperty(BGroup.Runtime, this, typeof(VResImage));
            _Width = new VInt32(BGroup.Runtime, this, 0);
            _Height = new VInt32(BGroup.Runtime, this, 0);
            _Format = new VInt32(BGroup.Runtime, this, 0);
        }

        private VResourceProperty _Image;

        /// <summary>
        /// The image received via OSC
        /// </summary>
        [VBindable(VBindableSupport.Normal)]
        [Category("Image")]
        public VResImage Image
        {
            // A direct cast: a value of another type throws instead of giving null.
            get { return ((VResImage)_Image.Value); }
        }

        private VInt32 _Width;

        /// <summary>
        /// The image width. Value 0 when not loaded.
        /// </summary>
        [Category("Size")]
        [DefaultValue((string)null)]
        [VBindable(VBindableSupport.Normal)]
        public int Width
        {
            get
            {
                return _Width.Value;
            }
        }

        private VInt32 _Height;

        /// <summary>
        /// The image height. Value 0 when not loaded.
        /// </summary>
        [Category("Size")]
        [DefaultValue((string)null)]
        [VBindable(VBindableSupport.Normal)]
        public int Height
        {
            get
            {
                return _Height.Value;
            }
        }
        
        private VInt32 _Format;

        /// <summary>
        /// The image format.
        /// <see cref="System.Drawing.Imaging.PixelFormat"/>
        /// </summary>
        [Category("Image")]
        [VBindable(VBindableSupport.Normal)]
        public PixelFormat Format
        {
            get
            {
                // The int holds a PixelFormat cast to int by ValidateValues, or 0 when there is no
                // image.
                return (PixelFormat)_Format.Value;
            }
        }

        #endregion

        #region Edition

        protected override Zalrafen.Kernel.IO.VEdition Edition { get { return Zalrafen.Kernel.IO.VEdition.Enterprise; } }
        #endregion

        #region Serialization

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize reads version 1 and then the same four objects in the same order, so any
            // change here must be matched there.
            serializer.WriteVersion(1);

            serializer.Write(_Image);
            serializer.Write(_Width);
            serializer.Write(_Height);
            serializer.Write(_Format);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);

            // Each cast throws if the stream holds a different type at that position.
            _Image = (VResourceProperty)deserializer.ReadObject();
            _Width = (VInt32)deserializer.ReadObject();
            _Height = (VInt32)deserializer.ReadObject();
            _Format = (VInt32)deserializer.ReadObject();
        }

        #endregion

        #region IDynamicIcon Members

        /// <summary>
        /// Generates a new Icon for the current object.
        /// </summary>
        /// <param name="classIconProvider">class icon provider</param>
        /// <param name="renderer"></param>
        /// <returns>Returns a new icon in 16x16 size</returns>
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // The type test is false on null, so a node without a resource, or with one whose icon
            // is null, falls back to the class icon.
            if (_Image.Value is VResImage)
            {
                System.Drawing.Image i = ((VResImage)_Image.Value).GetIcon(renderer);
                if (i != null)
                    return i;
            }
            return classIconProvider.GetClassIcon(this.GetType());
        }

        /// <summary>
        /// Validates Instance Values
        /// </summary>
        /// <param name="renderer"></param>
        /// <param name="device"></param>
        /// <param name="groups"></param>
        /// <returns></returns>
        protected override BGroup ValidateValues(VRenderer renderer, VDevice device, BGroup groups)
        {
            // The resource is requested with RG.Singleton as generator and a PS built from this
            // node's hash code as parameter set. The image from the last message is then loaded
            // into it, and a null image gives 0 for width, height and format. For example, a
            // 640x480 image sets Width 640 and Height 480.
            _Image.SetValue(renderer.ResourceManager.GetResource(this, null, RG.Singleton, new PS(GetHashCode())));
            ((VResImage)_Image.Value).SetImage(imageValue, "OSC");
            _Width.SetValue(imageValue != null ? imageValue.Width : 0);
            _Height.SetValue(imageValue != null ? imageValue.Height : 0);
            _Format.SetValue(imageValue != null ? (int)imageValue.BitmapMirror.PixelFormat : 0);
            // Adds the runtime group to the groups returned to the caller, because all four
            // properties belong to it.
            groups |= BGroup.Runtime;
            return groups;
        }

        /// <summary>
        /// Parameter set for the resource request; ToString gives a readable label, e.g. hash 42
        /// gives "PS OSCImage #42".
        /// </summary>
        struct PS
        {
            public int hash;
            public PS(int hash)
            {
                this.hash = hash;
            }

            public override string ToString()
            {
                return string.Format("PS OSCImage #{0}", hash);
            }
        }

        class RG : IResourceGenerator
        {
            public static RG Singleton = new RG();

            /// <summary>
            /// The resource is always built or reset with a null image: a reused VResImage is
            /// emptied rather than replaced. The real image is loaded later by ValidateValues.
            /// </summary>
            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, System.ValueType parameterSet, VDevice device)
            {
                PS parms = (PS)parameterSet;

                AtalaImage d = null;
                VResImage s = null;
                if (reuse == null)
                {
                    s = new VResImage(manager, d, "OSC");
                }
                else
                {
                    s = (VResImage)reuse;
                    s.SetImage(d, "OSC");
                }
                return s;
            }
        }

        #endregion

        /// <summary>
        /// Shared between GetValues, which sets it, and ValidateValues, which copies it into the
        /// resource.
        /// </summary>
        private AtalaImage imageValue = null;
        #region Get Values
        /// <summary>
        /// Gets the Values from OscMessage Strings and assigns them to the property values.
        /// </summary>
        /// <param name="element">The element received</param>
        protected override void GetValues(Zalrafen.OSC.OscElement element)
        {
            // Cleared first so that a message carrying no Bitmap leaves the node with no image.
            imageValue = null;

            // The first Bitmap argument wins and ends the loop. A conversion that throws is
            // logged, and the loop goes on to the next argument.
            foreach (object o in (object[])element.Args)
            {

                try
                {
                    if (o != null && o is System.Drawing.Bitmap)
                    {
                        imageValue = AtalaImage.FromBitmap((System.Drawing.Bitmap)o);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Zalrafen.Kernel.VLog.Error("OSC", "Error obtaining arguments", ex);
                }
            }
        }

        #endregion
    }
}
