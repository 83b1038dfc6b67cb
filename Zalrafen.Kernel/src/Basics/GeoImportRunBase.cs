/*
 * Shared base for geometry import runs. It finds or creates scene nodes and tags each one with the
 * run's guid, the source node's guid and its source index, so a later run can find and update the
 * same nodes. Animations are looked up per source node, or as one shared node, by the same tags.
 * Their channels are keyed by node, semantic and component, and are bound to an Axis's Position,
 * Rotation and Scaling properties. Quaternion tracks become continuous Euler angles by picking a
 * lock-free rotation order and unwrapping each frame against the one before. Animations created
 * during the run are collected so CleanUpAnimations can drop redundant keyframes and constant
 * channel groups.
 */
namespace Zalrafen.Basics
{
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.Animation;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.Sys;
    using SlimDX;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Linq;
    using System.Runtime.InteropServices;
    using static Axis;


    internal class GeoImportRunBase : ImportRunBase<GeoImportPara>, IDisposable
    {
        /// <summary>Custom tags an imported node carries: the run that made it, its source node and its index in the source.</summary>
        protected const int ATTRIB_IMPORTRUN = 2;
        protected const int ATTRIB_NODEGUID = 3;
        protected const int ATTRIB_IMPORTINDEX = 4;

        #region Animation handling

        /// <summary>
        /// Index 0, 1 or 2 is the type argument of GetAnimChannelsXYZ, and the prefix of Axis
        /// property names such as "RotationX".
        /// </summary>
        [Localizable(false)] private static readonly string[] AnimTypeNames = new[] { "Position", "Rotation", "Scaling" };

        /// <summary>
        /// Set by the first animation created while SingleAnimationNode is on, and returned by
        /// every later FindOrCreateAnimation call in this run.
        /// </summary>
        protected Zalrafen.Kernel.Animation.Animation singleAnimNode;
        /// <summary>
        /// Holds only the animations created in this run, not ones found from earlier runs;
        /// CleanUpAnimations walks just these.
        /// </summary>
        List<Zalrafen.Kernel.Animation.Animation> animations = new List<Zalrafen.Kernel.Animation.Animation>();

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Returns null when animations are off, or when none is found and CreateNodes is false.
        /// Search order: the shared node, then an Animation among axis's siblings whose tag 2 is
        /// this run's guid and whose tag 3 equals nodeGuid.
        /// </summary>
        protected Zalrafen.Kernel.Animation.Animation FindOrCreateAnimation(string name, VComponent axis, Guid nodeGuid)
        {
            if (!para.ImportAnimations)
                return null;
            // In single-node mode every node searches with animNodeGuid, so all of them match the
            // same Animation.
            if (para.SingleAnimationNode)
                nodeGuid = animNodeGuid;
            Zalrafen.Kernel.Animation.Animation anim = null;
            if (para.SingleAnimationNode && singleAnimNode != null)
            {
                anim = singleAnimNode;
            }
            if (anim == null) // try to find it in the hierarchy
            {
                anim = axis.Parent.Components.OfType<Zalrafen.Kernel.Animation.Animation>().FirstOrDefault(candidate =>
                {
                    if (candidate.HasCustomTags)
                    {
                        // Tag 2 holds the run guid and tag 3 holds the source node guid, the same
                        // slots CreateUpdateLinkable writes.
                        if (this.importRunGuid.Equals((Guid)candidate[2]))
                        {
                            Object o = candidate[3];
                            if (nodeGuid.Equals(o))
                                return true;
                        }
                    }
                    return false;
                });
            }
            if (anim == null && para.CreateNodes)
            {
                anim = new Zalrafen.Kernel.Animation.Animation(axis.Site, para.SingleAnimationNode ? "Animation" : name + "_animation");
                anim[2] = importRunGuid;
                anim[3] = nodeGuid;
                axis.Parent.Components.Add(anim);
                // Removes the first slice the new Animation holds, so it starts without that
                // default slice.
                anim.Slices.Remove(anim.Slices[0]);
                if (para.SingleAnimationNode)
                {
                    // Only in testing startup mode, and only once per run: adds a SimpleControl
                    // named "_FIT_" with a fixed ID and binds its Controller to the animation's
                    // Control.
                    if (UserStartupOptions.Testing)
                    {
                        if (singleAnimNode == null)
                        {
                            var anim2 = new SimpleControl(axis.Parent.Site, "_FIT_");
                            anim2.SetID(new Guid("00000000-0000-0000-0000-00005C5C5C5C"));
                            axis.Parent.Components.Add(anim2);

                            // bind it to the animaton node
                            VBinding.BindProperty(anim2, nameof(anim2.Controller), anim, nameof(anim.Control));
                        }
                    }
                    singleAnimNode = anim;
                }
                animations.Add(anim);
            }
            return anim;
        }

