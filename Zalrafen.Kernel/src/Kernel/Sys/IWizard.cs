/*
 * Describes one wizard entry: its Type plus an image, title, description and group name.
 */
using System;
using System.Windows.Forms;

using Zalrafen.Kernel.CModel;

namespace Zalrafen.Kernel.Sys
{
    public interface IWizard
    {
        Type WizardType { get; }
        System.Drawing.Image Symbol { get; }
        String Title { get; }
        String Description { get; }
        String Group { get; }
    }
}
