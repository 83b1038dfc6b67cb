namespace Zalrafen.License.Properties
{
    using System;

    /// <summary>
    /// Strongly typed access to the resources in Resources.resx.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                    resourceMan = new global::System.Resources.ResourceManager("Zalrafen.License.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static byte[] DDI
        {
            get { return ((byte[])(ResourceManager.GetObject("DDI", resourceCulture))); }
        }

        internal static byte[] DML
        {
            get { return ((byte[])(ResourceManager.GetObject("DML", resourceCulture))); }
        }

        internal static global::System.Drawing.Bitmap paste
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("paste", resourceCulture))); }
        }
    }
}