        /// <summary>
        /// The default ignores guid; derived runs can override it to name nodes from their source
        /// data.
        /// </summary>
        protected virtual string GetName(System.Guid guid, string defaultName = "")
        {
            return defaultName;
        }

        /// <summary>
        /// Finds the existing targets among NodesToUpdate by parent, guid and index, then defers to
        /// the overload below.
        /// </summary>
        protected VLinkable CreateUpdateLinkable<T>(VSingleLinkable parent, Guid guid, int index, string defaultName, bool register, bool createAnim, Action<T> fill)
            where T : VLinkable
        {
            return CreateUpdateLinkable<T>(FindImportedNodesByGuid<T>(para.NodesToUpdate, parent, guid, index), parent, guid, index, defaultName, register, createAnim, fill);
        }

        /// <summary>
        /// Returns the last node filled when updating, otherwise the first node found, otherwise
        /// parent. For example, with no targets and CreateNodes false it returns parent untouched.
        /// T must have a constructor taking a site and a name, because Activator builds it that
        /// way.
        /// </summary>
        protected VLinkable CreateUpdateLinkable<T>(IEnumerable<VComponent> targetNodes, VSingleLinkable parent, Guid guid, int index, string defaultName, bool register, 
            bool createAnim, Action<T> fill)
            where T : VLinkable
        {
            var update = para.UpdateNodes;
            VLinkable ret = parent;

            String name = GetName(guid, defaultName);

            var l = targetNodes.OfType<T>().ToList();
            if (l.Count == 0 && para.CreateNodes)
            {
                // create the components..
                var n = parent.AddToOut((T)Activator.CreateInstance(typeof(T), parent.Site, name));
                // Tags 2, 3 and 4 (run, source guid, source index) are what later runs match on to
                // update this node instead of adding a new one.
                n[2] = importRunGuid;
                n[3] = guid;
                // A negative index leaves tag 4 unset.
                if (index >= 0)
                    n[4] = index;
                l.Add(n);

                // A freshly created node is always filled, even when UpdateNodes is off.
                update = true;

                ret = n;// add it, so the animations already point to it

                if (register)
                    Cinema4dManager.RegisterObject(guid, n);
            }
            if (update) // update them..
            {
                var animguid = Guid.Empty;
                if (createAnim && l.Count > 0)
                {
                    // The animation is keyed to the first node's name and the source guid. In
                    // single-node mode its tag 3 is animNodeGuid instead.
                    var anim = FindOrCreateAnimation(l[0].Name, l[0], guid);
                    if (anim != null)
                    {
                        animguid = (Guid)anim[3];
                        if (register)
                            Cinema4dManager.RegisterObject(animguid, anim);
                    }
                }
                foreach (var n in l)
                {
                    // Only a name that is empty or still the default is replaced, so a name the
                    // user gave the node survives re-imports.
                    if (String.IsNullOrEmpty(n.Name) || n.Name == defaultName)
                        n.Name = name;

                    fill?.Invoke(n);

                    // Tag 6 links the node to its animation. When createAnim is set but no
                    // animation exists, it gets Guid.Empty.
                    if (createAnim)
                        n[6] = animguid;
                    n.Flash();
                    n.Site.NeedSave = true;

                    ret = n;
                }
            }
            else
            {
                if (l.Count > 0)
                    ret = l[0];
            }

            return ret;

        }

