/*
 * Loads a Substance archive through a linker, builds a model of one graph's inputs and outputs
 * from its XML description, and exposes them as dynamic component properties. Set reads the
 * archive and builds that model, optionally merging single-channel outputs into shuffled ones.
 * UpdateDynamicProperties adds or refreshes properties on a component. SetOutputs creates the
 * engine on demand, packs property values into a native buffer and requests a texture per image
 * output, keyed by the bytes of the inputs that output depends on. Those textures queue renders
 * that OnAfterValidation runs and uploads. substanceLock guards the shared state, and Exit clears
 * it for the next Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;
using System.Globalization;

using CoreColor = System.Drawing.Color;
using System.Drawing;
using System.Drawing.Imaging;

using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Engine;
using Zalrafen.Kernel.Tools;
using Zalrafen.Kernel.Sys;
using SubstanceInterop;
using System.Xml;

namespace Zalrafen.ImageProc.Substance
{
    /// <summary>
    /// Resource holding one loaded archive, its linker and its engine; as an IRunlevel it frees the
    /// engine when the resource runlevel exits.
    /// </summary>
    public class VResSubstance : VResource, IRunlevel
    {

        /// <summary>
        /// Kind of property a tag maps to. Tags left at None, with no recognised widget and no
        /// special identifier, are skipped when properties are built.
        /// </summary>
        private enum PropType : uint
        {
            None,
            Float,
            Int,
            Bool,
            Enum,
            Color,
            Rect,
            Image,
            OutSize,
        }

        /// <summary>
        /// One entry per element of a Substance input or output, so an input with several
        /// components yields several tags that share uid but differ in element. Entries are filled
        /// in GetModelFromXml, and OptimizeChannels adds entries for merged outputs.
        /// </summary>
        private struct PropTag
        {
            /// <summary>
            /// XML input or output node the tag was read from; its inputgui or outputgui child
            /// later supplies ranges and enum items.
            /// </summary>
            public XmlNode xi;
            /// <summary>
            /// Key into propTags, built from the direction letter, identifier, PropType and
            /// element, e.g. "I:tiling:Float:1". It is also stored in the property descriptor's
            /// Tag2 so the property can be found again.
            /// </summary>
            public string tag;
            public string category;
            /// <summary>
            /// Engine uid of the input or output, shared by all elements of one node.
            /// </summary>
            public uint uid;
            /// <summary>
            /// Running order from GetModelFromXml, starting at 100 and rising by one per element;
            /// used as the property sort key.
            /// </summary>
            public int sort;
            public string label;
            public string desc;

            public SubstanceEngine.IOType type;
            public PropType ptype;
            public bool isOutput;
            /// <summary>
            /// Component index within the node, 0 to 3; SetOutputs uses it to pick prop0 to prop3.
            /// </summary>
            public int element;
            /// <summary>
            /// Default text for this element only, taken from the comma-separated default
            /// attribute; colors keep the whole unsplit string.
            /// </summary>
            public string vdefault;

            /// <summary>
            /// Clamp bounds. They are narrowed from the type's full range only when the GUI's clamp
            /// attribute is "on"; otherwise Clamp leaves values unchanged.
            /// </summary>
            public float minF, maxF;
            public int minI, maxI;
            public float scale;

            /// <summary>
            /// Set only on tags made by OptimizeChannels; Set leaves these out when it selects
            /// outputs.
            /// </summary>
            public bool coalesced;

            /// <summary>
            /// Copied from the XML node; width and height become -1 when missing, zero or marked
            /// dynamicsize.
            /// </summary>
            public int format, mipmaps, width, height;

            public int Clamp(int v)
            {
                return Misc.Clamp(v, minI, maxI);
            }

            public float Clamp(float v)
            {
                return Misc.Clamp(v, minF, maxF);
            }
        }

        /// <summary>
        /// Per-component binding between engine slots and properties. It is kept in the caller's
        /// object slot (mapobj) between SetOutputs calls and released with DisposeMapping.
        /// </summary>
        private class IOMapping
        {
            /// <summary>
            /// prop0 to prop3 hold the properties for elements 0 to 3 of one input or output;
            /// texture is set only for image outputs.
            /// </summary>
            public struct IO
            {
                public PropTag proptag;
                public VProperty prop0, prop1, prop2, prop3;

                public VResSubstanceTexture texture;
            }
            /// <summary>
            /// Indexed like inputDescs and outputDescs. A slot with no matching tag keeps the
            /// struct default: a null proptag.tag and null properties.
            /// </summary>
            public IO[] inputs;
            public IO[] outputs;
        }


        /// <summary>
        /// Exception caught inside a linker callback. The callbacks run during PushAssemblyMemory,
        /// and Set rethrows the exception once that call returns.
        /// </summary>
        Exception exDuringCB = null;
        /// <summary>
        /// Labels of all graphs in document order, with spaces removed; PS.GraphIndex selects one
        /// of them.
        /// </summary>
        List<string> graphs = null;

        /// <summary>
        /// Guards all model and engine state. C# locks are re-entrant on one thread, so nested
        /// calls such as SetOutputs into LinkAndCreateEngine do not block.
        /// </summary>
        readonly object substanceLock = new object();

        private static readonly Zalrafen.Kernel.Tools.PerfMon.Token RunToken = new Zalrafen.Kernel.Tools.PerfMon.Token("Substance", 0xFF802000);
        private static readonly Zalrafen.Kernel.Tools.PerfMon.Token UploadToken = new Zalrafen.Kernel.Tools.PerfMon.Token("SubstanceUpload", 0xFF802000);

        /// <summary>
        /// Both tables are indexed by the numeric IOType value. typeelems gives element counts used
        /// for property tags; typelenghts gives the byte size of one value in vbuffer and in output
        /// parameter blobs.
        /// </summary>
        readonly static int[] typeelems = { 1, 2, 3, 4, 1, 1, 0, 0, 2, 3, 4 };
        readonly static int[] typelenghts = { 4, 8, 12, 16, 4, 4, 0, 0, 8, 12, 16 };

        string iconName = null;

        /// <summary>
        /// Keyed by tag; see PropTag.tag.
        /// </summary>
        Dictionary<string, PropTag> propTags = null;
        /// <summary>
        /// Keyed by channel name from an output's channels list; gives the output uid, component
        /// mask and gamma.
        /// </summary>
        Dictionary<string, VResSubstance.Channel> channels = null;
        /// <summary>
        /// Maps a property label to its tag, so GetEnumNames can be called with the visible name.
        /// </summary>
        Dictionary<string, string> name2Tag = null;
        /// <summary>
        /// Maps an input uid to the uids of the outputs it alters, read from the alteroutputs
        /// attribute; OptimizeChannels redirects entries to merged outputs.
        /// </summary>
        Dictionary<uint, HashSet<uint>> input2Output = null;
        HashSet<string> propsTouched = null;
        /// <summary>
        /// Maps an enum tag to its item texts, each with (engine value, position in the XML);
        /// rebuilt by every UpdateDynamicProperties call.
        /// </summary>
        Dictionary<string, Dictionary<string, (int value, int order)>> enumValues = null;

        /// <summary>
        /// For each output index, the sorted engine input indices the output depends on; this order
        /// fixes the layout of each output's parameter blob.
        /// </summary>
        List<SortedSet<uint>> output2Input = null;

        Dictionary<string, string> guiGroups = null;
        /// <summary>
        /// Components that have had dynamic properties added; OnComponentDisposed removes them.
        /// </summary>
        HashSet<IVComponent> needCleanUp = null;
        /// <summary>
        /// Renders queued by output textures and drained by OnAfterValidation.
        /// </summary>
        readonly List<(VTexture dest, SubstanceTexturePS ps)> renderList = new List<(VTexture dest, SubstanceTexturePS ps)>();

        /// <summary>
        /// Parameters of the currently loaded archive; Set compares against them to skip reloading.
        /// </summary>
        SubstancePS PS;
        SubstanceLinker.Handle linker = null;
        /// <summary>
        /// Linked engine data from the linker; zero means Link must run again before an engine is
        /// created.
        /// </summary>
        IntPtr engineData = IntPtr.Zero;
        ulong engineDataSize = 0;
        SubstanceEngine.Handle engine = null;
        SubstanceEngine.DataDesc dataDesc;
        SubstanceEngine.InputDesc[] inputDescs = null;
        SubstanceEngine.OutputDesc[] outputDescs = null;
        string[] outputResNames = null;
        List<GammaEnum> outputGamma;
        /// <summary>
        /// Byte image of every input's default value, laid out at inputOffsets; SetOutputs copies
        /// it into vbuffer before writing property values.
        /// </summary>
        byte[] inputDefaults = null;
        int[] inputOffsets = null;
        /// <summary>
        /// Byte size of each output's parameter blob: the sum of typelenghts over its dependent
        /// inputs.
        /// </summary>
        int[] outputParmSizes = null;
        /// <summary>
        /// Unmanaged scratch buffer. LinkAndCreateEngine stages defaults here and SetOutputs packs
        /// the current input values into it; it is freed in DisposeUnmanagedResource.
        /// </summary>
        IntPtr vbuffer = Marshal.AllocHGlobal(4000);

        /// <summary>
        /// Filled by OnArchiveXml and OnArchiveExtra while the archive is pushed; the extras are
        /// also the source of the icon.
        /// </summary>
        Dictionary<string, XmlDocument> xmls = new Dictionary<string, XmlDocument>();
        Dictionary<string, byte[]> extras = new Dictionary<string, byte[]>();
        /// <summary>
        /// Textures bound to image inputs in the last SetOutputs call; an image input's slot in
        /// vbuffer holds its index in this list.
        /// </summary>
        List<VTexture> textureInputs = new List<VTexture>();



        public VResSubstance(VResourceManager resManager, VDevice device)
            : base(resManager, device)
        {

        }

        public override bool IsAlive => IsValid;

        /// <summary>
        /// Validity depends only on a linker existing, so a loaded archive counts as valid even
        /// while no engine exists.
        /// </summary>
        public override bool IsValid => (linker != null);

        public override object Value => linker;

        /// <summary>
        /// Always reports an empty load; no sizes are computed here.
        /// </summary>
        public override ResourceMemoryLoad ResourceMemoryUse
        {
            get
            {
                return new ResourceMemoryLoad();
            }
        }

        public override ResourceInfo ResourceInformation => new ResourceInfo(ResourceCategories.Misc, "Substance: " + (PS.FileURI?.ToString() ?? "<none>"));



        public IReadOnlyList<string> Graphs => graphs;

        public IEnumerable<string> Groups => guiGroups.Values;


        /// <summary>
        /// Creates missing dynamic properties for every typed tag, and refreshes name, category,
        /// sort, description, default and ranges on existing ones, matching them through Tag2. When
        /// mayChangeModel is false, missing properties are not added and one error is logged at the
        /// end. Image outputs get properties only when withTexOutputs is set. The enum tables used
        /// by SetOutputs and GetEnumNames are rebuilt here, so this must run before SetOutputs on a
        /// component with enum inputs.
        /// </summary>
        public void UpdateDynamicProperties(VComponent component, bool mayChangeModel, bool withTexOutputs)
        {
            lock (substanceLock)
            {
                // No archive model is loaded (Set was not called, failed, or Exit ran), so there
                // is nothing to describe.
                if (propTags == null)
                    return;

                var culture = CultureInfo.CurrentCulture;
                try
                {
                    // The XML writes numbers with '.' decimals. Parsing under the invariant
                    // culture keeps "0.5" readable on locales that use ','; the finally block
                    // restores the caller's culture.
                    CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

                    // Replaced on every call, so enum items always follow the currently loaded
                    // archive.
                    enumValues = new Dictionary<string, Dictionary<string, (int value, int order)>>();
                    propsTouched = new HashSet<string>();

                    if (needCleanUp == null)
                        needCleanUp = new HashSet<IVComponent>();

                    needCleanUp.Add(component);

                    bool outOfSync = false;

                    var dprops = component.Properties.OfType<VDynamicPropertyDescriptor>();

                    foreach (var proptag in propTags.Values)
                    {
                        if (proptag.ptype == PropType.None)
                            continue;

                        var xmlgui = proptag.xi.SelectSingleNode(proptag.isOutput ? "outputgui" : "inputgui");
                        var xmlvals = xmlgui?.FirstChild;

                        object defval = null;

                        switch (proptag.ptype)
                        {
                            case PropType.Float:
                            case PropType.Rect:
                                {
                                    if (float.TryParse(proptag.vdefault, out float v))
                                        defval = v;
                                    break;
                                }
                            case PropType.Int:
                            case PropType.OutSize:
                                {
                                    // Int and OutSize defaults parse as integers; a default that
                                    // does not parse leaves defval null, and the property falls
                                    // back to 0 below.
                                    if (Int32.TryParse(proptag.vdefault, out int v))
                                        defval = v;
                                    break;
                                }
                            case PropType.Bool:
                                {
                                    // Booleans are stored as integers; e.g. "1" becomes true and
                                    // "0" false.
                                    if (Int32.TryParse(proptag.vdefault, out int v))
                                        defval = v != 0;
                                    break;
                                }
                            case PropType.Enum:
                                {
                                    // The default holds the engine value of an item, and the
                                    // default shown is that item's text. If no item matches,
                                    // defval stays null.
                                    defval = xmlgui.FirstChild.ChildNodes.OfType<XmlNode>().FirstOrDefault(n => n.Attributes["value"]?.InnerText == proptag.vdefault)?.Attributes["text"]?.InnerText;
                                    break;
                                }
                            case PropType.Color:
                                {
                                    // Colors keep the whole comma list in vdefault. Missing
                                    // channels default to 0.5 and alpha to 1; e.g. "1,0,0" gives
                                    // r=1, g=0, b=0, a=1 and FromArgb(255, 255, 0, 0). A component
                                    // that is not a number makes Single.Parse throw.
                                    float[] vs = proptag.vdefault.Split(',').Select(s => Single.Parse(s.Trim())).ToArray();
                                    var r = vs.Length > 0 ? vs[0] : 0.5;
                                    var g = vs.Length > 1 ? vs[1] : 0.5;
                                    var b = vs.Length > 2 ? vs[2] : 0.5;
                                    var a = vs.Length > 3 ? vs[3] : 1.0f;

                                    defval = CoreColor.FromArgb((int)(a * 255), (int)(r * 255), (int)(g * 255), (int)(b * 255));
                                    break;
                                }
                        }

                        // Finds the existing descriptor whose Tag2 equals this tag.
                        var pd = dprops.FirstOrDefault(dp => dp.Tag2 is string s && s == proptag.tag);
                        if (pd == null)
                        {
                            // Without permission to change the model, the code only notes that the
                            // component lacks this property.
                            if (!mayChangeModel)
                            {
                                outOfSync = true;
                                continue;
                            }

                            VProperty prop = null;
                            Type pType = null;
                            var group = proptag.isOutput ? BGroup.Output : BGroup.Input;

                            switch (proptag.ptype)
                            {
                                case PropType.Float:
                                case PropType.Rect:
                                {
                                    prop = new VSingle(group, component, (float)(defval ?? 0.0f));
                                    pType = typeof(float);
                                    break;
                                }
                                case PropType.Int:
                                {
                                    prop = new VInt32(group, component, (int)(defval ?? 0));
                                    pType = typeof(int);
                                    break;
                                }
                                case PropType.Enum:
                                {
                                    // With no default, the first item in the XML list becomes the
                                    // initial text.
                                    prop = new VString(group, component, (string)defval ?? xmlvals?.FirstChild.Attributes["text"]?.InnerText ?? "");
                                    pType = typeof(string);
                                    break;
                                }
                                case PropType.Bool:
                                {
                                    prop = new VBoolean(group, component, (bool)(defval ?? false));
                                    pType = typeof(bool);
                                    break;
                                }
                                case PropType.Color:
                                {
                                    prop = new VColor(group, component, (CoreColor)(defval ?? CoreColor.Gray));
                                    pType = typeof(CoreColor);
                                    break;
                                }
                                case PropType.Image:
                                {
                                    // Inputs always get a texture property; outputs get one only
                                    // when withTexOutputs asks for it.
                                    if (!proptag.isOutput || withTexOutputs)
                                    {
                                        // note that we don't set the texture, it's updated
                                        prop = new VResourceProperty<VResTexture>(@group, component);
                                        pType = typeof(VResTexture);
                                    }
                                    break;
                                }
                                case PropType.OutSize:
                                {
                                    prop = new VInt32(group, component, (int)(defval ?? 0));
                                    // The stored value is an int, but the descriptor is typed as
                                    // ResolutionEnum so it is presented through that enum.
                                    pType = typeof(ResolutionEnum);
                                    break;
                                }
                            }

                            // A tag for which no property was made, such as an image output
                            // without withTexOutputs, gets no descriptor and skips the attribute
                            // refresh below.
                            if (prop != null)
                            {
                                pd = new VDynamicPropertyDescriptor(proptag.label, proptag.category, !proptag.isOutput, prop, pType, defval);
                                pd.Tag2 = proptag.tag;

                                component.Properties.Add(pd);
                            }
                        }

                        // Runs for new and existing descriptors alike, so the visible metadata
                        // always follows the archive.
                        if (pd != null)
                        {
                            pd.SetCategory(proptag.category);
                            pd.SetName(proptag.label);
                            pd.SetSort(proptag.sort, 0);

                            pd.SetAttribute(new DescriptionAttribute(proptag.desc));

                            if (defval != null)
                            {
                                pd.SetDefaultValue(defval);
                                pd.SetAttribute(new DefaultValueAttribute(defval));
                            }

                            if (pd.Property is VResourceProperty tp)
                                tp.ChangeResType(typeof(VResTexture));

                            switch (proptag.ptype)
                            {
                                case PropType.Float:
                                {
                                    // Min and max may be comma lists with one value per element.
                                    // The element index modulo the list length picks the entry, so
                                    // a single value applies to all elements; e.g. max "1,2" gives
                                    // element 1 a maximum of 2.
                                    var ss=(xmlvals?.Attributes["min"]?.InnerText??"").Split(',');
                                    var es=(xmlvals?.Attributes["max"]?.InnerText??"").Split(',');

                                    MinMaxAttribute mm = null;

                                    if(ss != null && ss.Length >0 && Single.TryParse(ss[proptag.element%ss.Length], out float mins))
                                    {
                                        if(es != null && es.Length >0 && Single.TryParse(es[proptag.element%es.Length], out float mas))
                                        {
                                            // An explicit step is capped at a hundredth of the
                                            // range; e.g. step 0.5 on 0..10 becomes 0.1.
                                            if(Single.TryParse(xmlvals.Attributes["step"]?.InnerText??"", out float step))
                                            {
                                                step = Math.Min(step, (mas-mins)/100);
                                                mm = new MinMaxAttribute(mins, mas,step);
                                            }
                                            else
                                            {
                                                // Without a step, the code starts at 1 and divides
                                                // by ten until the step is at most a hundredth of
                                                // the range; e.g. 0..5 goes 1, then 0.1, and ends at
                                                // 0.01.
                                                float stepv=1;
                                                while(stepv > (mas-mins)/100) stepv*=0.1f;

                                                mm = new MinMaxAttribute(mins, mas, stepv);
                                            }
                                        }
                                        else
                                        {
                                            // Only a minimum parsed, so the attribute carries the
                                            // lower bound alone.
                                            mm = new MinMaxAttribute(mins);
                                        }
                                    }

                                    if(mm != null)
                                        pd.SetAttribute(mm);
                                    break;
                                }
                                case PropType.Rect:
                                {
                                    // Rect parts get only a lower bound of zero.
                                    pd.SetAttribute(new MinMaxAttribute(0f));
                                    break;
                                }
                                case PropType.Int:
                                {
                                    var ss=(xmlvals?.Attributes["min"]?.InnerText??"").Split(',');
                                    var es=(xmlvals?.Attributes["max"]?.InnerText??"").Split(',');

                                    MinMaxAttribute mm = null;

                                    if(ss != null && ss.Length >0 && Int32.TryParse(ss[proptag.element%ss.Length], out int mins))
                                    {
                                        if(es != null && es.Length >0 && Int32.TryParse(es[proptag.element%es.Length], out int mas))
                                        {
                                            mm = new MinMaxAttribute(mins,mas);
                                        }
                                        else
                                        {
                                            mm = new MinMaxAttribute(mins);
                                        }
                                    }

                                    if(mm != null)
                                        pd.SetAttribute(mm);
                                    break;
                                }
                                case PropType.Enum:
                                {
                                    pd.SetAttribute(new StringEnumAttribute());

                                    int order = 0;
                                    // Items are keyed by text and carry their engine value and XML
                                    // position; the position later orders GetEnumNames. Duplicate
                                    // item texts make ToDictionary throw, and a missing or
                                    // non-numeric value makes int.Parse throw.
                                    enumValues[proptag.tag] = xmlvals.OfType<XmlNode>().ToDictionary(x => x.Attributes["text"].InnerText, x => (int.Parse(x.Attributes["value"].InnerText), order++));
                                    break;
                                }
                            }
                        }
                        // Recorded for every typed tag, whether or not a property exists.
                        propsTouched.Add(proptag.tag);
                    }

                    // Logged once per call rather than once per missing property.
                    if (outOfSync)
                    {
                        VLog.Error(component, "Properties out of sync, please update", VPopup.Never);
                    }
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                }
            }
        }

        /// <summary>
        /// Removes the component as creator from each output texture in the mapping and clears the
        /// caller's slot; any other object in the slot is only cleared.
        /// </summary>
        public static void DisposeMapping(IVComponent component, ref object mapobj)
        {
            if (mapobj is IOMapping mo)
            {
                foreach (var o in mo.outputs)
                {
                    o.texture?.RemoveCreator(component);
                }

            }

            mapobj = null;
        }

        public void OnComponentDisposed(IVComponent component)
        {
            // Stops tracking a disposed component; safe to call before any properties were added,
            // since needCleanUp may still be null.
            needCleanUp?.Remove(component);
        }

        /// <summary>
        /// Ensures the engine exists, binds the component's properties to engine inputs and
        /// outputs, packs current values, and fetches a texture resource for each image output.
        /// Returns a bit mask of the output indices whose texture property was assigned in this
        /// call; e.g. outputs 0 and 2 give 5. Returns 0 when no engine could be made.
        /// </summary>
        public unsafe ulong SetOutputs(VComponent component, VRenderer renderer, ref object mapobj)
        {
            lock (substanceLock)
            {
                ulong outputMask = 0;

                // Returns true only when an engine already existed; it returns false when one was
                // just created or when no linker is loaded.
                bool newEngine = LinkAndCreateEngine();

                if (engine == null)
                    return 0;

                // The mapping is rebuilt when the caller has none yet or the engine was just
                // created, since engine indices come from the new descriptors.
                if (!(mapobj is IOMapping mapping) || !newEngine)
                {
                    mapobj = mapping = new IOMapping();

                    var dprops = component.Properties.OfType<VDynamicPropertyDescriptor>();

                    mapping.inputs = new IOMapping.IO[inputDescs.Length];
                    for (int i = 0; i < inputDescs.Length; ++i)
                    {
                        uint iid = inputDescs[i].inputId;

                        var relprops = dprops.Where(dp => (dp.Tag2 is string s && propTags.ContainsKey(s) && propTags[s].uid == iid));
                        // Takes the first tag with this uid. A struct default (tag null) means the
                        // input has no tag, and its slot stays empty.
                        var pt = propTags.FirstOrDefault(kv => kv.Value.uid == iid).Value;

                        if(pt.tag != null)
                        {
                            mapping.inputs[i] = new IOMapping.IO()
                            {
                                proptag = pt,
                                prop0 = relprops.FirstOrDefault(dp => propTags[dp.Tag2 as string].element == 0)?.Property,
                                prop1 = relprops.FirstOrDefault(dp => propTags[dp.Tag2 as string].element == 1)?.Property,
                                prop2 = relprops.FirstOrDefault(dp => propTags[dp.Tag2 as string].element == 2)?.Property,
                                prop3 = relprops.FirstOrDefault(dp => propTags[dp.Tag2 as string].element == 3)?.Property,
                            };

                        }
                    }

                    mapping.outputs = new IOMapping.IO[outputDescs.Length];
                    for (int i = 0; i < outputDescs.Length; ++i)
                    {
                        var odesc = outputDescs[i];
                        var oid = odesc.outputId;

                        var relprops = dprops.Where(dp => (dp.Tag2 is string s && propTags.ContainsKey(s) && propTags[s].uid == oid));
                        var pt = propTags.FirstOrDefault(kv => kv.Value.uid == odesc.outputId);

                        if(pt.Key != null)
                        {
                            mapping.outputs[i] = new IOMapping.IO()
                            {
                                proptag = pt.Value,
                                prop0 = relprops.FirstOrDefault(dp => propTags[dp.Tag2 as string].element == 0)?.Property,
                                prop1 = relprops.FirstOrDefault(dp => propTags[dp.Tag2 as string].element == 1)?.Property,
                                prop2 = relprops.FirstOrDefault(dp => propTags[dp.Tag2 as string].element == 2)?.Property,
                                prop3 = relprops.FirstOrDefault(dp => propTags[dp.Tag2 as string].element == 3)?.Property,
                            };
                        }
                    }
                }

                textureInputs.Clear();
                // Starting from the defaults means inputs without a bound property still carry
                // valid values at their offsets.
                Marshal.Copy(inputDefaults, 0, vbuffer, inputDefaults.Length);

                for (int i = 0; i < mapping.inputs.Length; ++i)
                {
                    var ip = mapping.inputs[i];
                    // Unbound inputs keep their default bytes.
                    if (ip.prop0 == null)
                        continue;

                    var dest = ((byte*)vbuffer + inputOffsets[i]);
                    switch (ip.proptag.ptype)
                    {
                        case PropType.None:
                            break;
                        case PropType.Bool:
                        {
                            var d = (bool*)dest;
                            *d = (bool)ip.prop0.Value;
                            break;
                        }
                        case PropType.Color:
                        {
                            var d = (float*)dest;
                            // Color channels are converted from 0..255 bytes to 0..1 floats; e.g.
                            // R=255 becomes 1.0.
                            var c = (CoreColor)ip.prop0.Value;
                            d[0] = c.R / 255.0f;
                            d[1] = c.G / 255.0f;
                            d[2] = c.B / 255.0f;
                            d[3] = c.A / 255.0f;
                            break;
                        }
                        case PropType.Enum:
                        {
                            var d = (int*)dest;
                            *d = enumValues[ip.proptag.tag][(string)ip.prop0.Value].value;
                            break;
                        }
                        case PropType.Float:
                        case PropType.Rect:
                        {
                            var d = (float*)dest;

                            // Each element is clamped to the tag's float bounds. Elements are
                            // written in order and stop at the first missing property.
                            d[0] = ip.proptag.Clamp((float)ip.prop0.Value);
                            if (ip.prop1 != null)
                            {
                                d[1] = ip.proptag.Clamp((float)ip.prop1.Value);
                                if (ip.prop2 != null)
                                {
                                    d[2] = ip.proptag.Clamp((float)ip.prop2.Value);
                                    if (ip.prop3 != null)
                                        d[3] = ip.proptag.Clamp((float)ip.prop3.Value);
                                }
                            }
                            break;
                        }
                        case PropType.Int:
                        case PropType.OutSize:
                        {
                            var d = (int*)dest;

                            d[0] = ip.proptag.Clamp((int)ip.prop0.Value);
                            if (ip.prop1 != null)
                            {
                                d[1] = ip.proptag.Clamp((int)ip.prop1.Value);
                                if (ip.prop2 != null)
                                {
                                    d[2] = ip.proptag.Clamp((int)ip.prop2.Value);
                                    if (ip.prop3 != null)
                                        d[3] = ip.proptag.Clamp((int)ip.prop3.Value);
                                }
                            }

                            break;
                        }
                        case PropType.Image:
                        {
                            var d = (int*)dest;
                            // An image input writes the index of its texture in textureInputs, or
                            // -1 when no texture is bound.
                            var tex = (ip.prop0 as VResourceProperty)?.Value as VResTexture;

                            if (tex != null && tex.Texture != null)
                            {
                                *d = textureInputs.Count;
                                textureInputs.Add(tex.Texture);
                            }
                            else
                            {
                                *d = -1;
                            }

                            break;
                        }
                    }
                }

                for (int i = 0; i < mapping.outputs.Length; ++i)
                {
                    var op = mapping.outputs[i];

                    // Builds the output's parameter blob by joining the bytes of each dependent
                    // input in output2Input order; e.g. dependencies of 4 and 8 bytes give a
                    // 12-byte blob, with the second value at offset 4. OnAfterValidation reads the
                    // blob back in the same order.
                    var ip = new byte[outputParmSizes[i]];
                    int p = 0;
                    foreach (var uid in output2Input[i])
                    {
                        var input = mapping.inputs[uid];
                        int il = typelenghts[(uint)input.proptag.type];
                        Marshal.Copy(vbuffer + inputOffsets[uid], ip, p, il);
                        p += il;
                    }

                    // Non-image outputs keep their mapping entry and get no texture.
                    if (op.proptag.ptype != PropType.Image)
                    {
                        mapping.outputs[i] = op;
                        continue;
                    }

                    // The parameter set carries this resource, the output index and the blob, so
                    // the same output with different input values yields a different parameter
                    // set.
                    op.texture = (VResSubstanceTexture)renderer.ResourceManager.GetResource(component, op.texture, SubstanceTextureRG.SINGLETON,
                        new SubstanceTexturePS()
                        {
                            linker = new VResourceRef<VResSubstance>(this),
                            outputIndex = i,
                            inputs = ip,
                        });

                    var old = op.prop0?.Value as VResSubstanceTexture;
                    // The property is reassigned only when the texture is new, or the old value is
                    // missing or invalid, and only then is the output's bit set.
                    if ((op.texture?.isNew ?? false) || old == null || !old.IsValid)
                    {
                        if (op.prop0 != null)
                            op.prop0.Value = op.texture;

                        outputMask |= 1ul << i;
                    }

                    // IO is a struct, so the changed copy must be written back into the array.
                    mapping.outputs[i] = op;
                }

                return outputMask;
            }
        }

        public string[] GetEnumNames(string propname)
        {
            // Looks up the tag for a visible property name and returns the item texts in XML
            // order; an unknown name makes a dictionary indexer throw.
            return enumValues[name2Tag[propname]].OrderBy(kv => kv.Value.order).Select(kv => kv.Key).ToArray();
        }

        public string GetOutputName(int index)
        {
            // Returns an empty string when names are not built yet or the entry was not set.
            return outputResNames?[index] ?? "";
        }

        /// <summary>
        /// Bounds-checked lookup that returns null for a wrong index, a foreign mapping object or
        /// an output without a texture; GetTexture and InvalidateTexture check the same way.
        /// </summary>
        public Image GetIcon(object mapping, VRenderer renderer, int index)
        {
            var outputs = (mapping as IOMapping)?.outputs;
            if(outputs != null && index >= 0 && index < outputs.Length)
            {
                return outputs[index].texture?.GetIcon(renderer);
            }

            return null;
        }

        public VTexture GetTexture(object mapping, int index)
        {
            var outputs = (mapping as IOMapping)?.outputs;
            if(outputs != null && index >= 0 && index < outputs.Length)
            {
                return outputs[index].texture?.Texture;
            }

            return null;
        }

        /// <summary>
        /// Counts every engine output, image or not.
        /// </summary>
        public int TextureCount => outputDescs?.Length ?? 0;

        public void InvalidateTexture(object mapping, int index)
        {
            var outputs = (mapping as IOMapping)?.outputs;
            if(outputs != null && index >= 0 && index < outputs.Length)
            {
                outputs[index].texture?.ForceRecreation();
            }
        }

        public IList<string> GetTextureNames(object mapping)
        {
            // One entry per output index; non-image outputs get an empty string so positions line
            // up with GetTexture.
            return ((IOMapping)mapping).outputs.Select(o => o.proptag.ptype == PropType.Image ? o.proptag.label : "").ToList();
        }


        /// <summary>
        /// For each channel, returns its name, the index of its output in outputDescs (-1 if
        /// absent) and its component mask.
        /// </summary>
        public IEnumerable<(string name, int index, int mask)> GetSemantics()
        {
            return channels.Select(ch => (ch.Key, Array.FindIndex(outputDescs, od => od.outputId == ch.Value.outputUid), ch.Value.compMask));
        }



        Runlevel IRunlevel.Filter => Runlevel.Resource;

        RunlevelPriority IRunlevel.Priority => RunlevelPriority.Normal;

        void IRunlevel.OnInit(Runlevel level)
        { }

        /// <summary>
        /// Leaving the resource runlevel frees the engine but keeps the linker; the next SetOutputs
        /// links and creates the engine again.
        /// </summary>
        bool IRunlevel.OnExit(Runlevel level)
        {
            DestroyEngine();

            return true;
        }



        /// <summary>
        /// The buffer is freed before Exit runs; Exit does not touch vbuffer.
        /// </summary>
        protected override void DisposeUnmanagedResource()
        {
            Marshal.FreeHGlobal(vbuffer);
            vbuffer = IntPtr.Zero;

            Exit();
        }

        /// <summary>
        /// Returns the first extra file that decodes as a bitmap; when the description names an
        /// icon, only that entry is tried. Entries that fail to decode are ignored.
        /// </summary>
        protected override Bitmap CreateIcon(VRenderer renderer)
        {
            foreach (var ae in extras)
            {
                try
                {
                    if (iconName != null && ae.Key != iconName)
                        continue;

                    if (Image.FromStream(new MemoryStream(ae.Value)) is Bitmap i)
                        return i;
                }
                catch
                { }
            }
            return null;
        }

        /// <summary>
        /// Queues a render and asks the first creator, if it is a substance node, for a callback
        /// after validation, where OnAfterValidation runs the queue.
        /// </summary>
        internal void AddToRenderList(VTexture dest, in SubstanceTexturePS ps)
        {
            lock (substanceLock)
            {
                renderList.Add((dest, ps));

                if ((FirstCreator as ISubstanceNode) is ISubstanceNode sn)
                    sn.NeedAfterValidation();
            }
        }

        /// <summary>
        /// Renders the outputs queued by AddToRenderList: each with the input values its parameter
        /// set carries (the inputs the output depends on, in output2Input order), the result
        /// uploaded into the texture that asked for it.
        /// </summary>
        internal unsafe void OnAfterValidation(ISubstanceNode node)
        {
            lock (substanceLock)
            {
                // Without an engine there is nothing to do; queued jobs stay in the list in that
                // case.
                if (engine == null || renderList.Count == 0)
                    return;
                // Jobs are taken off the queue before they run, so entries added meanwhile wait
                // for the next call.
                var jobs = renderList.ToArray();
                renderList.Clear();
                foreach (var (dest, ps) in jobs)
                {
                    try
                    {
                        SubstanceEngine.Texture result;
                        using (RunToken.MeasureCpu)
                        {
                            fixed (byte* inputs = ps.inputs)
                            {
                                int p = 0;
                                // Pushes each dependent input from the blob, advancing by its
                                // type's byte size, in the same order SetOutputs wrote them.
                                foreach (var uid in output2Input[ps.outputIndex])
                                {
                                    var type = inputDescs[uid].inputType;
                                    engine.PushSetInput(0, uid, type, (IntPtr)(inputs + p), 0);
                                    p += typelenghts[(uint)type];
                                }
                            }
                            uint index = (uint)ps.outputIndex;
                            // Selects just this output, runs the engine synchronously and reads
                            // the single result back.
                            engine.PushOutputs((uint)SubstanceEngine.OutputSelectionOption.OutOpt_OutIndex, (IntPtr)(&index), 1, 0);
                            engine.Start((uint)SubstanceEngine.SyncOption.Sync_Synchronous | (uint)SubstanceEngine.StartOption.Ending_Stop);
                            engine.GetOutputs((uint)SubstanceEngine.OutputSelectionOption.OutOpt_OutIndex, index, 1, (IntPtr)(&result));
                        }
                        using (UploadToken.MeasureCpu)
                        {
                            // The result is uploaded at 4 bytes per pixel; e.g. 256x256 gives a
                            // pitch of 1024 and 262144 bytes. The gamma is the one chosen for this
                            // output in LinkAndCreateEngine.
                            var para = new CreateTextureExPara
                            {
                                SizeX = result.level0Width,
                                SizeY = result.level0Height,
                                SourcePitch = result.level0Width * 4u,
                                Format = Zalrafen.Kernel.Engine.PixelFormat.ARGB8,
                                DestFormat = Zalrafen.Kernel.Engine.PixelFormat.ARGB8,
                                Gamma = outputGamma[ps.outputIndex],
                            };
                            dest.UpdateHandle(EngineApi.CreateTextureEx(ref para, result.buffer, para.SourcePitch * para.SizeY));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing job is logged, and the remaining jobs still run.
                        VLog.Error(node as IVComponent, "Rendering the Substance output failed: " + ex.Message, VPopup.Never);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the archive named by ps. The whole file is read into memory and pushed to a new
        /// linker whose callbacks collect XML and extra files, and the first XML builds the model.
        /// Outputs are then reselected, after optional merging, with formats and mipmap levels
        /// taken from the texture flags. Equal parameters do nothing; otherwise the old state is
        /// dropped first.
        /// </summary>
        internal void Set(in SubstanceLinker.Context context, in SubstancePS ps)
        {
            lock (substanceLock)
            {
                if (ps.Equals(PS))  // SubstancePS is a struct
                    return;

                Exit();

                // PS is assigned before GetModelFromXml because model building reads PS.TexFlags
                // and clamps PS.GraphIndex.
                PS = ps;

                // A null file leaves the resource empty and not valid.
                if (ps.FileURI == null)
                    return;

                byte[] assembly;
                using (var istream = VRenderer.INSTANCE.UriManager.GetReadStream(ps.FileURI))
                {
                    using (var ms = new MemoryStream())
                    {
                        istream.CopyTo(ms);
                        assembly = ms.ToArray();
                    }
                }

                linker = new SubstanceLinker.Handle(context);

                linker.ArchiveExtra += OnArchiveExtra;
                linker.ArchiveXml += OnArchiveXml;
                linker.Error += OnError;

                xmls = new Dictionary<string, XmlDocument>();
                extras = new Dictionary<string, byte[]>();

                var h = new GCHandle();
                try
                {
                    exDuringCB = null;

                    // The array is pinned so its address stays fixed while the linker reads it;
                    // the handle is freed after the push.
                    h = GCHandle.Alloc(assembly, GCHandleType.Pinned);

                    linker.PushAssemblyMemory(h.AddrOfPinnedObject(), (ulong)assembly.Length);
                }
                finally
                {
                    h.Free();
                }

                // Callback exceptions are held instead of crossing the native call, and are
                // rethrown here after it returns.
                if (exDuringCB != null)
                    throw exDuringCB;

                // Without metadata no model can be built, so the linker is dropped and the
                // resource stays invalid.
                if (xmls.Count == 0)
                {
                    linker.Dispose();
                    linker = null;

                    VLog.Error((IVComponent)Creators.FirstOrDefault(), "Substance archive doesn't contain XML metadata", VPopup.DesignOnly);
                    return;
                }


                var culture = CultureInfo.CurrentCulture;
                try
                {
                    CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                    // Only the first XML document in the dictionary is read.
                    GetModelFromXml(xmls.First().Value);
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                }

                // All outputs are unselected first; only those selected below, plus any outputs
                // created by merging, take part.
                linker.SelectOutputs(SubstanceLinker.Select.Select_UnselectAll, 0);

                if (ps.CoalesceChannels)
                {
                    OptimizeChannels();
                }

                {
                    int forceLevel;
                    // The masked flags map to a forced mipmap level passed to SetOutputFormat:
                    // MipmapForceOn gives 0, both mask bits give 1, and anything else gives -1.
                    switch (ps.TexFlags & TextureFlags.MipmapMask)
                    {
                        case TextureFlags.MipmapForceOn:
                            forceLevel = 0;
                            break;
                        case TextureFlags.MipmapMask:
                            forceLevel = 1;
                            break;
                        default:
                            forceLevel = -1;
                            break;
                    }

                    // Selects one output per node: element 0 only, leaving out merged tags.
                    foreach (var kv in propTags.Where(p => p.Value.isOutput && p.Value.element == 0 && !p.Value.coalesced))
                    {
                        linker.SelectOutputs(SubstanceLinker.Select.Select_Select, kv.Value.uid);

                        if (kv.Value.ptype == PropType.Image)
                        {
                            uint format = (uint)kv.Value.format;
                            // DepthForce8 keeps only the format bits in 12; the full depth mask
                            // keeps those bits and sets 16. E.g. format 21 becomes 4 or 20.
                            switch (ps.TexFlags & TextureFlags.DepthMask)
                            {
                                case TextureFlags.DepthForce8:
                                    format &= 12u;
                                    break;
                                case TextureFlags.DepthMask:
                                    format = (format & 12u) | 16u;
                                    break;
                            }

                            linker.SetOutputFormat(kv.Value.uid, format, forceLevel);
                        }
                    }

                    // Bumps the generation counter after the model and outputs change.
                    generation++;
                }
            }
        }

        /// <summary>
        /// Drops the engine, the linker and every derived table so the next Set starts from
        /// nothing; does nothing when no linker exists.
        /// </summary>
        internal void Exit()
        {
            lock (substanceLock)
            {
                if (!IsValid)
                    return;

                DestroyEngine();

                linker.Dispose();
                linker = null;
                engineData = IntPtr.Zero;

                graphs = null;
                propTags = null;
                name2Tag = null;
                input2Output = null;
                propsTouched = null;
                enumValues = null;

                output2Input = null;

                inputDefaults = null;
                inputDescs = null;
                inputOffsets = null;

                outputDescs = null;
                outputParmSizes = null;
                outputResNames = null;

                propsTouched = null;

                // Queued renders refer to the old engine's outputs, so they are discarded.
                renderList.Clear();

                // recreated by calling Exit()->Set()
                xmls.Clear();
                extras.Clear();

                // Makes CreateIcon run again for the next archive.
                ClearIcon();
            }
        }

#pragma warning disable IDE0060
        /// <summary>
        /// Logged under a fixed source name, because the callback receives no component.
        /// </summary>
        internal void OnError(uint severity, string msg)
        {
            VLog.Error("subst", "Substance linker error: " + msg, VPopup.DesignOnly);
        }

        /// <summary>
        /// Parses each XML file from the archive with XmlResolver set to null, so no external
        /// resources are fetched. Errors are stored for Set to rethrow.
        /// </summary>
        internal void OnArchiveXml(string basename, string xmlContent)
        {
            try
            {
                var doc = new XmlDocument { XmlResolver = null };

                doc.LoadXml(xmlContent);

                xmls[basename] = doc;
            }
            catch (Exception ex)
            {
                exDuringCB = ex;
            }
        }

        /// <summary>
        /// Copies the native extra file into a managed array keyed by its base name; errors are
        /// stored for Set to rethrow.
        /// </summary>
        internal void OnArchiveExtra(string basename, IntPtr extraContent, ulong extraSize)
        {
            try
            {
                byte[] data = new byte[extraSize];
                Marshal.Copy(extraContent, data, 0, (int)extraSize);

                extras[basename] = data;
            }
            catch (Exception ex)
            {
                exDuringCB = ex;
            }
        }

        /// <summary>
        /// Handles the engine's OutOfMemory event, which LinkAndCreateEngine hooks when it creates
        /// the engine.
        /// </summary>
        internal void OnOutOfMemory(int type)
        {
            VLog.Fatal(FirstCreator, "Out of Memory while computing Substance output", VPopup.DesignOnly);
        }

        /// <summary>
        /// Links the archive when no engine data exists, then creates the engine and reads its
        /// input and output descriptions into the offset, default, dependency, name and gamma
        /// tables. Returns true when an engine already existed, and false when one was just created
        /// or no linker is loaded; SetOutputs uses this to decide whether to rebuild its mapping.
        /// </summary>
        unsafe private bool LinkAndCreateEngine()
        {
            if (linker == null)
                return false;

            lock (substanceLock)
            {
                if (engineData == IntPtr.Zero)
                {
                    linker.Link(out engineData, out engineDataSize);
                    // Any engine built from earlier data is dropped, so a new one is created from
                    // the freshly linked data.
                    DestroyEngine();
                }

                if (engine != null)
                    return true;

                SubstanceEngine.HardResources hard = new SubstanceEngine.HardResources();

                engine = new SubstanceEngine.Handle(SubstanceRG.SINGLETON.GetEngineContext(), engineData, engineDataSize, hard);
                engine.OutOfMemory += OnOutOfMemory;

                engine.GetDesc(out dataDesc);

                inputDescs = new SubstanceEngine.InputDesc[(int)dataDesc.inputsCount];
                inputOffsets = new int[(int)dataDesc.inputsCount];

                var iid2index = new Dictionary<uint, uint>();
                int al = 0;
                // Inputs are laid out back to back in engine order; e.g. sizes 4, 16 and 8 give
                // offsets 0, 4 and 20 and a 28-byte default block.
                for (uint i = 0; i < inputDescs.Length; ++i)
                {
                    inputOffsets[i] = al;
                    engine.GetInputDesc(i, out inputDescs[i]);

                    // Maps each engine uid to its engine index, so dependency sets can be stored
                    // as indices.
                    iid2index[inputDescs[i].inputId] = i;

                    int l = typelenghts[(uint)inputDescs[i].inputType];

                    // Copies the input's default value bytes, taken from its descriptor, into the
                    // staging buffer at the running offset.
                    Buffer.MemoryCopy((void*)inputDescs[i].typeIntegerX, (void*)(vbuffer + al), 1024 - al, l);
                    al += l;
                }

                inputDefaults = new byte[al];
                Marshal.Copy(vbuffer, inputDefaults, 0, al);

                outputDescs = new SubstanceEngine.OutputDesc[(int)dataDesc.outputsCount];
                outputParmSizes = new int[outputDescs.Length];
                outputResNames = new string[outputDescs.Length];
                output2Input = new List<SortedSet<uint>>(outputDescs.Length);

                outputGamma = new List<GammaEnum>(outputDescs.Length);
                for (uint i = 0; i < outputDescs.Length; ++i)
                {
                    engine.GetOutputDesc(i, out outputDescs[i]);

                    var uid = outputDescs[i].outputId;

                    // Outputs without a tag get no name and no dependency set.
                    var kv = propTags.FirstOrDefault(pt => pt.Value.uid == uid);
                    if (kv.Key != null)
                    {
                        // The name lists the output's channel names, ordered by component mask,
                        // followed by the selected graph; e.g. "ambientOcclusion,roughness
                        // (Graph1)".
                        var chName = String.Join(",", channels.Where(c => c.Value.outputUid == uid).OrderBy(c => c.Value.compMask).Select(c => c.Key));
                        outputResNames[i] = chName + " (" + graphs[PS.GraphIndex] + ")";

                        // An output depends on every input whose alteroutputs list names it; the
                        // sorted set keeps the blob order stable.
                        var deps = new SortedSet<uint>(input2Output.Where(io => io.Value.Contains(uid)).Select(io => iid2index[io.Key]));
                        outputParmSizes[i] = deps.Sum(ii => typelenghts[(uint)inputDescs[ii].inputType]);
                        output2Input.Add(deps);
                    }

                    // The first non-Linear gamma among the output's channels wins; if there is
                    // none, the gamma stays Linear.
                    var gamma = GammaEnum.Linear;
                    foreach (var ch in channels)
                    {
                        if (ch.Value.outputUid == uid && gamma == GammaEnum.Linear)
                        {
                            gamma = ch.Value.gamma;
                        }
                    }
                    outputGamma.Add(gamma);
                }

                return false;
            }
        }

        /// <summary>
        /// Disposes the engine and clears the engine data and descriptors, so the next
        /// LinkAndCreateEngine links again; without an engine nothing changes.
        /// </summary>
        private void DestroyEngine()
        {
            lock (substanceLock)
            {
                if (engine == null)
                    return;

                engine.Dispose();
                engine = null;
            }

            engineData = IntPtr.Zero;

            inputDescs = null;
            outputDescs = null;
        }

        /// <summary>
        /// Fills graphs, propTags, channels, name2Tag, input2Output and guiGroups from the
        /// description: the global section first, then only the graph at PS.GraphIndex, after
        /// clamping that index to the number of graphs. Must run under the invariant culture and
        /// after PS is set.
        /// </summary>
        [Localizable(false)]
        private void GetModelFromXml(XmlDocument doc)
        {
            if (doc == null)
                return;


            this.graphs = new List<string>();
            propTags = new Dictionary<string, PropTag>();
            channels = new Dictionary<string, VResSubstance.Channel>();
            name2Tag = new Dictionary<string, string>();
            input2Output = new Dictionary<uint, HashSet<uint>>();
            guiGroups = new Dictionary<string, string>();


            int sort = 100;

            // Turns one input or output node into one tag per element, records which outputs an
            // input alters, and for image outputs records channel metadata.
            void ProcessNode(XmlNode xi, bool isout)
            {
                uint uid = uint.Parse(xi.Attributes["uid"].InnerText);
                var type = (SubstanceEngine.IOType)(int)(uint.Parse(xi.Attributes["type"]?.InnerText ?? "5"));
                int elems = 1;

                var xmlgui = xi.SelectSingleNode(isout ? "outputgui" : "inputgui");
                var xmlvals = xmlgui?.FirstChild;

                PropType ptype = PropType.None;
                bool clamp = false;

                var ident = xi.Attributes["identifier"]?.InnerText;
                // Nodes without an identifier produce nothing, not even links.
                if (ident == null)
                    return;

                string name = "";
                string desc = "";

                // The output size input is always treated as two integer elements, X and Y,
                // whatever its GUI says.
                if (ident == "$outputsize")
                {
                    //custom, because default and min-max behavour is broken
                    ptype = PropType.OutSize;
                    elems = 2;
                }
                else if (ident == "$randomseed")
                {
                    ptype = PropType.Int;
                    elems = 1;
                }
                else if (xmlgui != null)
                {
                    var widget = xmlgui.Attributes["widget"]?.InnerText ?? "default";
                    // With no explicit widget, image-typed nodes become images and everything else
                    // becomes a slider.
                    if (widget == "default")
                    {
                        widget = type == SubstanceEngine.IOType.IOType_Image ? "image" : "slider";
                    }

                    clamp = (xmlvals?.Attributes["clamp"]?.InnerText ?? "off") == "on";

                    switch (widget)
                    {
                        case "color":
                            ptype = PropType.Color;
                            elems = 1;
                            break;
                        case "rect":
                            ptype = PropType.Rect;
                            elems = 4;
                            break;
                        case "togglebutton":
                        case "checkbox":
                            ptype = PropType.Bool;
                            // Booleans and sliders take their element count from typeelems for the
                            // IO type, so a type whose entry is 3 gives three tags.
                            elems = typeelems[(uint)type];
                            break;
                        case "image":
                            ptype = PropType.Image;
                            break;
                        case "combobox":
                            ptype = PropType.Enum;
                            break;
                        default:
                            elems = typeelems[(uint)type];
                            // IO types from Float to Float4 become Float; any other type becomes
                            // Int.
                            if(type >= SubstanceEngine.IOType.IOType_Float && type <= SubstanceEngine.IOType.IOType_Float4)
                                ptype = PropType.Float;
                            else
                                ptype = PropType.Int;
                            break;

                    }
                }

                if (!isout)
                {
                    // translate linkin to linkouts
                    var links = (xi.Attributes["alteroutputs"]?.InnerText ?? "").Split(',');
                    var linkset = new HashSet<uint>();
                    foreach (var l in links)
                    {
                        if (!String.IsNullOrEmpty(l))
                            linkset.Add(UInt32.Parse(l));
                    }
                    input2Output[uid] = linkset;
                }

                var deflv = xi.Attributes["default"]?.InnerText ?? "";
                // A color keeps its whole default as one value, since one color property covers
                // all components.
                var dvs = ptype == PropType.Color ? new string[] { deflv } : deflv.Split(',');

                for (int i = 0; i < elems; i++)
                {
                    var ename = isout ? 'O' : 'I';
                    string tag = $"{ename}:{ident}:{ptype}:{i}";

                    int.TryParse(xi.Attributes["format"]?.InnerText ?? "", out int format);
                    int.TryParse(xi.Attributes["mipmaps"]?.InnerText ?? "", out int mipmaps);

                    int.TryParse(xi.Attributes["width"]?.InnerText ?? "", out int width);
                    int.TryParse(xi.Attributes["height"]?.InnerText ?? "", out int height);

                    // Missing or zero sizes, or a dynamic size, are stored as -1 on both axes.
                    if (width == 0 || height == 0 || (xi.Attributes["dynamicsize"]?.InnerText ?? "") == "yes")
                    {
                        width = height = -1;
                    }

                    int mini = int.MinValue;
                    int maxi = int.MaxValue;

                    float minf = float.MinValue;
                    float maxf = float.MaxValue;

                    if (clamp)
                    {
                        var ss = (xmlvals?.Attributes["min"]?.InnerText ?? "").Split(',');
                        var es = (xmlvals?.Attributes["max"]?.InnerText ?? "").Split(',');

                        // Each bound uses the element index modulo the list length, so one value
                        // applies to every element. Integer and float parses are tried separately,
                        // so "0.5" sets only the float bound.
                        if (ss != null && ss.Length > 0 && Int32.TryParse(ss[i % ss.Length], out int iv))
                        {
                            mini = iv;
                        }

                        if (es != null && es.Length > 0 && Int32.TryParse(es[i % es.Length], out int iv2))
                        {
                            maxi = iv2;
                        }

                        if (ss != null && ss.Length > 0 && Single.TryParse(ss[i % ss.Length], out float fv))
                        {
                            minf = fv;
                        }

                        if (es != null && es.Length > 0 && Single.TryParse(es[i % es.Length], out float fv2))
                        {
                            maxf = fv2;
                        }

                    }

                    if (ident == "$outputsize")
                    {
                        // The two output-size elements are named OutputSizeX and OutputSizeY.
                        name = "OutputSize" + (new[] { "X", "Y" })[i];
                        desc = "Output size";
                    }
                    else if (ident == "$randomseed")
                    {
                        name = "RandomSeed";
                    }
                    else
                    {
                        // Labels lose their spaces so they work as property names; without a label
                        // the identifier is used.
                        var label = xmlgui?.Attributes["label"]?.InnerText.Replace(" ", "");
                        if (label == null)
                            label = ident;

                        name = label;

                        var descI = xmlgui?.Attributes["description"]?.InnerText;
                        if (descI == null)
                            descI = "";

                        desc = descI;

                        // Multi-element names use labelN from the GUI values when given. Otherwise
                        // they are the base name plus Left/Top/Right/Bottom for rects, or X/Y/Z/W,
                        // e.g. "TilingY".
                        if (elems > 1)
                        {
                            var elabel = xmlvals?.Attributes[$"label{i}"]?.InnerText.Replace(" ", "");
                            if (!String.IsNullOrEmpty(elabel))
                            {
                                name = elabel;
                            }
                            else
                            {
                                if (ptype == PropType.Rect)
                                    name += (new[] { "Left", "Top", "Right", "Bottom" })[i];
                                else
                                    name += "XYZW"[i];
                            }
                        }
                    }

                    // A later element with the same name replaces the earlier mapping.
                    name2Tag[name] = tag;

                    var group = xmlgui?.Attributes["group"]?.InnerText;
                    if (group != null)
                    {
                        // Groups are resolved to labels through guiGroups; an unknown id falls
                        // back to Inputs or Outputs.
                        if (guiGroups.ContainsKey(group))
                        {
                            group = guiGroups[group];
                        }
                        else
                        {
                            group = null;
                        }
                    }

                    if (group == null)
                        group = isout ? "Outputs" : "Inputs";


                    propTags[tag] = new PropTag()
                    {
                        xi = xi,
                        tag = tag,
                        category = group,
                        uid = uid,
                        type = type,
                        ptype = ptype,
                        isOutput = isout,
                        element = i,
                        minI = mini,
                        maxI = maxi,
                        minF = minf,
                        maxF = maxf,
                        scale = 1f,
                        label = name,
                        desc = desc,
                        vdefault = (i < dvs.Length ? dvs[i] : ""),
                        sort = sort++,

                        format = format,
                        mipmaps = mipmaps,
                        width = width,
                        height = height,
                    };

                    // Add Metadata for (potential) swizzling cores

                    if (isout && ptype == PropType.Image)
                    {
                        // Each channel entry gives comma-separated semantic names and a component
                        // string; every name becomes one channels entry.
                        var cs = xmlgui.SelectNodes("channels//channel").OfType<XmlNode>();

                        foreach (var ch in cs)
                        {
                            var chn = (ch.Attributes["names"]?.InnerText ?? "").Split(',').Select(n => n.Trim());

                            int comp = 0;

                            var cs2 = ch.Attributes["components"]?.InnerText ?? "RGBA";
                            // Mask bits are R=1, G=2, B=4 and A=8; e.g. "RGB" gives 7 and the
                            // default "RGBA" gives 15.
                            if (cs2.IndexOf("R", StringComparison.InvariantCultureIgnoreCase) >= 0) comp |= 0x01;
                            if (cs2.IndexOf("G", StringComparison.InvariantCultureIgnoreCase) >= 0) comp |= 0x02;
                            if (cs2.IndexOf("B", StringComparison.InvariantCultureIgnoreCase) >= 0) comp |= 0x04;
                            if (cs2.IndexOf("A", StringComparison.InvariantCultureIgnoreCase) >= 0) comp |= 0x08;

                            // The output format's bits in 12 narrow the mask: a value of 8 cuts it
                            // to 7, dropping A, and a value of 12 leaves only R.
                            switch (format & 12)
                            {
                                case 8:
                                    comp &= 7;
                                    break;
                                case 12:
                                    comp &= 1;
                                    break;
                            }

                            var gamma = GammaEnum.Linear;

                            // The texture flags set a base gamma, and the channel's colorspace
                            // attribute overrides it.
                            switch (PS.TexFlags & TextureFlags.GammaMask)
                            {
                                case TextureFlags.GammaSrgb:
                                    gamma = GammaEnum.SRGB;
                                    break;
                                case TextureFlags.GammaLinear:
                                    gamma = GammaEnum.ForceLinear;
                                    break;
                            }

                            var cs3 = ch.Attributes["colorspace"]?.InnerText ?? "";
                            if (cs3.IndexOf("srgb", StringComparison.InvariantCultureIgnoreCase) >= 0)
                                gamma = GammaEnum.SRGB;
                            else if (cs3.IndexOf("linear", StringComparison.InvariantCultureIgnoreCase) >= 0)
                                gamma = GammaEnum.ForceLinear;

                            foreach (var name2 in chn)
                            {
                                int comp2 = comp;
                                var gamma2 = gamma;
                                bool know = false;

                                // Known semantic names fix the mask and gamma: normal keeps the
                                // first three bits, single-value maps keep the lowest set bit, and
                                // color names keep what was derived. Other names are kept with
                                // know set to false.
                                switch (name2)
                                {
                                    case "normal":
                                        comp2 &= 7;
                                        gamma2 = GammaEnum.Normal;
                                        know = true;
                                        break;
                                    case "opacity":
                                    case "ambientOcclusion":
                                    case "metallic":
                                    case "specularLevel":
                                    case "roughness":
                                    case "glossiness":
                                    case "displacemant":
                                        comp2 = ToOneChannel(comp2);
                                        gamma2 = GammaEnum.Linear;
                                        know = true;
                                        break;
                                    case "height":
                                        comp2 = ToOneChannel(comp2);
                                        gamma2 = GammaEnum.Height;
                                        know = true;
                                        break;
                                    case "baseColor":
                                    case "diffuse":
                                    case "diffuseColor":
                                    case "specular":
                                    case "specularColor":
                                    case "emissive":
                                        know = true;
                                        break;
                                    default:
                                        break;
                                }

                                // Names must be unique across the graph; Add throws if a name
                                // appears again.
                                channels.Add(name2, new VResSubstance.Channel() { knownSemantic = know, outputUid = uid, compMask = comp2, gamma = gamma2 });
                            }
                        }
                    }
                }
            }

#pragma warning restore IDE0060

            // Reads the icon name, the GUI group labels, and then the inputs and outputs under one
            // section; a null section is ignored.
            void Process(XmlNode parent)
            {
                if (parent == null)
                    return;

                // Set for the global section and again for the selected graph, so the graph's
                // attribute replaces the global one, even with null.
                iconName = parent.Attributes["icon"]?.InnerText;

                // Group identifiers map to labels without spaces; a group missing either attribute
                // makes the lookup throw.
                foreach(var gg in parent.SelectNodes("guigroups//guigroup").OfType<XmlNode>().Select(gg => (id: gg.Attributes["identifier"].InnerText, label: gg.Attributes["label"].InnerText.Replace(" ", ""))))
                {
                    guiGroups[gg.id] = gg.label;
                }

                foreach (XmlNode xi in parent.SelectNodes("inputs//input"))
                {
                    ProcessNode(xi, false);
                }

                foreach (XmlNode xo in parent.SelectNodes("outputs//output"))
                {
                    ProcessNode(xo, true);
                }
            }

            // Keeps the lowest set bit, e.g. 6 gives 2 and 15 gives 1.
            int ToOneChannel(int m)
            {
                return m & -m;
            }

            var gxi = doc.SelectSingleNode("/sbsdescription/global");
            Process(gxi);

            var graphs = doc.SelectNodes("/sbsdescription/graphs//graph");
            // An index past the end is pulled back to the last graph; with no graphs it becomes -1
            // and no graph is processed.
            PS.GraphIndex = Math.Min(PS.GraphIndex, graphs.Count - 1);

            foreach (XmlNode xg in graphs)
            {
                // The number of names collected so far equals the position of the current graph,
                // so only the selected graph is processed.
                if (this.graphs.Count == PS.GraphIndex)
                    Process(xg);

                this.graphs.Add(xg.Attributes["label"].InnerText.Replace(" ", ""));
            }
        }

        /// <summary>
        /// Repeatedly merges outputs into one new linker output whose components are shuffled from
        /// them, up to four per output. Each merged output must carry a single used
        /// single-component channel and share size and mipmap count with the others. Tags, links
        /// and channels of the merged outputs are redirected to the new output. The loop ends when
        /// no group of two or more is found.
        /// </summary>
        [Localizable(false)]
        private void OptimizeChannels()
        {
            // True for masks with exactly one of the four low bits set.
            bool IsSingleCh(int m)
            {
                return m == 1 || m == 2 || m == 4 || m == 8;
            }

            // Counts trailing zero bits, e.g. 4 gives 2; this is the component index passed to the
            // shuffle.
            uint ToEnglishIdx(int p)
            {
                uint z = 0;
                while (p != 0 && (p & 1) == 0)
                {
                    p >>= 1;
                    z++;
                }

                return z;
            }

            if (linker == null)
                return;

            #region Output coalescing

            int coalesce = 0;

            GammaEnum defGamma = GammaEnum.Linear;

            Dictionary<int, (string key, string name)> swizzlindx = new Dictionary<int, (string key, string name)>();
            while (true)
            {
                // Each round restarts the search over the current channels, since the previous
                // round rewrote some of them.
                swizzlindx.Clear();


                foreach (var ch in channels)
                {
                    if (!IsSingleCh(ch.Value.compMask))
                        continue;

                    // Skipped unless this channel's mask equals the OR of all masks on its output,
                    // that is, it is the output's only used component. After a merge, channels on
                    // the new output no longer pass this test, which ends the loop.
                    if (channels.Where(c => c.Value.outputUid == ch.Value.outputUid).Aggregate(0, (m, c) => m = m | c.Value.compMask) != ch.Value.compMask)
                        continue;   // not every output is used


                    var outputtag = propTags.First(pt => pt.Value.uid == ch.Value.outputUid);
                    var outputdesc = outputtag.Value;
                    swizzlindx.Clear();

                    // The group's starting format keeps bits 16 and 64 of the first output's
                    // format, and the group's gamma starts from that output's channel.
                    coalesce = outputdesc.format & 80;
                    defGamma = ch.Value.gamma;

                    foreach (var ch2 in channels)
                    {
                        if (!IsSingleCh(ch2.Value.compMask))
                            continue;

                        if (channels.Where(c => c.Value.outputUid == ch2.Value.outputUid).Aggregate(0, (m, c) => m = m | c.Value.compMask) != ch2.Value.compMask)
                            continue;   // not every output is used

                        outputtag = propTags.First(pt => pt.Value.uid == ch2.Value.outputUid);
                        var outputdesc2 = outputtag.Value;
                        // Only outputs with equal width, height and mipmap count can share one
                        // texture.
                        if ((outputdesc.width != outputdesc2.width) || (outputdesc.height != outputdesc2.height) || (outputdesc.mipmaps != outputdesc2.mipmaps))
                            continue;


                        // Linear channels start at slot 3 and others at slot 0, moving to the next
                        // free slot modulo 4; e.g. three linear channels take slots 3, 0 and 1.
                        int swz = ch2.Value.gamma == GammaEnum.Linear ? 3 : 0;
                        while (swizzlindx.ContainsKey(swz))
                            swz = (swz + 1) % 4;


                        // a height map only goes into the first channel
                        if (String.Compare(ch2.Key, "height", StringComparison.InvariantCultureIgnoreCase) == 0 && swz != 0)
                            continue;



                        // A channel with a different gamma may sit in slot 3 only if it is linear.
                        // In slots 0 to 2 it is accepted only while those slots are empty, and
                        // then its gamma becomes the group's.
                        if (ch2.Value.gamma != defGamma)
                        {
                            if (swz == 3)
                            {
                                if (ch2.Value.gamma != GammaEnum.Linear)
                                    continue;
                            }
                            else
                            {
                                if(swizzlindx.ContainsKey(0) || swizzlindx.ContainsKey(1) || swizzlindx.ContainsKey(2))
                                    continue;

                                defGamma = ch2.Value.gamma;
                            }
                        }

                        // Format bits are merged: the running value takes a candidate's bits only
                        // when the candidate is 64 and the running value is 80, or the candidate
                        // is 16 and the running value is 0.
                        var fmt = outputdesc2.format & 80;
                        if (fmt != coalesce)
                        {
                            if ((fmt & 64) != 0)
                            {
                                if ((fmt & 64) == 0 || (fmt == 64 && coalesce == 80))
                                    coalesce = fmt;
                            }
                            else if (fmt == 16 && coalesce == 0)
                            {
                                coalesce = fmt;
                            }
                        }

                        swizzlindx.Add(swz, (ch2.Key, outputdesc2.label));

                        // Stops once all four slots are filled.
                        if (swizzlindx.Count == 4)
                            break;

                    }

                    // A group of two or more ends the scan for this round; a single channel does
                    // not get a new output.
                    if (swizzlindx.Count > 1)
                        break;
                }


                if (swizzlindx.Count <= 1)
                    break;


                // Build the output with new channel mapping
                var shuff = new SubstanceLinker.Shuffle()
                {
                    useLevels = 0,
                };

                foreach (var item in swizzlindx)
                {
                    var channel = channels[item.Value.key];
                    var chun = new SubstanceLinker.Channel()
                    {
                        outputUID = channel.outputUid,
                        channelIndex = ToEnglishIdx(channel.compMask),
                    };

                    switch (item.Key)
                    {
                        case 0:
                            shuff.channels0 = chun;
                            break;
                        case 1:
                            shuff.channels1 = chun;
                            break;
                        case 2:
                            shuff.channels2 = chun;
                            break;
                        case 3:
                            shuff.channels3 = chun;
                            break;
                    }
                }

                // Size and base mipmap count come from the first slot's output; the mipmap and
                // depth flags then override them as in Set.
                var singlech = channels[swizzlindx.First().Value.key];
                var outdesc = propTags.First(pt => pt.Value.uid == singlech.outputUid).Value;

                int ts = outdesc.mipmaps;

                switch (PS.TexFlags & TextureFlags.MipmapMask)
                {
                    case TextureFlags.MipmapForceOn:
                        ts = 0;
                        break;
                    case TextureFlags.MipmapMask:
                        ts = 1;
                        break;
                    default:
                        break;
                }

                switch (PS.TexFlags & TextureFlags.DepthMask)
                {
                    case TextureFlags.DepthForce8:
                        coalesce = coalesce & 12;
                        break;
                    case TextureFlags.DepthMask:
                        coalesce = (coalesce & 12) | 16;
                        break;
                    default:
                        break;
                }

                var outputcreation = new SubstanceLinker.OutputCreate()
                {
                    forceHeight = outdesc.height,
                    forceWidth = outdesc.width,
                    format = coalesce,
                    hvFlip = SubstanceLinker.HVFlip.Flip_No,
                    mipmapLevelsCount = ts,
                    useShuffling = 1,
                    shuffle = shuff,
                };

                // The linker returns the uid of the new output.
                linker.CreateOutputEx(out var newuid, outputcreation);

                foreach (var item in swizzlindx)
                {
                    var key = item.Value.key;
                    var olduid = channels[key].outputUid;

                    // Removes the old output's tag, and makes every input that altered the old
                    // output alter the new one.
                    propTags.Remove(propTags.First(pt => pt.Value.uid == olduid).Key);

                    foreach (var io2i in input2Output)
                    {
                        if (io2i.Value.Remove(olduid))
                            io2i.Value.Add(newuid);
                    }

                    // Each merged channel now points at the new output, with the single bit of its
                    // slot and the group's gamma.
                    channels[key] = new VResSubstance.Channel() { gamma = defGamma, outputUid = newuid, knownSemantic = true, compMask = 1 << item.Key };
                }


                string name = "";
                // The new label joins the merged outputs' labels by slot with "_", using "-" for
                // empty slots; e.g. slots 0 and 3 give "AO_-_-_Rough".
                for (int i = 0; i <= swizzlindx.Max(c => c.Key); ++i)
                {
                    if (i > 0)
                        name += "_";

                    if (swizzlindx.ContainsKey(i))
                        name += swizzlindx[i].name;
                    else
                        name += "-";
                }

                // The new tag is a copy of the first slot's output tag with a new uid, label and
                // key, and coalesced set.
                outdesc.coalesced = true;
                outdesc.uid = newuid;
                outdesc.label = name;
                outdesc.tag = "O:" + outdesc.label + ":Image:0";

                propTags[outdesc.tag] = outdesc;
            }


            #endregion
        }

        /// <summary>
        /// Semantic information for one named output channel: its output uid, its component mask
        /// (R=1, G=2, B=4, A=8), the gamma used for uploading, and whether the name is a recognised
        /// semantic.
        /// </summary>
        struct Channel
        {
            public bool knownSemantic;
            public uint outputUid;
            public int compMask;

            public GammaEnum gamma;
        }

        #region Static

        readonly static object runLock = new object();

        #endregion
    }

}
