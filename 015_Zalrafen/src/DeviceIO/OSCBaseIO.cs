/*
 * An abstract, serializable base that adds IValueGenerator to InteractiveInputBase; subclasses
 * supply all behaviour.
 */
using System;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.Sys.IO;
using Zalrafen.Kernel.Device;
using Zalrafen.Kernel.Undo;
using System.ComponentModel;
using DeviceIO.OSC;
using Zalrafen.OSC;

namespace DeviceIO {
    /// <summary>
    /// The attributes give the toolbox entry, icon, sort key 320 and I/O category, and hide the
    /// class from standard editor completion.
    /// </summary>
    [Serializable]
    [VToolBoxItem("OSC", "", "Icons.OSC.png", "Zalrafen.Nodes.Design")]
    [ClassIcon("Icons.OSC.png", "Zalrafen.Nodes.Design")]
    [Sort(320)]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [Category("I/O")]
    public abstract class OSCBaseIO : InteractiveInputBase, IValueGenerator {
        /// <summary>
        /// Passes site and name straight to the base constructor and adds no state.
        /// </summary>
        public OSCBaseIO(VSite site, string name) : base(site, name) {
        }
    }
}