        /// <summary>
        /// Normalizes the quaternion, turns it into a rotation matrix and extracts Euler angles in
        /// rotOrder. hasLock is OR-ed in, so a lock in any one call of a sequence stays set.
        /// </summary>
        protected static Vector3 GetRotationFromQuat(Quaternion sq, Axis.AxisRotationOrder rotOrder, ref bool hasLock)
        {
            sq.Normalize();
            var rot = rotOrder;
            var m = Matrix.RotationQuaternion(sq);
            float rx, ry, rz;
            MatrixDecomposition.ExtractEulerAngles(m, rot, out rx, out ry, out rz, out bool isLock );
            hasLock |= isLock;
            return new Vector3(rx, ry, rz);
        }

        /// <summary>
        /// Shifts val by whole turns of 360 until it lies within 180 of oldval. Example: val 350
        /// and oldval 10 give 340 &gt; 180, so the result is -10.
        /// </summary>
        protected static float FixRotation(float val, float oldval)
        {
            // make sure we deal only on one side.
            while (val - oldval > 180) val -= 360;
            while (oldval - val > 180) val += 360;
            return val;
        }

        /// <summary>
        /// Unwraps each axis against oldval. If the summed jump exceeds 270, the angles are
        /// replaced by the other Euler triple, 180 plus or minus each angle, and unwrapped again.
        /// </summary>
        protected static Vector3 FixRotationXYZ(in Vector3 val, in Vector3 oldval, Axis.AxisRotationOrder rotOrder)
        {
            Vector3 r;
            r.X = FixRotation(val.X, oldval.X);
            r.Y = FixRotation(val.Y, oldval.Y);
            r.Z = FixRotation(val.Z, oldval.Z);
            float dx = Math.Abs(r.X - oldval.X);
            float dy = Math.Abs(r.Y - oldval.Y);
            float dz = Math.Abs(r.Z - oldval.Z);
            // if its a lot of change, then its likely an edge case - we better check
            // the other possible solution!
            if (dx + dy + dz > 270)
            {
                var rx2 = 180f;

                float nrx = r.X;
                // The sign is negated only for the middle axis of the order. For XYZ the result is
                // (180+X, 180-Y, 180+Z); for ZXY it is (180-X, 180+Y, 180+Z).
                r.X = rx2 + nrx * (rotOrder == AxisRotationOrder.ZXY || rotOrder == AxisRotationOrder.YXZ ? -1 : 1);
                r.Y = 180f + r.Y * ((rotOrder == AxisRotationOrder.XYZ || rotOrder == AxisRotationOrder.ZYX) ? -1 : 1);
                r.Z = 180f + r.Z * ((rotOrder == AxisRotationOrder.XZY || rotOrder == AxisRotationOrder.YZX) ? -1 : 1);
            }
            r.X = FixRotation(r.X, oldval.X);
            r.Y = FixRotation(r.Y, oldval.Y);
            r.Z = FixRotation(r.Z, oldval.Z);
            return r;
        }

