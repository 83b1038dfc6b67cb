/*
 * Defines a design-time node that holds pointer coordinates, a hit flag, a distance and bounding
 * options as V-properties, and lets users add named coordinate sets through the ICustomModel add
 * and delete calls. Adding a set creates three dynamic properties, nameX, nameY and nameHit, and
 * records them as a Pair in the pairs table under the bare name. Deleting looks the Pair up by
 * stripping "Hit" and disposes it, which removes all three properties. Serialization writes the
 * fixed fields, then one tag per dynamic property, then a null terminator; loading parks the tags
 * as late data, recreates them in OnDeserialization and rebuilds pairs. After a load, a final
 * callback logs a design-only warning that the node is no longer functional.
 */
using System;
using System.ComponentModel;
using System.Collections;   

using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using System.Runtime.Serialization;

namespace Zalrafen.Basics
{
    [MetaData]
    public class VHitTest : VComponent, IManagedCategories, IMeshTester, IValueGenerator, ICustomModel, IFinalDeserializationCallback
    {
        #region Constructor

        /// <summary>
        /// Every V-property is created with this node as owner, each with a group and a starting
        /// value that matches the DefaultValue attribute on its public property.
        /// </summary>
        public VHitTest(VSite site, string name) : base(site, name)
        {
            // This node is passed both as owner and as the controller's value, so Tester returns
            // the node itself; Deserialize restores the same link through SetValueByOwner.
            _Tester = new VController<IMeshTester>(BGroup.a, this, this);
            _Hit = new VBoolean(BGroup.a, this, false);
            _Bounding = new VInt32(BGroup.A, this, (int)BoundingTest.Box);

            _SubsetSensitive  = new VBoolean(BGroup.A, this, false);

            _PointerX = new VSingle(BGroup.A, this, 0.0f);
            _PointerY = new VSingle(BGroup.A, this, 0.0f);
            // The -1 start value agrees with DefaultValue(-1.0f) on Distance.
            _Distance = new VSingle(BGroup.b, this, -1.0f);
            _Origin = new VInt32(BGroup.A, this, (int)VHitTestOrigin.TopLeft);
            _InPixels = new VBoolean(BGroup.A, this, true);

            _OnPointerEnter = new VStaticEvent(BGroup.a, this, "OnPointerEnter", "Events",
                "Occurs when Pointer enters geometry", "*");

            _OnPointerLeave = new VStaticEvent(BGroup.a, this, "OnPointerLeave", "Events",
                "Occurs when Pointer leaves geometry", "*");

            // The table starts empty here and is rebuilt from scratch in OnDeserialization, so it
            // never survives serialization on its own.
            pairs = new Hashtable();
        }

        #endregion

        #region Serialization

        /// <summary>
        /// The write order must match Deserialize field for field, because ReadObject is positional
        /// and each result is cast straight to its expected type.
        /// </summary>
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion((byte)3);
            serializer.Write(_Tester);
            serializer.Write(_Hit);
            serializer.Write(_Bounding);
            serializer.Write(_OnPointerEnter);
            serializer.Write(_OnPointerLeave);
            serializer.Write(_SubsetSensitive);

            serializer.Write(_PointerX);
            serializer.Write(_PointerY);
            serializer.Write(_Distance);
            serializer.Write(_Origin);
            serializer.Write(_InPixels);

            // Only VDynamicPropertyDescriptor entries are written here; these are the X, Y and Hit
            // properties created by ITEM.Add.
            foreach(PropertyDescriptor d in Properties)
            {
                VDynamicPropertyDescriptor cm = d as VDynamicPropertyDescriptor;
                if (cm != null)
                    serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(cm));
            }

