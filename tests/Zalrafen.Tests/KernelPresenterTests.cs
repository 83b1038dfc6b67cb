using System;
using System.Drawing;
using System.IO;
using Xunit;
using Zalrafen.Kernel;

namespace Zalrafen.Tests
{
    /// <summary>
    /// What the Presenter's start relies on in the kernel: the log options taken out of its arguments,
    /// DDS images read through the image codecs once the DDS decoder is registered.
    /// </summary>
    public class KernelPresenterTests
    {
        [Fact]
        public void ParseArgs_SetsLogLevel_AndHandsBackTheOtherArguments()
        {
            VLevel before = VLog.MaxLevel;
            try
            {
                string[] rest = VLog.ParseArgs(new[] { "-log:error", "show.vpr", "-stats" });
                Assert.Equal(VLevel.Error, VLog.MaxLevel);
                Assert.Equal(new[] { "show.vpr", "-stats" }, rest);
            }
            finally { VLog.MaxLevel = before; }
        }

        [Fact]
        public void DdsDecoder_Init_LetsImagesReadA8R8G8B8Dds()
        {
            // 2x1 A8R8G8B8: header of 128 bytes, then the pixels as B, G, R, A.
            var dds = new byte[128 + 8];
            Action<int, uint> put = (o, v) => BitConverter.GetBytes(v).CopyTo(dds, o);
            put(0, 0x20534444); put(4, 124); put(12, 1); put(16, 2); put(28, 1);
            put(76, 32); put(80, 0x41); put(88, 32); put(92, 0x00FF0000); put(96, 0x0000FF00); put(100, 0x000000FF); put(104, 0xFF000000);
            new byte[] { 30, 20, 10, 255, 0, 0, 200, 128 }.CopyTo(dds, 128);

            Zalrafen.ImageProc.DDSDecoder.Init();
            using (Bitmap bmp = new Atalasoft.Imaging.AtalaImage(new MemoryStream(dds)).ToBitmap())
            {
                Assert.Equal(Color.FromArgb(255, 10, 20, 30).ToArgb(), bmp.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.FromArgb(128, 200, 0, 0).ToArgb(), bmp.GetPixel(1, 0).ToArgb());
            }
        }
    }
}