        /// <summary>
        /// Converts a quaternion track to per-frame Euler angles. It first picks an order, writes
        /// it back through preferredOrder, and then unwraps every frame against the previous
        /// result, starting from zero.
        /// </summary>
        protected static List<Vector3> RotationQuaternionsToEuler(IList<SlimDX.Quaternion> quats, ref AxisRotationOrder preferredOrder)
        {
            float sqr(float q) { return q * q; }
            bool hasLock;
            {
                // we try to find order where we dont have any gimbal lock.. RotationQuaternion creates these in one order, and the/their inverse in the other.
                var ord = preferredOrder;
                // Tries the six orders cyclically from preferredOrder and stops at the first one
                // where no quaternion reports a lock. If all six lock, ord has wrapped back to the
                // starting value.
                for (int x = 0; x < 6; x++)
                {
                    hasLock = false;
                    foreach (var q in quats)
                    {
                        GetRotationFromQuat(q, ord, ref hasLock);
                        if (hasLock)
                            break;
                    }
                    if (!hasLock)
                        break;
                    ord = (AxisRotationOrder)(((int)ord + 1) % 6);
                }
                hasLock = false;
                preferredOrder = ord;
            }

            var res = new List<Vector3>(quats.Count);
            var lastrot = Vector3.Zero;
            var lastquat = new Quaternion();
            for (int x = 0; x < quats.Count; x++)
            {
                var q = quats[x];
                q.Normalize();
                if (x > 0)
                {
                    // fix quat directions

                    // 180 Grad rotation - we need to look for local minimas of rotation!
                    // taking error sqr instead, so we dont do amny Acos calls.

                    float sqerr1 = sqr(q.X - lastquat.X) + sqr(q.Y - lastquat.Y) + sqr(q.Z - lastquat.Z) + sqr(q.W - lastquat.W);
                    // q and -q describe the same rotation. Comparing the distance to lastquat with
                    // the distance to -lastquat keeps the sign closest to the previous frame.
                    float sqerr2 = sqr(q.X + lastquat.X) + sqr(q.Y + lastquat.Y) + sqr(q.Z + lastquat.Z) + sqr(q.W + lastquat.W);
                    if (sqerr2 < sqerr1)
                        q = -q;
                    float an = (float)Math.Abs(q.W - lastquat.W);
                    // A jump of more than 0.9 in W counts as a flip. The halfway rotation (q +
                    // lastquat, normalized inside GetRotationFromQuat) is unwrapped first, so the
                    // current frame is unwrapped against the midpoint.
                    if (an > 0.9)
                    {
                        // this means we have a flip, and we fix the extra wrongness including our bad fix above.

                        // use other side of transition. we use half the time, so rotation interpolation is less wobbly and 
                        // more correct.
                        var qh = (q + lastquat);
                        var r = GetRotationFromQuat(qh, preferredOrder, ref hasLock);

                        lastrot = FixRotationXYZ(r, lastrot, preferredOrder);
                    }

                }
                var curr = GetRotationFromQuat(q, preferredOrder, ref hasLock);

                curr = FixRotationXYZ(curr, lastrot, preferredOrder);
                lastrot = curr;

                lastquat = q;

                res.Add(curr);
            }
            return res;

        }
        /// <summary>
        /// type indexes AnimTypeNames. Channels that don't exist come back null unless create is
        /// set.
        /// </summary>
        protected static (PropertyChannel, PropertyChannel, PropertyChannel) GetAnimChannelsXYZ(Zalrafen.Kernel.Animation.Animation anim, Object nameornode, int type, bool create)
        {

            return (
                GetAnimChannel<float>(anim, nameornode, AnimTypeNames[type], "X", create),
                GetAnimChannel<float>(anim, nameornode, AnimTypeNames[type], "Y", create),
                GetAnimChannel<float>(anim, nameornode, AnimTypeNames[type], "Z", create)
            );
        }


