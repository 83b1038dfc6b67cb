/*
 * Holds the setup inputs of a text-rendering node: a text resource property and a font resolution
 * value. Both are serialized under version 1 and read back in the same order. The node's icon
 * comes from whatever feeds the text binding, with the class icon as the fallback.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Drawing;
using Zalrafen.Fonts;
using System.Windows.Forms;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Scene;
using Zalrafen.Kernel.Scene.Animation;
using System.CodeDom.Compiler;
using Zalrafen.OSC;

namespace Zalrafen.Text
{
    public class RenderTextBase : VSingleLinkable, IDynamicIcon
    {
        protected VResourceProperty _Text;
        protected VInt32 _FontResolution;
        protected override BGroup InputGroups
        {
            get
            {
                return BGroup.Setup;
            }
        }
        public RenderTextBase(VSite site, string name)
            : base(site, name)
        {
            _Text = new VResourceProperty(BGroup.Setup, this, typeof(VResText));
            // FontResolution is stored as an int and cast to and from the Resolution enum by the
            // property below.
            _FontResolution = new VInt32(BGroup.Setup, this, 1);
        }

        [VBindable(Substitutable = true)]
        [Category("Text")]
        public VResText Text
        {
            get
            {
                return (VResText)_Text.Value;
            }
            set
            {
                _Text.SetValue(value);
            }
        }
        [VCategory("Font")]
        [DefaultValue(Resolution.Medium)]
        public Resolution FontResolution
        {
            get
            {
                return (Resolution)_FontResolution.Value;
            }
            set
            {
                _FontResolution.SetValue((int)value);
            }
        }

        protected override void Serialize(ISerializer serializer, StreamingContext context)
        {
            base.Serialize(serializer, context);
            // The base data is written first, then the text and then the resolution. Deserialize
            // must read the same fields in the same order.
            serializer.WriteVersion(1);
            serializer.Write(_Text);
            serializer.Write(_FontResolution);
        }

        protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
        {
            base.Deserialize(deserializer, context);
            deserializer.ReadVersion(1);
            // Assigns the stored objects over the properties created in the constructor.
            _Text = (VResourceProperty)deserializer.ReadObject();
            _FontResolution = (VInt32)deserializer.ReadObject();
        }
        public System.Drawing.Image GetImage(IClassIconProvider classIconProvider, VRenderer renderer)
        {
            // Without a text binding, the class icon for the runtime type is returned.
            if (_Text.Binding != null)
            {
                // This test runs first, so a TextEffectBase that also implements IDynamicIcon uses
                // its own GetImage rather than GetFontImage.
                if (_Text.Binding.SourceC is IDynamicIcon)
                {
                    return ((IDynamicIcon)_Text.Binding.SourceC).GetImage(classIconProvider, renderer);
                }
                else if (_Text.Binding.SourceC is TextEffectBase)
                {
                    TextEffectBase te = _Text.Binding.SourceC as TextEffectBase;
                    Image img = te.GetFontImage(classIconProvider, renderer);
                    // A null font image falls through to the class icon below.
                    if (img != null)
                        return img;
                }
            }
            return classIconProvider.GetClassIcon(GetType());
        }
        public override bool CanCollapseContent
        {
            get { return true; }
        }
    }
}
