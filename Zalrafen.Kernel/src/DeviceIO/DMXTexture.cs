/*
 * Holds the settings for mapping a texture onto DMX channels: a base channel, a color order, an
 * alpha mode, an inversion flag, an Excel workbook resource and a texture resource. Each setting
 * is kept in a typed V-property assigned to BGroup.A, B or C, and the public properties only read
 * and write those objects. The validation and abs-node hooks are pass-throughs here, so this class
 * stores, serializes and presents the settings in a fixed category order.
 */
using System.ComponentModel;
using System.Drawing.Design;
using System.Runtime.Serialization;
using Zalrafen.Data;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;

namespace Zalrafen.DeviceIO
{
    [MetaData]
    public class DMXTexture : VLinkable, IValueGenerator, IManagedCategories
    {
        #region Properties

        /// <summary>
        /// Starting DMX channel; the property's MinMax attribute limits edits to 0 through 4095.
        /// </summary>
        protected VInt32 _BaseChannel;

        [VBindable]
        [VCategory("DMX")]
        [DefaultValue(0), MinMax(0, 4095)]
        public int BaseChannel
        {
            get { return _BaseChannel.Value; }
            set { _BaseChannel.SetValue(value); }
        }

        protected VInt32 _Order;

        [VCategory("DMX")]
        [DefaultValue(DMXTextureColors.RGBA)]
        public DMXTextureColors Order
        {
            // The enum is stored as its int in a VInt32, so the enum's numeric values are what
            // gets persisted; the cast back does not check that the int is a defined member.
            get { return (DMXTextureColors)_Order.Value; }
            set { _Order.SetValue((int)value); }
        }

        protected VInt32 _Alpha;

        [VCategory("DMX")]
        [DefaultValue(DMXTextureAlpha.Alpha)]
        public DMXTextureAlpha Alpha
        {
            get { return (DMXTextureAlpha)_Alpha.Value; }
            set { _Alpha.SetValue((int)value); }
        }

        protected VBoolean _Inverse;

        [VCategory("DMX")]
        [DefaultValue(false)]
        public bool Inverse
        {
            get { return _Inverse.Value; }
            set { _Inverse.SetValue(value); }
        }

        protected VResourceProperty _Workbook;

        [VCategory("ExcelData")]
        [VBindable]
        public VResExcelWorkbook Workbook
        {
            get { return (VResExcelWorkbook)_Workbook.Value; }
            set { _Workbook.SetValue(value); }
        }

        protected VResourceProperty _Texture;

        [VCategory("Texture")]
        [VBindable(Substitutable = true)]
        public VResTexture Texture
        {
            get { return (VResTexture)_Texture.Value; }
            set { _Texture.SetValue(value); }
        }
        #endregion

        public DMXTexture(VSite site, string name) : base(site, name)
        {
            // Channel and workbook share BGroup.A, the texture has BGroup.B, and the three
            // output-format settings share BGroup.C; _Alpha starts at the raw int 2.
            _BaseChannel = new VInt32(BGroup.A, this, 0);
            _Order = new VInt32(BGroup.C, this, 0);
            _Alpha = new VInt32(BGroup.C, this, 2);
            _Inverse = new VBoolean(BGroup.C, this, false);
            _Workbook = new VResourceProperty(BGroup.A, this, typeof(VResExcelWorkbook));
            _Texture = new VResourceProperty(BGroup.B, this, typeof(VResTexture));
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Version 2 layout; the write order differs from the constructor order, and
            // Deserialize must keep exactly this sequence.
            serializer.WriteVersion(2);
            serializer.Write(_BaseChannel);
            serializer.Write(_Workbook);
            serializer.Write(_Texture);
            serializer.Write(_Order);
            serializer.Write(_Alpha);
            serializer.Write(_Inverse);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);
            _BaseChannel = (VInt32)deserializer.ReadObject();
            _Workbook = (VResourceProperty)deserializer.ReadObject();
            _Texture = (VResourceProperty)deserializer.ReadObject();
            _Order = (VInt32)deserializer.ReadObject();
            _Alpha = (VInt32)deserializer.ReadObject();
            _Inverse = (VBoolean)deserializer.ReadObject();
        }

        #region VModuleComponent members

        protected override BGroup InputGroups
        {
            get
            {
                // Declares all four groups as inputs, although ValidateComponent2 below returns
                // them unchanged without acting on any.
                return BGroup.A | BGroup.B | BGroup.C | BGroup.Z;
            }
        }

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            return groups;
        }

        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            // Reports no abs-node setup, and RestoreAbs correspondingly has nothing to undo.
            return false;
        }

        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
        }

        #endregion
        #region IManagedCategories members

        public bool CanSort { get { return true; } }
        public string[] GetDefaultCollapsed() { return null; }

        [Localizable(false)]
        public string[] GetSortedCats()
        {
            // Fixed display order of property categories, including "State", which none of the
            // properties declared here uses.
            return new string[] { "DMX", "ExcelData", "Texture", "State" };
        }

        #endregion
    }
}
