/*
 * Base for text effect components that turn a TextSource text resource into a TextResult text
 * resource. When the input group is invalidated, validation asks the renderer's resource manager
 * for a result, passing this component as the generator and a parameter set supplied by the
 * subclass. GenerateResource clones the source text, reusing the previous result's text object
 * when one exists, and lets the subclass hook GenerateResource2 change the copy. GetFontImage
 * walks back along the TextSource binding to find an image.
 */
using System;
using System.Runtime.Serialization;
using System.Drawing.Design;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using Zalrafen.Fonts;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;

namespace Zalrafen.Text
{
	[VToolBoxItem("Text Effects", "", "Icons.TextFxBase.png", "Zalrafen.Nodes.Design")]
    [PropertyBindingTransformer("TextSource", "TextResult")]
    [ClassIcon("Icons.TextFxBase.png", "Zalrafen.Nodes.Design")]
    [Category("Text"), Sort(100)]
    abstract public class TextEffectBase : VComponent, IResourceGenerator, IManagedCategories
	{
        protected VResourceProperty _TextSource;
		protected VResourceProperty _TextResult;
		
		/// <summary>
		/// Subclasses return the values that shape their effect; the value is handed to GetResource
		/// together with this component as the generator.
		/// </summary>
		protected abstract System.ValueType GetParameterSet();

        protected override BGroup InputGroups { get { return BGroup.Input; } }
		           
        public TextEffectBase(VSite site, string name)
            : base(site, name)
        {
            _TextSource = new VResourceProperty(BGroup.Input, this, typeof(VResText));
            _TextResult = new VResourceProperty(BGroup.OutputResult, this, typeof(VResText));
        }

        #region Serialization
        protected override void Serialize(ISerializer serializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Serialize(serializer, context);
            // Fields are written in this order under version 1; Deserialize reads them back in the
            // same order, so the two methods must change together.
            serializer.WriteVersion(1);

            serializer.Write(_TextSource);
            serializer.Write(_TextResult);
        }

        protected override void Deserialize(IDeserializer deserializer, System.Runtime.Serialization.StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            
            _TextSource = (VResourceProperty)deserializer.ReadObject();
            _TextResult = (VResourceProperty)deserializer.ReadObject();
        }
        #endregion

        #region VProperty
        [Category("Text")]
        [VBindable]
        public VResText TextSource
        {
            get
            {
                return (VResText)_TextSource.Value;
            }
            set
            {
                _TextSource.Value = value;
            }
        }

        [Category("Text"), VBindable(VBindableSupport.Read)]
        public VResText TextResult
        {
            get
            {
                return (VResText)_TextResult.Value;
            }
        }
        #endregion

        #region ValidateComponent
        protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
		{
			// Only input changes rebuild the result.
			if ((groups & BGroup.Input) != BGroup.None)
            {
                ValueType ps = GetParameterSet();                                
                // The current result is offered as the reuse candidate, and the resource returned
                // replaces it; OutputResult is then added so that dependents pick up the new text.
                _TextResult.Value = renderer.ResourceManager.GetResource(this, _TextResult.Value, this, ps);
                groups |= BGroup.OutputResult;
            }

            return groups;
		}
        #endregion

        #region IResourceGenerator Members
        /// <summary>
        /// A null source resource or null source text leaves dstText null, so the result resource
        /// is given no text.
        /// </summary>
        public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
        {
            VResText result = reuse as VResText;
            VResText srcRes = (VResText)_TextSource.Value;
            VText srcText = null;
            VText dstText = null;

            if (srcRes != null)
            {
                srcText = srcRes.Text;                
                if (srcText != null)
                {
                    if (result != null && result.Text != null)
                    {
                        dstText = result.Text;
                        dstText = srcText.Clone(dstText); // should be cheaper this way (reuse old instance)
                    }
                    else
                        dstText = srcText.Clone();
                    
                    // Invisible source text is still copied, but the effect is skipped, so the
                    // output equals the source.
                    if (srcText.IsVisible)
                        GenerateResource2(manager, srcText, dstText, parameterSet);
                }
            }
            
            // A reused resource is updated in place and returned; otherwise a new resource wraps
            // the text.
            if (result != null)
            {
                result.SetText(dstText);
                return result;
            }
            else 
                return new VResText(manager, dstText);
        }

        /// <summary>
        /// Empty by default, so a subclass that does not override it passes the source text through
        /// as a plain copy.
        /// </summary>
        protected virtual void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, ValueType ps_vt) { }
        #endregion

        #region IManagedCategories Members

        public bool CanSort
        {
            get { return true; }
        }

        public string[] GetDefaultCollapsed()
        {
            return null;
        }

        /// <summary>
        /// Subclasses can override this to add their own property categories to the sort order.
        /// </summary>
        public virtual string[] GetSortedCats()
        {
            return new string[] { "Text" };
        }

        #endregion

        #region Font Image

        /// <summary>
        /// An IDynamicIcon source supplies the image directly, and a source that is itself a text
        /// effect is asked in turn, so a chain of effects resolves to the first dynamic icon
        /// upstream. An unbound property or any other kind of source gives null.
        /// </summary>
        public Image GetFontImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            if (_TextSource.Binding != null)
            {
                object src = _TextSource.Binding.SourceC;
                if (src is IDynamicIcon)                
                    return (src as IDynamicIcon).GetImage(classIconProvider, renderer);                
                else if (src is TextEffectBase)
                    return (src as TextEffectBase).GetFontImage(classIconProvider, renderer);
            }

            return null;
        }
        #endregion
    }
}
