/*
 * AV error codes and the waveform contracts. A provider hands out an IWaveForm, which updates a
 * caller-owned buffer for a start and end range, given a stride, a pixel count and a base color.
 */
using System;
using Zalrafen.Kernel.CModel;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using Zalrafen.Kernel.Layers;
using Zalrafen.Kernel.Gfx;
using System.Windows.Forms;
using Zalrafen.Kernel.Engine;
using SlimDX.Direct3D9;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using System.Diagnostics.Contracts;

namespace Zalrafen.Video
{
    /// <summary>
    /// Ok is 0, and each non-zero value names a distinct error kind.
    /// </summary>
    public enum AVError
    {
        Ok = 0,
        BadFile = 1,
        UnknownFormat = 2,
        UnsupportedFeature = 3,
        BadFormat = 4,
        NoVideo = 5,
        InternalError = 6,
        OutOfMemory = 7,
        FfmpegError = 8,
        NoAudio = 9,
        FileNotFound = 10,
    }



    public interface IWaveForm : IDisposable
    {
        bool UpdateBuffer(
            bool spectrum,
            int  stride,
            double start,
            double end,
            int  pixels,
            IntPtr buffer,
            uint basecolor);
    }

    internal interface IWaveformProvider
    {
        bool HasWaveform { get; }
        IWaveForm GetWaveForm();
        void OnWaveformStatusChanged(object sender, EventArgs e);
    }
}
