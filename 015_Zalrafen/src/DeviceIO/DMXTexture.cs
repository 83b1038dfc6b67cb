/*
 * Samples chosen pixels of a render-target texture once per round trip and writes their colour
 * bytes into a DMX channel range. ValidateComponent2 prepares shared state by group. INIT reads
 * (X, Y, channel) rows from the first worksheet of an Excel workbook, sizes channelCount and
 * obtains the VResDMXRange. IRender takes the texture's top surface and creates a system-memory
 * copy surface. ILayer reads colour order, alpha handling and inversion, and resizes the range
 * when alpha is switched on or off. SetupAbs then copies the texture into memory, reads each
 * listed pixel and stores its channels according to those settings.
 */
#pragma warning disable 1591
using System;
using System.ComponentModel;
using System.Collections;
using System.Runtime.Serialization;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Remoting;
using Zalrafen.Data;
using Microsoft.DirectX.Direct3D;
using ST = System.Threading;
using Zalrafen.DeviceIO.DMX;

namespace Zalrafen.DeviceIO
{
    [Serializable]
    [EditorBrowsable(EditorBrowsableState.Never)]
	[ClassIcon("Icons.DMXRange.png", "Zalrafen.Nodes.Design")]
	[VToolBoxItem("DMX Texture", "", "Icons.DMXRange.png", "Zalrafen.Nodes.Design", BaseItem=typeof(DMXRangeBase), ParentItem=typeof(DMXRangeBase))]
    [Category("I/O")]
    public class DMXTexture : VLinkable, IValueGenerator, IManagedCategories
    {
        /// <summary>
        /// Passed, together with channelCount, as the parameters of the range request in INIT and
        /// ILayer.
        /// </summary>
        protected VInt32 _BaseChannel;

        protected VInt32 _Order;
        protected VInt32 _Alpha;
        protected VBoolean _Inverse;
        protected VResourceProperty _Workbook;
        protected VResourceProperty _Texture;

        /// <summary>
        /// Obtained in INIT and obtained again in ILayer when the channel count changes; SetupAbs
        /// writes pixel bytes into its Range.
        /// </summary>
        private VResDMXRange resRange;
        private int baseChannel;
        private int channelCount;
        
        private VResTexture resTexture;
        /// <summary>
        /// textureSF is level 0 of the source texture. memorySF is a system-memory surface of the
        /// same size and format that receives its contents before pixels are read. width and height
        /// describe memorySF and are zero whenever it is absent.
        /// </summary>
        private Surface textureSF;
        private Surface memorySF;
        private int width;
        private int height;

        /// <summary>
        /// Copies of Order, Alpha and Inverse taken in the ILayer pass, which SetupAbs reads for
        /// every pixel.
        /// </summary>
        private DMXTextureColors colorMode;
        private DMXTextureAlpha alphaMode;
        private bool inverse;

        /// <summary>
        /// One worksheet row: the pixel column X, the pixel row Y, and the first DMX channel CH
        /// that its colour bytes go to.
        /// </summary>
        private class DataRow
        {
            public int X, Y, CH;
            public DataRow(int X, int Y, int CH) { this.X = X; this.Y = Y; this.CH = CH; }
        }
        /// <summary>
        /// Null until the first INIT pass. SetupAbs reaches it only once resRange, which is also
        /// set from INIT data, is non-null.
        /// </summary>
        private DataRow[] dataRows;
        /// <summary>
        /// Round trip of the last sampling pass, so SetupAbs samples at most once per round trip
        /// however often it is called.
        /// </summary>
        private uint lastRoundTrip;

        #region Properties

        protected override VEdition Edition { get { return VEdition.SIMULATION; } }

        /// <summary>
        /// These are exactly the four groups whose branches ValidateComponent2 handles.
        /// </summary>
        protected override BGroup InputGroups { get { return BGroup.INIT | BGroup.IRender | BGroup.ILayer | BGroup.Output; } }

        /// <summary>
        /// The limit of 0 to 4095 is declared for the editor. The value takes effect in the INIT
        /// pass, where the range is requested.
        /// </summary>
        [Category("DMX"), DefaultValue(0), VBindable]
        [MinMax(0, 4095)]
        public int BaseChannel
        {
            get { return (int)_BaseChannel.Value; }
            set { _BaseChannel.SetValue(value); }
        }

        [Category("DMX"), DefaultValue(DMXTextureColors.RGBA)]
        public DMXTextureColors Order
        {
            get { return (DMXTextureColors)_Order.Value; }
            set { _Order.SetValue((int)value); }
        }

        [Category("DMX"), DefaultValue(DMXTextureAlpha.Alpha)]
        public DMXTextureAlpha Alpha
        {
            get { return (DMXTextureAlpha)_Alpha.Value; }
            set { _Alpha.SetValue((int)value); }
        }

