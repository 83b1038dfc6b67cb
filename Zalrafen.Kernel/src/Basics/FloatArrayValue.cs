/*
 * Assembles a fixed number of single-float properties into one float array output. The constructor
 * makes one property per element in group A and one descriptor per element named "Value01" upward,
 * while the array itself sits in group a. When group A is dirty, ValidateComponent2 copies the
 * element values into a new array. ValuesEqual compares each value with a private snapshot.
 * Serialize writes the array, the properties and one tag per descriptor. Deserialize parks the
 * tags in _deser, and OnDeserialization later turns them into descriptors, so the two calls must
 * run in that order.
 */
using System;

using System.Runtime.Serialization;
using System.ComponentModel;

using Zalrafen.Kernel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.IO;


namespace Zalrafen.Basics
{
    [VToolBoxItem("Float Array", "Float Array", "Icons.Value.png", "Zalrafen.Designer",
     BaseItem = typeof(BaseValue), ParentItem = typeof(BaseValue))]
    [Kernel.CModel.VCategory("Logic")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [ClassIcon("Icons.Value.png", "Zalrafen.Designer")]
    [Zalrafen.Kernel.CModel.Creator("Zalrafen.Designer.Wizards.FloatArrayCreator, Zalrafen.Designer", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer")]
    [VDynamicHelp("5b152dac-8735-31fd-43eb-ecf12f99d9ce")]
    public class FloatArrayValue : BaseValue
    {

        /// <summary>
        /// One element per array slot; its length sets the length of the array built in
        /// ValidateComponent2.
        /// </summary>
        private VSingle[] properties;
        /// <summary>
        /// Descriptor i exposes properties[i]; may be null when serialized, which writes a count of
        /// 0.
        /// </summary>
        VDynamicPropertyDescriptor[] pds;


        protected Kernel.CModel.VSingleArray _Array;

        protected override BGroup InputGroups
        {
            get { return BGroup.A; }
        }

        /// <summary>
        /// Kept as a copy, so changes made in place to the array from _Array.Value cannot alter the
        /// snapshot.
        /// </summary>
        private float[] prevValue;

        /// <summary>
        /// Compares the array with the one seen at the last call and keeps it for the next one, so
        /// the first call reports a change.
        /// </summary>
        protected override bool ValuesEqual()
        {
            float[] v = _Array.Value;
            // A null value on either side counts as a change, so a value that stays null reports a
            // change on every call.
            if (prevValue != null && v != null && CompareValue(prevValue, v))
                return true;
            prevValue = v == null ? null : (float[])v.Clone();
            return false;
        }

        /// <summary>
        /// Lengths are checked first, then each element with ==, so {1,2} vs {1,2,3} fails at once,
        /// and any NaN element makes two arrays unequal.
        /// </summary>
        private static bool CompareValue(object v1, object v2)
        {
            float[] vec1 = (float[])v1;
            float[] vec2 = (float[])v2;

            if (vec1.Length != vec2.Length)
            {
                return false;
            }
            for (int i = 0; i < vec1.Length; i++)
            {
                if (vec1[i] != vec2[i])
                {
                    return false;
                }
            }
            return true;
        }


        [VCategory("Value")]
        [VBindable(VBindableSupport.Source)]
        public float[] Array
        {
            get
            {
                return _Array.Value;
            }
        }


        public FloatArrayValue(VSite site, string name)
            : this(site, name, 1)
        {

        }
        public FloatArrayValue(VSite site, string name, int count)
            : base(site, name)
        {
            // Output lives in group a while each element uses group A; ValidateComponent2 reads A
            // and may add a.
            _Array = new VSingleArray(BGroup.a, this, null);
            // Count is clamped to 1..99, which keeps the "Value{0:00}" names two digits long.
            if(count <1)
            {
                count = 1;
            }else if(count > 99)
            {
                count = 99;
            }
            properties = new VSingle[count];
            pds = new VDynamicPropertyDescriptor[count];

            for(int i =0 ; i < count; i++)
            {
                properties[i] = new VSingle(BGroup.A, this, 0f);
                properties[i].Favored = true;
                // The name uses i+1 in two digits, e.g. i=0 gives "Value01" and i=98 gives
                // "Value99".
                pds[i] = new VDynamicPropertyDescriptor(String.Format("Value{0:00}",i+1), "Array", true, properties[i], typeof(float));
                Properties.Add(pds[i]);
            }
        }

        protected override void Serialize(Zalrafen.Kernel.IO.ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Deserialize reads the same fields in the same order; any change to one needs the
            // other and a version bump.
            serializer.WriteVersion(2);

            serializer.Write(_Array);
            serializer.Write((object)properties);

            // A null pds writes 0, so Deserialize creates an empty _deser and OnDeserialization
            // leaves pds empty.
            int len = pds == null ? 0 : pds.Length;

            serializer.Write(len);
            for (int i = 0; i < len; i++)
            {
                serializer.Write(new VDynamicPropertyDescriptor.SerialisationTag(pds[i]));
            }
        }

        private object[] _deser;

        protected override void Deserialize(Zalrafen.Kernel.IO.IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(2);

            // Reads run in the order Serialize wrote them, after base and version.
            _Array = (VSingleArray)deserializer.ReadObject();
            properties = (VSingle[])deserializer.ReadObject();
            
            int len = deserializer.ReadInt32();
            // Descriptor tags are kept until OnDeserialization, when they are turned into
            // descriptors and added to Properties.
            _deser = new object[len];
            for (int i = 0; i < len; i++)
            {
                _deser[i] = deserializer.ReadObject();
            }
        }

        protected override void OnDeserialization(object sender)
        {
            // With no preceding Deserialize, _deser is null and the existing descriptors stay as
            // they are.
            if(_deser!=null)
            {
                pds = new VDynamicPropertyDescriptor[_deser.Length];
                for(int i =0; i < _deser.Length; i++)
                {
                    pds[i] = ((VDynamicPropertyDescriptor.SerialisationTag)_deser[i]).Create();
                    Properties.Add(pds[i]);
                }
            }
            // Cleared so a repeated call cannot add the same descriptors to Properties twice.
            _deser = null;
            base.OnDeserialization(sender);
        }

        /// <summary>
        /// When group A changes, the array is rebuilt from the properties; output group a is marked
        /// only if the value changed.
        /// </summary>
        protected override BGroup ValidateComponent2(Zalrafen.Kernel.Gfx.VRenderer renderer, Zalrafen.Kernel.Gfx.VDevice device, BGroup groups)
        {
            if ((groups & BGroup.A) != 0)
            {
                // E.g. three properties holding 1.5, 0 and 2 give {1.5, 0, 2}.
                int len = properties.Length;
                float[] array = new float[len];
                for (int i = 0; i < len; i++)
                {
                    array[i] = properties[i].Value;
                }
                if (_Array.SetValue(array))
                {
                    groups |= BGroup.a;
                }
            }

            // Base sees the groups including any a added above.
            return base.ValidateComponent2(renderer, device, groups);
        }

    }
}
