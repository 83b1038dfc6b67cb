/*
 * Holds an editable palette of two to sixteen colors plus an interpolation mode and presents it to
 * property-grid style editors. The palette lives in a fixed sixteen-slot array, and only the first
 * numColors entries count for equality, serialization and the properties exposed through the
 * custom type descriptor. Changing the count through NumColors, directly or via IncreaseColors,
 * DecreaseColors or FromColorMap, raises ModelChanged so an editor can re-query GetProperties and
 * show or hide Color01 to Color16. The object is also the comparer that orders those properties by
 * name.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Runtime.Serialization;
using Zalrafen.Kernel.IO;
using DisplayName = System.ComponentModel.DisplayNameAttribute;
using Description = System.ComponentModel.DescriptionAttribute;

namespace Zalrafen.ImageProc.FNG
{
#pragma warning disable 1591
    public class SimpleColorMap : ICustomTypeDescriptor, System.Collections.IComparer, ICloneable, IVSerializable
    {
        /// <summary>
        /// Always sixteen slots whatever numColors is; entries at or beyond numColors keep their
        /// values but are ignored by Equals, Serialize and the property filter, so lowering and
        /// then raising the count brings the old colors back.
        /// </summary>
        internal Color[] colors = new Color[16];
        /// <summary>
        /// Count of colors in use; the NumColors setter keeps it between 2 and 16, but Deserialize
        /// assigns it without that clamp.
        /// </summary>
        internal int numColors = 2;

        internal ColorInterpolation interp = ColorInterpolation.Linear;

        public SimpleColorMap()
        {
            // Slot 0 starts black and the other fifteen white, matching the DefaultValue
            // attributes on Color01 to Color16.
            for (int i = 0; i < colors.Length; i++)
                colors[i] = i == 0 ? Color.Black : Color.White;
        }

        public override string ToString()
        {
            return "Color Map";
        }

        public override int GetHashCode()
        {
            // Equal maps always share numColors, so hashing on the count alone stays consistent
            // with Equals.
            return numColors;
        }

        public override bool Equals(object obj)
        {
            SimpleColorMap scm = obj as SimpleColorMap;
            // Maps that differ only in unused slots beyond numColors still compare equal.
            if (scm == null || scm.numColors != numColors || scm.interp != interp)
                return false;
            for (int i = 0; i < numColors; i++)
                if (scm.colors[i] != colors[i])
                    return false;
            return true;
        }

        #region ICloneable Members
        object ICloneable.Clone()
        {
            return Clone();
        }

        public SimpleColorMap Clone()
        {
            SimpleColorMap s = new SimpleColorMap();
            // Color is a struct, so cloning the array copies the color values and the two maps can
            // then be edited independently; ModelChanged handlers are not carried over to the
            // copy.
            s.colors = (Color[])colors.Clone();
            s.numColors = numColors;
            s.interp = interp;
            return s;
        }
        #endregion

        public ColorMap GetColorMap()
        {
            return new ColorMap("Custom", colors, numColors);
        }

        public bool FromColorMap(ColorMap cm)
        {
            // Maps with fewer than 2 or more than 16 entries are rejected with false and leave
            // this map untouched.
            if (cm != null && cm.Count >= 2 && cm.Count <= 16)
            {
                for (int i = 0; i < cm.Count; i++)
                    colors[i] = cm[i].Color;

                // Set through the property after the colors are copied, so ModelChanged fires only
                // when the count differs; a map of the same size updates the colors without an
                // event.
                NumColors = cm.Count;
                return true;
            }
            return false;
        }

        [Browsable(false)]
        public int NumColors
        {
            get { return numColors; }
            set
            {
                // Out-of-range values are clamped, not rejected: 20 becomes 16 and 1 becomes 2, so
                // IncreaseColors at 16 or DecreaseColors at 2 changes nothing and raises no event.
                if (value < 2) value = 2; else if (value > 16) value = 16;
                if (value != numColors)
                {
                    this.numColors = value;
                    if (ModelChanged != null)
                        ModelChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Unlike NumColors, setting this raises no ModelChanged event.
        /// </summary>
        [Category("Color")]
        public ColorInterpolation Interpolation { get { return interp; } set { interp = value; } }

        public void IncreaseColors()
        {
            NumColors++;
        }

        public void DecreaseColors()
        {
            NumColors--;
        }

        #region Properties

        /// <summary>
        /// Each ColorNN property maps to slot NN minus one; GetProperties parses the two-digit
        /// suffix to hide unused slots, and the zero padding keeps name sorting in numeric order,
        /// so renaming these affects both.
        /// </summary>
        [Zalrafen.Kernel.CModel.Sort(1, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "Black")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color01 { get { return colors[0]; } set { colors[0] = value; } }

        [Zalrafen.Kernel.CModel.Sort(2, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color02 { get { return colors[1]; } set { colors[1] = value; } }

        [Zalrafen.Kernel.CModel.Sort(3, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color03 { get { return colors[2]; } set { colors[2] = value; } }

        [Zalrafen.Kernel.CModel.Sort(4, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color04 { get { return colors[3]; } set { colors[3] = value; } }
        [Zalrafen.Kernel.CModel.Sort(5, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color05 { get { return colors[4]; } set { colors[4] = value; } }

        [Zalrafen.Kernel.CModel.Sort(6, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color06 { get { return colors[5]; } set { colors[5] = value; } }

        [Zalrafen.Kernel.CModel.Sort(7, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color07 { get { return colors[6]; } set { colors[6] = value; } }

        [Zalrafen.Kernel.CModel.Sort(8, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color08 { get { return colors[7]; } set { colors[7] = value; } }

        [Zalrafen.Kernel.CModel.Sort(9, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color09 { get { return colors[8]; } set { colors[8] = value; } }

        [Zalrafen.Kernel.CModel.Sort(10, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color10 { get { return colors[9]; } set { colors[9] = value; } }

        [Zalrafen.Kernel.CModel.Sort(11, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color11 { get { return colors[10]; } set { colors[10] = value; } }

        [Zalrafen.Kernel.CModel.Sort(12, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color12 { get { return colors[11]; } set { colors[11] = value; } }

        [Zalrafen.Kernel.CModel.Sort(13, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color13 { get { return colors[12]; } set { colors[12] = value; } }

        [Zalrafen.Kernel.CModel.Sort(14, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color14 { get { return colors[13]; } set { colors[13] = value; } }

        [Zalrafen.Kernel.CModel.Sort(15, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color15 { get { return colors[14]; } set { colors[14] = value; } }

        [Zalrafen.Kernel.CModel.Sort(16, 0)]
        [Zalrafen.Kernel.CModel.VCategory("Color")]
        [DefaultValue(typeof(Color), "White")]
        [Zalrafen.Kernel.CModel.WithAlpha(true)]
        public Color Color16 { get { return colors[15]; } set { colors[15] = value; } }
        #endregion

        /// <summary>
        /// Raised only by the NumColors setter, and only when the clamped count actually changes.
        /// </summary>
        public event EventHandler ModelChanged;

        #region ICustomTypeDescriptor Members
        /// <summary>
        /// The true flag in these TypeDescriptor calls skips custom type description for this
        /// object, so they return default metadata instead of calling back into these methods.
        /// </summary>
        TypeConverter ICustomTypeDescriptor.GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        string ICustomTypeDescriptor.GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
        {
            return this;
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes()
        {
            return TypeDescriptor.GetAttributes(this, true);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            // Starts from the default property set, then drops each ColorNN whose slot is unused.
            PropertyDescriptorCollection coll1 = TypeDescriptor.GetProperties(this, attributes, true);
            PropertyDescriptorCollection coll2 = new PropertyDescriptorCollection(new PropertyDescriptor[0]);
            foreach (PropertyDescriptor pd in coll1)
            {
                if (pd.Name.StartsWith("Color"))
                {
                    // Every property whose name starts with Color must end in a number, or
                    // int.Parse throws; with numColors 3, Color04 gives index 3 and is skipped
                    // while Color03 is kept.
                    int index = int.Parse(pd.Name.Substring(5)) - 1;
                    if (index >= this.numColors)
                        continue;
                }
                coll2.Add(pd);
            }
            // Sorting with this object as comparer orders by name, so Color02 comes before
            // Color10.
            return coll2.Sort(this);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            // A null attribute filter goes through the same slot-hiding path.
            return ((ICustomTypeDescriptor)this).GetProperties(null);
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        string ICustomTypeDescriptor.GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }
        #endregion

        #region IComparer Members
        int System.Collections.IComparer.Compare(object x, object y)
        {
            PropertyDescriptor p1 = x as PropertyDescriptor;
            PropertyDescriptor p2 = y as PropertyDescriptor;
            if (p1 == null || p2 == null)
                throw new ArgumentException();

            // Throws ArgumentException above if either argument is not a PropertyDescriptor.
            return p1.Name.CompareTo(p2.Name);
        }
        #endregion

        #region IVSerializable Members
        public void Serialize(ISerializer serializer, StreamingContext context)
        {
            // Layout is version 1, a count byte, an interpolation byte, then one ARGB Int32 per
            // used color; Deserialize reads in exactly this order, so for three colors two bytes
            // are followed by three Int32 values.
            serializer.WriteVersion(1);
            serializer.Write((byte)numColors);
            serializer.Write((byte)interp);
            for (int i = 0; i < numColors; i++)
                serializer.Write(colors[i].ToArgb());
        }

        public void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            deserializer.ReadVersion(1);
            // Assigned directly, bypassing the NumColors clamp and ModelChanged.
            numColors = deserializer.ReadByte();
            interp = (ColorInterpolation)deserializer.ReadByte();
            // A fresh array leaves the unread slots at the default Color value rather than the
            // white the constructor sets, so raising NumColors after loading exposes those default
            // entries.
            colors = new Color[16];
            for (int i = 0; i < numColors; i++)
                colors[i] = Color.FromArgb(deserializer.ReadInt32());
        }

        #endregion
    }
#pragma warning restore 1591
}
