/*
 * Extension methods that split a member provider's Members into arrays of properties, methods or
 * events by run-time type, and wrap its properties' descriptors in a PropertyDescriptorCollection.
 */
using System.Linq;
using System.ComponentModel;

namespace Zalrafen.Kernel.CModel
{
    public static class MemberProviderExt
    {
        public static PropertyDescriptorCollection GetPropertyDescriptors(this IMemberProvider mp)
        {
            // Descriptors that are not VPropertyDescriptor, null ones included, are dropped.
            PropertyDescriptor[] pdc = mp.GetProperties().Select(p => p.PropertyDescriptor).OfType<VPropertyDescriptor>().ToArray();
            return new PropertyDescriptorCollection(pdc);
        }

        public static VProperty[] GetProperties(this IMemberProvider mp)
        {
            return mp.Members.OfType<VProperty>().ToArray();
        }

        public static VMethod[] GetMethods(this IMemberProvider mp)
        {
            return mp.Members.OfType<VMethod>().ToArray();
        }

        public static VEvent[] GetEvents(this IMemberProvider mp)
        {
            return mp.Members.OfType<VEvent>().ToArray();
        }
    }
}
