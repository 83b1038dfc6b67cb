/*
 * Two small payload classes carry members being dragged in the designer: one holds parallel arrays
 * of property descriptors and their owning instances, the other an array of methods, and each
 * records whether the right mouse button started the drag. The constructors throw
 * ArgumentException for null or empty arrays, and for properties also when the two arrays differ
 * in length, so later code can read index 0 without checks. ToString shows the first member's
 * name, with a count in front when more than one is carried.
 */
namespace Zalrafen.Designer
{
    using System;
    using Zalrafen.Kernel.CModel;

    public class DragDropProperty
    {
        VPropertyDescriptor[] vpds;
        object[] instances;

        bool rightMouse;

        public VPropertyDescriptor FirstPropertyDescriptor
        {
            get { return vpds[0]; }
        }

        public VPropertyDescriptor[] PropertyDescriptors
        {
            get { return vpds; }
        }

        public object[] Instances
        {
            get { return instances; }
        }

        /// <summary>
        /// Counts descriptors, which the constructor guarantees is also the number of instances.
        /// </summary>
        public int InstanceCount
        {
            get { return vpds.Length; }
        }

        public bool RightMouse
        {
            get { return rightMouse; }
        }

        public DragDropProperty(VPropertyDescriptor[] vpds, object[] instances, bool rightMouse)
        {
            this.rightMouse = rightMouse;

            // vpds[i] belongs to instances[i]; the equal-length check keeps that pairing usable.
            if (vpds == null || instances == null || vpds.Length == 0 || vpds.Length != instances.Length)
                throw new ArgumentException("invalid parameters for DragDropProperty");

            this.vpds = vpds;
            this.instances = instances;
        }

        public override string ToString()
        {
            // For example, three descriptors whose first is named Speed give "3 x Speed", and a
            // single one gives just "Speed".
            if (vpds.Length == 1) return string.Format("{0}", FirstPropertyDescriptor.Name);
            else return string.Format("{0} x {1}", vpds.Length, FirstPropertyDescriptor.Name);
        }
    }



    public class DragDropMethod
    {
        VMethod[] methods;

        bool rightMouse;

        public VMethod[] Methods
        {
            get { return methods; }
        }

        public int Count
        {
            get { return methods.Length; }
        }

        public bool RightMouse
        {
            get { return rightMouse; }
        }


        public DragDropMethod(VMethod[] methods, bool rightMouse)
        {
            this.rightMouse = rightMouse;

            if (methods == null || methods.Length == 0)
                throw new ArgumentException("invalid parameters for DragDropMethod");

            this.methods = methods;
        }

        public override string ToString()
        {
            if (methods.Length == 1) return string.Format("{0}", methods[0].Name);
            else return string.Format("{0} x {1}", methods.Length, methods[0].Name);
        }
    }
}
