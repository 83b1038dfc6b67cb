/*
 * Serves the Designer's named bitmaps from the assembly's embedded resources. The first read of
 * ResourceManager creates the one manager that all getters share. Each static property then asks
 * that manager for the object stored under a fixed key, in the culture held in Culture, and casts
 * the result to Bitmap. Nothing here caches images: each getter call performs a new lookup.
 */
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Zalrafen.Designer.Properties
{
    /// <summary>
    /// The Designer's images of Resources.resx, looked up by name (blank placeholders).
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// Null until ResourceManager is first read. After that it holds the manager that every
        /// getter below uses.
        /// </summary>
        static ResourceManager resourceMan;
        /// <summary>
        /// Null unless Culture is set. It is passed to every GetObject call, and a null culture
        /// makes the manager use the current thread's UI culture.
        /// </summary>
        static CultureInfo resourceCulture;

        internal static ResourceManager ResourceManager
        {
            get
            {
                // The base name must match the embedded resources' full name in this assembly. If
                // it does not match, the first lookup throws MissingManifestResourceException
                // instead of returning null.
                if (resourceMan == null)
                    resourceMan = new ResourceManager("Zalrafen.Designer.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        /// <summary>
        /// This value is static, so setting it changes the culture for every later getter call from
        /// any caller. Images already returned are not affected.
        /// </summary>
        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        /// <summary>
        /// A C# identifier cannot start with a digit, hence the leading underscore. The key string
        /// includes the underscore as well, so the entry in the resource file must be named "_0",
        /// not "0".
        /// </summary>
        internal static Bitmap _0
        {
            get { return (Bitmap)ResourceManager.GetObject("_0", resourceCulture); }
        }

        /// <summary>
        /// "_01" and "_1" are different keys because names are matched as text, not as numbers.
        /// Each getter only finds the entry with exactly its own spelling.
        /// </summary>
        internal static Bitmap _01
        {
            get { return (Bitmap)ResourceManager.GetObject("_01", resourceCulture); }
        }

        internal static Bitmap _02
        {
            get { return (Bitmap)ResourceManager.GetObject("_02", resourceCulture); }
        }

        /// <summary>
        /// Shared.Properties.Resources also has a property named _04, but it reads through a
        /// different base name. The two can therefore return different images.
        /// </summary>
        internal static Bitmap _04
        {
            get { return (Bitmap)ResourceManager.GetObject("_04", resourceCulture); }
        }

        internal static Bitmap _05
        {
            get { return (Bitmap)ResourceManager.GetObject("_05", resourceCulture); }
        }

        internal static Bitmap _06
        {
            get { return (Bitmap)ResourceManager.GetObject("_06", resourceCulture); }
        }

        /// <summary>
        /// Same key as _07 in Shared.Properties.Resources, but read from this assembly's
        /// Properties.Resources manager, so the entries are independent.
        /// </summary>
        internal static Bitmap _07
        {
            get { return (Bitmap)ResourceManager.GetObject("_07", resourceCulture); }
        }

        internal static Bitmap _08
        {
            get { return (Bitmap)ResourceManager.GetObject("_08", resourceCulture); }
        }

        internal static Bitmap _09
        {
            get { return (Bitmap)ResourceManager.GetObject("_09", resourceCulture); }
        }

        internal static Bitmap _1
        {
            get { return (Bitmap)ResourceManager.GetObject("_1", resourceCulture); }
        }

        /// <summary>
        /// Keys are looked up as exact strings. A missing entry makes GetObject return null, so
        /// this getter returns null rather than throwing.
        /// </summary>
        internal static Bitmap _10
        {
            get { return (Bitmap)ResourceManager.GetObject("_10", resourceCulture); }
        }

        internal static Bitmap _11
        {
            get { return (Bitmap)ResourceManager.GetObject("_11", resourceCulture); }
        }

        internal static Bitmap _15
        {
            get { return (Bitmap)ResourceManager.GetObject("_15", resourceCulture); }
        }

        internal static Bitmap _2
        {
            get { return (Bitmap)ResourceManager.GetObject("_2", resourceCulture); }
        }

        internal static Bitmap _21
        {
            get { return (Bitmap)ResourceManager.GetObject("_21", resourceCulture); }
        }

        internal static Bitmap _22
        {
            get { return (Bitmap)ResourceManager.GetObject("_22", resourceCulture); }
        }

        internal static Bitmap _25
        {
            get { return (Bitmap)ResourceManager.GetObject("_25", resourceCulture); }
        }

        internal static Bitmap _26
        {
            get { return (Bitmap)ResourceManager.GetObject("_26", resourceCulture); }
        }

        internal static Bitmap _27
        {
            get { return (Bitmap)ResourceManager.GetObject("_27", resourceCulture); }
        }

        internal static Bitmap _33
        {
            get { return (Bitmap)ResourceManager.GetObject("_33", resourceCulture); }
        }

        internal static Bitmap _38
        {
            get { return (Bitmap)ResourceManager.GetObject("_38", resourceCulture); }
        }

        /// <summary>
        /// This key is "_4", separate from "_04" above. Renaming either entry in the resource file
        /// means changing the string literal here too.
        /// </summary>
        internal static Bitmap _4
        {
            get { return (Bitmap)ResourceManager.GetObject("_4", resourceCulture); }
        }

        internal static Bitmap _42
        {
            get { return (Bitmap)ResourceManager.GetObject("_42", resourceCulture); }
        }

        internal static Bitmap _46
        {
            get { return (Bitmap)ResourceManager.GetObject("_46", resourceCulture); }
        }

        internal static Bitmap _5
        {
            get { return (Bitmap)ResourceManager.GetObject("_5", resourceCulture); }
        }

        /// <summary>
        /// lock is a C# keyword, so the property and its key both carry an underscore. The entry
        /// must be named "_lock".
        /// </summary>
        internal static Bitmap _lock
        {
            get { return (Bitmap)ResourceManager.GetObject("_lock", resourceCulture); }
        }

        /// <summary>
        /// ref is a C# keyword as well, which gives the same underscore rule: the entry must be
        /// named "_ref".
        /// </summary>
        internal static Bitmap _ref
        {
            get { return (Bitmap)ResourceManager.GetObject("_ref", resourceCulture); }
        }

        /// <summary>
        /// If the entry under this key holds something other than a Bitmap, such as an Icon, the
        /// cast throws InvalidCastException when the getter is read.
        /// </summary>
        internal static Bitmap Add
        {
            get { return (Bitmap)ResourceManager.GetObject("Add", resourceCulture); }
        }

        internal static Bitmap Animation
        {
            get { return (Bitmap)ResourceManager.GetObject("Animation", resourceCulture); }
        }

        internal static Bitmap Axis
        {
            get { return (Bitmap)ResourceManager.GetObject("Axis", resourceCulture); }
        }

        internal static Bitmap back
        {
            get { return (Bitmap)ResourceManager.GetObject("back", resourceCulture); }
        }

        /// <summary>
        /// "cb" and the "cbc" key below are two separate lookups. Neither getter reads the other's
        /// entry.
        /// </summary>
        internal static Bitmap cb
        {
            get { return (Bitmap)ResourceManager.GetObject("cb", resourceCulture); }
        }

        internal static Bitmap cbc
        {
            get { return (Bitmap)ResourceManager.GetObject("cbc", resourceCulture); }
        }

        internal static Bitmap check2
        {
            get { return (Bitmap)ResourceManager.GetObject("check2", resourceCulture); }
        }

        /// <summary>
        /// Lookups are case-sensitive because the manager's IgnoreCase stays false, so the entry
        /// must be spelled "Close" exactly.
        /// </summary>
        internal static Bitmap Close
        {
            get { return (Bitmap)ResourceManager.GetObject("Close", resourceCulture); }
        }

        /// <summary>
        /// Reads its own key, separate from Close. Reading one of the two never loads the other.
        /// </summary>
        internal static Bitmap CloseHot
        {
            get { return (Bitmap)ResourceManager.GetObject("CloseHot", resourceCulture); }
        }

        /// <summary>
        /// Inside this class, the simple name Color refers to this Bitmap property, so code added
        /// here needs System.Drawing.Color written in full.
        /// </summary>
        internal static Bitmap Color
        {
            get { return (Bitmap)ResourceManager.GetObject("Color", resourceCulture); }
        }

        internal static Bitmap compile
        {
            get { return (Bitmap)ResourceManager.GetObject("compile", resourceCulture); }
        }

        internal static Bitmap contract
        {
            get { return (Bitmap)ResourceManager.GetObject("contract", resourceCulture); }
        }

        internal static Bitmap copy
        {
            get { return (Bitmap)ResourceManager.GetObject("copy", resourceCulture); }
        }

        internal static Bitmap CreateFamily
        {
            get { return (Bitmap)ResourceManager.GetObject("CreateFamily", resourceCulture); }
        }

        internal static Bitmap cut
        {
            get { return (Bitmap)ResourceManager.GetObject("cut", resourceCulture); }
        }

        internal static Bitmap Data
        {
            get { return (Bitmap)ResourceManager.GetObject("Data", resourceCulture); }
        }

        /// <summary>
        /// The underscores belong to the key itself, so the entry must be named "disk_blue_ok".
        /// </summary>
        internal static Bitmap disk_blue_ok
        {
            get { return (Bitmap)ResourceManager.GetObject("disk_blue_ok", resourceCulture); }
        }

        internal static Bitmap EditAnno
        {
            get { return (Bitmap)ResourceManager.GetObject("EditAnno", resourceCulture); }
        }

        internal static Bitmap err
        {
            get { return (Bitmap)ResourceManager.GetObject("err", resourceCulture); }
        }

        internal static Bitmap Excel
        {
            get { return (Bitmap)ResourceManager.GetObject("Excel", resourceCulture); }
        }

        internal static Bitmap ExExp
        {
            get { return (Bitmap)ResourceManager.GetObject("ExExp", resourceCulture); }
        }

        internal static Bitmap ExExt
        {
            get { return (Bitmap)ResourceManager.GetObject("ExExt", resourceCulture); }
        }

        internal static Bitmap ExTemplate
        {
            get { return (Bitmap)ResourceManager.GetObject("ExTemplate", resourceCulture); }
        }

        internal static Bitmap ExTemplateEdit
        {
            get { return (Bitmap)ResourceManager.GetObject("ExTemplateEdit", resourceCulture); }
        }

        internal static Bitmap externalized
        {
            get { return (Bitmap)ResourceManager.GetObject("externalized", resourceCulture); }
        }

        internal static Bitmap find
        {
            get { return (Bitmap)ResourceManager.GetObject("find", resourceCulture); }
        }

        /// <summary>
        /// Each category image is a separate key, and nothing links this property to Data, Light,
        /// Sound or Texture apart from the class that holds them.
        /// </summary>
        internal static Bitmap Geometry
        {
            get { return (Bitmap)ResourceManager.GetObject("Geometry", resourceCulture); }
        }

        internal static Bitmap help2
        {
            get { return (Bitmap)ResourceManager.GetObject("help2", resourceCulture); }
        }

        internal static Bitmap IO
        {
            get { return (Bitmap)ResourceManager.GetObject("IO", resourceCulture); }
        }

        internal static Bitmap keywords
        {
            get { return (Bitmap)ResourceManager.GetObject("keywords", resourceCulture); }
        }

        internal static Bitmap Layout
        {
            get { return (Bitmap)ResourceManager.GetObject("Layout", resourceCulture); }
        }

        /// <summary>
        /// The key "LayoutSel" is separate from "Layout". A caller that uses both gets two
        /// independent lookups.
        /// </summary>
        internal static Bitmap LayoutSel
        {
            get { return (Bitmap)ResourceManager.GetObject("LayoutSel", resourceCulture); }
        }

        internal static Bitmap Light
        {
            get { return (Bitmap)ResourceManager.GetObject("Light", resourceCulture); }
        }

        internal static Bitmap Logic
        {
            get { return (Bitmap)ResourceManager.GetObject("Logic", resourceCulture); }
        }

        internal static Bitmap movieicon_small
        {
            get { return (Bitmap)ResourceManager.GetObject("movieicon_small", resourceCulture); }
        }

        internal static Bitmap navOrigin
        {
            get { return (Bitmap)ResourceManager.GetObject("navOrigin", resourceCulture); }
        }

        internal static Bitmap navOriginRoot
        {
            get { return (Bitmap)ResourceManager.GetObject("navOriginRoot", resourceCulture); }
        }

        internal static Bitmap navSource
        {
            get { return (Bitmap)ResourceManager.GetObject("navSource", resourceCulture); }
        }

        /// <summary>
        /// The numbers in the NodesNN keys are part of the names and do not have to form a
        /// sequence. Only the six keys 11–13 and 17–19 are read here, each by its exact spelling.
        /// </summary>
        internal static Bitmap Nodes11
        {
            get { return (Bitmap)ResourceManager.GetObject("Nodes11", resourceCulture); }
        }

        internal static Bitmap Nodes12
        {
            get { return (Bitmap)ResourceManager.GetObject("Nodes12", resourceCulture); }
        }

        internal static Bitmap Nodes13
        {
            get { return (Bitmap)ResourceManager.GetObject("Nodes13", resourceCulture); }
        }

        internal static Bitmap Nodes17
        {
            get { return (Bitmap)ResourceManager.GetObject("Nodes17", resourceCulture); }
        }

        internal static Bitmap Nodes18
        {
            get { return (Bitmap)ResourceManager.GetObject("Nodes18", resourceCulture); }
        }

        internal static Bitmap Nodes19
        {
            get { return (Bitmap)ResourceManager.GetObject("Nodes19", resourceCulture); }
        }

        /// <summary>
        /// Like the other Nodes keys, this one has no fallback. If the entry is absent, the getter
        /// yields null.
        /// </summary>
        internal static Bitmap Nodes24
        {
            get { return (Bitmap)ResourceManager.GetObject("Nodes24", resourceCulture); }
        }

        internal static Bitmap Nodes25
        {
            get { return (Bitmap)ResourceManager.GetObject("Nodes25", resourceCulture); }
        }

        internal static Bitmap Nodes26
        {
            get { return (Bitmap)ResourceManager.GetObject("Nodes26", resourceCulture); }
        }

        internal static Bitmap Nodes30
        {
            get { return (Bitmap)ResourceManager.GetObject("Nodes30", resourceCulture); }
        }

        internal static Bitmap paste
        {
            get { return (Bitmap)ResourceManager.GetObject("paste", resourceCulture); }
        }

        internal static Bitmap pasteC
        {
            get { return (Bitmap)ResourceManager.GetObject("pasteC", resourceCulture); }
        }

        /// <summary>
        /// The four PE keys are looked up one by one; adding a fifth image needs both a resource
        /// entry and a new getter.
        /// </summary>
        internal static Bitmap PEDual
        {
            get { return (Bitmap)ResourceManager.GetObject("PEDual", resourceCulture); }
        }

        internal static Bitmap PEDualV
        {
            get { return (Bitmap)ResourceManager.GetObject("PEDualV", resourceCulture); }
        }

        internal static Bitmap PEIn
        {
            get { return (Bitmap)ResourceManager.GetObject("PEIn", resourceCulture); }
        }

        internal static Bitmap PEOut
        {
            get { return (Bitmap)ResourceManager.GetObject("PEOut", resourceCulture); }
        }

        internal static Bitmap play
        {
            get { return (Bitmap)ResourceManager.GetObject("play", resourceCulture); }
        }

        internal static Bitmap properties2
        {
            get { return (Bitmap)ResourceManager.GetObject("properties2", resourceCulture); }
        }

        /// <summary>
        /// Reads the key "Props", and PropsHot below reads its own entry. The two are never derived
        /// from each other.
        /// </summary>
        internal static Bitmap Props
        {
            get { return (Bitmap)ResourceManager.GetObject("Props", resourceCulture); }
        }

        internal static Bitmap PropsHot
        {
            get { return (Bitmap)ResourceManager.GetObject("PropsHot", resourceCulture); }
        }

        internal static Bitmap redo
        {
            get { return (Bitmap)ResourceManager.GetObject("redo", resourceCulture); }
        }

        internal static Bitmap RenderOptions
        {
            get { return (Bitmap)ResourceManager.GetObject("RenderOptions", resourceCulture); }
        }

        internal static Bitmap scene1
        {
            get { return (Bitmap)ResourceManager.GetObject("scene1", resourceCulture); }
        }

        /// <summary>
        /// "Scratch" and "ScratchNo" are two independent entries in the resource file.
        /// </summary>
        internal static Bitmap Scratch
        {
            get { return (Bitmap)ResourceManager.GetObject("Scratch", resourceCulture); }
        }

        internal static Bitmap ScratchNo
        {
            get { return (Bitmap)ResourceManager.GetObject("ScratchNo", resourceCulture); }
        }

        internal static Bitmap Shader
        {
            get { return (Bitmap)ResourceManager.GetObject("Shader", resourceCulture); }
        }

        internal static Bitmap show_error
        {
            get { return (Bitmap)ResourceManager.GetObject("show_error", resourceCulture); }
        }

        internal static Bitmap Slides
        {
            get { return (Bitmap)ResourceManager.GetObject("Slides", resourceCulture); }
        }

        internal static Bitmap Sound
        {
            get { return (Bitmap)ResourceManager.GetObject("Sound", resourceCulture); }
        }

        /// <summary>
        /// The three Std keys are matched as full strings, so "Std27" does not share an entry with
        /// "_27".
        /// </summary>
        internal static Bitmap Std27
        {
            get { return (Bitmap)ResourceManager.GetObject("Std27", resourceCulture); }
        }

        internal static Bitmap Std33
        {
            get { return (Bitmap)ResourceManager.GetObject("Std33", resourceCulture); }
        }

        internal static Bitmap Std93
        {
            get { return (Bitmap)ResourceManager.GetObject("Std93", resourceCulture); }
        }

        internal static Bitmap Sub
        {
            get { return (Bitmap)ResourceManager.GetObject("Sub", resourceCulture); }
        }

        /// <summary>
        /// This static Text property belongs to the resource class and has no connection to a
        /// control's Text.
        /// </summary>
        internal static Bitmap Text
        {
            get { return (Bitmap)ResourceManager.GetObject("Text", resourceCulture); }
        }

        internal static Bitmap Texture
        {
            get { return (Bitmap)ResourceManager.GetObject("Texture", resourceCulture); }
        }

        internal static Bitmap undo
        {
            get { return (Bitmap)ResourceManager.GetObject("undo", resourceCulture); }
        }

        internal static Bitmap VPR
        {
            get { return (Bitmap)ResourceManager.GetObject("VPR", resourceCulture); }
        }

        internal static Bitmap VRA
        {
            get { return (Bitmap)ResourceManager.GetObject("VRA", resourceCulture); }
        }

        internal static Bitmap VZA
        {
            get { return (Bitmap)ResourceManager.GetObject("VZA", resourceCulture); }
        }

        /// <summary>
        /// Like every getter here, this reads resourceCulture at call time, so a Culture set later
        /// affects only later reads.
        /// </summary>
        internal static Bitmap welcomeBGD
        {
            get { return (Bitmap)ResourceManager.GetObject("welcomeBGD", resourceCulture); }
        }

        internal static Bitmap welcomeChecked
        {
            get { return (Bitmap)ResourceManager.GetObject("welcomeChecked", resourceCulture); }
        }

        /// <summary>
        /// "welcomeIntroBtn" and "welcomeIntroBtnHot" are separate keys with no naming rule applied
        /// between them.
        /// </summary>
        internal static Bitmap welcomeIntroBtn
        {
            get { return (Bitmap)ResourceManager.GetObject("welcomeIntroBtn", resourceCulture); }
        }

        internal static Bitmap welcomeIntroBtnHot
        {
            get { return (Bitmap)ResourceManager.GetObject("welcomeIntroBtnHot", resourceCulture); }
        }

        /// <summary>
        /// Same pattern as the intro button: the key "welcomeStartBtn" is read by this getter and
        /// the key ending in "Hot" by the next one.
        /// </summary>
        internal static Bitmap welcomeStartBtn
        {
            get { return (Bitmap)ResourceManager.GetObject("welcomeStartBtn", resourceCulture); }
        }

        internal static Bitmap welcomeStartBtnHot
        {
            get { return (Bitmap)ResourceManager.GetObject("welcomeStartBtnHot", resourceCulture); }
        }

        /// <summary>
        /// This is the last getter. A new image needs both an entry in the resource file and a
        /// property here whose string literal matches that entry's name exactly.
        /// </summary>
        internal static Bitmap welcomeUnchecked
        {
            get { return (Bitmap)ResourceManager.GetObject("welcomeUnchecked", resourceCulture); }
        }
    }
}
