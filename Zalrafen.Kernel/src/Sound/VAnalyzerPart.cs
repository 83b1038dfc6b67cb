/*
 * Internal types shared by sound analyzers: a channel choice, a base struct holding pair,
 * channels, HCCoeff and gain, and an interface that exposes that struct as BasePS.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Drawing.Design;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Tools;
using Zalrafen.Video;

namespace Zalrafen.Sound
{
#pragma warning disable 0649







    /// <summary>
    /// Mid is 0, so a zeroed AnalyzerBasePS analyzes Mid/Mono.
    /// </summary>
    internal enum AnalysisChannels
    {
        [Kernel.CModel.DisplayName("Mid/Mono")]
        Mid = 0,
        Left = 1,
        Right = 2,
        Side = 3
    }

    internal struct AnalyzerBasePS
    {
        public Int32 Pair;
        public AnalysisChannels Channels;
        public float HCCoeff;
        public float Gain;
    }

    internal interface IAnalyzerPS
    {
        AnalyzerBasePS BasePS { get; }
    }
}