        /// <summary>
        /// The channel key is the two-element array [node, semantic]. When create is set, a missing
        /// channel is made by ChannelFactory with value type T.
        /// </summary>
        protected static PropertyChannel GetAnimChannel<T>(Zalrafen.Kernel.Animation.Animation anim, Object nameornode, String semantic, bool create = false)
        {
            Object[] s = new object[2];
            s[0] = nameornode;
            s[1] = semantic;
            var curc = (PropertyChannel)anim.Channels.FindChannel(s);
            if (curc == null && create)
                curc = (PropertyChannel)ChannelFactory.CreateChannel(anim, false, typeof(T), s);
            return curc;
        }
        /// <summary>
        /// Same as above with a three-element key [node, semantic, component], e.g. [node,
        /// "Position", "X"].
        /// </summary>
        protected static PropertyChannel GetAnimChannel<T>(Zalrafen.Kernel.Animation.Animation anim, Object nameornode, String semantic, String comp, bool create = false)
        {
            Object[] s = new object[3];
            s[0] = nameornode;
            s[1] = semantic;
            s[2] = comp;
            var curc = (PropertyChannel)anim.Channels.FindChannel(s);
            if (curc == null && create)
                curc = (PropertyChannel)ChannelFactory.CreateChannel(anim, false, typeof(T), s);
            return curc;
        }
        /// <summary>
        /// With an animation, it binds each existing X/Y/Z channel to the target property of the
        /// same name, such as "ScalingY". A binding from another source is replaced; one already
        /// from the same channel is kept. With null, it unbinds properties driven by an Animation
        /// tagged with this run, closing that animation's editor first.
        /// </summary>
        protected void BindAnimation(Object nameornode, Guid nodeguid, Zalrafen.Kernel.Animation.Animation anim, Axis target)
        {

            if (anim != null)
            {

                for (int i = 0; i < AnimTypeNames.Length; i++)
                {
                    string typeName = AnimTypeNames[i];

                    (PropertyChannel x, PropertyChannel y, PropertyChannel z) = GetAnimChannelsXYZ(anim, nameornode, i, false);


                    void DoBind(string postfix, PropertyChannel channel)
                    {
                        if (channel != null)
                        {
                            var cp = ((VPropertyDescriptor)target.Properties[typeName + postfix]).VProperty;
                            // Note: only bind over "us" (and imports from other sources - hmm.)
                            if (cp.Binding != null && cp.Binding.SourceP != channel.VProperty)
                                cp.Unbind();
                            if (cp.Binding == null)
                                cp.BindTo(channel.VProperty);
                        }
                    }

                    DoBind("X", x);
                    DoBind("Y", y);
                    DoBind("Z", z);
                }
            }
            else // unbind this one
            {
                for (int i = 0; i < AnimTypeNames.Length; i++)
                {
                    string typeName = AnimTypeNames[i];

                    void DoUnbind(string postfix)
                    {
                        var cp = ((VPropertyDescriptor)target.Properties[typeName + postfix]).VProperty;
                        // Only bindings whose source property belongs to an Animation are
                        // considered.
                        if (cp.Binding?.SourceP?.Owner is Zalrafen.Kernel.Animation.Animation ban)
                        {
                            // is the binding one from this imoport run ?                      
                            var guid = ban[3] as Guid?;
                            if (importRunGuid.Equals(ban[2]))
                            {
                                if (guid != null)
                                {
                                    if (nodeguid.Equals(guid))
                                    {

                                        Global.GLOBALBRIDGE?.KillAnimationEditor(ban);

                                        cp.Unbind();
                                    }
                                }
                                else
                                {
                                    Global.GLOBALBRIDGE?.KillAnimationEditor(ban);

                                    cp.Unbind();
                                }


                            }
                        }
                    }

                    DoUnbind("X");
                    DoUnbind("Y");
                    DoUnbind("Z");
                }
            }
        }