            // The null ends the variable-length tag list, and the read loop in Deserialize stops
            // on it; without it the loop would go on consuming whatever follows.
            serializer.WriteNull();
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion((byte)3);
            _Tester = (VController<IMeshTester>)deserializer.ReadObject();
            // The freshly read controller is bound back to this node, as the constructor does.
            _Tester.SetValueByOwner(this);
            _Hit = (VBoolean)deserializer.ReadObject();
            _Bounding = (VInt32)deserializer.ReadObject();
            _OnPointerEnter = (VStaticEvent)deserializer.ReadObject();
            _OnPointerLeave = (VStaticEvent)deserializer.ReadObject();
            _SubsetSensitive = (VBoolean)deserializer.ReadObject();

            _PointerX  = (VSingle)deserializer.ReadObject();
            _PointerY  = (VSingle)deserializer.ReadObject();
            _Distance  = (VSingle)deserializer.ReadObject();
            _Origin    = (VInt32)deserializer.ReadObject();
            _InPixels = (VBoolean)deserializer.ReadObject();

            System.Collections.Generic.List<VDynamicPropertyDescriptor.SerialisationTag> tags = new System.Collections.Generic.List<VDynamicPropertyDescriptor.SerialisationTag>();
            VDynamicPropertyDescriptor.SerialisationTag tag;
            // Tags are read until the null written by Serialize; for example, two sets "A" and "B"
            // give six tags and then the null.
            while ((tag = (VDynamicPropertyDescriptor.SerialisationTag)deserializer.ReadObject()) != null)
                tags.Add(tag);


