/*
 * Flags for automatic template handling: Cue and Take are separate bits, and Manual is zero and
 * hidden from property browsers.
 */
using System;
using System.ComponentModel;

namespace Zalrafen.Kernel.Sys
{
    [Flags]
    [Editor(typeof(FlagsAttribute), typeof(Attribute))]
    public enum TemplateAutomaticMode
    {
        [Browsable(false)]
        Manual = 0,
        [Description("Cue on data changed")]
        Cue = 1,
        [Description("Take after cued")]
        Take = 2,
    }
}