        /// <summary>
        /// For each animation created in this run, it first thins keyframes in every slice of every
        /// SimpleChannel. It then groups the channels by their parent tree node, such as the X, Y
        /// and Z channels under "Scaling", and removes a whole group when none of its channels
        /// changes.
        /// </summary>
        protected void CleanUpAnimations()
        {
            // loop through all old animations - to cleanup - is not super clean
            // we loop through all channels again... for this run. 
            // BUT: this way, if the animation gets changed manually - we might mess something up again..

            foreach (var anim in animations)
            {
                var nodes = new Dictionary<ChannelTreeNode, List<(SimpleChannel, double)>>();

                foreach (var channel in anim.Channels.OfType<SimpleChannel>())
                {
                    // Tolerance is 0.01 under a "Rotation" or "Scaling" tree node and 0.0001
                    // elsewhere. A channel without a parent node is still thinned but never
                    // grouped.
                    var eps = 0.0001;
                    var p = channel.TreeNode?.ParentNode;
                    if (p != null)
                    {
                        string n = p.Name;
                        if (n == "Rotation" || n == "Scaling")
                            eps = 0.01;
                        if (!nodes.ContainsKey(p))
                            nodes.Add(p, new List<(SimpleChannel, double)>());
                        nodes[p].Add((channel, eps));
                    }
                    // extra epsilon for rotation

                    foreach (Zalrafen.Kernel.Animation.Slice slice in anim.Slices)
                    {
                        var kfc = slice.GetKeyFrameCollection(channel);

                        CleanUpChannel(kfc, eps);
                    }
                }
                foreach (var channellist in nodes.Values)
                {
                    // we remove a entire "scaling" if all x y z are the same 
                    // ok - all do not change. the rest is untouched 
                    bool CleanXYZ()
                    {
                        foreach (var channel in channellist)
                        {
                            double v = 0;
                            bool first = true;
                            foreach (Zalrafen.Kernel.Animation.Slice s in anim.Slices)
                            {
                                var c = s.GetKeyFrameCollection(channel.Item1);
                                if (c.Count != 1)
                                    return false;
                                if (!(c[0] is SplineKeyFrameBase k))
                                    return false;
                                if (first)
                                {
                                    v = k.ValueY;
                                    first = false;
                                }
                                else if (Math.Abs(v - k.ValueY) > channel.Item2)
                                    return false;
                            }
                        }
                        return true;
                    }
                    if (CleanXYZ())
                    {
                        // since we are removing the last animation of this axis astogether - better reanimate, so it wont do "nothing" and 
                        // so we are having a optimal implementation.
                        if (anim.Slices.Count > 0)
                            anim.Slices[0].Reanimate();
                        foreach (var channel in channellist)
                            anim.Channels.RemoveChannel(channel.Item1, true);
                    }
                }
            }


            // Walks the keys with k1 as the last key kept and removes k2 when it adds nothing.
            // That is the case when a Const k1 is followed by a Const k2 of equal value, or when a
            // Linear k2 lies on the line from k1 to k3. Example: keys at (0,0), (5,5), (10,10)
            // give expected = 0 + 10 × 5 / 10 = 5, so the middle key goes.
            void CleanUpChannel(KeyFrameCollection kfc, double epsilon)
            {
                bool EqualEnough(double s, double x) { return Math.Abs(s - x) < epsilon; }

                // Fewer than two keys leaves nothing to thin.
                if (kfc.Count < 2)
                    return;
                SplineKeyFrameBase k1 = kfc[0] as SplineKeyFrameBase;
                for (int i = 1; i < kfc.Count; i++)
                {
                    SplineKeyFrameBase k2 = kfc[i] as SplineKeyFrameBase;
                    bool remove = false;
                    if (k1 != null && k2 != null)
                    {
                        // For a final key, an equal-valued k2 is removed after a Const or Linear
                        // k1, or after a Bezier k1 whose handles on both sides of the segment are
                        // flat.
                        if (k2.IsLast) // not really happening...                    
                        {
                            if (EqualEnough(k1.ValueY, k2.ValueY))
                            {
                                SplineInterpolationMode m = k1.Interpolation;
                                if (m == SplineInterpolationMode.Const || m == SplineInterpolationMode.Linear )
                                    remove = true;
                                else if (m == SplineInterpolationMode.Bezier)
                                {
                                    remove |= EqualEnough(k1.RightHandleY, 0) && EqualEnough(k2.LeftHandleY, 0);
                                }
                            }

                        }
                        else
                        {
                            SplineKeyFrameBase k3 = kfc[i + 1] as SplineKeyFrameBase;
                            if (k3 != null)
                            {
                                SplineInterpolationMode m = k1.Interpolation;
                                switch (m)
                                {
                                    case SplineInterpolationMode.Const:
                                        remove |= k2.Interpolation == SplineInterpolationMode.Const && EqualEnough(k1.ValueY, k2.ValueY);
                                        break;
                                    case SplineInterpolationMode.Linear:
                                        if (k2.Interpolation == SplineInterpolationMode.Linear)
                                        {
                                            double expected = k1.ValueY + (k3.ValueY - k1.ValueY) * (k2.Position - k1.Position) / (k3.Position - k1.Position);
                                            remove |= EqualEnough(k2.ValueY, expected);
                                        }
                                        break;
                                }
                            }
                        }
                        if (remove)
                        {
                            kfc.RemoveAt(i);
                            // Stepping back re-tests the key that moved into slot i against the
                            // same k1.
                            i--;
                            // NOT updating K1
                            continue;
                        }
                    }
                    // A non-spline key becomes k1 as null, so the next pair is skipped.
                    k1 = k2;
                }
            }

        }

