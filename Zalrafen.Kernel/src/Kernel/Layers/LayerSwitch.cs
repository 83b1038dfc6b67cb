/*
 * Implements a layer that shows at most one of its sub layers, chosen by an integer case, and
 * publishes how many sub layers it has. GetValues turns SwitchCase into an index among the
 * blocking dependencies of the first scan node. It wraps the index into range when SwitchWrap is
 * set, and it uses -1, which hides them all, when the index is still out of range. Validating
 * group B marks every other sub layer as hidden by logic when the index changes, and validating
 * group C stores the sub layer count in Count. A rescan clears the last applied index and
 * invalidates both groups, so visibility and count are recomputed against the new tree.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Kernel.Layers
{
    [MetaData]
    public class LayerSwitch : BaseLayer
    {
        internal override bool IsSupportedBlendMode(LayerBlending.BlendModes flag)
        {
            return true;
        }

        public override string Description
        {
            get { return "@Switch"; }
        }

        public override bool CanNavigateToContent
        {
            get { return false; }
        }

        public override bool HasSubLayers
        {
            get { return true; }
        }

        public override bool CanAddLayersIntern
        {
            get { return true; }
        }

        protected override BGroup InputGroups
        {
            get
            {
                return base.InputGroups | BGroup.B | BGroup.C;
            }
        }



        private VInt32 _SwitchCase;
        private VBoolean _SwitchWrap;
        private VStaticMethod _SwitchSet;
        
        protected VInt32 _Count;

        public LayerSwitch(VSite site, string name)
            : base(site, name)
        {
            LinkLists.CreateLinkList("Out", -1);
            {
                // The case starts at 0, with wrapping on.
                this._SwitchCase = new VInt32(BGroup.B, this, 0) { Favored = true };
                this._SwitchWrap = new VBoolean(BGroup.B, this, true);
            }
            {
                // Exposes SwitchSet as an invokable method under that name.
                this._SwitchSet = new VStaticMethod(BGroup.B, this, "SwitchSet", "SwitchSet");
            }
            {
                this._Count = new VInt32(BGroup.c, this, 0);
            }
            __RefreshProperties();
        }

        [VBindable]
        [VCategory("Switch")]
        [System.ComponentModel.DefaultValue(0)]
        [Sort(15, 0)]
        public int SwitchCase
        {
            get { return this._SwitchCase.Value; }
            set
            {
                // Only a real change recomputes the index; visibility itself is applied on the
                // next validation of group B.
                if (this._SwitchCase.SetValue(value))
                {
                    GetValues();
                }
            }

        }
        [VBindable]
        [VCategory("Switch")]
        [System.ComponentModel.DefaultValue(true)]
        [Sort(16, 0)]
        public bool SwitchWrap
        {
            get { return this._SwitchWrap.Value; }
            set
            {
                if (this._SwitchWrap.SetValue(value))
                {
                    GetValues();
                }
            }

        }


        [VCategory("Switch")]
        [Sort(17, 0)]
        void SwitchSet(object sender, EventArgs e)
        {
            // Uses the integer argument when the event carries one and otherwise resets the case
            // to 0.
            this.SwitchCase = e is VEventArgsInt32 ? ((VEventArgsInt32)e).Arg : 0;
        }



        [VBindable(VBindableSupport.Source)]
        public int Count
        {
            // Read-only to callers; it is updated only during validation of group C.
            get { return this._Count.Value; }
        }



        //serialization
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 2 is the format that adds the count.
            serializer.WriteVersion(2);

            serializer.Write(_SwitchCase);
            serializer.Write(_SwitchWrap);
            serializer.Write(_SwitchSet);
            serializer.Write(_Count);
        }

        //deserialization
        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            byte version = deserializer.ReadVersion(2);

            _SwitchCase = (VInt32)deserializer.ReadObject();
            _SwitchWrap = (VBoolean)deserializer.ReadObject();
            _SwitchSet = (VStaticMethod)deserializer.ReadObject();
            // Version 1 streams have no count, so it starts at 0 until group C is validated.
            _Count = version >= 2 ? (VInt32)deserializer.ReadObject() : new VInt32(BGroup.c, this, 0);
            
        }

        public override void DoLayout(LayoutEngine layout)
        {
            base.DoLayout(layout);
        }

        /// <summary>
        /// Hold the last computed index and wrap flag, with -1 meaning no sub layer is selected.
        /// </summary>
        int _case = -1;
        bool _wrap = true;

        protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
        {
            // Clearing the last applied index forces the next group-B validation to reapply
            // visibility, even if the index has not changed.
            lastValidated = null;

            Invalidate(BGroup.B | BGroup.C);
            return base.AbsScanDown(tree, context, depth);
        }

        private void GetValues()
        {
            _wrap = _SwitchWrap.Value;
            _case = _SwitchCase.Value;
            // c is the number of blocking dependencies of the first scan node, or 0 when there are
            // no nodes.
            int c = AbsNodeCount > 0 ? absNodes.Nodes[0].DepBlocking.Count : 0;
            if (_wrap && c > 0)
            {

                // C# % keeps the sign of the dividend, so a negative result is shifted up: with 3
                // sub layers, case 7 gives 1, and case -1 gives -1 and then 2.
                _case = _case % c;

                if (_case < 0)
                {
                    _case = c + _case;
                }
            }

            // Without wrapping, or with no sub layers, any index outside 0 to c-1 becomes -1; for
            // example, case 5 with 3 sub layers and wrapping off gives -1.
            if (_case < 0 || _case >= c)
            {
                _case = -1;
            }
        }

        private int? lastValidated;

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            ////////////////////////////
            // Visibility Logic
            if (groups.HasFlag(BGroup.B))
            {
                GetValues();

                // A null lastValidated never equals an int, so the first validation after a rescan
                // always applies visibility.
                if (_case != lastValidated)
                {
                    lastValidated = _case;

                    int c = AbsNodeCount > 0 ? absNodes.Nodes[0].DepBlocking.Count : 0;
                    if (c > 0)
                    {
                        AbsNodeList nodes = absNodes.Nodes[0].DepBlocking;

                        for (int i = 0; i < c; i++)
                        {
                            BaseLayer bl = nodes.Nodes[i].Linkable as BaseLayer;
                            if (bl != null)
                                bl.HiddenByLogic = (i != _case);
                        }

                        // Invalidating the blocking group and reverse nodes makes the scan tree
                        // pick up the new hidden states.
                        this.absNodes.Invalidate(AbsGroup.Blocking);
                        this.absNodes.InvalidateRevNodes();
                    }
                }
            }
            ////////////////////////////

            ////////////////////////////
            // Switch Count
            if (groups.HasFlag(BGroup.C))
            {
                // When the stored count changes, group c is added to the groups passed on to the
                // base.
                if (_Count.SetValue(AbsNodeCount > 0 ? absNodes.Nodes[0].DepBlocking.Count : 0))
                {
                    groups |= BGroup.c;
                }
            }
            ////////////////////////////

            return base.ValidateComponent2(renderer, device, groups);
        }
    }
}
