/*
 * Groups the slides that share one pivot and places them beneath it in the abstract render tree.
 * Slides register through AddSlide, RemoveAllSlides forgets them all, and the tooltip lists them
 * by position. AbsScanDown walks a tree in passes keyed by the current AbsTree, using the index
 * field to track which slide comes next, and CreateAbsNode reads that same field to choose between
 * a master node and a slide node.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using Zalrafen.Kernel;
using Zalrafen.Kernel.IO;
using Zalrafen.Kernel.MetaData;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Gfx;
using Zalrafen.Kernel.Animation;
using System.Text;

namespace Zalrafen.Kernel.Sys
{
  // Nodes: the kernel's node resource strings, not the namespace Zalrafen.Kernel.Nodes.
  using Nodes = Zalrafen.Kernel.MetaData.Nodes;
  [MetaData]
  public sealed class VSlideManagerPivot : VLinkable
  {
    private ArrayList slides;

    // for lazy validation
    AbsTree lastAbsTreeSwitcher;
    /// <summary>
    /// -1 means no scan pass is under way; during a pass it counts the slides handled so far.
    /// </summary>
    int index = -1;

    #region 
    protected override BGroup InputGroups
    {
      get
      {
        return BGroup.None;
      }
    }

    public override bool Inactive { get { return false; } set { } }

    protected override void OnNameChanged()
    {
      base.OnNameChanged();
    }

    #endregion

    public VSlideManagerPivot(VSite site, string name) : base(site, name)
    {
    }

    internal void InvalidateBlocking()
    {
      if (absNodes!=null)
        absNodes.Invalidate(AbsGroup.Blocking);
    }

    protected override void Serialize(ISerializer serializer, StreamingContext context)
    {
      base.Serialize(serializer, context);
      serializer.WriteVersion(1);
    }

    protected override void Deserialize(IDeserializer deserializer, StreamingContext context)
    {
      base.Deserialize(deserializer, context);
      deserializer.ReadVersion(1);
      // A freshly loaded pivot starts with no pass in progress, so its next node is a master node.
      index = -1;
    }

    internal void RemoveAllSlides()
    {
      slides = null;
    }

    public override string GetToolTip()
    {
      StringBuilder sb = new StringBuilder();
      if (slides != null)
      {
        for (int i = 0; i < slides.Count; i++)
        {
          sb.Append(string.Format("{0} {1} {2}", Nodes.SlideManager_Slide, i, ((ISlideManagerSlide)(slides[i])).Name) + "\n");
        }
      }
      return sb.ToString();
    }

    class ABS_Master : AbsNodeBase
    {
      public ABS_Master(VSlideManagerPivot pivot)
        : base(pivot)
      {
      }

      public override void Validate(VRenderer renderer, VDevice device)
      {
        if ((InvalidGroups & AbsGroup.Blocking) != 0)
        {
          InvalidateBlocking();
        }
        base.Validate(renderer, device);
      }

      protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
      {
      }
    }

    class ABS_Slide : AbsNodeBase
    {
      public ABS_Slide(VSlideManagerPivot pivot)
        : base(pivot)
      {
      }

      public override void Validate(VRenderer renderer, VDevice device)
      {
        if ((InvalidGroups & AbsGroup.Blocking) != 0)
        {
          InvalidateBlocking();
        }
        base.Validate(renderer, device);
      }

      protected override void Validate2(VRenderer renderer, VDevice device, bool manualBlocked)
      {
      }
    }

    internal void AddSlide(ISlideManagerSlide slide)
    {
      if (slides == null)
        slides = new ArrayList();

      // Removing first moves a re-added slide to the end and keeps each slide in the list once.
      slides.Remove(slide);
      slides.Add(slide);
    }

    protected override bool AbsScanDown(AbsTree tree, AbsScanContext context, int depth)
    {
      // A new tree starts a pass: index goes to 0 and this pivot is scanned again once per slide.
      if (this.lastAbsTreeSwitcher != tree)
      {
        lastAbsTreeSwitcher = tree;
        index = 0;
        if (slides != null)
          for (int i = 0; i < slides.Count; i++)
            AbsScan(tree, context, depth + 1);
        return true;
      }

      // On later calls with the same tree, index advances and the slide at index - 1 is scanned;
      // with two slides, the calls at index 1 and 2 scan slides[0] and slides[1], and the second
      // ends the pass by resetting index to -1.
      index++;
      if (slides == null)
      {
        index = -1;
        lastAbsTreeSwitcher = null;
      }
      else
      {
        ISlideManagerSlide slide = (ISlideManagerSlide)slides[index - 1];
        ((VLinkable)slide).AbsScan(tree, context, depth + 1);
        if (index >= slides.Count)
        {
          index = -1;
          lastAbsTreeSwitcher = null;
        }
      }

      return true;
    }

    protected override AbsNodeBase CreateAbsNode()
    {
      // With no pass under way a master node is created; during a pass every node is a slide node.
      return index < 0 ? new ABS_Master(this) : new ABS_Slide(this);
    }
  }
}