        #endregion

        #region Helper

        /// <summary>
        /// Vertices and faces are required. With triOnly, the primitive bits must also be exactly
        /// PT_Triangle. Each failure warns with the mesh name and returns false.
        /// </summary>
        protected bool IsValidMeshType(MeshType mt, string name, bool triOnly)
        {
            if ((mt & MeshType.C_Vertices) == 0)
            {
                Warning(global::SR.E20239, name);
                return false;
            }
            if ((mt & MeshType.C_Faces) == 0)
            {
                Warning(global::SR.E20240, name);
                return false;
            }
            if ((mt & MeshType.C_Texture0) == 0 && (mt & MeshType.C_Texture0) != 0)
            {
                Warning(global::SR.E20265, name);
                return false;
            }
            if (triOnly && (mt & MeshType.PT_Mask) != MeshType.PT_Triangle)
            {
                Warning(global::SR.E20266, name, mt & MeshType.PT_Mask);
                return false;
            }
            return true;
        }

        [Localizable(false)]

        protected Uri GetTextureUri(string name)
        {
            // Example: "C:\tex\..\wood.png" becomes "tex\wood.png" before SubDirectory is
            // prefixed, and is then resolved in the Content pool.
            name = System.IO.Path.Combine(para.SubDirectory, GetRelativeTexturePath(name)); // first of all - is it relative ?
            return Kernel.IO.ZalrafenProjectSchemeManager.GetUri(DataPoolEx.Content, name);
        }

        private static string GetRelativeTexturePath(string name)
        {
            // Splits on both slash kinds. It drops empty segments, segments made only of dots and
            // spaces (such as ".."), and any segment containing ':', such as a drive letter.
            var parts = name.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.Trim('.', ' ').Length > 0 && p.IndexOf(':') < 0);
            return string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), parts);
        }

        /// <summary>
        /// Returns the shift that moves the box edge or centre to zero. Example with min 2 and max
        /// 6: Left gives -2, Center gives -(2 + 2) = -4, Right gives -6. Any other value gives 0.
        /// </summary>
        public static float GetOffset(GeometryImportBase.BoundingBoxAlignmentX bba, float min, float max)
        {
            switch (bba)
            {
                case GeometryImportBase.BoundingBoxAlignmentX.Left:
                    return -min;
                case GeometryImportBase.BoundingBoxAlignmentX.Center:
                    return -(min + (max - min) / 2);
                case GeometryImportBase.BoundingBoxAlignmentX.Right:
                    return -max;
            }
            return 0;
        }

        /// <summary>
        /// The low byte holds independent component flags. Bits 8 to 11 hold one primitive value,
        /// not flags, so a primitive is tested by masking with PT_Mask and comparing; PT_Point is 0
        /// and only shows up that way.
        /// </summary>
        [FlagsAttribute]
        protected enum MeshType : uint
        {
            // Normal stuff
            C_Vertices = 1 << 0,
            C_Faces = 1 << 1,
            C_Normals = 1 << 2,
            C_Texture0 = 1 << 3,
            C_Texture1 = 1 << 4,
            C_TangentBasis = 1 << 5,
            C_Color = 1 << 6,
            C_Skin = 1 << 7,
            // primitive stuff - create vertices
            PT_Mask = 0x00000f00,// 15 << 8,
            PT_Point = 0 << 8,
            PT_Line = 1 << 8,
            PT_Triangle = 2 << 8,
            PT_Polygon = 3 << 8,
            PT_LineStrip = 4 << 8,
            PT_LineLoop = 5 << 8,
            PT_TriangleStrip = 6 << 8
        }
        #endregion
    }
}
