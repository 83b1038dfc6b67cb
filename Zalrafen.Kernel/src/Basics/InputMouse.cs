/*
 * Declares an abstract input type that inherits all behaviour from InteractiveInputBase and adds
 * only a forwarding constructor.
 */
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;

using SlimDX;
using SlimDX.Direct3D9;

namespace Zalrafen.Basics
{
    [MetaData]
    abstract public class InputMouse : InteractiveInputBase
    {
        /// <summary>
        /// Passes site and name unchanged to the base constructor; no extra state is set up here.
        /// </summary>
        public InputMouse(Zalrafen.Kernel.CModel.VSite site, string name)
            : base(site, name)
        {
        }
    }
}
