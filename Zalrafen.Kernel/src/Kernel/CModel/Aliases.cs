/*
 * Helpers that swap one model component for another while keeping its wiring, plus a generic alias
 * that builds a component of a fixed type. IsAnyBound checks a component for bindings outside the
 * allowed member names and hands back the allowed ones as arrays. RebindTargets, ReBind and
 * ReBindMethod take such arrays and recreate each binding on a member of the replacement.
 * ExchangeComponent and ExchangeLinkable add the replacement beside the old node; ExchangeLinkable
 * also moves its links. The design tag is copied only when Global.GLOBALBRIDGE is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalrafen.Kernel;


namespace Zalrafen.Kernel.CModel
{

    internal static class ResolveHelper
    {
        /// <summary>
        /// Compares exact runtime types, so an instance of a subclass of T gives false.
        /// </summary>
        public static bool IsType<T>(IVComponent c) where T : IVComponent => c.GetType() == typeof(T);

        public static bool IsBound(VProperty p) => p.IsBound ? true : false;

        public static bool IsInputBound(VComponent c) => c.Sources.Count > 0;


        /// <summary>
        /// Returns true at the first incoming binding whose target is not listed in exceptInputs,
        /// or the first outgoing binding whose source is not in exceptOutputs. A null exceptOutputs
        /// makes any outgoing binding count. Both out arrays are null on a true result and are
        /// filled only on false. Example: exceptInputs {"Input"}, one incoming binding on "Input"
        /// and no outgoing ones gives false, a one-element srcBindings and an empty tgtBindings.
        /// </summary>
        public static bool IsAnyBound(VComponent c, string[] exceptOutputs, out VBinding[] srcBindings, out VBinding[] tgtBindings, params string[] exceptInputs)
        {
            var src = new List<VBinding>();
            var tgt = new List<VBinding>();

            srcBindings = null;
            tgtBindings = null;

            foreach (VBinding b in c.Sources)
            {
                if (exceptInputs.Contains(b.TargetMember.Name))
                    src.Add(b);
                else
                    return true; // somehing else bound somehow...
            }

            foreach (VBinding b in c.Targets)
            {
                if ((exceptOutputs != null) && (Array.IndexOf(exceptOutputs, b.SourceMember.Name) >= 0))
                    tgt.Add(b);
                else
                    return true; // somehing else bound somehow...
            }

            srcBindings = src.ToArray();
            tgtBindings = tgt.ToArray();

            return false;
        }

        public static bool IsExposed(IMember m) => m.IsExposed ? true : false;

        public static bool IsBoundOrExposed(IMember m) => (m.IsBound || m.IsExposed) ? true : false;





        /// <summary>
        /// Colors are compared by ToArgb, so a named color and an unnamed color with the same ARGB
        /// value count as equal, which Object.Equals would not do. If the default is a Color but
        /// the current value is not, the property counts as changed.
        /// </summary>
        public static bool IsBoundExposedOrNotDefault(VProperty p, object defaultValue)
        {
            if (p.IsBound || p.IsExposed)
                return true;

            if (defaultValue is System.Drawing.Color)
            {
                System.Drawing.Color dv = (System.Drawing.Color)defaultValue;

                var v = p.Value;

                if (v is System.Drawing.Color)
                    return (((System.Drawing.Color)v).ToArgb() != dv.ToArgb());
                else
                    return true;
            }

            if (!Object.Equals(p.Value, defaultValue))
                return true;

            return false;
        }

        /// <summary>
        /// The reverse test: with a Color to match, a current value that is not a Color gives
        /// false.
        /// </summary>
        public static bool IsBoundExposedOrEqualsValue(VProperty p, object value)
        {
            if (p.IsBound || p.IsExposed)
                return true;

            if (value is System.Drawing.Color)
            {
                System.Drawing.Color v = (System.Drawing.Color)value;

                var cv = p.Value;

                if (cv is System.Drawing.Color)
                    return (((System.Drawing.Color)cv).ToArgb() == v.ToArgb());
                else
                    return false;
            }

            if (Object.Equals(p.Value, value))
                return true;

            return false;
        }

        /// <summary>
        /// Gives null when the property is unbound or when the bound source component is not a T.
        /// </summary>
        public static T IsBoundTo<T>(VProperty p)
            where T : VComponent
        {
            if (!p.IsBound)
                return null;

            return p.Binding.SourceC as T;
        }

        /// <summary>
        /// add the new node beside the old node and copy the design tag
        /// </summary>
        public static void ExchangeComponent(VComponent oldNode, VComponent newNode)
        {
            oldNode.Parent.Components.Add(newNode);

            if (Global.GLOBALBRIDGE!=null)
                Global.GLOBALBRIDGE.CopyDesignTag(oldNode, newNode);
        }

        /// <summary>
        /// exchange two nodes and move old links to the new node
        /// </summary>
        public static void ExchangeLinkable(VLinkable oldNode, VLinkable newNode)
        {
            // Only nodes with exactly one link list are handled; otherwise the new node is not
            // even added.
            if (oldNode.LinkLists.Count != 1 || newNode.LinkLists.Count != 1)
                return;

            oldNode.Parent.Components.Add(newNode);

            // The links are copied to an array first because each one is disposed inside the loop.
            foreach (var lnk in oldNode.Links.Cast<VLink>().ToArray())
            {
                // Each list that pointed at the old node now points at the new one at the same
                // index, and the old link is then disposed.
                lnk.LinkList.LinkTo(newNode, lnk.Index);
                lnk.Dispose();
            }

            var nll = newNode.LinkLists[0];

            // Outgoing links are rebuilt from the new node's only list to the same targets, in the
            // same order.
            foreach (var lnk in oldNode.LinkLists[0].Cast<VLink>().ToArray())
            {
                nll.LinkTo(lnk.Target);
                lnk.Dispose();
            }

            if (Global.GLOBALBRIDGE!=null)
                Global.GLOBALBRIDGE.CopyDesignTag(oldNode, newNode);
        }

        /// <summary>
        /// Only bindings whose source member is named oldSrcName are moved. The type of srcMember
        /// picks property-to-property or event-to-method; any other binding is left alone. A null
        /// array does nothing.
        /// </summary>
        internal static void RebindTargets(VBinding[] tgtBindings, string oldSrcName, IMember srcMember)
        {
            if (tgtBindings != null)
            {
                foreach (var b in tgtBindings)
                {
                    if (srcMember is VProperty)
                    {
                        VProperty opTarget = b.TargetMember as VProperty;

                        if (opTarget != null && (b.SourceMember.Name == oldSrcName))
                        {
                            // The old binding is disposed before the target is bound to the new
                            // source.
                            b.Dispose();
                            opTarget.BindTo((VProperty)srcMember);
                        }
                    }
                    else if (srcMember is VEvent)
                    {
                        VMethod opTarget = b.TargetMember as VMethod;

                        if (opTarget != null && (b.SourceMember.Name == oldSrcName))
                        {
                            b.Dispose();
                            opTarget.BindTo((VEvent)srcMember);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// First tries to bind newTgtName from the binding that targeted oldTgtName. If no binding
        /// was made, the old property's value is copied through the property descriptors, and only
        /// when both names resolve.
        /// </summary>
        public static void ReBind(IVComponent newNode, [Localizable(false)]string newTgtName, IVComponent oldNode, [Localizable(false)]string oldTgtName, VBinding[] srcBindings)
        {
            if (newNode == null)
                return;

            bool bound = ReBind
                (
                    newNode.Properties.Cast<PropertyDescriptor>().Where(pd => pd is VPropertyDescriptor).Cast<VPropertyDescriptor>(),
                    newTgtName,
                    oldTgtName,
                    srcBindings
                );

            if (!bound)
            {
                var pdo = oldNode.Properties[oldTgtName];
                var pdn = newNode.Properties[newTgtName];

                if (pdo != null && pdn != null)
                {
                    pdn.SetValue(newNode, pdo.GetValue(oldNode));
                }
            }
        }

        /// <summary>
        /// Only event bindings are moved: the first binding on oldTgtName must be a VEventBinding,
        /// and the method named newTgtName is bound to its source event.
        /// </summary>
        public static void ReBindMethod(IVComponent c, string newTgtName, string oldTgtName, VBinding[] srcBindings)
        {
            if (c == null)
                return;

            var b = srcBindings.Where(b2 => b2.TargetMember.Name == oldTgtName).FirstOrDefault() as VEventBinding;
            if (b == null)
                return;

            var d = c.Methods.Cast<VMethod>().Where(m => m.Name == newTgtName).FirstOrDefault();
            if (d == null)
                return;

            d.BindTo(b.SourceMember as VEvent);
        }


        [Localizable(false)]
        public static void ReBind(PropertyGroup pg, string newTgtName, string oldTgtName, VBinding[] srcBindings)
        {
            if (pg == null)
                return;

            ReBind(pg.Properties, newTgtName, oldTgtName, srcBindings);
        }

        /// <summary>
        /// Descriptors are matched by DisplayName, not by Name. Returns true only when a binding
        /// was actually made, which tells the caller whether to fall back to copying the value.
        /// </summary>
        public static bool ReBind(IEnumerable<VPropertyDescriptor> properties, string newTgtName, string oldTgtName, VBinding[] srcBindings)
        {
            if (srcBindings == null || srcBindings.Length == 0)
                return false;

            if (properties == null)
                return false;

            var b = srcBindings.Where(b2 => b2.TargetMember.Name == oldTgtName).FirstOrDefault();
            if (b == null)
                return false;

            var d = properties.Where(p => p.DisplayName == newTgtName).FirstOrDefault();
            if (d == null)
                return false;

            if (d is VPropertyDescriptor pd)
            {
                pd.VProperty.BindTo(b.SourceMember as VProperty);
                return true;
            }

            return false;
        }
    }

    [MetaData()]
    public class VComponentAliasBase
    {

    }

    /// <summary>
    /// Alias that creates a C for a site and name. Subclasses can override OnInstanceCreated to
    /// adjust each new instance before it is returned.
    /// </summary>
    [MetaData()]
    public class VComponentAlias<C> : VComponentAliasBase, IComponentAlias
        where C : VComponent
    {
        Type IComponentAlias.OriginalType => typeof(C);

        IVComponent IComponentAlias.CreateInstance(VSite site, string name) => CreateInstance(site, name);

        protected virtual C CreateInstance(VSite site, string name)
        {
            // C needs a public constructor taking a site and a name; without one, Activator
            // throws.
            var c = (C)Activator.CreateInstance(typeof(C), site, name);

            OnInstanceCreated(c);

            return c;
        }

        protected virtual void OnInstanceCreated(C c)
        {

        }
    }
}
