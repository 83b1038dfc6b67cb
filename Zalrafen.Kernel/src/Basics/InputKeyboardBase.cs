/*
 * Abstract type adding nothing to InteractiveInputBase except a constructor.
 */
using System;

namespace Zalrafen.Basics
{
    [global::Zalrafen.Kernel.MetaData()]
    [Zalrafen.Kernel.CModel.Small()]
    public abstract class InputKeyboardBase : global::Zalrafen.Kernel.Sys.InteractiveInputBase
    {
        /// <summary>
        /// Forwards site and name unchanged to the base constructor.
        /// </summary>
        public InputKeyboardBase(Zalrafen.Kernel.CModel.VSite site, String name)
            : base(site, name)
        {
        }
    }
}
