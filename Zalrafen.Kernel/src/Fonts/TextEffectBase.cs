/*
 * Base component for text effects: it reads a text resource from TextSource and publishes a
 * derived text resource as TextResult. When input group A is flagged, ValidateComponent2 gets the
 * derived type's parameter set and asks the renderer's resource manager for the result. It passes
 * this component as the generator, so the manager can call GenerateResource. That method clones
 * the source text, reusing the previous result where possible, and calls the GenerateResource2
 * hook for visible text. Icons and tooltips are passed on to whatever component TextSource is
 * bound to.
 */
namespace Zalrafen.Fonts
{
  using System;
  using System.ComponentModel;
  using System.Drawing;
  using System.Drawing.Design;
  using System.Runtime.Serialization;

  using Zalrafen.Kernel;
  using Zalrafen.Kernel.CModel;
  using Zalrafen.Kernel.Gfx;
  using Zalrafen.Kernel.IO;
  using Zalrafen.Kernel.MetaData;
  using static Zalrafen.Kernel.Tools.PerfMon;
  
  [PropertyBindingTransformer(typeof(VResText), typeof(VResourceProperty), "TextSource", "TextResult")]
  [MetaData]
  public abstract class TextEffectBase : VComponent, IResourceGenerator, IManagedCategories, IToolTipProvider
  {
    internal VResourceProperty _TextSource;
    protected VResourceProperty _TextResult;

    protected abstract System.ValueType GetParameterSet();
    protected abstract string EffectName { get; }

    protected override Zalrafen.Kernel.CModel.BGroup InputGroups { get { return Zalrafen.Kernel.CModel.BGroup.A; } }

    /// <summary>
    /// The source sits in input group A and the result in output group a, matching InputGroups and
    /// ValidateComponent2.
    /// </summary>
    public TextEffectBase (Zalrafen.Kernel.CModel.VSite site, string name) : base(site, name)
    {
      _TextSource = new Zalrafen.Kernel.CModel.VResourceProperty(BGroup.A, this, typeof(VResText));
      _TextResult = new Zalrafen.Kernel.CModel.VResourceProperty(BGroup.a, this, typeof(VResText));
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
      serializer.Write(this._TextSource);
      serializer.Write(this._TextResult);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      this._TextSource = (VResourceProperty) deserializer.ReadObject();
      this._TextResult = (VResourceProperty) deserializer.ReadObject ();
    }

    [VCategory ("Text")]
    [VBindable ()]
    public VResText TextSource { get { return (VResText)_TextSource.Value; } set { this._TextSource.Value = value; } }

    [VCategory ("Text")]
    [VBindable (VBindableSupport.Source)]
    public VResText TextResult { get { return (VResText)_TextResult.Value; } }

    /// <summary>
    /// Marking group a tells callers that TextResult has been replaced.
    /// </summary>
    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      if ((groups & Zalrafen.Kernel.CModel.BGroup.A) != 0)
      {
        var ps = GetParameterSet();
        _TextResult.Value = renderer.ResourceManager.GetResource(this, _TextResult.Value, this, ps);
        groups |= Zalrafen.Kernel.CModel.BGroup.a;
      }
      return groups;
    }


    /// <summary>
    /// With no source, or a source with null Text, the result holds a null VText and is labelled
    /// with EffectName alone. When an earlier VText exists it is handed to Clone, and the same
    /// VResText object is updated and returned instead of a new one being made.
    /// </summary>
    public VResource GenerateResource(IVComponent creator, VResourceManager manager, VResource reuse, ValueType parameterSet, VDevice device)
    {
      var reuseR = reuse as VResText;
      var src = (VResText)_TextSource.Value;
      VText dst = null;
      if (src != null)
      {
        var srcText = src.Text;
        if (srcText != null)
        {
          if (reuseR != null && reuseR.Text != null)
          {
            dst = reuseR.Text;
            dst = srcText.Clone(dst);
          }
          else
          {
            dst = srcText.Clone ();
          }

          // Invisible text is passed on as an unchanged clone; the effect runs only on visible
          // text.
          if (srcText.IsVisible)
          {
            GenerateResource2(manager, srcText, dst, parameterSet);
          }
        }
      }


      // The label is the effect name plus the source label, for example "Dissolve, Title".
      var displayLabel = src == null ? EffectName : string.Format("{0}, {1}", EffectName, src.DisplayLabel);
      if (reuseR != null)
      {
        reuseR.SetText(dst, displayLabel);
        return reuseR;
      }

      return new VResText (manager, dst, displayLabel);
    }

    /// <summary>
    /// Empty hook; derived effects override it to change dstText using the parameter set from
    /// GetParameterSet.
    /// </summary>
    protected virtual void GenerateResource2(VResourceManager manager, VText srcText, VText dstText, ValueType ps_vt)
    { }

    public MemoryPools ResourceMemoryPool { get { return MemoryPools.System; } }
    public Token PerformanceToken { get { return VResourceManager.VResTextToken; } }

    public bool CanSort { get { return true; } }
    [Localizable(false)]
    static string[] SORTED = new string[] { "Text" };
    public string[] GetDefaultCollapsed() { return null; }
    public virtual string[] GetSortedCats() { return SORTED; }

    /// <summary>
    /// Follows the TextSource binding. A source with a dynamic icon supplies the image. A source
    /// that is another text effect is asked in turn, so chained effects reach the first icon
    /// provider. Otherwise the result is null.
    /// </summary>
    public Image GetFontImage (IClassIconProvider classIconProvider, VRenderer renderer)
    {
      if (_TextSource.Binding != null)
      {
        var src = _TextSource.Binding.SourceC;
        if (src is IDynamicIcon)
        {
          return ((IDynamicIcon)src).GetImage (classIconProvider, renderer);
        }

        if(src is TextEffectBase)
        {
          return ((TextEffectBase) src).GetFontImage (classIconProvider, renderer);
        }
      }

      return null;
    }

    /// <summary>
    /// Uses the bound source's tooltip text when it provides one, otherwise the base tooltip.
    /// </summary>
    public override string GetToolTip()
    {
      if (_TextSource.Binding != null && _TextSource.Binding.SourceC is IToolTipProvider)
        return ((IToolTipProvider)_TextSource.Binding.SourceC).GetToolTipText();

      return base.GetToolTip();
    }

    public string GetToolTipText () { return GetToolTip (); }
  }
}