            // The tags are stored as late data keyed by this instance and "CM", and are only
            // turned into descriptors in OnDeserialization.
            deserializer.AddLateData(this, "CM", tags);
            // The flag is keyed by the type rather than the instance, so it is shared by all
            // VHitTest nodes read by the same deserializer.
            deserializer.AddLateData(typeof(VHitTest), "deprecated", true);
        }

        /// <summary>
        /// Descriptors must be recreated before the pair scan below, because that scan finds sets
        /// only through the Properties collection.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            System.Collections.Generic.List<VDynamicPropertyDescriptor.SerialisationTag> def;
            if (((IDeserializer)sender).TryGetLateData(this, "CM", out def))
                foreach (VDynamicPropertyDescriptor.SerialisationTag t in def)
                {
                    VDynamicPropertyDescriptor d = t.Create();
                    Properties.Add(d);
                }

            pairs = new Hashtable();
            // Only dynamic properties whose names end in "Hit" start a set; for example
            // "TargetHit" gives "Target", which then needs both "TargetX" and "TargetY" to be
            // present as dynamic descriptors, otherwise no Pair is made.
            foreach(PropertyDescriptor p in Properties)
                if (!(p is VDynamicPropertyDescriptor) || !p.Name.EndsWith("Hit"))
                   continue; 
                else
                {
                    string name = p.Name;
                    name = name.Substring(0, name.Length-3);

                    VDynamicPropertyDescriptor pdx = Properties[name+"X"] as VDynamicPropertyDescriptor;
                    VDynamicPropertyDescriptor pdy = Properties[name+"Y"] as VDynamicPropertyDescriptor;
                    // The casts take for granted that X and Y carry VSingle values and Hit carries
                    // a VBoolean, which is what ITEM.Add creates.
                    if (pdx != null && pdy != null) AddPair(new Pair(name, (VSingle)pdx.VProperty, (VSingle)pdy.VProperty, (VBoolean)((VDynamicPropertyDescriptor)p).VProperty));
                }
        }

        /// <summary>
        /// The flag is only set by Deserialize, so a newly created node logs nothing; a loaded one
        /// logs the warning with a design-only popup.
        /// </summary>
        void IFinalDeserializationCallback.OnDeserialization(object sender, StreamingContext context)
        {
            IDeserializer deserializer = sender as IDeserializer;
            bool l_Deprecated;
            if (deserializer != null && deserializer.TryGetLateData(typeof(VHitTest), "deprecated", out l_Deprecated))
            {
                VLog.Warning(this, "HitTest node has been finally removed from Zalrafen and is not functional anymore", VPopup.DesignOnly);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Read-only and bindable as a source; it exposes the controller's value, which is this
        /// node.
        /// </summary>
        [VBindable(VBindableSupport.Source)]
        [VCategory("Tester")]
        public IMeshTester Tester
        {
            get { return _Tester.Value;}
        }

        [VCategory("Pointer")]
        [DefaultValue(false)]
        [VBindable(VBindableSupport.Source)]
        public bool Hit
        {
            get { return _Hit.Value; }
            set { _Hit.SetValue(value); }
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
        /// The enum is kept as an int in a VInt32 and cast back on every read.
        /// </summary>
        [VCategory("Bounding")]
        [DefaultValue(VHitTest.BoundingTest.Box)]
        public VHitTest.BoundingTest Bounding
        {
            get { return (VHitTest.BoundingTest)_Bounding.Value; }
            set { _Bounding.SetValue((int)value); }
        }

        [VCategory("Bounding")]
        [DefaultValue(false)] 
        public bool SubsetSensitive
        {
            get { return _SubsetSensitive.Value; }
            set { _SubsetSensitive.SetValue(value); }
        }

        [VCategory("Bounding")]
        [DefaultValue(VHitTestOrigin.TopLeft)]
        public VHitTestOrigin Origin
        {
            get { return (VHitTestOrigin)_Origin.Value; }
            set { _Origin.SetValue((int)value); }
        }

        [VCategory("Bounding")]
        [DefaultValue(true)]
        public bool InPixels
        {
            get { return _InPixels.Value; }
            set { _InPixels.SetValue(value); }
        }


        [DefaultValue(0.0f)]
        [VCategory("Pointer")]
        [Sort(1)]
        public float PointerX
        {
            get { return _PointerX.Value; }
            set { _PointerX.SetValue(value); }
        }

        [DefaultValue(0.0f)]
        [VCategory("Pointer")]
        [Sort(2)]
        public float PointerY
        {
            get { return _PointerY.Value; }
            set { _PointerY.SetValue(value); }
        }

        #endregion

        #region VHitTest Implementation

        /// <summary>
        /// Declares groups A and Z as this node's input groups.
        /// </summary>
        protected override BGroup InputGroups
        {
            get { return BGroup.A|BGroup.Z; }
        }

        [Localizable(false)]
        private static readonly string[] SORTED = { "Pointer", "Bounding" };

#pragma warning disable 1591
        /// <summary>
        /// Values start at 1 and are saved as ints through _Bounding, so renumbering them would
        /// change the meaning of stored data.
        /// </summary>
        public enum BoundingTest
        {
            Box = 1,
            Sphere = 2,
            Mesh = 3
        }
#pragma warning restore 1591

        #endregion

        #region Pairs

        /// <summary>
        /// Bundles the three V-properties of one named coordinate set so they can be removed
        /// together.
        /// </summary>
        private class Pair : IDisposable
        {
            string name;
            public string Name
            {
                get { return name; }
            }

            public VSingle X;
            public VSingle Y;
            public VBoolean HIT;

            public bool hit;

            public Pair(string name, VSingle X, VSingle Y, VBoolean HIT)
            {
                this.name = name;
                this.X = X;
                this.Y = Y;
                this.HIT = HIT;
                this.hit = false;
            }

            /// <summary>
            /// Each property's descriptor is taken out of its owner's property collection before
            /// the property is disposed, and each field is nulled, so a second Dispose call skips
            /// all three blocks.
            /// </summary>
            public void Dispose()
            {
                if (X != null)
                {
                    VComponent.SaveRemoveProperty(X.Owner.Properties, X.PropertyDescriptor);
                    X.Dispose();
                }
                X = null;
                if (Y != null)
                {
                    VComponent.SaveRemoveProperty(Y.Owner.Properties, Y.PropertyDescriptor);
                    Y.Dispose();
                }
                Y = null;
                if (HIT != null)
                {
                    VComponent.SaveRemoveProperty(HIT.Owner.Properties, HIT.PropertyDescriptor);
                    HIT.Dispose();
                }
                HIT = null;
            }
        }

        #endregion

        #region VProperties

        private VStaticEvent _OnPointerEnter;
        private VStaticEvent _OnPointerLeave;

        protected VController<IMeshTester>   _Tester;
        protected VBoolean _Hit;

        protected VSingle  _Distance;
        protected VInt32 _Bounding;
        protected VBoolean _SubsetSensitive;
        protected VInt32 _Origin;
        protected VBoolean _InPixels;

        protected VSingle _PointerX;
        protected VSingle _PointerY;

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

        /// <summary>
        /// Reports that categories can be sorted, using the order in SORTED; no category is
        /// collapsed by default.
        /// </summary>
        public bool CanSort { get { return true; } }

        public string[] GetSortedCats() { return SORTED; }
        public string[] GetDefaultCollapsed() { return null; }

        #endregion

        #region Serialisation

        /// <summary>
        /// Maps a set's bare name, without the X, Y or Hit suffix, to its Pair.
        /// </summary>
        Hashtable pairs;

        void AddPair(Pair p)
        {
            // The indexer replaces any entry that already has the same name, where Hashtable.Add
            // would throw.
            pairs[p.Name] = p;
        }

        void RemovePair(Pair p)
        {
            // Hashtable.Remove does nothing when the key is absent.
            pairs.Remove(p.Name);
        }

        #endregion

        #region ToString

        public override string ToString()
        {
            return "HitTest";
        }

        #endregion

        #region ICustomModel Members

        CustomModelTypes ICustomModel.CanAdd
        {
            get { return CustomModelTypes.PropertyInput; }
        }

        /// <summary>
        /// Deleting is offered only while at least one dynamic property exists; the loop stops at
        /// the first one found.
        /// </summary>
        CustomModelTypes ICustomModel.CanDelete
        {
            get 
            { 
                CustomModelTypes ret = CustomModelTypes.None;

                foreach(PropertyDescriptor p in Properties)
                    if (p is VDynamicPropertyDescriptor)
                    {
                        ret |= CustomModelTypes.PropertyInput;
                        break;
                    }

                return ret;
            }
        }

        /// <summary>
        /// Only "Hit" properties are listed, so each set shows up once rather than once per X, Y
        /// and Hit.
        /// </summary>
        object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
        {
            System.Collections.ArrayList children = new System.Collections.ArrayList();

            if ((forType & CustomModelTypes.PropertyInput) != 0)
            {
                foreach(PropertyDescriptor p in Properties)
                    if (p is VDynamicPropertyDescriptor && p.Name.EndsWith("Hit"))
                        children.Add(new ITEM(((VDynamicPropertyDescriptor)p).VProperty));
            }

            return children.ToArray();
        }

        /// <summary>
        /// The only add choice is one template item titled "Coordinate"; any other request type
        /// gets null.
        /// </summary>
        object[] ICustomModel.GetAddItems(CustomModelTypes forType)
        {
            if (forType == CustomModelTypes.PropertyInput)
                return new ITEM[] { new ITEM("Coordinate") };

            return null;
        }

        string ICustomModel.DefaultCategory
        {
            get { return "Pointer"; }
        }

        /// <summary>
        /// newInput and newOutput stay null even on success; the created properties are registered
        /// by ITEM.Add, and the out values are dropped here.
        /// </summary>
        bool ICustomModel.AddItem( object item, string name, string cat, out IMember newInput, out IMember newOutput)
        {
            newInput = null;
            newOutput = null;

            VSingle X, Y;
            VBoolean hit;
            ITEM ip = item as ITEM;

            return (ip != null && ip.Add(this, name, cat, out X, out Y, out hit));
        }

        bool ICustomModel.DeleteItem(object item)
        {
            ITEM ip = item as ITEM;
            return ip != null && ip.Delete(this);
        }

        /// <summary>
        /// Serves two roles: an add template built from a title, or a delete entry wrapping an
        /// existing Hit property; isAddItem tells them apart.
        /// </summary>
        private class ITEM : ICustomModelItem
        {
            bool isAddItem;
            string title;
            VProperty deleteHit;

            public bool CanChangeName
            {
                get { return false; }
            }

            /// <summary>
            /// Drops the last three characters of the Hit property's name, so "TargetHit" reads as
            /// "Target"; the setter ignores input, matching CanChangeName.
            /// </summary>
            public string Name
            {
                get 
                {
                    if (deleteHit != null)
                    {
                        string n = deleteHit.PropertyDescriptor.Name;
                        return n.Substring(0, n.Length-3);
                    }

                    return null;
                }
                set
                {
                }
            }

            public string TypeName
            {
                get { return null; }
            }

            public bool CanChangeCategory
            {
                get { return false; }
            }

            public string Category
            {
                get 
                {
                    if (deleteHit != null)
                        return deleteHit.PropertyDescriptor.Category;

                    return null;
                }
                set
                {
                }
            }

            public ITEM(string title)
            {
                this.isAddItem = true;
                this.title = title;
            }

            public ITEM(VProperty deleteHit)
            {
                this.isAddItem = false;
                this.deleteHit = deleteHit;
                // The title comes from Name, so the delete list shows the bare set name.
                this.title = Name;
            }

            public override string ToString()
            {
                return title;
            }

            /// <summary>
            /// Refuses delete-mode items and empty names, then checks for any clash with an
            /// existing X, Y or Hit name before creating anything, so a set is added whole or not
            /// at all.
            /// </summary>
            public bool Add(VHitTest hitTest, string name, string category, out VSingle x, out VSingle y, out VBoolean hit)
            {
                x = null;
                y = null;
                hit = null;

                // check if this item was sutable
                if (!isAddItem)
                    return false;

                // if no nice name was entered, do nothing
                if (name == null || name == "")
                    return false;

                // if a property with that name already exists, do nothing
                if (hitTest.Properties[name + "X"] != null)
                    return false;
          
                if (hitTest.Properties[name + "Y"] != null)
                    return false;
        
                if (hitTest.Properties[name + "Hit"] != null)
                    return false;

                // add x coordinate
                x = new VSingle(BGroup.A, hitTest, 0);
                VDynamicPropertyDescriptor pd = new VDynamicPropertyDescriptor(name + "X", category, true, x, typeof(float));
                hitTest.Properties.Add(pd);

                // add y coordinate
                y = new VSingle(BGroup.A, hitTest, 0);
                pd = new VDynamicPropertyDescriptor(name + "Y", category, true, y, typeof(float));
                hitTest.Properties.Add(pd);

                // add result property
                hit = new VBoolean(BGroup.A, hitTest, false);
                pd = new VDynamicPropertyDescriptor(name + "Hit", category, false, hit, typeof(bool));
                hitTest.Properties.Add(pd);

                // Recording the Pair is what lets Delete later find and dispose all three
                // properties.
                hitTest.AddPair(new Pair(name, x, y, hit));

                // Invalidates group A after the new properties are added.
                hitTest.Invalidate(BGroup.A);

                return true;
            }

            /// <summary>
            /// Returns true for any property named with a "Hit" suffix, even when no Pair is stored
            /// under the stripped name; in that case nothing is removed.
            /// </summary>
            public bool Delete(VHitTest hitTest)
            {
                // check if this item was sutable
                if (isAddItem)
                    return false;

                if (deleteHit != null)
                {
                    string name = deleteHit.PropertyDescriptor.Name;

                    if (name.EndsWith("Hit"))
                    {
                        name = name.Substring(0, name.Length-3);

                        Pair p = hitTest.pairs[name] as Pair;
                        if (p != null)
                        {
                            // The entry is dropped from the table first; Dispose then removes the
                            // three descriptors from the node's properties and disposes their
                            // values.
                            hitTest.RemovePair(p);
                            p.Dispose();
                        }

                        return true;
                    }
                }

                return false;
            }
        }

        #endregion
    }
}
