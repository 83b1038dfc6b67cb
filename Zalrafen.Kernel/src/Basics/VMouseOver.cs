/*
 * Defines a design-time node that holds a mouse-over flag, a distance, bounding options and enter
 * and leave events as V-properties, with this node acting as its own mesh tester. Serialization
 * writes a version byte and then seven fields in a fixed order, and Deserialize reads them back in
 * the same order. Loading also sets a flag that makes the final deserialization callback log a
 * design-only warning that the node is no longer functional. RenderMeshNotify and
 * ValidateComponent2 do no work.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;


namespace Zalrafen.Basics
{
    [MetaData]
    public class VMouseOver : VComponent, IManagedCategories, IMeshTester, IValueGenerator, IFinalDeserializationCallback
    {
        #region Constructor

        /// <summary>
        /// Distance starts at -1 and Bounding at Box, matching the DefaultValue attributes; the
        /// event descriptions come from the SR resource strings.
        /// </summary>
        public VMouseOver(VSite site, string name)
            : base(site, name)
        {
            // This node is both owner and value of the controller, so Tester returns the node
            // itself.
            _Tester = new VController<IMeshTester>(BGroup.a, this, this);
            _MouseOver = new VBoolean(BGroup.a, this, false);

            _Distance    = new VSingle (BGroup.b, this, -1.0f);
            _Bounding = new VInt32(BGroup.A, this, (int)BoundingTest.Box);

            _SubsetSensitive = new VBoolean(BGroup.A, this, false);

            _OnMouseEnter = new VStaticEvent(BGroup.a, this, "OnMouseEnter", "Events",
                global::SR.Node_MouseOver_MouseEnter_desc, "*");

            _OnMouseLeave = new VStaticEvent(BGroup.a, this, "OnMouseLeave", "Events",
                global::SR.Node_MouseOver_MouseLeave_desc, "*");
        }

        #endregion

        #region Serialization

        /// <summary>
        /// The list is fixed-length with no terminator, and its order must match Deserialize
        /// exactly, because reads are positional and cast.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion((byte)3);
            serializer.Write(_Tester);
            serializer.Write(_MouseOver);
            serializer.Write(_Bounding);
            serializer.Write(_OnMouseEnter);
            serializer.Write(_OnMouseLeave);
            serializer.Write(_SubsetSensitive);
            serializer.Write(_Distance);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion((byte)3);
            _Tester = (VController<IMeshTester>)deserializer.ReadObject();
            // Binds the freshly read controller back to this node, as the constructor does.
            _Tester.SetValueByOwner(this);
            _MouseOver = (VBoolean)deserializer.ReadObject();
            _Bounding = (VInt32)deserializer.ReadObject();
            _OnMouseEnter = (VStaticEvent)deserializer.ReadObject();
            _OnMouseLeave = (VStaticEvent)deserializer.ReadObject();
            _SubsetSensitive = (VBoolean)deserializer.ReadObject();
            _Distance = (VSingle)deserializer.ReadObject();
            // The flag is keyed by the type, so all VMouseOver nodes read by the same deserializer
            // share it.
            deserializer.AddLateData(typeof(VMouseOver), "deprecated", true);

        }

        /// <summary>
        /// Only Deserialize sets the flag, so newly created nodes log nothing.
        /// </summary>
        void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
        {
            IDeserializer deserializer = sender as IDeserializer;
            bool l_Deprecated;
            if (deserializer != null && deserializer.TryGetLateData(typeof(VMouseOver), "deprecated", out l_Deprecated))
            {
                VLog.Warning(this, "MouseOver node has been finally removed from Zalrafen and is not functional anymore", VPopup.DesignOnly);
            }
        }

        #endregion

        #region Properties

        [VBindable(VBindableSupport.Source)]
        [VCategory("Tester")]
        public IMeshTester Tester
        {
            get { return _Tester.Value;}
        }

        [VCategory("Mesh")]
        [DefaultValue(false)]
        [VBindable(VBindableSupport.Source)]
        public bool MouseOver
        {
            get { return _MouseOver.Value; }
            set { _MouseOver.SetValue(value); }
        }

        [VCategory("Mesh")]
        [DefaultValue(-1.0f)]
        [VBindable(VBindableSupport.Source)]
        public float Distance
        {
            get { return _Distance.Value; }
            set { _Distance.SetValue(value); }
        }

        /// <summary>
        /// Kept as an int in _Bounding and cast to the enum on each read.
        /// </summary>
        [VCategory("Bounding")]
        [DefaultValue(VMouseOver.BoundingTest.Box)]
        public VMouseOver.BoundingTest Bounding
        {
            get { return (VMouseOver.BoundingTest)_Bounding.Value; }
            set { _Bounding.SetValue((int)value); }
        }

        [VCategory("Bounding")]
        [DefaultValue(false)]
        public bool SubsetSensitive
        {
            get { return _SubsetSensitive.Value; }
            set { _SubsetSensitive.SetValue(value); }
        }

        #endregion

        #region VMouseOver Implementation

        protected override BGroup InputGroups
        {
            get { return BGroup.A|BGroup.Z; }
        }

        [Localizable(false)]
        private static readonly string[] SORTED = { "Mesh", "Tester", "Events" };

#pragma warning disable 1591
        /// <summary>
        /// Stored as ints through _Bounding, so renumbering would change the meaning of saved data.
        /// </summary>
        public enum BoundingTest
        {
            Box = 1,
            Sphere = 2,
            Mesh = 3
        }
#pragma warning restore 1591

        #endregion

        #region VProperties

        private VStaticEvent _OnMouseEnter;
        private VStaticEvent _OnMouseLeave;

        protected VController<IMeshTester>   _Tester;
        protected VBoolean _MouseOver;

        protected VSingle  _Distance;
        protected VInt32 _Bounding;
        protected VBoolean _SubsetSensitive;

        #endregion

        #region VComponent Implementation

        /// <summary>
        /// Returns the incoming groups unchanged and does no work of its own.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            return groups;
        }

        #endregion

        #region IMeshTester Members

        public void RenderMeshNotify(VMeshBase sender, VResGeometry geometry, VDevice device, VRenderer renderer)
        {
            // nothing to do here
        }

        #endregion

        #region IManagedCategories Members

        public bool CanSort { get { return true; } }

        public string[] GetSortedCats() { return SORTED; }
        public string[] GetDefaultCollapsed() { return null; }

        #endregion


        #region ToString

        public override string ToString()
        {
            return "MouseOver";
        }

        #endregion


    }

}
