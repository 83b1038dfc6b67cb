/*
 * Passes an integer event on only when its value matches one of the configured filters, then fires
 * a new integer event carrying the argument at the matching index. Property setters write into
 * V-wrapped values. ValidateComponent2 copies those values into plain fields when group A is
 * validated, and Method_Invoke reads only the copies, so edits take effect after validation. The
 * tooltip text is cached and is cleared in the same validation step. Serialization writes the five
 * V objects after a version marker, and deserialization reads them back in the same order.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;

namespace Zalrafen.Basics
{
    using Nodes = Zalrafen.Kernel.MetaData.Nodes;
    [Zalrafen.Kernel.MetaData]
    [EventBindingTransformer("Invoke", "Fired")]
    public class EventFilter : VComponent
    {
        /// <summary>
        /// Cached tooltip text; null means it must be rebuilt, and ValidateComponent2 resets it to
        /// null.
        /// </summary>
        string tooltip;

        public override string GetToolTip()
        {
            if (tooltip == null)
            {
                var sb = new StringBuilder();

                var fc = filters?.Length ?? 0;
                var ac = arguments?.Length ?? 0;

                for (int i = 0; i < fc; i++)
                {
                    if (i > 0)
                        sb.AppendLine();
                    // Each line pairs a filter with the argument at the same index, showing 0
                    // where no argument exists; filters {5,7} with arguments {1} give "5? -> 1"
                    // and "7? -> 0".
                    sb.AppendFormat("{0}? -> {1}", filters[i], (i < ac) ? arguments[i] : 0);
                }

                // An empty filter list gets its own message, while unequal filter and argument
                // counts add a warning line after the pairs.
                if (fc == 0)
                    sb.Append(Nodes.EventFilter_Msg_NoFilter);
                else if (fc != ac)
                {
                    if (fc > 0)
                        sb.AppendLine();
                    sb.Append(Nodes.EventFilter_Msg_InvalidFilter);
                }

                tooltip = sb.ToString();
            }
            return tooltip;
        }

        #region VComponent implementation

        protected VBoolean _Enabled;
        protected VArray<int> _Filters;
        protected VArray<int> _Arguments;
        VStaticMethod _Invoke;
        VStaticEvent _Fired;

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.A | BGroup.Z;
            }
        }

        #endregion

        public EventFilter(VSite site, string name)
            : base(site, name)
        {
            _Enabled = new VBoolean(BGroup.A, this, true);
            // Filters and arguments both default to {0,1,2}, so inputs 0, 1 and 2 pass through
            // unchanged.
            _Filters = new VArray<int>(BGroup.A, this, new[] { 0, 1, 2 });
            _Arguments = new VArray<int>(BGroup.A, this, new[] { 0, 1, 2 });

            _Invoke = new VStaticMethod(BGroup.Z, this, "Invoke", "Method_Invoke");
            _Fired = new VStaticEvent(BGroup.z, this, "Fired", nameof(EventFilter), global::SR.Node_Event_Fired_Tooltip, "*");
        }

        #region Properties

        [VCategory("EventFilter")]
        [Sort(0, 0)]
        [DefaultValue(true)]
        [VBindable]
        public bool Enabled
        {
            get { return _Enabled.Value; }
            set { _Enabled.SetValue(value); }
        }

        [VCategory("EventFilter")]
        [Sort(1, 0)]
        [VBindable]
        public int[] Filters
        {
            get { return _Filters.Value; }
            set { _Filters.SetValue(value); }
        }

        /// <summary>
        /// Resets to a single filter of 0 rather than the constructor's three values.
        /// </summary>
        void ResetFilters() { Filters = new int[] { 0 }; }

        [VCategory("EventFilter")]
        [Sort(2, 0)]
        [VBindable]
        public int[] Arguments
        {
            get { return _Arguments.Value; }
            set { _Arguments.SetValue(value); }
        }

        public void ResetArguments() { Arguments = new int[] { 0 }; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Copies taken during validation; Method_Invoke reads these rather than the properties.
        /// </summary>
        bool enabled;
        int[] filters;
        int[] arguments;

        [VCategory("EventFilter")]
        void Method_Invoke(object sender, EventArgs e)
        {
            // While disabled, or when the event args are not VEventArgsInt32, the call does
            // nothing.
            if (enabled)
            {
                if (e is VEventArgsInt32 signal)
                {
                    var fc = filters?.Length ?? 0;
                    var ac = arguments?.Length ?? 0;

                    // The first matching index wins, so with filters {3,3} and arguments {10,20} a
                    // signal of 3 fires 10.
                    for (int i = 0; i < fc; i++)
                    {
                        if (signal.Arg == filters[i])
                        {
                            // The outgoing event is queued rather than raised inline.
                            _Fired.EnqueueFire(
                                new VEventArgsInt32((i < ac) ? arguments[i] : 0)
                            );
                            return;
                        }
                    }
                }
            }
        }

        #endregion Methods

        #region Validator

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            // Only a group A validation refreshes the copies; all groups are returned unchanged.
            if ((groups & BGroup.A) != 0)
            {
                enabled = Enabled;
                filters = Filters;
                arguments = Arguments;
                tooltip = null;
            }

            return groups;
        }

        #endregion

        #region ISerializable Members

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The write order below must match the read order in Deserialize.
            serializer.WriteVersion(1);

            serializer.Write(_Enabled);
            serializer.Write(_Filters);
            serializer.Write(_Arguments);

            serializer.Write(_Invoke);
            serializer.Write(_Fired);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            var v = deserializer.ReadVersion(1);

            // Objects are cast in the exact order Serialize wrote them.
            _Enabled = (VBoolean)deserializer.ReadObject();
            _Filters = (VArray<int>)deserializer.ReadObject();
            _Arguments = (VArray<int>)deserializer.ReadObject();
            _Invoke = (VStaticMethod)deserializer.ReadObject();
            _Fired = (VStaticEvent)deserializer.ReadObject();
        }

        #endregion ISerializable Members
    }
}
