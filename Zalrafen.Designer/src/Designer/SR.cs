/*
 * Loads localized strings and embedded images from the assembly that defines SR. One lazily
 * created SR instance holds a ResourceManager for the "SR.Designer" resources, and every GetString
 * overload goes through the culture-aware one. GetImage reads images from manifest resource
 * streams and caches them in a static table, so each name is decoded once.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Collections;

namespace Zalrafen.Designer {
    internal class SR {
        private static System.Collections.Hashtable images = new System.Collections.Hashtable();

        internal const string DefaultTreeName = "DefaultTreeName";

        private static SR loader;
        private ResourceManager resources;

        /// <summary>
        /// A double-checked lock on typeof(SR) ensures that concurrent first callers still create
        /// only one instance.
        /// </summary>
        private static SR GetLoader() {
            if (loader == null) {
                Type type = typeof(SR);
                lock(type) {
                    if (loader == null) {
                        loader = new SR();
                    }
                }
            }
            return loader;
        }

        internal SR() {
            resources = new ResourceManager("SR.Designer", this.GetType().Module.Assembly);      
        }

        public static Image GetImage(string name) {
            // The lock makes the lookup and the insertion one step, so two threads cannot both
            // load and Add the same name, which would make Hashtable.Add throw on the duplicate
            // key.
            lock(SR.images) {
                Image GetImageVar = ((Image)SR.images[name]);
                if ((GetImageVar == null)) {
                    SR.GetLoader();
                    GetImageVar = System.Drawing.Image.FromStream(typeof(SR).Module.Assembly.GetManifestResourceStream(name));
                    SR.images.Add(name, GetImageVar);
                }
                return GetImageVar;
            }
        }

        public static string GetString(string name) {
            return SR.GetString(null, name, new Object[0]);
        }
        
        public static string GetString(string name, params Object[] args) {
            return SR.GetString(null, name, args);
        }

        public static string GetString(CultureInfo culture, string name, params Object[] args) {
            SR sys = SR.GetLoader();
            if ((sys == null)) {
                return null;
            }
            string temp = sys.resources.GetString(name, culture);
            // Text is run through string.Format only when arguments are given, so braces in a
            // resource fetched without arguments come back untouched.
            if (((args != null) && (args.Length > 0))) {
                return string.Format(temp, args);
            }
            else {
                return temp;
            }
        }
    }
}
