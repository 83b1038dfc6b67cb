/*
 * Repeats the linked subtree several times, stepping each copy by the axis transform inherited
 * from Axis, optionally mirrored to the negative side and optionally randomized per copy. During
 * an abstract-tree scan, AbsScanDown re-enters itself with a counter, creating one ABS render node
 * per copy, numbered positively or negatively by CreateAbsNode. An optional "Continue" link list
 * is attached after the last copy through ABSLAST nodes. The index-zero ABS node wires those
 * ABSLAST nodes to the last visible copy, and Setup hides copies beyond Count. Plain fields such
 * as max and mirror cache the bindable values for the render nodes.
 */
using System;
using Microsoft.DirectX;

using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    [Sort(20)]
	[CreatorAttribute("Zalrafen.Nodes.Design.SpreaderCreator, Zalrafen.Nodes.Design",
        "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer")]
    [VToolBoxItem("Spread", "Spread", "Icons.Spread.png", "Zalrafen.Nodes.Design")]
    [DynamicHintTag("Zalrafen.Basics.Spread")]
    [Category("World")]
    [ClassIcon("Icons.Spread.png", "Zalrafen.Nodes.Design")]

    public class Spread : Axis, ILocalTransformation
    {
        /// <summary>
        /// Default number of copies; also the lower bound for Max when it is rebuilt from an older
        /// stream.
        /// </summary>
        const int DEFAULT_MAX = 5;
        
        public enum SpreadRandomize
        {
            /// <summary>
            /// No Randomization
            /// </summary>
            None = 0,
            /// <summary>
            /// Each spreaded element gets its own random factor between 0 and 1 per axis.
            /// </summary>
            Single = 1,
            /// <summary>
            /// Each spreaded element gets its own random factor between -1 and 1 per axis.
            /// </summary>
            Mirror = 2,
        }

        /// <summary>
        /// The "Continue" link list; it stays null unless the three-argument constructor is called
        /// with withCont true, and while it is null no ABSLAST nodes are built.
        /// </summary>
        ILinkList lastLL;

        /// <summary>
        /// Randomization settings are stored as VInt32; the properties cast them to and from
        /// SpreadRandomize.
        /// </summary>
        protected VInt32 _RandomizeSeed;
        protected VInt32 _RandomizePosition;
        protected VInt32 _RandomizeRotation;
        protected VInt32 _RandomizeScaling;
        
        [DefaultValue(0)]
        [VBindable]
        [Category("Randomize")]
        public Int32 RandomizeSeed
        {
            get { return _RandomizeSeed.Value; }
            set { _RandomizeSeed.SetValue(value); }
        }

        [DefaultValue(SpreadRandomize.None)]
        [VBindable]
        [Category("Randomize")]
        public SpreadRandomize RandomizePosition
        {
            get { return (SpreadRandomize)_RandomizePosition.Value; }
            set { _RandomizePosition.SetValue((int)value); }
        }

        [DefaultValue(SpreadRandomize.None)]
        [VBindable]
        [Category("Randomize")]
        public SpreadRandomize RandomizeRotation
        {
            get { return (SpreadRandomize)_RandomizeRotation.Value; }
            set { _RandomizeRotation.SetValue((int)value); }
        }

        [DefaultValue(SpreadRandomize.None)]
        [VBindable]
        [Category("Randomize")]
        public SpreadRandomize RandomizeScaling
        {
            get { return (SpreadRandomize)_RandomizeScaling.Value; }
            set { _RandomizeScaling.SetValue((int)value); }
        }

        protected VInt32 _Count;
        protected VInt32 _Max;
        protected VBoolean _First;
        protected VBoolean _Mirror;

        [DefaultValue(2)]
        [VBindable]
        [Sort(2)]
        [Category("Spread")]
        [MinMax(0)]
        public Int32 Count
        {
            get { return _Count.Value; }
            set
            {
                // Clamps into 0..Max, e.g. with Max 5, setting 9 stores 5 and setting -1 stores 0.
                // Lowering Max later does not re-clamp Count; ABS.Validate2 takes the minimum of
                // the two instead.
                if (value < 0) value = 0;
                else if (value > _Max.Value) value = _Max.Value;
                _Count.SetValue(value);
            }
        }

        [DefaultValue(DEFAULT_MAX)]
        [VBindable(VBindableSupport.None)]
        [Sort(1)]
        [Category("Spread")]
        [MinMax(1)]
        public Int32 Max
        {
            get { return _Max.Value; }
            // At least one copy slot is always allowed, e.g. setting 0 stores 1.
            set { if (value < 1) value = 1; _Max.SetValue(value); }
        }

        /// <summary>
        /// Scan-state fields shared across the recursive AbsScanDown calls of one tree: the copy
        /// counter, the tree currently being scanned and whether the mirror pass is running.
        /// </summary>
        int absScanCount = 0; 
        AbsTree lastTree = null;
        bool scanMirror = false;

        public Spread(VSite site, string name)
            : this(site, name, false)
        {
        }

        public Spread(VSite site, string name, bool withCont) : base(site, name)
        {
            _Count = new VInt32(BGroup.BackgroundUpdate, this, 2);
            // The cached max must be set alongside _Max because the scan and ABS nodes read the
            // field, not the VInt32.
            _Max = new VInt32(BGroup.ForegroundUpdate, this, DEFAULT_MAX); max = DEFAULT_MAX;

            _First = new VBoolean(BGroup.BackgroundUpdate, this, true);
            _Mirror = new VBoolean(BGroup.BackgroundUpdate, this, false); mirror = false;

            _Count.Favored = true;
            _Max.Favored = true;
            _Mirror.Favored = true;
            _First.Favored = true;

            // Renames the main output to "Repeat" and adds a second link list for what follows the
            // last copy.
            if (withCont)
            {
                lastLL = LinkLists.CreateLinkList("Continue");
                Out.Name = "Repeat";
            }

            // The randomization values are in the keyframed group, unlike the count, max and
            // flags.
            _RandomizeSeed = new VInt32(BGroup.TKeyframed, this, 0);
            _RandomizePosition = new VInt32(BGroup.TKeyframed, this, 0);
            _RandomizeRotation = new VInt32(BGroup.TKeyframed, this, 0);
            _RandomizeScaling = new VInt32(BGroup.TKeyframed, this, 0);
        }

        [DefaultValue(true)]
        [VBindable]
        [Sort(3)]
        [Category("Spread")]
        public bool First 
        {
            get { return _First.Value; }
            set { _First.SetValue(value); }
        }

        [DefaultValue(false)]
        [VBindable(VBindableSupport.None)]
        [Sort(4)]
        [Category("Spread")]
        public bool Mirror
        {
            get { return _Mirror.Value; }
            set { _Mirror.SetValue(value); }
        }

        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.LiveUpdate | BGroup.ForegroundUpdate | BGroup.BackgroundUpdate | BGroup.EditorRefresher;
            }
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            // Version 5 order: count, first, mirror, continue list, max, then the four
            // randomization values. Deserialize relies on this order.
            serializer.WriteVersion(5);
            serializer.Write(_Count);
            serializer.Write(_First);
            serializer.Write(_Mirror);
            serializer.Write(lastLL);

            serializer.Write(_Max);

            serializer.Write(_RandomizeSeed);
            serializer.Write(_RandomizePosition);
            serializer.Write(_RandomizeRotation);
            serializer.Write(_RandomizeScaling);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            short ver;
            base.Deserialize(deserializer, context);
            ver = deserializer.ReadVersion(5);

            // Kept so OnDeserialization can apply fixes that depend on the stream version.
            _version = ver;

            _Count = (VInt32)deserializer.ReadObject();
            _First = (VBoolean)deserializer.ReadObject();
            _Mirror = (VBoolean)deserializer.ReadObject();
            // Fields added in later versions are read only when present; missing ones stay null
            // and are rebuilt in OnDeserialization.
            if (ver >= 3)
                lastLL = (ILinkList)deserializer.ReadObject();
            if (ver >= 4)
                _Max = (VInt32)deserializer.ReadObject();

            if (ver >= 5)
            {
                _RandomizeSeed = (VInt32)deserializer.ReadObject();
                _RandomizePosition = (VInt32)deserializer.ReadObject();
                _RandomizeRotation = (VInt32)deserializer.ReadObject();
                _RandomizeScaling = (VInt32)deserializer.ReadObject();
            }
        }

        private short _version;

        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            // Version-1 streams store First with the opposite meaning, so it is inverted once
            // here.
            if (_version == 1) _First.Value = !_First.Value;

            // A null _Max means the stream predates version 4.
            if (_Max == null)
            {
                int cnt = 0;
                try { cnt = _Count.Value; } catch { }
                // Max becomes the larger of the default and the stored count, e.g. count 8 gives
                // Max 8 and count 2 gives Max 5, so no existing copies are cut off.
                int mm = Math.Max(DEFAULT_MAX, cnt);

                _Max = new VInt32(BGroup.ForegroundUpdate, this, mm);
                max = mm;

                try { mirror = _Mirror.Value; } catch { } 

                try
                {
                    // Mirror is declared with VBindableSupport.None, so a stored binding is
                    // dropped; if that fails, only a warning is logged.
                    if (_Mirror.Binding != null) _Mirror.Unbind();
                }
                catch
                {
                    VLog.Warning("Spreader", "Binding to the Mirror property could not be deleted\nPlease delete binding manually");
                } 
            }

            // Refreshes the cached copies for every version; read failures are swallowed and the
            // previous values are kept.
            try { max = _Max.Value; mirror = _Mirror.Value; } catch { } 

            // Streams before version 5 have no randomization values, so all four are created with
            // the constructor defaults.
            if (_RandomizeSeed == null)
            {
                _RandomizeSeed = new VInt32(BGroup.TKeyframed, this, 0);
                _RandomizePosition = new VInt32(BGroup.TKeyframed, this, 0);
                _RandomizeRotation = new VInt32(BGroup.TKeyframed, this, 0);
                _RandomizeScaling = new VInt32(BGroup.TKeyframed, this, 0);
            }
        }


        /// <summary>
        /// Cached values read by the scan, GetMatrixForIndex and the ABS nodes. Within the shown
        /// code only max and mirror are assigned.
        /// </summary>
        int max;
        int count;
        bool first;
        Matrix useMatrixMirror;
        bool mirror;

        int rndSeed;
        SpreadRandomize rndPos;
        SpreadRandomize rndRot;
        SpreadRandomize rndScl;
        bool randomEnabled;
        /// <summary>
        /// One precomputed world matrix per copy slot; null when randomization is off, which makes
        /// GetMatrixForIndex return identity.
        /// </summary>
        Matrix[] randomMatrices;

        private void UpdateRandom()
        {
            if (randomEnabled)
            {
                // One slot per positive index 0..max, plus max more for negative indices when
                // mirrored; e.g. max 5 gives 6 slots, or 11 with mirror.
                int cnt = mirror ? max*2+1 : max+1;
                if (cnt < 0) cnt = 0;

                if (randomMatrices == null || randomMatrices.Length!=cnt)
                    randomMatrices = new Matrix[cnt];

                // A nonzero seed makes the sequence repeatable. Seed 0 mixes the current ticks
                // with the object's hash, so each call yields different matrices.
                Random rnd = new Random(RandomizeSeed != 0 ? RandomizeSeed : (int)DateTime.Now.Ticks^this.GetHashCode());

                // Each randomized component is recomputed from current on every iteration, so
                // factors scale the base axis values and do not compound across slots.
                Axis.Data data = current;

                for (int i = 0; i < cnt; i++)
                {
                    float x, y, z;

                    x = 1.0f;
                    y = 1.0f;
                    z = 1.0f;

                    // None leaves the position components as taken from current; Single scales
                    // each axis by a factor in [0,1), Mirror by one in [-1,1). Rotation and
                    // scaling below follow the same pattern.
                    switch (rndPos)
                    {
                        case SpreadRandomize.Single:
                            x = (float)rnd.NextDouble();
                            y = (float)rnd.NextDouble();
                            z = (float)rnd.NextDouble();

                            data.XPos = current.XPos * x;
                            data.YPos = current.YPos * y;
                            data.ZPos = current.ZPos * z;
                            break;
                        case SpreadRandomize.Mirror:
                            x = (float)(rnd.NextDouble()*2.0 - 1.0);
                            y = (float)(rnd.NextDouble()*2.0 - 1.0);
                            z = (float)(rnd.NextDouble()*2.0 - 1.0);

                            data.XPos = current.XPos * x;
                            data.YPos = current.YPos * y;
                            data.ZPos = current.ZPos * z;
                            break;
                    }
                    switch (rndRot)
                    {
                        case SpreadRandomize.Single:
                            x = (float)rnd.NextDouble();
                            y = (float)rnd.NextDouble();
                            z = (float)rnd.NextDouble();

                            data.XRot = current.XRot * x;
                            data.YRot = current.YRot * y;
                            data.ZRot = current.ZRot * z;
                            break;
                        case SpreadRandomize.Mirror:
                            x = (float)(rnd.NextDouble()*2.0 - 1.0);
                            y = (float)(rnd.NextDouble()*2.0 - 1.0);
                            z = (float)(rnd.NextDouble()*2.0 - 1.0);

                            data.XRot = current.XRot * x;
                            data.YRot = current.YRot * y;
                            data.ZRot = current.ZRot * z;
                            break;
                    }
                    switch (rndScl)
                    {
                        case SpreadRandomize.Single:
                            x = (float)rnd.NextDouble();
                            y = (float)rnd.NextDouble();
                            z = (float)rnd.NextDouble();

                            data.XScale = current.XScale * x;
                            data.YScale = current.YScale * y;
                            data.ZScale = current.ZScale * z;
                            break;
                        case SpreadRandomize.Mirror:
                            x = (float)(rnd.NextDouble() * 2.0 - 1.0);
                            y = (float)(rnd.NextDouble() * 2.0 - 1.0);
                            z = (float)(rnd.NextDouble() * 2.0 - 1.0);

                            data.XScale = current.XScale * x;
                            data.YScale = current.YScale * y;
                            data.ZScale = current.ZScale * z;
                            break;
                    }

                    // The slot stores the full transform built from the randomized axis data.
                    randomMatrices[i] = data.GetResultingMatrix();
                }
            }
            else
            {
                // Dropping the array turns every lookup back into identity.
                randomMatrices = null;
            }
        }

        /// <summary>
        /// Maps a copy index to its randomMatrices slot. With mirror and max 5, index 0 maps to 5,
        /// index 3 to 8, index -1 to 0 and index -5 to 4. Without mirror, a negative index yields
        /// -1 and falls back to identity, as does any slot outside the array.
        /// </summary>
        private Matrix GetMatrixForIndex(int index)
        {
            int i = -1;
            if (index >= 0)
            {
                i = mirror ? max+index : index;
            }
            else if (index < 0 && mirror)
            {
                i = -index - 1;
            }

            if (randomMatrices != null && i >= 0 && i < randomMatrices.Length) return randomMatrices[i];
            else return Matrix.Identity;
        }

        protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
        {
            // Builds the render chain by recursion. The first call for a tree sets isLast and
            // resets the counter; each deeper call through base._AbsScan increments it. Up to max
            // copies are created in the positive pass and, when mirroring, again in the negative
            // pass. Only the outermost call clears the state at the end.
            bool isLast = false;
            
            // A different tree means a fresh, outermost scan.
            if (tree != lastTree)
            {
                absScanCount = 1;
                lastTree = tree;
                isLast = true;
                scanMirror = false;
            }
            else
            {
                absScanCount++;
            }

            // Positive pass: runs while the counter is at most max+1; the extra step attaches the
            // continuation.
            if (!scanMirror && absScanCount-1 <= max)
            {
                // From the second level on, the Out children are scanned under the copy just
                // created, so each copy carries the subtree.
                if (absScanCount > 1) 
                {
                    ILinkList ll = Out; 
                    for (int i=ll.Count,x=0;x<i;x++) 
                        ll[x].Target._AbsScan(tree, context, 0, depth + 1); 
                }

                // Below the limit, recursing through the base scan creates the next copy node and
                // re-enters this method.
                if (absScanCount <= max)
                {
                    base._AbsScan(tree, context, 0, depth + 1);
                }
                else if (lastLL != null && lastLL.Count > 0)
                {
                    // One level past max, an ABSLAST node is inserted and registered with the
                    // index-zero node as the positive end, so the Continue children hang after the
                    // last copy.
                    ABSLAST last = new ABSLAST(this,false);
                    tree.AddAbsNode(last);
                    absNodes.Add(last);
                    context.Push(last);
                    last.FindIndexZero().absLastPos = last;

                    for (int i = lastLL.Count, x = 0; x < i; x++)
                    {
                        lastLL[x].Target._AbsScan(tree, context, 0, depth + 1);
                    }

                    context.Pop(last);
                }
            }

            // Only the outermost call of the positive pass starts the mirror pass, restarting the
            // counter at 1.
            if (!scanMirror)
            {
                if (isLast && mirror)
                {
                    scanMirror = true;
                    absScanCount = 1;
                }
            }

            // Mirror pass; same structure as above, but nodes receive negative indices and the
            // ABSLAST is registered as the negative end.
            if (scanMirror && absScanCount-1 <= max )
            {
                if (absScanCount > 1) 
                {
                    ILinkList ll = Out; 
                    for (int i=ll.Count,x=0;x<i;x++) 
                        ll[x].Target._AbsScan(tree, context, 0, depth + 1); 
                }

                if (absScanCount <= max)
                {
                    base._AbsScan(tree, context, 0, depth + 1);
                }
                else if (lastLL != null && lastLL.Count > 0)
                {
                    ABSLAST last = new ABSLAST(this, true);
                    tree.AddAbsNode(last);
                    absNodes.Add(last);
                    context.Push(last);
                    last.FindIndexZero().absLastNeg = last;

                    for (int i = lastLL.Count, x = 0; x < i; x++)
                    {
                        lastLL[x].Target._AbsScan(tree, context, 0, depth + 1);
                    }

                    context.Pop(last);
                }
            }

            // Clears the scan state so the next scan, even of the same tree, starts as a new
            // outermost call.
            if (isLast)
            {
                absScanCount = 0;
                lastTree = null;
                scanMirror = false;
            }

            // Returns false in every path; all child scanning is done inside this method.
            return false;
        }

        protected override AbsNodeBase CreateAbsNode()
        {
            // Numbers the node from the scan counter, negated during the mirror pass. Outside a
            // scan the counter is 0, which gives the index-zero node.
            return new ABS(this, scanMirror ? -absScanCount : absScanCount);
        }

        /// <summary>
        /// Render node for one copy, exposing its world matrix through IAbsWorld. Index 0 is the
        /// origin, positive indices are copies and negative indices are mirrored copies.
        /// </summary>
        private class ABS : AbsNode, IAbsWorld
        {
            public ABS(Spread spread, int index) : base(spread)
            {
                this.spread = spread;
                this.index = index;
            }

            int index;
            Spread spread;

            Matrix world;

            public override string ToString()
            {
                return String.Format("#{0} {1}", index, base.ToString());
            }

            Matrix IAbsWorld.WorldMatrix
            {
                get { return world; }
            }

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                device.Device.Transform.World = world;
            }

			/// <summary>
			/// Cached result of FindIndexZero, used by the random branch of Validate2.
			/// </summary>
			ABS indexZero;

			/// <summary>
			/// Follows World links until it reaches index 0; returns null if the chain ends first.
			/// </summary>
			public ABS FindIndexZero()
			{
                if (index != 0)
                {
                    if (World == null) return null;
                    return ((ABS)World).FindIndexZero();
                }
				else return this;
			}

            public ABSLAST absLastPos;
            public ABSLAST absLastNeg;

			protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
			{
				if (!manualBlocked && (InvalidGroups & (AbsGroup.World | AbsGroup.Initialize)) != 0)
				{
                    // Only the index-zero node attaches the continuation nodes, placing each after
                    // the last visible copy on its side.
                    if (index == 0) 
                    {
                        if (absLastPos != null) 
                        {
                            int count = Math.Min(spread.max,spread.count);
                            if (count < 0) count = 0;
                            ABS n = this;
                            for (int i = 0; i < count; i++)
                                n = (ABS)n._DepBlocking.Nodes[n.index == 0 ? 0 : n._DepBlocking.Count - 1];
                            absLastPos.World = n;
                        }
                        if (absLastNeg != null) 
                        {
                            int count = Math.Min(spread.max, spread.count);
                            // When First is off, the negative side shows one copy fewer, so the
                            // continuation attaches one step earlier.
                            if (!spread.first) count--;
                            if (count < 0) count = 0;
                            ABS n = this;
                            for (int i = 0;i<count ;i++)
                                n = (ABS)n._DepBlocking.Nodes[n.index == 0 ? 1 : n._DepBlocking.Count - 1];
                            absLastNeg.World = n;
                        }
                    }
					// With randomization, each copy is placed from the index-zero node's World
					// matrix plus its own random matrix, not chained on the previous copy.
					if (spread.randomEnabled)
					{
						if (indexZero == null) indexZero = FindIndexZero();
	                    if (indexZero != null)
	                    {
	                        world = Matrix.Multiply(spread.GetMatrixForIndex(index), indexZero.World.WorldMatrix);
	                    }
					}
                    else if (index == 0 || (!spread.first && index == 1))
                    {
                        // The origin, and copy 1 when First is off, take the parent world
                        // unchanged.
                        world = World.WorldMatrix;
                    }
                    else if (index > 0)
                    { 
                        // Positive copies apply the axis matrix on top of their World node's
                        // matrix.
                        world = Matrix.Multiply(spread.useMatrix, World.WorldMatrix);
                    }
                    else if (index < 0)
                    { 
                        // Mirrored copies use the mirror matrix in the same way.
                        world = Matrix.Multiply(spread.useMatrixMirror, World.WorldMatrix);
                    } 

                    InvalidateWorld();
				}
			}

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Setup(this);
                int count = spread.count;

                // Hides copies beyond Count. With count 2 and First on, indices ±1 and ±2 render
                // and ±3 do not; with First off, -1 renders and -2 is hidden. Setup runs before
                // these checks, so Restore still matches it.
                if(index > 0) 
                {
                    if (index > count) return false;
                }
                else if (index < 0) 
                {
                    if (!spread.first) { if (-index>= count) return false; }
                    else if (-index > count) return false;
                }

                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Restore();
            }
		}

        /// <summary>
        /// Pass-through node placed before the Continue children; its World is assigned by the
        /// index-zero ABS node, so it inherits the last copy's world matrix.
        /// </summary>
        private class ABSLAST : AbsNode, IAbsWorld
        {
            Spread spread;
            Matrix world;
            bool forMirror;

            public ABSLAST(Spread spread, bool forMirror) : base(spread)
            {
                this.spread = spread;
                this.forMirror = forMirror;
            }

            public ABS FindIndexZero() 
            {
                return ((ABS)World).FindIndexZero();
            }

            public override string ToString()
            {
                return String.Format("ABSLAST of {0} MIRROR = {1}",spread,forMirror);
            }

            Matrix IAbsWorld.WorldMatrix
            {
                get { return world; }
            }

            void IAbsWorld.ApplyWorld(VDevice device)
            {
                device.Device.Transform.World = world;
            }

            protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
            {
                // Unlike ABS, it recomputes only on a world change, not on Initialize.
                if (!manualBlocked && (InvalidGroups & AbsGroup.World) != 0)
                {
                    world = World.WorldMatrix;
                    InvalidateWorld();
                }
            }

            protected override bool Setup(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Setup(this);
                return true;
            }

            protected override void Restore(VRenderer renderer, VDevice device, VRenderContext context)
            {
                device.VRS.World.Restore();
            }
        }

        /// <summary>
        /// Fixed order of property-grid categories, with the Spread and Randomize groups placed
        /// after the inherited transform categories.
        /// </summary>
        public override string[] GetSortedCats()
        {
            return new string[] { "Position", "Rotation", "RotationCenter", "Scaling", "ScalingFactor", "ScalingCenter", "Spread", "Randomize", "State" };
        }

        #region ILocalTransformation Members

        /// <summary>
        /// With First on, the spread contributes the axis step as its local matrix; otherwise
        /// identity.
        /// </summary>
        public Matrix GetLocalMatrix()
        {
            if (first)
            {
                return useMatrix;
            }
            else
            {
                return Matrix.Identity;
            }


        }

        #endregion
    }
}
