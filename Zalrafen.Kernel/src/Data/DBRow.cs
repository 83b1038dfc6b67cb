/*
 * Publishes the cells of one row of a referenced data set through user-defined dynamic output
 * properties, each of which reads the column that has the same name. The custom-model interfaces
 * let an editor add typed outputs from the ITEM templates in propOutputItems and delete existing
 * dynamic properties through ITEM wrappers. On validation with input group A, the row index is
 * optionally wrapped, each dynamic property gets its cell converted to its own type, and DataValid
 * records whether any of them was filled. Dynamic properties are serialized after the fixed ones
 * and are recreated in OnDeserialization from late data stored under "CM".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using System.Runtime.Serialization;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Gfx;

namespace Zalrafen.Data
{
    [MetaData]
    public class DBRow : VComponent, ICustomModel3
    {
        #region Meta Data
        protected VDataSetProperty _DataSet;
        protected VInt32 _Row;
        protected VBoolean _RowWrap;

        protected VBoolean _DataValid;


        #endregion

        /// <summary>
        /// Cached by ValidateComponent2 just before FillProperties runs, because FillProperties
        /// reads rows and cells from this field rather than from the DataSet property.
        /// </summary>
        private DBDataSet dataSet;

        protected override BGroup InputGroups { get { return BGroup.A; } }

        /// <summary>
        /// The DataSet this component is referencing. Needs to refer a VDataSet or VDataTable.
        /// </summary>
        [VCategory("DataSet"), Sort(0, 0)]
        public DBDataSet DataSet
        {
            get { return _DataSet.Value; }
            set { _DataSet.SetValue(value); }
        }

        /// <summary>
        /// Index of the row to be accessed. Range 0 .. Rows-1.
        /// </summary>
        [VCategory("DataSet"), Sort(1, 0), DefaultValue(0)]
        public int Row
        {
            get { return _Row.Value; }
            set { _Row.SetValue(value); }
        }

        /// <summary>
        /// If switched on, Row index auto-wraps for row number >= Rows (or negative row which will wrap around from Rows-1)
        /// </summary>
        [VCategory("DataSet"), Sort(2, 0), DefaultValue(false)]
        public bool RowWrap
        {
            get { return _RowWrap.Value; }
            set { _RowWrap.SetValue(value); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Zalrafen.Data.DBRow"/> class.
        /// </summary>
        /// <param name="site">Belonging Zalrafen site.</param>
        public DBRow(VSite site, string name) : base(site, name)
        {
            _DataSet = new VDataSetProperty(BGroup.A, this, DBDataSet.Empty);
            _Row = new VInt32(BGroup.A, this, 0) { Favored = true};
            _RowWrap = new VBoolean(BGroup.A, this, false);
            _DataValid = new VBoolean(BGroup.a, this, false);
        }

        /// <summary>
        /// True if the component has valid data. Only checks if database or data set is valid, not if the row number is in the 
        /// valid row range.
        /// </summary>
        [VCategory("Data"), VBindable(VBindableSupport.Source)]
        public bool DataValid
        {
            get { return _DataValid.Value; }
        }

        #region Serialization and Cloning 
        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);

            serializer.WriteVersion(1);

            serializer.Write(_DataSet);
            serializer.Write(_Row);
            serializer.Write(_RowWrap);

            serializer.Write(_DataValid);

            // Each dynamic property is written as a true marker followed by its tag, and a single
            // false ends the list; Deserialize loops on these markers, so the order must stay the
            // same.
            foreach (PropertyDescriptor p in Properties)
            {
                VDynamicPropertyDescriptor d = p as VDynamicPropertyDescriptor;
                if (d != null)
                {
                    serializer.Write(true);
                    serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(d));
                }
            }
            serializer.Write(false);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);

            deserializer.ReadVersion(1);

            _DataSet = (VDataSetProperty)deserializer.ReadObject();
            _Row = (VInt32)deserializer.ReadObject();
            _RowWrap = (VBoolean)deserializer.ReadObject();

            _DataValid = (VBoolean)deserializer.ReadObject();


            // The tags are collected into a list registered as late data under "CM" rather than
            // turned into properties here; OnDeserialization creates the properties later.
            var cm = new List<VDynamicPropertyDescriptor.SerialisationTag>();
            deserializer.AddLateData(this, "CM", cm);
            while (deserializer.ReadBoolean())
                cm.Add((VDynamicPropertyDescriptor.SerialisationTag)deserializer.ReadObject());
        }

        /// <summary>
        /// Recreates each dynamic property from the stored tags; when no "CM" data exists for this
        /// component, no properties are added.
        /// </summary>
        protected override void OnDeserialization(object sender)
        {
            base.OnDeserialization(sender);

            List<VDynamicPropertyDescriptor.SerialisationTag> cm;
            if (((IDeserializer)sender).TryGetLateData(this, "CM", out cm))
                foreach (var t in cm)
                    Properties.Add(t.Create());
        }
        #endregion

        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                dataSet = DataSet;

                // DataValid becomes true only if the index is in range and at least one dynamic
                // property was set without throwing, so a component with no dynamic properties
                // always reports false.
                _DataValid.SetValue(FillProperties(_Row.Value, _RowWrap.Value));

                groups |= BGroup.a;
            }

            return groups;
        }

        /// <summary>
        /// Fill component dynamic properties with row values.  
        /// </summary>
        private bool FillProperties(int rowIndex, bool rowWrap)
        {
            int rows = dataSet.Rows;

            // adjust row index if rowWrap
            if (rowWrap)
            {
                // With zero rows the index is forced to 0, which is still out of range, so every
                // property is reset below.
                if (rows == 0)
                {
                    rowIndex = 0;
                }
                else if (rowIndex >= 0)
                {
                    // Example: with 5 rows, index 7 becomes 2.
                    rowIndex = rowIndex % rows;
                }
                else
                {
                    // C# remainder keeps the sign of the dividend, so adding rows first maps
                    // negatives into range: with 5 rows, -1 gives (5 + -1) % 5 = 4 and -5 gives (5
                    // + 0) % 5 = 0.
                    rowIndex = ((rows + (rowIndex % rows)) % rows);
                }
            }

            bool hasValidRow = false;

            foreach (PropertyDescriptor p in Properties)
            {
                try
                {
                    VDynamicPropertyDescriptor dynamicProperty = p as VDynamicPropertyDescriptor;
                    if (dynamicProperty != null)
                    {
                        // Without wrapping, an index outside 0 .. Rows-1 is not clamped; it falls
                        // through to the reset branch.
                        if (rowIndex >= 0 && rowIndex < rows)
                        {
                            // cast to property type
                            object val = VConvert.ChangeType(dataSet.Data[rowIndex][dynamicProperty.Name], dynamicProperty.PropertyType, CultureInfo.InvariantCulture);
                            dynamicProperty.SetValue(this, val);

                            hasValidRow = true;
                        }
                        else
                        {
                            // An out-of-range row resets the property to whatever VConvert makes
                            // of null for its type, and leaves hasValidRow false.
                            dynamicProperty.SetValue(this, VConvert.ChangeType(null, dynamicProperty.PropertyType));
                        }
                    }
                }
                catch
                {

                }
            }

            return hasValidRow;
        }

        #region Custom Model
        /// <summary>
        /// Only output properties can be added, which matches the output-only templates in
        /// propOutputItems.
        /// </summary>
        CustomModelTypes ICustomModel.CanAdd
        {
            get
            {
                return CustomModelTypes.PropertyOutput;
            }
        }

        CustomModelTypes ICustomModel.CanDelete
        {
            get
            {
                // Combines the input and output flags of the existing dynamic properties, so the
                // result stays None while there are none.
                CustomModelTypes ret = CustomModelTypes.None;
                foreach (PropertyDescriptor p in Properties)
                {
                    VDynamicPropertyDescriptor d = p as VDynamicPropertyDescriptor;
                    if (d != null)
                    {
                        if (d.IsInput)
                            ret |= CustomModelTypes.PropertyInput;
                        else
                            ret |= CustomModelTypes.PropertyOutput;
                        // Stops scanning early once both directions covered by PropertyMask have
                        // been found.
                        if ((ret & CustomModelTypes.PropertyMask) == CustomModelTypes.PropertyMask)
                            break;
                    }
                }

                return ret;
            }
        }

        /// <summary>
        /// Wraps each dynamic property whose direction was requested in an ITEM; a property that is
        /// both input and output can appear twice when both are requested.
        /// </summary>
        object[] ICustomModel.GetDeleteItems(CustomModelTypes forType)
        {
            ArrayList a = new ArrayList();

            if ((forType & CustomModelTypes.PropertyMask) != 0)
                foreach (PropertyDescriptor p in Properties)
                {
                    VDynamicPropertyDescriptor d = p as VDynamicPropertyDescriptor;
                    if (d != null)
                    {
                        if ((forType & CustomModelTypes.PropertyInput) != 0 && d.IsInput)
                            a.Add(new ITEM(d.VProperty));
                        if ((forType & CustomModelTypes.PropertyOutput) != 0 && d.IsOutput)
                            a.Add(new ITEM(d.VProperty));
                    }
                }

            return a.ToArray();
        }

        string ICustomModel3.GetAddLabel(out CustomModelTypes addTypes)
        {
            addTypes = CustomModelTypes.Outputs;
            return SR.CV_DataOutputs;
        }

        /// <summary>
        /// Finds the ITEM that wraps member m by scanning every deletable item; a null m or a
        /// member with no match returns null.
        /// </summary>
        object ICustomModel3.GetItem(IMember m)
        {
            if (m != null)
            {
                foreach (ITEM i in ((ICustomModel)this).GetDeleteItems(CustomModelTypes.All))
                    if (i.Property == m)
                        return i;
            }
            return null;
        }

        /// <summary>
        /// Returns the shared static template array itself for output requests, and null for any
        /// other request.
        /// </summary>
        object[] ICustomModel.GetAddItems(CustomModelTypes forType)
        {
            return
                ((forType & CustomModelTypes.PropertyOutput) != 0)
                ? propOutputItems
                : null;
        }

        bool ICustomModel.DeleteItem(object item)
        {
            ITEM i = item as ITEM;
            return i != null && i.Delete(this);
        }

        string ICustomModel.DefaultCategory { get { return "Data"; } }

        /// <summary>
        /// A null name is replaced by a unique member name built from the template title, for
        /// example "float". An item that is not an ITEM returns false and leaves both outs null.
        /// </summary>
        bool ICustomModel.AddItem(object item, string name, string cat, out IMember newInput, out IMember newOutput)
        {
            newInput = newOutput = null;

            ITEM ci = item as ITEM;
            if (ci != null)
                return ci.Add(this, name ?? CustomModelHelper.GetUniqueMemberName(this, item.ToString()), cat, out newInput, out newOutput);
            return false;
        }

        /// <summary>
        /// Holds five templates, one for each type that ITEM.Add handles; a template with any other
        /// type would make Add return false.
        /// </summary>
        private static ITEM[] propOutputItems = new[]
        {
            new ITEM("float", typeof(float) ) { Icon = "AppIcons.CustomModelEditor.ValueFloat"},
            new ITEM("double", typeof(double) ) { Icon = "AppIcons.CustomModelEditor.ValueDouble"},
            new ITEM("int", typeof(int) ) { Icon = "AppIcons.CustomModelEditor.ValueInteger"},
            new ITEM("bool", typeof(bool) ) { Icon = "AppIcons.CustomModelEditor.ValueBoolean"},
            new ITEM("string", typeof(string) ) { Icon = "AppIcons.CustomModelEditor.ValueString"}
        };


        /// <summary>
        /// Plays two roles: a template holding a title and a type to add, or a wrapper holding an
        /// existing VProperty to rename, recategorize or delete. Property, Name, TypeName and
        /// Category return null for templates.
        /// </summary>
        class ITEM : ICustomModelItem, ICustomModelItemDetails
        {
            private string title;
            private Type addType;
            private object delObject;

            public VProperty Property { get { return delObject as VProperty; } }

            public string TooltipText { get; set; }

            [Localizable(false)]
            public string Icon
            {
                get;
                set;
            }

            public bool CanChangeName
            {
                get
                {
                    return true;
                }
            }

            public string Name
            {
                get
                {
                    if (delObject is VProperty)
                        return ((VProperty)delObject).PropertyDescriptor.Name;
                    return null;
                }
                set
                {
                    // The name is trimmed, and a null or whitespace-only name is ignored, so the
                    // old name is kept.
                    value = value == null ? null : value.Trim();
                    if (!string.IsNullOrWhiteSpace(value))
                        (((VProperty)delObject).PropertyDescriptor as VDynamicPropertyDescriptor).SetName(value);
                }
            }

            public string TypeName
            {
                get
                {
                    if (delObject is VProperty)
                        return ((VProperty)delObject).PropertyDescriptor.PropertyType.Name;
                    return null;
                }
            }
            
            public bool CanChangeCategory { get { return false; } }

            public string Category
            {
                get
                {
                    if (delObject is VProperty)
                        return ((VProperty)delObject).PropertyDescriptor.Category;
                    return null;
                }
                set
                {
                    if (delObject is VProperty)
                        ((VDynamicPropertyDescriptor)((VProperty)delObject).PropertyDescriptor).SetCategory(value);
                }
            }


            public ITEM(VProperty p)
            {
                this.title = p.PropertyDescriptor.Name;
                this.delObject = p;
            }

            public ITEM([Localizable(false)] string title, Type type)
            {
                this.title = title;
                this.addType = type;
            }

            public override string ToString()
            {
                return title;
            }

            /// <summary>
            /// Creates an output property in group a with a zero, false or null initial value and
            /// registers it under the given name and category. newInput always stays null, and an
            /// unsupported type returns false without adding anything.
            /// </summary>
            public bool Add(DBRow row, string name, string category, out IMember newInput, out IMember newOutput)
            {
                newInput = null;
                newOutput = null;

                IMember m;
                if (addType == typeof(float))
                {
                    row.Properties.Add(new VDynamicPropertyDescriptor(name, category, false, (VProperty)(m = newOutput = new VSingle(BGroup.a, row, 0)), typeof(float)));
                    return true;
                }
                if (addType == typeof(double))
                {
                    row.Properties.Add(new VDynamicPropertyDescriptor(name, category, false, (VProperty)(m = newOutput = new VDouble(BGroup.a, row, 0)), typeof(double)));
                    return true;
                }
                if (addType == typeof(int))
                {
                    row.Properties.Add(new VDynamicPropertyDescriptor(name, category, false, (VProperty)(m = newOutput = new VInt32(BGroup.a, row, 0)), typeof(int)));
                    return true;
                }
                if (addType == typeof(bool))
                {
                    row.Properties.Add(new VDynamicPropertyDescriptor(name, category, false, (VProperty)(m = newOutput = new VBoolean(BGroup.a, row, false)), typeof(bool)));
                    return true;
                }
                if (addType == typeof(string))
                {
                    row.Properties.Add(new VDynamicPropertyDescriptor(name, category, false, (VProperty)(m = newOutput = new VString(BGroup.a, row, null)), typeof(string)));
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Removes the wrapped property's descriptor from the row, then disposes the property;
            /// templates hold no property and return false.
            /// </summary>
            public bool Delete(DBRow row)
            {
                if (delObject is VProperty)
                {
                    VProperty p = (VProperty)delObject;
                    VComponent.SaveRemoveProperty(row.Properties, p.PropertyDescriptor);
                    p.Dispose();
                    return true;
                }
                return false;
            }
        }
        #endregion
    }
}
