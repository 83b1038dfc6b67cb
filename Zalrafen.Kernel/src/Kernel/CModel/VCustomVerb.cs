using System;
using System.ComponentModel.Design;
using System.Windows.Forms;

namespace Zalrafen.Kernel.CModel
{
    public class VCustomVerb
    {
        #region Properties

		public Shortcut Shortcut
        {
            get { return shortcut; }
        }

        public string TypeName
        {
            get { return typeName; }
        }

        public string DisplayName
        {
            get { return displayName; }
        }

        #endregion

        #region Construction

        public VCustomVerb(string typeName, string displayName) 
            : this(typeName, displayName, Shortcut.None)
        {
        }

        public VCustomVerb(string typeName, string displayName,
            Shortcut shortcut)
        {
            this.typeName = typeName;
            this.displayName = displayName;
            this.shortcut = shortcut;
        }

        #endregion

        #region Statics

        public static VCustomVerb[] Combine(VCustomVerb[] a, VCustomVerb b)
        {
            // A null array gives a one-item array, even when b is null.
            if (a == null) return new VCustomVerb[] { b };
            return Combine(a, new VCustomVerb[] { b });
        }

        /// <summary>
        /// Returns an input array itself when the other is empty, and null when both are; callers
        /// must not change the result.
        /// </summary>
        public static VCustomVerb[] Combine(VCustomVerb[] a, VCustomVerb[] b)
        {
            int lenA = a != null ? a.Length : 0;
            int lenB = b != null ? b.Length : 0;

            int len = lenA + lenB;

            if (len > 0)
            {
                if (lenB == 0) return a;
                if (lenA == 0) return b;

                VCustomVerb[] ret = new VCustomVerb[len];

                Array.Copy(a, 0, ret, 0, lenA);
                Array.Copy(b, 0, ret, lenA, lenB);

                return ret;
            }
            else
            {
                return null;
            }
        }

        #endregion

        #region Action
        
        public void Execute(object instance, DesignUIContext context, IServiceProvider serviceProvider)
        {
            if (editor == null)
            {
                // Needs a type name Type.GetType can resolve; an unknown name quietly does
                // nothing.
                Type t = Type.GetType(typeName);
                if (t == null)
                    return;

                // The editor is created once and reused; a type that is not ICustomVerbEditor is
                // tried again on every call.
                editor =  Activator.CreateInstance(t) as ICustomVerbEditor;
            }

            if (editor != null)
                editor.Execute(instance, serviceProvider);
        }

		#endregion

		#region Fields

		private Shortcut shortcut;
		private ICustomVerbEditor editor;
		private String typeName;
		private String displayName;

		#endregion
	}
}
