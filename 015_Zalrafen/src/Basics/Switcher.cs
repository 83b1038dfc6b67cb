/*
 * A switch node routes to one of a variable number of outputs, chosen by Case. Case and Wrap are
 * bindable values in group A. Whenever either changes, or group A is validated, GetValues folds
 * Case into a valid output index or -1 and refreshes the on/off icons. When that index differs
 * from the last validated one, the abstract nodes are invalidated so the per-output nodes in
 * SwitcherBase recompute which branches are blocked. Outputs are added and removed only at the
 * end, inside a link-update bracket on the site, and all of them are renamed "Case n" after each
 * change.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Text;
using System.Runtime.Serialization;
using System.Reflection;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.Sys;
using Zalrafen.Native;
using Zalrafen.ONL;

namespace Zalrafen.Basics
{
  [Creator("Zalrafen.Nodes.Design.SwitcherCreator, Zalrafen.Nodes.Design", "Zalrafen.Designer.Shared.IComponentCreator, Zalrafen.Designer")]
  [VToolBoxItem("Switch", "", "Icons.Switch.png", "Zalrafen.Nodes.Design", BaseItem = typeof(SwitcherBase), ParentItem = typeof(SwitcherBase))]
  [ClassIcon("Icons.Switch.png", "Zalrafen.Nodes.Design")]
  [CustomVerbs("Zalrafen.Nodes.Design.SwitcherCV, Zalrafen.Nodes.Design", typeof(Zalrafen.Kernel.CModel.ICustomVerbs))]
  [System.ComponentModel.Category("World")]
  public class Switcher : SwitcherBase
	{
    /// <summary>
    /// The icon images are loaded once and shared by every switcher. triedImages stops further
    /// attempts even when loading failed.
    /// </summary>
    private static bool triedImages = false;
    private static Image ON;
    private static Image OFF;

    private VInt32 _Case;
    private VBoolean _Wrap;


		/// <summary>
		/// A default switch starts with two outputs.
		/// </summary>
		public Switcher(VSite site, string name)
      : this(site, name, 2)
    {

    }

    protected override BGroup InputGroups { get { return BGroup.A; } }


		public Switcher(VSite site, string name, int numOutputs)
      : base(site, name)
    {
      // Case starts at 0 and Wrap at true, and only Case is Favored.
      _Case = new VInt32(BGroup.A, this, 0);
      _Wrap = new VBoolean(BGroup.A, this, true);

      _Case.Favored = true;

      for (int i = 0; i < numOutputs; i++)
      {
        AddOutput();
      }
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);

      serializer.WriteVersion(1);
      serializer.Write(_Case);
      serializer.Write(_Wrap);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);

      deserializer.ReadVersion(1);

      _Case = (VInt32)deserializer.ReadObject();
      _Wrap = (VBoolean)deserializer.ReadObject();

      // _case is always between -1 and the output count, so it never equals int.MaxValue. The next
      // group-A validation therefore treats the case as changed and invalidates the abstract
      // nodes.
      lastValidated = int.MaxValue;
    }

    [VisualAttribute(VisualFlag.All)]
    [DefaultValue(0)]
    [VBindable]
    [System.ComponentModel.Category("Case")]
    public int Case
    {
      get { return _Case.Value; }
      set 
      {
        // Without wrapping, the value is clamped to the outputs: with 3 outputs, 5 becomes 2 and
        // -1 becomes 0. With no outputs the clamp yields 0, which GetValues then maps to -1. With
        // wrapping, the raw value is stored and folded only in GetValues.
        if (!_Wrap.Value)
        {
          if (value >= LinkLists.Count) value = LinkLists.Count - 1;
          if (value < 0) value = 0;
        }

        // GetValues runs only when SetValue returns true.
        if (_Case.SetValue(value))
          GetValues();
      }
    }

    [VisualAttribute(VisualFlag.All)]
    [DefaultValue(true)]
    [VBindable]
    [System.ComponentModel.Category("Case")]
    public bool Wrap
    {
      get { return _Wrap.Value; }
      set
      {
        if (_Wrap.SetValue(value))
          GetValues();
      }
    }

    /// <summary>
    /// Double-clicking an output makes it the active case. The method returns false when the output
    /// is null or is not one of this node's lists.
    /// </summary>
    public override bool OutputDoubleClicked(ILinkList output)
    {
      if (output != null)
      {
        int idx = LinkLists.IndexOf(output);
        if (idx >= 0)
        {
          Case = idx;
          return true;
        }
      }

      return false;
    }


    public void AddOutput()
    {
      // The finally block makes sure EndUpdateLinks runs even if creating the list throws.
      Site.BeginUpdateLinks();
      try
      {
        LinkLists.CreateLinkList("");
        Site.LinksModified();

        // Names and icons are recomputed over all outputs. The icons use the cached _case, which
        // is -1 during construction, so every output shows OFF.
        CreateOutputNames();
        SetupIcons();
      }
      finally
      {
        Site.EndUpdateLinks();
      }
    }

    public void RemoveOutput()
    {
      Site.BeginUpdateLinks();
      try
      {
        int lastIdx = LinkLists.Count - 1;
        if (lastIdx >= 0)
        {
          // Only the last output can be removed, and only when it has no links; otherwise an
          // exception is thrown. With no outputs, nothing happens.
          if (LinkLists[lastIdx].Count == 0)
          {
            LinkLists.DeleteLinkList(LinkLists[lastIdx]);
            Site.LinksModified();
            CreateOutputNames();
            SetupIcons();
          }
          else throw new Exception("Out must be empty");
        }
      }
      finally
      {
        Site.EndUpdateLinks();
      }
    }

    private void SetupIcons()
    {
      if (!triedImages)
      {
        triedImages = true;

        try
        {
          // Any failure while loading either image is swallowed. If either image stays null, the
          // output icons are never set.
          ON = Image.FromStream(Assembly.Load("Zalrafen.Nodes.Design").GetManifestResourceStream("Icons.YesNoYES.png"));
          OFF = Image.FromStream(Assembly.Load("Zalrafen.Nodes.Design").GetManifestResourceStream("Icons.YesNoNO.png"));
        }
        catch { }
      }

      if (ON != null && OFF != null)
      {
        // The active output gets ON and every other output gets OFF; with _case at -1, all outputs
        // are OFF.
        int cnt = LinkLists.Count;
        for (int idx = 0; idx < cnt; idx++)
          LinkLists[idx].Image = (idx == _case) ? ON : OFF;
      }
    }

    private void CreateOutputNames()
    {
      for (int idx = 0; idx < LinkLists.Count; idx++)
        LinkLists[idx].Name = string.Format("Case {0}", idx);
    }

    /// <summary>
    /// These fields cache the results of GetValues; _case is the effective active output, or -1 for
    /// none.
    /// </summary>
    private int _case = -1;
    private bool _wrap = true;

    private void GetValues()
    {
      _wrap = _Wrap.Value;
      _case = _Case.Value;


      int count = LinkLists.Count;
      // Wrapping folds any integer into range: with 3 outputs, 5 % 3 gives 2, and -1 % 3 gives -1,
      // which becomes 3 + -1 = 2.
      if (_wrap && count > 0)
      {
        _case %= count;
        if (_case < 0) _case = count + _case;
      }

      // Anything still out of range means there is no active output: either there are no outputs,
      // or Wrap is off and the stored value was not clamped.
      if (_case < 0 || _case >= count) _case = -1;

      SetupIcons();
    }
 
    private int lastValidated = Int32.MaxValue;

    protected override BGroup ValidateComponent2(VRenderer renderer, VDevice device, BGroup groups)
    {
      if ((groups & BGroup.A) != 0)
      {
        GetValues();

        // Comparing with lastValidated limits invalidation to real changes of the active output.
        if (_case != lastValidated)
        {
          lastValidated = _case;

          if (((AbsNodeBase.AbsNodeCollection)absNodes) != null)
          {
            // Local data and reverse nodes are invalidated so the per-output abstract nodes
            // recompute their blocking against GetActiveOutput.
            absNodes.Invalidate(AbsGroup.LocalData);
            absNodes.InvalidateRevNodes();
          }
        }
      }

      return base.ValidateComponent2(renderer, device, groups);
    }

    /// <summary>
    /// Returns the index from the last GetValues call, which SwitcherBase's abstract nodes compare
    /// against their own output number.
    /// </summary>
    protected override int GetActiveOutput() { return _case; }
	}
}
