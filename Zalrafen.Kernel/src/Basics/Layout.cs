/*
 * Lays out the nodes of registered arrange components. Each component that registers through
 * IArrange gets a Controller, and each top-level abs node it advises gets an InnerController,
 * which becomes that node's arrange controller. During validation, group B sends the optionally
 * parsed ticker data to every InnerController, which picks and orders the active nodes by target
 * name and blocks the rest. Group A makes every component re-arrange, and group Z copies the size
 * of the most recently arranged node into ResultWidth and ResultHeight. The arrangeComponents
 * table and lastData are shared between the IArrange callbacks and validation.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Drawing.Design;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;

using System.Collections.Generic;

namespace Zalrafen.Basics {
    /// <summary>
    /// Publishes itself as the Control value and keeps one Controller per registered arrange
    /// component; RowWidth is the width every InnerController reports.
    /// </summary>
    [MetaData]
    public class Layout : VComponent, IValueGenerator, IArrange, IControllerInterface {



        #region Components

        /// <summary>
        /// Its Value is always this instance: it is set in the constructor and again in
        /// OnDeserialization.
        /// </summary>
        protected VController<IArrange> _Control;
        #endregion

        #region Values

        protected VSingle _RowWidth;
        protected VString _Data;
        protected VInt32 _DataMode;
        protected VSingle _ResultWidth;
        protected VSingle _ResultHeight;
        #endregion

        /// <summary>
        /// The last effective data text handed to the controllers, or null; ValidateComponent2
        /// parses and distributes data only when this differs from the current text.
        /// </summary>
        private string lastData;
        /// <summary>
        /// Maps each registered IArrangeComponent to its Controller; it is created on the first
        /// Register, so it may still be null.
        /// </summary>
        private Hashtable arrangeComponents;

        /// <summary>
        /// Exactly the three groups that ValidateComponent2 tests for.
        /// </summary>
        protected override BGroup InputGroups {
            get {
                return BGroup.A |
                    BGroup.B |
                    BGroup.Z;
            }
        }

        public Layout(VSite site, string name)
            : base(site, name) {
            _Control = new VController<IArrange>(BGroup.a, this, null);
            // Makes this component the IArrange value exposed by the Control property.
            _Control.Value = this;



            _RowWidth = new VSingle(BGroup.A,
                this,
                10);
            _RowWidth.Favored = true;

            // Data and DataMode are both tagged with groups A and B, the groups that drive the
            // data and re-arrange steps of validation.
            _Data = new VString(BGroup.A | BGroup.B,
                this,
                "");
            _DataMode = new VInt32(BGroup.A | BGroup.B,
                this,
                (int)LayoutDataMode.None);

            // Output values, written only by the Z step of ValidateComponent2.
            _ResultWidth = new VSingle(BGroup.z, this, 0);
            _ResultHeight = new VSingle(BGroup.z, this, 0);

        }



        #region Serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context) {
            base.Serialize(serializer, context);
            // Version 2 field order; Deserialize must read the same fields in the same order.
            serializer.WriteVersion((Byte)2);

            serializer.Write(_Control);




            serializer.Write(_RowWidth);

            serializer.Write(_Data);

            serializer.Write(_DataMode);

            serializer.Write(_ResultWidth);
            serializer.Write(_ResultHeight);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context) {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion((Byte)2);

            _Control = (VController<IArrange>)deserializer.ReadObject();




            _RowWidth = (VSingle)deserializer.ReadObject();

            _Data = (VString)deserializer.ReadObject();


            _DataMode = (VInt32)deserializer.ReadObject();

            _ResultWidth = (VSingle)deserializer.ReadObject();
            _ResultHeight = (VSingle)deserializer.ReadObject();
        }



        #region IDeserializationCallback Members
        protected override void OnDeserialization(Object sender) {
            // The controller's value and the result groups are set again here rather than taken
            // from the stream, so the restored controller points back at this instance.
            _Control.SetValueByOwner(this);




            _ResultWidth.SetBGroup(BGroup.z);
            _ResultHeight.SetBGroup(BGroup.z);

            base.OnDeserialization(sender);
        }



        #endregion
        #endregion

        #region Properties

        #region Component Properties

        [VCategory("Control")]
        [VBindable(VBindableSupport.Source)]
        public IArrange Control {
            get { return this._Control.Value; }
        }

        [VCategory("Result")]
        [VBindable(VBindableSupport.Source)]
        [Sort(1)]
        public float ResultWidth {
            get { return _ResultWidth.Value; }
        }

        [VCategory("Result")]
        [VBindable(VBindableSupport.Source)]
        [Sort(2)]
        public float ResultHeight {
            get { return _ResultHeight.Value; }
        }
        #endregion

        #region Value Properties

        [VCategory("Row")]
        [DefaultValue(10f)]
        [VBindable]
        [MinMax(0.0f)]
        [Sort(1)]
        public float RowWidth {
            get { return this._RowWidth.Value; }
            set { this._RowWidth.SetValue(value); }
        }

        [VCategory("Data")]
        [DefaultValue("")]
        [VBindable]
        [TextEditor(VTextType.XML, false)]
        [Editor("Zalrafen.Designer.TextTypeEditor, Zalrafen.Designer", typeof(UITypeEditor))]
        [TickerData()]
        public String Data {
            get { return this._Data.Value; }
            set {  this._Data.SetValue(value); }
        }

        [VCategory("Data")]
        [DefaultValue(LayoutDataMode.None)]
        [VBindable]
        public LayoutDataMode DataMode {
            get { return (LayoutDataMode)_DataMode.Value; }
            set { _DataMode.SetValue((int)value); }
        }


        #endregion

        #endregion

        #region Validate

        /// <summary>
        /// Runs up to three steps in a fixed order: B distributes data, A re-arranges, and Z reads
        /// back the resulting size; the returned groups may gain the lowercase z flag when a result
        /// changes.
        /// </summary>
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups) {
            if ((groups & BGroup.B) != 0) {
                // In None mode the effective text is null, so the Data text is ignored whatever it
                // holds.
                string txt = (DataMode == LayoutDataMode.Static) ? this.Data : null;
                // Switching from Static to None changes txt from the data text to null, which
                // sends null and makes every node active again.
                if (txt != lastData) {

                    lastData = txt;
                    Ticker.TickerItem[] tis = null;
                    if (txt != null) {
                        // A parse failure is logged and leaves tis null, so the controllers treat
                        // it as no data and activate all items.
                        try {
                            tis = Ticker.TickerItem.FromString(txt);
                        } catch (Exception e) {
                            VLog.Warning(SR.TickerLayout_Module, SR.E20066, e, VPopup.Never);
                        }
                    }

                    // Controllers registered later miss this call unless lastData is cleared
                    // again, as AdviseAbsNode does.
                    if (arrangeComponents != null) {
                        foreach (Controller ctrl in arrangeComponents.Values) {
                            ctrl.NewData(tis);
                        }
                    }
                }


            }

            // Every registered component re-arranges, not only those whose data changed.
            if ((groups & BGroup.A) != 0) {
                if (arrangeComponents != null) {
                    foreach (Controller ctrl in arrangeComponents.Values) {
                        ctrl.ac.ReArrange();
                    }
                }
            }

            if ((groups & BGroup.Z) != 0) {
                float maxWidth = 0;
                float maxHeight = 0;

                if (arrangeComponents != null) {
                    // mx holds the highest ArrangeCounter seen; because it starts at 0, only nodes
                    // with a positive counter and both MaxWidth and MaxHeight set count. Counters
                    // 3 and 5 give the size of the node with 5; no such node gives 0 by 0.
                    int mx = 0;
                    foreach (Controller ctrl in arrangeComponents.Values) {
                        Arrange a = ctrl.ac as Arrange;
                        if (a != null && a.AbsNodeCount > 0) {
                            for (int i = 0; i < a.AbsNodeCount; i++) {
                                AbsNodeBase b = a.AbsNodes.Nodes[i];
                                if (b is IArrangeAbs) {
                                    IArrangeAbs iaa = b as IArrangeAbs;
                                    if (iaa != null) {
                                        if (iaa.MaxWidth != null) {
                                            if (iaa.MaxHeight != null && mx < iaa.ArrangeCounter) {
                                                maxWidth = iaa.MaxWidth.Value;
                                                maxHeight = iaa.MaxHeight.Value;
                                                mx = iaa.ArrangeCounter;
                                            }
                                        }
                                    }
                                }
                                // Skips the next DepBlocking.Count entries after b, so only the
                                // nodes the loop lands on are checked.
                                i += b.DepBlocking.Count;
                            }
                        }
                    }
                }

                // SetValue returns true when the value changed, and only then is the z flag added
                // to the returned groups.
                if (_ResultWidth.SetValue(maxWidth)) groups |= BGroup.z;
                if (_ResultHeight.SetValue(maxHeight)) groups |= BGroup.z;
            }
            return groups;
        }
        #endregion

        #region IArrange Members
        /// <summary>
        /// A second Register of the same component keeps its existing Controller, and null is
        /// ignored.
        /// </summary>
        void IArrange.Register(IArrangeComponent ac) {
            if (ac == null) return;

            if (arrangeComponents == null) arrangeComponents = new Hashtable();

            Controller ctrl = arrangeComponents[ac] as Controller;
            if (ctrl == null) {
                ctrl = new Controller(this, ac);
                arrangeComponents.Add(ac, ctrl);
            }
        }

        /// <summary>
        /// Disposing the Controller detaches every one of its InnerControllers from its abs node
        /// before the entry is dropped.
        /// </summary>
        void IArrange.Unregister(IArrangeComponent ac) {
            if (ac == null) return;

            if (arrangeComponents == null) return;

            Controller ctrl = arrangeComponents[ac] as Controller;
            if (ctrl != null) ctrl.Dispose();

            arrangeComponents.Remove(ac);
        }

        /// <summary>
        /// An unregistered component finds no Controller, but the invalidation below still happens.
        /// </summary>
        void IArrange.AdviseAbsNode(AbsTree tree, IArrangeComponent ac, IArrangeAbs abs) {
            if (ac == null || abs == null) return;

            Controller ctrl = arrangeComponents[ac] as Controller;
            if (ctrl != null) ctrl.AdviseAbsNode(tree, abs);

            this.Invalidate(BGroup.A | BGroup.B);
            // Clearing lastData makes the next B validation resend the current data even if the
            // text did not change, so a newly created InnerController gets it.
            lastData = null;
        }
        #endregion


        /// <summary>
        /// Per-component state: the abs tree last seen and one InnerController for each advised
        /// top-level node.
        /// </summary>
        private class Controller : IDisposable {
            private Layout layout;
            public IArrangeComponent ac;

            private AbsTree tree = null;
            private ArrayList innerList = new ArrayList();

            public Controller(Layout layout, IArrangeComponent ac) {
                this.layout = layout;
                this.ac = ac;
            }

            public void NewData(Ticker.TickerItem[] tis) {
                foreach (InnerController ic in innerList) {
                    ic.NewData(tis);
                }
            }

            public void AdviseAbsNode(AbsTree tree, IArrangeAbs abs) {
                // Only nodes with Index -1 get an InnerController; all others are ignored.
                if (abs.Index == -1) {

                    // A different tree makes every existing InnerController stale, so they are
                    // disposed and the list starts over for the new tree.
                    if (this.tree != tree) {
                        foreach (InnerController ic in innerList) {
                            ic.Dispose();
                        }

                        innerList.Clear();
                        this.tree = tree;
                    }

                    // Repeated advice for the same node adds nothing.
                    foreach (InnerController ic in innerList) {
                        if (ic.abs == abs) {
                            return;
                        }
                    }
                    innerList.Add(new InnerController(this, abs));
                }
            }

            public void Dispose() {
                if (innerList != null) {
                    foreach (InnerController ic in innerList) {
                        ic.Dispose();
                    }
                }
            }

            /// <summary>
            /// Acts as the arrange controller of one abs node. It keeps the ordered list of active
            /// items that the component renders and blocks the others through BlockedInternal.
            /// </summary>
            private class InnerController : IArrangeController, IArrangeLayout, IDisposable {
                public Controller controller;
                public IArrangeAbs abs;

                private ArrayList active = null;

                public InnerController(Controller controller, IArrangeAbs abs) {
                    this.controller = controller;
                    this.abs = abs;
                    // Registers itself on the node; Dispose sets this back to null.
                    this.abs.Controller = this;

                    // At first every item is active with BlockedInternal -1, and each is flagged
                    // in the Blocking group.
                    active = new ArrayList(this.abs.GetAllItems());

                    foreach (AbsNodeBase n in active) {
                        n.BlockedInternal = -1;
                        n.InvalidGroups |= AbsGroup.Blocking;
                    }
                }

                public void NewData(Ticker.TickerItem[] tis) {
                    // Null data, whether from None mode or a parse failure, restores the initial
                    // state with every item active.
                    if (tis == null) {
                        active = new ArrayList(abs.GetAllItems());
                        foreach (AbsNodeBase n in active) {
                            n.BlockedInternal = -1;
                            n.InvalidGroups |= AbsGroup.Blocking;
                        }
                    } else {
                        // Each ticker item claims the first unclaimed node whose target name
                        // matches, so active follows the ticker order and a repeated name claims
                        // the next match. Items B, A and nodes A, B, C give active B, A and block
                        // C.
                        active = new ArrayList();
                        ArrayList all = new ArrayList(abs.GetAllItems());

                        for (int i = 0; i < tis.Length; i++) {
                            for (int j = 0; j < all.Count; j++) {
                                AbsNodeBase n = (AbsNodeBase)all[j];
                                IArrangeAbs a = n as IArrangeAbs;
                                if (a != null && a.Target.Name == tis[i].Name) {
                                    // Removing the claimed node stops a later ticker item with the
                                    // same name from matching it again.
                                    all.RemoveAt(j);
                                    active.Add(n);

                                    n.BlockedInternal = -1;
                                    n.InvalidGroups |= AbsGroup.Blocking;

                                    // Copies the ticker item's properties onto the matched target.
                                    tis[i].SetProperties(a.Target);
                                    break;
                                }
                            }
                        }
                        // Nodes no ticker item claimed get BlockedInternal +1 instead of -1.
                        foreach (AbsNodeBase n in all) {
                            n.BlockedInternal = +1;
                            n.InvalidGroups |= AbsGroup.Blocking;
                        }
                    }
                }

                #region VArrangeComponent Members

                public float Width {
                    // Read live from the layout, so a change to RowWidth reaches every controller.
                    get { return controller.layout.RowWidth; }
                }

                int IArrangeController.ActiveCount {
                    get { return (active != null) ? active.Count : 0; }
                }

                /// <summary>
                /// Returns null for any index outside 0 to Count-1; blockInternalValue does not
                /// affect the result.
                /// </summary>
                public object GetAbs(int index, int blockInternalValue = -1) {
                    if (index < 0 || index >= active.Count) return null;

                    return active[index];
                }

                public void RenderActive(VRenderer renderer, VDevice device, VRenderContext context) {

                    // Renders the active entries in list order, skipping any that are not
                    // AbsNodeBase.
                    for (int i = 0; i < active.Count; i++) {
                        if (active[i] is AbsNodeBase) {

                            ((AbsNodeBase)active[i]).Render(renderer, device, context);
                        }
                    }
                }

                /// <summary>
                /// A fixed value: the active list keeps the order NewData built.
                /// </summary>
                public ArrangeSorting Sorting {
                    get { return ArrangeSorting.None; }
                }

                #endregion

                #region VArrangeController Members

                public void Pause(float duration) {
                }

                public ControlDirection Direction {
                    // A fixed value whatever the data.
                    get { return ControlDirection.Left_Right; }
                }

                public void Reset() {
                }

                public void DeactivateFromIndex(int index) {
                }

                public void AdjustShift(float offset) {
                }

                public void Reduce(float reduce) {
                }

                public void Continue() {
                }

                public void PutAbs(object abs) {
                }

                public void DeactivateAll() {
                }

                #endregion

                #region IDisposable Members

                public void Dispose() {
                    // Detaches from the abs node so it no longer points at this controller.
                    this.abs.Controller = null;
                }

                #endregion
            }
        }

        /// <summary>
        /// Stored as an int in _DataMode; Static uses Data as ticker text, and None ignores it.
        /// </summary>
        public enum LayoutDataMode {
            None,
            Static
        }
    }

    /// <summary>
    /// Its hash comes from its node, so reading the hash needs AbsNodeBase to be set.
    /// </summary>
    class SpecialItemPause {
        public bool Done { get; set; }
        public float Duration { get; set; }
        public float ItemOffset { get; set; }
        public float CenterOffset { get; set; }
        public AbsNodeBase AbsNodeBase { get; set; }

        public override int GetHashCode() {
            return AbsNodeBase.GetHashCode();
        }

        /// <summary>
        /// Equal to any AbsNodeBase that equals its node; any other object falls back to reference
        /// equality.
        /// </summary>
        public override bool Equals(object obj) {
            AbsNodeBase abn = obj as AbsNodeBase;
            if (abn != null) {
                return AbsNodeBase.Equals(abn);
            }
            return base.Equals(obj);
        }
    }






























    class PauseItem {
        public bool Done;
        public float Duration;
        public PauseMode PauseMode;

        /// <summary>
        /// Done is not set here, so a new item starts with it false.
        /// </summary>
        public PauseItem(float duration, PauseMode pauseMode) {
            this.Duration = duration;
            this.PauseMode = pauseMode;
        }
    }

    class FillItem {
        public FillItem() {
        }
    }
}
