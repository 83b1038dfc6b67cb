/*
 * Provides a base for graph components that run a compiled expression whose parameters are
 * user-added dynamic input properties. The nested CM class lets an editor add, rename,
 * recategorise and delete those typed inputs, and each such edit clears lastExpr and invalidates
 * BGroup.A. During rendering a subclass calls GetResource; the resource manager, keyed by a PS
 * built from the method source, has RG queue the expression on one shared compiler and raise the
 * site's pending count, and RG.Compile later runs that queue. The resulting MethodInfo and error
 * message return through Method and ErrorMessage, which invalidate BGroup.B and pick the icon
 * variant. CM also writes the dynamic property list and rebuilds it in a late deserialization
 * step.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Reflection;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using System.ComponentModel;

namespace Zalrafen.Basics
{
    using Zalrafen.Kernel;
    using Zalrafen.Kernel.CModel;
    using Zalrafen.Kernel.Sys;
    using Zalrafen.Kernel.Gfx;
    using Zalrafen.Kernel.IO;
    using Zalrafen.Kernel.Tools;

    [MetaData]
    public abstract class ExpressionBase : VComponent, IExpression, IDynamicIcon, IManagedCategories, IDoNotOptimize
    {
        /// <summary>
        /// Category order reported by GetSortedCats; "Arguments" matches CM's DefaultCategory, so
        /// added parameters land in the second listed group.
        /// </summary>
        [Localizable(false)]
        private static string[] SORTED = new string[] { "Expression", "Arguments" };

        #region override Bgroups
        override protected BGroup InputGroups
        {
            get
            {
                // Both groups are reported as inputs, because parameter edits invalidate A and a
                // new compiled method invalidates B.
                return BGroup.A | BGroup.B;
            }
        }
        #endregion

        #region CTor
        public ExpressionBase(VSite site, string name)
            : base(site, name)
        {
        }
        #endregion

        #region IExpressionNode

        public virtual ExprParam[] Arguments
        {
            get
            {
                // Only dynamic descriptors marked as input become parameters, in the order of
                // Properties. GetDynamicArguments uses the same filter on the same collection, so
                // the i-th name and type here match the i-th value there while Properties is
                // unchanged.
                return
                    (from vpd in Properties.Cast<PropertyDescriptor>().Where(pd => pd is VDynamicPropertyDescriptor).Cast<VDynamicPropertyDescriptor>()
                     where vpd.IsInput
                     select
                       new ExprParam(vpd.PropertyType, vpd.Name)
                     ).ToArray();
            }
        }

        public virtual ExprParam Return
        {
            // Default is an empty parameter; subclasses with a real result type are expected to
            // override it, and PS reads Return.Type.Name to build its display text.
            get { return new ExprParam(); }
        }

        public virtual string ExprSource
        {
            // Returns null after any parameter add, rename or delete, since those clear lastExpr;
            // PS turns null into an empty string.
            get { return lastExpr; }
        }
        protected string lastExpr;

        public virtual MethodInfo Method
        {
            set
            {
                // Assigned before OnMethodChanged so an override already sees the new method, then
                // BGroup.B is invalidated so dependents pick up the change.
                methodInfo = value;
                OnMethodChanged();
                Invalidate(BGroup.B);
            }
        }
        protected MethodInfo methodInfo;

        /// <summary>
        /// Hook for subclasses; empty by default.
        /// </summary>
        protected virtual void OnMethodChanged()
        { }

        public string ErrorMessage
        {
            set { errorMessage = value; }
        }
        protected string errorMessage;

        #endregion

        #region IDynamicIcon Members

        public virtual Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // Icon variant 0 is used while no error is stored and variant 1 once any error text is
            // set, including an empty string.
            return classIconProvider.GetClassIcon(this.GetType(), this.errorMessage == null ? 0 : 1);

        }

        #endregion

        #region IManagedCategories Members

        public bool CanSort
        {
            // Always true, so the editor applies the SORTED order.
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            // Null leaves no category collapsed by default.
            return null;
        }

        public string[] GetSortedCats()
        {
            return SORTED;
        }

        #endregion

        #region Resources
        /// <summary>
        /// Kept between calls so GetResource can hand the previous resource back to the resource
        /// manager for reuse.
        /// </summary>
        VResExpression resExpression = null;

        #region RG

        /// <summary>
        /// Parameter set that keys the expression resource: two expressions with the same method
        /// source compare equal and can share one resource, while the display text plays no part in
        /// equality.
        /// </summary>
        public struct PS : IResourcePSName
        {
            public PS(IExpression expressionNode)
            {
                // Method source is produced from this node with index 0 and is the sole basis of
                // equality and hashing.
                MethodSource = Zalrafen.Kernel.Sys.Expressions.GetMethodSource(expressionNode, 0);

                // Display text shaped like "(Return type) => source"; for a Single return and
                // source "x*2" it becomes "(Single) => x*2", and a null source gives "(Single) =>
                // ".
                _toString = string.Format("({0}) => {1}", expressionNode.Return.Type.Name, expressionNode.ExprSource ?? "");
            }

            public string MethodSource;

            public override int GetHashCode()
            {
                // Must agree with Equals, so both depend only on MethodSource.
                return MethodSource.GetHashCode();
            }
            public override bool Equals(object obj)
            {
                if (!(obj is PS)) return false;
                return ((PS)obj).MethodSource == this.MethodSource;
            }
            public override string ToString()
            {
                return _toString;
            }
            private readonly string _toString;

            #region IResourcePSName Members

            public string GetResourcePSName()
            {
                return _toString;
            }

            #endregion
        }

        protected void GetResource(VRenderer renderer)
        {
            // Passes the previous resource for reuse, the shared generator and a fresh PS; after
            // this the new method and error are copied over, and setting Method invalidates
            // BGroup.B.
            resExpression = (VResExpression)renderer.ResourceManager.GetResource(this, resExpression, RG.Singleton, new PS(this));
            this.Method = resExpression.Method;
            this.ErrorMessage = resExpression.ErrorMessage;
        }

        public class RG : IResourceGenerator
        {
            /// <summary>
            /// One compiler instance for all nodes; every access to it, queuing in GenerateResource
            /// and compiling in Compile, takes a lock on it so the two never overlap across
            /// threads.
            /// </summary>
            private static Expressions expressionCompiler = new Expressions();
            public static bool Compile(VRenderer renderer, VSite callingSite)
            {
                // Returns false early when the site has nothing queued, skipping the lock;
                // otherwise the result is whatever the shared compiler reports for that site.
                if (callingSite.PendingExpressionsForCompile <= 0) return false;

                lock (expressionCompiler)
                {
                    return expressionCompiler.Compile(callingSite);
                }
            }

            /// <summary>
            /// Shared instance passed to the resource manager by GetResource.
            /// </summary>
            public static RG Singleton = new RG();

            #region IResourceGenerator Members

            public Zalrafen.Kernel.Tools.PerfMon.Token PerformanceToken
            {
                get { return VResourceManager.VResMiscToken; }
            }

            public MemoryPools ResourceMemoryPool
            {
                // Expression resources are accounted to the system memory pool.
                get { return MemoryPools.System; }
            }

            public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
            {
                // The parameter set always arrives as the PS built in GetResource; it is not read
                // further here.
                var pset = (PS)parameterSet;

                var res = reuse as VResExpression;
                // A reused VResExpression is refilled in place; otherwise a new one is created for
                // this manager.
                if (res == null) res = new VResExpression(manager);
                try
                {
                    // The creator is expected to implement IExpression; the resource reads the
                    // expression from it.
                    res.SetExpression(creator as IExpression);

                    lock (expressionCompiler)
                    {
                        // Compilation is only queued here; it runs later in RG.Compile, and the
                        // site's counter is raised inside the same lock so Compile sees a pending
                        // count that matches the queue.
                        expressionCompiler.RequestCompilation(res);

                        creator.Site.PendingExpressionsForCompile++;
                    }
                }
                catch (Exception ex)
                {
                    // Failures while setting or queuing are logged without a popup, and the
                    // resource is still returned so the caller always gets an object back.
                    VLog.Error(creator, string.Format(global::SR.E20840, ex.Message), VPopup.Never);
                }

                return res;
            }

            #endregion
        }
        #endregion

        protected object[] GetDynamicArguments()
        {
            // Values are read straight from each input property and come out in the same order as
            // the names in Arguments.
            return (
                from vpd in Properties.Cast<PropertyDescriptor>().Where(pd => pd is VDynamicPropertyDescriptor).Cast<VDynamicPropertyDescriptor>()
                where vpd.IsInput
                select vpd.VProperty.Value).ToArray();
        }
        #endregion

        /// <summary>
        /// Find out if this node can be optimized
        /// </summary>
        public OptimzationBanReason GetReason()
        {
            // Always returns Sender regardless of state, so these nodes are never treated as free
            // to optimise.
            return OptimzationBanReason.Sender;
        }

        /// <summary>
        /// Custom model that the editor uses to manage this node's parameter list; it holds the
        /// node and edits its Properties collection directly.
        /// </summary>
        protected class CM : ICustomModel3
        {
            private ExpressionBase exprBase;
            public CM(ExpressionBase exprBase)
            {
                this.exprBase = exprBase;
            }

            #region ICustomModel Members

            /// <summary>
            /// Only typed input properties can be added; there are no output or other item kinds.
            /// </summary>
            CustomModelTypes ICustomModel.CanAdd { get { return CustomModelTypes.PropertyInput; } }


            CustomModelTypes ICustomModel.CanDelete
            {
                get
                {
                    // Deletion is offered as soon as one dynamic input property exists; with none,
                    // None is returned.
                    foreach (var pd in exprBase.Properties)
                    {
                        var vpd = pd as VDynamicPropertyDescriptor;
                        if (vpd != null && vpd.IsInput) return CustomModelTypes.PropertyInput;
                    }
                    return CustomModelTypes.None;
                }
            }

            object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
            {
                var col = new ArrayList();
                // Builds one ITEM per dynamic input property, and only when the request includes
                // property bits and the input bit; any other request yields an empty array.
                if ((forType & CustomModelTypes.PropertyMask) != 0)
                    foreach (var pd in exprBase.Properties)
                    {
                        var vpd = pd as VDynamicPropertyDescriptor;
                        if (vpd != null && (forType & CustomModelTypes.PropertyInput) != 0 && vpd.IsInput) col.Add(new ITEM(vpd.VProperty));
                    }
                return col.ToArray();
            }

            /// <summary>
            /// Fixed catalogue offered for adding: five scalar types and their array forms, each
            /// marked as an input with its own editor icon.
            /// </summary>
            private static ITEM[] propInputItems = new ITEM[]
                {
					// input
					new ITEM(VComponent.GetTypeDisplayName(typeof(float)), typeof(float), true) { Icon = "AppIcons.CustomModelEditor.ValueFloat" },
					new ITEM(VComponent.GetTypeDisplayName(typeof(double)), typeof(double), true) { Icon = "AppIcons.CustomModelEditor.ValueDouble" },
					new ITEM(VComponent.GetTypeDisplayName(typeof(int)), typeof(int), true) { Icon = "AppIcons.CustomModelEditor.ValueInteger" },
					new ITEM(VComponent.GetTypeDisplayName(typeof(bool)), typeof(bool), true) { Icon = "AppIcons.CustomModelEditor.ValueBoolean" },
					new ITEM(VComponent.GetTypeDisplayName(typeof(string)), typeof(string), true) { Icon = "AppIcons.CustomModelEditor.ValueString" },

					// input array
					new ITEM(VComponent.GetTypeDisplayName(typeof(float[])), typeof(float[]), true) { Icon = "AppIcons.CustomModelEditor.ValueFloatArray" },
					new ITEM(VComponent.GetTypeDisplayName(typeof(double[])), typeof(double[]), true) { Icon = "AppIcons.CustomModelEditor.ValueDoubleArray" },
					new ITEM(VComponent.GetTypeDisplayName(typeof(int[])), typeof(int[]), true) { Icon = "AppIcons.CustomModelEditor.ValueIntegerArray" },
					new ITEM(VComponent.GetTypeDisplayName(typeof(bool[])), typeof(bool[]), true) { Icon = "AppIcons.CustomModelEditor.ValueBooleanArray" },
					new ITEM(VComponent.GetTypeDisplayName(typeof(string[])), typeof(string[]), true) { Icon = "AppIcons.CustomModelEditor.ValueStringArray" },
                };

            object[] ICustomModel.GetAddItems(CustomModelTypes forType)
            {
                // The same shared array is returned each time; requests without the input bit get
                // null.
                if ((forType & CustomModelTypes.PropertyInput) != 0) return propInputItems;
                return null;
            }

            bool ICustomModel.DeleteItem(object item)
            {
                var i = item as ITEM;
                // Non-ITEM objects and ITEMs that wrap no property are refused with false.
                return i != null && i.Delete(exprBase);
            }

            string ICustomModel.DefaultCategory { get { return "Arguments"; } }

            bool ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
            {
                newInput = null; newOutput = null;

                var i = item as ITEM;
                // A null name is replaced by the next free letter name from GetUniqueName before
                // validation in ITEM.Add.
                if (i != null) return i.Add(exprBase, name ?? GetUniqueName(), cat, out newInput, out newOutput);
                return false;
            }

            #endregion

            #region ICustomModel3 Members

            string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
            {
                // The add menu is labelled "Parameters" and covers input kinds only.
                addTypes = CustomModelTypes.Inputs;
                return "Parameters";
            }

            object ICustomModel3.GetItem(IMember m)
            {
                if (m != null)
                {
                    // Rebuilds the delete list and matches by reference, so an ITEM is found only
                    // for the exact property object passed in.
                    foreach (var item in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All).Cast<ITEM>().ToArray())
                    {
                        if ((object)item.Property == (object)m) return item;
                    }
                }
                return null;
            }

            #endregion

            private string GetUniqueName()
            {
                // Names from all dynamic descriptors, input or not, count as taken.
                var names = new HashSet<string>(exprBase.Properties.Cast<PropertyDescriptor>().Where(pd => pd is VDynamicPropertyDescriptor).Cast<VDynamicPropertyDescriptor>().Select(vpd => vpd.Name));
                // Tries A to Z, then A1 to Z1, then A2 and so on; with A and B taken it returns
                // "C", and with all 26 letters taken it returns "A1". The loop only ends by
                // returning a free name.
                for (int n = 0; ; n++)
                {
                    for (var c = 'A'; c <= 'Z'; c++)
                        if (names.Contains(c.ToString() + (n > 0 ? n.ToString() : ""))) continue;
                        else return c.ToString() + (n > 0 ? n.ToString() : "");
                }

            }

            /// <summary>
            /// An ITEM is either a catalogue entry (title, type, input flag) used for Add, or a
            /// wrapper around an existing property used for Delete and for the detail editor.
            /// </summary>
            [Localizable(false)]
            private class ITEM : ICustomModelItem, ICustomModelItemDetails
            {
                private string title;
                private Type addType;
                private bool isInput;
                /// <summary>
                /// Set only by the property constructor; catalogue entries leave it null, so Name,
                /// TypeName and Category return null for them.
                /// </summary>
                private object delObject;

                public VProperty Property { get { return delObject as VProperty; } }

                public string TooltipText { get;set; }
                public string Icon { get;set; }

                #region ICModelItemDetails Members

                public bool CanChangeName
                {
                    get { return true; }
                }

                public string Name
                {
                    get
                    {
                        if (delObject is VProperty) return ((VProperty)delObject).PropertyDescriptor.Name;
                        return null;
                    }
                    set
                    {
                        // Same name, null or whitespace is ignored silently; bad characters or a
                        // C# keyword throw, since the name must work as an identifier in the
                        // expression.
                        if (value != this.Name && !string.IsNullOrWhiteSpace(value))
                        {
                            if (!Remoting4.SceneModel.Validation.IsValidDataItemName(value))
                                throw new Exception("Invalid characters in name: " + value);
                            if (Remoting4.SceneModel.Validation.IsCSharpKeyword(value))
                                throw new Exception("Invalid name: " + value + " (reserved keyword)");

                            var owner = Property.Owner as ExpressionBase;

                            // May return an altered name if the requested one is already in use on
                            // the node.
                            value = CustomModelHelper.GetUniqueMemberName(owner, value);

                            ((VDynamicPropertyDescriptor)Property.PropertyDescriptor).SetName(value);
                            // The stored source no longer matches the renamed parameter, so it is
                            // cleared and BGroup.A invalidated.
                            owner.lastExpr = null;
                            owner.Invalidate(BGroup.A);
                        }
                    }
                }

                public string TypeName
                {
                    get
                    {
                        if (delObject is VProperty) return ((VProperty)delObject).PropertyDescriptor.PropertyType.Name;
                        return null;
                    }
                }

                public bool CanChangeCategory
                {
                    get { return true; }
                }

                public string Category
                {
                    get
                    {
                        if (delObject is VProperty) return ((VProperty)delObject).PropertyDescriptor.Category;
                        return null;
                    }
                    set
                    {
                        // Catalogue entries have no property, so setting a category on them does
                        // nothing.
                        if (delObject is VProperty)
                        {
                            ((VDynamicPropertyDescriptor)((VProperty)delObject).PropertyDescriptor).SetCategory(value);
                        }
                    }
                }

                #endregion

                public ITEM(VProperty p)
                {
                    this.title = p.PropertyDescriptor.Name;
                    this.delObject = p;
                }
                public ITEM(string title, Type type, bool isInput)
                {
                    this.title = title;
                    this.isInput = isInput;
                    this.addType = type;
                }

                public override string ToString()
                {
                    return title;
                }

                /// <summary>
                /// Creates a new dynamic property of the catalogued type with its default value
                /// (zero, false, null for string, empty array for array types) and reports it
                /// through the out parameters.
                /// </summary>
                public bool Add(ExpressionBase expr, string name, string category, out IMember newInput, out IMember newOutput)
                {
                    newInput = null;
                    newOutput = null;
                    VProperty newprop = null;

                    try
                    {
                        // Any validation failure is rethrown as an ArgumentException carrying the
                        // name, dropping the original exception.
                        Zalrafen.Remoting4.SceneModel.Validation.ValidateName(name);
                    }
                    catch
                    {
                        throw new ArgumentException(global::SR.E20002, name);
                    }

                    // Cached lookups are cleared before the name indexer is queried, so the
                    // duplicate check runs against the collection as it is now.
                    VComponent.ClearCachedFoundProperties(expr.Properties);
                    var pd = expr.Properties[name];
                    // A name already in the collection is refused with an exception rather than
                    // renamed, unlike the Name setter.
                    if (pd != null && expr.Properties.Contains(pd)) throw new ArgumentException(global::SR.E20003, name);

                    try
                    {
                        if (addType == typeof(float))
                        {
                            // The value is registered in BGroup.A for inputs and BGroup.B
                            // otherwise; each branch then clears lastExpr and invalidates A
                            // because the parameter list changed.
                            expr.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, (newprop = new VSingle(isInput ? BGroup.A : BGroup.B, expr, default(float))), typeof(float)));
                            expr.lastExpr = null;
                            expr.Invalidate(BGroup.A);
                            return true;
                        }
                        else if (addType == typeof(double))
                        {
                            expr.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, (newprop = new VDouble(isInput ? BGroup.A : BGroup.B, expr, default(double))), typeof(double)));
                            expr.lastExpr = null;
                            expr.Invalidate(BGroup.A);
                            return true;
                        }
                        else if (addType == typeof(int))
                        {
                            expr.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, (newprop = new VInt32(isInput ? BGroup.A : BGroup.B, expr, default(int))), typeof(int)));
                            expr.lastExpr = null;
                            expr.Invalidate(BGroup.A);
                            return true;
                        }
                        else if (addType == typeof(bool))
                        {
                            expr.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, (newprop = new VBoolean(isInput ? BGroup.A : BGroup.B, expr, default(bool))), typeof(bool)));
                            expr.lastExpr = null;
                            expr.Invalidate(BGroup.A);
                            return true;
                        }
                        else if (addType == typeof(string))
                        {
                            expr.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, (newprop = new VString(isInput ? BGroup.A : BGroup.B, expr, default(string))), typeof(string)));
                            expr.lastExpr = null;
                            expr.Invalidate(BGroup.A);
                            return true;
                        }
                        // array
                        else if (addType == typeof(float[]))
                        {
                            expr.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, (newprop = new VArray<float>(isInput ? BGroup.A : BGroup.B, expr, new float[0])), typeof(float[])));
                            expr.lastExpr = null;
                            expr.Invalidate(BGroup.A);
                            return true;
                        }
                        else if (addType == typeof(double[]))
                        {
                            expr.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, (newprop = new VArray<double>(isInput ? BGroup.A : BGroup.B, expr, new double[0])), typeof(double[])));
                            expr.lastExpr = null;
                            expr.Invalidate(BGroup.A);
                            return true;
                        }
                        else if (addType == typeof(int[]))
                        {
                            expr.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, (newprop = new VArray<int>(isInput ? BGroup.A : BGroup.B, expr, new int[0])), typeof(int[])));
                            expr.lastExpr = null;
                            expr.Invalidate(BGroup.A);
                            return true;
                        }
                        else if (addType == typeof(bool[]))
                        {
                            expr.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, (newprop = new VArray<bool>(isInput ? BGroup.A : BGroup.B, expr, new bool[0])), typeof(bool[])));
                            expr.lastExpr = null;
                            expr.Invalidate(BGroup.A);
                            return true;
                        }
                        else if (addType == typeof(string[]))
                        {
                            expr.Properties.Add(new VDynamicPropertyDescriptor(name, category, isInput, (newprop = new VArray<string>(isInput ? BGroup.A : BGroup.B, expr, new string[0])), typeof(string[])));
                            expr.lastExpr = null;
                            expr.Invalidate(BGroup.A);
                            return true;
                        }
                    }
                    finally
                    {
                        // Runs on success and on exceptions alike, so the out parameter matching
                        // the input flag holds the new property, or null if it was never created.
                        if (isInput) newInput = newprop; else newOutput = newprop;
                    }

                    // Reached only when the type is not one of the ten catalogued types; nothing
                    // is added and both out values stay null.
                    return false;
                }

                public bool Delete(ExpressionBase expr)
                {
                    if (delObject is VProperty)
                    {
                        var p = (VProperty)delObject;
                        // The descriptor is removed first and the value disposed afterwards, then
                        // the source is cleared and BGroup.A invalidated as for a rename.
                        VComponent.SaveRemoveProperty(expr.Properties, p.PropertyDescriptor);
                        p.Dispose();
                        expr.lastExpr = null;
                        expr.Invalidate(BGroup.A);
                        return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Writes a true flag and a tag for every dynamic descriptor, inputs or not, then a
            /// single false as terminator; Deserialize reads exactly this layout.
            /// </summary>
            public void Serialize(ISerializer serializer, StreamingContext context)
            {
                foreach (var pd in exprBase.Properties)
                {
                    var vpd = pd as VDynamicPropertyDescriptor;
                    if (vpd != null)
                    {
                        serializer.Write(true);
                        serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(vpd));
                    }
                }
                serializer.Write(false);
            }

            public static void Deserialize(ExpressionBase exprBase, IDeserializer deserializer, StreamingContext context)
            {
                var list = new List<VDynamicPropertyDescriptor.SerialisationTag>();
                // Reads tags until the false terminator; the count is not stored, so a missing
                // terminator would keep reading.
                while (deserializer.ReadBoolean())
                {
                    list.Add((VDynamicPropertyDescriptor.SerialisationTag)deserializer.ReadObject());
                }
                // Descriptors are not added yet: the tags are stored as late data under "cm" for
                // this node and applied in OnDeserialization, which must run after this call.
                deserializer.AddLateData(exprBase, "cm", list.ToArray());
            }

            public void OnDeserialization(IDeserializer deserializer)
            {
                VDynamicPropertyDescriptor.SerialisationTag[] list;
                // If no late data was stored for this node, nothing is added; otherwise each tag
                // recreates one descriptor in the order it was written.
                if (deserializer.TryGetLateData(exprBase, "cm", out list))
                {
                    foreach (var item in list)
                    {
                        exprBase.Properties.Add(item.Create());
                    }
                }
            }
        }
    }
}