        [Category("DMX"), DefaultValue(false)]
        public bool Inverse
        {
			get { return _Inverse.Value; }
			set { _Inverse.SetValue(value); }
        }

        [Category("ExcelData"), VBindable]
        public VResExcelWorkbook Workbook
        {
            get { return (VResExcelWorkbook)_Workbook.Value; }
            set { _Workbook.SetValue(value); }
        }

        [Category("Texture"), VBindable(Substitutable = true)]
        public VResTexture Texture
        {
            get { return (VResTexture)_Texture.Value; }
            set { _Texture.SetValue(value); }
        }

        #endregion

        #region Konstruktoren

        /// <summary>
        /// Each property is created in the group whose ValidateComponent2 branch reads it: base
        /// channel and workbook in INIT, texture in IRender, and order, alpha and inverse in
        /// ILayer.
        /// </summary>
        public DMXTexture(VSite site, string name)
            : base(site, name)
        {
            _BaseChannel = new VInt32(BGroup.INIT, this, 0);
            _Order = new VInt32(BGroup.ILayer, this, 0/* red-green-blue-alpha */);
            _Alpha = new VInt32(BGroup.ILayer, this, 2/* none */);
            _Inverse = new VBoolean(BGroup.ILayer, this, false);
            _Workbook = new VResourceProperty(BGroup.INIT, this, typeof(VResExcelWorkbook));
            _Texture = new VResourceProperty(BGroup.IRender, this, typeof(VResTexture));
        }

		#endregion

		#region Serialisierung

        /// <summary>
        /// Format version 2 puts Order, Alpha and Inverse after the first three objects;
        /// Deserialize depends on exactly this order.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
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

            short version = deserializer.ReadVersion(2);

            _BaseChannel = (VInt32)deserializer.ReadObject();
			_Workbook = (VResourceProperty)deserializer.ReadObject();
			_Texture = (VResourceProperty)deserializer.ReadObject();
            // Version 1 streams end after the texture, so the three ILayer properties get the same
            // defaults as the constructor.
            if (version >= 2)
            {
                _Order = (VInt32)deserializer.ReadObject();
                _Alpha = (VInt32)deserializer.ReadObject();
                _Inverse = (VBoolean)deserializer.ReadObject();
            }
            else
            {
                _Order = new VInt32(BGroup.ILayer, this, 0/* red-green-blue-alpha */);
                _Alpha = new VInt32(BGroup.ILayer, this, 2/* none */);
                _Inverse = new VBoolean(BGroup.ILayer, this, false);
            }
        }

