/*
 * Wraps rendering in a lighting group. SetupAbs opens a group on the device's light collection and
 * RestoreAbs closes it, both passing the current Inherit flag, so the two calls are meant to pair
 * up around whatever is rendered between them. The flag is a VBoolean in the Properties group,
 * saved from stream version 2 onward.
 */
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Math;
using Zalrafen.Kernel.IO;
using System.Runtime.Serialization;

namespace Zalrafen.Basics {
    [Category("Light")]
    [ClassIcon("Icons.LightGroup.png", "Zalrafen.Nodes.Design")]
    [Sort(0)]
    [VToolBoxItem("Lighting Group", "", "Icons.LightGroup.png", "Zalrafen.Nodes.Design")]
    public class LightGroup : VSingleLinkable {

        #region Instance Members

        /// <summary>
        /// Backs Inherit; created in the Properties group with default true, and read again at both
        /// BeginGroup and EndGroup.
        /// </summary>
        protected VBoolean _Inherit;

        protected override BGroup InputGroups {
            get { return BGroup.Properties; }
        }

        public LightGroup(VSite site, string name) : base(site, name) {
            _Inherit = new VBoolean(BGroup.Properties, this, true);
            _Inherit.Favored = true;
        }
        #endregion

        #region Serialization 
        protected override void Serialize(ISerializer serializer, StreamingContext context) {
            base.Serialize(serializer, context);
            serializer.WriteVersion(2);
            serializer.Write(_Inherit);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
            base.Deserialize(deserializer, context);

            byte version = deserializer.ReadVersion(2);

            // Streams older than version 2 carry no flag, so a new one is made with the
            // constructor's default of true; reads must stay in the same order as Serialize
            // writes.
            if (version >= 2) _Inherit = (VBoolean)deserializer.ReadObject();
            else _Inherit = new VBoolean(BGroup.Properties, this, true);
        }
        #endregion
        
        #region Properties
        
        [Category("Inherit"), DefaultValue(true)]
        public bool Inherit {
            get { return _Inherit.Value; }
            set { _Inherit.SetValue(value); }
        }

        #endregion

        #region Setup and Restore
        public override bool SetupAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context) {
            device.VRS.Lights.BeginGroup(_Inherit.Value);
            return true;
        }

        public override void RestoreAbs(AbsNodeBase absNode, VRenderer renderer, VDevice device, VRenderContext context) {
            device.VRS.Lights.EndGroup(_Inherit.Value);
        }
        #endregion
    }
}