		#endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.INIT) != 0)        // Load values
            {
                baseChannel = _BaseChannel.Value;
                alphaMode = Alpha;
                var wb = ((VResExcelWorkbook)_Workbook.Value);
                // An absent or invalid workbook is passed as null, which leaves no rows and a
                // channelCount of 0.
                ReadExcelData((wb != null && wb.IsValid) ? wb.Workbook : null);

                // Requests the range with the base channel and the channelCount just computed,
                // handing in the current resRange; the returned resource replaces it.
                resRange = (VResDMXRange)renderer.ResourceManager.GetResource(this, resRange, DMXRangeBase.RG.SINGLETON, new DMXRangeBase.PS(_BaseChannel.Value, channelCount));
            }
            if ((groups & BGroup.IRender) != 0)     // Resource Trick
            {
                resTexture = (VResTexture)_Texture.Value;

                // Clearing the old memory surface first means any failure or unsuitable texture
                // below leaves memorySF null, and SetupAbs then skips sampling.
                DestroyMemorySF();

                try
                {
                    if (resTexture != null && resTexture.IsValid)
                    {
                        Texture tex = resTexture.Texture as Texture;
                        if (tex != null)
                        {
                            textureSF = tex.GetSurfaceLevel(0);
                            // GetRenderTargetData, used in SetupAbs, copies only from a
                            // render-target surface into a system-memory surface of matching size
                            // and format, so only render targets get a memory copy.
                            if ((textureSF.Description.Usage & Usage.RenderTarget) != 0)
                            {
                                // See if create offscreen SF
                                switch (textureSF.Description.Format)
                                {
                                    // Both formats use 4 bytes per pixel, which the X * 4
                                    // addressing in SetupAbs assumes; for X8R8G8B8 the fourth byte
                                    // is still read as alpha.
                                    case Format.A8R8G8B8:
                                    case Format.X8R8G8B8:
                                        width = textureSF.Description.Width;
                                        height = textureSF.Description.Height;
                                        memorySF = device.Device.CreateOffscreenPlainSurface(width, height, textureSF.Description.Format, Pool.SystemMemory);
                                        break;
                                    default:
                                        // Other formats throw into the catch below, which logs the
                                        // error and leaves memorySF null.
                                        throw new Exception("Bad Format");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    VLog.Error("DMX_Texture", "Error obtaining source Texture", ex);
                }
            }
            if ((groups & BGroup.ILayer) != 0)      // Read Properties
            {
                // wasNone is taken from the previous alphaMode, before it is overwritten, to
                // detect a switch into or out of None.
                bool wasNone = alphaMode == DMXTextureAlpha.None;
                colorMode = Order;
                alphaMode = Alpha;
                inverse = Inverse;
                // Adds or removes the alpha channel and requests the range again. Example: a
                // largest CH of 10 gives 14 channels with alpha, and switching to None gives 13.
                // If INIT ran in the same call it has already set alphaMode, so wasNone matches
                // and nothing is adjusted twice. With no workbook, channelCount is 0 and this step
                // is skipped.
                if (channelCount > 0 && wasNone != (alphaMode == DMXTextureAlpha.None))
                {
                    channelCount += alphaMode == DMXTextureAlpha.None ? -1 : 1;
                    resRange = (VResDMXRange)renderer.ResourceManager.GetResource(this, resRange, DMXRangeBase.RG.SINGLETON, new DMXRangeBase.PS(_BaseChannel.Value, channelCount));
                }
            }
            if ((groups & BGroup.Output) != 0)      // Other work (shadow values, etc)
            {
                // Runs on every Output pass with the current round-trip number.
                DMXRangeBase.SEND(renderer.RoundTrip);
            }

            return groups;
        }

        /// <summary>
        /// Frees the memory surface before the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            DestroyMemorySF();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Errors from Dispose are ignored. The field and size are cleared regardless, and with no
        /// surface the call does nothing.
        /// </summary>
        private void DestroyMemorySF()
        {
            if (memorySF != null)
            {
                try
                {
                    memorySF.Dispose();
                }
                catch
                {
                }
                memorySF = null;
                width = 0;
                height = 0;
            }
        }

        private void ReadExcelData(Syncfusion.ExcelRW.IWorkbook wb)
        {
            // Starts from no rows and zero channels, which is what remains when the workbook or
            // its first worksheet is missing.
            dataRows = new DataRow[0];
            channelCount = 0;
            if (wb != null)
            {
                Syncfusion.ExcelRW.IWorksheet ws = wb.Worksheets[0];
                if (ws != null)
                {
                    ArrayList ar = new ArrayList();
                    // Worksheet rows are read from index 1, using columns 1 to 3 of each.
                    int line = 1;
                    try
                    {
                        // Reading stops at the first exception. Normally this is the
                        // FormatException that GetInt32 raises for a cell holding neither a number
                        // nor a formula, so rows below such a gap are never read.
                        while (true)
                            ar.Add(ReadExcelLine(ws, line++));
                    }
                    catch
                    {
                    }
                    // ToArray with the element type yields a typed DataRow[] rather than object[].
                    dataRows = (DataRow[])ar.ToArray(typeof(DataRow));
                    channelCount = 0;
                    // On an empty sheet channelCount stays 0 here, so the addition below still
                    // gives 3 or 4.
                    for (int I = 0; I < dataRows.Length; I++)
                    {
                        if (dataRows[I].CH > channelCount)
                            channelCount = dataRows[I].CH;
                    }
                    // Reserves room for the highest listed start channel plus one pixel's three or
                    // four colour channels. Example: a largest CH of 10 with alpha gives 14. This
                    // reads alphaMode, which the INIT pass sets before this call.
                    channelCount += alphaMode == DMXTextureAlpha.None ? 3 : 4;
                }
            }
        }

        /// <summary>
        /// Column 1 is X, column 2 is Y and column 3 is CH. Any of them failing GetInt32 ends the
        /// sheet in ReadExcelData.
        /// </summary>
        private DataRow ReadExcelLine(Syncfusion.ExcelRW.IWorksheet ws, int row)
        {
            int X = GetInt32(ws[row, 1]);
            int Y = GetInt32(ws[row, 2]);
            int CH = GetInt32(ws[row, 3]);
            return new DataRow(X, Y, CH);
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4. A
        /// formula cell supplies its computed numeric result.
        /// </summary>
        private int GetInt32(Syncfusion.ExcelRW.IRange range)
        {
            if (range.HasNumber)
                return (int)Math.Round(range.Number);
            if ((bool)range.HasFormula)
                return (int)Math.Round(range.FormulaNumberValue);
            throw new FormatException("no value");
        }

        #region Render

        public unsafe override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
            // The pass runs only on the first call of each round trip.
            if (renderer.RoundTrip != lastRoundTrip)
            {
                lastRoundTrip = renderer.RoundTrip;
                // resRange exists only after INIT, and memorySF only after a successful IRender
                // pass; if either is missing the pass is skipped.
                if (resRange != null && resRange.IsValid && memorySF != null)
                {
                    // Copy Texture to memory
                    device.Device.GetRenderTargetData(textureSF, memorySF);
                    int pitch;
                    // pitch is the byte length of one surface row and may exceed width * 4, so
                    // rows are stepped by pitch rather than by width.
                    IntPtr data = memorySF.LockRectangle(LockFlags.ReadOnly | LockFlags.NoSystemLock, out pitch).InternalData;
                    try
                    {
                        Zalrafen.DeviceIO.DMX.Range dmxRange = resRange.Range;
                        for (int I = 0; I < dataRows.Length; I++)
                        {
                            int X = dataRows[I].X;
                            int Y = dataRows[I].Y;
                            int CH = dataRows[I].CH;                            
                            // Rows naming a pixel outside the surface are skipped, and their
                            // channels keep their previous values.
                            if (X >= 0 && X < width && Y >= 0 && Y < height)
                            {
                                int r, g, b, a;
                                // Example: X 3, Y 2 and a pitch of 1024 address byte 2 * 1024 + 3
                                // * 4 = 2060. Bytes are read in memory order blue, green, red,
                                // alpha, the little-endian layout of the two 32-bit formats
                                // accepted in IRender.
                                byte* p = (byte*)(data.ToInt32() + Y * pitch + X * 4);
                                b = *p++ & 0xff;
                                g = *p++ & 0xff;
                                r = *p++ & 0xff;
                                a = *p++ & 0xff;

                                // Set right Alphachannel
                                bool valid = true;
                                // DMXTextureAlpha.Alpha has no case, so the texture's own alpha
                                // passes through unchanged. None clears valid so that no alpha
                                // channel is written.
                                switch (alphaMode)
                                {
                                    case DMXTextureAlpha.Zero:
                                        a = 0;
                                        break;
                                    case DMXTextureAlpha.One:
                                        a = 255;
                                        break;
                                    case DMXTextureAlpha.InverseAlpha:
                                        a = 255 - a;
                                        break;
                                    case DMXTextureAlpha.None:
                                        a = 0;
                                        valid = false;
                                        break;
                                }

                                // Inversion comes after the alpha adjustment, so Zero with Inverse
                                // sends 255 and One with Inverse sends 0.
                                if (inverse)
                                {
                                    r = 255 - r;
                                    g = 255 - g;
                                    b = 255 - b;
                                    a = 255 - a;
                                }

                                // Writes start at CH within the range. Without alpha, ARGB and
                                // ABGR fall back to three channels from CH, the same as RGBA and
                                // BGRA.
                                switch (colorMode)
                                {
                                    case DMXTextureColors.RGBA:
                                        dmxRange[CH + 0] = r;
                                        dmxRange[CH + 1] = g;
                                        dmxRange[CH + 2] = b;
                                        if (valid) dmxRange[CH + 3] = a;
                                        break;
                                    case DMXTextureColors.ARGB:
                                        if (valid)
                                        {
                                            dmxRange[CH + 0] = a;
                                            dmxRange[CH + 1] = r;
                                            dmxRange[CH + 2] = g;
                                            dmxRange[CH + 3] = b;
                                        }
                                        else
                                        {
                                            dmxRange[CH + 0] = r;
                                            dmxRange[CH + 1] = g;
                                            dmxRange[CH + 2] = b;
                                        }
                                        break;
                                    case DMXTextureColors.BGRA:
                                        dmxRange[CH + 0] = b;
                                        dmxRange[CH + 1] = g;
                                        dmxRange[CH + 2] = r;
                                        if (valid) dmxRange[CH + 3] = a;
                                        break;
                                    case DMXTextureColors.ABGR:
                                        if (valid)
                                        {
                                            dmxRange[CH + 0] = a;
                                            dmxRange[CH + 1] = b;
                                            dmxRange[CH + 2] = g;
                                            dmxRange[CH + 3] = r;
                                        }
                                        else
                                        {
                                            dmxRange[CH + 0] = b;
                                            dmxRange[CH + 1] = g;
                                            dmxRange[CH + 2] = r;
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Runs even if a channel write throws, so the surface is not left locked.
                        memorySF.UnlockRectangle();
                    } 
                }
            }
            return false;
        }

        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context)
        {
        }

        #endregion

        #region IManagedCategories Members

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }
        public string[] GetSortedCats()
        {
            // Returns the categories in the order DMX, ExcelData, Texture, State; the first three
            // are the ones this class's properties declare.
            return new string[] { "DMX", "ExcelData", "Texture", "State" };
        }
        #endregion
    }
}
#pragma warning restore
